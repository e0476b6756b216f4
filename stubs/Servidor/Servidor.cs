// Stand-in (stubs/) do servidor de atualização e do script do publicador que assina o manifesto.
// Publica uma pasta de arquivos do jogo como manifesto assinado (chave-privada.xml, o par da
// Cfg.CHAVE_PUBLICA) e serve o manifesto e os arquivos em http://127.0.0.1:PORTA/.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace Servidor
{
    public class Servidor
    {
        /// <summary>O que é servido como manifesto.txt: assinatura em base64, '\n' e o JSON.</summary>
        public byte[] Manifesto;
        public string Endereco;
        private readonly Dictionary<string, string> blobs = new Dictionary<string, string>();
        private HttpListener ouvinte;

        public Servidor(string pasta, string jogo, string launcher, long serie)
        {
            pasta = Path.GetFullPath(pasta);
            List<string> arquivos = new List<string>(Directory.GetFiles(pasta, "*", SearchOption.AllDirectories));
            arquivos.Sort(StringComparer.Ordinal);
            List<object> lista = new List<object>();
            foreach (string arq in arquivos)
            {
                string h = Sha256(arq);
                blobs[h] = arq;
                lista.Add(new object[] { arq.Substring(pasta.Length + 1).Replace(Path.DirectorySeparatorChar, '/'), new FileInfo(arq).Length, h });
            }
            string hl = Sha256(launcher);
            blobs[hl] = launcher;

            Dictionary<string, object> raiz = new Dictionary<string, object>();
            raiz["formato"] = 1;
            raiz["serie"] = serie;
            raiz["jogo"] = jogo;
            raiz["launcher"] = new Dictionary<string, object> { { "t", new FileInfo(launcher).Length }, { "h", hl } };
            raiz["arquivos"] = lista;
            byte[] json = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(raiz));

            byte[] assinatura;
            using (RSACryptoServiceProvider chave = new RSACryptoServiceProvider())
            using (StreamReader r = new StreamReader(typeof(Servidor).Assembly.GetManifestResourceStream("chave-privada.xml")))
            {
                chave.PersistKeyInCsp = false;
                chave.FromXmlString(r.ReadToEnd());
                using (SHA256 sha = new SHA256CryptoServiceProvider())
                    assinatura = chave.SignData(json, sha);
            }
            byte[] linha = Encoding.ASCII.GetBytes(Convert.ToBase64String(assinatura) + "\n");
            Manifesto = new byte[linha.Length + json.Length];
            Buffer.BlockCopy(linha, 0, Manifesto, 0, linha.Length);
            Buffer.BlockCopy(json, 0, Manifesto, linha.Length, json.Length);
        }

        public static string Sha256(string arquivo)
        {
            using (SHA256 sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(arquivo))).Replace("-", "").ToLowerInvariant();
        }

        public void Iniciar(int porta)
        {
            Endereco = "http://127.0.0.1:" + porta + "/";
            ouvinte = new HttpListener();
            ouvinte.Prefixes.Add(Endereco);
            ouvinte.Start();
            new Thread(delegate()
            {
                try
                {
                    while (true)
                    {
                        HttpListenerContext c = ouvinte.GetContext();
                        ThreadPool.QueueUserWorkItem(delegate { Responder(c); });
                    }
                }
                catch (Exception) { }   // Parar fecha o ouvinte
            }) { IsBackground = true }.Start();
        }

        public void Parar() { ouvinte.Close(); }

        private void Responder(HttpListenerContext c)
        {
            try
            {
                // "arquivos/ab/ab12...": o mesmo endereço que Atualizador.Blob monta
                string[] partes = c.Request.Url.AbsolutePath.TrimStart('/').Split('/');
                string arq;
                byte[] corpo = null;
                if (partes.Length == 1 && partes[0] == "manifesto.txt") corpo = Manifesto;
                else if (partes.Length == 3 && partes[0] == "arquivos" && partes[2].Length == 64 && partes[2].Substring(0, 2) == partes[1]
                         && blobs.TryGetValue(partes[2], out arq)) corpo = File.ReadAllBytes(arq);

                if (corpo == null) c.Response.StatusCode = 404;
                else
                {
                    c.Response.ContentLength64 = corpo.Length;
                    c.Response.OutputStream.Write(corpo, 0, corpo.Length);
                }
                c.Response.Close();
            }
            catch (Exception e) { Console.Error.WriteLine(e.Message); }
        }

        // Servidor.exe PASTA JOGO LAUNCHER PORTA SERIE
        private static int Main(string[] args)
        {
            if (args.Length != 5)
            {
                Console.Error.WriteLine("uso: Servidor.exe PASTA JOGO LAUNCHER PORTA SERIE");
                return 1;
            }
            Servidor s = new Servidor(args[0], args[1], args[2], long.Parse(args[4]));
            s.Iniciar(int.Parse(args[3]));
            Console.WriteLine("servindo em " + s.Endereco);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
