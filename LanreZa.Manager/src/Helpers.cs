using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using LanreZa.Core;

namespace LanreZa.Manager;

/// <summary>A page the shell hosts; Reload fetches its data again.</summary>
public interface IPage
{
    Task Reload();
}

/// <summary>An entry of the Activity page's protocol filter; a null protocol means all.</summary>
public sealed class ProtocolOption : INotifyPropertyChanged
{
    public ProtocolOption(Protocol? protocol)
    {
        Protocol = protocol;
        Refresh();
    }

    public Protocol? Protocol { get; }
    public string Name { get; private set; } = "";

    public event PropertyChangedEventHandler? PropertyChanged;

    public void Refresh()
    {
        Name = Protocol is { } p ? ProtocolInfo.Get(p).DisplayName : Loc.T("activity.allProtocols");
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Name)));
    }
}

/// <summary>One row of the Activity page.</summary>
public sealed record AttemptRow(DateTime TimeUtc, string Time, string Ip, string Country, string Protocol, string User);

/// <summary>Display formats shared by the pages.</summary>
public static class Fmt
{
    public static string DateSec(DateTime utc) => utc.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.CurrentCulture);
    public static string Date(DateTime utc) => utc.ToLocalTime().ToString("yyyy-MM-dd HH:mm", CultureInfo.CurrentCulture);
    public static string Unblock(BlockEntry e) => e.UnblockUtc is { } u ? Date(u) : Loc.T("blocks.permanent");
    public static string Protocol(BlockEntry e) => e.Protocol is { } p ? ProtocolInfo.Get(p).DisplayName : Loc.T("blocks.manual");
    public static Brush Res(string key) => (Brush)Application.Current.FindResource(key);
}

public static class Dialogs
{
    public static bool Confirm(Window? owner, string text) =>
        Show(owner, text, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;

    public static void Info(Window? owner, string text) =>
        Show(owner, text, MessageBoxButton.OK, MessageBoxImage.Information);

    public static void Error(Window? owner, string text) =>
        Show(owner, text, MessageBoxButton.OK, MessageBoxImage.Error);

    private static MessageBoxResult Show(Window? owner, string text, MessageBoxButton buttons, MessageBoxImage image) =>
        owner is null
            ? MessageBox.Show(text, Loc.T("app.title"), buttons, image)
            : MessageBox.Show(owner, text, Loc.T("app.title"), buttons, image);
}

/// <summary>A two-letter country code shown with its English name, a dash when unknown.</summary>
public sealed class CountryDisplayConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is not string { Length: 2 } code) return "—";
        try { return $"{new RegionInfo(code).EnglishName} ({code})"; }
        catch (ArgumentException) { return code; }
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}

/// <summary>A UTC time shown in local time; empty for none.</summary>
public sealed class LocalTimeConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is DateTime utc ? Fmt.Date(utc) : "";

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
