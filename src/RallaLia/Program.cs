/*
 * Starts the Avalonia desktop app with platform detection and Inter as the default font family.
 * App then adds the theme styles, sets one window icon from an embedded resource for every Window
 * through a style setter, forces the dark theme variant, and opens MainWindow under the classic
 * desktop lifetime.
 */
using Avalonia;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;

namespace RallaLia;

internal static class Program
{
    [STAThread]
    private static void Main(string[] args) => AppBuilder.Configure<App>()
        .UsePlatformDetect()
        .WithInterFont()
        .With(new FontManagerOptions { DefaultFamilyName = "fonts:Inter#Inter" })
        .StartWithClassicDesktopLifetime(args);
}

internal sealed class App : Avalonia.Application
{
    public override void Initialize()
    {
        Styles.Add(RallaLia.Ui.AppTheme.CreateFluent());
        Styles.Add(RallaLia.Ui.AppTheme.CreateStyles());

        // The using disposes the resource stream when Initialize returns.
        using var iconStream =
            typeof(App).Assembly.GetManifestResourceStream("RallaLia.app.png")!;
        var windowIcon = new Avalonia.Controls.WindowIcon(iconStream);
        Styles.Add(new Avalonia.Styling.Style(x => x.Is<Avalonia.Controls.Window>())
        {
            Setters =
            {
                new Avalonia.Styling.Setter(
                    Avalonia.Controls.Window.IconProperty, windowIcon),
            },
        });
        RequestedThemeVariant = Avalonia.Styling.ThemeVariant.Dark;
    }

    public override void OnFrameworkInitializationCompleted()
    {
        // A main window is created only under the classic desktop lifetime.
        if (ApplicationLifetime is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime desktop)
        {
            desktop.MainWindow = new MainWindow();
        }

        base.OnFrameworkInitializationCompleted();
    }
}
