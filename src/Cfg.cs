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
        public const string CHAVE_PUBLICA = "<RSAKeyValue><Modulus>tTIvyTsH9DjxSEr4mGo3Fhr4xzf6Y39CWe+esALFULnW0etmYLXceM5QvvW9e0zURtU3qF5jqoblfuKlvIQOSJgwzCXH8ZQ+hU1xLP1XKXRW7s/h3u0YCxIMzycpVvcXnrudlqYjhI8tT2Sb0Upc8o5n+gzo3jsH25lQpPuw63jmgRWUc2TNPeFN6wi18ytxVQUZn0gcjl9HwcWMTM9VF38bu8jWCl0r3+B8kahLLoG7eTFlJbmd3WYmSZYYp2LVud90pOvraPJxBkS665FbRoskfpBAHsbWlyU6mO1Iks04dQBkTlvhH4eud6/ONIxVJNfcYrwguKPAjIN9RfQ97lVJR2ZBW58cBQ1JN9n6j9ggOUHxW5/Vgy9N2iQaaCyrou58iS6GG7hU7i6LNi5HZtsJ3VsER++/I9kwOuqTNh2Oi7J5Ck4dTR2fv9MpT2ldcL44Em2DsnSB5C/iC83rRPm6kq9iIn9so8fcuE5HzS1dU0wmOhMS5OQY62vdaOTz</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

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
