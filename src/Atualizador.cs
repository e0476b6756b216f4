using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Cache;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace MireLia
{
    /// <summary>
    /// Faz a atualização. Nunca apaga nada antes de ter o arquivo novo inteiro no disco,
    /// conferido pelo hash do manifesto: se a luz apagar no meio, o que já estava funcionando fica funcionando.
    /// </summary>
    internal class Atualizador
    {
        public readonly string Raiz;
        public readonly string PastaJogo;
        public readonly string PastaDados;
        public readonly string PastaBaixando;
        private readonly Opcoes op;
        public Action<string> Status = s => { };
        public Action<long, long> Progresso = (feito, total) => { };

        public Manifesto Atual;
        private long baixados;
        private long totalBaixar;
        private volatile bool cancelar;

        public Atualizador(string raiz, Opcoes o)
        {
            Raiz = raiz; op = o;
            PastaJogo = Path.Combine(raiz, Cfg.PASTA_JOGO);
            PastaDados = Path.Combine(raiz, Cfg.PASTA_DADOS);
            PastaBaixando = Path.Combine(PastaDados, "baixando");
        }

        public void Cancelar() { cancelar = true; }

        // ---------------------------------------------------------------------------- rede

        private HttpWebRequest Pedido(string url)
        {
            HttpWebRequest r = (HttpWebRequest)WebRequest.Create(url);
            r.UserAgent = "MireLia-Launcher/" + Cfg.VERSAO;
            r.Timeout = 30000;
            r.ReadWriteTimeout = 60000;
            r.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            // Cache is disabled so a stale manifest or blob from a proxy or the WinINet cache is
            // never reused.
            r.CachePolicy = new RequestCachePolicy(RequestCacheLevel.NoCacheNoStore);
            return r;
        }

        /// <summary>
        /// O .NET segue redirecionamentos sozinho: confere que o endereço final continua seguro.
        /// </summary>
        private static void ConferirDestino(HttpWebResponse resp)
        {
            if (!Opcoes.EnderecoSeguro(resp.ResponseUri))
                throw new FalhaAtualizacao("o servidor redirecionou pra um endereco sem HTTPS");
        }

        /// <summary>Baixa algo pequeno (como o manifesto) inteiro na memória.</summary>
        private byte[] BaixarPequeno(string url, int limite)
        {
            using (HttpWebResponse resp = (HttpWebResponse)Pedido(url).GetResponse())
            using (Stream s = ConferirStream(resp))
            using (MemoryStream ms = new MemoryStream())
            {
                byte[] buf = new byte[65536];
                int n;
                while ((n = s.Read(buf, 0, buf.Length)) > 0)
                {
                    ms.Write(buf, 0, n);
                    if (ms.Length > limite) throw new FalhaAtualizacao("resposta grande demais");
                }
                return ms.ToArray();
            }
        }

        private static Stream ConferirStream(HttpWebResponse resp)
        {
            ConferirDestino(resp);
            return resp.GetResponseStream();
        }

        private string Blob(string hash)
        {
            // Blob address is sharded by the first two hex characters. For hash "ab12..." it
            // becomes "arquivos/ab/ab12...".
            return op.Servidor + "arquivos/" + hash.Substring(0, 2) + "/" + hash;
        }

        // ---------------------------------------------------------------------------- caminhos

        /// <summary>Junta a pasta do jogo com um caminho do manifesto conferindo que não escapa de lá.</summary>
        public string Dentro(string rel)
        {
            // GetFullPath resolves any ".." or oddities left over, and the prefix check with a
            // trailing separator rejects sibling folders like "jogo2".
            string alvo = Path.GetFullPath(Path.Combine(PastaJogo, rel.Replace('/', Path.DirectorySeparatorChar)));
            if (!alvo.StartsWith(Path.GetFullPath(PastaJogo) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                throw new FalhaAtualizacao("caminho fora da pasta do jogo: " + rel);
            return alvo;
        }

        public static string Sha256(string arquivo)
        {
            using (SHA256 sha = SHA256.Create())
            using (FileStream fs = new FileStream(arquivo, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 1 << 20))
            {
                byte[] h = sha.ComputeHash(fs);
                StringBuilder sb = new StringBuilder(64);
                foreach (byte b in h) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        // ---------------------------------------------------------------------------- passos

        public Manifesto BaixarManifesto()
        {
            Status("Procurando atualizações...");
            // The tick query parameter gives every manifest request a unique URL, bypassing
            // intermediate caches.
            string url = op.Servidor + "manifesto.txt?t=" + DateTime.UtcNow.Ticks;
            // The whole manifest is held in memory and capped at 64 MB.
            byte[] bruto = BaixarPequeno(url, 64 * 1024 * 1024);
            Manifesto m = Manifesto.Ler(bruto);
            Log.Info("manifesto serie " + m.Serie + ", " + m.Arquivos.Count + " arquivos");
            return m;
        }

        /// <summary>
        /// Troca o próprio exe de um processo que está rodando.
        /// O Windows deixa renomear o exe em uso, então renomear e colocar o novo funciona.
        /// </summary>
        public bool AtualizarLauncher(Manifesto m)
        {
            string atual = Application.ExecutablePath;
            // An up-to-date launcher is detected by hash alone, so a single byte changed locally
            // triggers a re-download.
            if (Sha256(atual) == m.LauncherHash) return false;

            Status("Atualizando o launcher...");
            Log.Info("launcher diferente do manifesto; baixando o novo");
            Directory.CreateDirectory(PastaBaixando);
            // nome com o hash: um .part de uma tentativa anterior é retomado
            string novo = Path.Combine(PastaBaixando, m.LauncherHash + ".part");
            BaixarUm(new Entrada { Caminho = Cfg.NOME_EXE, Tamanho = m.LauncherTamanho, Hash = m.LauncherHash }, novo);

            string velho = atual + ".velho";
            try { if (File.Exists(velho)) File.Delete(velho); }
            catch { velho = atual + "." + DateTime.Now.Ticks + ".velho"; }   // outra instância ainda está com o antigo aberto
            // The order matters: the running exe is moved aside first, and only then does the
            // verified new one take its name.
            File.Move(atual, velho);
            File.Move(novo, atual);
            return true;
        }

        /// <summary>Só calcula o hash (lê o arquivo inteiro) do que mudou; o resto é conferido por tamanho + data.</summary>
        public List<Entrada> Conferir(Manifesto m, Estado est)
        {
            Status("Conferindo os arquivos do jogo...");
            List<Entrada> faltam = new List<Entrada>();
            int feitos = 0;
            foreach (Entrada e in m.Arquivos)
            {
                if (cancelar) throw new FalhaAtualizacao("cancelado");
                // Progress during checking is reported every 500 files to keep UI calls rare.
                if (++feitos % 500 == 0) Progresso(feitos, m.Arquivos.Count);

                string arq = Dentro(e.Caminho);
                FileInfo fi = new FileInfo(arq);
                if (!fi.Exists || fi.Length != e.Tamanho) { faltam.Add(e); continue; }

                long data = fi.LastWriteTimeUtc.Ticks;
                Estado.Item item;
                // The hash is skipped only if size, write time and manifest hash all match what
                // was recorded the last time the file checked out.
                if (est.Itens.TryGetValue(e.Caminho, out item) && item.Tamanho == fi.Length && item.Data == data && item.Hash == e.Hash)
                    continue;   // nem precisa ler o arquivo

                // mexeram nele por fora, ou é a primeira vez: só aqui o arquivo é lido inteiro
                string h = Sha256(arq);
                // A match is recorded so the next run can skip hashing this file.
                if (h == e.Hash) { est.Itens[e.Caminho] = new Estado.Item { Tamanho = fi.Length, Data = data, Hash = h }; continue; }
                faltam.Add(e);
            }
            return faltam;
        }

        /// <summary>
        /// Baixa um arquivo pra um .part (retomando o que já tinha vindo) e confere o hash no final.
        /// Erro de rede tenta de novo, até 4 vezes.
        /// </summary>
        private void BaixarUm(Entrada e, string tmp)
        {
            for (int tentativa = 1; ; tentativa++)
            {
                try
                {
                    // um .part maior que o esperado não serve: começa do zero
                    long ja = File.Exists(tmp) ? new FileInfo(tmp).Length : 0;
                    if (ja > e.Tamanho) { File.Delete(tmp); ja = 0; }
                    // Zero-byte entries always go through the request, because "ja < Tamanho"
                    // would be false for them.
                    if (ja < e.Tamanho || e.Tamanho == 0)
                    {
                        HttpWebRequest r = Pedido(Blob(e.Hash));
                        // Resumes from byte ja. If the server answers 200 instead of 206, the file
                        // restarts from scratch and the bytes already counted are removed from the
                        // progress total.
                        if (ja > 0) r.AddRange(ja);
                        using (HttpWebResponse resp = (HttpWebResponse)r.GetResponse())
                        {
                            ConferirDestino(resp);
                            bool continuar = ja > 0 && resp.StatusCode == HttpStatusCode.PartialContent;
                            if (!continuar && ja > 0) { Interlocked.Add(ref baixados, -ja); ja = 0; }
                            using (Stream s = resp.GetResponseStream())
                            using (FileStream fs = new FileStream(tmp, continuar ? FileMode.Append : FileMode.Create, FileAccess.Write))
                            {
                                byte[] buf = new byte[81920];
                                int n;
                                while ((n = s.Read(buf, 0, buf.Length)) > 0)
                                {
                                    if (cancelar) throw new FalhaAtualizacao("cancelado");
                                    fs.Write(buf, 0, n);
                                    ja += n;
                                    // A body longer than the manifest size aborts at once, without
                                    // waiting for the hash check.
                                    if (ja > e.Tamanho) throw new FalhaAtualizacao("arquivo maior que o esperado");
                                    Progresso(Interlocked.Add(ref baixados, n), totalBaixar);
                                }
                            }
                        }
                    }
                    // A matching hash is the only way out of the loop. A corrupt .part is deleted
                    // so the retry starts clean.
                    if (Sha256(tmp) != e.Hash)
                    {
                        Interlocked.Add(ref baixados, -new FileInfo(tmp).Length);
                        File.Delete(tmp);
                        throw new FalhaAtualizacao("arquivo chegou corrompido: " + e.Caminho);
                    }
                    return;
                }
                catch (Exception ex)
                {
                    // Four attempts in total, waiting 1, 2, then 3 seconds between them.
                    // Cancellation is never retried.
                    if (cancelar || tentativa >= 4) throw;
                    Log.Info("tentativa " + tentativa + " falhou em " + e.Caminho + ": " + ex.Message);
                    Thread.Sleep(1000 * tentativa);
                }
            }
        }

        public void Baixar(List<Entrada> faltam, Estado est)
        {
            if (faltam.Count == 0) return;
            Directory.CreateDirectory(PastaBaixando);

            // arquivos idênticos baixam uma vez só
            Dictionary<string, List<Entrada>> porHash = new Dictionary<string, List<Entrada>>();
            foreach (Entrada e in faltam)
            { List<Entrada> l; if (!porHash.TryGetValue(e.Hash, out l)) porHash[e.Hash] = l = new List<Entrada>(); l.Add(e); }
            List<Entrada> fila = new List<Entrada>();
            // Only one representative per hash is queued. Every entry sharing that hash is served
            // from the same .part.
            foreach (List<Entrada> l in porHash.Values) fila.Add(l[0]);

            totalBaixar = 0;
            foreach (Entrada e in fila) totalBaixar += e.Tamanho;

            // retomada: o que for reaproveitar aparece na barra desde o começo
            baixados = 0;
            foreach (Entrada e in fila)
            {
                string tmp = Path.Combine(PastaBaixando, e.Hash + ".part");
                // An oversized .part counts as nothing, because BaixarUm will discard and restart it.
                FileInfo fi = new FileInfo(tmp);
                if (fi.Exists && fi.Length <= e.Tamanho) baixados += fi.Length;
            }

            // espaço: o pico é o que falta baixar + o que já está no lugar até todos serem trocados
            try
            {
                DriveInfo di = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(Raiz)));
                // Roughly twice the bytes still missing, plus 50 MB of slack. For example, 300 MB
                // left needs 650 MB free.
                if (di.AvailableFreeSpace < (totalBaixar - baixados) * 2 + 50 * 1024 * 1024)
                    throw new FalhaAtualizacao("pouco espaço no disco (precisa de " + MB(totalBaixar * 2) + ")");
            }
            catch (ArgumentException) { }   // caminho sem volume (teste em pasta de rede): segue assim

            Status("Baixando " + faltam.Count + " arquivo(s) (" + MB(totalBaixar) + ")...");
            Log.Info("baixando " + faltam.Count + " arquivos, " + totalBaixar + " bytes");

            Queue<Entrada> pendentes = new Queue<Entrada>(fila);
            object trava = new object();
            Exception erro = null;
            int threads = Math.Min(Cfg.DOWNLOADS_JUNTOS, fila.Count);
            List<Thread> vivas = new List<Thread>();
            for (int t = 0; t < threads; t++)
            {
                Thread th = new Thread(delegate ()
                {
                    while (true)
                    {
                        Entrada e;
                        // Once one thread fails, the others stop taking new work but finish their
                        // current file.
                        lock (trava) { if (erro != null || pendentes.Count == 0) return; e = pendentes.Dequeue(); }
                        try
                        {
                            string tmp = Path.Combine(PastaBaixando, e.Hash + ".part");
                            BaixarUm(e, tmp);
                            foreach (Entrada dono in porHash[e.Hash])
                            {
                                string destino = Dentro(dono.Caminho);
                                Directory.CreateDirectory(Path.GetDirectoryName(destino));
                                // The attribute is reset first because File.Delete fails on
                                // read-only files.
                                if (File.Exists(destino)) { File.SetAttributes(destino, FileAttributes.Normal); File.Delete(destino); }
                                // The last owner takes the .part by Move, and earlier owners get
                                // copies, so the temp file is consumed only after every copy
                                // exists.
                                if (dono == porHash[e.Hash][porHash[e.Hash].Count - 1]) File.Move(tmp, destino);
                                else File.Copy(tmp, destino);
                                FileInfo fi = new FileInfo(destino);
                                // Estado.Itens is a plain Dictionary, so writes from the worker
                                // threads go through the shared lock.
                                lock (trava) est.Itens[dono.Caminho] = new Estado.Item { Tamanho = fi.Length, Data = fi.LastWriteTimeUtc.Ticks, Hash = e.Hash };
                            }
                        }
                        catch (Exception ex) { lock (trava) { if (erro == null) erro = ex; } return; }
                    }
                });
                th.IsBackground = true;
                th.Start();
                vivas.Add(th);
            }
            foreach (Thread th in vivas) th.Join();
            if (erro != null)
            {
                // State is saved even on failure, so files that were already placed aren't hashed
                // again next time.
                est.Gravar();   // o que entrou certo não precisa ser baixado de novo na próxima vez
                // IO and access errors are reported as a possibly open game, since locked files
                // are the usual cause of them.
                if (erro is IOException || erro is UnauthorizedAccessException)
                    throw new FalhaAtualizacao("não consegui gravar um arquivo (o jogo está aberto?): " + erro.Message);
                throw erro;
            }
        }

        /// <summary>
        /// Tira o que era do jogo e não existe mais. SÓ o que o launcher registrou no estado e
        /// saiu do manifesto: o resto da pasta não é tocado.
        /// </summary>
        public int LimparAntigos(Manifesto m, Estado est)
        {
            HashSet<string> vivos = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (Entrada e in m.Arquivos) vivos.Add(e.Caminho);

            int apagados = 0;
            // The keys are copied to a list because entries are removed while iterating.
            foreach (string chave in new List<string>(est.Itens.Keys))
            {
                if (vivos.Contains(chave)) continue;
                // The entry is dropped from the state even if the delete below fails, so the file
                // is never retried.
                est.Itens.Remove(chave);
                try
                {
                    string arq = Dentro(chave);
                    if (File.Exists(arq)) { File.Delete(arq); apagados++; }
                }
                catch (Exception ex) { Log.Info("nao apaguei " + chave + ": " + ex.Message); }
            }
            // sobras de downloads que não chegaram a ser usados
            try { if (Directory.Exists(PastaBaixando)) Directory.Delete(PastaBaixando, true); } catch { }
            return apagados;
        }

        // ---------------------------------------------------------------------------- execução

        /// <summary>Existe processo do jogo rodando a partir desta pasta?</summary>
        public bool JogoAberto(Manifesto m)
        {
            string nome = Path.GetFileNameWithoutExtension(m != null ? m.Jogo : "calralin-cliente.exe");
            foreach (System.Diagnostics.Process p in System.Diagnostics.Process.GetProcessesByName(nome))
            {
                try
                {
                    if (string.Equals(Path.GetFullPath(p.MainModule.FileName), Path.GetFullPath(ExeJogo(m)), StringComparison.OrdinalIgnoreCase))
                        return true;
                }
                catch { return true; }   // não deixou olhar: tem alguma coisa ali, não arrisca
            }
            return false;
        }

        /// <summary>Atualiza. Volta false se o launcher se trocou e o chamador tem de reabrir.</summary>
        public bool Executar(out bool reabrir)
        {
            reabrir = false;
            Directory.CreateDirectory(PastaJogo);
            Estado est = new Estado(PastaDados);

            Manifesto m = BaixarManifesto();
            // A lower serial than the one recorded is rejected before anything is touched, so an
            // older signed manifest can't roll files back.
            if (m.Serie < est.Serie)
                throw new FalhaAtualizacao("o servidor mandou uma versão mais velha (" + m.Serie + " < " + est.Serie + "); nada foi mudado");

            // A replaced launcher returns right away, and the new exe redoes the whole update
            // after it reopens.
            if (AtualizarLauncher(m)) { reabrir = true; return false; }

            List<Entrada> faltam = Conferir(m, est);
            // An open game only blocks the update when files actually need to be written.
            if (faltam.Count > 0 && JogoAberto(m))
                throw new FalhaAtualizacao("feche o jogo pra atualizar");

            Baixar(faltam, est);
            int apagados = LimparAntigos(m, est);
            // só marca a série depois que TUDO conferiu
            est.Serie = m.Serie;
            est.Gravar();
            Atual = m;
            Log.Info("pronto: " + faltam.Count + " baixado(s), " + apagados + " apagado(s)");
            Status(faltam.Count == 0 ? "Tudo em dia. Bom jogo!" : "Atualizado (" + faltam.Count + " arquivo(s)). Bom jogo!");
            Progresso(1, 1);
            return true;
        }

        public string ExeJogo(Manifesto m)
        {
            return Path.Combine(PastaJogo, m != null ? m.Jogo : "calralin-cliente.exe");
        }

        public static string MB(long b)
        {
            // Uses binary megabytes, so 1572864 bytes shows as "1.5 MB".
            return (b / 1048576.0).ToString("0.0") + " MB";
        }
    }
}
