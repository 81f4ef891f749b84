/*
 * Draws a programme guide in Avalonia. GuideRow paints one channel per row, and GuideHeader paints
 * the time ruler above the rows. Both read the shared static GuideState for the window start,
 * span, name-cell width, brushes and text factory. Both use the same pixels-per-minute formula, so
 * programme blocks line up with the ruler ticks. GuideRow rebuilds its clickable rectangles on
 * every render and uses them on a left press, so hit testing reflects the last drawn frame.
 */
using System.Collections.Concurrent;
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using MaplePlayer.Core;

namespace MaplePlayer.App;

/// Guide row canvas: channel number + name cell, then programmes as blocks positioned by
/// time. Clicking raises the guide click with the channel and the programme under the pointer.
public sealed class GuideRow : Control
{
    /// <summary>
    /// Rectangle and programme pairs from the last Render, searched in order on a press; a null
    /// programme marks the empty "No guide information" cell.
    /// </summary>
    List<(Rect R, Programme P)> hits = new();

    public GuideRow()
    {
        Height = 46;
        Cursor = new(StandardCursorType.Hand);
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        // Forces a redraw, which also rebuilds the hits for the new channel.
        InvalidateVisual();
    }

    public override void Render(DrawingContext ctx)
    {
        // Reset before the early return, so a row without a ChannelVm keeps no stale clickable
        // areas.
        hits = new();
        if (DataContext is not ChannelVm c) return;
        double w = Bounds.Width, h = Bounds.Height;
        var winStart = GuideState.WindowStart;
        var winEnd = winStart + GuideState.Span;
        // Pixels per minute across the timeline area, floored at 1 so a narrow row still advances;
        // e.g. 1000 wide minus the 210 name cell over the 180-minute span gives about 4.39.
        double px = Math.Max(1.0, (w - GuideState.NameCell) / GuideState.Span.TotalMinutes);
        var now = DateTimeOffset.Now;

        // Name cell.
        var nameRect = new Rect(0, 1, GuideState.NameCell - 4, h - 2);
        ctx.FillRectangle(GuideState.NameBrush, nameRect, 4);
        if (c.Channel.Key == GuideState.PlayingKey)
            ctx.FillRectangle(GuideState.Red, new Rect(0, 1, 4, h - 2)); // playing channel marker
        using (ctx.PushClip(nameRect.Deflate(new Thickness(10, 0, 6, 0))))
        {
            var num = GuideState.Text(c.NumberText, 12, GuideState.Dim, false);
            ctx.DrawText(num, new Point(12, (h - num.Height) / 2));
            var nm = GuideState.Text((c.IsFavourite ? "★ " : "") + c.Name, 14, Brushes.White, true);
            ctx.DrawText(nm, new Point(52, (h - nm.Height) / 2));
        }

        // A null Epg gives an empty list, which falls into the empty-cell branch below.
        var programmes = GuideState.Epg?.Range(c.Channel, winStart, winEnd)
                         ?? new List<Programme>();
        double x0 = GuideState.NameCell;
        if (programmes.Count == 0)
        {
            // Explicit empty cell.
            var cell = new Rect(x0, 1, w - x0, h - 2);
            ctx.FillRectangle(GuideState.CellBrush, cell, 4);
            var msg = GuideState.Text("No guide information", 13, GuideState.Dim, false);
            ctx.DrawText(msg, new Point(x0 + 10, (h - msg.Height) / 2));
            // A click on the empty cell resolves to a null programme, the same result as clicking
            // a gap or the name cell.
            hits.Add((cell, null!));
        }

        foreach (var p in programmes)
        {
            // Clamps the programme to the window; at about 4.39 px/min, a show starting 20 minutes
            // before the window begins at x0 instead of about 88 pixels left of it.
            var ps = p.Start < winStart ? winStart : p.Start;
            var pe = p.Stop > winEnd ? winEnd : p.Stop;
            double cx = x0 + (ps - winStart).TotalMinutes * px;
            double cw = (pe - ps).TotalMinutes * px;
            // Blocks narrower than 2 pixels are neither drawn nor added to hits, so clicks there
            // report no programme.
            if (cw < 2) continue;
            var rect = new Rect(cx + 1, 1, Math.Max(1, cw - 2), h - 2);
            bool onNow = p.IsOnAt(now);
            ctx.FillRectangle(onNow ? GuideState.NowCellBrush : GuideState.CellBrush, rect, 4);
            using (ctx.PushClip(rect.Deflate(new Thickness(8, 0, 6, 0))))
            {
                // The "‹ " prefix flags a programme clipped at the left edge, while the time label
                // below still shows its real start.
                var t = GuideState.Text((p.Start < winStart ? "‹ " : "") + p.Title, 13,
                                        Brushes.White, onNow);
                ctx.DrawText(t, new Point(rect.X + 8, 5));
                var tm = GuideState.Text(p.Start.ToLocalTime().ToString("h:mm tt",
                                         CultureInfo.CurrentCulture),
                                         11, GuideState.Dim, false);
                ctx.DrawText(tm, new Point(rect.X + 8, h - tm.Height - 5));
            }
            hits.Add((rect, p));
        }

        // Now line within this row.
        if (now >= winStart && now < winEnd)
        {
            double lx = x0 + (now - winStart).TotalMinutes * px;
            ctx.DrawLine(GuideState.NowLine, new Point(lx, 0), new Point(lx, h));
        }
    }

    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e);
        if (DataContext is not ChannelVm c) return;
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;
        var pt = e.GetPosition(this);
        Programme? hit = null;
        // The first containing rectangle wins, and each block is inset by 1 pixel, so neighbouring
        // blocks do not overlap.
        foreach (var (r, p) in hits)
            if (r.Contains(pt)) { hit = p; break; }
        // Raised even when nothing was hit, including clicks on the name cell, with the click
        // count so handlers can tell single from double clicks.
        GuideState.RaiseClicked(c, hit, e.ClickCount);
    }
}

/// Time header: day label and half-hour timeline ruler.
public sealed class GuideHeader : Control
{
    public override void Render(DrawingContext ctx)
    {
        double w = Bounds.Width, h = Bounds.Height;
        var winStart = GuideState.WindowStart;
        // Same scale as GuideRow, so the ticks fall on the programme block edges.
        double px = Math.Max(1.0, (w - GuideState.NameCell) / GuideState.Span.TotalMinutes);

        var day = GuideState.Text(winStart.ToLocalTime().ToString("ddd MMM d",
                                  CultureInfo.CurrentCulture),
                                  13, Brushes.White, true);
        ctx.DrawText(day, new Point(10, (h - day.Height) / 2));

        // Half-hour ticks across the timeline.
        for (int m = 0; m < GuideState.Span.TotalMinutes; m += 30)
        {
            double x = GuideState.NameCell + m * px;
            ctx.DrawLine(new Pen(GuideState.Dim, 1), new Point(x, h - 8), new Point(x, h));
            var t = GuideState.Text(winStart.AddMinutes(m).ToLocalTime().ToString("h:mm tt",
                                    CultureInfo.CurrentCulture),
                                    12, GuideState.Dim, false);
            ctx.DrawText(t, new Point(x + 6, (h - t.Height) / 2));
        }

        var now = DateTimeOffset.Now;
        // The end bound is exclusive, matching GuideRow, so the header and row now-lines appear
        // together.
        if (now >= winStart && now < winStart + GuideState.Span)
        {
            double lx = GuideState.NameCell + (now - winStart).TotalMinutes * px;
            ctx.DrawLine(GuideState.NowLine, new Point(lx, 0), new Point(lx, h));
        }
    }
}
