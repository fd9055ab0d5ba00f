/*
 * Builds two data templates in code with FrameworkElementFactory and exposes them as static
 * properties for item lists. Entry stacks a wrapped, semi-bold Title above a smaller, faded
 * Caption in a panel 216 units wide, and Outline is a single wrapped Title at width 178. Both use
 * the Text helper, which creates a wrapping TextBlock bound to one property of the item.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace LANTANIA.Reader.Desktop;

/// <summary>Shared data templates for entry lists and heading outlines.</summary>
internal static class Templates
{
    /// <summary>
    /// Both templates are created once, when the class is first used, and every list shares them.
    /// </summary>
    public static DataTemplate Entry { get; } = CreateEntry();

    public static DataTemplate Outline { get; } = CreateOutline();

    private static DataTemplate CreateEntry()
    {
        var stack = new FrameworkElementFactory(typeof(StackPanel));
        stack.SetValue(FrameworkElement.MarginProperty, new Thickness(5, 6, 9, 7));
        stack.SetValue(FrameworkElement.WidthProperty, 216d);
        var title = Text("Title");
        title.SetValue(TextBlock.FontSizeProperty, 14d);
        title.SetValue(TextBlock.FontWeightProperty, FontWeights.SemiBold);
        stack.AppendChild(title);
        var caption = Text("Caption");
        caption.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 4, 0, 0));
        // The caption stays visible but is drawn at 72 % opacity so it reads as secondary to the
        // title.
        caption.SetValue(UIElement.OpacityProperty, .72);
        stack.AppendChild(caption);
        return new DataTemplate { VisualTree = stack };
    }

    private static DataTemplate CreateOutline()
    {
        var title = Text("Title");
        title.SetValue(FrameworkElement.WidthProperty, 178d);
        title.SetValue(TextBlock.PaddingProperty, new Thickness(2, 5, 5, 5));
        return new DataTemplate { VisualTree = title };
    }

    /// <summary>
    /// The binding has only a path, so it reads the named property from the item's DataContext.
    /// </summary>
    private static FrameworkElementFactory Text(string field)
    {
        var text = new FrameworkElementFactory(typeof(TextBlock));
        text.SetBinding(TextBlock.TextProperty, new Binding(field));
        text.SetValue(TextBlock.TextWrappingProperty, TextWrapping.Wrap);
        return text;
    }
}
