/*
 * Stand-in for the remote-access program that the installer prepares (C:\Acesso\Acesso.exe).
 * It draws a nine-digit ID for this session, writes it to its log as "id_host NNNNNNNNN" in
 * <common application data>\IperiusRemote\Logs\Iperius_remote_<date>.log, and shows it in a
 * window titled "Acesso ValdaRo" as "NNN NNN NNN" until the window is closed.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace Acesso
{
    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            var id = new Random().Next(100000000, 1000000000).ToString();

            var pasta = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "IperiusRemote",
                "Logs");
            Directory.CreateDirectory(pasta);
            File.AppendAllText(
                Path.Combine(pasta, "Iperius_remote_" + DateTime.Now.ToString("yyyyMMdd") + ".log"),
                DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " id_host " + id + Environment.NewLine);

            var janela = new Form { Text = "Acesso ValdaRo", ClientSize = new Size(320, 120) };
            janela.Controls.Add(new Label
            {
                Text = id.Substring(0, 3) + " " + id.Substring(3, 3) + " " + id.Substring(6),
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleCenter,
                Font = new Font(FontFamily.GenericSansSerif, 20f)
            });
            Application.Run(janela);
        }
    }
}
