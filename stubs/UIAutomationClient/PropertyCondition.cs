/*
 * Stand-in for UI Automation's PropertyCondition: an element whose property equals a value.
 */
namespace System.Windows.Automation
{
    public sealed class PropertyCondition : Condition
    {
        private readonly AutomationProperty _propriedade;
        private readonly object _valor;

        public PropertyCondition(AutomationProperty property, object value)
        {
            _propriedade = property;
            _valor = value;
        }

        internal override bool Atende(AutomationElement elemento)
        {
            return Equals(elemento.Valor(_propriedade), _valor);
        }
    }
}
