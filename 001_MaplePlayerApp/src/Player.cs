/*
 * Plays a URL through LibVLC, holding at most one Media at a time. The constructor loads the
 * native library, preferring a bundled Windows copy, then creates a player with mouse and key
 * input off. Play adds caching, reconnect and header options to the media. Stop and Dispose
 * release it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using LibVLCSharp.Shared;

namespace MaplePlayer.App;

public sealed class Player : IDisposable
{
    private readonly LibVLC vlc;
    private Media? current;

    public MediaPlayer MediaPlayer { get; }

    public Player()
    {
        var libDir = Path.Combine(AppContext.BaseDirectory, "libvlc", "win-x64");
        // The default native library search is used off Windows or when the bundled libvlc.dll is
        // absent.
        if (OperatingSystem.IsWindows() && File.Exists(Path.Combine(libDir, "libvlc.dll")))
            LibVLCSharp.Shared.Core.Initialize(libDir);
        else
            LibVLCSharp.Shared.Core.Initialize(null);

        vlc = new LibVLC(new[]
        {
            "--quiet",
            "--no-video-title-show",
            "--no-snapshot-preview",
            "--no-stats",
            "--no-sub-autodetect-file"
        });

        MediaPlayer = new MediaPlayer(vlc)
        {
            EnableHardwareDecoding = true,
            EnableMouseInput = false,
            EnableKeyInput = false,
        };
    }

    public void Play(string url, IReadOnlyDictionary<string, string> headers)
    {
        var media = new Media(vlc, new Uri(url));
        media.AddOption(":network-caching=2000");
        media.AddOption(":http-reconnect");

        // Forward request headers via libvlc's http access module options.
        if (headers.TryGetValue("User-Agent", out var ua) && !string.IsNullOrEmpty(ua))
            media.AddOption($":http-user-agent={ua}");
        if (headers.TryGetValue("Referer", out var referer) && !string.IsNullOrEmpty(referer))
            media.AddOption($":http-referrer={referer}");

        // The old media is disposed only after the player has switched to the new one.
        var previous = current;
        current = media;
        MediaPlayer.Play(media);
        previous?.Dispose();
    }

    public void Stop()
    {
        MediaPlayer.Stop();
        current?.Dispose();
        // Clearing the field keeps Dispose from releasing this media a second time.
        current = null;
    }

    public void Dispose()
    {
        // Stop errors are swallowed so the player and LibVLC still get disposed.
        try { MediaPlayer.Stop(); } catch { }
        MediaPlayer.Dispose();
        current?.Dispose();
        vlc.Dispose();
    }
}
