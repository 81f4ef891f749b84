using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace MaplePlayer.Core;

// Xtream Codes, MAC/Stalker portals, and M3U playlists.
public interface IProviderSource
{
    /// <summary>
    /// Throws ProviderException with a message meant for the user when loading fails.
    /// </summary>
    Task<Playlist> LoadAsync(CancellationToken ct);
    Task<string> ResolveStreamUrlAsync(Channel channel, CancellationToken ct);
    IReadOnlyDictionary<string, string> PlaybackHeaders(Channel channel);
    IReadOnlyDictionary<string, string> GuideHeaders();
    Task<List<Programme>> ShortEpgAsync(Channel channel, CancellationToken ct);
}

// A problem a person should read on screen.
public class ProviderException : Exception
{
    public ProviderException(string message) : base(message) { }
}
