using System;
using System.IO;

namespace ZalnoRel
{
    // Registro de diagnóstico: uma linha datada por chamada em ZenviNor.log, na pasta temporária.
    static class Diag
    {
        static readonly object trava = new object();

        public static void Log(string texto)
        {
            try
            {
                lock (trava)
                    File.AppendAllText(Path.Combine(Path.GetTempPath(), "ZenviNor.log"),
                        DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " [" + System.Diagnostics.Process.GetCurrentProcess().Id + "] " + texto + Environment.NewLine);
            }
            catch { } // o registro nunca derruba o programa
        }
    }
}
