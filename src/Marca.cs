/*
 * Supplies the branding shared by the windows. Theme colors are read from Config on every access,
 * and the logo and icon are loaded once, on first use. Helpers build the header strip, the flat
 * buttons and a font shrunk to fit a width, and Cabecalho combines all of these.
 */
using System;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;

namespace ZalnoRel
{
    // Cores da marca vindas de servidor.cfg (cor, cor_texto, cor_destaque) e logo embutido (logo.png).
    static class Marca
    {
        public static Color Tema { get { return Config.Cor("cor", Color.White); } }
        public static Color Texto { get { return Config.Cor("cor_texto", Color.FromArgb(43, 94, 137)); } }
        public static Color Destaque { get { return Config.Cor("cor_destaque", Color.FromArgb(73, 152, 43)); } }

        static Image logo;
        static Icon icone;
        static bool carregado;

        static void Carregar()
        {
            // The flag is set before loading, so a failure is not retried and Logo or Icone stays
            // null.
            if (carregado) return;
            carregado = true;
            try
            {
                using (var s = Assembly.GetExecutingAssembly().GetManifestResourceStream("logo.png"))
                    if (s != null)
                        using (var img = Image.FromStream(s))
                            logo = new Bitmap(img); // cópia, desprende do stream
            }
            catch { }
            // The icon comes from the running executable's file.
            try { icone = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
        }

        public static Image Logo { get { Carregar(); return logo; } }
        public static Icon Icone { get { Carregar(); return icone; } }

        // Faixa de cabeçalho: logo à esquerda + título e subtítulo.
        public static Panel Cabecalho(int largura, string titulo, string subtitulo)
        {
            var faixa = new Panel { Size = new Size(largura, 92), Location = new Point(0, 0), BackColor = Tema };
            // A 5-pixel accent line docked along the bottom of the strip.
            var linha = new Panel { Dock = DockStyle.Bottom, Height = 5, BackColor = Destaque };
            faixa.Controls.Add(linha);

            int x = 16;
            if (Logo != null)
            {
                var pb = new PictureBox { Size = new Size(1, 1), Location = new Point(12, 10), SizeMode = PictureBoxSizeMode.Zoom, Image = Logo, BackColor = Color.Transparent };
                int alt = 66; // logo retrato cabe na faixa e deixa texto/botão visíveis
                // The logo is scaled to a height of 66, then its width is capped at 180 and at 40%
                // of the strip. For example, a 300x150 logo on a 400-wide strip scales to 132,
                // under both caps of 180 and 160, so it is 132 wide.
                int larg = Math.Min(Math.Min(180, largura * 40 / 100), (int)(Logo.Width * ((float)alt / Logo.Height)));
                pb.Size = new Size(larg, alt);
                faixa.Controls.Add(pb);
                // Title and subtitle start 14 pixels to the right of the logo, or at 16 when there
                // is no logo.
                x = pb.Right + 14;
            }

            int larguraTexto = largura - x - 10;
            var t = new Label { Text = titulo, Font = FonteQueCabe(titulo, 16F, 9F, FontStyle.Bold, larguraTexto), ForeColor = Texto, BackColor = Color.Transparent, AutoSize = true, Location = new Point(x, 14) };
            faixa.Controls.Add(t);
            var s = new Label { Text = subtitulo, Font = FonteQueCabe(subtitulo, 10F, 7F, FontStyle.Regular, larguraTexto), ForeColor = Color.FromArgb(100, 100, 100), BackColor = Color.Transparent, AutoSize = true, Location = new Point(x + 2, 50) };
            faixa.Controls.Add(s);
            return faixa;
        }

        // Maior fonte que cabe na largura, sem descer abaixo do tamanho mínimo.
        public static Font FonteQueCabe(string texto, float maior, float menor, FontStyle estilo, int largura)
        {
            float escala = 1F;
            // Dividing the measured width by the DPI scale compares it in 96-DPI units, the units
            // Escalar lays forms out in; at 144 DPI the scale is 1.5.
            try { using (Graphics g = Graphics.FromHwnd(IntPtr.Zero)) escala = g.DpiX / 96F; } catch { } // reduz o que mede em DPI alto
            for (float tam = maior; ; tam -= 0.5F)
            {
                var f = new Font("Segoe UI", tam, estilo);
                // Shrinks in 0.5-point steps until the text fits or the next step would drop below
                // the minimum; with 16 and 9, at most size 9 is returned. The caller owns the
                // returned font.
                if (TextRenderer.MeasureText(texto, f).Width / escala <= largura || tam - 0.5F < menor) return f;
                f.Dispose();
            }
        }

        public static void Escalar(Form f)
        {
            // Form coordinates are given at 96 DPI, and WinForms scales them to the screen's
            // actual DPI.
            f.AutoScaleDimensions = new SizeF(96F, 96F);
            f.AutoScaleMode = AutoScaleMode.Dpi;
        }

        public static Button Botao(string texto, Color cor, int larg, int alt)
        {
            return new Button { Text = texto, Size = new Size(larg, alt), FlatStyle = FlatStyle.Flat, FlatAppearance = { BorderSize = 0 }, BackColor = cor, ForeColor = Color.White, Font = new Font("Segoe UI", 10, FontStyle.Bold), Cursor = Cursors.Hand };
        }

        public static readonly Color Fundo = Color.FromArgb(30, 34, 40);
        public static readonly Color Barra = Color.FromArgb(45, 50, 58);
        public static readonly Color Verde = Color.FromArgb(46, 160, 67);
        public static readonly Color Cinza = Color.FromArgb(110, 110, 110);
    }
}
