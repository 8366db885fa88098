/*
 * The rules the jobs rest on: the diagnostic log, SetupFile's paths and the zip check.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using ValdaRo.Setup.Core;
using Xunit;

namespace ValdaRo.Setup.Testes
{
    public class RegrasTests
    {
        private const string ArquivoLog = @"C:\ValdaRo\DorraNix_log.txt";

        public RegrasTests()
        {
            Execucao.PastaNova();
        }

        [Fact]
        public void LogSoGravaDepoisDeLigarGuardaOAnteriorEEscondeEnderecos()
        {
            typeof(Log).GetField("_ligado", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
            Log.Passo("antes de ligar");
            Assert.False(File.Exists(ArquivoLog));

            File.WriteAllText(ArquivoLog, "execucao anterior");
            Log.Ligar();
            Log.Passo("baixando https://downloads.example/setup/a.dll.zip?time=1 de api-legacy.servidor-cfc.example");

            Assert.Equal("execucao anterior", File.ReadAllText(@"C:\ValdaRo\DorraNix_log_anterior.txt"));
            var log = File.ReadAllText(ArquivoLog);
            Assert.Contains("[PASSO] baixando [endereco] de [endereco]", log);
            Assert.DoesNotContain("execucao anterior", log);
            Assert.DoesNotContain("example", log);
        }

        [Fact]
        public void SetupFileMontaOCaminhoNaWebENaPasta()
        {
            var arquivo = new SetupFile { Path = @"\arquivos/sub", Nome = "a.dll" };
            Assert.Equal("arquivos/sub/a.dll.zip", arquivo.GetPathWeb());
            Assert.Equal(@"arquivos\sub\a.dll", arquivo.GetPathLocal());

            var naRaiz = new SetupFile { Path = null, Nome = "aavaldaro.dll" };
            Assert.Equal("aavaldaro.dll.zip", naRaiz.GetPathWeb());
            Assert.Equal("aavaldaro.dll", naRaiz.GetPathLocal());
        }

        [Fact]
        public void ExtrairRecusaEntradaQueSaiDaPasta()
        {
            var pasta = Path.Combine(Directory.GetCurrentDirectory(), "tmp");
            Directory.CreateDirectory(pasta);
            var bom = Zip(Path.Combine(pasta, "bom.zip"), "sub/a.dll");
            var ruim = Zip(Path.Combine(pasta, "ruim.zip"), "../fora.dll");

            Extrair(bom);
            Assert.True(File.Exists(Path.Combine(pasta, "sub", "a.dll")));
            Assert.False(File.Exists(bom));

            var erro = Assert.Throws<TargetInvocationException>(() => Extrair(ruim));
            Assert.IsType<InvalidDataException>(erro.InnerException);
            Assert.False(File.Exists(Path.Combine(Directory.GetCurrentDirectory(), "fora.dll")));
        }

        private static void Extrair(string zip)
        {
            typeof(Atualizacao).GetMethod("Extrair", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { zip });
        }

        private static string Zip(string caminho, string entrada)
        {
            using (var zip = ZipFile.Open(caminho, ZipArchiveMode.Create))
            using (var escrita = new StreamWriter(zip.CreateEntry(entrada).Open()))
            {
                escrita.Write("conteudo");
            }
            return caminho;
        }
    }
}
