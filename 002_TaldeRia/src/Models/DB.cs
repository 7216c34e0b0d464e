/*
 * Holds the database connection and configuration values that XmlSerializer reads, with each
 * property bound to the XML element it names instead of its own name.
 */
using System.Xml.Serialization;

namespace TaldeRia.Models
{
	public class DB
	{
		[XmlElement("server")]
		public string Server { get; set; }
		[XmlElement("database")]
		public string Database { get; set; }
		[XmlElement("user")]
		public string User { get; set; }
		[XmlElement("password")]
		public string Password { get; set; }
		[XmlElement("VIPmes")]
		public int VIP_mes { get; set; }
		[XmlElement("VIProk")]
		public int VIP_rok { get; set; }
		[XmlElement("klient_where")]
		public string Klient_where { get; set; }
	}
}
