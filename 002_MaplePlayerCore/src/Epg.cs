using System;
using System.Buffers;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.IO.Pipelines;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;

namespace MaplePlayer.Core;

// The TV guide: XMLTV programmes by channel id, and short guides by channel.
public sealed class EpgStore
{
    private const string NotXmltv = "The TV guide link didn't return an XMLTV guide.";
    private readonly object gate = new();
    private Dictionary<string, List<Programme>> byEpgId = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, List<Programme>> byKey = new();

    // Streams an XMLTV guide, plain or gzip, into the store.
    public async Task LoadAsync(string url, IReadOnlyDictionary<string, string> headers, CancellationToken ct)
    {
        await using var body = await Http.OpenAsync(url, headers, TimeSpan.FromSeconds(60), ct).ConfigureAwait(false);
        var reader = PipeReader.Create(body);
        var head = await reader.ReadAtLeastAsync(2, ct).ConfigureAwait(false);
        var magic = head.Buffer.Slice(0, Math.Min(2, head.Buffer.Length)).ToArray();
        reader.AdvanceTo(head.Buffer.Start);
        Stream s = reader.AsStream();
        if (magic is [0x1F, 0x8B, ..]) s = new GZipStream(s, CompressionMode.Decompress);
        await using (s)
        {
            var parsed = await Task.Run(() => Parse(s, ct), ct).ConfigureAwait(false);
            lock (gate)
            {
                foreach (var (id, list) in byEpgId) parsed.TryAdd(id, list);
                byEpgId = parsed;
            }
        }
    }

    private static Dictionary<string, List<Programme>> Parse(Stream s, CancellationToken ct)
    {
        var parsed = new Dictionary<string, List<Programme>>(StringComparer.OrdinalIgnoreCase);
        try
        {
            using var xr = XmlReader.Create(s, new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, IgnoreWhitespace = true });
            if (xr.MoveToContent() != XmlNodeType.Element || xr.Name != "tv")
                throw new ProviderException(NotXmltv);
            xr.Read();
            while (!xr.EOF)
            {
                if (xr.NodeType != XmlNodeType.Element || xr.Name != "programme") { xr.Read(); continue; }
                ct.ThrowIfCancellationRequested();
                var el = (XElement)XNode.ReadFrom(xr);
                var start = Time((string?)el.Attribute("start"));
                var stop = Time((string?)el.Attribute("stop"));
                var channel = ((string?)el.Attribute("channel"))?.Trim();
                if (start == null || stop == null || string.IsNullOrEmpty(channel)) continue;
                if (!parsed.TryGetValue(channel, out var list)) parsed[channel] = list = new();
                list.Add(new Programme
                {
                    Start = start.Value,
                    Stop = stop.Value,
                    Title = (string?)el.Element("title") ?? "",
                    Description = (string?)el.Element("desc") ?? "",
                });
            }
        }
        catch (Exception ex) when (ex is XmlException or InvalidDataException)
        {
            throw new ProviderException(NotXmltv);
        }
        foreach (var list in parsed.Values) list.Sort((a, b) => a.Start.CompareTo(b.Start));
        return parsed;
    }

    // "yyyyMMddHHmmss +zzzz"; a missing offset is UTC.
    private static DateTimeOffset? Time(string? s)
    {
        if (s == null || s.Length < 14 ||
            !DateTime.TryParseExact(s[..14], "yyyyMMddHHmmss", CultureInfo.InvariantCulture, DateTimeStyles.None, out var t))
            return null;
        var z = s[14..].Trim();
        var offset = TimeSpan.Zero;
        if (z.Length == 5 && z[0] is '+' or '-' && int.TryParse(z[1..], out var hhmm))
            offset = new TimeSpan(hhmm / 100, hhmm % 100, 0) * (z[0] == '-' ? -1 : 1);
        return new DateTimeOffset(t, offset);
    }

    // One channel's short guide.
    public void Add(Channel channel, IEnumerable<Programme> programmes)
    {
        var list = programmes.OrderBy(p => p.Start).ToList();
        lock (gate) byKey[channel.Key] = list;
    }

    private List<Programme> Of(Channel channel)
    {
        if (channel.EpgId.Length > 0 && byEpgId.TryGetValue(channel.EpgId, out var list)) return list;
        return byKey.GetValueOrDefault(channel.Key) ?? new();
    }

    // The channel's programmes that overlap [from, to), by start time.
    public List<Programme> Range(Channel channel, DateTimeOffset from, DateTimeOffset to)
    {
        lock (gate) return Of(channel).Where(p => p.Stop > from && p.Start < to).ToList();
    }

    // The programme on now and the one after it.
    public List<Programme> NowNext(Channel channel, DateTimeOffset now)
    {
        lock (gate)
        {
            var list = Of(channel);
            var i = list.FindIndex(p => p.Stop > now);
            return i < 0 ? new() : list.Skip(i).Take(list[i].IsOnAt(now) ? 2 : 1).ToList();
        }
    }
}
