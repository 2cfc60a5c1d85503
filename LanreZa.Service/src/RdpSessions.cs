/*
 * Lists the client IP addresses of active sessions on the local server through the Terminal
 * Services API. A server handle of zero means the current server. Each session's client-address
 * record is read, converted to an IPAddress, and dropped if it is loopback or unspecified. Every
 * buffer the API allocates, for the session list and for each query, is released in a finally
 * block, even when a session is skipped.
 */
using System.Net;
using System.Runtime.InteropServices;

namespace LanreZa.Service;

/// <summary>
/// Client addresses of active Terminal Services RDP sessions.
/// </summary>
public static class RdpSessions
{
    private const int WTSActive = 0;
    private const int WTSClientAddress = 14;
    private const int AF_INET = 2;
    private const int AF_INET6 = 23;

    /// <summary>
    /// Sequential layout matches the native session record: an int id, a string pointer and an int
    /// state. Marshal.SizeOf gives the stride used to walk the array.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct WTS_SESSION_INFO
    {
        public int SessionId;
        public nint WinStationName;
        public int State;
    }

    [DllImport("wtsapi32.dll", EntryPoint = "WTSEnumerateSessionsW", SetLastError = true)]
    private static extern bool WTSEnumerateSessions(
        nint server, int reserved, int version, out nint sessions, out int count);

    [DllImport("wtsapi32.dll", EntryPoint = "WTSQuerySessionInformationW", SetLastError = true)]
    private static extern bool WTSQuerySessionInformation(
        nint server, int sessionId, int infoClass, out nint buffer, out int bytes);

    [DllImport("wtsapi32.dll")]
    private static extern void WTSFreeMemory(nint memory);

    public static List<IPAddress> ClientAddresses()
    {
        List<IPAddress> result = [];
        // The API requires version 1. On failure no buffer was allocated, so the method returns an
        // empty list without freeing anything.
        if (!WTSEnumerateSessions(nint.Zero, 0, 1, out nint list, out int count))
            return result;
        try
        {
            int size = Marshal.SizeOf<WTS_SESSION_INFO>();
            for (int i = 0; i < count; i++)
            {
                // Element i sits at list + i * size, because the native array is contiguous.
                var info = Marshal.PtrToStructure<WTS_SESSION_INFO>(list + i * size);
                if (info.State != WTSActive)
                    continue;
                if (!WTSQuerySessionInformation(nint.Zero, info.SessionId, WTSClientAddress,
                        out nint buffer, out int bytes))
                    continue;
                try
                {
                    // A client-address record is a 4-byte family followed by a 20-byte address
                    // array, 24 bytes in all. Anything shorter cannot be read safely.
                    if (bytes < 24)
                        continue;
                    int family = Marshal.ReadInt32(buffer);
                    byte[] raw = new byte[20];
                    Marshal.Copy(buffer + 4, raw, 0, 20);
                    // Both families are read starting at byte 2 of the address array: 4 bytes for
                    // IPv4 and 16 for IPv6. Other families give null.
                    IPAddress? addr = family switch
                    {
                        AF_INET => new IPAddress(raw.AsSpan(2, 4)),
                        AF_INET6 => new IPAddress(raw.AsSpan(2, 16)),
                        _ => null
                    };
                    if (addr != null && !IPAddress.IsLoopback(addr) &&
                        !IPAddress.Any.Equals(addr) && !IPAddress.IPv6Any.Equals(addr))
                        result.Add(addr);
                }
                finally
                {
                    WTSFreeMemory(buffer);
                }
            }
        }
        finally
        {
            WTSFreeMemory(list);
        }

        return result;
    }
}
