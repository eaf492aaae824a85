using Avalonia.Controls;
using Avalonia.Layout;

namespace BellaTix.Features.Filemgr;

/// <summary>
/// A small dialog that asks for one line of text; it closes with the text on OK and null on Cancel.
/// </summary>
public sealed class InputDialog : Window
{
    public InputDialog(string title, string text)
    {
        Title = title;
        Width = 360;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var box = new TextBox { Text = text };
        var ok = new Button { Content = "OK", IsDefault = true };
        var cancel = new Button { Content = "Cancel", IsCancel = true };
        ok.Click += (_, _) => Close(box.Text);
        cancel.Click += (_, _) => Close(null);
        Opened += (_, _) =>
        {
            box.Focus();
            box.SelectAll();
        };

        Content = new StackPanel
        {
            Margin = new(16),
            Spacing = 12,
            Children =
            {
                box,
                new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Spacing = 8, Children = { ok, cancel } }
            }
        };
    }
}
