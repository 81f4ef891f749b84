// Stand-in for IPTV providers' servers, which can't be had here: an M3U playlist host, an
// Xtream Codes panel (player_api.php), a MAC/Stalker portal and an XMLTV guide host, on
// 127.0.0.1. Every answer is computed from data.json beside it and from the request.
using System.Collections.Concurrent;
using System.Collections.Specialized;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Xml.Linq;

namespace ProviderStub;

public sealed record Group(string Id, string Name);
public sealed record Channel(int Id, int Number, string Name, string Group, string GuideId, int Minutes, string[] Schedule);
public sealed record Data(string Username, string Password, string[] Macs, string Expires, Group[] Groups, Channel[] Channels);
public sealed record Show(DateTimeOffset Start, DateTimeOffset Stop, string Title, string Desc);

public static class Program
{
    public static async Task Main(string[] args)
    {
        var port = args.Length > 0 ? int.Parse(args[0]) : 8080;
        using var server = Server.Start(port);
        Console.WriteLine($"Provider stand-in serving on http://127.0.0.1:{port} (Ctrl+C stops it)");
        await Task.Delay(Timeout.Infinite);
    }
}

public sealed class Server : IDisposable
{
    private readonly HttpListener listener = new();
    private readonly Data data;
    private readonly ConcurrentDictionary<string, bool> tokens = new();

    private Server(int port)
    {
        data = JsonSerializer.Deserialize<Data>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "data.json")),
            new JsonSerializerOptions { PropertyNameCaseInsensitive = true })!;
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
    }

    public static Server Start(int port)
    {
        var server = new Server(port);
        server.listener.Start();
        _ = server.Loop();
        return server;
    }

    public void Dispose() => listener.Close();

    private async Task Loop()
    {
        while (listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await listener.GetContextAsync(); } catch (Exception) { return; }
            _ = Task.Run(() => Handle(ctx));
        }
    }

    private void Handle(HttpListenerContext ctx)
    {
        var req = ctx.Request;
        var q = req.QueryString;
        var path = req.Url!.AbsolutePath;
        var site = $"http://{req.Url.Authority}";
        (int Status, string Type, byte[] Body) answer;
        try
        {
            answer = path switch
            {
                "/get.php" => LoggedIn(q) ? Text(Playlist(site, q["username"]!, q["password"]!), "audio/x-mpegurl") : Refused(),
                "/player_api.php" => Xtream(site, q),
                "/xmltv.php" => LoggedIn(q) ? Text(Guide(site), "application/xml") : Refused(),
                "/guide.xml" => Text(Guide(site), "application/xml"),
                "/guide.xml.gz" => (200, "application/gzip", Gzip(Guide(site))),
                "/portal.php" or "/stalker_portal/server/load.php" => Portal(site, req),
                "/logo.png" => (200, "image/png", Asset("logo.png")),
                "/stream.ts" => (200, "video/mp2t", Asset("stream.ts")),
                _ when path.StartsWith("/live/") => Live(site, path),
                _ when path.StartsWith("/ch/") && Find(path[4..]) != null => (200, "video/mp2t", Asset("stream.ts")),
                _ => (404, "text/plain", Encoding.UTF8.GetBytes("Not found.")),
            };
        }
        catch (Exception ex)
        {
            answer = (500, "text/plain", Encoding.UTF8.GetBytes(ex.Message));
        }
        try
        {
            ctx.Response.StatusCode = answer.Status;
            ctx.Response.ContentType = answer.Type;
            ctx.Response.ContentLength64 = answer.Body.Length;
            ctx.Response.OutputStream.Write(answer.Body);
            ctx.Response.Close();
        }
        catch (Exception) { } // the client went away
    }

    private bool LoggedIn(NameValueCollection q) => q["username"] == data.Username && q["password"] == data.Password;

    private static (int, string, byte[]) Refused() => (401, "text/plain", Encoding.UTF8.GetBytes("Wrong username or password."));
    private static (int, string, byte[]) Text(string s, string type) => (200, type, Encoding.UTF8.GetBytes(s));
    private static (int, string, byte[]) Json(object o) => (200, "application/json", JsonSerializer.SerializeToUtf8Bytes(o));
    private static (int, string, byte[]) Js(object o) => Json(new { js = o });
    private static byte[] Asset(string name) => File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, name));
    private Channel? Find(string? id) => data.Channels.FirstOrDefault(c => c.Id.ToString() == id);
    private static long Unix(DateTimeOffset t) => t.ToUnixTimeSeconds();
    private static string B64(string s) => Convert.ToBase64String(Encoding.UTF8.GetBytes(s));

    // The repeating schedule, laid out from the start of the current UTC day for two days.
    private static IEnumerable<Show> Schedule(Channel c)
    {
        var day = new DateTimeOffset(DateTime.UtcNow.Date, TimeSpan.Zero);
        var slot = TimeSpan.FromMinutes(c.Minutes);
        for (int i = 0; day + slot * i < day.AddDays(2); i++)
        {
            var title = c.Schedule[i % c.Schedule.Length];
            yield return new Show(day + slot * i, day + slot * (i + 1), title, $"{title} on {c.Name}.");
        }
    }

    private static IEnumerable<Show> Upcoming(Channel? c, string? count)
        => c == null ? Enumerable.Empty<Show>()
            : Schedule(c).Where(s => s.Stop > DateTimeOffset.UtcNow).Take(int.TryParse(count, out var n) ? n : 4);

    private string Playlist(string site, string user, string pass)
    {
        var sb = new StringBuilder($"#EXTM3U url-tvg=\"{site}/guide.xml\"\n");
        foreach (var c in data.Channels)
        {
            var group = data.Groups.First(g => g.Id == c.Group).Name;
            sb.Append($"#EXTINF:-1 tvg-id=\"{c.GuideId}\" tvg-name=\"{c.Name}\" tvg-chno=\"{c.Number}\" tvg-logo=\"{site}/logo.png\" group-title=\"{group}\",{c.Name}\n");
            sb.Append($"{site}/live/{user}/{pass}/{c.Id}.ts\n");
        }
        sb.Append($"#EXTINF:-1 tvg-name=\"Stand-in Movie\" group-title=\"Movies\",Stand-in Movie\n{site}/movie/{user}/{pass}/900.ts\n");
        return sb.ToString();
    }

    private string Guide(string site)
    {
        static string T(DateTimeOffset t) => t.ToString("yyyyMMddHHmmss") + " +0000";
        var tv = new XElement("tv",
            data.Channels.Select(c => new XElement("channel", new XAttribute("id", c.GuideId),
                new XElement("display-name", c.Name), new XElement("icon", new XAttribute("src", site + "/logo.png")))),
            data.Channels.SelectMany(c => Schedule(c).Select(s => new XElement("programme",
                new XAttribute("start", T(s.Start)), new XAttribute("stop", T(s.Stop)), new XAttribute("channel", c.GuideId),
                new XElement("title", s.Title), new XElement("desc", s.Desc)))));
        return "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n" + tv;
    }

    private static byte[] Gzip(string s)
    {
        using var ms = new MemoryStream();
        using (var gz = new GZipStream(ms, CompressionLevel.Fastest)) gz.Write(Encoding.UTF8.GetBytes(s));
        return ms.ToArray();
    }

    private (int, string, byte[]) Xtream(string site, NameValueCollection q)
    {
        if (!LoggedIn(q)) return Json(new { user_info = new { auth = 0 } });
        var expires = new DateTimeOffset(DateTime.Parse(data.Expires), TimeSpan.Zero);
        return q["action"] switch
        {
            null => Json(new
            {
                user_info = new
                {
                    username = data.Username, password = data.Password, auth = 1, status = "Active",
                    exp_date = Unix(expires).ToString(), max_connections = "1", allowed_output_formats = new[] { "m3u8", "ts" },
                },
                server_info = new { url = "127.0.0.1", port = new Uri(site).Port.ToString(), server_protocol = "http",
                                    timezone = "UTC", timestamp_now = Unix(DateTimeOffset.UtcNow) },
            }),
            "get_live_categories" => Json(data.Groups.Select(g => new { category_id = g.Id, category_name = g.Name, parent_id = 0 })),
            "get_live_streams" => Json(data.Channels.Select(c => new
            {
                num = c.Number, name = c.Name, stream_type = "live", stream_id = c.Id, stream_icon = site + "/logo.png",
                epg_channel_id = c.GuideId, category_id = c.Group, tv_archive = 0,
            })),
            "get_short_epg" => Json(new
            {
                epg_listings = Upcoming(Find(q["stream_id"]), q["limit"]).Select(s => new
                {
                    title = B64(s.Title), description = B64(s.Desc), start = s.Start.ToString("yyyy-MM-dd HH:mm:ss"),
                    end = s.Stop.ToString("yyyy-MM-dd HH:mm:ss"), start_timestamp = Unix(s.Start).ToString(),
                    stop_timestamp = Unix(s.Stop).ToString(),
                }),
            }),
            _ => Json(Array.Empty<object>()),
        };
    }

    private (int, string, byte[]) Live(string site, string path)
    {
        // /live/{user}/{pass}/{id}.ts or .m3u8
        var parts = path.Split('/');
        if (parts.Length != 5 || parts[2] != data.Username || parts[3] != data.Password) return Refused();
        var id = Path.GetFileNameWithoutExtension(parts[4]);
        if (Find(id) == null) return (404, "text/plain", Encoding.UTF8.GetBytes("No such channel."));
        if (parts[4].EndsWith(".m3u8"))
            return Text($"#EXTM3U\n#EXT-X-VERSION:3\n#EXT-X-TARGETDURATION:5\n#EXT-X-MEDIA-SEQUENCE:0\n#EXTINF:4.0,\n{site}/stream.ts\n#EXT-X-ENDLIST\n",
                "application/vnd.apple.mpegurl");
        return (200, "video/mp2t", Asset("stream.ts"));
    }

    private (int, string, byte[]) Portal(string site, HttpListenerRequest req)
    {
        var q = req.QueryString;
        if (q["type"] == "stb" && q["action"] == "handshake")
        {
            var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
            tokens[token] = true;
            return Js(new { token });
        }
        var auth = req.Headers["Authorization"] ?? "";
        var mac = (req.Headers["Cookie"] ?? "").Split(';').Select(p => p.Trim())
            .Where(p => p.StartsWith("mac=")).Select(p => Uri.UnescapeDataString(p[4..])).FirstOrDefault() ?? "";
        if (!auth.StartsWith("Bearer ") || !tokens.ContainsKey(auth[7..]) || !data.Macs.Contains(mac, StringComparer.OrdinalIgnoreCase))
            return (401, "text/plain", Encoding.UTF8.GetBytes("Authorization failed."));

        switch (q["type"] + "/" + q["action"])
        {
            case "stb/get_profile":
                return Js(new { id = 1, mac, sn = q["sn"], device_id = q["device_id"], stb_type = q["stb_type"], status = 0, expire_billing_date = data.Expires });
            case "itv/get_genres":
                return Js(data.Groups.Select(g => new { id = g.Id, title = g.Name }).Prepend(new { id = "*", title = "All" }));
            case "itv/get_all_channels":
                return Js(new
                {
                    total_items = data.Channels.Length,
                    data = data.Channels.Select(c => new
                    {
                        id = c.Id.ToString(), name = c.Name, number = c.Number.ToString(), cmd = $"ffmpeg http://localhost/ch/{c.Id}",
                        tv_genre_id = c.Group, logo = site + "/logo.png", xmltv_id = c.GuideId,
                    }),
                });
            case "itv/create_link":
                var cmd = q["cmd"] ?? "";
                var channel = Find(cmd[(cmd.LastIndexOf('/') + 1)..]);
                return channel == null ? Js(new { cmd = "" }) : Js(new { id = channel.Id.ToString(), cmd = $"ffmpeg {site}/ch/{channel.Id}" });
            case "itv/get_short_epg":
                return Js(Upcoming(Find(q["ch_id"]), q["size"]).Select(s => new
                {
                    ch_id = q["ch_id"], name = s.Title, descr = s.Desc, time = s.Start.ToString("yyyy-MM-dd HH:mm:ss"),
                    time_to = s.Stop.ToString("yyyy-MM-dd HH:mm:ss"), start_timestamp = Unix(s.Start), stop_timestamp = Unix(s.Stop),
                }));
            default:
                return (404, "text/plain", Encoding.UTF8.GetBytes("Unknown action."));
        }
    }
}
