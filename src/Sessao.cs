using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Forms;

namespace ZalnoRel
{
    /// <summary>
    /// An accepted session: answers the technician's commands until either end finishes it.
    /// Capture and input run on the UI thread through ExecutarNaTela.
    /// </summary>
    class Sessao
    {
        private readonly Canal canal;
        private readonly IInterfaceAgente ui;

        public Sessao(Canal canal, IInterfaceAgente ui)
        {
            this.canal = canal;
            this.ui = ui;
        }

        // Encerrado por aqui (janela, bandeja ou aviso): avisa o técnico e fecha a conexão.
        public void Encerrar()
        {
            try { canal.Enviar(Json.Msg("tipo", "fim")); } catch { }
            canal.Dispose();
        }

        public void Executar(string tecnico)
        {
            ui.MostrarAviso(tecnico, this);
            ui.Status("Em atendimento" + (tecnico != "" ? " por " + tecnico : "") + ".", true);
            try
            {
                Dictionary<string, object> m;
                while ((m = canal.Receber()) != null && Comando(m)) { }
            }
            catch (Exception ex) { Diag.Log("sessao: " + ex.Message); }
            finally
            {
                ui.EsconderAviso();
                ui.Status(Agente.Aguardando, true);
            }
        }

        // Returns false on the technician's "fim".
        private bool Comando(Dictionary<string, object> m)
        {
            switch (Json.Str(m, "tipo"))
            {
                case "tela": Tela(); break;
                case "mouse": Mouse(int.Parse(Json.Str(m, "x")), int.Parse(Json.Str(m, "y")), Json.Str(m, "botao")); break;
                case "tecla":
                    byte vk = byte.Parse(Json.Str(m, "vk"));
                    ui.ExecutarNaTela(delegate
                    {
                        Nativo.keybd_event(vk, 0, 0, UIntPtr.Zero);
                        Nativo.keybd_event(vk, 0, Nativo.KEYEVENTF_KEYUP, UIntPtr.Zero);
                    });
                    break;
                case "cad": Nativo.SendSAS(false); break;
                case "mensagem": ui.MensagemAviso(Json.Str(m, "texto")); break;
                case "fim": return false;
            }
            return true;
        }

        private void Tela()
        {
            string png = null;
            Rectangle area = Rectangle.Empty;
            ui.ExecutarNaTela(delegate
            {
                area = Screen.PrimaryScreen.Bounds;
                using (var bmp = new Bitmap(area.Width, area.Height))
                using (var ms = new MemoryStream())
                {
                    using (Graphics g = Graphics.FromImage(bmp)) g.CopyFromScreen(area.Location, Point.Empty, area.Size);
                    bmp.Save(ms, ImageFormat.Png);
                    png = Convert.ToBase64String(ms.ToArray());
                }
            });
            canal.Enviar(Json.Msg("tipo", "tela", "largura", area.Width, "altura", area.Height, "png", png));
        }

        private void Mouse(int x, int y, string botao)
        {
            bool esquerdo = botao == "esquerdo";
            ui.ExecutarNaTela(delegate
            {
                Nativo.SetCursorPos(x, y);
                if (!esquerdo && botao != "direito") return;
                Nativo.mouse_event(esquerdo ? Nativo.MOUSEEVENTF_LEFTDOWN : Nativo.MOUSEEVENTF_RIGHTDOWN, 0, 0, 0, UIntPtr.Zero);
                Nativo.mouse_event(esquerdo ? Nativo.MOUSEEVENTF_LEFTUP : Nativo.MOUSEEVENTF_RIGHTUP, 0, 0, 0, UIntPtr.Zero);
            });
        }
    }
}
