/*
 * Stand-in for UI Automation's AutomationElementCollection: the elements a FindAll found.
 */
using System.Collections;
using System.Collections.Generic;

namespace System.Windows.Automation
{
    public sealed class AutomationElementCollection : IEnumerable
    {
        private readonly List<AutomationElement> _elementos;

        internal AutomationElementCollection(List<AutomationElement> elementos)
        {
            _elementos = elementos;
        }

        public IEnumerator GetEnumerator()
        {
            return _elementos.GetEnumerator();
        }
    }
}
