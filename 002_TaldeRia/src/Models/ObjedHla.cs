/*
 * Database model for an order header in the ObjedHla table. The order lines travel with it in
 * memory, but Dapper.Contrib maps only the header columns to the table.
 */
using TaldeRia.PribeNex;
using Dapper.Contrib.Extensions;
using System;
using System.Collections.Generic;

namespace TaldeRia.Models
{
    [Table("ObjedHla")]
    public class ObjedHla
    {
        [Key]
        public int ID_ObjedHla { get; set; }
        public string ExtID { get; set; }
        public int? ID_Klient { get; set; }
        public int? ID_StavObj { get; set; }
        public int? ID_StatDod { get; set; }
        public string Cislo { get; set; }
        public DateTime Datum { get; set; }
        public short Typ { get; set; }
        public string Dod_nazev { get; set; }
        public string Dod_firma { get; set; }
        public string Dod_ulice { get; set; }
        public string Dod_misto { get; set; }
        public string Dod_PSC { get; set; }
        public string Dod_tel { get; set; }
        public string Poznamka { get; set; }
        public bool Storno { get; set; }
        public int? ID_ZpDorucNew { get; set; }
        public int? ID_ZpDorucNewPlatby { get; set; }
        public bool UseKonto { get; set; }
        /// <summary>
        /// Vcelku and Sml_na_dalku both start as true on a new object, so a header that never sets
        /// them is saved with true.
        /// </summary>
        public bool Vcelku { get; set; } = true;
        public bool Sml_na_dalku { get; set; } = true;
        public string DopravcePobockaID { get; set; }
        public string DopravcePobockaName { get; set; }
        public enExterniDopravaType DopravceExterni { get; set; }

        /// <summary>
        /// With Write(false), Dapper.Contrib leaves Polozky out of inserts and updates. The lines
        /// must be saved separately as ObjedPol rows. The list starts empty, so it is not null
        /// after construction.
        /// </summary>
        [Write(false)]
        public List<ObjedPol> Polozky { get; set; } = new List<ObjedPol>();
    }
}
