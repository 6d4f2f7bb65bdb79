using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Security;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace ZalnoRel
{
    // O servidor substituto com o painel do técnico (saida/Servidor.exe), um só para todos os testes.
    public class Painel : IDisposable
    {
        public static readonly string Pasta = AppDomain.CurrentDomain.BaseDirectory;
        private readonly Process servidor;
        private readonly BlockingCollection<string> linhas = new BlockingCollection<string>();
        public string Id;

        public Painel()
        {
            var psi = new ProcessStartInfo("mono", "Servidor.exe") { WorkingDirectory = Pasta, UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true };
            servidor = Process.Start(psi);
            servidor.OutputDataReceived += (s, e) => { if (e.Data != null) linhas.Add(e.Data); };
            servidor.BeginOutputReadLine();
            Esperar("^servidor em");
        }

        public void Comando(string c)
        {
            servidor.StandardInput.WriteLine(c);
        }

        // A próxima linha do painel que casa com o padrão, em até 20 s.
        public Match Esperar(string padrao)
        {
            string l;
            while (linhas.TryTake(out l, 20000))
            {
                Match m = Regex.Match(l, padrao);
                if (m.Success) return m;
            }
            throw new TimeoutException("o painel nao escreveu " + padrao);
        }

        public string Resultado()
        {
            return Esperar("^(aceito|recusado)$").Value;
        }

        public void Dispose()
        {
            servidor.StandardInput.Close();
            servidor.WaitForExit(5000);
        }
    }

    // Janelas abertas e respondidas como a pessoa faria.
    static class Tela
    {
        private static readonly HashSet<Form> respondidas = new HashSet<Form>();

        public static FormSuporte Abrir(Painel painel, bool permanente, byte[] chave)
        {
            FormSuporte f = null;
            var aberta = new ManualResetEvent(false);
            NaThread(delegate
            {
                f = new FormSuporte(permanente, chave);
                f.Load += delegate { aberta.Set(); };
                Application.Run(f);
            });
            aberta.WaitOne(10000);
            painel.Id = painel.Esperar(@"^agente (\d+) conectado$").Groups[1].Value;
            return f;
        }

        public static void Fechar(Form f)
        {
            f.Invoke((MethodInvoker)Application.ExitThread);
        }

        public static Thread NaThread(ThreadStart acao)
        {
            var t = new Thread(acao) { IsBackground = true };
            t.SetApartmentState(ApartmentState.STA);
            t.Start();
            return t;
        }

        public static bool Ate(Func<bool> condicao)
        {
            for (int i = 0; i < 100 && !condicao(); i++) Thread.Sleep(100);
            return condicao();
        }

        public static Form Aberta(string tipo)
        {
            try { return Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == tipo && !respondidas.Contains(f)); }
            catch (InvalidOperationException) { return null; } // a lista mudou enquanto era lida
        }

        public static void Responder(string tipo, Action<Form> acao)
        {
            Form f = null;
            Assert.True(Ate(() => (f = Aberta(tipo)) != null), tipo + " nao apareceu");
            respondidas.Add(f);
            f.Invoke((MethodInvoker)delegate { acao(f); });
        }

        public static void Clicar(Form f, string texto)
        {
            f.Controls.OfType<Button>().First(b => b.Text.StartsWith(texto)).PerformClick();
        }

        public static Control Campo(Form f, string nome)
        {
            return (Control)f.GetType().GetField(nome, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(f);
        }
    }

    public class Trabalhos : IClassFixture<Painel>
    {
        private const string Chamadas = "/tmp/zenvinor-nativo.log";
        private readonly Painel painel;

        public Trabalhos(Painel painel)
        {
            this.painel = painel;
        }

        private static long Tamanho(string arquivo)
        {
            return File.Exists(arquivo) ? new FileInfo(arquivo).Length : 0;
        }

        private static string Desde(string arquivo, long inicio)
        {
            using (var s = new FileStream(arquivo, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                s.Seek(inicio, SeekOrigin.Begin);
                return new StreamReader(s).ReadToEnd();
            }
        }

        [Fact]
        public void TecnicoEntraComASenhaDaJanelaEAPermissaoDoCliente()
        {
            FormSuporte f = Tela.Abrir(painel, false, null);
            try
            {
                Assert.True(Tela.Ate(() => Tela.Campo(f, "lblId").Text == Identidade.Formatar(painel.Id)));
                Assert.Matches(@"^\d{3} \d{3}$", Tela.Campo(f, "lblSenha").Text);
                string antiga = Tela.Campo(f, "lblSenha").Text.Replace(" ", "");
                f.Invoke((MethodInvoker)delegate { Tela.Clicar(f, "Nova senha"); });
                string senha = Tela.Campo(f, "lblSenha").Text.Replace(" ", "");

                // The old password is refused without asking the customer.
                painel.Comando("acessar " + painel.Id + " " + antiga + " Ana");
                Assert.Equal("recusado", painel.Resultado());
                Assert.True(f.SenhaRecusada);
                Assert.Null(Tela.Aberta("FormPermissao"));

                painel.Comando("acessar " + painel.Id + " " + senha + " Ana");
                Tela.Responder("FormPermissao", p => Tela.Clicar(p, "Recusar"));
                Assert.Equal("recusado", painel.Resultado());

                painel.Comando("acessar " + painel.Id + " " + senha + " Ana");
                Tela.Responder("FormPermissao", p => Tela.Clicar(p, "Permitir"));
                Assert.Equal("aceito", painel.Resultado());
                Assert.True(Tela.Ate(() => f.Autenticado));
                Assert.True(Tela.Ate(() => Tela.Aberta("FormAviso") != null));

                painel.Comando("encerrar");
                painel.Esperar("^sessao encerrada$");
                Assert.True(Tela.Ate(() => Tela.Aberta("FormAviso") == null));
            }
            finally { Tela.Fechar(f); }
        }

        [Fact]
        public void SoAceitaOCertificadoDaImpressaoConfigurada()
        {
            var cert = new X509Certificate2(Path.Combine(Painel.Pasta, "teste.pfx"), "teste");
            Assert.True(Agente.CertificadoValido(cert, SslPolicyErrors.RemoteCertificateChainErrors, cert.GetCertHashString()));
            Assert.False(Agente.CertificadoValido(cert, SslPolicyErrors.None, new string('0', 40)));
            Assert.False(Agente.CertificadoValido(cert, SslPolicyErrors.RemoteCertificateChainErrors, ""));
        }

        [Fact]
        public void SessaoMostraATelaEPassaMouseTecladoECtrlAltDel()
        {
            long inicio = Tamanho(Chamadas);
            FormSuporte f = Tela.Abrir(painel, true, Protocolo.Chave("senha-fixa"));
            try
            {
                painel.Comando("acessar " + painel.Id + " senha-fixa Ana");
                Assert.Equal("aceito", painel.Resultado());
                string png = Path.Combine(Path.GetTempPath(), "zenvinor-tela.png");
                painel.Comando("tela " + png);
                painel.Esperar("^tela .* salva em");
                using (var img = Image.FromFile(png)) Assert.Equal(Screen.PrimaryScreen.Bounds.Size, img.Size);
                foreach (string c in new[] { "mouse 100 200 esquerdo", "tecla 65", "cad", "encerrar" }) painel.Comando(c);
                painel.Esperar("^sessao encerrada$");
                Assert.Contains("SetCursorPos 100 200\nmouse_event 0x2\nmouse_event 0x4\nkeybd_event 65 0\nkeybd_event 65 0x2\nSendSAS 0\n", Desde(Chamadas, inicio));
            }
            finally { Tela.Fechar(f); }
        }

        [Fact]
        public void InstalarGuardaAChaveDaSenhaEDesinstalarARemove()
        {
            string antes = Environment.CurrentDirectory;
            Environment.CurrentDirectory = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "zenvinor-" + Guid.NewGuid().ToString("N"))).FullName;
            Environment.SetEnvironmentVariable("PATH", Path.GetFullPath(Path.Combine(Painel.Pasta, "../stubs/windows")) + ":" + Environment.GetEnvironmentVariable("PATH"));
            string pasta = Path.GetFullPath("ZenviNor");
            try
            {
                Thread t = Tela.NaThread(delegate { Instalador.Instalar(); });
                Tela.Responder("FormDefinirSenha", d =>
                {
                    Tela.Campo(d, "s1").Text = Tela.Campo(d, "s2").Text = "senha-do-teste";
                    Tela.Clicar(d, "Instalar");
                });
                // Mono has no ServiceController: the install stops at the service start with an error.
                Tela.Responder("MessageBoxForm", m => m.DialogResult = DialogResult.OK);
                Assert.True(t.Join(20000));
                Assert.True(File.Exists(Path.Combine(pasta, "ZalnoRelDesk.exe")));
                using (var k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System"))
                    Assert.Equal(1, k.GetValue("SoftwareSASGeneration"));
                var ler = typeof(Instalador).GetMethod("LerChave", BindingFlags.NonPublic | BindingFlags.Static, null, new[] { typeof(string) }, null);

                FormSuporte f = Tela.Abrir(painel, true, (byte[])ler.Invoke(null, new object[] { pasta }));
                try
                {
                    painel.Comando("acessar " + painel.Id + " senha-do-teste Ana");
                    Assert.Equal("aceito", painel.Resultado());
                    painel.Comando("encerrar");
                    painel.Esperar("^sessao encerrada$");
                }
                finally { Tela.Fechar(f); }

                t = Tela.NaThread(Instalador.Desinstalar);
                Tela.Responder("MessageBoxForm", m => m.DialogResult = DialogResult.Yes);
                Tela.Responder("MessageBoxForm", m => m.DialogResult = DialogResult.OK);
                Assert.True(t.Join(20000));
                Assert.False(File.Exists(Path.Combine(pasta, "acesso.dat")));
            }
            finally { Environment.CurrentDirectory = antes; }
        }

        [Fact]
        public void ServicoPassaOPedidoAoAuxiliarNaSessaoDoConsole()
        {
            long inicio = Tamanho(Chamadas);
            var servico = new ServicoSAS();
            MethodInfo iniciar = typeof(ServicoSAS).GetMethod("OnStart", BindingFlags.NonPublic | BindingFlags.Instance);
            iniciar.Invoke(servico, new object[] { new string[0] });
            try
            {
                painel.Id = painel.Esperar(@"^agente (\d+) conectado$").Groups[1].Value;
                painel.Comando("acessar " + painel.Id + " senha-errada Ana");
                // The helper beside the tests has no acesso.dat: it serves the ticket, refuses and exits with 2.
                Assert.Equal("recusado", painel.Resultado());
                Assert.True(Tela.Ate(() => Desde(Chamadas, inicio).Contains("processo terminou: 2")));
                Assert.Matches("SetTokenInformation .* 12 1\n.*CreateProcessAsUserW .* winsta0\\\\default .*ZalnoRelDesk.exe\" /atender \"\\w+\" \"Ana\"", Desde(Chamadas, inicio));
            }
            finally { typeof(ServicoSAS).GetMethod("OnStop", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(servico, null); }
        }
    }
}
