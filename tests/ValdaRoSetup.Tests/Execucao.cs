/*
 * Test helper: runs the updater's Program.Main on a window thread of its own, in a fresh working
 * folder (where the product's C:\ paths land under Mono), and reads the window as the user sees it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using ValdaRo.Setup.UI;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ValdaRo.Setup.Testes
{
    internal sealed class Execucao
    {
        // Uma thread de janela só para o processo todo: o Windows Forms do Mono
        // prende o seu contexto de sincronização à primeira thread que abriu janela
        private static readonly BlockingCollection<Action> Fila = new BlockingCollection<Action>();

        private readonly ManualResetEventSlim _fim = new ManualResetEventSlim();
        private int _codigoSaida = -1;

        static Execucao()
        {
            var thread = new Thread(() =>
            {
                foreach (var acao in Fila.GetConsumingEnumerable())
                {
                    acao();
                }
            }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
        }

        public Execucao(params string[] argumentos)
        {
            Fila.Add(() =>
            {
                _codigoSaida = Program.Main(argumentos);
                _fim.Set();
            });
            Tela = Esperar(() => Application.OpenForms.OfType<frmPrincipal>().FirstOrDefault(), 30);
        }

        public frmPrincipal Tela { get; }

        // Pasta de trabalho nova para cada teste: os caminhos C:\ do produto caem nela
        public static void PastaNova()
        {
            var pasta = Path.Combine(Path.GetTempPath(), "valdaro-teste-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(pasta);
            Directory.SetCurrentDirectory(pasta);
        }

        // Os textos visíveis da janela, de cima para baixo
        public string Texto()
        {
            return (string)Tela.Invoke(new Func<string>(() => string.Join("\n", Visiveis(Tela).Select(c => c.Text))));
        }

        public string EsperarTexto(string parte, int segundos)
        {
            Esperar(() => Texto().Contains(parte) ? "ok" : null, segundos);
            return Texto();
        }

        public void Clicar(string texto)
        {
            Tela.Invoke(new Action(() => Visiveis(Tela).OfType<Button>().First(b => b.Text == texto).PerformClick()));
        }

        public bool Aberta => !_fim.Wait(500);

        public int Fechar()
        {
            Tela.Invoke(new Action(() =>
            {
                Tela.PodeFechar = true;
                Tela.Close();
            }));
            Assert.True(_fim.Wait(30000), "a janela nao fechou");
            return _codigoSaida;
        }

        public static T Esperar<T>(Func<T> valor, int segundos) where T : class
        {
            var limite = DateTime.Now.AddSeconds(segundos);
            for (; ; Thread.Sleep(200))
            {
                var v = valor();
                if (v != null)
                {
                    return v;
                }
                Assert.True(DateTime.Now < limite, "esperou " + segundos + " s em vao");
            }
        }

        private static IEnumerable<Control> Visiveis(Control pai)
        {
            foreach (Control c in pai.Controls)
            {
                if (!c.Visible)
                {
                    continue;
                }
                yield return c;
                foreach (var filho in Visiveis(c))
                {
                    yield return filho;
                }
            }
        }
    }
}
