using Avalonia.Media.Imaging;
using Avalonia.Threading;
using MaplePlayer.Core;
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace MaplePlayer.App;

/// <summary>A group in the groups pane. Id is either the group name or a marker for All/Favourites.</summary>
public sealed class CategoryVm
{
    // Marker strings no real group is expected to use.
    public const string AllId = "__all";
    public const string FavId = "__fav";

    public CategoryVm(string id, string name, int count) { Id = id; Name = name; Count = count; }

    public string Id { get; }
    public string Name { get; }
    public int Count { get; set; }
    public string CountText => Count > 0 ? Count.ToString() : "";
}

/// <summary>
/// One row in the channels pane - a channel plus what it shows right now. Fixed facts
/// (name, number, logo) live on the model; only what changes under the user wraps.
/// </summary>
public sealed class ChannelVm : INotifyPropertyChanged
{
    public ChannelVm(Channel ch) { Channel = ch; }

    public Channel Channel { get; }
    public string Name => Channel.Name;
    public string NumberText => Channel.Number > 0 ? Channel.Number.ToString() : "";

    // Blank string, never null: HasNow reads its length.
    private string nowTitle = "";

    /// <summary>Title of the programme on now; empty when there's no EPG or nothing is airing.</summary>
    public string NowTitle
    {
        get => nowTitle;
        set { if (nowTitle != value) { nowTitle = value; Raise(nameof(NowTitle)); Raise(nameof(HasNow)); } }
    }

    // The "now" line shows only when there is a programme to show.
    public bool HasNow => nowTitle.Length > 0;
    private double nowProgress;

    /// <summary>0-100 through the airing programme; 0 when there's no guide.</summary>
    public double NowProgress
    {
        get => nowProgress;
        // Changes of 0.1 or less are dropped to avoid redraws for movement no one can see.
        set { if (Math.Abs(nowProgress - value) > 0.1) { nowProgress = value; Raise(nameof(NowProgress)); } }
    }

    private bool favourite;

    /// <summary>Favourited channels carry a star.</summary>
    public bool IsFavourite
    {
        get => favourite;
        set { if (favourite != value) { favourite = value; Raise(nameof(IsFavourite)); Raise(nameof(Star)); } }
    }

    public string Star => favourite ? "★" : "";

    private bool playing;

    /// <summary>Marks the row whose channel is playing.</summary>
    public bool IsPlaying
    {
        get => playing;
        set { if (playing != value) { playing = value; Raise(nameof(IsPlaying)); } }
    }

    // Decoded at display size: big art costs both scroll fps and decode time per row.
    private Bitmap logo;
    private bool logoRequested;

    /// <summary>Starts the fetch on first read - the row layout binds this, so only visible rows pay.</summary>
    public Bitmap Logo
    {
        get
        {
            if (!logoRequested && Channel.Logo != null)
            {
                // Set before the fetch starts so repeated binding reads request only once; a
                // failed logo is never retried for this row.
                logoRequested = true;
                _ = LogoCache.GetAsync(Channel.Logo).ContinueWith(t =>
                {
                    if (t.Status == TaskStatus.RanToCompletion && t.Result != null)
                        Dispatcher.UIThread.Post(() => { logo = t.Result; Raise(nameof(Logo)); Raise(nameof(HasLogo)); });
                });
            }
            return logo;
        }
    }

    /// <summary>True once the logo has loaded.</summary>
    public bool HasLogo => logo != null;

    public void UpdateNow(EpgStore epg, DateTimeOffset now)
    {
        // No guide gives a null programme, hence a blank title and zero progress.
        var cur = epg?.NowNext(Channel, now).FirstOrDefault(x => x.IsOnAt(now));
        NowTitle = cur?.Title ?? "";
        // Percent elapsed, e.g. 20:00-21:00 at 20:15 gives 900/3600 = 25. Max(1, ...) keeps a
        // zero-length entry from dividing by zero.
        NowProgress = cur == null ? 0 : 100.0 * (now - cur.Start).TotalSeconds / Math.Max(1, (cur.Stop - cur.Start).TotalSeconds);
    }

    public event PropertyChangedEventHandler PropertyChanged;
    private void Raise(string n) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
}

/// <summary>
/// Caches channel logos as display-size Bitmaps, one fetch per URL, with at most six
/// downloads running at a time.
/// </summary>
public static class LogoCache
{
    private static readonly ConcurrentDictionary<string, Task<Bitmap>> Cache = new();
    private static readonly SemaphoreSlim Gate = new(6, 6);

    /// <summary>
    /// The task itself is cached, so callers arriving during a download share it, and a failed load
    /// stays cached as null.
    /// </summary>
    public static Task<Bitmap> GetAsync(string url) => Cache.GetOrAdd(url, Load);

    private static async Task<Bitmap> Load(string url)
    {
        // Waits for one of six slots; the finally releases it on every path, including timeout and
        // the size cap.
        await Gate.WaitAsync().ConfigureAwait(false);
        try
        {
            // One 15-second budget covers opening and reading the whole body.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            await using var s = await Http.OpenAsync(url, null, TimeSpan.FromSeconds(15), cts.Token).ConfigureAwait(false);
            using var ms = new MemoryStream();
            var buf = new byte[32 * 1024]; int r;
            // The cap guards against a server handing back something huge.
            while ((r = await s.ReadAsync(buf, cts.Token).ConfigureAwait(false)) > 0)
            {
                ms.Write(buf, 0, r);
                if (ms.Length > 3 * 1024 * 1024) return null;
            }
            ms.Position = 0;
            // Decoding to 64 pixels high keeps the aspect ratio and the memory per row small.
            return Bitmap.DecodeToHeight(ms, 64);
        }
        catch (Exception) { return null; }   // a logo that fails to load is simply not shown
        finally { Gate.Release(); }
    }
}
