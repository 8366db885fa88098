/*
 * Stand-in for UI Automation's TreeScope: how far below an element a search looks.
 */
namespace System.Windows.Automation
{
    [Flags]
    public enum TreeScope
    {
        Element = 1,
        Children = 2,
        Descendants = 4
    }
}
