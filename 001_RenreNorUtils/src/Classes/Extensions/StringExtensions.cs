/*
 * Text-cleaning extensions. One cuts a run of listed characters from the end of a string. The
 * other strips accents by decomposing to FormD, dropping non-spacing marks and recomposing to
 * FormC.
 */
using System.Globalization;
using System.Linq;
using System.Text;

namespace RenreNor.Utils.Classes.Extensions
{
    public static class StringExtensions
    {
        public static string RemoveTrailingCharacters(this string input, string charactersToRemove)
        {
            if (string.IsNullOrEmpty(input)) return input;

            int end = input.Length - 1;

            // Walks back while the character is in the set, so "ab,; " with ",; " gives "ab"; if
            // every character matches, end reaches -1 and the result is empty.
            while (end >= 0 && charactersToRemove.Contains(input[end]))
            {
                end--;
            }

            return input.Substring(0, end + 1);
        }

        public static string RemoveDiacritics(this string text)
        {
            var normalizedString = text.Normalize(NormalizationForm.FormD);
            var sb = new StringBuilder();

            foreach (var c in normalizedString)
            {
                var unicodeCategory = CharUnicodeInfo.GetUnicodeCategory(c);
                if (unicodeCategory != UnicodeCategory.NonSpacingMark)
                {
                    sb.Append(c);
                }
            }

            // Recomposing keeps the remaining characters in composed form, so "Novák" becomes
            // "Novak".
            return sb.ToString().Normalize(NormalizationForm.FormC);
        }

    }
}
