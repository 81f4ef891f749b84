/*
 * Exercises MaplePlayer.Core without any window. ProviderTests build a source from StandIn.Profile
 * through ProviderFactory for each provider type, load channels and categories, resolve and open a
 * stream, and read the short guide. They also check that failures turn into readable text through
 * Http.Friendly. RuleTests cover the M3U parser, category filling and key de-duplication in
 * Playlist, the encrypted ProfileStore file, MAC normalisation and Urls.Redact.
 */
using System.Security.Cryptography;
using MaplePlayer.Core;
using Xunit;

namespace MaplePlayer.Tests;

public class ProviderTests
{
    [Theory]
    [InlineData(ProviderType.M3u)]
    [InlineData(ProviderType.Xtream)]
    [InlineData(ProviderType.Stalker)]
    public async Task EachKindLoadsAndPlays(ProviderType type)
    {
        var source = ProviderFactory.Create(StandIn.Profile(type));
        // default is an empty CancellationToken, so the load is never cancelled.
        var list = await source.LoadAsync(default);

        Assert.Equal(new[] { "Maple News", "City News 24", "Hockey Night", "Cartoon Time" }, list.Channels.Select(c => c.Name));
        Assert.Equal(new[] { "News", "Sport", "Kids" }, list.Categories.Select(c => c.Name));
        Assert.Equal(2, list.Categories[0].Count);
        var news = list.Channels[0];
        // The guide id and channel number must come through the same way for all three provider
        // types.
        Assert.Equal(("news.maple", 1), (news.EpgId, news.Number));
        Assert.StartsWith("4 channels", list.AccountInfo);

        var url = await source.ResolveStreamUrlAsync(news, default);
        // Opens the resolved URL with the channel's playback headers and a 10 second timeout.
        // Reading one byte is enough to show that real stream data arrives.
        await using var stream = await Http.OpenAsync(url, source.PlaybackHeaders(news), TimeSpan.FromSeconds(10), default);
        var head = new byte[1];
        Assert.Equal(1, await stream.ReadAsync(head));
        Assert.Equal(0x47, head[0]); // an MPEG-TS sync byte

        var guide = await source.ShortEpgAsync(news, default);
        // An M3u source has no short guide, so its result is empty. The other types must list a
        // programme airing now that has a title.
        if (type == ProviderType.M3u) Assert.Empty(guide);
        else Assert.Contains(guide, p => p.IsOnAt(DateTimeOffset.Now) && p.Title.Length > 0);
    }

    [Theory]
    [InlineData(ProviderType.M3u, "refused access (HTTP 401)")]
    [InlineData(ProviderType.Xtream, "refused the login")]
    [InlineData(ProviderType.Stalker, "refused this device")]
    public async Task WrongLoginOrMacIsRefusedReadably(ProviderType type, string message)
    {
        // good: false gives a profile with a wrong login or MAC, and each provider type must
        // report that in its own words.
        var profile = StandIn.Profile(type, good: false);
        var ex = await Assert.ThrowsAnyAsync<Exception>(() => ProviderFactory.Create(profile).LoadAsync(default));
        Assert.Contains(message, Http.Friendly(ex));
    }

    [Fact]
    public async Task XtreamStreamFormatAndExpiry()
    {
        var profile = StandIn.Profile(ProviderType.Xtream);
        var source = ProviderFactory.Create(profile);
        var list = await source.LoadAsync(default);
        Assert.Contains("expires", list.AccountInfo);
        Assert.EndsWith("/xmltv.php?username=demo&password=secret", list.ProviderEpgUrl);
        Assert.EndsWith("/live/demo/secret/101.ts", await source.ResolveStreamUrlAsync(list.Channels[0], default));
        profile.StreamFormat = "m3u8";
        Assert.EndsWith("/101.m3u8", await source.ResolveStreamUrlAsync(list.Channels[0], default));
    }

    [Fact]
    public async Task UnreachableServerAndBadAnswersReadWell()
    {
        // Nothing listens on port 1 of the loopback address, so the connection fails and is
        // reported as unreachable.
        var down = new Profile { Url = "http://127.0.0.1:1", Username = "a", Password = "b" };
        Assert.Contains("can't be reached", Http.Friendly(await Assert.ThrowsAnyAsync<Exception>(() => ProviderFactory.Create(down).LoadAsync(default))));
        // The XML guide is served where a playlist is expected, and the parser must reject it as
        // not an M3U.
        var html = new Profile { Type = ProviderType.M3u, Url = StandIn.Url + "/guide.xml" };
        Assert.Contains("didn't return an M3U playlist", Http.Friendly(await Assert.ThrowsAnyAsync<Exception>(() => ProviderFactory.Create(html).LoadAsync(default))));
        var wrongPath = new Profile { Url = StandIn.Url + "/nothing", Username = "demo", Password = "secret" };
        Assert.Contains("HTTP 404", Http.Friendly(await Assert.ThrowsAnyAsync<Exception>(() => ProviderFactory.Create(wrongPath).LoadAsync(default))));
    }

    [Fact]
    public async Task HttpRefusesABodyOverTheCap()
    {
        // The final argument is a 1000 byte cap; the guide is longer, so the read stops with a
        // ProviderException.
        var ex = await Assert.ThrowsAsync<ProviderException>(() => Http.GetStringAsync(StandIn.Url + "/guide.xml", null, default, 1000));
        Assert.Contains("too large", ex.Message);
    }
}

public class RuleTests
{
    [Fact]
    public void M3uParserRules()
    {
        // The text starts with a byte order mark and gives two guide links; only the first is
        // kept. The first entry has both a title and tvg-name, the second only tvg-name, the third
        // neither. The last two are a movie path and a series entry.
        var text = "\uFEFF#EXTM3U url-tvg=\"http://g/a.xml, http://g/b.xml\"\n" +
                   "#EXTINF:-1 tvg-name=\"Named\" group-title=\"News, Local\",Title Wins\n#EXTGRP:Ignored\nhttp://s/1\n" +
                   "#EXTINF:-1 tvg-name=\"From Tag\",\n#EXTGRP:Grouped\n#EXTVLCOPT:http-user-agent=Box/1\nhttp://s/2\n" +
                   "#EXTINF:-1,\nhttp://s/3\n" +
                   "#EXTINF:-1,A Film\nhttp://s/movie/9.mp4\n" +
                   "#EXTINF:-1 tvg-type=\"series\",A Show\nhttp://s/4\n";
        var p = M3uParser.Parse(new StringReader(text));

        Assert.Equal("http://g/a.xml", p.ProviderEpgUrl);
        // The title after the comma wins over tvg-name, and an empty title falls back to tvg-name.
        // With neither, the name comes from the position, so the third entry is "Channel 3".
        Assert.Equal(new[] { "Title Wins", "From Tag", "Channel 3" }, p.Channels.Select(c => c.Name));
        // group-title wins over #EXTGRP, even when it contains a comma. A channel with no group
        // goes to "Uncategorised".
        Assert.Equal(new[] { "News, Local", "Grouped", "Uncategorised" }, p.Categories.Select(c => c.Name));
        Assert.Equal(new string?[] { null, "Box/1", null }, p.Channels.Select(c => c.UserAgent));
        // The movie path and the series tvg-type are both counted as skipped on-demand entries
        // instead of becoming channels.
        Assert.Equal(2, p.SkippedOnDemand);
        var playback = new M3uSource(new Profile { UserAgent = "Mine" }).PlaybackHeaders(p.Channels[1]);
        // The channel's own #EXTVLCOPT user agent overrides the profile's "Mine".
        Assert.Equal("Box/1", playback["User-Agent"]);
    }

    [Fact]
    public void PlaylistFillsCategoriesAndDedupesKeys()
    {
        var p = new Playlist();
        p.Categories.Add(new Category("1", "News"));
        p.Categories.Add(new Category("9", "Empty"));
        foreach (var (key, cat) in new[] { ("a", "1"), ("a", ""), ("b", "7"), ("a", "1") })
            p.Channels.Add(new Channel { Key = key, CategoryId = cat });
        // Called twice to show it is idempotent. The blank category goes to "__other" once, and
        // the unknown id "7" becomes a category named after itself.
        p.FillMissingCategories("Other");
        p.FillMissingCategories("Other");
        p.DedupeKeys();

        // The unused category "9" is gone, and News counts the two channels with id "1".
        Assert.Equal(new[] { ("1", "News", 2), ("__other", "Other", 1), ("7", "7", 1) },
            p.Categories.Select(c => (c.Id, c.Name, c.Count)));
        // The first "a" keeps its key, and later duplicates get #1 and #2 in order of appearance.
        Assert.Equal(new[] { "a", "a#1", "b", "a#2" }, p.Channels.Select(c => c.Key));
    }

    [Fact]
    public void ProfileStoreKeepsDataEncryptedAndSetsAsideAnUnreadableFile()
    {
        var folder = Path.Combine(Path.GetTempPath(), "maple-" + Guid.NewGuid());
        var store = new ProfileStore(folder);
        var data = new AppData { LastProfileId = "p1", Volume = 35 };
        data.Profiles.Add(new Profile { Id = "p1", Type = ProviderType.Stalker, Password = "hunter2", Mac = "00:1A:79:00:00:01" });
        data.Favourites["p1"] = new() { "xc:101" };
        store.Save(data);

        var file = Path.Combine(folder, "profiles.dat");
        // The password must not appear as plain text in the saved file.
        Assert.DoesNotContain("hunter2", File.ReadAllText(file));
        var back = store.Load();
        Assert.Equal(("p1", 35, ProviderType.Stalker, "hunter2"), (back.LastProfileId, back.Volume, back.Profiles[0].Type, back.Profiles[0].Password));
        Assert.Equal("xc:101", back.Favourites["p1"].Single());

        // Random bytes can't be read back, so Load returns no profiles and keeps the bad file
        // aside as profiles.dat.unreadable.
        File.WriteAllBytes(file, RandomNumberGenerator.GetBytes(64));
        Assert.Empty(store.Load().Profiles);
        Assert.True(File.Exists(file + ".unreadable"));
        // A short file of ten zero bytes must also load as empty instead of throwing.
        File.WriteAllBytes(file, new byte[10]);
        Assert.Empty(store.Load().Profiles);
        Directory.Delete(folder, true);
    }

    [Fact]
    public void MacAddressNormalizesOrRejects()
    {
        // Spaces are trimmed, dashes become colons and hex is uppercased. Twelve bare hex digits
        // are grouped in pairs.
        Assert.Equal("00:1A:79:12:34:56", MacAddress.Normalize(" 00-1a-79-12-34-56 "));
        Assert.Equal("00:1A:79:12:34:56", MacAddress.Normalize("001a79123456"));
        // Five groups are too few and G is not hex, so both give null.
        Assert.Null(MacAddress.Normalize("00:1A:79:12:34"));
        Assert.Null(MacAddress.Normalize("00:1A:79:12:34:5G"));
        // A random MAC keeps the 00:1A:79 prefix and adds three random uppercase hex bytes.
        Assert.Matches("^00:1A:79(:[0-9A-F]{2}){3}$", MacAddress.RandomMag());
    }

    [Fact]
    public void RedactTakesOutTheLogin()
    {
        var p = new Profile { Username = "demo", Password = "p@ss", Mac = "00:1A:79:00:00:01" };
        // The password appears URL-encoded and the MAC in lowercase, so Redact must match both
        // forms against the profile's values.
        var text = Urls.Redact("http://h/live/demo/p%40ss/1.ts mac=00:1a:79:00:00:01", p);
        Assert.DoesNotContain("demo", text);
        Assert.DoesNotContain("p%40ss", text);
        Assert.DoesNotContain("00:1a", text);
    }
}
