/*
 * Maps a profile's ProviderType to its source, with Xtream used for any other value.
 */
namespace MaplePlayer.Core;

public static class ProviderFactory
{
    public static IProviderSource Create(Profile p) => p.Type switch
    {
        ProviderType.Stalker => new StalkerSource(p),
        ProviderType.M3u => new M3uSource(p),
        _ => new XtreamSource(p),
    };
}
