/*
 * Fills the overview tab from the shell's last status and sends the user's actions to the service
 * through the shell's pipe. Render draws everything it can from MainWindow.Status. It runs once in
 * the constructor and again on every StatusUpdated. Reload is the only part that queries the
 * service itself. Every action that changes the service goes through Act, which hides the old
 * error, requires a connection, makes the pipe call, shows a refusal and then asks the shell to
 * refresh its status.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using LanreZa.Core;
using LanreZa.Core.Ipc;

namespace LanreZa.Manager;

/// <summary>
/// The first tab: protection on or off, one tile per protocol, the block figures, the newest blocks and
/// the licence with its actions. Drawn from the shell's status; only the newest blocks are fetched here.
/// </summary>
public partial class OverviewPage : UserControl, IPage
{
    private const int RecentCount = 10;
    private readonly MainWindow _shell;

    public OverviewPage(MainWindow shell)
    {
        InitializeComponent();
        _shell = shell;
        _shell.StatusUpdated += Render;
        Render();
    }

    /// <summary>Fetches the newest blocks; the rest is redrawn on every StatusUpdated.</summary>
    public async Task Reload()
    {
        List<RecentBlock> rows = [];
        // When the pipe is down no call is made and rows stays empty, so the empty note shows.
        if (_shell.Pipe.Connected)
        {
            try
            {
                // The store returns the newest blocks first.
                var page = await _shell.Pipe.Call<BlocksPage>(PipeTypes.GetBlocks, new BlocksQuery(null, null, 0, RecentCount));
                // A null page gives an empty list; otherwise each item passes through
                // BlockRow.From and is reduced to its IP, a "source · protocol" label and its
                // date.
                rows = page?.Items.Select(BlockRow.From)
                    .Select(r => new RecentBlock(r.Ip, $"{r.Source} · {r.Protocol}", r.BlockDate)).ToList() ?? [];
            }
            catch (PipeCallException) { }
        }
        RecentList.ItemsSource = rows;
        RecentEmpty.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void Render()
    {
        var s = _shell.Status;
        // A null status means the service has not answered: only the offline text shows, and the
        // early return leaves every other control as it was last drawn.
        OfflineText.Visibility = s is null ? Visibility.Visible : Visibility.Collapsed;
        StatusPanel.Visibility = s is null ? Visibility.Collapsed : Visibility.Visible;
        if (s is null) return;

        ProtectionText.Text = Loc.T(s.ProtectionEnabled ? "header.protectionOn" : "header.protectionOff");
        ProtectionButton.Content = Loc.T(s.ProtectionEnabled ? "overview.turnOff" : "overview.turnOn");
        // Described once and reused below. It stays null when the status has no licence, and a
        // null description hides both NotBlockingText and the licence card.
        var license = s.License is { } l ? LicenseText.Describe(l) : null;
        NotBlockingText.Visibility = license is { CanBlock: false } ? Visibility.Visible : Visibility.Collapsed;

        // Tiles keep ProtocolInfo.All's order and skip protocols the status does not report, so
        // the indexer on s.Protocols never meets a missing key.
        ProtocolTiles.ItemsSource = ProtocolInfo.All
            .Where(p => s.Protocols.ContainsKey(p.Protocol))
            .Select(p => Tile(p, s.Protocols[p.Protocol]))
            .ToList();

        var sources = Enum.GetValues<BlockSource>().Select(source => new SourceOption(source)).ToList();
        foreach (var option in sources) option.Refresh(s);
        SourceLinks.ItemsSource = sources;
        FailuresText.Text = Loc.F("overview.failures24h", s.Failures24h);
        BlocksText.Text = Loc.F("overview.blocks24h", s.Blocks24h);
        GeoIpText.Text = s.GeoIpRanges > 0 ? Loc.F("overview.geoip", s.GeoIpUpdatedUtc is { } g ? Fmt.Date(g) : "—", s.GeoIpRanges) : "";
        GeoIpText.Visibility = s.GeoIpRanges > 0 ? Visibility.Visible : Visibility.Collapsed;
        // Blank without update info; the state text is looked up under "update." plus the state's
        // name, and a missing latest version prints a dash.
        VersionText.Text = s.Update is { } u
            ? Loc.F("overview.version", u.Current, u.Latest ?? "—", Loc.T("update." + u.State))
            : "";

        LicenseCard.Visibility = license is null ? Visibility.Collapsed : Visibility.Visible;
        if (license is null) return;
        LicenseTitle.Text = license.Title;
        LicenseDetail.Text = license.Detail;
        LicenseTitle.Foreground = LicenseDetail.Foreground = Fmt.Res(license.Tone);
        KeyPanel.Visibility = license.HasKey ? Visibility.Collapsed : Visibility.Visible;
        DeactivateButton.Visibility = license.HasKey ? Visibility.Visible : Visibility.Collapsed;
        RenewLink.Visibility = license.CanRenew ? Visibility.Visible : Visibility.Collapsed;
    }

    private static ProtocolTile Tile(ProtocolInfo info, ProtocolState state)
    {
        // Active gives a green dot with primary text and Unavailable an amber dot with secondary
        // text; any other state is muted in both.
        var (dot, text) = state switch
        {
            ProtocolState.Active => ("Green", "TextPrimary"),
            ProtocolState.Unavailable => ("Amber", "TextSecondary"),
            _ => ("TextMuted", "TextMuted"),
        };
        return new ProtocolTile(info.Protocol, info.DisplayName, Fmt.Res(dot), Fmt.Res(text), Loc.T("protocol." + state));
    }

    /// <summary>Sends one request, shows the service's refusal in <paramref name="error"/>, then refreshes
    /// the status either way.</summary>
    private async Task<bool> Act(TextBlock error, Func<Task> call)
    {
        error.Visibility = Visibility.Collapsed;
        if (!_shell.RequireConnection()) return false;
        var ok = true;
        // Only PipeCallException counts as a refusal: its message becomes the visible error and
        // the result becomes false.
        try { await call(); }
        catch (PipeCallException ex)
        {
            error.Text = ex.Message;
            error.Visibility = Visibility.Visible;
            ok = false;
        }
        // Runs after success and refusal alike, so the page shows what the service now holds
        // rather than what was asked for.
        await _shell.RefreshStatus();
        return ok;
    }

    private async void Protection_Click(object sender, RoutedEventArgs e)
    {
        if (_shell.Status is { } s)
            await Act(ProtectionError, () => _shell.Pipe.Call<object>(PipeTypes.SetProtection, !s.ProtectionEnabled));
    }

    /// <summary>
    /// The key box is cleared only when Act reports success, so a refused key stays in the box for
    /// correction.
    /// </summary>
    private async void Activate_Click(object sender, RoutedEventArgs e)
    {
        // An empty key is sent as it is; the service answers with its own error.
        if (await Act(LicenseError, () => _shell.Pipe.Call<LicenseDto>(PipeTypes.ActivateLicense, KeyBox.Text.Trim())))
            KeyBox.Text = "";
    }

    private async void Deactivate_Click(object sender, RoutedEventArgs e)
    {
        if (Dialogs.Confirm(Window.GetWindow(this), Loc.T("overview.confirmDeactivate")))
            await Act(LicenseError, () => _shell.Pipe.Call<LicenseDto>(PipeTypes.DeactivateLicense));
    }

    private void Pricing_Click(object sender, RoutedEventArgs e) => OpenUrl(LicenseText.PricingUrl);

    private void Renew_Click(object sender, RoutedEventArgs e) => OpenUrl(LicenseText.AccountUrl);

    /// <summary>
    /// UseShellExecute hands the URL to the shell, which opens it in the default browser. Without
    /// it .NET would try to start the URL as a program.
    /// </summary>
    private static void OpenUrl(string url) => Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });

    private void Source_Click(object sender, RoutedEventArgs e)
    {
        if (((Hyperlink)sender).Tag is SourceOption option) _shell.ShowBlocks(option.Source);
    }

    private void Ip_Click(object sender, RoutedEventArgs e) => _shell.OpenDetail((string)((Hyperlink)sender).Tag);
}
