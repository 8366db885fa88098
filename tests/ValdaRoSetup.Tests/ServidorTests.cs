/*
 * Both updater modes against the update servers' stand-in: nothing newer, a reply that is not the
 * list, and the install's support ID read from the remote-access stand-in.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using ValdaRo.Setup.Core;
using Xunit;

namespace ValdaRo.Setup.Testes
{
    public class ServidorTests
    {
        private readonly string _pastaServidor;

        public ServidorTests()
        {
            Execucao.PastaNova();
            // No servidor, um arquivo de 2020; na máquina, o aavaldaro.dll de agora
            _pastaServidor = Directory.CreateDirectory("servidor").FullName;
            File.WriteAllText(Path.Combine(_pastaServidor, "aavaldaro.dll"), "versao antiga");
            File.SetLastWriteTime(Path.Combine(_pastaServidor, "aavaldaro.dll"), new System.DateTime(2020, 1, 1));
            Directory.CreateDirectory(SetupApi.PastaSistema);
            File.WriteAllText(Path.Combine(SetupApi.PastaSistema, "aavaldaro.dll"), "versao atual");
        }

        [Fact]
        public void SemNadaNovoTerminaAtualizado()
        {
            using (new Servidor(_pastaServidor))
            {
                var execucao = new Execucao();
                var texto = execucao.EsperarTexto("Atualização concluída.", 60);
                Assert.Contains("Abra o ValdaRo pelo ícone da área de trabalho.", texto);
                Assert.Contains("0 arquivo(s) para atualizar", File.ReadAllText(@"C:\ValdaRo\DorraNix_log.txt"));
                Assert.Equal(0, execucao.Fechar());
            }
        }

        [Fact]
        public void RespostaQueNaoEAListaTerminaEmIA1104()
        {
            using (new Servidor(_pastaServidor, "--manutencao"))
            {
                var execucao = new Execucao();
                Assert.Contains("Código para o suporte: IA-1104", execucao.EsperarTexto("IA-1104", 60));
                Assert.Equal(3, execucao.Fechar());
            }
        }

        [Fact]
        public void InstalarMostraOIdDoAcesso()
        {
            var logs = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData), "IperiusRemote", "Logs");
            if (Directory.Exists(logs))
            {
                Directory.Delete(logs, true);
            }

            var acessoExe = Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "Acesso.exe");
            File.Copy(acessoExe, @"C:\Acesso\Acesso.exe");
            using (var acesso = Process.Start(new ProcessStartInfo("mono", $"\"{acessoExe}\"") { UseShellExecute = false }))
            using (new Servidor(_pastaServidor))
            {
                var id = Execucao.Esperar(() => Directory.Exists(logs)
                    ? Directory.GetFiles(logs).Select(f => Regex.Match(File.ReadAllText(f), @"id_host (\d{9})")).FirstOrDefault(m => m.Success)
                    : null, 30).Groups[1].Value;

                var execucao = new Execucao("--instalar");
                Assert.Contains("Instalando o ValdaRo", execucao.Texto());
                var formatado = id.Substring(0, 3) + " " + id.Substring(3, 3) + " " + id.Substring(6);
                execucao.EsperarTexto(formatado, 120);
                execucao.EsperarTexto("Atualização concluída.", 60);
                Assert.True(File.Exists(@"C:\ValdaRo\CFCB\logo.ico"));

                Assert.Equal(0, execucao.Fechar());
                acesso.Kill();
            }
        }
    }
}
