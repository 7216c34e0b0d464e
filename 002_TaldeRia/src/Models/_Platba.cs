/*
 * Carries one payment record. Every field is nullable, so an unset value can be told apart from
 * zero or false.
 */
using System;

namespace TaldeRia.Models
{
    internal class _Platba
    {
		public int? ID_Platby { get; set; }
		public int? ID_Klient { get; set; }
		public int? ID_ZpPlatby { get; set; }
		public int? ID_TypPokladny { get; set; }
		public int? ID_BankaUcty { get; set; }
		public int? ID_Doklad { get; set; }
		public byte? Agenda { get; set; }
		public DateTime? Datum { get; set; }
		public decimal? Castka { get; set; }
		public string VS { get; set; }
		public string Pozn_platby1 { get; set; }
		public bool? Storno { get; set; }
		public bool? bZapocet { get; set; }
		public byte? Typ { get; set; }
		public string Cislo { get; set; }
		public bool? bDobropis { get; set; }
		public bool? bPujcka { get; set; }
		public bool? EET_aktual { get; set; }
		public bool? EET_default { get; set; }

		/// <summary>
		/// A new payment starts with every flag false and Typ set to 1. The IDs, amount, date and
		/// texts stay null until the caller sets them.
		/// </summary>
		public _Platba()
		{
			Storno = false;
			bZapocet = false;
			bDobropis = false;
			bPujcka = false;
			EET_aktual = false;
			EET_default = false;
			Typ = 1;
		}
	}
}
