/*
 * The updater's start: turns the log on, reads --instalar (as the installer passes it), joins the
 * window to the update and ends the process with the update's exit code.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using ValdaRo.Setup.Core;
using ValdaRo.Setup.UI;

namespace ValdaRo.Setup
{
    // DorraNix.exe: sem argumento atualiza; com --instalar instala (chamado pelo Setup).
    internal static class Program
    {
        [STAThread]
        internal static int Main(string[] args)
        {
            Log.Ligar();
            Application.EnableVisualStyles();

            var tela = new frmPrincipal();
            var atualizacao = new Atualizacao(tela, args.Contains("--instalar"));
            Application.Run(tela);
            return atualizacao.CodigoSaida;
        }
    }
}
