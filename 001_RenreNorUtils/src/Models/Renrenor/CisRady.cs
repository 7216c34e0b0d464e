using Dapper;
using System.Data.SqlClient;
using System.Linq;

namespace RenreNor.Utils.Models.Renrenor
{
    /// <summary>
    /// A number series (table CisRady); the same logic as TaldeRia.Models.CisRady.GetNewCislo, on the
    /// caller's connection and transaction.
    /// </summary>
    public class CisRady
    {
        public int ID_CisRady { get; set; }
        public long? Cislo { get; set; }
        public string Prefix { get; set; }
        public byte PocetNul { get; set; }

        /// <summary>
        /// Funkce vrací nové číslo: stored Cislo + 1, padded to PocetNul zeros, with the prefix, at most
        /// 20 characters; "" for a blank or unknown series. The counter is raised inside the transaction.
        /// </summary>
        public static string GetNewCislo(string _rada, SqlConnection con, SqlTransaction trans)
        {
            if (_rada.Trim() == "") return "";
            CisRady item = con.Query<CisRady>("Select Top 1 ID_CisRady, Cislo, RTRIM(Prefix) Prefix, PocetNul From CisRady \r\n" +
                "Where Typ = @rada and Defaultni = 1 Order by ID_CisRady", new { rada = _rada }, trans).FirstOrDefault();
            if (item == null) return "";
            if (item.PocetNul > 20) item.PocetNul = 20;
            string cislo = (item.Cislo + 1).ToString();
            if (item.PocetNul > cislo.Length)
            {
                cislo = new string('0', item.PocetNul) + cislo;
                cislo = cislo.Substring(cislo.Length - item.PocetNul);
            }
            if (item.Prefix != null && item.Prefix.Length > 0)
            {
                if ((item.Prefix + cislo).Length > 20) cislo = item.Prefix + cislo.Substring(cislo.Length - 20 + item.Prefix.Length);
                else cislo = item.Prefix + cislo;
            }
            con.Execute(string.Format("Update Cisrady Set cislo = cislo + 1 Where ID_CisRady = {0}", item.ID_CisRady), null, trans);
            return cislo;
        }
    }
}
