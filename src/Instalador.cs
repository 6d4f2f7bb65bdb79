/*
 * Installs and removes a Windows service that runs this executable as LocalSystem with /servico,
 * along with a helper executable under Program Files. Instalar asks whether to keep or replace the
 * password, stops running copies, copies itself, extracts the embedded helper, and checks both by
 * SHA-256. It then stores the key in acesso.dat encrypted with machine-scope DPAPI, saves the
 * identity to ProgramData, drops the old logon task, sets the SAS policy, starts the service and
 * writes the Programs uninstall entry. Desinstalar undoes these steps and ignores most errors.
 * Writing to Program Files, HKLM and the service manager needs elevation, which Elevar gets by
 * relaunching under runas.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;

namespace ZalnoRel
{
    // Instala e remove o acesso permanente (serviço do Windows).
    static class Instalador
    {
        const string Produto = "ZenviNor";
        const string ChaveRegistro = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\ZenviNor";
        const string Servico = "ZenviNorSAS";
        static string PastaInstalacao
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), Produto); }
        }
        public static byte[] LerChave()
        {
            // Looks in the running executable's folder, which is the install folder when the
            // installed copy is the one running.
            return LerChave(AppDomain.CurrentDomain.BaseDirectory);
        }
        public static bool Instalado
        {
            // Only checks that the file exists, not that it can be decrypted.
            get { return File.Exists(Path.Combine(PastaInstalacao, "acesso.dat")); }
        }
        // Relança este processo como administrador (UAC) e espera terminar.
        public static int Elevar(string arg)
        {
            try
            {
                ProcessStartInfo psi = new ProcessStartInfo(Application.ExecutablePath, arg);
                psi.Verb = "runas";
                psi.UseShellExecute = true;
                using (Process p = Process.Start(psi))
                {
                    while (!p.WaitForExit(100)) Application.DoEvents(); // mantém a UI viva
                    // The elevated copy's exit code becomes this method's result.
                    return p.ExitCode;
                }
            }
            catch
            {
                return -1; // UAC cancelado ou erro
            }
        }
        static byte[] LerChave(string pasta)
        {
            try
            {
                string arq = Path.Combine(pasta, "acesso.dat");
                byte[] dados = File.ReadAllBytes(arq);
                // This entropy must equal the one used by Protect in Instalar, otherwise Unprotect
                // throws and the method returns null.
                byte[] ent = Encoding.ASCII.GetBytes("ZenviNor");
                // Machine scope lets any account on this computer decrypt the file, including the
                // LocalSystem service, but the file cannot be decrypted on another computer.
                return ProtectedData.Unprotect(dados, ent, DataProtectionScope.LocalMachine);
            }
            catch { return null; }
        }

        public static bool Instalar()
        {
            // Null when nothing is installed or the file cannot be decrypted, and in that case a
            // new password is always requested.
            byte[] chaveAnterior = LerChave(PastaInstalacao);
            var manter = chaveAnterior != null && MessageBox.Show("O acesso permanente já está instalado.\n\nManter a senha atual?\n(Clique em Não para definir uma senha nova.)", "ZenviNor 1.4.14", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
            string senhaNova = null;
            if (!manter)
            {
                senhaNova = FormDefinirSenha.Perguntar();
                // Cancelling the password dialog stops here, before anything on disk changes.
                if (senhaNova == null) return false;
            }
            try
            {
                string pasta = PastaInstalacao;
                Directory.CreateDirectory(pasta);
                string exe = Path.Combine(pasta, "ZenviNor.exe");
                // Fails before the service is stopped if this build lacks the embedded helper.
                if (Assembly.GetExecutingAssembly().GetManifestResourceStream("ZalnoRelDesk.exe") == null)
                    throw new Exception("Executavel de instalacao invalido: use saida\\ZenviNor.exe, nao ZalnoRelDesk.exe.");

                // The service and the other copies are stopped first so the executables being
                // replaced are not locked.
                PararServico();
                PararOutros();

                string orig = Path.GetFullPath(Application.ExecutablePath);
                string dest = Path.GetFullPath(exe);
                // When the installed copy itself is running, source and destination are the same
                // file and the copy is skipped.
                if (!string.Equals(orig, dest, StringComparison.OrdinalIgnoreCase))
                    File.Copy(Application.ExecutablePath, exe, true);
                ExtrairDesk(Path.Combine(pasta, "ZalnoRelDesk.exe"));
                if (!ArquivosIguais(Application.ExecutablePath, exe)) throw new Exception("Falha de integridade: ZenviNor.exe instalado difere da origem.");
                // Also catches a helper that turned out to be the main executable.
                if (ArquivosIguais(exe, Path.Combine(pasta, "ZalnoRelDesk.exe"))) throw new Exception("Falha de integridade: executavel principal e auxiliar sao identicos.");

                // Keeping the password reuses the previous raw key and encrypts it again;
                // otherwise the key is derived from the new password by Protocolo.Chave.
                byte[] chave = manter ? chaveAnterior : Protocolo.Chave(senhaNova);
                var ent = Encoding.ASCII.GetBytes("ZenviNor");
                var enc = ProtectedData.Protect(chave, ent, DataProtectionScope.LocalMachine);
                File.WriteAllBytes(Path.Combine(pasta, "acesso.dat"), enc);

                // Identidade fica preservada; não apagar ao atualizar.
                string dirDados = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ZenviNor");
                Directory.CreateDirectory(dirDados);
                // icacls grants modify rights (M) to the listed SID, inherited by files (OI) and
                // subfolders (CI), applied recursively (/T) and quietly (/Q).
                Executar("icacls.exe", "\"" + dirDados + "\" /grant *S-1-5-32-545:(OI)(CI)M /T /Q");
                var idAtual = Identidade.Carregar();
                // If the identity cannot be saved to the common folder, the whole install is
                // aborted.
                if (!idAtual.SalvarEm(new[] { dirDados })) throw new IOException("Nao foi possivel preservar a identidade na pasta comum.");

                // Remove a inicialização antiga por logon; o serviço cobre a tela do Windows.
                if (PowerShell("Unregister-ScheduledTask -TaskName 'ZenviNor' -Confirm:$false -ErrorAction SilentlyContinue; exit 0") != 0)
                    throw new IOException("Nao foi possivel remover a inicializacao antiga por logon.");
                HabilitarSAS();
                // The service is created last so it starts with the key and the helper already in
                // place.
                InstalarServico(exe);

                // NoModify and NoRepair hide those buttons in the Programs list, and
                // UninstallString runs the installed copy with /desinstalar.
                using (var key = Registry.LocalMachine.CreateSubKey(ChaveRegistro))
                {
                    key.SetValue("DisplayName", Produto);
                    key.SetValue("Publisher", Config.Empresa);
                    key.SetValue("DisplayIcon", exe);
                    key.SetValue("UninstallString", "\"" + exe + "\" /desinstalar");
                    key.SetValue("NoModify", 1);
                    key.SetValue("NoRepair", 1);
                }
                // The identity is read again only to show the computer ID, formatted, in the
                // success message.
                string id = Identidade.Carregar().Id;
                MessageBox.Show("Acesso permanente instalado!\n\n" + (id != "" ? "ID deste computador: " + Identidade.Formatar(id) + "\n\n" : "") + "O ZenviNor ficará disponível pelo serviço do Windows, inclusive antes do login e depois de Sair. Durante o atendimento, haverá um ícone perto do relógio.", Produto, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Show("Erro ao instalar:\n" + ex.Message, Produto, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
        }

        public static void Desinstalar()
        {
            if (MessageBox.Show("Remover o acesso permanente do ZenviNor deste computador?", Produto,
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            // Unlike in Instalar, the result is ignored and the script has no exit 0.
            PowerShell("Unregister-ScheduledTask -TaskName 'ZenviNor' -Confirm:$false -ErrorAction SilentlyContinue");
            PararServico();
            // sc delete only marks the service; it is removed once it has stopped and every handle
            // to it is closed.
            Executar("sc.exe", "delete " + Servico); // marca o serviço para exclusão
            PararOutros();
            try { Registry.LocalMachine.DeleteSubKeyTree(ChaveRegistro, false); } catch { }
            string pasta = PastaInstalacao;
            // Deleting acesso.dat first makes Instalado false even if removing the folder fails.
            try { File.Delete(Path.Combine(pasta, "acesso.dat")); } catch { }
            // Removal is left to a detached cmd that waits 3 seconds without being awaited, so
            // this process can exit and release files in that folder first.
            Executar("cmd.exe", "/c timeout /t 3 /nobreak >nul & rd /s /q \"" + pasta + "\"", false);
            MessageBox.Show("Acesso permanente removido.", Produto, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        // Grava SoftwareSASGeneration = 1 (serviços) na política de Ctrl+Alt+Del (SAS).
        static void HabilitarSAS()
        {
            try
            {
                // CreateSubKey opens the policy key, creating it when absent.
                using (var k = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System"))
                    if (k != null) k.SetValue("SoftwareSASGeneration", 1, RegistryValueKind.DWord);
            }
            catch { }
        }

        public static bool ServicoAtivo()
        {
            try
            {
                // Any error, such as a service that does not exist, yields false.
                using (var sc = new ServiceController(Servico))
                    return sc.Status == ServiceControllerStatus.Running;
            }
            catch { return false; }
        }

        static void InstalarServico(string exe)
        {
            // sc.exe needs a space after each "name="; the escaped inner quotes keep a path with
            // spaces as one binPath, followed by /servico.
            string args = "binPath= \"\\\"" + exe + "\\\" /servico\" start= auto obj= LocalSystem";
            // create fails when the service already exists, so config then updates it; an
            // exception is thrown only if both fail.
            if (Executar("sc.exe", "create " + Servico + " " + args + " DisplayName= \"ZenviNor (Acesso Permanente)\"") != 0 &&
                Executar("sc.exe", "config " + Servico + " " + args + " DisplayName= \"ZenviNor (Acesso Permanente)\"") != 0)
                throw new IOException("Nao foi possivel configurar o servico de acesso permanente.");
            Executar("sc.exe", "description " + Servico + " \"Mantem o acesso permanente da " + Config.Empresa.Replace("\"", "") + " disponivel antes do login e permite Ctrl+Alt+Del.\"");
            // Restarts after 5, 5 and 30 seconds on successive failures, and the failure count
            // resets after 86400 seconds.
            Executar("sc.exe", "failure " + Servico + " reset= 86400 actions= restart/5000/restart/5000/restart/30000");
            // sc start also returns nonzero when the service is already running, which is why
            // ServicoAtivo is checked before throwing.
            if (Executar("sc.exe", "start " + Servico) != 0 && !ServicoAtivo())
                throw new IOException("Nao foi possivel iniciar o servico de acesso permanente.");
            // A timeout here throws, and Instalar's catch reports it as an install error.
            using (var sc = new ServiceController(Servico))
                sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(15));
        }

        static void PararServico()
        {
            try
            {
                using (var sc = new ServiceController(Servico))
                {
                    if (sc.Status != ServiceControllerStatus.Stopped)
                    {
                        sc.Stop();
                        // Errors such as a missing service are ignored, so this also works on a
                        // first install.
                        sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(15));
                    }
                }
            }
            catch { }
        }

        // Finaliza o agente/auxiliar de outra sessão (de outro usuário) antes de trocá-los.
        static void PararOutros()
        {
            // The current process is skipped, since it can itself be named ZenviNor.
            int atual = Process.GetCurrentProcess().Id;
            foreach (string nome in new[] { "ZenviNor", "ZalnoRelDesk" })
                foreach (Process p in Process.GetProcessesByName(nome))
                    try { if (p.Id != atual) { p.Kill(); p.WaitForExit(3000); } } catch { }
        }
        static bool ArquivosIguais(string a, string b)
        {
            // A missing file counts as different.
            if (!File.Exists(a) || !File.Exists(b)) return false;
            using (var sha = SHA256.Create())
            using (var fa = File.OpenRead(a)) using (var fb = File.OpenRead(b))
                return Convert.ToBase64String(sha.ComputeHash(fa)) == Convert.ToBase64String(sha.ComputeHash(fb));
        }

        // O auxiliar precisa estar em disco para o agente instalado subir na tela do usuário.
        static void ExtrairDesk(string destino)
        {
            using (var s = Assembly.GetExecutingAssembly().GetManifestResourceStream("ZalnoRelDesk.exe"))
                if (s == null) throw new Exception("Auxiliar ZalnoRelDesk.exe nao incorporado ao executavel principal.");
                else
                {
                    // Writes to a ".novo" temp file first, rejects an empty result, copies it over
                    // the destination, compares hashes, and always deletes the temp file.
                    string tmp = destino + ".novo";
                    try
                    {
                        using (var f = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None)) s.CopyTo(f);
                        if (new FileInfo(tmp).Length == 0) throw new Exception("Auxiliar extraido esta vazio.");
                        File.Copy(tmp, destino, true);
                        if (!ArquivosIguais(tmp, destino)) throw new Exception("Falha de integridade ao extrair ZalnoRelDesk.exe.");
                    }
                    finally { try { File.Delete(tmp); } catch { } }
                }
        }
        // Comandos PowerShell usam -EncodedCommand para evitar problemas de aspas.
        static int PowerShell(string script, bool esperar = true)
        {
            // -EncodedCommand expects Base64 of UTF-16LE text, which is what Encoding.Unicode
            // produces.
            string b64 = Convert.ToBase64String(Encoding.Unicode.GetBytes(script));
            return Executar("powershell.exe", "-NoProfile -ExecutionPolicy Bypass -EncodedCommand " + b64, esperar);
        }
        static int Executar(string exe, string args, bool esperar = true)
        {
            ProcessStartInfo psi = new ProcessStartInfo(exe, args);
            psi.CreateNoWindow = true;
            psi.UseShellExecute = false;
            psi.WindowStyle = ProcessWindowStyle.Hidden;
            using (Process p = Process.Start(psi))
            {
                // Fire-and-forget calls report 0 whatever the process later does.
                if (!esperar) return 0;
                p.WaitForExit(60000);
                // Waits up to 60 seconds; a process still running is left running and reported as
                // -1.
                return p.HasExited ? p.ExitCode : -1;
            }
        }
    }
}
