using System;
using System.Linq;

namespace TaldeRia.Core.PelneNor.v1
{
  public static class StringExtension
    {
        /// <summary>Vrací položky str (oddělené čárkou), na kterých se zároveň shodují stringy, pracuje nad lowercase</summary>
        /// <returns>Položky str, na které se zároveň shodují stringy, spojené čárkou</returns>
        public static string GetJoinString(this string str, string compare)
        {
            // Splits on the comma character; on both sides line breaks are removed and text is
            // lowercased.
            var items = str.Replace(System.Environment.NewLine, "").ToLower().Split(',').ToList();
            var compareItems = compare.Replace(System.Environment.NewLine, "").ToLower().Split(',').ToList();

            // Returns the items of str that also appear in compare, ignoring case and surrounding
            // spaces, in str's order and lowercased; "ID, Popis" against "popis,eet" gives
            // "popis". An item found twice in compare appears twice; no match gives an empty
            // string.
            return String.Join(",", items.Join(compareItems, item => item.Trim().ToLower(), compareItem => compareItem.Trim().ToLower(), (item, compareItem) => item.Trim()));
        }


    }
}
