/*
 * Database model for a row of the Klient table, mapped by Dapper.Contrib with ID_Klient as the
 * generated key.
 */
using Dapper.Contrib.Extensions;

namespace TaldeRia.Models
{
    [Table("Klient")]
    public class Klient
    {
        [Key]
        public int ID_Klient { get; set; }
        public string Cislo { get; set; }
        public int? ID_StatFak { get; set; }
        public string IC { get; set; }
        public string Fak_nazev { get; set; }
        public string Fak_firma { get; set; }
        public string Fak_ulice { get; set; }
        public string Fak_misto { get; set; }
        public string Fak_PSC { get; set; }
        public string Fak_tel { get; set; }
        public string Fak_email { get; set; }
        public bool Storno { get; set; }
        public string Poznamka { get; set; }
        /// <summary>
        /// A new client starts active unless this is set to false.
        /// </summary>
        public bool Aktivni { get; set; } = true;
    }
}
