using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace MireLia
{
    /// <summary>
    /// Manifesto assinado: diz TODOS os arquivos do jogo (caminho, tamanho e SHA-256).
    /// O launcher confere cada arquivo local contra ele e baixa o que falta.
    /// A assinatura (RSA) prova que foi o Calralin quem publicou — ninguém troca o cliente no meio do caminho.
    /// </summary>
    internal class Entrada
    {
        public string Caminho;
        public long Tamanho;
        public string Hash;
    }

    internal class Manifesto
    {
        public long Serie;
        public string Jogo;                 // caminho do cliente: roda depois de atualizar
        public long LauncherTamanho;        // o launcher se atualiza reabrindo o instalador
        public string LauncherHash;
        public List<Entrada> Arquivos = new List<Entrada>();

        // Caminhos que o manifesto aceita.
        private static readonly Regex CAMINHO = new Regex(@"^[A-Za-z0-9 _.()\-+#&'\[\]]+(/[A-Za-z0-9 _.()\-+#&'\[\]]+)*$");
        private static readonly Regex HASH = new Regex(@"^[0-9a-f]{64}$");

        /// <summary>Rejeita qualquer caminho que escape da pasta do jogo ou que o Windows não aceite como nome.</summary>
        public static bool CaminhoSeguro(string rel)
        {
            // The regex already forbids backslashes, colons, a leading slash and empty segments
            // ("a//b"). The loop below catches dot and trailing-space segments that the regex
            // allows.
            if (rel == null || !CAMINHO.IsMatch(rel)) return false;
            foreach (string parte in rel.Split('/'))
            {
                // "." e ".." segurados pelos dois lados: Path.Combine aceita ".." no meio e subiria de pasta.
                if (parte == "." || parte == ".." || parte.StartsWith(".") || parte.EndsWith(".") || parte.EndsWith(" "))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Le "assinatura_base64 \n JSON". Confere assinatura ANTES de interpretar o JSON.
        /// Qualquer byte trocado no caminho derruba a conferencia.
        /// </summary>
        public static Manifesto Ler(byte[] bruto)
        {
            // The signature line must be non-empty. A '\n' at index 0 is treated the same as no
            // separator.
            int quebra = Array.IndexOf(bruto, (byte)'\n');
            if (quebra <= 0) throw new FalhaAtualizacao("manifesto sem assinatura");

            byte[] assinatura;
            // Trim removes a trailing '\r' when the manifest was saved with CRLF line endings.
            try { assinatura = Convert.FromBase64String(Encoding.ASCII.GetString(bruto, 0, quebra).Trim()); }
            catch { throw new FalhaAtualizacao("assinatura ilegivel"); }

            // The signature covers exactly the bytes after the first '\n', including any trailing
            // newline in the JSON.
            byte[] json = new byte[bruto.Length - quebra - 1];
            Buffer.BlockCopy(bruto, quebra + 1, json, 0, json.Length);

            bool confere;
            using (RSACryptoServiceProvider chave = new RSACryptoServiceProvider())
            {
                // Keeps the imported public key out of the machine key container; it lives only
                // for this call.
                chave.PersistKeyInCsp = false;
                chave.FromXmlString(Cfg.CHAVE_PUBLICA);
                using (SHA256 sha = new SHA256CryptoServiceProvider())
                    confere = chave.VerifyData(json, sha, assinatura);
            }
            if (!confere) throw new FalhaAtualizacao("ASSINATURA INVÁLIDA: a atualização não veio do MireLia");

            JavaScriptSerializer ser = new JavaScriptSerializer();
            ser.MaxJsonLength = int.MaxValue;
            Dictionary<string, object> raiz = ser.DeserializeObject(Encoding.UTF8.GetString(json)) as Dictionary<string, object>;
            // Missing keys, wrong types or a bad "formato" throw before any field is read. Only
            // format 1 is accepted.
            if (raiz == null || Convert.ToInt32(raiz["formato"]) != 1)
                throw new FalhaAtualizacao("formato de manifesto desconhecido");

            Manifesto m = new Manifesto();
            m.Serie = Convert.ToInt64(raiz["serie"]);
            m.Jogo = (string)raiz["jogo"];
            if (!CaminhoSeguro(m.Jogo)) throw new FalhaAtualizacao("nome do jogo invalido");

            Dictionary<string, object> lanc = (Dictionary<string, object>)raiz["launcher"];
            m.LauncherTamanho = Convert.ToInt64(lanc["t"]);
            m.LauncherHash = (string)lanc["h"];
            if (!HASH.IsMatch(m.LauncherHash)) throw new FalhaAtualizacao("hash do launcher invalido");

            // Duplicate detection is case-insensitive because two paths differing only in case
            // would map to the same file on Windows.
            HashSet<string> vistos = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (object o in (object[])raiz["arquivos"])
            {
                object[] par = (object[])o;
                Entrada e = new Entrada { Caminho = (string)par[0], Tamanho = Convert.ToInt64(par[1]), Hash = (string)par[2] };
                if (!CaminhoSeguro(e.Caminho) || !HASH.IsMatch(e.Hash) || e.Tamanho < 0 || !vistos.Add(e.Caminho))
                    throw new FalhaAtualizacao("entrada invalida no manifesto: " + e.Caminho);
                m.Arquivos.Add(e);
            }
            // The game executable must also be listed as a regular entry, so it is downloaded and
            // hash-checked like every other file.
            if (!m.Jogo.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) || !vistos.Contains(m.Jogo))
                throw new FalhaAtualizacao("o jogo nao esta na lista do manifesto");
            return m;
        }
    }

    /// <summary>Lembrete do que já foi conferido (tamanho, data e hash) — ler o jogo inteiro toda vez seria lento demais.</summary>
    internal class Estado
    {
        public class Item { public long Tamanho; public long Data; public string Hash; }

        public long Serie;
        public Dictionary<string, Item> Itens = new Dictionary<string, Item>(StringComparer.OrdinalIgnoreCase);
        private readonly string arquivo;

        public Estado(string pastaDados)
        {
            arquivo = System.IO.Path.Combine(pastaDados, "estado.txt");
            // With no file present, Serie stays 0 and every file is hashed on the first check.
            if (!System.IO.File.Exists(arquivo)) return;
            foreach (string linha in System.IO.File.ReadAllLines(arquivo, Encoding.UTF8))
            {
                string[] c = linha.Split('\t');
                // Lines that don't parse are skipped, so a damaged state file only causes extra
                // hashing and never a failure.
                if (c.Length == 2 && c[0] == "serie") long.TryParse(c[1], out Serie);
                else if (c.Length == 4)
                {
                    Item it = new Item();
                    if (long.TryParse(c[1], out it.Tamanho) && long.TryParse(c[2], out it.Data))
                    { it.Hash = c[3]; Itens[c[0]] = it; }
                }
            }
        }

        public void Gravar()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("serie\t").Append(Serie).Append('\n');
            foreach (KeyValuePair<string, Item> it in Itens)
                sb.Append(it.Key).Append('\t').Append(it.Value.Tamanho).Append('\t').Append(it.Value.Data).Append('\t').Append(it.Value.Hash).Append('\n');
            // grava pro lado e troca de uma vez: se o launcher cair no meio, o estado antigo continua valendo
            string tmp = arquivo + ".tmp";
            System.IO.File.WriteAllText(tmp, sb.ToString(), new UTF8Encoding(false));
            // File.Replace needs the target to exist, so a first save falls back to Move.
            if (System.IO.File.Exists(arquivo))
                System.IO.File.Replace(tmp, arquivo, null);
            else
                System.IO.File.Move(tmp, arquivo);
        }
    }
}
