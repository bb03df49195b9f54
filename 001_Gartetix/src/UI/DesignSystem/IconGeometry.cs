/*
 * Builds WPF vector geometries for the design-system icons and caches them. Each icon is a list of
 * elements: SVG path data, rounded rectangles or circles, each marked as outline or filled. Get
 * draws every element into one of two StreamGeometry objects according to that flag, freezes both,
 * stores the pair under the icon and returns it. Later calls for the same icon return the stored
 * pair, and icons without an entry produce two empty geometries.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace Gartetix.UI.DesignSystem;

/// <summary>
/// Geometrías vectoriales de los iconos del sistema de diseño (contorno y relleno).
/// </summary>
public static class IconGeometry
{
    /// <summary>
    /// Returns true only for ChevronLeft and ChevronRight. Every other icon, directional ones such
    /// as Restart or External included, returns false.
    /// </summary>
    public static bool MirrorsInRightToLeft(DsIcon icon) =>
        icon == DsIcon.ChevronLeft || icon == DsIcon.ChevronRight;

    /// <summary>
    /// Shared by every caller and guarded by locking on the dictionary itself. Entries are never
    /// removed, so each icon is built at most once per process.
    /// </summary>
    private static readonly Dictionary<DsIcon, (Geometry Outline, Geometry Fill)> Cache = new();

    public static (Geometry Outline, Geometry Fill) Get(DsIcon icon)
    {
        // The lock covers both the lookup and the build, so two threads asking for the same
        // uncached icon cannot both draw it. The cost is that the lock stays held while the
        // geometry is drawn.
        lock (Cache)
        {
            if (Cache.TryGetValue(icon, out var hit)) return hit;

            var o = new StreamGeometry();
            var f = new StreamGeometry();
            // Both contexts are open together so that one pass over the elements can feed either
            // geometry. A StreamGeometry's figures are committed when its context is disposed,
            // which is why Freeze comes after this block and not inside it.
            using (var co = o.Open())
            using (var cf = f.Open())
            {
                foreach (var el in Elements(icon))
                {
                    // The flag picks the target geometry, so one icon can mix both kinds.
                    // RecordCircle, for example, puts its ring of radius 10 in the outline
                    // geometry and its dot of radius 4 in the fill geometry.
                    var ctx = el.Filled ? cf : co;
                    // The kind characters match the factory helpers below. An element with any
                    // other kind would be skipped without an error.
                    switch (el.Kind)
                    {
                        // Only P and FP create 'p' elements, and both always set Data, so the
                        // null-forgiving operator holds for every element they produce.
                        case 'p': SvgPath.Draw(ctx, el.Data!, el.Filled); break;
                        case 'r': RoundedRect(ctx, el.A, el.B, el.C, el.D, el.R, el.Filled); break;
                        case 'c': Circle(ctx, el.A, el.B, el.R, el.Filled); break;
                    }
                }
            }
            // Freezing makes the geometries read-only and usable from any thread. This matters
            // because the cached instances are handed to every caller.
            o.Freeze();
            f.Freeze();
            // The same two instances are returned on every later call for this icon. Callers
            // therefore share them and, since they are frozen, cannot modify them.
            var pair = (o, f);
            Cache[icon] = pair;
            return pair;
        }
    }

    /// <summary>
    /// The F-prefixed helpers set Filled to true. Rect maps x, y, width, height and radius to A, B,
    /// C, D and R. Circ uses A and B for the centre and R for the radius, leaving C and D at zero.
    /// </summary>
    private static El P(string d) => new('p', false, Data: d);
    private static El FP(string d) => new('p', true, Data: d);
    private static El Rect(double x, double y, double w, double h, double r) => new('r', false, A: x, B: y, C: w, D: h, R: r);
    private static El FRect(double x, double y, double w, double h, double r) => new('r', true, A: x, B: y, C: w, D: h, R: r);
    private static El Circ(double x, double y, double r) => new('c', false, A: x, B: y, R: r);
    private static El FCirc(double x, double y, double r) => new('c', true, A: x, B: y, R: r);

    /// <summary>
    /// Maps each icon to its element list, and the fallback arm returns an empty array for any icon
    /// not listed. The Grip arm pairs each y in 6, 12 and 18 with filled dots at x 9.5 and 14.5 of
    /// radius 1.3, giving six dots in two columns.
    /// </summary>
    private static El[] Elements(DsIcon icon) => icon switch
    {
        DsIcon.Display => new[] { Rect(2, 3, 20, 14, 2), P("M8 21h8 M12 17v4") },
        DsIcon.Window => new[] { Rect(2, 4, 20, 16, 2), P("M2 8h20 M6 6h.01 M10 6h.01 M14 6h.01") },
        DsIcon.Area => new[] { P("M12 2v4 M12 18v4 M22 12h-4 M6 12H2 M6 6l2 2 M16 16l2 2 M18 6l-2 2 M6 16l-2 2 M3 3h4V1 M21 3V1h-4 M21 21h-4v2 M3 21h4v2") },
        DsIcon.Phone => new[] { Rect(6, 2, 12, 20, 2.5), P("M11 17h2") },

        DsIcon.ChevronDown => new[] { P("M6 9l6 6 6-6") },
        DsIcon.ChevronRight => new[] { P("M9 18l6-6-6-6") },
        DsIcon.ChevronLeft => new[] { P("M15 18l-6-6 6-6") },
        DsIcon.More => new[] { P("M12 8v.01 M12 12v.01 M12 16v.01") },
        DsIcon.Check => new[] { P("M5 12l5 5L20 7") },

        DsIcon.Mic => new[] { Rect(9, 2, 6, 12, 3), P("M19 11a7 7 0 0 1-14 0M12 18v4M8 22h8") },
        DsIcon.MicOff => new[] { P("M3 3l18 18M9 9v2a3 3 0 0 0 5.12 2.12M15 7.5V5a3 3 0 0 0-5.94-.6M12 18v4M8 22h8M19 11a7 7 0 0 1-.11 1.23M5 11a7 7 0 0 0 9.94 6.1") },
        DsIcon.Camera => new[] { P("M23 19a2 2 0 0 1-2 2H3a2 2 0 0 1-2-2V8a2 2 0 0 1 2-2h4l2-3h6l2 3h4a2 2 0 0 1 2 2z"), Rect(2, 6, 14, 12, 2) },
        DsIcon.Speaker => new[] { P("M11 5 6 9H2v6h4l5 4V5z"), P("M15.54 8.46a5 5 0 0 1 0 7.07 M19.07 4.93a10 10 0 0 1 0 14.14") },
        DsIcon.Settings => new[] { P("M12 14a2 2 0 1 0 0-4 2 2 0 0 0 0 4z M19.4 15a1.65 1.65 0 0 0 .33 1.82l.06.06a2 2 0 0 1-2.83 2.83l-.06-.06a1.65 1.65 0 0 0-1.82-.33 1.65 1.65 0 0 0-1 1.51V21a2 2 0 0 1-4 0v-.09A1.65 1.65 0 0 0 9 19.4a1.65 1.65 0 0 0-1.82.33l-.06.06a2 2 0 0 1-2.83-2.83l.06-.06a1.65 1.65 0 0 0 .33-1.82 1.65 1.65 0 0 0-1.51-1H3a2 2 0 0 1 0-4h.09A1.65 1.65 0 0 0 4.6 9a1.65 1.65 0 0 0-.33-1.82l-.06-.06a2 2 0 0 1 2.83-2.83l.06.06a1.65 1.65 0 0 0 1.82.33H9a1.65 1.65 0 0 0 1-1.51V3a2 2 0 0 1 4 0v.09a1.65 1.65 0 0 0 1 1.51 1.65 1.65 0 0 0 1.82-.33l.06-.06a2 2 0 0 1 2.83 2.83l-.06.06a1.65 1.65 0 0 0-.33 1.82V9a1.65 1.65 0 0 0 1.51 1H21a2 2 0 0 1 0 4h-.09a1.65 1.65 0 0 0-1.51 1z"), Circ(17, 17, 3), Circ(7, 7, 3) },

        DsIcon.Help => new[] { Circ(12, 12, 10), P("M9.09 9a3 3 0 0 1 5.83 1c0 2-3 3-3 3M12 17h.01") },
        DsIcon.Search => new[] { Circ(11, 11, 7), P("M21 21l-4.3-4.3") },
        DsIcon.Close => new[] { P("M18 6 6 18M6 6l12 12") },
        DsIcon.Pause => new[] { FRect(6, 5, 4, 14, 1), FRect(14, 5, 4, 14, 1) },
        DsIcon.Play => new[] { FP("M5 3l14 9-14 9z") },
        DsIcon.Restart => new[] { P("M1 4v6h6M23 20v-6h-6"), P("M20.49 9A9 9 0 0 0 5.64 5.64L1 10m22 4-4.64 4.36A9 9 0 0 1 3.51 15") },
        DsIcon.Trash => new[] { P("M3 6h18 M8 6V4h8v2 M19 6l-1 14H6L5 6") },
        DsIcon.Notes => new[] { P("M4 4v16h16V8H12z M12 8V4"), P("M8 12h8 M8 16h8 M8 20h8") },
        DsIcon.Grip => System.Linq.Enumerable.ToArray(
                System.Linq.Enumerable.SelectMany(new double[] { 6, 12, 18 },
                    y => new[] { FCirc(9.5, y, 1.3), FCirc(14.5, y, 1.3) })),

        DsIcon.Warning => new[] { P("M10.29 3.86 1.82 18a2 2 0 0 0 1.71 3h16.94a2 2 0 0 0 1.71-3L13.71 3.86a2 2 0 0 0-3.42 0z"), P("M12 9v4M12 17h.01") },
        DsIcon.AlertCircle => new[] { Circ(12, 12, 10), P("M12 8v4M12 16h.01") },
        DsIcon.Clock => new[] { Circ(12, 12, 10), P("M12 6v6l4 2") },
        DsIcon.Lock => new[] { Rect(4, 11, 16, 10, 2), P("M7 11V7a5 5 0 0 1 10 0v4") },
        DsIcon.External => new[] { P("M4 14v6h6 M20 10V4h-6 M20 4l-9 7") },
        DsIcon.Link => new[] { P("M10 13a5 5 0 0 0 7.07 3.54l3.54-3.54a5 5 0 0 0-7.07-7.07l-1 1M14 11a5 5 0 0 0-7.07-3.54L3.39 11.5a5 5 0 0 0 7.07 7.07l1-1"), P("M5 3v4M3 5h4M19 17v4M21 19h-4") },
        DsIcon.Upload => new[] { P("M21 15v4a2 2 0 0 1-2 2H5a2 2 0 0 1-2-2v-4 M17 8l-5-5-5 5 M12 3v12") },
        DsIcon.EyeOff => new[] { P("M17.94 17.94A10.07 10.07 0 0 1 12 20c-7 0-11-8-11-8a18.45 18.45 0 0 1 5-5.72"), P("M9.9 4.24A9.12 9.12 0 0 1 12 4c7 0 11 8 11 8a18.5 18.5 0 0 1-2.5 3.74") },
        DsIcon.InfoMark => new[] { P(InfoM) },
        DsIcon.ExclamationMark => new[] { P(ExclM) },

        DsIcon.StopSquare => new[] { FRect(2, 2, 20, 20, 4) },
        DsIcon.InfoCircle => new[] { Circ(12, 12, 10), P(InfoC) },
        DsIcon.CheckCircle => new[] { Circ(12, 12, 10), P(Check) },
        DsIcon.ErrorOctagon => new[] { P("M7.5 2h9l5.5 5.5v9L16.5 22h-9L2 16.5v-9z"), P(Cross) },
        DsIcon.User => new[] { Circ(12, 12, 10), Circ(12, 10, 3), P("M6 21c0-3.31 2.69-6 6-6s6 2.69 6 6") },
        DsIcon.Keyboard => new[] { Rect(2, 4, 20, 16, 2), P("M6 8h.01 M10 8h.01 M14 8h.01 M18 8h.01 M6 12h.01 M10 12h.01 M14 12h.01 M18 12h.01 M6 16h.01 M10 16h.01 M14 16h.01 M18 16h.01") },
        DsIcon.Gear => new[] { P("M12 8a4 4 0 1 0 0 8 4 4 0 0 0 0-8z"), Circ(12, 12, 3) },
        DsIcon.RecordCircle => new[] { Circ(12, 12, 10), FCirc(12, 12, 4) },
        DsIcon.Refresh => new[] { P("M21 12a9 9 0 1 1-3-6.7L21 8 M21 3v5h-5") },
        DsIcon.Sliders => new[] { P("M4 21v-7 M4 10V3 M12 21v-9 M12 8V3 M20 21v-5 M20 12V3 M1 14h6 M9 8h6 M17 16h6") },
        DsIcon.Folder => new[] { P("M3 7a2 2 0 0 1 2-2h4l2 2h8a2 2 0 0 1 2 2v9a2 2 0 0 1-2 2H5a2 2 0 0 1-2-2z") },
        DsIcon.Power => new[] { P("M18.36 5.64a9 9 0 1 1-12.73 0"), P("M12 2v10") },
        DsIcon.Bell => new[] { P("M18 8A6 6 0 0 0 6 8c0 7-3 9-3 9h18s-3-2-3-9"), P("M13.73 21a2 2 0 0 1-3.46 0") },
        DsIcon.Timer => new[] { P("M10 2h4 M12 14l3.5-3.5 M5.5 21a9 9 0 0 1 13 0"), Circ(12, 14, 8) },
        DsIcon.Users => new[] { P("M17 21v-2a4 4 0 0 0-4-4H5a4 4 0 0 0-4 4v2 M21 21v-2a4 4 0 0 0-3-3.87 M16 3.13a4 4 0 0 1 0 7.75"), Circ(9, 7, 4), P("M23 21v-2a4 4 0 0 0-3-3.87") },

        DsIcon.Wrench => new[] { P("M14.7 6.3a4 4 0 0 0-5.4 5.4l-6 6 2.6 2.6 6-6a4 4 0 0 0 2.8-8z M19 10v6h-6") },
        DsIcon.PanelBottom => new[] { Rect(3, 3, 18, 18, 2), P("M3 15h18") },
        DsIcon.Globe => new[] { Circ(12, 12, 10), P("M2 12h20 M12 2a15.3 15.3 0 0 1 0 20 M12 2a15.3 15.3 0 0 0 0 20") },

        _ => System.Array.Empty<El>(),
    };

    /// <summary>
    /// Path fragments shared by several arms of the switch: InfoC draws the glyph inside
    /// InfoCircle, and InfoM and ExclM each draw a dot plus a body.
    /// </summary>
    private const string InfoC = "M12 16v-4M12 8h.01";
    /// <summary>i: punto relleno + cuerpo.</summary>
    private const string InfoM =
        "M12 4.3A0.9 0.9 0 1 0 12 6.1A0.9 0.9 0 1 0 12 4.3Z " +
        "M11 9.30 c0-0.531 0.469-1 1-1 h0.9 c0.531 0 1 0.469 1 1 V18.76 h0.4 c0.371 0 0.6 0.229 0.6 0.6 v0.704 c0 0.371-0.229 0.6-0.6 0.6 h-3 c-0.371 0-0.6-0.229-0.6-0.6 V19.36 c0-0.371 0.229-0.6 0.6-0.6 h0.4 V10.3 h-0.3 c-0.371 0-0.6-0.229-0.6-0.6 Z";
    /// <summary>!: punto relleno + cuerpo.</summary>
    private const string ExclM =
        "M12 16.8 A1.4 1.4 0 1 0 12 19.6 A1.4 1.4 0 1 0 12 16.8Z " +
        "M11.05 4.70 c0-0.56 0.49-1 1-1 h0.9 c0.51 0 1 0.44 1 1 V16.05 h0.3 c0.5 0 0.75 0.25 0.75 0.75 v0.45 c0 0.5-0.25 0.75-0.75 0.75 h-2.55 c-0.5 0-0.75-0.25-0.75-0.75 V16.05 c0-0.5 0.25-0.75 0.75-0.75 h0.3 V5.7 H12.05 c-0.56 0-1-0.44-1-1 Z";
    /// <summary>
    /// Check is drawn inside CheckCircle's ring.
    /// </summary>
    private const string Check = "M8 12l3 3 6-6";
    /// <summary>
    /// Cross is two diagonals drawn inside ErrorOctagon's outline.
    /// </summary>
    private const string Cross = "M15 9l-6 6 M9 9l6 6";

    /// <summary>
    /// Draws a closed figure clockwise, with a straight edge followed by a quarter-circle arc for
    /// each side. The radius is first clamped to half the shorter side so opposite corners cannot
    /// overlap. For Mic's Rect(9, 2, 6, 12, 3), min(3, 6/2) = 3 leaves the straight top and bottom
    /// edges at zero length, so the shape becomes a pill with semicircular ends.
    /// </summary>
    private static void RoundedRect(StreamGeometryContext ctx, double x, double y, double w, double h, double r, bool filled)
    {
        r = System.Math.Min(r, System.Math.Min(w, h) / 2);
        var s = new Size(r, r);
        ctx.BeginFigure(new Point(x + r, y), filled, true);
        ctx.LineTo(new Point(x + w - r, y), true, true);
        ctx.ArcTo(new Point(x + w, y + r), s, 0, false, SweepDirection.Clockwise, true, true);
        ctx.LineTo(new Point(x + w, y + h - r), true, true);
        ctx.ArcTo(new Point(x + w - r, y + h), s, 0, false, SweepDirection.Clockwise, true, true);
        ctx.LineTo(new Point(x + r, y + h), true, true);
        ctx.ArcTo(new Point(x, y + h - r), s, 0, false, SweepDirection.Clockwise, true, true);
        ctx.LineTo(new Point(x, y + r), true, true);
        ctx.ArcTo(new Point(x + r, y), s, 0, false, SweepDirection.Clockwise, true, true);
    }

    /// <summary>
    /// Draws a full circle as two half-circle arcs, because one ArcTo whose start and end points
    /// coincide draws nothing. For Circ(12, 12, 10), the figure starts at (22, 12), arcs to (2, 12)
    /// and arcs back to (22, 12).
    /// </summary>
    private static void Circle(StreamGeometryContext ctx, double cx, double cy, double r, bool filled)
    {
        var s = new Size(r, r);
        ctx.BeginFigure(new Point(cx + r, cy), filled, true);
        ctx.ArcTo(new Point(cx - r, cy), s, 0, false, SweepDirection.Clockwise, true, true);
        ctx.ArcTo(new Point(cx + r, cy), s, 0, false, SweepDirection.Clockwise, true, true);
    }

    /// <summary>
    /// Kind selects the drawing routine and Filled selects the target geometry. A through D and R
    /// are read differently per kind, as the factory helpers set them, and any field a kind does
    /// not use stays at its default of zero.
    /// </summary>
    private readonly record struct El(char Kind, bool Filled, string? Data = null, double A = 0, double B = 0, double C = 0, double D = 0, double R = 0);
}
