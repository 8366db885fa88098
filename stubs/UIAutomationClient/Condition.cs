/*
 * Stand-in for UI Automation's Condition: what an element must satisfy to be found.
 */
namespace System.Windows.Automation
{
    public abstract class Condition
    {
        public static readonly Condition TrueCondition = new CondicaoSempre();

        internal abstract bool Atende(AutomationElement elemento);

        private sealed class CondicaoSempre : Condition
        {
            internal override bool Atende(AutomationElement elemento)
            {
                return true;
            }
        }
    }
}
