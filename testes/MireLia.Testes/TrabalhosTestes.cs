using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Microsoft.Win32;
using Xunit;

namespace MireLia.Testes
{
    // Os trabalhos do launcher: o MireLia.exe construído roda como processo (numa pasta
    // temporária) contra o stand-in do servidor de atualização.
    public class TrabalhosTestes : IDisposable
    {
        /// <summary>
        /// The test output folder, where MireLia.exe and calralin-cliente.exe are expected to sit
        /// beside the test assembly.
        /// </summary>
        private static readonly string Saida = AppDomain.CurrentDomain.BaseDirectory;
        private static readonly string Exe = Path.Combine(Saida, "MireLia.exe");
        /// <summary>
        /// The per-user uninstall key that installing is expected to create and uninstalling to
        /// remove.
        /// </summary>
        private const string CHAVE_APPS = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\MireLia";

        private readonly string tmp = Path.Combine(Path.GetTempPath(), "mirelia-teste-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Every started server is kept here so Dispose can close its listener.
        /// </summary>
        private readonly List<Servidor.Servidor> servidores = new List<Servidor.Servidor>();
        private readonly string publicado;

        public TrabalhosTestes()
        {
            // o jogo publicado: o stand-in do cliente e dois arquivos de dados
            publicado = Path.Combine(tmp, "publicado");
            Directory.CreateDirectory(Path.Combine(publicado, "dados"));
            File.Copy(Path.Combine(Saida, "calralin-cliente.exe"), Path.Combine(publicado, "calralin-cliente.exe"));
            File.WriteAllText(Path.Combine(publicado, "dados/mapa.txt"), "mapa da serie 1");
            File.WriteAllText(Path.Combine(publicado, "velho.txt"), "sai na serie 2");
        }

        public void Dispose()
        {
            foreach (Servidor.Servidor s in servidores) s.Parar();
            try { Directory.Delete(tmp, true); } catch { }
        }

        private string Publicar(string pasta, string launcher, long serie, Func<byte[], byte[]> mexer = null)
        {
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int porta = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            Servidor.Servidor s = new Servidor.Servidor(pasta, "calralin-cliente.exe", launcher, serie);
            // The mexer callback lets a test alter the signed manifest bytes after signing and
            // before they are served.
            if (mexer != null) s.Manifesto = mexer(s.Manifesto);
            s.Iniciar(porta);
            servidores.Add(s);
            return s.Endereco;
        }

        private static int Rodar(string exe, string argumentos, string antesNoPath = null)
        {
            // UseShellExecute must be false for EnvironmentVariables to be usable. The working
            // directory is the exe's own folder.
            ProcessStartInfo psi = new ProcessStartInfo(exe, argumentos) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(exe) };
            // ':' is the Unix PATH separator. Prepending puts the given folder first, so programs
            // the launcher starts by name are looked up there before anywhere else.
            if (antesNoPath != null) psi.EnvironmentVariables["PATH"] = antesNoPath + ":" + psi.EnvironmentVariables["PATH"];
            using (Process p = Process.Start(psi))
            {
                // The two-minute cap turns a hung launcher into a test failure instead of a stuck
                // test run.
                Assert.True(p.WaitForExit(120000), "o launcher não terminou");
                return p.ExitCode;
            }
        }

        private string CopiaDoExe(string nome)
        {
            // A fresh GUID-named folder per copy keeps copies apart and outside any installation
            // folder.
            string d = Path.Combine(tmp, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            File.Copy(Exe, Path.Combine(d, nome));
            return Path.Combine(d, nome);
        }

        private string Instalar(string servidor)
        {
            string pasta = Path.Combine(tmp, "instalado");
            // com a barra no fim, como vem de quem digita a pasta: a desinstalação ainda acha a entrada
            Assert.Equal(0, Rodar(CopiaDoExe("MireLia-setup.exe"), "--silencioso --sem-atalhos --instalar-em \"" + pasta + "/\" --servidor " + servidor));
            return pasta;
        }

        private static string Jogo(string pasta, string rel) { return Path.Combine(Path.Combine(pasta, "jogo"), rel); }

        [Fact]
        public void Endereco_sem_https_e_recusado_antes_de_qualquer_modo()
        {
            // The launcher must exit with 2 for an http address to a non-local host, even though
            // no mode flag is given.
            Assert.Equal(2, Rodar(Exe, "--silencioso --servidor http://example.com/"));
        }

        [Fact]
        public void Instalar_silencioso_copia_o_launcher_e_baixa_o_jogo()
        {
            string pasta = Instalar(Publicar(publicado, Exe, 1));
            // The installed MireLia.exe must be byte-identical to the setup copy that ran.
            Assert.Equal(File.ReadAllBytes(Exe), File.ReadAllBytes(Path.Combine(pasta, "MireLia.exe")));
            Assert.True(File.Exists(Path.Combine(pasta, "launcher/instalacao.txt")));
            foreach (string rel in new[] { "calralin-cliente.exe", "dados/mapa.txt", "velho.txt" })
                Assert.Equal(File.ReadAllBytes(Path.Combine(publicado, rel)), File.ReadAllBytes(Jogo(pasta, rel)));
        }

        [Fact]
        public void Atualizar_repoe_o_que_mudou_e_apaga_so_o_que_o_launcher_pos()
        {
            string pasta = Instalar(Publicar(publicado, Exe, 1));
            File.WriteAllText(Jogo(pasta, "dados/mapa.txt"), "mexido por fora");
            File.WriteAllText(Jogo(pasta, "meu.txt"), "o launcher nunca pôs");
            File.Delete(Path.Combine(publicado, "velho.txt"));

            // Series 2 is published from the same folder, which now lacks velho.txt.
            Assert.Equal(0, Rodar(Path.Combine(pasta, "MireLia.exe"), "--silencioso --servidor " + Publicar(publicado, Exe, 2)));
            // The locally edited file goes back to its published content.
            Assert.Equal("mapa da serie 1", File.ReadAllText(Jogo(pasta, "dados/mapa.txt")));
            // velho.txt was placed by the launcher in series 1, so it is removed; meu.txt was
            // never placed, so it stays.
            Assert.False(File.Exists(Jogo(pasta, "velho.txt")));
            Assert.True(File.Exists(Jogo(pasta, "meu.txt")));
        }

        [Fact]
        public void Atualizar_troca_o_proprio_launcher_e_reabre()
        {
            string pasta = Instalar(Publicar(publicado, Exe, 1));
            string novo = Path.Combine(tmp, "MireLia-novo.exe");
            File.Copy(Exe, novo);
            // Appending one zero byte gives the new launcher a different content and hash than
            // Exe.
            using (FileStream f = new FileStream(novo, FileMode.Append)) f.WriteByte(0);

            // The same series 1 is published, so only the launcher's hash differs from what is
            // installed.
            Assert.Equal(0, Rodar(Path.Combine(pasta, "MireLia.exe"), "--silencioso --servidor " + Publicar(publicado, novo, 1)));
            Assert.Equal(File.ReadAllBytes(novo), File.ReadAllBytes(Path.Combine(pasta, "MireLia.exe")));
        }

        [Fact]
        public void Jogar_abre_o_jogo_depois_de_atualizar()
        {
            string servidor = Publicar(publicado, Exe, 1);
            string pasta = Instalar(servidor);
            Assert.Equal(0, Rodar(Path.Combine(pasta, "MireLia.exe"), "--silencioso --jogar --servidor " + servidor));
            // The launcher is expected to log "jogo aberto" in launcher/launcher.log.
            Assert.Contains("jogo aberto", File.ReadAllText(Path.Combine(pasta, "launcher/launcher.log")));

            // o jogo gerenciado roda como mono-sgen: acha pelo caminho na linha de comando
            string exeJogo = Jogo(pasta, "calralin-cliente.exe");
            int pid = 0;
            // Scans each /proc entry's cmdline for the full game path. Entries that are not
            // process ids, or processes that vanish mid-read, throw and are skipped.
            foreach (string d in Directory.GetDirectories("/proc"))
            {
                try { if (File.ReadAllText(Path.Combine(d, "cmdline")).Contains(exeJogo)) pid = int.Parse(Path.GetFileName(d)); }
                catch { }
            }
            Assert.NotEqual(0, pid);
            // Killing the game keeps it from outliving the test.
            Process.GetProcessById(pid).Kill();
        }

        [Fact]
        public void Atualizar_recusa_assinatura_mexida_e_serie_mais_velha_sem_tocar_em_nada()
        {
            string pasta = Instalar(Publicar(publicado, Exe, 5));
            File.WriteAllText(Jogo(pasta, "dados/mapa.txt"), "mexido por fora");
            // Snapshot of the state file, compared after both refused runs.
            string estado = File.ReadAllText(Path.Combine(pasta, "launcher/estado.txt"));
            string exe = Path.Combine(pasta, "MireLia.exe");

            // um byte trocado depois de assinar: a série 5 vira 6
            string mexido = Publicar(publicado, Exe, 5, m =>
            {
                // The text "serie":5 is found in the served bytes. Offset 8 lands on the digit
                // (quote, five letters, quote and colon take 0 to 7), which is replaced in place.
                // The base64 signature line cannot contain that text.
                m[Encoding.ASCII.GetString(m).IndexOf("\"serie\":5") + 8] = (byte)'6';
                return m;
            });
            // A signature that no longer matches must end with exit code 3.
            Assert.Equal(3, Rodar(exe, "--silencioso --servidor " + mexido));
            // Series 4 is older than the installed series 5, so the launcher must exit with 2.
            Assert.Equal(2, Rodar(exe, "--silencioso --servidor " + Publicar(publicado, Exe, 4)));

            // The local edit surviving, together with an unchanged estado.txt, shows neither
            // refused run wrote anything.
            Assert.Equal("mexido por fora", File.ReadAllText(Jogo(pasta, "dados/mapa.txt")));
            Assert.Equal(estado, File.ReadAllText(Path.Combine(pasta, "launcher/estado.txt")));
        }

        [Fact]
        public void Desinstalar_tira_tudo_e_o_cmd_apaga_o_exe_e_a_pasta()
        {
            string pasta = Instalar(Publicar(publicado, Exe, 1));
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(CHAVE_APPS)) Assert.NotNull(k);

            Assert.Equal(0, Rodar(Path.Combine(pasta, "MireLia.exe"), "--desinstalar --silencioso", Stubs()));
            Assert.False(Directory.Exists(Path.Combine(pasta, "jogo")));
            Assert.False(Directory.Exists(Path.Combine(pasta, "launcher")));
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(CHAVE_APPS)) Assert.Null(k);
            // The install folder itself disappears only after the launcher exits. The test polls
            // up to 150 times at 100 ms, which is about 15 seconds.
            for (int i = 0; i < 150 && Directory.Exists(pasta); i++) Thread.Sleep(100);
            Assert.False(Directory.Exists(pasta));
        }

        [Fact]
        public void Desinstalar_recusa_copia_fora_da_instalacao_e_jogo_aberto()
        {
            // A loose copy in a fresh folder is not an installation: uninstall must exit with 2
            // and leave the file in place.
            string solto = CopiaDoExe("MireLia.exe");
            Assert.Equal(2, Rodar(solto, "--desinstalar --silencioso", Stubs()));
            Assert.True(File.Exists(solto));

            // um programa nativo chamado calralin-cliente.exe rodando de jogo/
            string pasta = Instalar(Publicar(publicado, Exe, 1));
            string falso = Jogo(pasta, "calralin-cliente.exe");
            // /bin/sleep is copied over the client's name and made executable. Started with 60, it
            // stays alive as a native process running from jogo/.
            File.Copy("/bin/sleep", falso, true);
            Process.Start("chmod", "+x \"" + falso + "\"").WaitForExit();
            using (Process jogo = Process.Start(new ProcessStartInfo(falso, "60") { UseShellExecute = false }))
            {
                try
                {
                    // While that process runs, uninstall must exit with 2 and leave the game files
                    // and instalacao.txt untouched.
                    Assert.Equal(2, Rodar(Path.Combine(pasta, "MireLia.exe"), "--desinstalar --silencioso", Stubs()));
                    Assert.True(File.Exists(Jogo(pasta, "dados/mapa.txt")));
                    Assert.True(File.Exists(Path.Combine(pasta, "launcher/instalacao.txt")));
                }
                finally { jogo.Kill(); }
            }
        }

        // stubs/ da raiz do repositório, onde está o stand-in do cmd.exe
        private static string Stubs()
        {
            // Walks up from the output folder until it reaches the one that holds MireLia.sln, the
            // repository root.
            string d = Saida;
            while (!File.Exists(Path.Combine(d, "MireLia.sln"))) d = Path.GetDirectoryName(d);
            return Path.Combine(d, "stubs");
        }
    }
}
