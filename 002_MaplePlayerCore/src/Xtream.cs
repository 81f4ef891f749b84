using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace MaplePlayer.Core;

// Xtream Codes panels: player_api.php with the user's login.
public sealed class XtreamSource : IProviderSource
{
    /// <summary>
    /// Cap on one player_api answer: 64 × 1024 × 1024 = 67,108,864 bytes. Http.GetStringAsync
    /// throws a "too large" ProviderException past it, so a huge stream list fails instead of being
    /// read whole.
    /// </summary>
    private const long MaxAnswerBytes = 64L * 1024 * 1024;

    private readonly Profile profile;
    // From user_info; "auto" streams take ts unless the server leaves it out.
    private string[] formats = Array.Empty<string>();

    public XtreamSource(Profile profile) => this.profile = profile;

    private string Server => profile.Url.Trim().TrimEnd('/');
    private string Login => $"username={Uri.EscapeDataString(profile.Username)}&password={Uri.EscapeDataString(profile.Password)}";

    private Dictionary<string, string> Headers()
    {
        var h = new Dictionary<string, string>();
        if (!string.IsNullOrWhiteSpace(profile.UserAgent)) h["User-Agent"] = profile.UserAgent.Trim();
        return h;
    }

    /// <summary>
    /// The action is pasted straight after the login, so it must be empty or start with "&amp;".
    /// The root is cloned because the JsonDocument is disposed on return.
    /// </summary>
    private async Task<JsonElement> Api(string action, CancellationToken ct)
    {
        var text = await Http.GetStringAsync($"{Server}/player_api.php?{Login}{action}", Headers(), ct, MaxAnswerBytes).ConfigureAwait(false);
        using var doc = JsonDocument.Parse(text);
        return doc.RootElement.Clone();
    }

    public async Task<Playlist> LoadAsync(CancellationToken ct)
    {
        var root = await Api("", ct).ConfigureAwait(false);
        // An answer that isn't an object, or has no user_info, leaves user as default. Only an
        // auth value of "1" counts as accepted.
        var user = root.ValueKind == JsonValueKind.Object && root.TryGetProperty("user_info", out var u) ? u : default;
        if (user.Str("auth") != "1")
            throw new ProviderException("The provider refused the login. Check the username and password.");
        // These formats feed the "auto" choice in ResolveStreamUrlAsync. Before LoadAsync has run
        // they are empty, which picks ts.
        formats = user.TryGetProperty("allowed_output_formats", out var f) ? f.Items().Select(x => x.ToString()).ToArray() : Array.Empty<string>();

        var playlist = new Playlist { ProviderEpgUrl = $"{Server}/xmltv.php?{Login}" };
        foreach (var c in (await Api("&action=get_live_categories", ct).ConfigureAwait(false)).Items())
            playlist.Categories.Add(new Category(c.Str("category_id"), c.Str("category_name")));
        foreach (var s in (await Api("&action=get_live_streams", ct).ConfigureAwait(false)).Items())
        {
            var id = s.Str("stream_id");
            playlist.Channels.Add(new Channel
            {
                Key = "xc:" + id,
                ProviderId = id,
                Number = s.Int("num"),
                Name = s.Str("name"),
                EpgId = s.Str("epg_channel_id").Trim(),
                Logo = s.Str("stream_icon").NullIfEmpty(),
                CategoryId = s.Str("category_id"),
            });
        }
        // This must run after every channel is added. Channels with an empty category id go under
        // "Other", and unknown ids get a category named after the id.
        playlist.FillMissingCategories("Other");
        // Repeated keys are renamed in order, so "a", "a", "a" become "a", "a#1", "a#2".
        playlist.DedupeKeys();
        playlist.AccountInfo = $"{playlist.Channels.Count} channels";
        // exp_date is Unix seconds sent as a string. An unparsable value or 0 leaves the expiry
        // out of AccountInfo.
        if (long.TryParse(user.Str("exp_date"), out var exp) && exp > 0)
            playlist.AccountInfo += ", expires " + DateTimeOffset.FromUnixTimeSeconds(exp).ToLocalTime().ToString("d MMM yyyy");
        return playlist;
    }

    public Task<string> ResolveStreamUrlAsync(Channel channel, CancellationToken ct)
    {
        // Any value other than "ts" or "m3u8" takes this branch. If the server lists no formats or
        // lists ts, the stream is ts. A list of only ["m3u8"] gives m3u8.
        var ext = profile.StreamFormat switch
        {
            "ts" => "ts",
            "m3u8" => "m3u8",
            _ => formats.Length == 0 || formats.Contains("ts") ? "ts" : "m3u8",
        };
        // The login sits in the path, so each part is escaped on its own.
        return Task.FromResult($"{Server}/live/{Uri.EscapeDataString(profile.Username)}/{Uri.EscapeDataString(profile.Password)}/{channel.ProviderId}.{ext}");
    }

    public IReadOnlyDictionary<string, string> PlaybackHeaders(Channel channel) => Headers();

    public IReadOnlyDictionary<string, string> GuideHeaders() => Headers();

    public async Task<List<Programme>> ShortEpgAsync(Channel channel, CancellationToken ct)
    {
        // limit=10 asks for at most ten listings.
        var root = await Api($"&action=get_short_epg&stream_id={Uri.EscapeDataString(channel.ProviderId)}&limit=10", ct).ConfigureAwait(false);
        if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("epg_listings", out var list)) return new();
        return list.Items().Select(e => new Programme
        {
            Start = e.Unix("start_timestamp"),
            Stop = e.Unix("stop_timestamp"),
            Title = Base64(e.Str("title")),
            Description = Base64(e.Str("description")),
        }).ToList();
    }

    /// <summary>
    /// Titles and descriptions arrive base64-encoded. A value that isn't valid base64 makes
    /// FromBase64String throw, which fails the whole short-guide call.
    /// </summary>
    private static string Base64(string s) => Encoding.UTF8.GetString(Convert.FromBase64String(s));
}
