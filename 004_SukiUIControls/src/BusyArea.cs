using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Templates;
using Avalonia.Layout;
using Avalonia.Media;

namespace SukiUI.Controls;

/// <summary>
/// Shows its content and, while <see cref="IsBusy"/>, a <see cref="Loading"/> spinner and
/// <see cref="BusyText"/> over it.
/// </summary>
public class BusyArea : ContentControl
{
    /// <summary>
    /// Read by the overlay's IsVisible binding in the template, so setting it shows or hides the
    /// spinner and text with no other code.
    /// </summary>
    public static readonly StyledProperty<bool> IsBusyProperty =
        AvaloniaProperty.Register<BusyArea, bool>(nameof(IsBusy));

    public static readonly StyledProperty<string?> BusyTextProperty =
        AvaloniaProperty.Register<BusyArea, string?>(nameof(BusyText));

    public BusyArea()
    {
        // The template is built in code, so the control needs no style. The overlay is the Grid's
        // second child, so it draws over the content and blocks it while IsBusy.
        Template = new FuncControlTemplate<BusyArea>((area, scope) => new Grid
        {
            Children =
            {
                new ContentPresenter
                {
                    // ContentControl finds its presenter by this name, so it must stay as it is
                    // and stay registered in the name scope.
                    Name = "PART_ContentPresenter",
                    [!ContentPresenter.ContentProperty] = area[!ContentProperty],
                    [!ContentPresenter.ContentTemplateProperty] = area[!ContentTemplateProperty]
                }.RegisterInNameScope(scope),
                new Border
                {
                    Name = "PART_Overlay",
                    Background = new SolidColorBrush(Color.FromArgb(0x60, 0, 0, 0)),
                    [!IsVisibleProperty] = area[!IsBusyProperty],
                    Child = new StackPanel
                    {
                        Spacing = 10,
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center,
                        Children =
                        {
                            new Loading(),
                            new TextBlock { HorizontalAlignment = HorizontalAlignment.Center, [!TextBlock.TextProperty] = area[!BusyTextProperty] }
                        }
                    }
                }.RegisterInNameScope(scope)
            }
        });
    }

    public bool IsBusy
    {
        get => GetValue(IsBusyProperty);
        set => SetValue(IsBusyProperty, value);
    }

    public string? BusyText
    {
        get => GetValue(BusyTextProperty);
        set => SetValue(BusyTextProperty, value);
    }
}
