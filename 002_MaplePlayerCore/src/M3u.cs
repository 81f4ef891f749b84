/*
 * Downloads an M3U playlist and turns it into categories and live channels. M3uSource.LoadAsync
 * fetches the text with the profile's headers and checks that it looks like a playlist, then hands
 * it to M3uParser.Parse. The parser reads line by line, remembering details from #EXTINF, #EXTGRP
 * and #EXTVLCOPT lines until a line not starting with '#' supplies the URL. That URL line either
 * becomes a channel or is counted as skipped on-demand content, and the remembered details are
 * then cleared. Playback uses the URL exactly as written in the playlist, with the channel's own
 * User-Agent taking precedence over the profile's.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace MaplePlayer.Core;

public sealed class M3uSource : IProviderSource
{
    /// <summary>
    /// 256 MiB, that is 268,435,456 bytes, passed to Http.GetStringAsync as the download limit.
    /// </summary>
    private const long MaxPlaylistBytes = 256L * 1024 * 1024;

    private readonly Profile profile;

    public M3uSource(Profile profile) => this.profile = profile;

    private Dictionary<string, string> Headers()
    {
        // A new dictionary on every call, so PlaybackHeaders can change its copy without affecting
        // GuideHeaders.
        var h = new Dictionary<string, string>();
        if (!string.IsNullOrWhiteSpace(profile.UserAgent)) h["User-Agent"] = profile.UserAgent.Trim();
        return h;
    }

    // Loads the whole playlist and keeps the live channels.
    public async Task<Playlist> LoadAsync(CancellationToken ct)
    {
        var text = await Http.GetStringAsync(profile.Url.Trim(), Headers(), ct, MaxPlaylistBytes).ConfigureAwait(false);
        // A playlist passes if it starts with #EXTM3U after leading whitespace or has #EXTINF
        // anywhere, so files without the header are still accepted.
        if (!text.TrimStart().StartsWith("#EXTM3U", StringComparison.Ordinal) && !text.Contains("#EXTINF"))
            throw new ProviderException("That link didn't return an M3U playlist. Check the address.");

        var playlist = M3uParser.Parse(new StringReader(text));
        // SkippedOnDemand separates a playlist that held only movies and shows from one that was
        // empty.
        if (playlist.Channels.Count == 0)
            throw new ProviderException(playlist.SkippedOnDemand > 0
                ? "The playlist only has movies and shows. This version plays live channels."
                : "The playlist loaded but has no channels in it.");

        playlist.AccountInfo = $"{playlist.Channels.Count} channels";
        return playlist;
    }

    public Task<string> ResolveStreamUrlAsync(Channel channel, CancellationToken ct)
        => Task.FromResult(channel.StreamUrl ?? throw new ProviderException("This channel has no stream link."));

    public IReadOnlyDictionary<string, string> PlaybackHeaders(Channel channel)
    {
        var h = Headers();
        // A User-Agent set by a channel's #EXTVLCOPT line replaces the profile's value.
        if (!string.IsNullOrEmpty(channel.UserAgent)) h["User-Agent"] = channel.UserAgent;
        return h;
    }

    public IReadOnlyDictionary<string, string> GuideHeaders() => Headers();

    /// <summary>
    /// M3U sources supply no per-channel guide, so this is always an empty list.
    /// </summary>
    public Task<List<Programme>> ShortEpgAsync(Channel channel, CancellationToken ct)
        => Task.FromResult(new List<Programme>());
}

public static class M3uParser
{
    // Stop past most real playlists.
    private const int MaxChannels = 200_000;
    /// <summary>
    /// Matches key="value" pairs whose key is letters, digits, '_' or '-'; a value cannot contain a
    /// double quote.
    /// </summary>
    private static readonly Regex Attr = new(@"([A-Za-z0-9_-]+)\s*=\s*""([^""]*)""", RegexOptions.Compiled);

    public static Playlist Parse(TextReader reader)
    {
        var playlist = new Playlist();
        var catsByName = new Dictionary<string, Category>();
        // Details of the entry in progress; they stay set until a URL line uses them or the next
        // #EXTINF replaces them.
        Dictionary<string, string>? attrs = null;
        string? title = null;
        string? group = null;
        string? userAgent = null;
        int index = 0;
        bool first = true;
        string? line;
        while ((line = reader.ReadLine()) != null)
        {
            // A byte-order mark is stripped from the first line only, so "#EXTM3U" is still
            // recognised.
            if (first) { line = line.TrimStart('\uFEFF'); first = false; }
            line = line.Trim();
            if (line.Length == 0) continue;

            if (line.StartsWith("#EXTM3U", StringComparison.Ordinal))
            {
                var a = Attributes(line);
                var url = FirstNonEmpty(a.GetValueOrDefault("url-tvg"), a.GetValueOrDefault("x-tvg-url"), a.GetValueOrDefault("tvg-url"));
                // Only the first of a comma-separated list of guide URLs is kept.
                if (url != null) playlist.ProviderEpgUrl = url.Split(',')[0].Trim();
            }
            else if (line.StartsWith("#EXTINF", StringComparison.Ordinal))
            {
                // #EXTINF:-1 attrs, Title
                int colon = line.IndexOf(':');
                var rest = colon < 0 ? "" : line[(colon + 1)..];
                // For 'EXTINF:-1 group-title="News, UK",BBC One' the comma inside the quotes is
                // skipped, so the title is "BBC One".
                int comma = CommaOutsideQuotes(rest);
                var attrPart = comma >= 0 ? rest[..comma] : rest;
                title = comma >= 0 ? rest[(comma + 1)..].Trim() : "";
                attrs = Attributes(attrPart);
                // Any #EXTGRP or #EXTVLCOPT details must come after their #EXTINF, because each
                // new #EXTINF clears them.
                group = null;
                userAgent = null;
            }
            else if (line.StartsWith("#EXTGRP:", StringComparison.Ordinal))
            {
                // Offset 8 is the length of "#EXTGRP:".
                group = line[8..].Trim();
            }
            else if (line.StartsWith("#EXTVLCOPT:", StringComparison.Ordinal))
            {
                // Offsets 11 and 16 are the lengths of "#EXTVLCOPT:" and "http-user-agent=".
                var opt = line[11..].Trim();
                if (opt.StartsWith("http-user-agent=", StringComparison.OrdinalIgnoreCase))
                    userAgent = opt[16..].Trim();
            }
            else if (!line.StartsWith('#'))
            {
                // The URL line of an entry.
                attrs ??= new Dictionary<string, string>();
                // The name comes from the title, then tvg-name, then "Channel N", where N is the
                // number of live channels so far plus one.
                var name = string.IsNullOrEmpty(title) ? attrs.GetValueOrDefault("tvg-name") ?? "" : title;
                if (string.IsNullOrEmpty(name)) name = "Channel " + (index + 1);
                // A group-title attribute takes priority over #EXTGRP, and blank values count as
                // missing.
                var categoryName = FirstNonEmpty(attrs.GetValueOrDefault("group-title"), group) ?? "Uncategorised";

                if (IsOnDemand(line, attrs.GetValueOrDefault("tvg-type")))
                {
                    playlist.SkippedOnDemand++;
                }
                else
                {
                    // Categories keep the order in which they first appear, with the id "g:" plus
                    // the name.
                    if (!catsByName.TryGetValue(categoryName, out var cat))
                    {
                        cat = new Category("g:" + categoryName, categoryName);
                        catsByName[categoryName] = cat;
                        playlist.Categories.Add(cat);
                    }
                    // Identical category and name pairs give the same Key here; DedupeKeys adds
                    // suffixes to them afterwards.
                    playlist.Channels.Add(new Channel
                    {
                        Key = $"m3u:{categoryName}|{name}",
                        Name = name,
                        StreamUrl = line,
                        CategoryId = cat.Id,
                        Logo = EmptyToNull(attrs.GetValueOrDefault("tvg-logo")),
                        EpgId = (attrs.GetValueOrDefault("tvg-id") ?? "").Trim(),
                        UserAgent = userAgent,
                        Number = int.TryParse(attrs.GetValueOrDefault("tvg-chno"), out var n) ? n : index + 1,
                    });

                    index++;
                    // Only live channels count toward MaxChannels, so skipped on-demand entries
                    // never stop the loop.
                    if (index >= MaxChannels) break;
                }
                // The reset stops a later URL line that has no #EXTINF from reusing this entry's
                // title or attributes.
                attrs = null;
                title = null;
                group = null;
                userAgent = null;
            }
        }

        // Channel counts are filled in per category and categories left empty are removed.
        playlist.FillMissingCategories("Uncategorised");
        playlist.DedupeKeys();
        return playlist;
    }

    // tvg-type decides when present; otherwise the URL path does.
    internal static bool IsOnDemand(string url, string? tvgType)
    {
        if (tvgType != null)
        {
            // The check ignores case, and any other tvg-type value falls through to the URL test.
            var t = tvgType.Trim().ToLowerInvariant();
            if (t is "movie" or "movies" or "vod" or "series" or "show" or "episode") return true;
            if (t == "live") return false;
        }
        var path = url.ToLowerInvariant();
        int q = path.IndexOf('?');
        var clean = q >= 0 ? path[..q] : path;
        return clean.Contains("/movie/") || clean.Contains("/movies/") || clean.Contains("/series/");
    }

    internal static Dictionary<string, string> Attributes(string s)
    {
        var d = new Dictionary<string, string>();
        // Keys are lowercased, and if an attribute repeats the later value wins.
        foreach (Match m in Attr.Matches(s)) d[m.Groups[1].Value.ToLowerInvariant()] = m.Groups[2].Value;
        return d;
    }

    internal static int CommaOutsideQuotes(string s)
    {
        bool q = false;
        for (int i = 0; i < s.Length; i++)
        {
            // Each quote toggles the inside-quotes state; the result is the index of the first
            // comma outside quotes, or -1 if there is none.
            if (s[i] == '"') q = !q;
            else if (s[i] == ',' && !q) return i;
        }
        return -1;
    }

    /// <summary>
    /// Whitespace-only values count as empty, and the value returned is trimmed.
    /// </summary>
    private static string? FirstNonEmpty(params string?[] v) => v.FirstOrDefault(x => !string.IsNullOrWhiteSpace(x))?.Trim();
    private static string? EmptyToNull(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
}
