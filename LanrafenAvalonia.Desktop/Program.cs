/*
 * Reads the command-line switches into the static settings of App and PlatformService, then starts
 * the Avalonia app with the classic desktop lifetime, which builds App and its splash from those
 * settings.
 */
using Avalonia;
using LanrafenAvalonia.Desktop.Services;

namespace LanrafenAvalonia.Desktop;

internal static class Program
{
    /// <summary>
    /// --server URL (may be given more than once; the first is the main server), --local,
    /// --view-port N, --stream-delay MS, --uninstall.
    /// </summary>
    [STAThread]
    public static void Main(string[] args)
    {
        var servers = new List<string>();
        for (int i = 0; i < args.Length; i++)
        {
            switch (args[i])
            {
                // A switch that needs a value is skipped when it is the last argument, unknown
                // arguments are passed over, and int.Parse throws on a port or delay that is not a
                // number.
                case "--server" when i + 1 < args.Length: servers.Add(args[++i]); break;
                case "--local": App.UseLocal = true; break;
                case "--view-port" when i + 1 < args.Length: App.ViewPort = int.Parse(args[++i]); break;
                case "--stream-delay" when i + 1 < args.Length: PlatformService.StreamDelay = int.Parse(args[++i]); break;
                case "--uninstall": PlatformService.Uninstall = true; break;
            }
        }
        if (servers.Count > 0)
        {
            App.MainWeb = servers[0];
            App.WebAddress = servers.ToArray();
        }
        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();
}
