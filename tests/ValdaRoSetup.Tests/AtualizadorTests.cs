/*
 * The updater as Program starts it: a failure on the window with its code, the retry, the exit
 * code, and the refused close while files are copied.
 */
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using Xunit;

namespace ValdaRo.Setup.Testes
{
    public class AtualizadorTests
    {
        public AtualizadorTests()
        {
            Execucao.PastaNova();
            // Nenhum servidor ao alcance: o endereço da API não resolve
            WebRequest.DefaultWebProxy = null;
        }

        [Fact]
        public void FalhaMostraCodigoTentaDeNovoESaiComOCodigoDela()
        {
            var execucao = new Execucao();
            var texto = execucao.EsperarTexto("IA-1103", 60);
            Assert.Contains("O servidor de atualização não respondeu.", texto);
            Assert.Contains("Código para o suporte: IA-1103", texto);

            execucao.Clicar("Tentar novamente");
            Execucao.Esperar(() => Regex.Matches(Log(), "IA-1103 O servidor").Count == 2 ? "ok" : null, 60);
            execucao.EsperarTexto("IA-1103", 10);
            Assert.Equal(2, Regex.Matches(Log(), "Modo: atualizacao").Count);

            Assert.Equal(3, execucao.Fechar());
        }

        [Fact]
        public void NaoFechaEnquantoPodeFecharEFalso()
        {
            var execucao = new Execucao();
            execucao.Tela.Invoke(new System.Action(() => execucao.Tela.PodeFechar = false));

            execucao.Clicar("✕");
            Assert.True(execucao.Aberta);

            execucao.Tela.Invoke(new System.Action(() => execucao.Tela.PodeFechar = true));
            execucao.Clicar("✕");
            Assert.False(execucao.Aberta);
        }

        private static string Log()
        {
            using (var leitor = new StreamReader(new FileStream(@"C:\ValdaRo\DorraNix_log.txt", FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                return leitor.ReadToEnd();
            }
        }
    }
}
