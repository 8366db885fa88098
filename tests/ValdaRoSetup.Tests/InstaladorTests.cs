/*
 * The installer: the updater it writes is the very DorraNix.exe its build embedded.
 */
using System.IO;
using System.Reflection;
using Xunit;

namespace ValdaRo.Setup.Testes
{
    public class InstaladorTests
    {
        [Fact]
        public void GravaOAtualizadorQueOBuildEmbutiu()
        {
            Execucao.PastaNova();
            var instalador = Assembly.Load("BribeZa").GetType("ValdaRo.Setup.Program");
            instalador.GetMethod("GravarAtualizador", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);

            Assert.Equal(
                File.ReadAllBytes(typeof(Program).Assembly.Location),
                File.ReadAllBytes(@"C:\ValdaRo\CFCB\DorverenAtualiza.exe"));
        }
    }
}
