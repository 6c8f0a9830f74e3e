/*
 * Scans text while skipping nested brackets and quoted strings: FindNext finds a closing
 * character, and SmartSplit uses it to split only at top-level separators.
 */
using System.Collections.Generic;

namespace ExprParser
{
    public static class StrUtils
    {
        /// <summary>
        /// Positions are 1-based. Whole (…), […] and "…" groups are stepped over; inside a string a
        /// backslash escapes the next char.
        /// </summary>
        public static int FindNext(string s, int from, char ch)
        {
            for (int i = from - 1; i < s.Length; i++)
                if (ch == '"' && s[i] == '\\') i++;
                else if (s[i] == ch) return i + 1;
                else if (ch != '"' && "([\"".IndexOf(s[i]) >= 0) i = FindNext(s, i + 2, Closing(s[i])) - 1;
            throw new ExprParseException(s, $"'{ch}' expected");
        }

        static char Closing(char ch) => ch == '(' ? ')' : ch == '[' ? ']' : '"';

        public static string[] SmartSplit(string s, string sep = " ", int count = -1)
        {
            var res = new List<string>();
            int start = 0;
            // count limits the number of pieces, and the last piece takes the rest: "a=b=c" split
            // on "=" with 2 gives a and b=c. The default -1 is never reached.
            for (int i = 0; i < s.Length && res.Count != count - 1; i++)
                if (string.CompareOrdinal(s, i, sep, 0, sep.Length) == 0)
                {
                    res.Add(s.Substring(start, i - start));
                    start = i + sep.Length;
                    i = start - 1;
                }
                else if ("([\"".IndexOf(s[i]) >= 0) i = FindNext(s, i + 2, Closing(s[i])) - 1;
            res.Add(s.Substring(start));
            return res.ToArray();
        }

        public static string EscapeStrSyms(string s) => s.Replace("\\", "\\\\").Replace("\"", "\\\"");
    }
}
