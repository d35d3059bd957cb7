/*
 * Loads an XML list of external tool definitions and marks each item as usable or not. Load
 * returns null when the file does not exist. If reading or checking fails, it returns an instance
 * whose Error holds the message and whose Items is null. Each item is valid when it is not of type
 * "Program", or when its command is empty or names an existing file.
 */
using System;
using System.Xml.Serialization;

namespace Updater
{
    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    [System.Xml.Serialization.XmlRootAttribute(Namespace = "", IsNullable = false)]
    public class ExternalTools
    {
        public static ExternalTools Load(string filename)
        {
            ExternalTools e = null;
            try
            {
                if (System.IO.File.Exists(filename))
                {
                    // ReadWrite sharing lets the file be read even while another process has it
                    // open for writing.
                    System.IO.FileStream fs = new System.IO.FileStream(filename, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite);
                    System.Xml.Serialization.XmlSerializer serializer = new System.Xml.Serialization.XmlSerializer(typeof(ExternalTools));

                    // The using block closes the stream right after deserializing. If the root is
                    // not ExternalTools, "as" yields null.
                    using (fs) e = serializer.Deserialize(fs) as ExternalTools;
                    // If the file has no Items element, Items is null and this loop throws. The
                    // catch below turns that into an Error result.
                    foreach (ExternalToolsItem item in e.Items)
                    {
                        if (item.Type == "Program")
                        {
                            // A Program item whose command file is missing keeps Valid false.
                            if (string.IsNullOrEmpty(item.Command) || System.IO.File.Exists(item.Command))
                            {
                                item.Valid = true;
                            }
                        }
                        else
                        {
                            item.Valid = true;
                        }
                    }
                }
            }
            catch (System.Exception e1)
            {
                // Any failure discards partial results and returns a fresh object whose only
                // content is the message.
                e = new ExternalTools();
                e.Error = e1.Message;
            }
            return e;

        }
        public string Error { get; set; }

        /// <summary>
        /// Each entry is read from an "Item" element inside the Items element.
        /// </summary>
        [System.Xml.Serialization.XmlArrayItemAttribute("Item", IsNullable = false)]
        public ExternalToolsItem[] Items { get; set; }
    }

    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(AnonymousType = true)]
    public class ExternalToolsItem
    {
        /// <summary>
        /// Each item's fields are XML attributes of its Item element.
        /// </summary>
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string Name { get; set; }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string ToolTip { get; set; }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string HelpText { get; set; }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string Type { get; set; }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string Command { get; set; }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string Arguments { get; set; }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string InitDir { get; set; }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string StartPage { get; set; }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string ToolBar { get; set; }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string ToolsMenu { get; set; }

        /// <summary>
        /// Load sets this to true for items it judges usable.
        /// </summary>
        public bool Valid { get; set; }
    }
}
