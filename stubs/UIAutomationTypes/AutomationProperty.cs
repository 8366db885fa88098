/*
 * Stand-in for UI Automation's AutomationProperty: names a property of an element that a
 * condition can test.
 */
namespace System.Windows.Automation
{
    public class AutomationProperty
    {
        public AutomationProperty(string nome)
        {
            ProgrammaticName = nome;
        }

        public string ProgrammaticName { get; }
    }
}
