/*
 * String and regex helpers that return F# types, where a null option reference means None.
 * op_AtEquals gives a case-insensitive "contains" test for strings and an exact test for chars.
 * MatchGroups and ExtractIdParameter return None for null or unmatched input, and arrayItem uses a
 * default when the index is None or out of range.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.FSharp.Core;
using Microsoft.FSharp.Collections;
using System.Globalization;

namespace Mellaria.SAF.SAFSQLClient
{
    public static class Helpers
    {
        public static T dprint<T>(PrintfFormat<T, Unit, string, Unit> fmt)
        {
            // The continuation receives the formatted text and does nothing with it, so the result
            // of applying all format arguments is discarded.
            return PrintfModule.PrintFormatToStringThen(FuncConvert.ToFSharpFunc<string>(_ => { }), fmt);
        }

        public static bool isEmpty(string s)
        {
            return string.IsNullOrEmpty(s);
        }
 
        /// <summary>
        /// Tests whether s contains c: strings ignoring case, chars exactly,
        /// any other value by its invariant text or Object.ToString().
        /// </summary>
        /// <param name="s">Evaluation string</param>
        /// <param name="c">Any string, char or value type</param>
        public static bool op_AtEquals(string s, object c)
        {
            string strParam;
            if ((strParam = (c as string)) != null)
            {
                return s.IndexOf(strParam, StringComparison.OrdinalIgnoreCase) >= 0;
            }

            // A boxed char is matched ordinally and case-sensitively, unlike the string branch.
            if (LanguagePrimitives.IntrinsicFunctions.TypeTestGeneric<char>(c))
            {
                return s.IndexOf((char) c) >= 0;
            }
            else
            {
                // A null c becomes an empty string, and IndexOf of an empty string returns 0, so a
                // null c always matches.
                string paramStr = (c != null) 
                        ? (c as IFormattable)?.ToString(null, CultureInfo.InvariantCulture) ?? c.ToString()
                        : "";
                return s.IndexOf(paramStr, StringComparison.OrdinalIgnoreCase) >= 0;
            }
        }

        public static FSharpOption<FSharpList<Group>> MatchGroups(string pattern, string input)
        {
            if (input == null) return null;
            // Group 0 is the whole match, so the returned list starts with it; for example,
            // "(\\d+)" on "a12" gives ["12"; "12"].
            Match m = Regex.Match(input, pattern, RegexOptions.Compiled);
            return m.Success
                    ? FSharpOption<FSharpList<Group>>.Some(SeqModule.ToList(m.Groups.Cast<Group>()))
                    : null;
 
        }

        /// <summary>
        /// The item at index, or def when index is None or outside the array.
        /// </summary>
        internal static T arrayItem<T>(T[] row, T def, FSharpOption<int> index)
        {
            return index != null && index.Value >= 0 && index.Value < row.Length ? row[index.Value] : def;
        }

        public static FSharpOption<string> ExtractIdParameter(string input)
        {
            if(input == null) return null;
            // Only spaces are removed, and the whole input is lowercased, so " ID = Ab " yields
            // Some "ab".
            string compact = input.Replace(" ", "").ToLower();
            return compact.Length >= 3 && string.Equals(
                compact.Substring(0, 3),
                "id=")
                    ? FSharpOption<string>.Some(compact.Substring(3))
                    : null;
        }
    }
}
