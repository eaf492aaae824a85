using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.VisualTree;
using SukiUI.Controls;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(TestApp))]

public class TestApp : Application
{
    /// <summary>
    /// Two distinct brushes go under the theme keys, so a test can tell which resource a stroke
    /// came from.
    /// </summary>
    public static readonly IBrush Primary = Brushes.Blue, Accent = Brushes.Orange;

    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<TestApp>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    public override void Initialize()
    {
        // Without a theme the window and its controls get no templates in the headless run.
        Styles.Add(new Avalonia.Themes.Fluent.FluentTheme());
        Resources["SukiPrimaryColor"] = Primary;
        Resources["SukiAccentColor"] = Accent;
    }
}

public class ControlsTests
{
    /// <summary>
    /// Showing the control in a window runs templating and layout, so visual descendants exist.
    /// </summary>
    private static Window Show(Control content)
    {
        var window = new Window { Width = 400, Height = 300, Content = content };
        window.Show();
        return window;
    }

    [AvaloniaFact]
    public void BusyAreaShowsLoadingAndTextOnlyWhileBusy()
    {
        var area = new BusyArea { Content = new TextBlock { Text = "content" }, BusyText = "Working", IsBusy = true };
        Show(area);

        var loading = area.GetVisualDescendants().OfType<Loading>().Single();
        Assert.True(loading.IsEffectivelyVisible);
        Assert.Contains(area.GetVisualDescendants().OfType<TextBlock>(), t => t.Text == "Working" && t.IsEffectivelyVisible);
        Assert.Contains(area.GetVisualDescendants().OfType<TextBlock>(), t => t.Text == "content" && t.IsEffectivelyVisible);

        area.IsBusy = false;
        // The overlay's visibility follows IsBusy through its binding, so the spinner stops being
        // effectively visible at once.
        Assert.False(loading.IsEffectivelyVisible);
    }

    [AvaloniaTheory]
    [InlineData(null, "#FF0000FF")]
    [InlineData("Accent", "#FFFFA500")]
    [InlineData("White", "#FFFAFAFA")]
    public void LoadingClassesChangeTheArcStroke(string? styleClass, string expected)
    {
        var loading = new Loading();
        if (styleClass != null)
            loading.Classes.Add(styleClass);
        Show(loading);

        var arc = loading.GetVisualDescendants().OfType<Arc>().Single();
        Assert.Equal(Color.Parse(expected), Assert.IsAssignableFrom<ISolidColorBrush>(arc.Stroke).Color);
    }

    [AvaloniaFact]
    public void OnlyAnInteractiveGlassCardLightsItsBorderUnderThePointer()
    {
        var plain = new GlassCard { Width = 100, Height = 100, Child = new TextBlock { Text = "a" } };
        var interactive = new GlassCard { Width = 100, Height = 100, IsInteractive = true };
        var window = Show(new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Children = { plain, interactive } });
        var resting = interactive.BorderBrush;

        // Each card is 100x100, centred in the 300-high window, so it spans y 100–200. The plain
        // card spans x 0–100 and the interactive one 100–200. (350,250) is over neither.
        window.MouseMove(new Point(50, 150));
        // The plain card is not interactive, so its border stays the shared resting brush.
        Assert.Equal(resting, plain.BorderBrush);
        window.MouseMove(new Point(150, 150));
        Assert.NotEqual(resting, interactive.BorderBrush);
        window.MouseMove(new Point(350, 250));
        Assert.Equal(resting, interactive.BorderBrush);
    }
}
