/*
 * Choices for a button's style and for which window button: Minimizar or Fechar.
 */
namespace ValdaRo.Setup.UI.Componentes
{
    public enum EstiloBotao { Principal, Secundario }

    public enum TipoBotaoJanela { Minimizar, Fechar }
}
