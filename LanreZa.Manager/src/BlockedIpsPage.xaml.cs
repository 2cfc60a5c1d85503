/*
 * Shows a paged list of blocked addresses fetched over the shell's pipe, filtered by source and a
 * debounced search text, and lets the user unblock, whitelist, copy or export the selected rows.
 * Reload clears the rows and calls LoadMore, which requests the next page at an offset equal to
 * the rows already shown; scrolling near the bottom asks for further pages. A version counter
 * shared by Reload, the search handler and LoadMore lets a response that returns after the filter
 * changed be dropped. Export pages through the whole filtered set in chunks of 5000 and writes it
 * as CSV.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using LanreZa.Core;
using LanreZa.Core.Ipc;
using Microsoft.Win32;

namespace LanreZa.Manager;

public partial class BlockedIpsPage : UserControl, IPage
{
    /// <summary>
    /// Rows requested per scroll-driven page; export uses its own larger chunk size.
    /// </summary>
    private const int PageSize = 500;
    private readonly MainWindow _shell;
    private readonly ObservableCollection<BlockRow> _rows = [];
    private readonly List<SourceOption> _options;
    private readonly DispatcherTimer _searchDebounce = new() { Interval = TimeSpan.FromMilliseconds(400) };
    /// <summary>
    /// Null means no source filter, matching the fourth option in the source box.
    /// </summary>
    private BlockSource? _source = BlockSource.Local;
    private int _total;
    /// <summary>
    /// Prevents overlapping page fetches; Reload resets it so a new filter is not held back by a
    /// stale call still in flight.
    /// </summary>
    private bool _loading;
    private int _loadVersion;    // bumped by Reload too, so a stale response can tell it was invalidated
    /// <summary>
    /// Cleared while the constructor or SetFilter sets the selection, so Source_Changed and the
    /// search handler ignore those programmatic events.
    /// </summary>
    private bool _ready;
    private string? _error;      // why the last page could not be fetched, shown in place of the empty text

    public BlockedIpsPage(MainWindow shell)
    {
        InitializeComponent();
        _shell = shell;
        BlocksGrid.ItemsSource = _rows;

        _options =
        [
            new(BlockSource.Local),
            new(BlockSource.Cloud),
            new(BlockSource.GeoIP),
            new(null)
        ];
        SourceBox.ItemsSource = _options;
        SourceBox.SelectedIndex = 0;
        RefreshOptions();
        // Option labels are recomputed from the shell status each time it is updated.
        _shell.StatusUpdated += RefreshOptions;

        SizeChanged += (_, e) =>
        {
            // Below 860 px the button labels collapse; below 720 px the search box shrinks from
            // 230 to 170.
            bool narrow = e.NewSize.Width < 860;
            foreach (var label in new[] { UnblockLabel, WhitelistLabel, ExportLabel })
                label.Visibility = narrow ? Visibility.Collapsed : Visibility.Visible;
            SearchHost.Width = e.NewSize.Width < 720 ? 170 : 230;
        };
        // Stopping on the first tick makes the timer one-shot, so a pause in typing causes exactly
        // one reload.
        _searchDebounce.Tick += (_, _) => { _searchDebounce.Stop(); _ = Reload(); };
        Loc.Instance.LanguageChanged += () =>
        {
            RefreshOptions();
            // Each row is rebuilt from its entry so text made by BlockRow.From uses the new
            // language; replacing by index keeps order and count.
            for (int i = 0; i < _rows.Count; i++) _rows[i] = BlockRow.From(_rows[i].Entry);
            UpdateListState();
        };
        _ready = true;
    }

    private void RefreshOptions()
    {
        foreach (var opt in _options) opt.Refresh(_shell.Status);
    }

    /// <summary>Set the source filter without triggering a reload.</summary>
    public void SetFilter(BlockSource? source)
    {
        _ready = false;
        // First throws if no option has this source, so the argument must be one of the four
        // sources held in _options.
        SourceBox.SelectedItem = _options.First(o => o.Source == source);
        _source = source;
        _ready = true;
    }

    /// <summary>
    /// Whitespace-only text counts as no search; for example "  " gives null.
    /// </summary>
    private string? Search => SearchBox.Text.Trim() is { Length: > 0 } s ? s : null;

    // --- Data -----------------------------------------------------------

    /// <summary>New filter arrived: start over from the first page.</summary>
    public async Task Reload()
    {
        // An in-flight LoadMore holding the old version will drop its page, keep its error to
        // itself and leave _loading alone.
        _loadVersion++;
        _loading = false;
        _total = 0;
        _error = null;
        _rows.Clear();
        await LoadMore();
    }

    /// <summary>Fetch the next page. A continuation is skipped unless it is clearly
    /// wanted - scroll can fire repeatedly while one is still in flight.</summary>
    private async Task LoadMore()
    {
        // When offline, only the empty-state text is refreshed.
        if (_loading || !_shell.Pipe.Connected) { UpdateListState(); return; }
        // Stops once every row is loaded; the count check still lets the first page go out while
        // _total is 0.
        if (_rows.Count > 0 && _rows.Count >= _total) return;

        _loading = true;
        int version = _loadVersion;
        try
        {
            // The offset is the number of rows already shown, so after two full pages it is 1000.
            var page = await _shell.Pipe.Call<BlocksPage>(PipeTypes.GetBlocks,
                new BlocksQuery(_source, Search, _rows.Count, PageSize));
            // Filter changed while it was in flight - this response is stale.
            if (page is null || version != _loadVersion) return;
            _total = page.Total;
            foreach (var e in page.Items) _rows.Add(BlockRow.From(e));
        }
        catch (PipeCallException ex) { if (version == _loadVersion) _error = ex.Message; }
        finally
        {
            // Only the current load clears the flag; a stale one leaves it to the newer load,
            // which Reload has already reset.
            if (version == _loadVersion) _loading = false;
            UpdateListState();
        }
    }

    private void UpdateListState()
    {
        bool connected = _shell.Pipe.Connected;
        EmptyState.Visibility = _rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        // Offline text takes priority, then a fetch error, then the search-specific or the generic
        // empty text.
        EmptyText.Text = connected
            ? _error ?? (Search is { } s ? Loc.F("blocks.emptySearch", s) : Loc.T("blocks.empty"))
            : Loc.T("blocks.offline");
        // For example, 500 of 1234 after the first page.
        ShowingText.Text = connected ? Loc.F("blocks.showing", _rows.Count, _total) : "";
        UpdateButtons();
    }

    /// <summary>
    /// Both buttons are enabled only while at least one row is selected.
    /// </summary>
    private void UpdateButtons()
        => UnblockButton.IsEnabled = WhitelistButton.IsEnabled = BlocksGrid.SelectedItems.Count > 0;

    // --- Events ---------------------------------------------------------

    private void Source_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (!_ready || SourceBox.SelectedItem is not SourceOption opt) return;
        _source = opt.Source;
        _ = Reload();
    }

    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (!_ready) return;
        // Invalidate an in-flight page now so it cannot land on top of the reload.
        _loadVersion++;
        // Restarting the timer means the reload fires only 400 ms after the last keystroke.
        _searchDebounce.Stop();
        _searchDebounce.Start();
    }

    private void SearchBox_KeyDown(object sender, KeyEventArgs e)
    {
        // Clearing the text raises TextChanged, which schedules the reload through the debounce.
        if (e.Key == Key.Escape) { SearchBox.Text = ""; return; }
        // Enter skips the wait and reloads at once.
        if (e.Key == Key.Return) { _searchDebounce.Stop(); _ = Reload(); }
    }

    private void Grid_ScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        // Only downward scrolling that comes within 5 px of the end of the list asks for the next
        // page.
        if (e.VerticalChange > 0
            && e.VerticalOffset + e.ViewportHeight >= e.ExtentHeight - 5)
            _ = LoadMore();
    }

    private void Grid_SelectionChanged(object sender, SelectionChangedEventArgs e) => UpdateButtons();

    private async void Refresh_Click(object sender, RoutedEventArgs e)
    {
        // Status is refreshed first, which also refreshes the option labels through StatusUpdated,
        // then the list reloads.
        await _shell.RefreshStatus();
        await Reload();
    }

    private void Block_Click(object sender, RoutedEventArgs e)
        => _shell.OpenManualBlock(null);

    private void Ip_Click(object sender, RoutedEventArgs e)
        => _shell.OpenDetail((string)((System.Windows.Documents.Hyperlink)sender).Tag);

    private void Grid_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Only an actual row - double-clicking the header must not open anything.
        if (e.OriginalSource is DependencyObject src
            && ItemsControl.ContainerFromElement(BlocksGrid, src) is DataGridRow
            && BlocksGrid.SelectedItem is BlockRow row)
            _shell.OpenDetail(row.Ip);
    }

    private List<string> SelectedIps => BlocksGrid.SelectedItems.Cast<BlockRow>().Select(r => r.Ip).ToList();

    private void MenuDetail_Click(object sender, RoutedEventArgs e)
    {
        if (BlocksGrid.SelectedItem is BlockRow row) _shell.OpenDetail(row.Ip);
    }

    private async void Unblock_Click(object sender, RoutedEventArgs e)
    {
        var ips = SelectedIps;
        // A single address is unblocked without confirmation.
        if (ips.Count > 1 && !Dialogs.Confirm(Window.GetWindow(this), Loc.F("blocks.confirmUnblock", ips.Count)))
            return;
        await _shell.CallForEach(PipeTypes.Unblock, ips);
    }

    private async void Whitelist_Click(object sender, RoutedEventArgs e)
        => await _shell.CallForEach(PipeTypes.AddWhitelist, SelectedIps);

    private void MenuCopy_Click(object sender, RoutedEventArgs e)
    {
        var text = string.Join(Environment.NewLine, SelectedIps);
        // An empty selection copies nothing and leaves the clipboard as it was.
        if (text.Length > 0) Clipboard.SetText(text);
    }

    /// Export asks the daemon for every row matching the current filter - it is not
    /// limited to what has been scrolled into view so far.
    private async void Export_Click(object sender, RoutedEventArgs e)
    {
        if (!_shell.RequireConnection()) return;

        var dlg = new SaveFileDialog
        {
            Filter = Loc.T("csv.filter"),
            DefaultExt = ".csv",
            FileName = $"lanreza-{_source?.ToString().ToLowerInvariant() ?? "all"}-{DateTime.Now:yyyyMMdd-HHmm}.csv"
        };
        Window? owner = Window.GetWindow(this);
        if (dlg.ShowDialog(owner) is not true) return;

        // Taken once so edits to the search box during export cannot change later page queries.
        string? search = Search;
        var all = new List<BlockEntry>();
        string? error = null;
        Mouse.OverrideCursor = Cursors.Wait;
        try
        {
            while (true)
            {
                var page = await _shell.Pipe.Call<BlocksPage>(PipeTypes.GetBlocks,
                    new BlocksQuery(_source, search, all.Count, 5000));
                // The loop ends on a null or empty page, or when the rows gathered reach the total
                // reported by the latest page.
                if (page is null || page.Items.Count == 0) break;
                all.AddRange(page.Items);
                if (all.Count >= page.Total) break;
            }

            var sb = new StringBuilder();
            sb.AppendLine(string.Join(",",
                new[] { "col.ip", "col.country", "col.source", "col.protocol", "col.blocked", "col.unblock" }
                    .Select(k => Csv(Loc.T(k)))));
            foreach (var r in all)
                sb.AppendLine(string.Join(",",
                    Csv(r.Ip), Csv(r.Country ?? ""), Csv(Loc.T("source." + r.Source)),
                    Csv(Fmt.Protocol(r)), Csv(Fmt.Date(r.BlockedUtc)), Csv(Fmt.Unblock(r))));

            // UTF8Encoding(true) writes a byte-order mark at the start of the file.
            await File.WriteAllTextAsync(dlg.FileName, sb.ToString(), new UTF8Encoding(true));
        }
        catch (PipeCallException ex) { error = ex.Message; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { error = Loc.F("err.export", ex.Message); }
        finally
        {
            // The wait cursor is cleared before any result dialog is shown.
            Mouse.OverrideCursor = null;
        }

        // The success message reports the number of exported rows and the chosen path.
        if (error is not null) _shell.ShowError(error);
        else Dialogs.Info(owner, Loc.F("csv.done", all.Count, dlg.FileName));
    }

    /// <summary>
    /// Fields with a comma, quote, CR or LF are wrapped in quotes with inner quotes doubled, so
    /// a"b,c becomes "a""b,c".
    /// </summary>
    private static string Csv(string v)
        => v.IndexOfAny([',', '"', '\n', '\r']) >= 0 ? "\"" + v.Replace("\"", "\"\"") + "\"" : v;
}
