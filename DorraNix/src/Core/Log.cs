/*
 * Appends timestamped lines to a fixed text file, but only after Ligar has run. Ligar first
 * rotates the previous run's file and writes a header with version, Windows, .NET and user. Every
 * entry goes through Escrever, which masks URLs and server host names and serializes writers with
 * a lock. It silently drops entries the disk refuses, so logging never throws into the update
 * flow.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;

namespace ValdaRo.Setup.Core
{
    // Diagnostico para o suporte tecnico ("anexe C:\ValdaRo\DorraNix_log.txt"):
    //   [PASSO]  o que o programa fez em cada etapa
    //   [ALERTA] situacao inesperada que nao e excecao
    //   [ERRO]   excecao com stack trace
    // O arquivo nasce zerado a cada execucao; o log do run anterior fica em _anterior.txt.
    internal static class Log
    {
        private const string Caminho = @"C:\ValdaRo\DorraNix_log.txt";

        public static bool Ligado { get { return _ligado; } }
        private static bool _ligado;

        // Enquanto nao for ligado, nada e gravado.
        public static void Ligar()
        {
            _ligado = true;
            try
            {
                if (File.Exists(Caminho))
                {
                    // Replacing the extension gives DorraNix_log_anterior.txt; the older backup is
                    // deleted first because File.Move does not overwrite.
                    string anterior = Caminho.Replace(".txt", "_anterior.txt");
                    if (File.Exists(anterior)) File.Delete(anterior);
                    File.Move(Caminho, anterior);
                }
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }

            Escrever(new string('=', 60));
            Escrever("DorraNix " +
                Assembly.GetExecutingAssembly().GetName().Version +
                " | Windows " + Environment.OSVersion.Version +
                " | .NET " + Environment.Version +
                " | usuario " + Environment.UserName);
            Escrever(new string('=', 60));
        }

        public static void Passo(string mensagem)
        {
            Escrever("[PASSO] " + mensagem);
        }

        public static void Alerta(string mensagem)
        {
            Escrever("[ALERTA] " + mensagem);
        }

        public static void Erro(string contexto, Exception ex)
        {
            Escrever("[ERRO] " + contexto);
            // ToString includes the type, message, inner exceptions and stack trace.
            if (ex != null) Escrever(ex.ToString());
            Escrever(new string('-', 60));
        }

        private static void Escrever(string mensagem)
        {
            if (!_ligado) return;
            // defesa em profundidade: URL ou endereco de servidor nunca sai no log
            mensagem = Servidor.Replace(Endereco.Replace(mensagem ?? "", "[endereco]"), "[endereco]");
            // Calls arrive from the UI thread and from pool threads alike; the lock keeps their
            // lines from interleaving.
            lock (Trava)
            {
                try
                {
                    string linha = "[" + DateTime.Now.ToString("HH:mm:ss") + "] " + mensagem + Environment.NewLine;
                    // A missing C:\ValdaRo folder throws DirectoryNotFoundException, which is an
                    // IOException, so in that case nothing is written.
                    File.AppendAllText(Caminho, linha, Encoding.UTF8);
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
        }

        private static readonly object Trava = new object();

        // Inclui query-string e fragmento para nada sobrar da URL.
        private static readonly Regex Endereco = new Regex(@"https?://[^\s'""<>]+", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex Servidor = new Regex(@"[\w.-]*(servidor-cfc\.example|portal-cfc\.example|googleapis\.com)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    }
}
