/*
 * A small hand-written JSON writer and reader for message dictionaries. Gerar walks a value
 * recursively: strings are escaped, bool, int, long and double are written as literals,
 * dictionaries become objects, other enumerables become arrays, and anything else is written as
 * its ToString text. Ler parses with one index passed by ref, and each reader advances it past
 * what it consumed. Objects come back as Dictionary<string, object> and arrays as List<object>,
 * while numbers stay unconverted strings. Str, Bool and Msg are shortcuts for reading fields and
 * building messages.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;

namespace ZalnoRel
{
    // JSON mínimo: objetos, strings, números, booleanos, arrays e null.
    static class Json
    {
        // ---- geração ----
        public static string Gerar(Dictionary<string, object> d)
        {
            var sb = new StringBuilder();
            Valor(sb, d);
            return sb.ToString();
        }

        static void Valor(StringBuilder sb, object v)
        {
            if (v == null) { sb.Append("null"); return; }
            // Strings are handled before the IEnumerable check, since a string is an enumerable of
            // chars and would otherwise become an array.
            if (v is string) { Texto(sb, (string)v); return; }
            if (v is bool) { sb.Append((bool)v ? "true" : "false"); return; }
            // Invariant culture keeps '.' as the decimal point, so 1.5 becomes "1.5" under any
            // system locale. Other numeric types such as float fall through and are written as
            // quoted text.
            if (v is int || v is long || v is double) { sb.Append(Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture)); return; }
            var dic = v as IDictionary;
            if (dic != null)
            {
                sb.Append('{'); bool primeiro = true;
                foreach (DictionaryEntry e in dic)
                {
                    if (!primeiro) sb.Append(',');
                    primeiro = false;
                    // Keys are always written as strings through their ToString.
                    Texto(sb, e.Key.ToString());
                    sb.Append(':');
                    Valor(sb, e.Value);
                }
                sb.Append('}'); return;
            }
            var enu = v as IEnumerable;
            if (enu != null)
            {
                sb.Append('['); bool primeiro = true;
                foreach (object o in enu)
                {
                    if (!primeiro) sb.Append(',');
                    primeiro = false;
                    Valor(sb, o);
                }
                sb.Append(']'); return;
            }
            Texto(sb, v.ToString());
        }

        static void Texto(StringBuilder sb, string s)
        {
            sb.Append('"');
            foreach (char c in s)
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4"));
                        else sb.Append(c);
                        break;
                }
            sb.Append('"');
        }

        // ---- leitura ----
        public static Dictionary<string, object> Ler(string s)
        {
            int i = 0;
            object o = LerValor(s, ref i);
            var d = o as Dictionary<string, object>;
            // The top level must be an object. Anything after the closing brace is not checked.
            if (d == null) throw new FormatException("JSON invalido");
            return d;
        }

        static void Espacos(string s, ref int i)
        {
            while (i < s.Length && char.IsWhiteSpace(s[i])) i++;
        }

        static object LerValor(string s, ref int i)
        {
            Espacos(s, ref i);
            if (i >= s.Length) throw new FormatException("JSON incompleto");
            char c = s[i];
            if (c == '{')
            {
                var d = new Dictionary<string, object>();
                i++;
                Espacos(s, ref i);
                // An empty object is handled here so the loop can require a key after every comma.
                if (i < s.Length && s[i] == '}') { i++; return d; }
                while (true)
                {
                    Espacos(s, ref i);
                    string chave = LerTexto(s, ref i);
                    Espacos(s, ref i);
                    if (i >= s.Length || s[i] != ':') throw new FormatException("JSON invalido");
                    i++;
                    // A repeated key keeps its last value.
                    d[chave] = LerValor(s, ref i);
                    Espacos(s, ref i);
                    if (i < s.Length && s[i] == ',') { i++; continue; }
                    if (i < s.Length && s[i] == '}') { i++; return d; }
                    throw new FormatException("JSON invalido");
                }
            }
            if (c == '[')
            {
                var l = new List<object>();
                i++;
                Espacos(s, ref i);
                if (i < s.Length && s[i] == ']') { i++; return l; }
                while (true)
                {
                    l.Add(LerValor(s, ref i));
                    Espacos(s, ref i);
                    if (i < s.Length && s[i] == ',') { i++; continue; }
                    if (i < s.Length && s[i] == ']') { i++; return l; }
                    throw new FormatException("JSON invalido");
                }
            }
            if (c == '"') return LerTexto(s, ref i);
            // Literals are matched by prefix only, so "trueX" yields true and the X then fails the
            // separator check in the caller.
            if (s.Substring(i).StartsWith("true")) { i += 4; return true; }
            if (s.Substring(i).StartsWith("false")) { i += 5; return false; }
            if (s.Substring(i).StartsWith("null")) { i += 4; return null; }
            int ini = i;
            while (i < s.Length && "+-0123456789.eE".IndexOf(s[i]) >= 0) i++;
            if (i == ini) throw new FormatException("JSON invalido");
            // Returned as text, so 5960 arrives as "5960" and callers convert it themselves.
            return s.Substring(ini, i - ini);
        }

        static string LerTexto(string s, ref int i)
        {
            if (i >= s.Length || s[i] != '"') throw new FormatException("JSON invalido");
            i++;
            var sb = new StringBuilder();
            while (i < s.Length)
            {
                char c = s[i++];
                if (c == '"') return sb.ToString();
                if (c != '\\') { sb.Append(c); continue; }
                // A backslash at the very end falls through to the "incomplete" exception.
                if (i >= s.Length) break;
                char e = s[i++];
                switch (e)
                {
                    case 'n': sb.Append('\n'); break;
                    case 'r': sb.Append('\r'); break;
                    case 't': sb.Append('\t'); break;
                    case 'b': sb.Append('\b'); break;
                    case 'f': sb.Append('\f'); break;
                    case 'u':
                        if (i + 4 > s.Length) throw new FormatException("JSON incompleto");
                        // Takes exactly four hex digits; non-hex text makes Convert throw a
                        // FormatException.
                        sb.Append((char)Convert.ToInt32(s.Substring(i, 4), 16));
                        i += 4;
                        break;
                    // Escapes such as \", \\ and \/ append the character itself.
                    default: sb.Append(e); break;
                }
            }
            throw new FormatException("JSON incompleto");
        }

        // Atalhos para extrair campos.
        public static string Str(Dictionary<string, object> d, string k)
        {
            object v;
            // Returns "" for a null dictionary, a missing key or a null value; numbers are already
            // strings.
            return d != null && d.TryGetValue(k, out v) && v != null ? v.ToString() : "";
        }
        public static bool Bool(Dictionary<string, object> d, string k)
        {
            object v;
            // Only a real boolean true counts, so the string "true" gives false.
            return d != null && d.TryGetValue(k, out v) && v is bool && (bool)v;
        }
        public static Dictionary<string, object> Msg(params object[] pares)
        {
            var d = new Dictionary<string, object>();
            // Arguments alternate key, value; an odd trailing element is ignored.
            for (int i = 0; i + 1 < pares.Length; i += 2) d[pares[i].ToString()] = pares[i + 1];
            return d;
        }
    }
}
