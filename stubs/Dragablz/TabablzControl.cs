// Stand-in for Dragablz (tearable tab controls), written for CalvaRex: a plain TabControl under the library's names.
using System.Windows.Controls;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://dragablz.net/winfx/xaml/dragablz", "Dragablz")]

namespace Dragablz
{
    /// <summary>The library's tab control; here a TabControl without tearing or docking.</summary>
    public class TabablzControl : TabControl { }
}

namespace Dragablz.Dockablz
{
    /// <summary>The docking namespace, which CalvaRex names but does not call.</summary>
    internal static class Layout { }
}
