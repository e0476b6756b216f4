using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;

namespace MireLia
{
    // Instalação (virar uma pasta própria com atalhos e cara de programa) e desinstalação
    // limpa pelo "Aplicativos" do Windows. A instalação é do jogador: ninguém precisa de
    // administrador, nada de programa de terceiro. Os atalhos são criados pelo shell do
    // próprio Windows (objeto COM WScript.Shell) só pra não sair referência de interop.
    internal static class Instalacao
    {
        static string AtalhoDesktop() { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "MireLia.lnk"); }
        static string AtalhoMenu() { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "MireLia.lnk"); }

        static void CriarAtalho(string lnk, string alvo)
        {
            Type t = Type.GetTypeFromProgID("WScript.Shell");
            object shell = Activator.CreateInstance(t);
            object atalho = t.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { lnk });
            Type a = atalho.GetType();
            a.InvokeMember("TargetPath", BindingFlags.SetProperty, null, atalho, new object[] { alvo });
            a.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, atalho, new object[] { Path.GetDirectoryName(alvo) });
            a.InvokeMember("IconLocation", BindingFlags.SetProperty, null, atalho, new object[] { alvo + ",0" });
            a.InvokeMember("Description", BindingFlags.SetProperty, null, atalho, new object[] { "MireLia" });
            a.InvokeMember("Save", BindingFlags.InvokeMethod, null, atalho, null);
        }

        // Copia este mesmo exe, marca a instalação, põe os atalhos e registra no Aplicativos.
        public static string Instalar(string pasta, bool atalhos)
        {
            pasta = Path.GetFullPath(pasta);
            string exe = Path.Combine(pasta, Cfg.NOME_EXE);
            Directory.CreateDirectory(Path.Combine(pasta, Cfg.PASTA_DADOS));
            string origem = Application.ExecutablePath;
            // Copying is skipped when this already is the installed exe, since a file can't be
            // copied over itself while it is running.
            if (!string.Equals(Path.GetFullPath(origem), exe, StringComparison.OrdinalIgnoreCase))
            {
                // The copy goes to a side file first and only then replaces MireLia.exe, so a copy
                // that fails halfway leaves the old exe intact.
                string novo = exe + ".novo";
                File.Copy(origem, novo, true);
                if (File.Exists(exe)) File.Delete(exe);
                File.Move(novo, exe);
            }
            // marca: é isso que faz o "Aplicativos" do Windows desinstalar em vez de instalar de novo
            File.WriteAllText(Path.Combine(Path.Combine(pasta, Cfg.PASTA_DADOS), Cfg.MARCA),
                "MireLia instalado em " + DateTime.Now.ToString("yyyy-MM-dd HH:mm") + "\r\n");

            if (atalhos)
            {
                try { CriarAtalho(AtalhoDesktop(), exe); } catch (Exception e) { Log.Info("atalho desktop: " + e.Message); }
                try { CriarAtalho(AtalhoMenu(), exe); } catch (Exception e) { Log.Info("atalho menu: " + e.Message); }
            }

            // The key is under HKCU, so the entry appears in Apps without administrator rights and
            // only for this user.
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(Cfg.CHAVE_REG))
            {
                k.SetValue("DisplayName", "MireLia");
                k.SetValue("DisplayIcon", exe + ",0");
                k.SetValue("DisplayVersion", Cfg.VERSAO);
                k.SetValue("Publisher", "MireLia");
                k.SetValue("URLInfoAbout", "https://jogo.example");
                k.SetValue("InstallLocation", pasta);
                // The flags must match what Opcoes reads, or the Apps button starts an install
                // instead of an uninstall.
                k.SetValue("UninstallString", "\"" + exe + "\" --desinstalar");
                k.SetValue("QuietUninstallString", "\"" + exe + "\" --desinstalar --silencioso");
                k.SetValue("NoModify", 1, RegistryValueKind.DWord);
                k.SetValue("NoRepair", 1, RegistryValueKind.DWord);
                // The value is in kilobytes: 409600 KB is 400 MB, which leaves room for the
                // roughly 370 MB game download.
                k.SetValue("EstimatedSize", 409600, RegistryValueKind.DWord);
            }
            Log.Info("instalado em " + pasta);
            return exe;
        }

        // Remove esta pasta, os atalhos e a entrada do Aplicativos. As configurações do
        // jogo ficam fora desta pasta (pra reinstalar não perder teclas nem login lembrado).
        public static void Desinstalar(string pasta)
        {
            // não quer apagar pasta errada: isto é uma instalação nossa?
            if (!File.Exists(Path.Combine(Path.Combine(pasta, Cfg.PASTA_DADOS), Cfg.MARCA)))
                throw new FalhaAtualizacao("esta pasta não parece uma instalação do MireLia: " + pasta);

            // A shortcut that can't be read or deleted must not stop the uninstall, so each one
            // fails on its own.
            foreach (string atalho in new[] { AtalhoDesktop(), AtalhoMenu() })
            {
                try
                {
                    // o atalho é UTF-16; confere antes de apagar (pode ser um de outra app com o mesmo nome)
                    if (File.Exists(atalho))
                    {
                        // The path inside a .lnk can be stored as UTF-16 or as ANSI. Decoding the
                        // bytes both ways and joining the results lets a single search find either
                        // form.
                        string conteudo = Encoding.Unicode.GetString(File.ReadAllBytes(atalho)) + Encoding.Default.GetString(File.ReadAllBytes(atalho));
                        if (conteudo.IndexOf(pasta, StringComparison.OrdinalIgnoreCase) >= 0) File.Delete(atalho);
                    }
                }
                catch { }
            }

            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(Cfg.CHAVE_REG))
            {
                string loc = k == null ? null : k.GetValue("InstallLocation") as string;
                // Both sides are made full paths and trimmed of a final separator, so "C:\x\" and
                // "C:\x" match. The entry is only removed when it points at this folder.
                if (loc != null && string.Equals(Path.GetFullPath(loc).TrimEnd(Path.DirectorySeparatorChar), Path.GetFullPath(pasta).TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase))
                {
                    // The open handle is released before the tree is deleted.
                    k.Close();
                    Registry.CurrentUser.DeleteSubKeyTree(Cfg.CHAVE_REG, false);
                }
            }

            // apaga o jogo e a marca agora; o exe em uso e a pasta, um cmd apaga
            // logo depois que este processo terminar
            string[] pastasDoJogo = { Cfg.PASTA_JOGO, Cfg.PASTA_DADOS };
            foreach (string p in pastasDoJogo)
            {
                string d = Path.Combine(pasta, p);
                if (Directory.Exists(d)) Directory.Delete(d, true);
            }
            string exeExterno = Path.Combine(pasta, Cfg.NOME_EXE);
            // The ping waits about two seconds, so this process has exited before its exe is
            // deleted. rmdir without /s only removes the folder once it is empty, so other files
            // left in it stay.
            string passo = "/c ping 127.0.0.1 -n 3 >nul & del /f /q \"" + exeExterno + "\" & del /f /q \"" + exeExterno + ".velho\" & rmdir \"" + pasta + "\"";
            // The working directory is Temp so the cmd process doesn't hold the folder it is
            // removing.
            Process.Start(new ProcessStartInfo("cmd.exe", passo) { CreateNoWindow = true, UseShellExecute = false, WorkingDirectory = Path.GetTempPath() });
        }
    }
}
