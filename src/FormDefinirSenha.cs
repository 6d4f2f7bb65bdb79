/*
 * A modal dialog asks for a password twice and hands it back only when the user confirms.
 * Perguntar builds and shows the form and returns the first box's text on OK, or null on Cancel or
 * close. The Instalar button's handler checks the length and that both entries match before
 * setting DialogResult, while the Cancel button closes the dialog directly through its own
 * DialogResult.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ZalnoRel
{
    // Pede a senha do acesso permanente ao instalar/atualizar.
    class FormDefinirSenha : Form
    {
        TextBox s1, s2;
        public static string Perguntar()
        {
            using (var f = new FormDefinirSenha())
                return f.ShowDialog() == DialogResult.OK ? f.s1.Text : null;
        }

        FormDefinirSenha()
        {
            Marca.Escalar(this);
            Text = "ZenviNor - Senha do acesso permanente";
            if (Marca.Icone != null) Icon = Marca.Icone;
            FormBorderStyle = FormBorderStyle.FixedDialog; StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = false; MinimizeBox = false; TopMost = true;
            BackColor = Color.White; ClientSize = new Size(400, 270);
            Controls.Add(Marca.Cabecalho(400, "Acesso permanente", "Defina a senha de acesso"));

            var dica = new Label { Text = "Essa senha será pedida ao técnico em todo acesso.\nUse no mínimo 8 caracteres.",
                Location = new Point(20, 100), Size = new Size(360, 36) };
            Controls.Add(dica);
            s1 = Campo(144, "Senha:");
            s2 = Campo(180, "Repita:");
            var ok = Marca.Botao("Instalar", Marca.Verde, 110, 34);
            ok.Location = new Point(156, 222);
            ok.Click += delegate
            {
                // Only the trimmed text has to reach 8 characters, but the untrimmed text is
                // returned, so surrounding spaces become part of the password.
                if (s1.Text.Trim().Length < 8) { MessageBox.Show(this, "Use pelo menos 8 caracteres."); return; }
                if (s1.Text != s2.Text) { MessageBox.Show(this, "As senhas não conferem."); return; }
                // Setting DialogResult on a modal form closes it; the early returns above keep it
                // open for another try.
                DialogResult = DialogResult.OK;
            };
            var cancelar = Marca.Botao("Cancelar", Marca.Cinza, 110, 34); cancelar.Location = new Point(272, 222); cancelar.DialogResult = DialogResult.Cancel;
            Controls.Add(ok); Controls.Add(cancelar);
            AcceptButton = ok; CancelButton = cancelar;
        }

        TextBox Campo(int y, string rotulo)
        {
            // The label sits 4 pixels below the box's top so its text lines up with the box text.
            Controls.Add(new Label { Text = rotulo, Location = new Point(20, y + 4), AutoSize = true });
            var t = new TextBox { UseSystemPasswordChar = true, Location = new Point(90, y), Width = 290, Font = new Font("Segoe UI", 11) };
            Controls.Add(t);
            return t;
        }
    }
}
