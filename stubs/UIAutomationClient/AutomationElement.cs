/*
 * Stand-in for UI Automation's AutomationElement. This host shows no windows to automation, so
 * the desktop's root element has no children and every search below it finds nothing.
 */
using System.Collections.Generic;
using System.Linq;

namespace System.Windows.Automation
{
    public sealed class AutomationElement
    {
        public static readonly AutomationProperty NameProperty = new AutomationProperty("AutomationElementIdentifiers.NameProperty");

        private readonly string _nome;

        private AutomationElement(string nome)
        {
            _nome = nome;
        }

        // A área de trabalho: aqui nenhuma janela aparece para a automação
        public static AutomationElement RootElement => new AutomationElement("Desktop");

        public AutomationElementInformation Current => new AutomationElementInformation(_nome);

        public AutomationElement FindFirst(TreeScope escopo, Condition condicao)
        {
            return Procurar(escopo, condicao).FirstOrDefault();
        }

        public AutomationElementCollection FindAll(TreeScope escopo, Condition condicao)
        {
            return new AutomationElementCollection(Procurar(escopo, condicao).ToList());
        }

        // The framework's type declares these, so DorraNix.exe calls them by name (janela == null)
        public static bool operator ==(AutomationElement a, AutomationElement b)
        {
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(AutomationElement a, AutomationElement b)
        {
            return !ReferenceEquals(a, b);
        }

        public override bool Equals(object obj)
        {
            return ReferenceEquals(this, obj);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        internal object Valor(AutomationProperty propriedade)
        {
            return propriedade == NameProperty ? _nome : null;
        }

        // Sem janelas à vista, não há filhos: a busca só pode achar o próprio elemento
        private IEnumerable<AutomationElement> Procurar(TreeScope escopo, Condition condicao)
        {
            if ((escopo & TreeScope.Element) != 0 && condicao.Atende(this))
            {
                yield return this;
            }
        }

        public struct AutomationElementInformation
        {
            internal AutomationElementInformation(string nome)
            {
                Name = nome;
            }

            public string Name { get; }
        }
    }
}
