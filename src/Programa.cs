/*
 * Entry point that picks one of three paths: uninstall when asked, install when the running copy
 * is not the installed one, and the launcher otherwise. Install copies the exe into the chosen
 * folder and starts that copy with the forwarded arguments. The launcher runs Atualizador either
 * headless, turning the result into an exit code, or behind a Janela, updating on a background
 * thread and then enabling JOGAR. Exit codes: 0 for success or after the window closes, 1 when the
 * uninstall is declined, 2 for failures, and 3 for a headless update failure whose message starts
 * with "ASSINATURA".
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace MireLia
{
    internal static class Programa
    {
        [STAThread]
        private static int Main(string[] args)
        {
            // liga TLS 1.2 e 1.3; se o sistema não aceitar o 1.3, fica só o 1.2
            try
            {
                // The |= adds these protocols without turning off any already enabled. When adding
                // TLS 1.3 throws NotSupportedException, the catch adds only TLS 1.2.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13;
            }
            catch (NotSupportedException) { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; }
            ServicePointManager.DefaultConnectionLimit = 8;
            // With Expect100Continue off, request bodies are sent without waiting for a
            // 100-continue reply, saving a round trip.
            ServicePointManager.Expect100Continue = false;
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            Opcoes op = Opcoes.Ler(args);
            // Onde estou? Esta cópia é a da instalação (tem a marca e o nome certo)?
            string aqui = Path.GetDirectoryName(Path.GetFullPath(Application.ExecutablePath));
            // The exe only counts as installed if it has the install marker and is named
            // MireLia.exe. A renamed copy, or one in Downloads, goes through installation instead.
            bool instalado = File.Exists(Path.Combine(Path.Combine(aqui, Cfg.PASTA_DADOS), Cfg.MARCA))
                             && string.Equals(Path.GetFileName(Application.ExecutablePath), Cfg.NOME_EXE, StringComparison.OrdinalIgnoreCase);
            // This check runs before any mode is chosen, so even an uninstall refuses to start
            // with an invalid server and exits with 2.
            if (!op.ServidorValido())
            {
                Aviso(op, "Endereço de atualização inválido (só HTTPS): " + op.Servidor);
                return 2;
            }

            // The uninstall flag is checked before the installed test, so --desinstalar from a
            // copy that isn't installed gets a warning instead of triggering an install.
            if (op.Desinstalar) return Desinstalar(op, aqui, instalado);

            if (!instalado) return Instalar(op);

            return Launcher(op, aqui);
        }

        /// <summary>
        /// Always logs the message. The dialog appears only when not silent, so a silent run
        /// reports problems only through the log and the exit code.
        /// </summary>
        static void Aviso(Opcoes op, string msg)
        {
            Log.Info("AVISO: " + msg);
            if (!op.Silencioso) MessageBox.Show(msg, "MireLia", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        // --- desinstalar: a partir da cópia que está dentro da própria instalação ---
        static int Desinstalar(Opcoes op, string aqui, bool instalado)
        {
            // The log goes to the temp folder because the installation folder is about to be
            // deleted.
            Log.Abrir(Path.Combine(Path.GetTempPath(), "MireLia-desinstalar"));
            if (!instalado)
            {
                Aviso(op, "Rode o desinstalador pela pasta do MireLia (Configurações > Aplicativos).");
                return 2;
            }
            // Silent mode skips the confirmation; declining the dialog returns 1.
            if (!op.Silencioso && MessageBox.Show("Remover o MireLia deste computador?\n\nSuas configurações do jogo (teclas, contas lembradas) ficam guardadas.",
                "MireLia", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return 1;

            // trava do jogo ainda aberto
            Atualizador at = new Atualizador(aqui, op);
            // The uninstall stops with code 2 while Atualizador reports the game as open.
            if (at.JogoAberto(null))
            {
                Aviso(op, "Feche o jogo antes de desinstalar.");
                return 2;
            }
            // Instalacao.Desinstalar throws when the folder has no install marker. That error,
            // like any other, becomes a warning and code 2.
            try { Instalacao.Desinstalar(aqui); }
            catch (Exception e) { Aviso(op, "Não deu pra desinstalar: " + e.Message); return 2; }
            if (!op.Silencioso) MessageBox.Show("MireLia removido.", "MireLia", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return 0;
        }

        // --- instalar: da cópia que está na pasta de download, escolhe onde fica ---
        static int Instalar(Opcoes op)
        {
            // InstalarEm overrides the default folder. The Trocar pasta handler below reassigns
            // this same local, and the INSTALAR handler reads it when clicked.
            string pasta = op.InstalarEm ?? Cfg.PastaPadrao();
            Log.Abrir(Path.Combine(Path.GetTempPath(), "MireLia-instalar"));

            if (op.Silencioso)
            {
                try
                {
                    // A silent install waits for the installed copy and returns its exit code, so
                    // the caller sees the launcher's own result.
                    string exe = Instalacao.Instalar(pasta, !op.SemAtalhos);
                    Process p = Process.Start(new ProcessStartInfo(exe, Juntar(op.Repassar)) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(exe) });
                    p.WaitForExit();
                    return p.ExitCode;
                }
                catch (Exception e)
                {
                    Log.Info("ERRO instalando: " + e);
                    return 2;
                }
            }

            Janela j = new Janela();
            j.Text = "Instalar MireLia";
            j.Status("Vamos instalar o MireLia neste PC. Depois o launcher baixa o jogo sozinho (uns 370 MB).");
            j.MostrarBarra(false);
            j.Local("Pasta: " + pasta);
            j.Principal("INSTALAR", true);
            j.Secundario("Trocar pasta", true);
            j.AoSecundario = delegate
            {
                using (var dlg = new FolderBrowserDialog { Description = "Onde instalar? (uma pasta 'MireLia' será criada dentro)" })
                {
                    if (dlg.ShowDialog(j) == DialogResult.OK)
                    {
                        // A "MireLia" subfolder is always added, so picking a folder such as
                        // Desktop doesn't uninstall into the Desktop itself.
                        pasta = Path.Combine(dlg.SelectedPath, "MireLia");
                        j.Local("Pasta: " + pasta);
                    }
                }
            };
            // On success, the installed exe starts without being waited for and this window
            // closes. On failure, the buttons are restored so the user can pick another folder and
            // retry.
            j.AoPrincipal = delegate
            {
                j.Principal("Instalando...", false);
                j.Secundario("", false);
                try
                {
                    string exe = Instalacao.Instalar(pasta, !op.SemAtalhos);
                    Process.Start(new ProcessStartInfo(exe, Juntar(op.Repassar)) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(exe) });
                    j.Close();
                }
                catch (Exception e)
                {
                    j.Status("Não deu pra instalar aqui: " + e.Message + "\nEscolha outra pasta.");
                    j.Principal("INSTALAR", true);
                    j.Secundario("Trocar pasta", true);
                }
            };
            Application.Run(j);
            return 0;
        }

        /// <summary>
        /// Each argument has its inner quotes removed and is wrapped in quotes; the final Trim
        /// drops the leading space. Example: [a b, x"y] becomes "a b" "xy". An empty list gives an
        /// empty string.
        /// </summary>
        static string Juntar(List<string> a) { StringBuilder s = new StringBuilder(); foreach (string x in a) s.Append(" \"").Append(x.Replace("\"", "")).Append("\""); return s.ToString().Trim(); }

        /// <summary>
        /// Deletes leftover *.velho files in the install folder. Files that can't be deleted are
        /// skipped silently and tried again on the next start.
        /// </summary>
        static void LimparVelhos(string aqui)
        {
            foreach (string f in Directory.GetFiles(aqui, "*.velho"))
            { try { File.Delete(f); } catch { } }
        }

        /// <summary>
        /// Returns false when the game exe is missing. Exceptions from Process.Start go up to the
        /// caller.
        /// </summary>
        static bool AbrirJogo(Atualizador at, Manifesto m)
        {
            string exe = at.ExeJogo(m);
            if (!File.Exists(exe)) return false;
            Process.Start(new ProcessStartInfo(exe) { WorkingDirectory = Path.GetDirectoryName(exe), UseShellExecute = false });
            Log.Info("jogo aberto");
            return true;
        }

        // --- launcher (já instalado) ---
        static int Launcher(Opcoes op, string aqui)
        {
            Atualizador at = new Atualizador(aqui, op);
            Log.Abrir(at.PastaDados);
            Log.Info("launcher " + Cfg.VERSAO + " em " + aqui + " (servidor " + op.Servidor + ")");
            Thread.Sleep(300);
            LimparVelhos(aqui);

            if (op.Silencioso)
            {
                try
                {
                    bool reiniciou;
                    // When the update asks for a restart, the exe is started again with the same
                    // arguments. The method waits for it and returns its exit code instead of this
                    // run's result.
                    bool ok = at.Executar(out reiniciou);
                    if (reiniciou)
                    {
                        Process p = Process.Start(new ProcessStartInfo(Application.ExecutablePath, Juntar(op.Repassar)) { UseShellExecute = false, WorkingDirectory = aqui });
                        p.WaitForExit();
                        return p.ExitCode;
                    }
                    if (ok && op.Jogar) AbrirJogo(at, at.Atual);
                    return ok ? 0 : 2;
                }
                catch (FalhaAtualizacao e)
                {
                    Log.Info("FALHA: " + e.Message);
                    // A failure whose message starts with "ASSINATURA" exits with 3; every other
                    // failure exits with 2.
                    return e.Message.StartsWith("ASSINATURA") ? 3 : 2;
                }
                catch (Exception e)
                {
                    Log.Info("ERRO: " + e);
                    return 2;
                }
            }

            Janela j = new Janela();
            j.Local("Pasta: " + aqui);
            j.Principal("JOGAR", false);
            j.Secundario("Site", true);
            j.AoSecundario = delegate { try { Process.Start("https://jogo.example"); } catch { } };

            // pronto decides what a JOGAR click does: open the game when true, rerun the update
            // when false.
            bool pronto = false;
            DateTime inicio = DateTime.Now;
            at.Status = j.Status;
            // Unknown totals are ignored. Elapsed time is floored at 0.5 s, so the first callbacks
            // don't show huge speeds: 2 MB done after 0.1 s is shown as 4 MB/s. The detail line is
            // shown only for totals above 1000 bytes.
            at.Progresso = delegate(long feito, long total)
            {
                if (total <= 0) return;
                j.Progresso((double)feito / total);
                double s = Math.Max(0.5, (DateTime.Now - inicio).TotalSeconds);
                if (total > 1000)
                    j.Detalhe(Atualizador.MB(feito) + " de " + Atualizador.MB(total) + "  (" + Atualizador.MB((long)(feito / s)) + "/s)");
            };

            // Resets the state and the speed timer, then updates on a background thread. That
            // thread doesn't keep the process alive after the window closes, and it reaches the UI
            // only through Janela's marshalled setters or BeginInvoke.
            Action rodar = delegate
            {
                pronto = false;
                inicio = DateTime.Now;
                j.Principal("JOGAR", false);
                j.Detalhe("");
                new Thread(delegate()
                {
                    try
                    {
                        bool reiniciou;
                        bool ok = at.Executar(out reiniciou);
                        // The new process starts before this window closes, and the thread returns
                        // without touching pronto.
                        if (reiniciou)
                        {
                            Process.Start(new ProcessStartInfo(Application.ExecutablePath, Juntar(op.Repassar)) { UseShellExecute = false, WorkingDirectory = aqui });
                            j.BeginInvoke(new Action(j.Close));
                            return;
                        }
                        pronto = ok;
                        j.Detalhe("");
                        j.Principal("JOGAR", ok);
                        // With op.Jogar set, the game opens right after a successful update, and
                        // the window closes only if the game exe was found.
                        if (ok && op.Jogar) j.BeginInvoke(new Action(delegate { if (AbrirJogo(at, at.Atual)) j.Close(); }));
                    }
                    catch (Exception e)
                    {
                        Log.Info("ERRO: " + e);
                        string motivo = (e is FalhaAtualizacao) ? e.Message : (e is WebException ? "sem conexão com o servidor de atualização" : e.Message);
                        // Falls back to the version already installed when its exe exists, unless
                        // the failure message starts with "ASSINATURA".
                        bool podeJogar = File.Exists(at.ExeJogo(null)) && !(e is FalhaAtualizacao && motivo.StartsWith("ASSINATURA"));
                        j.Status("Não deu pra atualizar: " + motivo + (podeJogar ? "\nVocê pode jogar a versão que já está instalada." : ""));
                        j.Detalhe("");
                        pronto = podeJogar;
                        // TENTAR DE NOVO leaves pronto false, so clicking it runs the update
                        // again.
                        j.Principal(podeJogar ? "JOGAR" : "TENTAR DE NOVO", true);
                    }
                }) { IsBackground = true }.Start();
            };

            j.AoPrincipal = delegate()
            {
                if (!pronto) { rodar(); return; }
                try
                {
                    if (AbrirJogo(at, at.Atual)) j.Close(); else j.Status("O jogo não está instalado ainda.");
                }
                catch (Exception e) { j.Status("Não abriu o jogo: " + e.Message); }
            };
            // Closing the window cancels any update still running.
            j.FormClosing += delegate { at.Cancelar(); };
            // The first update starts on Shown, after the window handle exists, so the worker's
            // BeginInvoke calls have a target.
            j.Shown += delegate { rodar(); };
            Application.Run(j);
            return 0;
        }
    }
}
