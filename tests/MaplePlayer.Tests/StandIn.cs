/*
 * Gives tests one base URL for the provider server, which starts on first use. Profile builds a
 * Profile for each provider type that points at that server.
 */
using System.Net;
using System.Net.Sockets;
using MaplePlayer.Core;

namespace MaplePlayer.Tests;

// Starts the stand-in provider server once, on a free loopback port.
public static class StandIn
{
    private static readonly Lazy<string> Started = new(() =>
    {
        // Binding to port 0 lets the OS pick a free port. The listener is stopped so that the
        // server can take that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        ProviderStub.Server.Start(port);
        return $"http://127.0.0.1:{port}";
    });

    public static string Url => Started.Value;

    /// <summary>
    /// Passing good as false only changes the credential: the password for M3U and other types, or
    /// the MAC for Stalker.
    /// </summary>
    public static Profile Profile(ProviderType type, bool good = true) => type switch
    {
        ProviderType.M3u => new Profile { Type = type, Url = $"{Url}/get.php?username=demo&password={(good ? "secret" : "wrong")}&type=m3u_plus" },
        ProviderType.Stalker => new Profile { Type = type, Url = Url + "/c/", Mac = good ? "00:1A:79:00:00:01" : "00:1A:79:99:99:99" },
        _ => new Profile { Type = type, Url = Url, Username = "demo", Password = good ? "secret" : "wrong" },
    };
}
