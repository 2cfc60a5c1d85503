using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using LanreZa.Core.Ipc;

namespace LanreZa.Manager;

/// <summary>One address in detail (GetIpDetail): its country, whether it is whitelisted, its blocks and
/// its recent failed logins.</summary>
public sealed class IpDetailWindow : Window
{
    private readonly StackPanel _body = new() { Margin = new Thickness(20) };

    public IpDetailWindow(MainWindow shell, string ip)
    {
        Owner = shell;
        Title = Loc.F("detail.title", ip);
        Width = 680;
        Height = 560;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        SetResourceReference(BackgroundProperty, "WindowBg");
        Content = new ScrollViewer { Content = _body };
        Loaded += async (_, _) =>
        {
            try { Fill((await shell.Pipe.Call<IpDetailDto>(PipeTypes.GetIpDetail, ip))!); }
            catch (PipeCallException ex) { Add(new TextBlock { Text = ex.Message, TextWrapping = TextWrapping.Wrap }); }
        };
    }

    private void Fill(IpDetailDto d)
    {
        var title = new TextBlock { Text = d.Ip, FontSize = 20, FontWeight = FontWeights.Bold };
        title.SetResourceReference(TextBlock.FontFamilyProperty, "MonoFont");
        Add(title);
        Add(new TextBlock
        {
            Text = (string)((IValueConverter)FindResource("CountryDisplay")).Convert(d.Country, typeof(string), null, null!),
            Margin = new Thickness(0, 4, 0, 0),
        });
        if (d.Whitelisted) Add(new TextBlock { Text = Loc.T("detail.whitelisted"), Margin = new Thickness(0, 8, 0, 0) });

        Add(Heading("detail.blocks"));
        Add(Grid(d.Blocks, ("col.source", "Source", false), ("col.protocol", "Protocol", false),
            ("col.blocked", "BlockedUtc", true), ("col.unblock", "UnblockUtc", true)));
        Add(Heading("detail.attempts"));
        Add(Grid(d.Attempts, ("col.time", "TimeUtc", true), ("col.protocol", "Protocol", false), ("col.user", "User", false)));

        var close = new Button { Content = Loc.T("common.close"), Padding = new Thickness(14, 6, 14, 6), Margin = new Thickness(0, 16, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Right, IsCancel = true };
        close.SetResourceReference(StyleProperty, "GhostButton");
        close.Click += (_, _) => Close();
        Add(close);
    }

    private void Add(UIElement e) => _body.Children.Add(e);

    private static TextBlock Heading(string key) =>
        new() { Text = Loc.T(key), FontSize = 14, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 16, 0, 6) };

    private DataGrid Grid(System.Collections.IEnumerable rows, params (string Header, string Path, bool Time)[] columns)
    {
        var grid = new DataGrid { ItemsSource = rows, AutoGenerateColumns = false, IsReadOnly = true, HeadersVisibility = DataGridHeadersVisibility.Column, MaxHeight = 220 };
        foreach (var (header, path, time) in columns)
            grid.Columns.Add(new DataGridTextColumn
            {
                Header = Loc.T(header),
                Binding = new Binding(path) { Converter = time ? (IValueConverter)FindResource("LocalTime") : null },
            });
        return grid;
    }
}
