using System;
using System.IO;
using System.ServiceProcess;
using System.Windows.Forms;

namespace ZalnoRel
{
    /// <summary>
    /// The Windows service ZenviNorSAS: keeps the permanent agent connected, also before login.
    /// It never serves a session in its own session 0: each request goes to the helper
    /// ZalnoRelDesk.exe beside it, started on the console session with /atender.
    /// </summary>
    class ServicoSAS : ServiceBase, IInterfaceAgente
    {
        private Agente agente;

        public ServicoSAS()
        {
            ServiceName = "ZenviNorSAS";
        }

        protected override void OnStart(string[] args)
        {
            agente = new Agente(this, true, Instalador.LerChave());
            agente.Encaminhar = Encaminhar;
            agente.Iniciar();
        }

        protected override void OnStop()
        {
            if (agente != null) agente.Parar();
        }

        private void Encaminhar(string ticket, string tecnico)
        {
            string pasta = AppDomain.CurrentDomain.BaseDirectory;
            string linha = "\"" + Path.Combine(pasta, "ZalnoRelDesk.exe") + "\" /atender \"" + ticket + "\" \"" + tecnico.Replace("\"", "") + "\"";
            if (!Nativo.IniciarNoConsole(linha, pasta)) Diag.Log("servico: auxiliar nao iniciado (" + System.Runtime.InteropServices.Marshal.GetLastWin32Error() + ")");
        }

        // Sem tela na sessão 0: o que seria mostrado vai para o registro.
        public void Status(string texto, bool ok) { Diag.Log("servico: " + texto); }
        public void MostrarId(string id) { Diag.Log("servico: id " + id); }
        public bool PedirPermissao(string tecnico) { return false; }
        public void MostrarAviso(string tecnico, Sessao s) { }
        public void ExecutarNaTela(MethodInvoker m) { }
        public void MensagemAviso(string texto) { }
        public void EsconderAviso() { }
    }
}
