// Substituto, para rodar aqui, do servidor da empresa e do painel do técnico, num só programa de console.
// TLS com o certificado de teste stubs/teste.pfx em localhost; IDs de 9 dígitos; pedidos pareados por ticket.
// Comandos do técnico na entrada padrão: acessar <id> <senha> [tecnico], tela <arquivo.png>,
// mouse <x> <y> [esquerdo|direito], tecla <vk>, cad, mensagem <texto>, encerrar.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Threading;

namespace ZalnoRel
{
    static class Servidor
    {
        static X509Certificate2 certificado;
        static readonly Dictionary<string, Canal> agentes = new Dictionary<string, Canal>();
        static readonly Dictionary<string, string> pendentes = new Dictionary<string, string>();
        static readonly Random sorteio = new Random();
        static Canal sessao;
        static string arquivoTela;

        static void Main(string[] args)
        {
            int porta = args.Length > 0 ? int.Parse(args[0]) : 5960;
            certificado = new X509Certificate2(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "teste.pfx"), "teste");
            var escuta = new TcpListener(IPAddress.Loopback, porta);
            escuta.Start();
            Console.WriteLine("servidor em localhost:" + porta);
            new Thread(delegate()
            {
                while (true)
                {
                    TcpClient tcp = escuta.AcceptTcpClient();
                    new Thread(delegate() { Atender(tcp); }) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
            string linha;
            while ((linha = Console.ReadLine()) != null)
            {
                try { Comando(linha.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)); }
                catch (Exception ex) { Console.WriteLine("erro: " + ex.Message); }
            }
        }

        static void Atender(TcpClient tcp)
        {
            try
            {
                var ssl = new SslStream(tcp.GetStream(), false);
                ssl.AuthenticateAsServer(certificado);
                using (var c = new Canal(ssl))
                {
                    var m = c.Receber();
                    if (Json.Str(m, "tipo") == "registrar") Controle(c, Json.Str(m, "id"));
                    else if (Json.Str(m, "tipo") == "atender") Sessao(c, Json.Str(m, "ticket"));
                }
            }
            catch (Exception ex) { Console.WriteLine("conexao: " + ex.Message); }
        }

        // Conexão de controle de um agente: o ID que ele já tem, ou um novo.
        static void Controle(Canal c, string id)
        {
            if (id == "") id = sorteio.Next(100000000, 1000000000).ToString();
            lock (agentes) agentes[id] = c;
            c.Enviar(Json.Msg("tipo", "id", "id", id));
            Console.WriteLine("agente " + id + " conectado");
            while (c.Receber() != null) { }
            Canal atual;
            lock (agentes) if (agentes.TryGetValue(id, out atual) && atual == c) agentes.Remove(id);
            Console.WriteLine("agente " + id + " desconectado");
        }

        // Conexão de sessão: o painel responde ao desafio com a senha do pedido e, aceito, passa a receber as respostas.
        static void Sessao(Canal c, string ticket)
        {
            string senha;
            lock (pendentes)
            {
                if (!pendentes.TryGetValue(ticket, out senha)) return;
                pendentes.Remove(ticket);
            }
            var desafio = c.Receber();
            c.Enviar(Json.Msg("tipo", "resposta", "hmac", Protocolo.Resposta(Protocolo.Chave(senha), Json.Str(desafio, "nonce"))));
            var r = c.Receber();
            bool aceito = Json.Str(r, "tipo") == "aceito";
            // Aceita, a sessão já recebe comandos quando o técnico lê "aceito".
            if (aceito) sessao = c;
            Console.WriteLine(r == null ? "conexao fechada" : Json.Str(r, "tipo"));
            if (!aceito) return;
            Dictionary<string, object> m;
            while ((m = c.Receber()) != null && Json.Str(m, "tipo") != "fim")
            {
                if (Json.Str(m, "tipo") != "tela") continue;
                File.WriteAllBytes(arquivoTela, Convert.FromBase64String(Json.Str(m, "png")));
                Console.WriteLine("tela " + Json.Str(m, "largura") + "x" + Json.Str(m, "altura") + " salva em " + arquivoTela);
            }
            sessao = null;
            Console.WriteLine("sessao encerrada");
        }

        static void Comando(string[] a)
        {
            if (a.Length == 0) return;
            switch (a[0])
            {
                case "acessar":
                    string ticket = Guid.NewGuid().ToString("N");
                    Canal agente;
                    lock (agentes)
                        if (!agentes.TryGetValue(a[1], out agente)) { Console.WriteLine("ID " + a[1] + " nao conectado"); return; }
                    lock (pendentes) pendentes[ticket] = a[2];
                    agente.Enviar(Json.Msg("tipo", "pedido", "ticket", ticket, "tecnico", string.Join(" ", a, 3, a.Length - 3)));
                    break;
                case "tela": arquivoTela = Path.GetFullPath(a[1]); Enviar(Json.Msg("tipo", "tela")); break;
                case "mouse": Enviar(Json.Msg("tipo", "mouse", "x", int.Parse(a[1]), "y", int.Parse(a[2]), "botao", a.Length > 3 ? a[3] : "")); break;
                case "tecla": Enviar(Json.Msg("tipo", "tecla", "vk", int.Parse(a[1]))); break;
                case "cad": Enviar(Json.Msg("tipo", "cad")); break;
                case "mensagem": Enviar(Json.Msg("tipo", "mensagem", "texto", string.Join(" ", a, 1, a.Length - 1))); break;
                case "encerrar": Enviar(Json.Msg("tipo", "fim")); break;
                default: Console.WriteLine("comando desconhecido: " + a[0]); break;
            }
        }

        static void Enviar(Dictionary<string, object> msg)
        {
            if (sessao == null) throw new InvalidOperationException("nenhuma sessao aberta");
            sessao.Enviar(msg);
        }
    }
}
