using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace MaplePlayer.Core;

// MAC (Stalker / Ministra) portals, spoken to as a MAG set-top box.
public sealed class StalkerSource : IProviderSource
{
    private const string MagUserAgent =
        "Mozilla/5.0 (QtEmbedded; U; Linux; C) AppleWebKit/533.3 (KHTML, like Gecko) MAG200 stbapp ver: 2 rev: 250 Safari/533.3";
    private const long MaxAnswerBytes = 64L * 1024 * 1024;
    private const string Refused = "The portal refused this device. Check that the MAC address is the one your provider registered.";

    private readonly Profile profile;
    private string? token;

    public StalkerSource(Profile profile) => this.profile = profile;

    // The address as typed, e.g. http://host:8080/c/.
    private string Portal => profile.Url.Trim().Contains("://") ? profile.Url.Trim() : "http://" + profile.Url.Trim();

    // host:port/c/ leads to /portal.php; a /stalker_portal/ address to its server/load.php.
    private string Endpoint
    {
        get
        {
            var u = new Uri(Portal);
            var root = u.GetLeftPart(UriPartial.Authority);
            return u.AbsolutePath.Contains("/stalker_portal", StringComparison.OrdinalIgnoreCase)
                ? root + "/stalker_portal/server/load.php"
                : root + "/portal.php";
        }
    }

    private string UserAgent => string.IsNullOrWhiteSpace(profile.UserAgent) ? MagUserAgent : profile.UserAgent.Trim();

    private async Task<JsonElement> Call(string type, string action, string args, CancellationToken ct)
    {
        var headers = new Dictionary<string, string>
        {
            ["User-Agent"] = UserAgent,
            ["X-User-Agent"] = "Model: MAG250; Link: WiFi",
            ["Cookie"] = $"mac={Uri.EscapeDataString(profile.Mac)}; stb_lang=en; timezone=UTC",
            ["Referer"] = Portal,
        };
        if (token != null) headers["Authorization"] = "Bearer " + token;
        string text;
        try
        {
            text = await Http.GetStringAsync($"{Endpoint}?type={type}&action={action}{args}&JsHttpRequest=1-xml",
                headers, ct, MaxAnswerBytes).ConfigureAwait(false);
        }
        catch (HttpRequestException ex) when (ex.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
        {
            throw new ProviderException(Refused);
        }
        using var doc = JsonDocument.Parse(text);
        if (doc.RootElement.ValueKind != JsonValueKind.Object || !doc.RootElement.TryGetProperty("js", out var js))
            throw new ProviderException("The portal's answer wasn't understood. Check the portal address.");
        return js.Clone();
    }

    private async Task Handshake(CancellationToken ct)
    {
        token = null;
        var js = await Call("stb", "handshake", "&token=", ct).ConfigureAwait(false);
        token = js.Str("token").NullIfEmpty()
                ?? throw new ProviderException(Refused);
    }

    public async Task<Playlist> LoadAsync(CancellationToken ct)
    {
        await Handshake(ct).ConfigureAwait(false);
        // Serial and device id are worked out from the MAC when the profile leaves them empty.
        var macBytes = Encoding.ASCII.GetBytes(profile.Mac);
        var sn = profile.Serial.Length > 0 ? profile.Serial : Convert.ToHexString(MD5.HashData(macBytes))[..13];
        var device = profile.DeviceId.Length > 0 ? profile.DeviceId : Convert.ToHexString(SHA256.HashData(macBytes));
        await Call("stb", "get_profile",
            $"&hd=1&stb_type=MAG250&sn={Uri.EscapeDataString(sn)}&device_id={Uri.EscapeDataString(device)}&device_id2={Uri.EscapeDataString(device)}",
            ct).ConfigureAwait(false);

        var playlist = new Playlist();
        foreach (var g in (await Call("itv", "get_genres", "", ct).ConfigureAwait(false)).Items())
            if (g.Str("id") != "*") playlist.Categories.Add(new Category(g.Str("id"), g.Str("title")));
        var all = await Call("itv", "get_all_channels", "", ct).ConfigureAwait(false);
        var data = all.ValueKind == JsonValueKind.Object && all.TryGetProperty("data", out var d) ? d : all;
        foreach (var c in data.Items())
        {
            playlist.Channels.Add(new Channel
            {
                Key = "stb:" + c.Str("id"),
                ProviderId = c.Str("id"),
                Number = c.Int("number"),
                Name = c.Str("name"),
                EpgId = c.Str("xmltv_id").Trim(),
                Logo = c.Str("logo").NullIfEmpty(),
                CategoryId = c.Str("tv_genre_id"),
                Cmd = c.Str("cmd"),
            });
        }
        playlist.FillMissingCategories("Other");
        playlist.DedupeKeys();
        playlist.AccountInfo = $"{playlist.Channels.Count} channels";
        return playlist;
    }

    public async Task<string> ResolveStreamUrlAsync(Channel channel, CancellationToken ct)
    {
        if (token == null) await Handshake(ct).ConfigureAwait(false);
        var js = await Call("itv", "create_link", "&cmd=" + Uri.EscapeDataString(channel.Cmd ?? ""), ct).ConfigureAwait(false);
        var cmd = js.Str("cmd").Trim();
        // "ffmpeg http://…" or "auto http://…": the URL is the last word.
        var space = cmd.IndexOf(' ');
        if (space > 0 && cmd[..space] is "ffmpeg" or "auto") cmd = cmd[(space + 1)..].Trim();
        return cmd.Length > 0 ? cmd : throw new ProviderException("The portal gave no link for this channel.");
    }

    public IReadOnlyDictionary<string, string> PlaybackHeaders(Channel channel)
        => new Dictionary<string, string> { ["User-Agent"] = UserAgent, ["Referer"] = Portal };

    public IReadOnlyDictionary<string, string> GuideHeaders()
        => new Dictionary<string, string> { ["User-Agent"] = UserAgent };

    public async Task<List<Programme>> ShortEpgAsync(Channel channel, CancellationToken ct)
    {
        if (token == null) await Handshake(ct).ConfigureAwait(false);
        var js = await Call("itv", "get_short_epg", $"&ch_id={Uri.EscapeDataString(channel.ProviderId)}&size=10", ct).ConfigureAwait(false);
        return js.Items().Select(e => new Programme
        {
            Start = e.Unix("start_timestamp"),
            Stop = e.Unix("stop_timestamp"),
            Title = e.Str("name"),
            Description = e.Str("descr"),
        }).ToList();
    }
}
