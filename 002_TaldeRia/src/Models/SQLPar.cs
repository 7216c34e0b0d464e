/*
 * XML root element "SQL" holding one "DB" element. The constructor creates DB, so it is not null.
 */
using System.Xml.Serialization;

namespace TaldeRia.Models
{
    [XmlRoot("SQL")]
    public class SQLPar
    {
        [XmlElement("DB")]
        public DB DB { get; set; }
        public SQLPar()
        {
            DB = new DB();
        }
    }
}
