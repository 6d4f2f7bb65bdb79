using System;
using System.IO;
using System.Text;

namespace ZalnoRel
{
    // ID deste computador dado pelo servidor: na pasta comum de dados e, se ela não aceita gravar, na do usuário.
    class Identidade
    {
        public string Id { get; set; }

        public static string[] Pastas
        {
            get
            {
                return new[] {
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ZenviNor"),
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZenviNor") };
            }
        }

        /// <summary>
        /// The first folder that holds an ID wins. Without one, Id is "" and the server gives a new one.
        /// </summary>
        public static Identidade Carregar()
        {
            foreach (string pasta in Pastas)
            {
                try
                {
                    string id = File.ReadAllText(Path.Combine(pasta, "id.txt")).Trim();
                    if (id != "") return new Identidade { Id = id };
                }
                catch { }
            }
            return new Identidade { Id = "" };
        }

        /// <summary>
        /// Saves in the first of the folders that can be written. Returns false when none can.
        /// </summary>
        public bool SalvarEm(string[] pastas)
        {
            foreach (string pasta in pastas)
            {
                try
                {
                    Directory.CreateDirectory(pasta);
                    File.WriteAllText(Path.Combine(pasta, "id.txt"), Id);
                    return true;
                }
                catch { }
            }
            return false;
        }

        // "123456789" vira "123 456 789".
        public static string Formatar(string id)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < id.Length; i++)
            {
                if (i > 0 && i % 3 == 0) sb.Append(' ');
                sb.Append(id[i]);
            }
            return sb.ToString();
        }
    }
}
