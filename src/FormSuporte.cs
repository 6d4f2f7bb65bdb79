using System;
using System.Drawing;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;

namespace ZalnoRel
{
    /// <summary>
    /// O que o cliente ve: o ID e a senha para passar ao tecnico e o status do atendimento.
    /// </summary>
    class FormSuporte : Form, IInterfaceAgente
    {
        private readonly bool permanente;
        private readonly Agente agente;
        private readonly Label lblId, lblSenha, lblStatus, lblPonto;
        private NotifyIcon bandeja;
        private FormAviso aviso;
        private Sessao sessaoVisivel;
        private Button encerrarCliente;
        private bool saindo;

        public bool SenhaRecusada { get { return agente.SenhaRecusada; } }
        public bool Autenticado { get { return agente.Autenticado; } }

        public FormSuporte(bool permanente, byte[] chave) : this(permanente, chave, null, null) { }

        // ticketServico != null sobe so para atender um pedido do painel e fecha ao terminar.
        public FormSuporte(bool permanente, byte[] chave, string ticketServico, string tecnicoServico)
        {
            Marca.Escalar(this);
            this.permanente = permanente;
            Text = "ZenviNor 1.4.14 - " + Config.Empresa;
            if (Marca.Icone != null) Icon = Marca.Icone;
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            BackColor = Color.White;
            ClientSize = new Size(440, 400);

            Controls.Add(Marca.Cabecalho(440, "Suporte Remoto",
                permanente ? "Acesso permanente instalado" : "Passe o ID e a senha ao técnico"));

            var idRotulo = Rotulo("Seu ID", 11f, FontStyle.Regular, Color.Gray, 30, 112);
            lblId = Rotulo("...", 30f, FontStyle.Bold, Marca.Texto, 26, 134);
            var senhaRotulo = Rotulo(permanente ? "Senha" : "Senha (vale enquanto esta janela estiver aberta)", 11f, FontStyle.Regular, Color.Gray, 30, 196);
            lblSenha = Rotulo("", 26f, FontStyle.Bold, Color.FromArgb(40, 40, 40), 26, 218);
            Controls.AddRange(new Control[] { idRotulo, lblId, senhaRotulo, lblSenha });

            if (!permanente)
            {
                var trocar = Marca.Botao("Nova senha", Marca.Cinza, 110, 32);
                trocar.Location = new Point(300, 226);
                trocar.Click += delegate { NovaSenha(); };
                Controls.Add(trocar);
            }
            else
            {
                // Senha fixa definida na instalacao: nao aparece aqui, e nao se troca.
                lblSenha.Text = "definida na instalação";
                lblSenha.Font = new Font("Segoe UI", 14f, FontStyle.Regular);
                lblSenha.Location = new Point(28, 224);
            }

            lblPonto = Rotulo("●", 14f, FontStyle.Bold, Marca.Cinza, 28, 282);
            lblStatus = Rotulo("Iniciando...", 10f, FontStyle.Regular, Color.FromArgb(60, 60, 60), 48, 286);
            Controls.AddRange(new Control[] { lblPonto, lblStatus });

            var avancado = new LinkLabel();
            avancado.AutoSize = true;
            avancado.Font = new Font("Segoe UI", 9f);
            avancado.Location = new Point(30, 322);
            if (!permanente)
            {
                avancado.Text = "Instalar acesso permanente neste computador";
                avancado.LinkClicked += delegate { InstalarPermanente(); };
            }
            else
            {
                avancado.Text = "Remover acesso permanente";
                avancado.LinkClicked += delegate { Instalador.Elevar("/desinstalar"); };
            }
            Controls.Add(avancado);

            encerrarCliente = Marca.Botao("Encerrar suporte", Marca.Cinza, 150, 26);
            encerrarCliente.Location = new Point(260, 334);
            encerrarCliente.Visible = false;
            encerrarCliente.Click += delegate { if (sessaoVisivel != null) sessaoVisivel.Encerrar(); };
            Controls.Add(encerrarCliente);

            var rodape = new Panel();
            rodape.Size = new Size(440, 36);
            rodape.Location = new Point(0, 364);
            rodape.BackColor = Marca.Barra;

            var suporte = new Label();
            suporte.Dock = DockStyle.Fill;
            suporte.TextAlign = ContentAlignment.MiddleCenter;
            suporte.ForeColor = Color.FromArgb(230, 230, 230);
            suporte.Font = new Font("Segoe UI", 10f, FontStyle.Bold);
            // The phone is shown only when one is configured. Otherwise the footer shows just the
            // company name.
            suporte.Text = Config.Telefone != "" ? "Suporte " + Config.Empresa + ": " + Config.Telefone : Config.Empresa;
            rodape.Controls.Add(suporte);
            Controls.Add(rodape);

            agente = new Agente(this, permanente, chave);
            // Only the temporary mode generates a password here. In permanent mode the key comes
            // from chave.
            if (!permanente) NovaSenha();

            if (permanente)
            {
                bandeja = new NotifyIcon();
                bandeja.Icon = Marca.Icone ?? SystemIcons.Application;
                bandeja.Text = "ZenviNor";
                bandeja.Visible = true;
                bandeja.DoubleClick += delegate { MostrarJanela(); };
                var menu = new ContextMenu();
                menu.MenuItems.Add("Mostrar meu ID", delegate { MostrarJanela(); });
                menu.MenuItems.Add("Encerrar suporte", delegate { if (sessaoVisivel != null) sessaoVisivel.Encerrar(); });
                bandeja.ContextMenu = menu;
                // In permanent mode the program starts in the tray, hidden and out of the taskbar.
                ShowInTaskbar = false;
                WindowState = FormWindowState.Minimized;
                Load += delegate { Hide(); };
            }

            var id = Identidade.Carregar();
            // An empty stored ID leaves "..." shown until MostrarId fills it in.
            if (id.Id != "") lblId.Text = Identidade.Formatar(id.Id);

            bool iniciado = false;
            // This is hooked to both Load and Shown. In permanent mode the window is hidden in
            // Load, so Shown may never fire. The iniciado flag makes sure the agent starts only
            // once, whichever event comes first.
            EventHandler iniciar = delegate
            {
                if (iniciado) return;
                iniciado = true;
                if (ticketServico != null)
                {
                    // AtenderDireto blocks, so it runs off the UI thread. The finally block closes
                    // the window even if the service call throws.
                    new Thread(delegate()
                    {
                        try { agente.AtenderDireto(ticketServico, tecnicoServico); }
                        finally { NaTela(delegate { saindo = true; Close(); }); }
                    }) { IsBackground = true }.Start();
                    return;
                }
                agente.Iniciar();
            };
            Load += iniciar;
            Shown += iniciar;
            FormClosing += Fechando;
            // SystemEvents is static and holds its handlers. This handler is removed on FormClosed
            // so the closed form doesn't stay referenced.
            Microsoft.Win32.SystemEvents.SessionSwitch += AoMudarSessao;
            FormClosed += delegate { Microsoft.Win32.SystemEvents.SessionSwitch -= AoMudarSessao; };
        }

        private void AoMudarSessao(object sender, Microsoft.Win32.SessionSwitchEventArgs e)
        {
            Diag.Log("windows: " + e.Reason + "; sessao_processo=" + System.Diagnostics.Process.GetCurrentProcess().SessionId + "; console=" + Nativo.SessaoConsole());
        }

        private static Label Rotulo(string t, float tam, FontStyle est, Color cor, int x, int y)
        {
            return new Label { Text = t, Font = new Font("Segoe UI", tam, est), ForeColor = cor, AutoSize = true, Location = new Point(x, y) };
        }

        private void NovaSenha()
        {
            var bytes = new byte[4];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
                rng.GetBytes(bytes);
            // The result is always six digits, from 100000 to 999999, so the 3+3 split below is
            // always valid. For example, 1234567 % 900000 = 334567, plus 100000 = 434567, shown as
            // "434 567".
            string codigo = (BitConverter.ToUInt32(bytes, 0) % 900000 + 100000).ToString();
            lblSenha.Text = codigo.Substring(0, 3) + " " + codigo.Substring(3);
            // The key is derived from the digits without the display space. Each new password
            // replaces the key the agent holds.
            agente.Chave = Protocolo.Chave(codigo);
        }

        private void MostrarJanela()
        {
            ShowInTaskbar = true;
            Show();
            WindowState = FormWindowState.Normal;
            Activate();
        }

        private void Fechando(object s, FormClosingEventArgs e)
        {
            // In permanent mode the user's X only hides the window to the tray. Other close
            // reasons, such as Windows shutting down, and closes flagged with saindo fall through
            // and stop the agent.
            if (permanente && !saindo && e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                Hide();
                return;
            }
            agente.Parar();
            if (bandeja != null) bandeja.Visible = false;
        }

        /// <summary>
        /// BeginInvoke only queues the work and does not wait for it. Calls made before the handle
        /// exists or after disposal are dropped silently. The catch covers the window being closed
        /// between the check and the call.
        /// </summary>
        private void NaTela(MethodInvoker m)
        {
            try { if (IsHandleCreated && !IsDisposed) BeginInvoke(m); }
            catch { }
        }

        public void Status(string texto, bool ok)
        {
            NaTela(delegate
            {
                lblStatus.Text = texto;
                lblPonto.ForeColor = ok ? Marca.Verde : Color.FromArgb(220, 150, 30);
                if (bandeja != null)
                {
                    string b = "ZenviNor - " + texto;
                    // NotifyIcon.Text accepts at most 63 characters, and longer text throws.
                    // Status text of any length is cut to fit.
                    bandeja.Text = b.Length > 63 ? b.Substring(0, 63) : b;
                }
            });
        }

        public void MostrarId(string id)
        {
            NaTela(delegate { lblId.Text = Identidade.Formatar(id); });
        }

        /// <summary>
        /// This blocks the calling thread, so it must not be called from the UI thread. If the
        /// dialog can't be queued, or the wait runs out, the result stays false, which counts as a
        /// refusal.
        /// </summary>
        public bool PedirPermissao(string tecnico)
        {
            bool permitido = false;
            var pronto = new ManualResetEvent(false);
            NaTela(delegate
            {
                try
                {
                    // Restores a minimized owner so the modal dialog is shown together with a
                    // visible window.
                    if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
                    using (var fp = new FormPermissao(tecnico))
                        permitido = fp.ShowDialog(this) == DialogResult.Yes;
                }
                finally { pronto.Set(); }
            });
            // This wait is longer than the dialog's own 45-second countdown, so the dialog
            // normally answers first.
            pronto.WaitOne(60000);
            return permitido;
        }

        public void MostrarAviso(string tecnico, Sessao s)
        {
            NaTela(delegate
            {
                if (aviso != null) aviso.Close();
                aviso = new FormAviso(tecnico, s);
                aviso.Show();
                // sessaoVisivel is what both "Encerrar suporte" entries act on, in the window and
                // in the tray. While it is null, those entries do nothing.
                sessaoVisivel = s;
                encerrarCliente.Visible = true;
                if (bandeja != null) bandeja.Text = "ZenviNor - em atendimento";
            });
        }

        /// <summary>
        /// Unlike NaTela, this runs synchronously and waits for the delegate to finish. After
        /// disposal it returns without running it.
        /// </summary>
        public void ExecutarNaTela(MethodInvoker m)
        {
            if (IsDisposed) return;
            if (InvokeRequired) Invoke(m); else m();
        }

        public void MensagemAviso(string texto)
        {
            NaTela(delegate { if (aviso != null && !aviso.IsDisposed) aviso.Mensagem(texto); });
        }

        public void EsconderAviso()
        {
            NaTela(delegate
            {
                if (aviso != null) { aviso.Close(); aviso = null; }
                sessaoVisivel = null;
                encerrarCliente.Visible = false;
                if (bandeja != null) bandeja.Text = "ZenviNor";
            });
        }

        private void InstalarPermanente()
        {
            DialogResult r = MessageBox.Show(this,
                "Instalar o acesso permanente?\n\n" +
                "O técnico da " + Config.Empresa + " poderá acessar este computador a qualquer momento com uma senha fixa " +
                "que você vai definir agora, sem precisar deixar esta janela aberta.\n\n" +
                "Sempre que houver alguém acessando, o status indicará o atendimento e você poderá encerrá-lo " +
                "nesta janela ou pelo ícone perto do relógio.",
                "ZenviNor", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (r != DialogResult.Yes) return;
            // Only a result of 0 closes this window. Any other result leaves it open.
            if (Instalador.Elevar("/instalar") == 0) { saindo = true; Close(); }
        }
    }

    /// <summary>Janela de pedido: sem resposta em 45s vale como recusa.</summary>
    class FormPermissao : Form
    {
        private int restante = 45;
        private readonly Button recusar;
        private readonly System.Windows.Forms.Timer timer;

        public FormPermissao(string tecnico)
        {
            Marca.Escalar(this);
            Text = "ZenviNor";
            if (Marca.Icone != null) Icon = Marca.Icone;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = false;
            MinimizeBox = false;
            TopMost = true;
            BackColor = Color.White;
            ClientSize = new Size(440, 236);

            Controls.Add(Marca.Cabecalho(440, "Pedido de acesso", Config.Empresa));

            var pergunta = new Label();
            pergunta.Text = (tecnico != "" ? tecnico : "Um técnico") + ", da " + Config.Empresa + ", quer acessar este computador.\n\nDeseja permitir?";
            pergunta.Font = new Font("Segoe UI", 11f);
            pergunta.Location = new Point(20, 102);
            pergunta.Size = new Size(400, 76);
            Controls.Add(pergunta);

            var sim = Marca.Botao("Permitir", Marca.Verde, 120, 36);
            sim.Location = new Point(166, 186);
            sim.DialogResult = DialogResult.Yes;
            recusar = Marca.Botao("Recusar (45)", Color.FromArgb(190, 60, 60), 120, 36);
            recusar.Location = new Point(296, 186);
            recusar.DialogResult = DialogResult.No;
            Controls.Add(sim);
            Controls.Add(recusar);
            // Esc counts as a refusal.
            CancelButton = recusar;

            timer = new System.Windows.Forms.Timer();
            timer.Interval = 1000;
            timer.Tick += delegate
            {
                restante--;
                recusar.Text = "Recusar (" + restante + ")";
                // With a 1-second interval, the dialog refuses by itself after 45 ticks.
                if (restante <= 0) { DialogResult = DialogResult.No; Close(); }
            };
            // The countdown starts only once the dialog is on screen, not when it is built.
            Shown += delegate { timer.Start(); Activate(); };
            FormClosed += delegate { timer.Stop(); };
        }
    }

    /// <summary>
    /// Aviso no canto da tela, sem pegar foco.
    /// Botao Encerrar mais o nome de quem esta atendendo (tooltip).
    /// </summary>
    class FormAviso : Form
    {
        private readonly Label nome;
        private readonly string nomeSuporte;
        private readonly ToolTip dica = new ToolTip();

        public FormAviso(string tecnico, Sessao s)
        {
            Marca.Escalar(this);
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            TopMost = true;
            StartPosition = FormStartPosition.Manual;
            BackColor = Color.FromArgb(245, 247, 250);
            ClientSize = new Size(320, 32);
            Padding = new Padding(8, 3, 4, 3);

            // The name falls back from the technician, to the company, to a fixed text. The
            // tooltip therefore never shows an empty name.
            nomeSuporte = string.IsNullOrWhiteSpace(tecnico) ? Config.Empresa : tecnico.Trim();
            if (string.IsNullOrWhiteSpace(nomeSuporte))
                nomeSuporte = "Suporte remoto";

            var encerrar = new Button();
            encerrar.Text = "Encerrar";
            encerrar.Dock = DockStyle.Right;
            encerrar.Width = 78;
            encerrar.FlatStyle = FlatStyle.Flat;
            encerrar.FlatAppearance.BorderColor = Color.FromArgb(205, 211, 220);
            encerrar.BackColor = Color.White;
            encerrar.ForeColor = Color.FromArgb(55, 65, 80);
            encerrar.Font = new Font("Segoe UI", 9f, FontStyle.Regular);
            encerrar.Cursor = Cursors.Hand;
            // Ends the session first, then closes the notice.
            encerrar.Click += delegate { s.Encerrar(); Close(); };

            nome = new Label();
            nome.Text = "●  " + nomeSuporte;
            nome.Dock = DockStyle.Fill;
            nome.TextAlign = ContentAlignment.MiddleLeft;
            nome.AutoEllipsis = true;
            nome.ForeColor = Color.FromArgb(35, 110, 70);
            nome.Font = new Font("Segoe UI", 9f, FontStyle.Bold);
            Controls.Add(nome);
            Controls.Add(encerrar);

            // The notice never becomes the active window, so the tip must show without it.
            dica.ShowAlways = true;
            dica.SetToolTip(nome, nomeSuporte + " está acessando este computador.");
            dica.SetToolTip(encerrar, "Encerrar o acesso remoto");

            // Encaixa no canto sem roubar o foco do que o cliente esta digitando.
            Load += delegate
            {
                Rectangle area = Screen.PrimaryScreen.WorkingArea;
                // Top-right corner of the primary screen's work area. Math.Max keeps the left edge
                // on screen if the window is wider than the area.
                Location = new Point(Math.Max(area.Left, area.Right - Width - 8), area.Top + 4);
            };
        }

        public void Mensagem(string texto)
        {
            dica.SetToolTip(nome, nomeSuporte + " está acessando este computador.\n" + texto);
        }

        protected override void Dispose(bool disposing)
        {
            // The ToolTip isn't in a components container, so it is disposed here by hand.
            if (disposing) dica.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Shows the notice without taking focus away from whatever the customer is typing.
        /// </summary>
        protected override bool ShowWithoutActivation { get { return true; } }
    }
}
