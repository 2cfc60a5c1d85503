/*
 * Keeps a notification-area icon tied to the main window. The constructor builds the open and exit
 * menu and hooks the window's StatusUpdated and ServiceEvent. UpdateText then rewrites the hover
 * text from the licence note, and OnServiceEvent turns block and update messages into five-second
 * balloons.
 */
using LanreZa.Core;
using LanreZa.Core.Ipc;
using Forms = System.Windows.Forms;

namespace LanreZa.Manager;

/// <summary>The notification-area icon: its text is the licence note, it reopens the window, and it
/// shows a balloon for a block (when the service's NotifyOnBlock is on) and for an update install.</summary>
public sealed class Tray : IDisposable
{
    /// <summary>
    /// NotifyIcon refuses longer hover text, so UpdateText cuts anything past this many characters.
    /// </summary>
    private const int MaxText = 127;
    private readonly Forms.NotifyIcon _icon;
    private readonly MainWindow _window;

    public Tray(MainWindow window)
    {
        _window = window;
        var menu = new Forms.ContextMenuStrip();
        menu.Items.Add(Loc.T("tray.open"), null, (_, _) => window.Reopen());
        menu.Items.Add(Loc.T("tray.exit"), null, (_, _) => Exit());
        _icon = new Forms.NotifyIcon
        {
            Icon = System.Drawing.SystemIcons.Shield,
            Text = Loc.T("app.title"),
            ContextMenuStrip = menu,
            Visible = true,
        };
        _icon.DoubleClick += (_, _) => window.Reopen();
        window.StatusUpdated += UpdateText;
        window.ServiceEvent += OnServiceEvent;
    }

    private void UpdateText()
    {
        var text = LicenseText.TrayNote(_window.Status?.License) ?? Loc.T("app.title");
        _icon.Text = text.Length > MaxText ? text[..MaxText] : text;
    }

    private void OnServiceEvent(PipeMessage m)
    {
        // A block balloon needs NotifyOnBlock on and a body that reads as a BlockEntry. Other
        // messages fall through to the update check, and any remaining type is ignored.
        if (m.Type == PipeTypes.Blocked && _window.NotifyOnBlock && m.BodyAs<BlockEntry>() is { } entry)
            _icon.ShowBalloonTip(5000, Loc.T("app.title"), Loc.F("tray.blocked", entry.Ip), Forms.ToolTipIcon.Warning);
        else if (m.Type == PipeTypes.UpdateInstalling)
            _icon.ShowBalloonTip(5000, Loc.T("app.title"), Loc.F("tray.updateInstalling", m.BodyAs<string>() ?? ""), Forms.ToolTipIcon.Info);
    }

    private void Exit()
    {
        _window.Quit();
        System.Windows.Application.Current.Shutdown();
    }

    public void Dispose()
    {
        // Hiding the icon first takes it out of the notification area before it is released.
        _icon.Visible = false;
        _icon.Dispose();
    }
}
