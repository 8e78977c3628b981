// Stand-in for the Xceed.Wpf.Toolkit library (see README): own code written from the program's calls.
namespace Xceed.Wpf.Toolkit
{
    /// <summary>
    /// Helper.cs and Dashboard.SaveOptionsMenus.xaml.cs import this namespace and use nothing from it; a
    /// namespace exists only through a type.
    /// </summary>
    internal static class NamespaceHolder
    {
    }
}
