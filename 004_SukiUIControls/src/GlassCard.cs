using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;

namespace SukiUI.Controls;

/// <summary>
/// A rounded, translucent card holding its content. An interactive card lights its border while the
/// pointer is over it.
/// </summary>
public class GlassCard : Border
{
    public static readonly StyledProperty<bool> IsInteractiveProperty =
        AvaloniaProperty.Register<GlassCard, bool>(nameof(IsInteractive));

    /// <summary>
    /// All three brushes are one grey and differ only in alpha. They are static, so every card
    /// shares the same instances.
    /// </summary>
    private static readonly IBrush CardBrush = new SolidColorBrush(Color.FromArgb(0x30, 0x80, 0x80, 0x80));
    private static readonly IBrush EdgeBrush = new SolidColorBrush(Color.FromArgb(0x40, 0x80, 0x80, 0x80));
    private static readonly IBrush HoverBrush = new SolidColorBrush(Color.FromArgb(0xA0, 0x80, 0x80, 0x80));

    public GlassCard()
    {
        Background = CardBrush;
        BorderBrush = EdgeBrush;
        BorderThickness = new Thickness(1);
        CornerRadius = new CornerRadius(16);
        Padding = new Thickness(4);
    }

    public bool IsInteractive
    {
        get => GetValue(IsInteractiveProperty);
        set => SetValue(IsInteractiveProperty, value);
    }

    protected override void OnPointerEntered(PointerEventArgs e)
    {
        base.OnPointerEntered(e);
        // Only an interactive card changes its border on entry.
        if (IsInteractive)
            BorderBrush = HoverBrush;
    }

    protected override void OnPointerExited(PointerEventArgs e)
    {
        base.OnPointerExited(e);
        // Leaving always restores EdgeBrush, whatever IsInteractive is.
        BorderBrush = EdgeBrush;
    }
}
