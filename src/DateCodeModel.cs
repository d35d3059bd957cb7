using System.Xml.Serialization;

namespace Updater
{
    [XmlRoot("xml")]
    public class DateCodeModel
    {
        [XmlElement("agency")]
        public DateCodeAgencyModel Agency;

    }

    public class DateCodeAgencyModel
    {
        public string AgencyId { get; set; }
        public string ExpirationDate { get; set; }
        public int Seats { get; set; }
        public string CurrentVersionExpected { get; set; }
        public string UpdateURL { get; set; }
    }
}
