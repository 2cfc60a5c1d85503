using System.Windows;
using LanreZa.Core.Ipc;

namespace LanreZa.Manager;

/// <summary>The manager and tray app. With --dev it talks to a --dev service (pipe LanreZa.Pipe.Dev).</summary>
public partial class App : Application
{
    private Tray? _tray;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        Loc.Instance.Install(Resources);
        var window = new MainWindow(e.Args.Contains("--dev") ? PipeNames.DevPipe : PipeNames.Pipe);
        _tray = new Tray(window);
        window.Show();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _tray?.Dispose();
        base.OnExit(e);
    }
}
