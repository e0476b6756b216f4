/*
 * Unit tests that call the launcher's rule classes directly in the test process. They cover option
 * parsing, the server-address check, the manifest path check, the state file round trip and
 * joining relative paths into the game folder. The constructor creates a uniquely named temp
 * folder and Dispose deletes it recursively. xUnit builds a new instance for each fact, so every
 * test gets its own empty directory.
 */
using System;
using System.IO;
using Xunit;

namespace MireLia.Testes
{
    // As regras em que os trabalhos se apoiam, chamadas direto no processo do teste.
    public class RegrasTestes : IDisposable
    {
        private readonly string tmp = Path.Combine(Path.GetTempPath(), "mirelia-regras-" + Guid.NewGuid().ToString("N"));

        public RegrasTestes() { Directory.CreateDirectory(tmp); }
        public void Dispose() { Directory.Delete(tmp, true); }

        [Fact]
        public void Opcoes_le_flags_em_qualquer_caixa_e_repassa_so_as_do_launcher()
        {
            // The mixed-case spellings show that flags match regardless of case. The expected
            // Repassar list keeps --SILENCIOSO and --Jogar as typed and forwards the server as a
            // lowercase --servidor with its value. It drops --sem-atalhos, --instalar-em with its
            // value, and --desinstalar.
            Opcoes o = Opcoes.Ler(new[] { "--SILENCIOSO", "--sem-atalhos", "--Instalar-Em", "/x/y", "--Jogar", "--desinstalar", "--SERVIDOR", "https://a.example/b" });
            Assert.True(o.Silencioso && o.Jogar && o.SemAtalhos && o.Desinstalar);
            Assert.Equal("/x/y", o.InstalarEm);
            // The given address has no trailing slash, so the parser is expected to add one.
            Assert.Equal("https://a.example/b/", o.Servidor);
            Assert.Equal(new[] { "--SILENCIOSO", "--Jogar", "--servidor", "https://a.example/b" }, o.Repassar);

            // "--servidor" sem valor não conta: fica o endereço padrão
            Opcoes sem = Opcoes.Ler(new[] { "--servidor" });
            Assert.Equal(Cfg.URL_PADRAO, sem.Servidor);
            Assert.Empty(sem.Repassar);
        }

        [Fact]
        public void ServidorValido_so_aceita_https_ou_http_no_proprio_pc()
        {
            foreach (string bom in new[] { "https://jogo.example/x", "http://127.0.0.1:8080/", "http://localhost/" })
                Assert.True(Opcoes.Ler(new[] { "--servidor", bom }).ServidorValido(), bom);
            foreach (string ruim in new[] { "http://example.com/", "http://[::1]/", "ftp://127.0.0.1/", "sem-esquema" })
                Assert.False(Opcoes.Ler(new[] { "--servidor", ruim }).ServidorValido(), ruim);
        }

        [Fact]
        public void CaminhoSeguro_recusa_o_que_sai_da_pasta_ou_o_Windows_nao_aceita()
        {
            Assert.True(Manifesto.CaminhoSeguro("dados/mapa (1).txt"));
            // Each rejected case probes one rule: dot segments, an absolute path, an empty
            // segment, a trailing slash, a backslash, a drive letter, a leading dot, a trailing
            // dot or space, and a character Windows forbids.
            foreach (string ruim in new[] { null, "", "../x", "a/../b", "./a", "a/.", "/a", "a//b", "a/", "a\\b", "c:/x", ".oculto", "nome.", "nome ", "a/b?.txt" })
                Assert.False(Manifesto.CaminhoSeguro(ruim), ruim ?? "null");
        }

        [Fact]
        public void Estado_le_o_que_Gravar_escreveu_e_pula_linha_estragada()
        {
            Estado e = new Estado(tmp);
            e.Serie = 6;
            e.Gravar();
            e.Serie = 7;
            e.Itens["dados/mapa.txt"] = new Estado.Item { Tamanho = 12, Data = 638000000000000000, Hash = "ab" };
            e.Gravar();   // a segunda vez troca o arquivo que já existe
            // Two malformed lines are appended: one whose size field "doze" is not a number, and
            // one with no tab at all. Reading must skip both.
            File.AppendAllText(Path.Combine(tmp, "estado.txt"), "quebrado.txt\tdoze\t1\tcd\nlinha sem tab\n");

            Estado lido = new Estado(tmp);
            // Serie 7 proves the second Gravar replaced the first file instead of leaving the
            // older one.
            Assert.Equal(7, lido.Serie);
            Estado.Item it = Assert.Single(lido.Itens).Value;
            Assert.Equal(12, it.Tamanho);
            Assert.Equal(638000000000000000, it.Data);
            Assert.Equal("ab", it.Hash);
            // Looking the item up with an upper-case key expects the dictionary to compare keys
            // without regard to case.
            Assert.True(lido.Itens.ContainsKey("DADOS/MAPA.TXT"));
        }

        [Fact]
        public void Dentro_junta_o_caminho_na_pasta_do_jogo_e_recusa_o_que_sai_dela()
        {
            // Built with empty options, the updater places game files under tmp/jogo.
            Atualizador at = new Atualizador(tmp, Opcoes.Ler(new string[0]));
            Assert.Equal(Path.Combine(Path.Combine(Path.Combine(tmp, "jogo"), "dados"), "mapa.txt"), at.Dentro("dados/mapa.txt"));
            Assert.Throws<FalhaAtualizacao>(() => at.Dentro("../x"));
            // A sibling folder whose name starts with "jogo" must be refused too, which a bare
            // string-prefix test on the folder path would let through.
            Assert.Throws<FalhaAtualizacao>(() => at.Dentro("../jogo2/x"));
        }
    }
}
