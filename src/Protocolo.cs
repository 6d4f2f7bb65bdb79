using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace ZalnoRel
{
    // Senha, desafio e mensagens trocadas com o servidor: um objeto JSON por linha.
    static class Protocolo
    {
        /// <summary>
        /// The key derived from a password. Only this key is kept or used; the password itself is
        /// never stored or sent. Both ends derive it the same way, so the salt is fixed.
        /// </summary>
        public static byte[] Chave(string senha)
        {
            using (var d = new Rfc2898DeriveBytes(Encoding.UTF8.GetBytes(senha), Encoding.ASCII.GetBytes("ZenviNor"), 10000))
                return d.GetBytes(32);
        }

        // Resposta ao desafio: HMAC-SHA256 do desafio com a chave, em base64.
        public static string Resposta(byte[] chave, string desafio)
        {
            using (var h = new HMACSHA256(chave))
                return Convert.ToBase64String(h.ComputeHash(Encoding.UTF8.GetBytes(desafio)));
        }
    }

    // Uma conexão já autenticada (TLS). Envios de threads diferentes não se misturam.
    class Canal : IDisposable
    {
        private readonly Stream fluxo;
        private readonly StreamReader leitor;
        private readonly object trava = new object();

        public Canal(Stream fluxo)
        {
            this.fluxo = fluxo;
            leitor = new StreamReader(fluxo, new UTF8Encoding(false));
        }

        public void Enviar(Dictionary<string, object> msg)
        {
            byte[] b = Encoding.UTF8.GetBytes(Json.Gerar(msg) + "\n");
            lock (trava) { fluxo.Write(b, 0, b.Length); fluxo.Flush(); }
        }

        /// <summary>
        /// Returns null when the other end closes the connection.
        /// </summary>
        public Dictionary<string, object> Receber()
        {
            string linha;
            do linha = leitor.ReadLine(); while (linha != null && linha.Trim() == "");
            return linha == null ? null : Json.Ler(linha);
        }

        public void Dispose()
        {
            try { fluxo.Dispose(); } catch { }
        }
    }
}
