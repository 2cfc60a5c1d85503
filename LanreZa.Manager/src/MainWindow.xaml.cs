/*
 * Connects to the service pipe, keeps the header and the shown page in step with it, and hides to
 * the tray instead of closing. Pipe events arrive on a pool thread and are moved onto the
 * dispatcher before any UI is touched. A failed connect or a lost connection starts a 5 s timer
 * that retries through Connect until one succeeds, which then reloads settings, status and the
 * visible page. Pushed events restart a 700 ms timer, so a burst within that window causes a
 * single status refresh and page reload.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using LanreZa.Core;
using LanreZa.Core.Ipc;

namespace LanreZa.Manager;

/// <summary>
/// The shell: connects to the service's pipe (and again whenever it comes back), hosts the pages,
/// reloads the shown one on pushed events, and shows the licence banner and last licence error.
/// Closing hides it to the tray.
/// </summary>
public partial class MainWindow : Window
{
    private readonly OverviewPage _overview;
    private readonly BlockedIpsPage _blocks;
    private readonly ActivityPage _activity;
    private readonly DispatcherTimer _reconnect = new() { Interval = TimeSpan.FromSeconds(5) };
    private readonly DispatcherTimer _reloadSoon = new() { Interval = TimeSpan.FromMilliseconds(700) };
    private bool _quitting;

    public MainWindow(string pipeName)
    {
        InitializeComponent();
        Pipe = new PipeClient(pipeName);
        // InvokeAsync marshals the handlers to the UI thread, since PipeClient raises both events
        // off it.
        Pipe.EventReceived += m => Dispatcher.InvokeAsync(() => OnServiceEvent(m));
        Pipe.Disconnected += () => Dispatcher.InvokeAsync(OnDisconnected);
        _overview = new OverviewPage(this);
        _blocks = new BlockedIpsPage(this);
        _activity = new ActivityPage(this);
        OverviewTab.Content = _overview;
        BlocksTab.Content = _blocks;
        ActivityTab.Content = _activity;
        // Each tick is one retry; Connect stops the timer and starts it again only on failure.
        _reconnect.Tick += async (_, _) => await Connect();
        // A burst of blocks reloads the page once.
        _reloadSoon.Tick += async (_, _) =>
        {
            _reloadSoon.Stop();
            await RefreshStatus();
            // The page is picked when the timer fires, so it is whichever tab is selected by then.
            await Shown.Reload();
        };
        Loaded += async (_, _) => await Connect();
    }

    public PipeClient Pipe { get; }
    public StatusDto? Status { get; private set; }
    /// <summary>The service's NotifyOnBlock setting, for the tray's balloons.</summary>
    public bool NotifyOnBlock { get; private set; }

    public event Action? StatusUpdated;
    public event Action<PipeMessage>? ServiceEvent;

    private IPage Shown => Tabs.SelectedItem == ActivityTab ? _activity
        : Tabs.SelectedItem == BlocksTab ? _blocks : _overview;

    private async Task Connect()
    {
        // ConnectAsync closes the current pipe first, so calling it while connected would drop a
        // live connection.
        if (Pipe.Connected) return;
        _reconnect.Stop();
        if (await Pipe.ConnectAsync(1000))
        {
            // Settings come before status so NotifyOnBlock is current when the status refresh
            // notifies listeners.
            await LoadSettings();
            await RefreshStatus();
            await Shown.Reload();
        }
        else
        {
            UpdateHeader();
            _reconnect.Start();
        }
    }

    private async void OnDisconnected()
    {
        Status = null;
        UpdateHeader();
        StatusUpdated?.Invoke();
        // Pages reload against a disconnected pipe, letting them show their offline state.
        await Shown.Reload();
        _reconnect.Start();
    }

    private async void OnServiceEvent(PipeMessage m)
    {
        // Listeners see every event at once, ahead of the debounced reload.
        ServiceEvent?.Invoke(m);
        if (m.Type == PipeTypes.StatusChanged) await LoadSettings();
        // Stop then Start resets the countdown: events 300 ms apart keep pushing the reload back
        // until 700 ms pass quietly.
        _reloadSoon.Stop();
        _reloadSoon.Start();
    }

    private async Task LoadSettings()
    {
        // A failed call leaves the previous NotifyOnBlock value in place.
        try { NotifyOnBlock = (await Pipe.Call<GuardSettings>(PipeTypes.GetSettings))?.NotifyOnBlock ?? false; }
        catch (PipeCallException) { }
    }

    public async Task RefreshStatus()
    {
        try { Status = Pipe.Connected ? await Pipe.Call<StatusDto>(PipeTypes.GetStatus) : null; }
        catch (PipeCallException) { Status = null; }
        UpdateHeader();
        StatusUpdated?.Invoke();
    }

    private void UpdateHeader()
    {
        ConnectionText.Text = !Pipe.Connected ? Loc.T("header.offline")
            : Status?.ProtectionEnabled == true ? Loc.T("header.protectionOn") : Loc.T("header.protectionOff");
        var license = Status?.License;
        Show(BannerText, LicenseText.Banner(license));
        // Without a licence the banner is collapsed, so its colour is left as it was.
        if (license is not null) BannerText.Foreground = Fmt.Res(LicenseText.Describe(license).Tone);
        Show(ErrorText, LicenseText.LastError(license));
    }

    private static void Show(TextBlock block, string? text)
    {
        block.Text = text ?? "";
        // Only null collapses the block; an empty string still leaves it visible.
        block.Visibility = text is null ? Visibility.Collapsed : Visibility.Visible;
    }

    private async void Tabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged bubbles up from selectors inside the pages, so only the tab control's
        // own change reloads; before Loaded, Connect does the first reload.
        if (e.Source == Tabs && IsLoaded) await Shown.Reload();
    }

    /// <summary>Opens the Blocked IPs tab filtered to one source; the tab change reloads the page.</summary>
    public void ShowBlocks(BlockSource? source)
    {
        _blocks.SetFilter(source);
        Tabs.SelectedItem = BlocksTab;
    }

    public void OpenDetail(string ip)
    {
        if (RequireConnection()) new IpDetailWindow(this, ip).Show();
    }

    public void OpenManualBlock(string? ip)
    {
        if (RequireConnection()) new ManualBlockWindow(this, ip).ShowDialog();
    }

    /// <summary>Sends one request per address; the failures are shown together. What changed comes back
    /// as pushed events, which reload the page.</summary>
    public async Task CallForEach(string type, IEnumerable<string> ips)
    {
        if (!RequireConnection()) return;
        var errors = new List<string>();
        // Requests go one at a time, awaiting each reply, and one failure does not stop the rest.
        foreach (var ip in ips)
        {
            try { await Pipe.Call<object>(type, ip); }
            catch (PipeCallException ex) { errors.Add($"{ip}: {ex.Message}"); }
        }
        if (errors.Count > 0) ShowError(string.Join(Environment.NewLine, errors));
    }

    public bool RequireConnection()
    {
        if (Pipe.Connected) return true;
        ShowError(Loc.T("blocks.offline"));
        return false;
    }

    /// <summary>
    /// While hidden in the tray the window is not used as the dialog owner.
    /// </summary>
    public void ShowError(string text) => Dialogs.Error(IsVisible ? this : null, text);

    /// <summary>Brings the window back from the tray.</summary>
    public void Reopen()
    {
        Show();
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
    }

    public void Quit()
    {
        // Set before Close so OnClosing lets this close go through.
        _quitting = true;
        Pipe.Dispose();
        Close();
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // The tray keeps the app running; only Quit ends it.
        if (!_quitting)
        {
            e.Cancel = true;
            Hide();
        }
        base.OnClosing(e);
    }
}
