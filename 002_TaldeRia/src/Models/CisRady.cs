/*
 * Builds the next document number from a row of the CisRady table and advances that row's counter.
 * Both static methods read one row and turn Cislo + 1 into text. The text is zero-padded to
 * PocetNul digits, prefixed with Prefix and kept within 20 characters. An UPDATE on the same
 * transaction then adds one to the stored counter, so the returned text matches the counter left
 * behind. GetNewCislo picks the row by series type and the Defaultni flag, and GetNewCisloByID
 * picks it by ID.
 */
using TaldeRia.Services;
using Dapper;
using Dapper.Contrib.Extensions;
using System;
using System.Data;
using System.Linq;

namespace TaldeRia.Models
{
    class CisRady
    {
        /// <summary>
        /// Dapper.Contrib treats a [Key] property as an identity generated by the database.
        /// </summary>
        [Key]
        public int ID_CisRady { get; set; }
        public long? Cislo { get; set; }
        public DateTime? PlatnostOd { get; set; }
        public string Typ { get; set; }
        public string Prefix { get; set; }
        public byte PocetNul { get; set; }
        /// <summary>
        /// Konstruktor
        /// </summary>
        public CisRady()
        {
            PocetNul = 0;
            Cislo = 0;
        }
        /// <summary>
        /// Funkce vrací nové číslo
        /// </summary>
        /// <param name="_rada"></param>
        /// <returns></returns>
        public static string GetNewCislo(string _rada, IDbTransaction trans)
        {
            // A blank or whitespace-only series type returns an empty string without querying or
            // updating anything.
            if (_rada.Trim() == "") return "";
            // When several default rows share the type, Top 1 with Order by ID_CisRady picks the
            // lowest ID. RTRIM removes trailing padding from Prefix so it adds no spaces to the
            // result.
            CisRady item = App.AppConn.Query<CisRady>("Select Top 1 ID_CisRady, Cislo, RTRIM(Prefix) Prefix, PocetNul From CisRady \r\n" +
                "Where Typ = @rada and Defaultni = 1 Order by ID_CisRady", new { rada = _rada }, trans).FirstOrDefault();
            if (item == null) return "";
            // PocetNul is a byte, so values up to 255 are clamped to 20 digits.
            if (item.PocetNul > 20) item.PocetNul = 20;
            string cislo = (item.Cislo + 1).ToString();
            // Example: Cislo 41 and PocetNul 5 give "42", then "0000042", then the last five
            // characters, "00042". A number already PocetNul digits long is left as is.
            if (item.PocetNul > cislo.Length)
            {
                cislo = new string('0', item.PocetNul) + cislo;
                cislo = cislo.Substring(cislo.Length - item.PocetNul);
            }
            if (item.Prefix != null && item.Prefix.Length > 0)
            {
                // When the prefix plus the number would exceed 20 characters, the number keeps
                // only its last 20 minus the prefix length characters.
                if ((item.Prefix + cislo).Length > 20) cislo = item.Prefix + cislo.Substring(cislo.Length - 20 + item.Prefix.Length);
                else cislo = item.Prefix + cislo;
            }
            // The counter is raised by the UPDATE on the caller's transaction, and the caller owns
            // the commit.
            App.AppConn.Execute(string.Format("Update Cisrady Set cislo = cislo + 1 Where ID_CisRady = {0}", item.ID_CisRady), null, trans);
            return cislo;
        }
        /// <summary>
        /// Funkce vrací nové číslo
        /// </summary>
        /// <param name="_rada"></param>
        /// <returns></returns>
        public static string GetNewCisloByID(int _rada, IDbTransaction trans)
        {
            CisRady item = App.AppConn.Query<CisRady>(string.Format("Select ID_CisRady, Cislo, RTRIM(Prefix) Prefix, PocetNul From CisRady Where ID_CisRady = '{0}'", _rada), null, trans).FirstOrDefault();
            // No Defaultni filter applies here. An unknown ID returns an empty string and nothing
            // is updated.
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
            App.AppConn.Execute(string.Format("Update Cisrady Set cislo = cislo + 1 Where ID_CisRady = {0}", item.ID_CisRady), null, trans);
            return cislo;
        }
    }
}
