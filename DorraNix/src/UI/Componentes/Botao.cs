/*
 * Choices for a button's style and for which window button: Minimizar or Fechar.
 * Botao is the flat button drawn in one of those styles.
 */
using System.Drawing;
using System.Windows.Forms;

namespace ValdaRo.Setup.UI.Componentes
{
    public enum EstiloBotao { Principal, Secundario }

    public enum TipoBotaoJanela { Minimizar, Fechar }

    // Botão plano: Principal em azul com texto branco, Secundario em branco com borda
    internal sealed class Botao : Button
    {
        // Azul da ValdaRo, também no topo da janela
        public static readonly Color CorPrincipal = Color.FromArgb(0, 94, 184);

        public Botao(EstiloBotao estilo)
        {
            var principal = estilo == EstiloBotao.Principal;
            FlatStyle = FlatStyle.Flat;
            BackColor = principal ? CorPrincipal : Color.White;
            ForeColor = principal ? Color.White : CorPrincipal;
            FlatAppearance.BorderColor = CorPrincipal;
            FlatAppearance.BorderSize = principal ? 0 : 1;
            Font = new Font(Font.FontFamily, 10f, FontStyle.Bold);
            Cursor = Cursors.Hand;
        }
    }
}
