/*
 * Test helper: starts the update servers' stand-in (stubs/servidor.py) on a folder and points the
 * process's proxy at it, as http_proxy does for the updater.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;

namespace ValdaRo.Setup.Testes
{
    internal sealed class Servidor : IDisposable
    {
        private readonly Process _processo;

        public Servidor(string pasta, params string[] opcoes)
        {
            var raiz = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(raiz, "stubs", "servidor.py")))
            {
                raiz = Path.GetDirectoryName(raiz.TrimEnd(Path.DirectorySeparatorChar));
            }

            _processo = Process.Start(new ProcessStartInfo("python3",
                $"\"{Path.Combine(raiz, "stubs", "servidor.py")}\" \"{pasta}\" {string.Join(" ", opcoes)}")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            var proxy = _processo.StandardOutput.ReadLine();
            WebRequest.DefaultWebProxy = new WebProxy(proxy.Substring("http_proxy=".Length));
        }

        public void Dispose()
        {
            _processo.Kill();
            _processo.Dispose();
        }
    }
}
