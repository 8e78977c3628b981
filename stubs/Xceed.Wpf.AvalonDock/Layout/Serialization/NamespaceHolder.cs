// Stand-in for the Xceed.Wpf.AvalonDock library (see README): own code written from the program's calls.
namespace Xceed.Wpf.AvalonDock.Layout.Serialization
{
    /// <summary>
    /// Helper.cs imports this namespace and uses nothing from it; a namespace exists only
    /// through a type.
    /// </summary>
    internal static class NamespaceHolder
    {
    }
}
