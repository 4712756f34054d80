// Part of the XAML stand-in (stubs/XamlStandIn), used only off Windows in place of the WinUI XAML compiler:
// the generated InitializeComponent reaches elements without x:Name through their XAML content properties.
namespace XamlStandIn;

internal static class Tree
{
    /// <summary>The index-th object in parent's XAML content (its only one for single-content elements).</summary>
    public static object? Child(object parent, int index) => parent switch
    {
        global::Microsoft.UI.Xaml.Controls.Panel panel => panel.Children[index],
        global::Microsoft.UI.Xaml.Controls.ItemsControl items => items.Items[index],
        global::Microsoft.UI.Xaml.Controls.Border border => border.Child,
        global::Microsoft.UI.Xaml.Controls.ContentControl content => content.Content,
        global::Microsoft.UI.Xaml.Controls.UserControl control => control.Content,
        global::Microsoft.UI.Xaml.Controls.Viewbox box => box.Child,
        global::Microsoft.UI.Xaml.Controls.MenuFlyout menu => menu.Items[index],
        global::Microsoft.UI.Xaml.Controls.MenuFlyoutSubItem subMenu => subMenu.Items[index],
        global::Microsoft.UI.Xaml.Controls.Flyout flyout => flyout.Content,
        global::Microsoft.UI.Xaml.Controls.TextBlock text => text.Inlines[index],
        global::Microsoft.UI.Xaml.Documents.Span span => span.Inlines[index],
        global::Microsoft.UI.Xaml.Window window => window.Content,
        _ => throw new NotSupportedException($"The XAML stand-in cannot walk into {parent.GetType()}."),
    };

    /// <summary>The index-th object of a property element: an item of a collection, else the value itself.</summary>
    public static object? Item(object value, int index) =>
        value is System.Collections.IEnumerable items && value is not string ? items.Cast<object>().ElementAt(index) : value;
}
