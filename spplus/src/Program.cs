using System;
using Avalonia;
using PdfSharp.Fonts;

namespace spplus;

class Program
{
    // Initialization code. Don't use any Avalonia, third-party APIs or any
    // SynchronizationContext-reliant code before AppMain is called: things aren't initialized
    // yet and stuff might break.
    [STAThread]
    public static void Main(string[] args)
    {
        // Must be assigned before any XFont is created, since PdfSharp looks up "Cantarell" and
        // every other family through this resolver.
        GlobalFontSettings.FontResolver = new CustomFontResolver();
        var builder = BuildAvaloniaApp();

        builder.StartWithClassicDesktopLifetime(args);
    }

    // Avalonia configuration, don't remove; also used by visual designer.
    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();
}
