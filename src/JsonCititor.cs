/*
 * Turns a JSON text holding one object into nested dictionaries and lists by recursive descent
 * over a single shared index i. The index is passed by ref, so each reader leaves it just past
 * what it consumed. Obiect checks the outer braces and any trailing text. Valoare dispatches on
 * the first non-space character to the object, array, string, literal or number readers. Text,
 * Intreg and Bool then read typed values out of the result without throwing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace BriveTro.Tekla
{
    /// <summary>
    /// Citeste un obiect JSON in dictionar: valorile sint string, double, bool, null,
    /// List&lt;object&gt; sau alt dictionar. Un text stricat da FormatException.
    /// </summary>
    internal static class JsonCititor
    {
        public static Dictionary<string, object> Obiect(string json)
        {
            int i = 0;
            var s = json ?? "";
            Spatii(s, ref i);
            if (i >= s.Length || s[i] != '{') throw new FormatException("JSON: astept un obiect");
            // The cast holds because the '{' check above guarantees Valoare takes its object
            // branch.
            var d = (Dictionary<string, object>)Valoare(s, ref i);
            Spatii(s, ref i);
            // Anything other than whitespace after the closing brace is rejected; for example `{}
            // x` fails at index 3.
            if (i < s.Length) throw new FormatException("JSON: text dupa obiect, la " + i);
            return d;
        }

        /// <summary>"" daca cheia lipseste sau e null; altfel valoarea ca text (numerele cu punct).</summary>
        public static string Text(Dictionary<string, object> d, string k)
        {
            if (d == null || !d.TryGetValue(k, out var v) || v == null) return "";
            if (v is string s) return s;
            // Every number is stored as a double, so an input 3 comes back as "3" and 2.5 as "2.5"
            // whatever the machine's culture; lists and nested objects fall through to "".
            if (v is double n) return n.ToString(CultureInfo.InvariantCulture);
            if (v is bool b) return b ? "true" : "false";
            return "";
        }

        /// <summary>Numai numerele intregi care incap in int; altfel null.</summary>
        public static int? Intreg(Dictionary<string, object> d, string k)
        {
            // A value is accepted only if it was parsed as a number, has no fractional part and
            // lies within int range: 7 gives 7, while 7.5, 3e10 or the string "7" give null.
            if (d != null && d.TryGetValue(k, out var v) && v is double n
                && n == Math.Floor(n) && n >= int.MinValue && n <= int.MaxValue)
                return (int)n;
            return null;
        }

        public static bool? Bool(Dictionary<string, object> d, string k)
            => d != null && d.TryGetValue(k, out var v) && v is bool b ? b : (bool?)null;

        static void Spatii(string s, ref int i)
        {
            while (i < s.Length && char.IsWhiteSpace(s[i])) i++;
        }

        /// <summary>
        /// Skips whitespace and peeks at the next character without consuming it, so callers
        /// advance i themselves once they accept it.
        /// </summary>
        static char Urmatorul(string s, ref int i)
        {
            Spatii(s, ref i);
            if (i >= s.Length) throw new FormatException("JSON: textul se termina prea devreme");
            return s[i];
        }

        static object Valoare(string s, ref int i)
        {
            char c = Urmatorul(s, ref i);
            switch (c)
            {
                case '{':
                {
                    var d = new Dictionary<string, object>();
                    i++;
                    // An empty object returns at once; otherwise the loop below expects a quoted
                    // key.
                    if (Urmatorul(s, ref i) == '}') { i++; return d; }
                    while (true)
                    {
                        if (Urmatorul(s, ref i) != '"') throw new FormatException("JSON: astept o cheie, la " + i);
                        var k = Sir(s, ref i);
                        if (Urmatorul(s, ref i) != ':') throw new FormatException("JSON: astept ':', la " + i);
                        i++;
                        // A repeated key overwrites the earlier value, so the last one wins.
                        d[k] = Valoare(s, ref i);
                        // The separator is consumed before it is checked, which is why the error
                        // reports i - 1.
                        c = Urmatorul(s, ref i);
                        i++;
                        if (c == '}') return d;
                        if (c != ',') throw new FormatException("JSON: astept ',' sau '}', la " + (i - 1));
                    }
                }
                case '[':
                {
                    var l = new List<object>();
                    i++;
                    if (Urmatorul(s, ref i) == ']') { i++; return l; }
                    while (true)
                    {
                        l.Add(Valoare(s, ref i));
                        c = Urmatorul(s, ref i);
                        i++;
                        if (c == ']') return l;
                        if (c != ',') throw new FormatException("JSON: astept ',' sau ']', la " + (i - 1));
                    }
                }
                case '"': return Sir(s, ref i);
                case 't': return Cuvant(s, ref i, "true", true);
                case 'f': return Cuvant(s, ref i, "false", false);
                case 'n': return Cuvant(s, ref i, "null", null!);
                default:
                {
                    // The scan collects only characters that can occur in a number and leaves the
                    // shape to double.TryParse, so an unexpected first character such as 'x' gives
                    // an empty substring and the error, and "1.2.3" fails in the parse.
                    int start = i;
                    while (i < s.Length && "+-0123456789.eE".IndexOf(s[i]) >= 0) i++;
                    if (!double.TryParse(s.Substring(start, i - start), NumberStyles.Float, CultureInfo.InvariantCulture, out var n))
                        throw new FormatException("JSON: valoare necunoscuta, la " + start);
                    return n;
                }
            }
        }

        static object Cuvant(string s, ref int i, string cuvant, object valoare)
        {
            // Any difference from the expected literal throws; a word that merely starts with it,
            // such as `nullx`, passes here and then fails at the caller's separator check.
            if (string.CompareOrdinal(s, i, cuvant, 0, cuvant.Length) != 0)
                throw new FormatException("JSON: valoare necunoscuta, la " + i);
            i += cuvant.Length;
            return valoare;
        }

        static string Sir(string s, ref int i)
        {
            var sb = new StringBuilder();
            i++;   // ghilimelele de deschidere
            while (true)
            {
                if (i >= s.Length) throw new FormatException("JSON: text neinchis");
                char c = s[i++];
                if (c == '"') return sb.ToString();
                // Characters other than the backslash, raw control characters included, are copied
                // as they are.
                if (c != '\\') { sb.Append(c); continue; }
                if (i >= s.Length) throw new FormatException("JSON: text neinchis");
                c = s[i++];
                switch (c)
                {
                    case '"': case '\\': case '/': sb.Append(c); break;
                    case 'n': sb.Append('\n'); break;
                    case 'r': sb.Append('\r'); break;
                    case 't': sb.Append('\t'); break;
                    case 'b': sb.Append('\b'); break;
                    case 'f': sb.Append('\f'); break;
                    case 'u':
                        if (i + 4 > s.Length || !int.TryParse(s.Substring(i, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var u))
                            throw new FormatException("JSON: \\u gresit, la " + i);
                        sb.Append((char)u);
                        i += 4;
                        break;
                    default: throw new FormatException("JSON: escape necunoscut \\" + c);
                }
            }
        }
    }
}
