/*
 * Turns block entries into display rows for a grid and provides source filter options whose labels
 * can show per-source counts. BlockRow.From maps each entry's source to a colour tone and formats
 * its fields. SourceOption builds its Name from the status counts and raises a change notice so
 * that bound controls redraw.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using LanreZa.Core;
using LanreZa.Core.Ipc;

namespace LanreZa.Manager;

public sealed record BlockRow(
    string Ip,
    string Country,
    string Source,
    Brush SourceBg,
    Brush SourceFg,
    string Protocol,
    string BlockDate,
    string UnblockDate,
    BlockEntry Entry)
{
    public static BlockRow From(BlockEntry e)
    {
        // Any source other than Cloud or GeoIP, including Local, uses the red tone.
        var tone = e.Source switch
        {
            BlockSource.Cloud => "Accent",
            BlockSource.GeoIP => "Green",
            _ => "Red"
        };
        // Background and foreground come from a "Soft" resource and the plain tone, so GeoIP gives
        // "GreenSoft" and "Green".
        return new(
            e.Ip,
            e.Country ?? "",
            Loc.T("source." + e.Source),
            Fmt.Res(tone == "Accent" ? "AccentSoft" : tone + "Soft"),
            Fmt.Res(tone),
            Fmt.Protocol(e),
            Fmt.Date(e.BlockedUtc),
            Fmt.Unblock(e),
            e);
    }
}

public sealed class SourceOption : INotifyPropertyChanged
{
    public SourceOption(BlockSource? source)
    {
        Source = source;
        // Name stays empty until Refresh is called.
        Name = "";
    }

    public BlockSource? Source { get; }
    public string Name { get; private set; }

    public event PropertyChangedEventHandler? PropertyChanged;

    public void Refresh(StatusDto? status)
    {
        // Any source not listed here falls back to the "all" label.
        var key = Source switch
        {
            null => "tab.all",
            BlockSource.Local => "tab.local",
            BlockSource.Cloud => "tab.cloud",
            BlockSource.GeoIP => "tab.geoip",
            _ => "tab.all"
        };

        var label = Loc.T(key);

        // With no status there is no count. "All" sums every source, and a single source missing
        // from Counts counts as 0. For example, Counts {Local: 3, Cloud: 5} gives All 8 and GeoIP
        // 0.
        int? count = status is null
            ? null
            : Source is null
                ? status.Counts.Values.Sum()
                : status.Counts.GetValueOrDefault(Source.Value);

        Name = count is { } n ? Loc.F("filter.item", label, n) : label;
        // Name has a private setter with no notification, so the change is raised here for
        // bindings to pick up.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Name)));
    }
}
