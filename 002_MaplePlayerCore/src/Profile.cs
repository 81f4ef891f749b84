using System;
using System.Collections.Generic;

namespace MaplePlayer.Core;

public enum ProviderType { Xtream, M3u, Stalker }

public sealed class Profile
{
    /// <summary>
    /// A new GUID per instance; deserialised profiles overwrite it with the stored id.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string Name { get; set; } = "";
    public ProviderType Type { get; set; }
    public string Url { get; set; } = "";
    public string Username { get; set; } = "";
    public string Password { get; set; } = "";
    public string Mac { get; set; } = "";
    public string Serial { get; set; } = "";
    public string DeviceId { get; set; } = "";
    public string EpgUrl { get; set; } = "";
    // Blank sends no User-Agent at all.
    public string UserAgent { get; set; } = "";
    public string StreamFormat { get; set; } = "auto";

    public string TypeLabel => Type switch { ProviderType.M3u => "M3U playlist", ProviderType.Stalker => "MAC portal (MAG / Stalker)", _ => "Xtream Codes" };

    /// <summary>
    /// Empty when the URL isn't absolute, which makes DisplayName fall back to the type label.
    /// </summary>
    public string DisplayHost => Uri.TryCreate(Url.Trim(), UriKind.Absolute, out var u) ? u.Host : "";
    public string DisplayName => !string.IsNullOrWhiteSpace(Name) ? Name : (DisplayHost.Length > 0 ? DisplayHost : TypeLabel);

    /// <summary>
    /// A shallow copy; all fields are strings or enums, so edits to the copy don't touch the
    /// original.
    /// </summary>
    public Profile Copy() => (Profile)MemberwiseClone();

    public override string ToString() => DisplayName;
}

// A group of channels.
public sealed class Category
{
    public Category(string id, string name) { Id = id; Name = name; }
    public string Id { get; }
    public string Name { get; set; }
    // Number of channels in it.
    public int Count { get; set; }
    public override string ToString() => Name;
}

// A TV channel.
public sealed class Channel
{
    // Stable across refreshes; favourites are stored by it.
    public string Key { get; set; } = "";
    // The provider's own id, for fetching programmes.
    public string ProviderId { get; set; } = "";
    public string Name { get; set; } = "";
    public int Number { get; set; }
    // For matching schedule data.
    public string EpgId { get; set; } = "";
    public string? Logo { get; set; }
    public string CategoryId { get; set; } = "";
    // A URL to play (M3U entries).
    public string? StreamUrl { get; set; }
    // The provider's token for the stream (Stalker).
    public string? Cmd { get; set; }
    // The User-Agent to play this channel with, for playlists that need one.
    public string? UserAgent { get; set; }

    public override string ToString() => Name;
}

// One entry of a TV guide.
public sealed class Programme
{
    public DateTimeOffset Start { get; set; }
    public DateTimeOffset Stop { get; set; }
    public string Title { get; set; } = "";
    public string Description { get; set; } = "";

    public bool IsOnAt(DateTimeOffset t) => Start <= t && t < Stop;
}

public sealed class Playlist
{
    public List<Category> Categories { get; } = new();
    public List<Channel> Channels { get; } = new();

    // On-demand entries left out of a live-channel playlist.
    public int SkippedOnDemand { get; set; }

    public string ProviderEpgUrl { get; set; } = "";

    public string AccountInfo { get; set; } = "";

    // Clubs channels left without a category into one group.
    public void FillMissingCategories(string otherName)
    {
        var known = new Dictionary<string, Category>();
        foreach (var c in Categories) known.TryAdd(c.Id, c);
        foreach (var ch in Channels)
        {
            // Channels with no category are moved to the shared "__other" id.
            if (string.IsNullOrEmpty(ch.CategoryId)) ch.CategoryId = "__other";
            if (!known.ContainsKey(ch.CategoryId))
            {
                // An unknown category id becomes its own category, named by the id.
                var cat = new Category(ch.CategoryId, ch.CategoryId == "__other" ? otherName : ch.CategoryId);
                known[cat.Id] = cat;
                Categories.Add(cat);
            }
        }
        // Counts are recomputed from scratch so repeated calls stay correct.
        foreach (var c in Categories) c.Count = 0;
        foreach (var ch in Channels) if (known.TryGetValue(ch.CategoryId, out var c)) c.Count++;
        // Empty categories are dropped, then any repeated id keeps only its first entry.
        Categories.RemoveAll(c => c.Count == 0);
        var seen = new HashSet<string>();
        Categories.RemoveAll(c => !seen.Add(c.Id));
    }

    // Stops two channels sharing a Key.
    public void DedupeKeys()
    {
        var count = new Dictionary<string, int>();
        foreach (var ch in Channels)
        {
            // The second "a" becomes "a#1", the third "a#2"; the first keeps its original key.
            if (count.TryGetValue(ch.Key, out var n)) { count[ch.Key] = n + 1; ch.Key += "#" + n; }
            else count[ch.Key] = 1;
        }
    }
}
