/*
 * Reads key=value settings from a servidor.cfg resource embedded in the running assembly and then
 * from a servidor.cfg file in the application folder, so an entry in the file replaces the
 * embedded entry with the same key. Loading happens once, on the first lookup, and later calls
 * reuse the cached dictionary. Typed accessors turn the text into numbers or colors and fall back
 * to the caller's default when a key is absent, empty or unparsable.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Reflection;

namespace ZalnoRel
{
    // Configuração de servidor.cfg, embutido no executável ou ao lado dele.
    static class Config
    {
        /// <summary>
        /// Null until the first Carregar; afterwards it holds lowercased keys mapped to trimmed
        /// values.
        /// </summary>
        static Dictionary<string, string> valores;

        static void Carregar()
        {
            // The field is assigned before reading, so a failed read leaves an empty dictionary
            // and later calls never retry it.
            if (valores != null) return;
            valores = new Dictionary<string, string>();
            try
            {
                using (var s = Assembly.GetExecutingAssembly().GetManifestResourceStream("servidor.cfg"))
                    if (s != null) using (var r = new StreamReader(s, System.Text.Encoding.UTF8)) Ler(r.ReadToEnd());
            }
            catch { }
            try
            {
                string arq = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "servidor.cfg");
                if (File.Exists(arq)) Ler(File.ReadAllText(arq, System.Text.Encoding.UTF8));
            }
            catch { }
        }

        static void Ler(string texto)
        {
            // Drops a leading BOM character, and trimming each line also removes the '\r' of CRLF
            // endings. For example, "Porta = 6000" stores "porta" -> "6000". A line with no '=' or
            // with '=' first is skipped, and a repeated key keeps its last value.
            foreach (string l in texto.TrimStart('\uFEFF').Split('\n'))
            {
                string linha = l.Trim();
                if (linha == "" || linha.StartsWith("#")) continue;
                int i = linha.IndexOf('=');
                if (i > 0) valores[linha.Substring(0, i).Trim().ToLowerInvariant()] = linha.Substring(i + 1).Trim();
            }
        }

        public static string Texto(string chave, string padrao)
        {
            Carregar(); string v;
            // An empty value counts as missing. Keys are matched exactly, so callers must pass
            // them in lowercase.
            return valores.TryGetValue(chave, out v) && v != "" ? v : padrao;
        }

        public static int Numero(string chave, int padrao)
        {
            int v;
            return int.TryParse(Texto(chave, ""), out v) ? v : padrao;
        }

        public static Color Cor(string chave, Color padrao)
        {
            string v = Texto(chave, "");
            if (v == "") return padrao;
            // Accepts "#RRGGBB" or a bare "RRGGBB"; for example, "2B5E89" becomes "#2B5E89". Text
            // that cannot be parsed returns the default.
            try { return ColorTranslator.FromHtml(v.StartsWith("#") ? v : "#" + v); }
            catch { return padrao; }
        }

        public static string Endereco { get { return Texto("endereco", ""); } }
        public static int Porta { get { return Numero("porta", 5960); } }
        public static string Impressao { get { return Texto("impressao", ""); } }
        public static string Empresa { get { return Texto("empresa", "ZalnoRel Software"); } }
        public static string Telefone { get { return Texto("telefone", ""); } }
    }
}
