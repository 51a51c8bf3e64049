using ServiceStack.Text;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace RalraVel {
    public static class StringExt {
        public static string JoinIfNotEmpty(string clue, params string[] toJoin) {
            return JoinIfNotEmpty(clue, toJoin.AsEnumerable());
        }

        /// <summary>
        /// Null and empty entries are dropped, so no doubled separators: ("-", "a", "", "b") gives
        /// "a-b". Whitespace-only entries are kept.
        /// </summary>
        public static string JoinIfNotEmpty(string clue, IEnumerable<string> toJoin) {
            return string.Join(clue, toJoin.Where(tj => !string.IsNullOrEmpty(tj)));
        }

        /// <summary>
        /// Spojí stringy od prvního do předposledního clue a k nim přidá poslední plus clueLast
        /// </summary>
        /// <param name="clue"></param>
        /// <param name="clueLast"></param>
        /// <param name="toJoin"></param>
        /// <returns></returns>
        public static string JoinIfNotEmptyWithSpecLast(string clue, string clueLast,  IEnumerable<string> toJoin) {
            // notNoN is lazy; each Count, Take and Last re-runs the filter over toJoin. Example:
            // (", ", " a ", ["x", "", "y", "z"]) gives "x, y a z".
            var notNoN = toJoin.Where(s => !string.IsNullOrEmpty(s));
            if (notNoN.Count() == 0) return "";
            if (notNoN.Count() == 1) return notNoN.First();
            var ret = string.Join(clue, notNoN.Take(notNoN.Count() - 1));
            ret = ret + clueLast + notNoN.Last();
            return ret;
        }

        /// <summary>
        /// Pokud je prvni argument nebo Empty nebo Null, vrátí se druhý argument, jinak první
        /// </summary>
        /// <param name="s1"></param>
        /// <param name="s2"></param>
        /// <returns></returns>
        public static string IfNullOrEmptyReturn(this string s1, string s2) {
            if (string.IsNullOrEmpty(s1)) return s2;
            return s1;
        }

        /// <summary>
        /// Vrací texty v češtině jako: 15 pozic, 3 pozice, 1 položka
        /// </summary>
        /// <param name="c"></param>
        /// <param name="jedna"></param>
        /// <param name="doPeti"></param>
        /// <param name="nadPet"></param>
        /// <returns></returns>
        public static string Cislovani(int c, string jedna, string doPeti, string nadPet) {
            // tvar se řídí celým číslem, ne poslední číslicí: 11 i 21 pozic
            if (c == 0) return nadPet;
            // Only 1 gives jedna; 2 to 4 give doPeti; 0 and 5 upward give nadPet.
            if (c == 1) return jedna;
            if (c < 5) return doPeti;
            return nadPet;
        }
        /// <summary>
        /// Extension nad dvouprvkovym predavaným polem, vrací první el, pokud je cnt = 1, jinak druhý el.
        /// </summary>
        /// <param name="jm"></param>
        /// <param name="cnt"></param>
        /// <returns></returns>
        public static string JednotneMnozne(this string[] jm, int cnt) {
            // Any cnt other than 1, including 0, takes jm[1], so jm needs two elements unless cnt
            // is 1.
            if (cnt == 1) return jm[0];
            return jm[1];
        }

        /// <summary>
        /// Vrací max. předanou délku stringu, pokud je  null vrací null
        /// </summary>
        /// <param name="source"></param>
        /// <param name="length"></param>
        /// <returns></returns>
        public static string Truncate(this string source, int length) {
            if (string.IsNullOrEmpty(source)) return source;
            // Null and empty pass through unchanged. A negative length throws from Substring.
            if (source.Length > length) {
                source = source.Substring(0, length);
            }
            return source;
        }

        /// <summary>
        /// Vrací konec  stringu maximálně do zadane délky
        /// </summary>
        /// <param name="source"></param>
        /// <param name="length"></param>
        /// <returns></returns>
        public static string TruncateEnd(this string source, int length) {
            if (string.IsNullOrEmpty(source)) return source;
            if (source.Length > length) {
                // Keeps the last length characters: "abcdef" with 2 gives "ef".
                source = source.Substring(source.Length - length);
            }
            return source;
        }

        /// <summary>
        /// Vrací max. předanou délku stringu, pokud je  null vrací null, pokud je víc - přidá hodnotu limitu do stringu
        /// </summary>
        /// <param name="source"></param>
        /// <param name="length"></param>
        /// <returns></returns>
        public static string Limit(this string source, int length, string znackaLimitu) {
            if (string.IsNullOrEmpty(source)) return source;
            if (source.Length > length) {
                // The marker is added after the cut, so the result can exceed length: "abcdef"
                // with 3 and "…" gives "abc…".
                source = source.Substring(0, length) + znackaLimitu;
            }
            return source;
        }

        /// <summary>
        /// Zopakuje textový řetězec zadaný v parametru n-krat
        /// </summary>
        /// <param name="s"></param>
        /// <param name="n"></param>
        /// <returns></returns>
        public static string Repeat(this string s, int n) {
            // "ab".Repeat(3) gives "ababab"; n = 0 gives an empty string, and a negative n throws
            // from Enumerable.Range.
            return new string(Enumerable.Range(0, n).SelectMany(x => s).ToArray());
        }

        /// <summary>
        /// Zopakuje znak zadaný v parametru n-krat
        /// </summary>
        /// <param name="s"></param>
        /// <param name="n"></param>
        /// <returns></returns>
        public static string Repeat(this char c, int n) {
            return new string(c, n);
        }

        /// <summary>
        /// Vrací text s mezerami nahrazenými &nbsp;
        /// </summary>
        /// <param name="src"></param>
        /// <returns></returns>
        public static string SpToNbSp(this string src) {
            var ret = src.Replace(" ", "&nbsp;");
            return ret;
        }

        public static string NLToBR(this string src) {
            // Environment.NewLine goes first so a "\r\n" pair becomes one tag instead of leaving a
            // stray '\r'.
            var ret = src.Replace(Environment.NewLine, "<br />");
            ret = ret.Replace("\n", "<br />");
            return  ret;
        }

        public static string BRToNL(this string src) {
            // Only these exact lowercase forms are converted; "<BR>" or "<br/>" stay as they are.
            var ret = src.Replace("</br>", Environment.NewLine);
            ret = ret.Replace("<br>", Environment.NewLine);
            ret = ret.Replace("<br />", Environment.NewLine);
            return ret;
        }

        /// <summary>
        /// Vrátí index stringu v poli parametrů, pokud nic vrací -1
        /// </summary>
        /// <param name="str"></param>
        /// <param name="pars"></param>
        /// <returns></returns>
        public static int IndexIn(this string str, params string[] pars) {
            // Exact, case-sensitive match on the first occurrence.
            return Array.IndexOf(pars, str);
        }

        /// <summary>
        /// Zazipuje string
        /// </summary>
        /// <param name="str">string k zipu</param>
        /// <returns>byte pole</returns>
        public static byte[] Zip(this string str) {
            using (var msi = new MemoryStream()) {

                // The array is taken only after the DeflateStream is disposed, which writes the
                // final block. The output is raw deflate with no gzip header.
                using (var gs = new DeflateStream(msi, CompressionMode.Compress)) {
                    using (var sw = new StreamWriter(gs, Encoding.UTF8)) {
                        sw.Write(str);
                    }
                }

                return msi.ToArray();
            }
        }

        /// <summary>
        /// Rozzipuje byte pole
        /// </summary>
        /// <param name="input">byte pole</param>
        /// <returns>unzipnuty string</returns>
        public static string UnZip(this byte[] input) {
            using (var msi = new MemoryStream(input)) {
                // Expects raw deflate as written by Zip; other data throws while reading.
                using (var gs = new DeflateStream(msi, CompressionMode.Decompress)) {
                    using (var sr = new StreamReader(gs, Encoding.UTF8)) {
                        return sr.ReadToEnd();
                    }
                }
            }
        }

        /// <summary>
        /// formatuje text podle stringFormat
        /// </summary>
        /// <param name="fmt"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        public static string Fmt(this string fmt, params object[] args) {
            // Uses the current culture: with a decimal comma, 1.5 formats as "1,5", while
            // FmtInvariant always gives "1.5".
            return String.Format(fmt, args);
        }

        /// <summary>
        /// Formatuje text podle stringFormat, používá InvariantCulture
        /// </summary>
        /// <param name="fmt"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        public static string FmtInvariant(this string fmt, params object[] args) {
            return String.Format(CultureInfo.InvariantCulture, fmt, args);
        }

        /// <summary>
        /// Nahradí zástupná místa {0}, {1}, ... textovou hodnotou odpovídajících argumentů, bez použití string.Format
        /// </summary>
        /// <param name="fmt"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        public static string FmtReplace(this string fmt, params object[] args) {
            var ret = new StringBuilder(fmt);
            // Arguments are substituted in order, so text from an earlier argument is replaced
            // again: ("{0}-{1}", "{1}", "x") gives "x-x". Unmatched placeholders stay, and a null
            // argument throws.
            for (int i = 0; i < args.Length; i++)
                ret.Replace("{" + i + "}", args[i].ToString());

            return ret.ToString();
        }

        /// <summary>
        /// Nahradí nepovolené znaky názvu souboru mezerou a odstraní tečky
        /// </summary>
        /// <param name="inStr"></param>
        /// <returns></returns>
        public static string RemoveIllegalFilenameChars(this string inStr) {
            var ret = inStr;
            // The set of invalid characters depends on the platform; "a.b/c" gives "ab c".
            foreach (var ch in Path.GetInvalidFileNameChars())
                ret = ret.Replace(ch.ToString(), " ");
            ret = ret.Replace(".", "");
            return ret;
        }

        public static byte[] GetBytes(string str) {
            // Copies raw UTF-16 code units in machine byte order, two bytes per char, so "AB"
            // gives four bytes. GetString is the inverse.
            var bytes = new byte[str.Length * 2];
            System.Buffer.BlockCopy(str.ToCharArray(), 0, bytes, 0, bytes.Length);
            return bytes;
        }

        public static string GetString(byte[] bytes) {
            // An odd byte count makes BlockCopy throw, because chars holds only Length / 2 units.
            var chars = new char[bytes.Length / 2];
            System.Buffer.BlockCopy(bytes, 0, chars, 0, bytes.Length);
            return new string(chars);
        }

        /// <summary>
        /// Pokud jsou všechny zadané parametry null ||  empty vrací true
        /// </summary>
        /// <param name="args"></param>
        /// <returns></returns>
        public static bool AllNullOrEmpty(params string[] args) {
            // No arguments gives true here, and false in AnyNullOrEmpty.
            foreach (var str in args) {
                if (!string.IsNullOrEmpty(str))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Pokud je jakýkoli ze zadaných parametrů null ||  empty vrací true
        /// </summary>
        /// <param name="args"></param>
        /// <returns></returns>
        public static bool AnyNullOrEmpty(params string[] args) {
            foreach (var str in args) {
                if (string.IsNullOrEmpty(str))
                    return true;
            }
            return false;

        }


        public static bool ComplexContains(string source, string value) {
            // Ignores case, accents, whitespace and punctuation: "Dvořák, s.r.o." contains "dvorak
            // sro". An empty value always matches.
            int index = CultureInfo.InvariantCulture.CompareInfo.IndexOf(source, value,
                CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace | CompareOptions.IgnoreSymbols);
            return index != -1;
        }

        /// <summary>
        /// smaže mezery v textu
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        public static string RemoveWhitespaces(this string str) {
            // Split(null) splits on every Unicode whitespace character, so "a b\tc\n" gives "abc".
            return string.Join("", str.Split(null));
        }

        /// <summary>
        /// Odstraňuje diakritiku z textů
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        public static string RemoveDiacritics(this string str) {
            if (str == null) return null;
            // FormD splits "č" into "c" plus a combining caron. Dropping the marks and recomposing
            // gives "Žluťoučký" as "Zlutoucky". Letters with no decomposition, like "ł", remain.
            var chars =
                from c in str.Normalize(NormalizationForm.FormD).ToCharArray()
                let uc = CharUnicodeInfo.GetUnicodeCategory(c)
                where uc != UnicodeCategory.NonSpacingMark
                select c;

            var cleanStr = new string(chars.ToArray()).Normalize(NormalizationForm.FormC);
            return cleanStr;
        }

        private class StrCompEmptyLast : IComparer<string> {
            public int Compare(string x, string y) {
                // Null and empty are equal to each other and sort after all other strings; the
                // rest use culture-sensitive CompareTo.
                if (String.IsNullOrEmpty(x) && String.IsNullOrEmpty(y))
                    return 0;
                if (String.IsNullOrEmpty(x))
                    return 1;
                if (String.IsNullOrEmpty(y))
                    return -1;

                return x.CompareTo(y);
            }
        }

        public static IComparer<string> NullOrEmptyLastComparer = new StrCompEmptyLast();

    }
}
