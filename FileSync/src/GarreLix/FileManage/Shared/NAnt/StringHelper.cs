/*
 * Static string helpers for identifier-style match codes, splitting, e-mail and number checks,
 * line-break markup and zero padding. The match-code path runs from GenerateMatchcode through
 * IsValidMatchcode and RxReplace, both thin wrappers that turn a letter-flag string into
 * RegexOptions. No state is shared between calls.
 */
using System;
using System.Collections;
using System.Globalization;
using System.Text.RegularExpressions;

namespace GarreLix.FileManage.Shared.NAnt
{
    public class StringHelper
    {
        /// <summary>
        /// Returns matchcode unchanged if it already passes IsValidMatchcode. Otherwise it derives
        /// one from name, which must not be null. An empty or blank name yields an empty string,
        /// which IsValidMatchcode would reject.
        /// </summary>
        public static string GenerateMatchcode(string matchcode, string name)
        {
            // Falls ein Matchcode angegeben wurde, wird er geprüft und unverändert zurückgegeben
            if (IsValidMatchcode(matchcode))
                return matchcode;

            // Den Namen in einen gültigen Match-Code umformen
            matchcode = name.ToLower(); // Kleinbuchstaben
            matchcode = matchcode.Trim(); // Leerraum vorne und hinten entfernen
            // Because Multiline is not set, ^ matches only at the start, so at most one character
            // changes here even with the g flag. Example: " 9 Äpfel" becomes "9 äpfel", then "_
            // äpfel".
            matchcode = RxReplace(matchcode, "^[^a-z_]", "_", "gs"); // Erstes Zeichen überprüfen
            // Continuing the example, the space and "ä" become underscores, giving "___pfel".
            matchcode = RxReplace(matchcode, "[^a-z0-9_]", "_", "gs"); // Überflüssige Zeichen entfernen
            return matchcode;
        }


        /// <summary>
        /// Like String.Split, but drops empty parts, so "a,,b," with ',' gives ["a","b"].
        /// </summary>
        public static string[] SplitEx(string s, params char[] separator)
        {
            string[] parts = s.Split(separator);
            ArrayList result = new ArrayList();

            foreach (string part in parts)
            {
                if (part.Length > 0)
                    result.Add(part);
            }

            return (string[])result.ToArray(typeof(string));
        }


        public static bool IsValidMatchcode(string matchcode)
        {
            // \z anchors at the true end, so a trailing newline fails where $ would pass. "a1_"
            // passes, while "1a" and "" fail.
            return matchcode != null && RxTest(matchcode, @"^[a-z_][a-z0-9_]*\z", "s");
        }


        public static bool IsEMail(string s)
        {
            if ((s == null) || (s.Length <= 0))
                return false;

            s = s.Trim();
            int index = s.IndexOf("@");

            if (index < 0)
                return false;
            else if ((s.LastIndexOf(".") < (index + 1)))
                return false;
            else if (s.IndexOf("@", index + 1) > index)
                return false;
            else if (s.Substring(index + 1, 1) == ".")
                return false;
            else if (s.Substring(s.Length - 2).IndexOf(".") > 0)
                return false;

            return true;
        }


        public static string FormatMultiline(string in_str)
        {
            if (in_str == null)
                return "";

            string out_str = in_str;

            if (out_str.Length > 0)
            {
                // CRLF and lone CR are folded into LF first, so each line break becomes exactly
                // one markup break rather than two.
                out_str = out_str.Replace("\r\n", "\n");
                out_str = out_str.Replace("\r", "\n");
                out_str = out_str.Replace("\n", "\x003cbr\x003e");

                return out_str;
            }
            else
                return in_str;
        }


        public static bool IsNumeric(string str)
        {
            if (str == null)
                return false;
            if (str.Length == 0)
                return false;

            double parsed;
            // Parsing uses invariant culture, so '.' is the decimal point and ',' groups
            // thousands. Exponents are not allowed: "1,234.5" and " -3 " pass, but "1e5" fails.
            return Double.TryParse(str, NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite | NumberStyles.AllowLeadingSign | NumberStyles.AllowTrailingSign | NumberStyles.AllowDecimalPoint | NumberStyles.AllowThousands, NumberFormatInfo.InvariantInfo, out parsed);
        }


        /// <summary>
        /// Führt Regex.Replace aus, verwendet aber außerdem ein Flags-Parameter. in 
        /// dem die folgenden Flags kodiert sein können:<br/>
        /// - i (case insensitive)<br/>
        /// - x (ignore whitespaces)<br/>
        /// - m (multiline)<br/>
        /// - g (all matches, not only the first)<br/>
        /// </summary>
        public static string RxReplace(string text, string pattern, string replacement, string flags)
        {
            // flags must not be null. The s flag is also honoured, though the summary does not
            // list it. A new Regex is built on every call.
            RegexOptions rxOptions = 0;

            if (flags.IndexOf("i") >= 0)
                rxOptions = rxOptions | RegexOptions.IgnoreCase;

            if (flags.IndexOf("x") >= 0)
                rxOptions = rxOptions | RegexOptions.IgnorePatternWhitespace;

            if (flags.IndexOf("m") >= 0)
                rxOptions = rxOptions | RegexOptions.Multiline;

            if (flags.IndexOf("s") >= 0)
                rxOptions = rxOptions | RegexOptions.Singleline;

            Regex rx = new Regex(pattern, rxOptions);

            // Without g, only the first match is replaced.
            if (flags.IndexOf("g") >= 0)
                return rx.Replace(text, replacement);
            else
                return rx.Replace(text, replacement, 1);
        }


        /// <summary>
        /// Führt Regex.IsMatch aus, verwendet aber außerdem ein Flags-Parameter. in 
        /// dem die folgenden Flags kodiert sein können:<br/>
        /// - i (case insenstive)<br/>
        /// - x (ignore whitespaces)<br/>
        /// - m (multiline)<br/>
        /// - s (singleline)
        /// </summary>
        public static bool RxTest(string text, string pattern, string flags)
        {
            RegexOptions rxOptions = 0;

            if (flags.IndexOf("i") >= 0)
                rxOptions = rxOptions | RegexOptions.IgnoreCase;

            if (flags.IndexOf("x") >= 0)
                rxOptions = rxOptions | RegexOptions.IgnorePatternWhitespace;

            if (flags.IndexOf("m") >= 0)
                rxOptions = rxOptions | RegexOptions.Multiline;

            if (flags.IndexOf("s") >= 0)
                rxOptions = rxOptions | RegexOptions.Singleline;

            Regex rx = new Regex(pattern, rxOptions);
            return rx.IsMatch(text);
        }


        public static string MakeNumLen(object text, int length)
        {
            // Convert.ToString turns null into an empty string. The value is never truncated, so
            // ("42", 5) gives "00042", and a length at or below the current length returns the
            // text as is.
            string tmp = Convert.ToString(text);

            while (tmp.Length < length)
                tmp = "0" + tmp;

            return tmp;
        }
    }
}
