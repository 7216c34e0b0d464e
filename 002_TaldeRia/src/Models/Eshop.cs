/*
 * Describes one configured shop connection: its type, API endpoint and credentials, number series,
 * order states, and the method names that the uow services check before running an export or
 * import.
 */
using System;
using System.Collections.Generic;

namespace TaldeRia.Models
{
	internal class Eshop
	{
		public int ID { get; set; }
		public TypEshop Typ { get; set; }
		public string Nazev { get; set; }
		public string API_URL { get; set; }
		public string API_kod { get; set; }
		public string API_token { get; set; }
		public string API_verze { get; set; }
		public string API_name { get; set; }
		public string pRadaObjed { get; set; }
		public long? RadaObjed { get; set; }
		public bool? CheckCRC { get; set; }
		public int? KategMenuStartID { get; set; }
		public bool CreatePayment { get; set; }
		public int? ID_BankaUcty { get; set; }
		/// <summary>
		/// Entries are compared after lowercasing. Some services need an entry equal to the method
		/// name; others accept any entry that contains the name, because a name without a comma
		/// never spans two joined entries.
		/// </summary>
		public List<string> SupportedMethod { get; set; }
		public Dictionary<int, string> SupportedBinCheckFields { get; set; }

		public string PrivateKeyFile { get; set; }
		public string PrivateKeyPsw { get; set; }

		public RenreNor.Data.Models.Types.ePlatebniBranaType PlatebniBranaType { get; set; }

		public bool KontoSynchro { get; set; }
		public int? KontoKlientSkupID { get; set; }
		public DateTime? KontoSmlouvyOD { get; set; }
		public int? ID_CisRadyObjed { get; set; }
		public int? ID_CisRadyKlient { get; set; }
		public int? ID_StavObjedNew { get; set; }
		public int? ID_StavObjedPaid { get; set; }
		public int? ID_StavObjedReceived { get; set; }

		public List<int> ZpDorucSelectedID { get; set; }

		public byte ArchivLastMonth { get; set; }

		/// <summary>
		/// Starts with type etNone and empty collections, so a lookup in SupportedMethod finds
		/// nothing instead of throwing until entries are added.
		/// </summary>
		public Eshop()
		{
			Typ = TypEshop.etNone;
			SupportedMethod = new List<string>();
			SupportedBinCheckFields = new Dictionary<int, string>();
		}
	}
}
