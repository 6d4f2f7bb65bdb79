using System;
using System.Collections.Generic;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Windows.Forms;

namespace ZalnoRel
{
    // O que o agente mostra e pergunta a quem está na frente do computador.
    interface IInterfaceAgente
    {
        void Status(string texto, bool ok);
        void MostrarId(string id);
        bool PedirPermissao(string tecnico);
        void MostrarAviso(string tecnico, Sessao s);
        void ExecutarNaTela(MethodInvoker m);
        void MensagemAviso(string texto);
        void EsconderAviso();
    }

    /// <summary>
    /// Keeps the control connection to the server (registration, ID, technicians' requests) and
    /// serves each request on a session connection of its own.
    /// </summary>
    class Agente
    {
        public const string Aguardando = "Pronto. Aguardando o técnico.";

        private readonly IInterfaceAgente ui;
        private readonly bool permanente;
        private readonly ManualResetEvent parada = new ManualResetEvent(false);
        private volatile bool parado;
        private Canal controle;

        public byte[] Chave { get; set; }
        public bool SenhaRecusada { get; private set; }
        public bool Autenticado { get; private set; }
        // No serviço: o pedido vai para o auxiliar na tela do usuário, em vez de ser atendido aqui.
        public Action<string, string> Encaminhar;

        public Agente(IInterfaceAgente ui, bool permanente, byte[] chave)
        {
            this.ui = ui;
            this.permanente = permanente;
            Chave = chave;
        }

        public void Iniciar()
        {
            new Thread(ManterControle) { IsBackground = true }.Start();
        }

        public void Parar()
        {
            parado = true;
            parada.Set();
            Canal c = controle;
            if (c != null) c.Dispose();
        }

        // Conexão de controle: refeita alguns segundos depois de cair ou ser recusada, até Parar.
        private void ManterControle()
        {
            while (!parado)
            {
                try
                {
                    using (Canal c = Conectar())
                    {
                        controle = c;
                        if (parado) break;
                        c.Enviar(Json.Msg("tipo", "registrar", "id", Identidade.Carregar().Id));
                        Dictionary<string, object> m;
                        while ((m = c.Receber()) != null) Tratar(m);
                    }
                }
                catch (Exception ex) { Diag.Log("controle: " + ex.Message); }
                if (parado) break;
                ui.Status("Sem conexão com o servidor. Tentando novamente...", false);
                parada.WaitOne(5000);
            }
        }

        private void Tratar(Dictionary<string, object> m)
        {
            string tipo = Json.Str(m, "tipo");
            if (tipo == "id")
            {
                var id = new Identidade { Id = Json.Str(m, "id") };
                if (!id.SalvarEm(Identidade.Pastas)) Diag.Log("id: nao foi possivel salvar");
                ui.MostrarId(id.Id);
                ui.Status(Aguardando, true);
            }
            else if (tipo == "pedido")
            {
                string ticket = Json.Str(m, "ticket"), tecnico = Json.Str(m, "tecnico");
                Diag.Log("pedido " + ticket + " de " + tecnico);
                if (Encaminhar != null) Encaminhar(ticket, tecnico);
                else new Thread(delegate() { AtenderDireto(ticket, tecnico); }) { IsBackground = true }.Start();
            }
        }

        /// <summary>
        /// Serves one request on its own session connection and returns when it ends: the
        /// challenge, the customer's permission in temporary mode, then the session.
        /// </summary>
        public void AtenderDireto(string ticket, string tecnico)
        {
            try
            {
                using (Canal c = Conectar())
                {
                    c.Enviar(Json.Msg("tipo", "atender", "ticket", ticket));
                    var bytes = new byte[32];
                    using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
                        rng.GetBytes(bytes);
                    string desafio = Convert.ToBase64String(bytes);
                    c.Enviar(Json.Msg("tipo", "desafio", "nonce", desafio));
                    var r = c.Receber();
                    byte[] chave = Chave;
                    if (r == null || chave == null || Json.Str(r, "hmac") != Protocolo.Resposta(chave, desafio))
                    {
                        SenhaRecusada = true;
                        c.Enviar(Json.Msg("tipo", "recusado"));
                        ui.Status("Acesso recusado: senha incorreta.", false);
                        return;
                    }
                    // Only the temporary mode asks; a refusal or the dialog's timeout refuses.
                    if (!permanente && !ui.PedirPermissao(tecnico))
                    {
                        c.Enviar(Json.Msg("tipo", "recusado"));
                        ui.Status("Acesso recusado.", false);
                        return;
                    }
                    c.Enviar(Json.Msg("tipo", "aceito"));
                    Autenticado = true;
                    new Sessao(c, ui).Executar(tecnico);
                }
            }
            catch (Exception ex) { Diag.Log("sessao " + ticket + ": " + ex.Message); }
        }

        private static Canal Conectar()
        {
            var tcp = new TcpClient(Config.Endereco, Config.Porta);
            var ssl = new SslStream(tcp.GetStream(), false,
                delegate(object s, X509Certificate cert, X509Chain cadeia, SslPolicyErrors erros) { return CertificadoValido(cert, erros, Config.Impressao); });
            try { ssl.AuthenticateAsClient(Config.Endereco); }
            catch { ssl.Dispose(); throw; }
            return new Canal(ssl);
        }

        /// <summary>
        /// With a configured thumbprint, only the certificate with that thumbprint is accepted;
        /// without one, the usual certificate check applies.
        /// </summary>
        public static bool CertificadoValido(X509Certificate cert, SslPolicyErrors erros, string impressao)
        {
            if (impressao != "") return string.Equals(cert.GetCertHashString(), impressao, StringComparison.OrdinalIgnoreCase);
            return erros == SslPolicyErrors.None;
        }
    }
}
