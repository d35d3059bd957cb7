using System;
using System.Xml.Serialization;

namespace Updater
{
    [Serializable()]
    [XmlType(AnonymousType = true)]
    [XmlRoot(Namespace = "", IsNullable = false)]
    public class CMSBridge
    {
        public CMSBridgeProgram Program { get; set; }

        public CMSBridgeExport Export { get; set; }
    }

    [Serializable()]
    [XmlType(AnonymousType = true)]
    public class CMSBridgeProgram
    {
        public string PathFilename { get; set; }

        public string Parameters { get; set; }
    }

    [Serializable()]
    [XmlType(AnonymousType = true)]
    public class CMSBridgeExport
    {
        public string Type { get; set; }

        public string Path { get; set; }

        public string Filename { get; set; }
    }
}
