/*
 * Loads its paired XAML markup at construction and exposes a brush-valued Foreground styled
 * property that defaults to aqua.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Styling;

namespace SukiUI.Controls;

public partial class Loading : UserControl
{
    /// <summary>
    /// A separate property registered on Loading, so setting it does not change the inherited
    /// control's Foreground.
    /// </summary>
    public static readonly StyledProperty<IBrush> ForegroundProperty =
        AvaloniaProperty.Register<Loading, IBrush>(nameof(Foreground), Brushes.Aqua);

    public Loading()
    {
        // Loads the paired XAML into this instance.
        InitializeComponent();
    }

    private void InitializeComponent()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public IBrush Foreground
    {
        get { return GetValue(ForegroundProperty); }
        set { SetValue(ForegroundProperty, value); }
    }
}
