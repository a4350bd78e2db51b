using System.Net;
using System.Net.Sockets;

namespace BRINOTRO.Tests;

/// <summary>Free loopback ports and polling, shared by the tests.</summary>
internal static class Loopback
{
    public static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        // The port is released on Stop, so another process could take it before the caller binds
        // it.
        try { return ((IPEndPoint)l.LocalEndpoint).Port; } finally { l.Stop(); }
    }

    public static async Task<bool> WaitUntilAsync(Func<bool> cond, int timeoutMs = 20_000)
    {
        var end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (DateTime.UtcNow < end) { if (cond()) return true; await Task.Delay(100); }
        // One final check after the deadline, so a condition that turns true at the last moment
        // still passes.
        return cond();
    }
}
