using System;
using System.IO;

namespace MireLia
{
    /// <summary>Valores fixos do projeto. Tudo que depende do ambiente fica no registro.</summary>
    internal static class Cfg
    {
        public const string VERSAO = "1.0.0";

        /// <summary>Endereço padrão da atualização. Editável no atalho com "--servidor URL".</summary>
        public const string URL_PADRAO = "https://jogo-servidor.example/updater/v2/";

        /// <summary>
        /// Chave pública do assinador. Quem tem a privada é quem publica atualizações; o jogador só
        /// confia nesta. A privada NUNCA entra no launcher — fica no script que assina.
        /// </summary>
        public const string CHAVE_PUBLICA = "<RSAKeyValue><Modulus>tYMmz9z9n+V7N3++aInNTZdxuWcomGBeh82DuuN5uuVbSEnwftJwGIFsDBuj+jbeeGHJuM9wS/LOW7m4kIgyPw2k0iD1a5zhHlvl1uFQGR+SacdhJlAlCGGw+sfSoQOkbryMHuSugzOzIiySKJ2fb1zKJGaOx0tcQ2WNDjpf2SV3i7HCKuTJQHfOw87YFISRZG6v/0DZsplm2PIO9b7+jn3t7UtHj4M5BZdvWtaxyGyiVa/yPHRDYKIG8Z8d1av/PC9y5mn7lVeqQ3yPhq9nqs0w+acTTB2Kzv0F/rqEW2DwfVKtiGPyzWtn3jqq1RNoYVvyuQdmgwYOE7T3rnOd/dZ3Cm7maWPU7IntukAhwonZM4HT3mhlhnB3WEXRBjs+E8oVZqBxJIbsPp9i27xMkx96winNk1MoDGkHHyBdb678Fcnmin7jrDQQ0L3mw5xrGU/nFtB2K0Utn/R3sbxVX4lTRmc2hNmkf/OW8fim9yRKgU/OOdNLyTAgnxr7gygV</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

        public const string NOME_EXE = "MireLia.exe";
        public const string PASTA_JOGO = "jogo";
        public const string PASTA_DADOS = "launcher";

        /// <summary>Marcador que diz que a pasta foi instalada pelo instalador (não é o jogo antigo).</summary>
        public const string MARCA = "instalacao.txt";
        public const string CHAVE_REG = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\MireLia";
        public const string SITE = "https://jogo-servidor.example";

        /// <summary>
        /// Upper bound on worker threads in Baixar. Fewer threads are started when the queue is
        /// shorter.
        /// </summary>
        public const int DOWNLOADS_JUNTOS = 6;

        /// <summary>Onde instalar por padrão (mesmo valor do instalador e da registry).</summary>
        public static string PastaPadrao()
        {
            // Per-user folder, so the default install path needs no elevation.
            string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            return Path.Combine(Path.Combine(local, "Programs"), "MireLia");
        }
    }

    /// <summary>Parâmetros de linha de comando do launcher.</summary>
    internal class Opcoes
    {
        public string Servidor = Cfg.URL_PADRAO;
        public bool Silencioso;
        public bool Jogar;
        public bool SemAtalhos;
        public bool Desinstalar;
        public string InstalarEm;   // onde instalar quando não existe nada (vem do atalho)
        public System.Collections.Generic.List<string> Repassar = new System.Collections.Generic.List<string>();

        public static Opcoes Ler(string[] args)
        {
            Opcoes o = new Opcoes();
            for (int i = 0; i < args.Length; i++)
            {
                // Flags are compared case-insensitively, but the original spelling is what gets
                // forwarded in Repassar.
                string a = args[i].ToLowerInvariant();
                // Only --silencioso, --jogar and --servidor are collected in Repassar, in the
                // order they were read. The install and uninstall flags are not forwarded.
                if (a == "--silencioso")    { o.Silencioso = true;  o.Repassar.Add(args[i]); }
                else if (a == "--jogar")    { o.Jogar = true;       o.Repassar.Add(args[i]); }
                else if (a == "--sem-atalhos") { o.SemAtalhos = true; }
                else if (a == "--desinstalar") { o.Desinstalar = true; }
                else if (a == "--servidor" && i + 1 < args.Length) { o.Servidor = args[++i]; o.Repassar.Add("--servidor"); o.Repassar.Add(args[i]); }
                else if (a == "--instalar-em" && i + 1 < args.Length) { o.InstalarEm = args[++i]; }
            }
            // Base URLs are built by string concatenation ("manifesto.txt", "arquivos/..."), so
            // the trailing slash is added here once instead of at every join.
            if (!o.Servidor.EndsWith("/")) o.Servidor += "/";
            return o;
        }

        /// <summary>URL tem que ser https (http só vale no localhost, pra teste de desenvolvimento).</summary>
        public bool ServidorValido()
        {
            Uri u;
            if (!Uri.TryCreate(Servidor, UriKind.Absolute, out u)) return false;
            return EnderecoSeguro(u);
        }

        public static bool EnderecoSeguro(Uri u)
        {
            if (u.Scheme == "https") return true;
            // Plain http is accepted only for a loopback host given by name or IPv4 literal. Other
            // loopback forms like "[::1]" are rejected.
            return u.Scheme == "http" && (u.Host == "127.0.0.1" || u.Host == "localhost");
        }
    }

    internal class FalhaAtualizacao : Exception
    {
        public FalhaAtualizacao(string msg) : base(msg) { }
    }
}
