/*
 * Database model for one order line in the ObjedPol table, written through Dapper.Contrib.
 * Quantity and price amounts are kept as decimals.
 */
using TaldeRia.PribeNex;
using Dapper.Contrib.Extensions;

namespace TaldeRia.Models
{
    [Table("ObjedPol")]
    public class ObjedPol
    {
        /// <summary>
        /// Dapper.Contrib treats the key as generated by the database, so it is left out of
        /// inserts.
        /// </summary>
        [Key]
        public int     ID_ObjedPol          { get; set; }
        /// <summary>
        /// Links the line to its order header by the value of ObjedHla.ID_ObjedHla.
        /// </summary>
        public int     ID_ObjedHla          { get; set; }
        public int?    ID_Zbozi             { get; set; }
        public int?    ID_Aukro             { get; set; }
        public string  ExtID                { get; set; }
        public short   Typ                  { get; set; }
        public string  Nazev                { get; set; }
        public decimal Ks                   { get; set; }
        public decimal CenaJednZaklad       { get; set; }
        public decimal CenaJednDPH          { get; set; }
        public decimal CenaJedn             { get; set; }
        public decimal CenaSazba            { get; set; }
        public decimal CenaZaklad           { get; set; }
        public decimal CenaDPH              { get; set; }
        public decimal CenaCelkem           { get; set; }
        public string  Poznamka             { get; set; }
        public string  MJ                   { get; set; }
        public bool    Storno               { get; set; }
        public bool    ZvlastniRez          { get; set; }
    }
}
