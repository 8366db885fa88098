using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

namespace ValdaRo.Setup
{
    // BribeZa.exe e o instalador. Grava o DorverenAtualiza.exe
    // (que esta dentro dele, como recurso) na pasta do ValdaRo e o executa
    // com --instalar.
    internal static class Program
    {
        private const string PastaSistema = @"C:\ValdaRo\CFCB\";
        private const string Atualizador  = @"C:\ValdaRo\CFCB\DorverenAtualiza.exe";

        [STAThread]
        private static void Main()
        {
            // This runs before any message box, so the warnings get visual styles.
            Application.EnableVisualStyles();

            try
            {
                // CreateDirectory does nothing if the folder already exists, so running the
                // installer again passes this step.
                Directory.CreateDirectory(PastaSistema);
            }
            catch (Exception ex) when (ex is IOException ||
                                       ex is UnauthorizedAccessException)
            {
                Avisar("Não foi possível criar a pasta do ValdaRo neste computador. Chame o suporte.", "IA-6101");
                // Each failure returns at once, so later steps never run without the folder or the
                // file.
                return;
            }

            try
            {
                GravarAtualizador();
            }
            catch (IOException)
            {
                // File.Create throws IOException when the existing DorverenAtualiza.exe is locked,
                // which is read here as the updater still running.
                Avisar("O atualizador do ValdaRo já está aberto. Espere ele terminar e abra o instalador de novo.", "IA-6401");
                return;
            }
            catch (UnauthorizedAccessException)
            {
                Avisar("Não foi possível gravar na pasta do ValdaRo. Chame o suporte.", "IA-6402");
                return;
            }
            catch (InvalidOperationException)
            {
                Avisar("Este instalador está com defeito. Baixe de novo pelo site da ValdaRo.", "IA-6404");
                return;
            }

            try
            {
                // Win32Exception here means the updater could not be started, for example if the
                // file is missing.
                Process.Start(new ProcessStartInfo(Atualizador, "--instalar")
                {
                    UseShellExecute  = true,
                    WorkingDirectory = PastaSistema
                });
            }
            catch (System.ComponentModel.Win32Exception)
            {
                Avisar("Não foi possível abrir o atualizador do ValdaRo. Chame o suporte.", "IA-6403");
            }
        }

        private static void GravarAtualizador()
        {
            using (Stream origem =
                   typeof(Program).Assembly.GetManifestResourceStream("DorverenAtualiza.exe"))
            {
                // GetManifestResourceStream returns null when no resource has this exact name;
                // this is turned into InvalidOperationException so Main shows IA-6404.
                if (origem == null)
                {
                    throw new InvalidOperationException(
                        "DorverenAtualiza.exe nao esta dentro do Setup");
                }
                // File.Create truncates an existing DorverenAtualiza.exe, so a reinstall replaces it
                // fully instead of leaving old bytes.
                using (FileStream destino = File.Create(Atualizador))
                {
                    origem.CopyTo(destino);
                }
            }
        }

        private static void Avisar(string mensagem, string codigo)
        {
            MessageBox.Show(
                mensagem + Environment.NewLine + Environment.NewLine +
                "Código para o suporte: " + codigo,
                "Instalador ValdaRo",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
        }
    }
}
