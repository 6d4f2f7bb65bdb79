using System;
using System.ServiceProcess;
using System.Windows.Forms;

namespace ZalnoRel
{
    static class Programa
    {
        /// <summary>
        /// No argument: the support window, in permanent mode when acesso.dat lies beside the exe.
        /// After the window closes, the exit code is 2 for a refused password, 0 for an
        /// authenticated technician and 1 otherwise.
        /// </summary>
        [STAThread]
        static int Main(string[] args)
        {
            string modo = args.Length > 0 ? args[0].ToLowerInvariant() : "";
            if (modo == "/servico")
            {
                ServiceBase.Run(new ServicoSAS());
                return 0;
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            if (modo == "/instalar") return Instalador.Instalar() ? 0 : 1;
            if (modo == "/desinstalar")
            {
                Instalador.Desinstalar();
                return 0;
            }
            FormSuporte f;
            if (modo == "/atender" && args.Length > 2)
                f = new FormSuporte(true, Instalador.LerChave(), args[1], args[2]);
            else
            {
                byte[] chave = Instalador.LerChave();
                f = new FormSuporte(chave != null, chave);
            }
            Application.Run(f);
            return f.SenhaRecusada ? 2 : f.Autenticado ? 0 : 1;
        }
    }
}
