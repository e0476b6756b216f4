using System;
using System.IO;
using System.Text;

namespace MireLia
{
    /// <summary>Diário em arquivo. Fica na pasta do jogo pra gente e o cliente olharem.</summary>
    internal static class Log
    {
        private static readonly object trava = new object();
        private static string arquivo;

        public static void Abrir(string pasta)
        {
            try
            {
                Directory.CreateDirectory(pasta);
                arquivo = Path.Combine(pasta, "launcher.log");
                // Só guarda um arquivo de log: se passou de meio MB, vira .1 e recomeça.
                if (File.Exists(arquivo) && new FileInfo(arquivo).Length > 512 * 1024)
                {
                    File.Copy(arquivo, arquivo + ".1", true);
                    File.Delete(arquivo);
                }
            }
            catch { arquivo = null; }   // sem log é melhor que travar por causa de log
        }

        public static void Info(string msg)
        {
            if (arquivo == null) return;
            // The lock serializes appends from the parallel download threads so lines don't
            // interleave in the file.
            lock (trava)
            {
                try { File.AppendAllText(arquivo, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + msg + "\r\n", Encoding.UTF8); }
                catch { }
            }
        }
    }
}
