/*
 * Immutable records carrying preformatted display values for protocol tiles and recent-block
 * entries.
 */
using System.ServiceProcess;
using System.Windows.Media;
using LanreZa.Core;
using LanreZa.Core.Ipc;

namespace LanreZa.Manager;

public sealed record ProtocolTile(Protocol Protocol, string Name,
    Brush Dot, Brush TextBrush, string Tooltip);

public sealed record RecentBlock(string Ip, string Detail, string When);
