/*
 * Holds static state and drawing resources shared by the guide grid: the programme store, the
 * visible window's start and fixed three-hour length, the playing key and a click event. Views
 * raise clicks through RaiseClicked and render with the brushes, pens, typefaces and Text helper.
 */
using System;
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using MaplePlayer.Core;

namespace MaplePlayer.App
{
    // Shared state and helpers for the TV-guide grid.
    public static class GuideState
    {
        public const double NameCell = 210;
        public static readonly TimeSpan Span = TimeSpan.FromHours(3);

        public static EpgStore Epg { get; set; }
        /// <summary>
        /// Starts at the half hour containing the current time, as fixed when the class first
        /// initialises.
        /// </summary>
        public static DateTimeOffset WindowStart { get; set; } = Floor(DateTimeOffset.Now);

        public static string PlayingKey { get; set; }

        public static event Action<ChannelVm, Programme, int> Clicked;
        /// <summary>
        /// The null-conditional call makes raising with no subscribers do nothing.
        /// </summary>
        internal static void RaiseClicked(ChannelVm ch, Programme p, int clicks)
            => Clicked?.Invoke(ch, p, clicks);

        public static DateTimeOffset Floor(DateTimeOffset t)
        {
            // Works in local time so slots align to local clock times; seconds and smaller parts
            // are dropped, so 09:47:12 becomes 09:30 and 09:12 becomes 09:00.
            var l = t.ToLocalTime();
            return new DateTimeOffset(l.Year, l.Month, l.Day, l.Hour, l.Minute >= 30 ? 30 : 0, 0,
                                      l.Offset);
        }

        internal static readonly Typeface Face = new(FontFamily.Default);
        internal static readonly Typeface Bold = new(FontFamily.Default, weight: FontWeight.SemiBold);
        internal static readonly IBrush CellBrush = new SolidColorBrush(Color.Parse("#262832"));
        internal static readonly IBrush NowCellBrush = new SolidColorBrush(Color.Parse("#3A2A2E"));
        internal static readonly IBrush NameBrush = new SolidColorBrush(Color.Parse("#1A1B21"));
        internal static readonly IBrush Red = new SolidColorBrush(Color.Parse("#D52B1E"));
        internal static readonly IBrush Dim = new SolidColorBrush(Color.Parse("#A3A6B0"));
        internal static readonly IPen Line = new Pen(new SolidColorBrush(Color.Parse("#0F1014")), 2);
        internal static readonly IPen NowLine = new Pen(Red, 2);

        // Laid-out guide text in the current culture.
        internal static FormattedText Text(string s, double size, IBrush brush, bool bold = false)
            => new(s, CultureInfo.CurrentCulture,
                   FlowDirection.LeftToRight, bold ? Bold : Face, size, brush);
    }
}
