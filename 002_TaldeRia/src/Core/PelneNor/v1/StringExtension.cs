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
            char _separator = ",".ToCharArray()[0];
            // Splits on the comma character; on both sides line breaks are removed and text is
            // lowercased.
            var _str1 =  str.Replace(System.Environment.NewLine, "").ToLower().Split(_separator).ToList();
            var _str2 = compare.Replace(System.Environment.NewLine, "").ToLower().Split(_separator).ToList();

            // Returns the items of str that also appear in compare, ignoring case and surrounding
            // spaces, in str's order and lowercased; "ID, Popis" against "popis,eet" gives
            // "popis". An item found twice in compare appears twice; no match gives an empty
            // string.
            return String.Join(",", _str1.Join(_str2, _str1_ => _str1_.Trim().ToLower(), _str2_ => _str2_.Trim().ToLower(), (_str1_, _str2_) => _str1_.Trim()).ToArray<string>());
        }


    }
}
