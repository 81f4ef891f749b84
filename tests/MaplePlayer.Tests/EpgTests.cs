/*
 * Tests EpgStore in three ways: loading a guide from the local provider server over both a plain
 * and a .gz path, querying Range and NowNext on programmes added directly in mixed order, and
 * checking that a response which is not XMLTV raises a ProviderException with a readable message.
 */
using MaplePlayer.Core;
using Xunit;

namespace MaplePlayer.Tests;

public class EpgTests
{
    private static readonly Channel News = new() { Key = "k", EpgId = "NEWS.maple" };

    [Theory]
    [InlineData("/guide.xml")]
    [InlineData("/guide.xml.gz")]
    public async Task LoadsTheStandInsGuide(string path)
    {
        var epg = new EpgStore();
        await epg.LoadAsync(StandIn.Url + path, new Dictionary<string, string>(), default);
        // The real clock is used, so the server's guide must cover the current moment for the now
        // entry to be on.
        var now = DateTimeOffset.Now;
        var nowNext = epg.NowNext(News, now);
        Assert.Equal(2, nowNext.Count);
        Assert.True(nowNext[0].IsOnAt(now));
        Assert.Equal(nowNext[0].Stop, nowNext[1].Start);
        Assert.EndsWith("on Maple News.", nowNext[0].Description);
    }

    [Fact]
    public void RangeNowNextAndShortGuides()
    {
        var t0 = new DateTimeOffset(2026, 1, 1, 10, 0, 0, TimeSpan.Zero);
        Programme At(int hour, string title) => new() { Start = t0.AddHours(hour), Stop = t0.AddHours(hour + 1), Title = title };
        var epg = new EpgStore();
        var stalker = new Channel { Key = "stb:1" };
        // The programmes are added out of order (C, A, B), yet the results come back sorted by
        // start time.
        epg.Add(stalker, new[] { At(2, "C"), At(0, "A"), At(1, "B") });

        // The range 10:30 to 12:00 returns A, which overlaps it, and B, but not C, which starts
        // exactly at the range end.
        Assert.Equal(new[] { "A", "B" }, epg.Range(stalker, t0.AddMinutes(30), t0.AddHours(2)).Select(p => p.Title));
        // A stops at 11:00, exactly at the range start, so it is left out.
        Assert.Equal(new[] { "B" }, epg.Range(stalker, t0.AddHours(1), t0.AddHours(2)).Select(p => p.Title));
        Assert.Equal(new[] { "B", "C" }, epg.NowNext(stalker, t0.AddHours(1)).Select(p => p.Title));
        // At 13:00 nothing is on, so NowNext returns an empty list rather than only a next entry.
        Assert.Empty(epg.NowNext(stalker, t0.AddHours(3)));
        Assert.Empty(epg.Range(new Channel { Key = "other" }, t0, t0.AddDays(1)));

    }

    [Fact]
    public async Task ABodyThatIsNotXmltvFailsReadably()
    {
        var ex = await Assert.ThrowsAsync<ProviderException>(() =>
            new EpgStore().LoadAsync(StandIn.Url + "/player_api.php?username=demo&password=secret", new Dictionary<string, string>(), default));
        Assert.Contains("didn't return an XMLTV guide", Http.Friendly(ex));
    }
}
