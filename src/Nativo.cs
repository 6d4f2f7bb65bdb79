using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace ZalnoRel
{
    // Chamadas do Windows: sessão do console, mouse, teclado, Ctrl+Alt+Del e processo na tela do usuário.
    static class Nativo
    {
        public const uint MOUSEEVENTF_LEFTDOWN = 0x02, MOUSEEVENTF_LEFTUP = 0x04, MOUSEEVENTF_RIGHTDOWN = 0x08, MOUSEEVENTF_RIGHTUP = 0x10;
        public const uint KEYEVENTF_KEYUP = 0x02;
        const uint TOKEN_ALL_ACCESS = 0xF01FF, MAXIMUM_ALLOWED = 0x02000000;
        const int SecurityImpersonation = 2, TokenPrimary = 1, TokenSessionId = 12;

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct STARTUPINFO
        {
            public int cb;
            public string lpReserved, lpDesktop, lpTitle;
            public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
            public short wShowWindow, cbReserved2;
            public IntPtr lpReserved2, hStdInput, hStdOutput, hStdError;
        }

        [StructLayout(LayoutKind.Sequential)]
        struct PROCESS_INFORMATION
        {
            public IntPtr hProcess, hThread;
            public int dwProcessId, dwThreadId;
        }

        [DllImport("kernel32.dll")] static extern uint WTSGetActiveConsoleSessionId();
        [DllImport("kernel32.dll")] static extern bool CloseHandle(IntPtr h);
        [DllImport("advapi32.dll", SetLastError = true)] static extern bool OpenProcessToken(IntPtr processo, uint acesso, out IntPtr token);
        [DllImport("advapi32.dll", SetLastError = true)] static extern bool DuplicateTokenEx(IntPtr token, uint acesso, IntPtr atributos, int nivel, int tipo, out IntPtr novo);
        [DllImport("advapi32.dll", SetLastError = true)] static extern bool SetTokenInformation(IntPtr token, int classe, ref int valor, int tamanho);
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "CreateProcessAsUserW")]
        static extern bool CreateProcessAsUser(IntPtr token, string aplicativo, StringBuilder linha, IntPtr atrProcesso, IntPtr atrThread,
            bool herdar, uint flags, IntPtr ambiente, string pasta, ref STARTUPINFO si, out PROCESS_INFORMATION pi);
        [DllImport("user32.dll")] public static extern bool SetCursorPos(int x, int y);
        [DllImport("user32.dll")] public static extern void mouse_event(uint flags, int dx, int dy, uint dados, UIntPtr extra);
        [DllImport("user32.dll")] public static extern void keybd_event(byte vk, byte scan, uint flags, UIntPtr extra);
        [DllImport("sas.dll")] public static extern void SendSAS(bool comoUsuario);

        public static int SessaoConsole()
        {
            return (int)WTSGetActiveConsoleSessionId();
        }

        /// <summary>
        /// Starts a command line on the console session's desktop, from the service: its own token
        /// duplicated, with the session set to the console's. Returns false when a step fails.
        /// </summary>
        public static bool IniciarNoConsole(string linha, string pasta)
        {
            IntPtr token = IntPtr.Zero, dup = IntPtr.Zero;
            try
            {
                if (!OpenProcessToken(Process.GetCurrentProcess().Handle, TOKEN_ALL_ACCESS, out token)) return false;
                if (!DuplicateTokenEx(token, MAXIMUM_ALLOWED, IntPtr.Zero, SecurityImpersonation, TokenPrimary, out dup)) return false;
                int sessao = SessaoConsole();
                if (!SetTokenInformation(dup, TokenSessionId, ref sessao, 4)) return false;
                var si = new STARTUPINFO();
                si.cb = Marshal.SizeOf(typeof(STARTUPINFO));
                si.lpDesktop = @"winsta0\default";
                PROCESS_INFORMATION pi;
                if (!CreateProcessAsUser(dup, null, new StringBuilder(linha), IntPtr.Zero, IntPtr.Zero, false, 0, IntPtr.Zero, pasta, ref si, out pi)) return false;
                CloseHandle(pi.hThread);
                CloseHandle(pi.hProcess);
                return true;
            }
            finally
            {
                if (dup != IntPtr.Zero) CloseHandle(dup);
                if (token != IntPtr.Zero) CloseHandle(token);
            }
        }
    }
}
