/*
 * Lists recent connection attempts fetched over the manager's pipe and lets the user filter them
 * by protocol and by a search text. Reload fetches up to a fixed number of attempts and stores
 * them, and Render rebuilds the grid rows from that stored list. Filter changes and language
 * changes only call Render, so they never contact the pipe again. Row actions hand the selected IP
 * to the shell, which opens the detail or manual-block view, or copy it to the clipboard.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using LanreZa.Core;
using LanreZa.Core.Ipc;

namespace LanreZa.Manager;

public partial class ActivityPage : UserControl, IPage
{
    /// <summary>
    /// Largest number of attempts requested from the pipe on each reload.
    /// </summary>
    private const int Take = 500;

    private readonly MainWindow _shell;
    /// <summary>
    /// Last fetched attempts, kept so that filtering can re-render without another pipe call.
    /// </summary>
    private List<RecentAttemptDto> _items = new();
    /// <summary>
    /// Set when the last fetch threw, so the empty message can say the feature is unsupported.
    /// </summary>
    private bool _failed;

    public ActivityPage(MainWindow shell)
    {
        InitializeComponent();
        _shell = shell;

        // The first entry has a null protocol, which Render treats as matching every attempt.
        ProtocolBox.Items.Add(new ProtocolOption(null));
        foreach (var p in ProtocolInfo.All)
            ProtocolBox.Items.Add(new ProtocolOption(p.Protocol));
        ProtocolBox.SelectedIndex = 0;

        Loc.Instance.LanguageChanged += () =>
        {
            ((ProtocolOption)ProtocolBox.Items[0]).Refresh();
            // Rows hold formatted, localized text, so they must be rebuilt when the language
            // switches.
            Render();
        };
    }

    public async Task Reload()
    {
        _failed = false;

        if (_shell.Pipe.Connected)
        {
            try
            {
                // A null reply is treated as an empty list.
                _items = await _shell.Pipe.Call<List<RecentAttemptDto>>(PipeTypes.GetRecentAttempts, Take) ?? new();
            }
            catch (PipeCallException)
            {
                _items = new();
                _failed = true;
            }
        }
        else
            _items = new();

        Render();
    }

    private void Render()
    {
        var filter = FilterBox.Text.Trim();
        var proto = (ProtocolBox.SelectedItem as ProtocolOption)?.Protocol;

        // The search matches the IP or the user, ignoring case. An attempt with no user can only
        // match by IP.
        var rows = _items
            .Where(a => proto is null || a.Protocol == proto)
            .Where(a => filter.Length == 0
                        || a.Ip.Contains(filter, StringComparison.OrdinalIgnoreCase)
                        || (a.User?.Contains(filter, StringComparison.OrdinalIgnoreCase) ?? false))
            .Select(a => new AttemptRow(
                a.TimeUtc,
                Fmt.DateSec(a.TimeUtc),
                a.Ip,
                a.Country ?? "",
                ProtocolInfo.Get(a.Protocol).DisplayName,
                DisplayText.Clean(a.User)))
            .ToList();

        AttemptsGrid.ItemsSource = rows;

        EmptyState.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        // Messages are checked in order: offline, then a failed fetch, then a search with no hits,
        // then a plain empty list.
        EmptyText.Text = !_shell.Pipe.Connected ? Loc.T("blocks.offline")
            : _failed ? Loc.T("activity.unsupported")
            : filter.Length > 0 ? Loc.F("blocks.emptySearch", filter)
            : Loc.T("activity.empty");
        CountText.Text = _shell.Pipe.Connected ? Loc.F("activity.count", rows.Count) : "";
    }

    private void Filter_Changed(object sender, RoutedEventArgs e)
    {
        // Skips changes raised before the page has loaded.
        if (IsLoaded)
            Render();
    }

    private void Filter_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
            FilterBox.Text = "";
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e)
    {
        // The two calls run one after the other, so the list reload starts only once the status
        // refresh has finished.
        await _shell.RefreshStatus();
        await Reload();
    }

    private void Ip_Click(object sender, RoutedEventArgs e) =>
        _shell.OpenDetail((string)((Hyperlink)sender).Tag);

    private void Grid_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (e.OriginalSource is not DependencyObject src)
            return;

        // Opens the detail only when the double-click landed inside a data row, not on a header or
        // on empty space.
        if (ItemsControl.ContainerFromElement(AttemptsGrid, src) is DataGridRow
            && AttemptsGrid.SelectedItem is AttemptRow row)
            _shell.OpenDetail(row.Ip);
    }

    private void MenuDetail_Click(object sender, RoutedEventArgs e)
    {
        if (AttemptsGrid.SelectedItem is AttemptRow row)
            _shell.OpenDetail(row.Ip);
    }

    private void MenuBlock_Click(object sender, RoutedEventArgs e)
    {
        if (AttemptsGrid.SelectedItem is AttemptRow row)
            _shell.OpenManualBlock(row.Ip);
    }

    private void MenuCopy_Click(object sender, RoutedEventArgs e)
    {
        if (AttemptsGrid.SelectedItem is AttemptRow row)
            Clipboard.SetText(row.Ip);
    }
}
