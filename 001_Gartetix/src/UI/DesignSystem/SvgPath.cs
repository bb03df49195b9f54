using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace Gartetix.UI.DesignSystem;

/// <summary>
/// Draws SVG path data (the <c>d</c> attribute) into an open <see cref="StreamGeometryContext"/>.
/// Geometry.Parse would build a separate geometry; the icons and the tray mark draw several paths
/// into one context, each with its own filled flag.
/// </summary>
public static class SvgPath
{
    /// <summary>
    /// Draws <paramref name="d"/>: M L H V C S Q T A Z, absolute (upper case) and relative (lower
    /// case), with implicit repeats. <paramref name="filled"/> marks every figure as filled.
    /// </summary>
    public static void Draw(StreamGeometryContext ctx, string d, bool filled)
    {
        var segments = Parse(d);
        var cur = new Point();
        var start = new Point();
        // The last control point of a C/S (cubic) or Q/T (quadratic), reflected by S and T.
        Point? lastCubic = null, lastQuad = null;
        var inFigure = false;

        for (int i = 0; i < segments.Count; i++)
        {
            var (cmd, a) = segments[i];
            var rel = char.IsLower(cmd);
            var up = char.ToUpperInvariant(cmd);
            Point At(int k) => rel ? new Point(cur.X + a[k], cur.Y + a[k + 1]) : new Point(a[k], a[k + 1]);

            if (up == 'Z')
            {
                // The figure was opened as closed (see IsClosed), so Z only returns to its start.
                cur = start;
                inFigure = false;
                lastCubic = lastQuad = null;
                continue;
            }

            if (up == 'M')
            {
                cur = start = At(0);
                ctx.BeginFigure(cur, filled, IsClosed(segments, i + 1));
                inFigure = true;
                lastCubic = lastQuad = null;
                continue;
            }

            // A drawing command after Z, with no M, starts a new figure where the last one began.
            if (!inFigure)
            {
                start = cur;
                ctx.BeginFigure(cur, filled, IsClosed(segments, i));
                inFigure = true;
            }

            Point? cubic = null, quad = null;
            switch (up)
            {
                case 'L':
                    cur = At(0);
                    ctx.LineTo(cur, true, true);
                    break;
                case 'H':
                    cur = new Point(rel ? cur.X + a[0] : a[0], cur.Y);
                    ctx.LineTo(cur, true, true);
                    break;
                case 'V':
                    cur = new Point(cur.X, rel ? cur.Y + a[0] : a[0]);
                    ctx.LineTo(cur, true, true);
                    break;
                case 'C':
                {
                    var c1 = At(0);
                    var c2 = At(2);
                    var p = At(4);
                    ctx.BezierTo(c1, c2, p, true, true);
                    cubic = c2;
                    cur = p;
                    break;
                }
                case 'S':
                {
                    var c1 = lastCubic is { } lc ? Reflect(lc, cur) : cur;
                    var c2 = At(0);
                    var p = At(2);
                    ctx.BezierTo(c1, c2, p, true, true);
                    cubic = c2;
                    cur = p;
                    break;
                }
                case 'Q':
                {
                    var c = At(0);
                    var p = At(2);
                    ctx.QuadraticBezierTo(c, p, true, true);
                    quad = c;
                    cur = p;
                    break;
                }
                case 'T':
                {
                    var c = lastQuad is { } lq ? Reflect(lq, cur) : cur;
                    var p = At(0);
                    ctx.QuadraticBezierTo(c, p, true, true);
                    quad = c;
                    cur = p;
                    break;
                }
                case 'A':
                {
                    var p = At(5);
                    // WPF's ArcTo takes the SVG end-point form directly; sweep flag 1 is clockwise.
                    ctx.ArcTo(p, new Size(Math.Abs(a[0]), Math.Abs(a[1])), a[2], a[3] != 0,
                        a[4] != 0 ? SweepDirection.Clockwise : SweepDirection.Counterclockwise, true, true);
                    cur = p;
                    break;
                }
            }
            lastCubic = cubic;
            lastQuad = quad;
        }
    }

    private static Point Reflect(Point control, Point about) =>
        new(2 * about.X - control.X, 2 * about.Y - control.Y);

    /// <summary>A figure is closed when a Z comes before the next M.</summary>
    private static bool IsClosed(List<(char Cmd, double[] Args)> segments, int from)
    {
        for (int j = from; j < segments.Count; j++)
        {
            var up = char.ToUpperInvariant(segments[j].Cmd);
            if (up == 'Z') return true;
            if (up == 'M') return false;
        }
        return false;
    }

    /// <summary>
    /// Splits the data into one command per segment; the extra coordinate pairs after an M are
    /// line-tos, as SVG defines.
    /// </summary>
    private static List<(char Cmd, double[] Args)> Parse(string d)
    {
        var list = new List<(char, double[])>();
        int i = 0;
        char cmd = '\0';
        while (true)
        {
            SkipSeparators(d, ref i);
            if (i >= d.Length) break;
            if (char.IsLetter(d[i]))
                cmd = d[i++];
            else if (cmd == '\0')
                throw new FormatException($"Path data must start with a command: {d}");

            int arity = char.ToUpperInvariant(cmd) switch
            {
                'Z' => 0,
                'H' or 'V' => 1,
                'M' or 'L' or 'T' => 2,
                'S' or 'Q' => 4,
                'C' => 6,
                'A' => 7,
                _ => throw new FormatException($"Unknown path command '{cmd}'"),
            };

            var args = new double[arity];
            for (int k = 0; k < arity; k++)
            {
                // The arc's two flags are single digits and may run into the next number ("011").
                args[k] = char.ToUpperInvariant(cmd) == 'A' && k is 3 or 4 ? Flag(d, ref i) : Number(d, ref i);
            }
            list.Add((cmd, args));

            if (arity == 0) cmd = '\0';
            else if (cmd == 'M') cmd = 'L';
            else if (cmd == 'm') cmd = 'l';
        }
        return list;
    }

    private static void SkipSeparators(string d, ref int i)
    {
        while (i < d.Length && (char.IsWhiteSpace(d[i]) || d[i] == ',')) i++;
    }

    private static double Flag(string d, ref int i)
    {
        SkipSeparators(d, ref i);
        if (i >= d.Length || (d[i] != '0' && d[i] != '1'))
            throw new FormatException($"Bad arc flag at {i}: {d}");
        return d[i++] - '0';
    }

    private static double Number(string d, ref int i)
    {
        SkipSeparators(d, ref i);
        int begin = i;
        if (i < d.Length && (d[i] == '-' || d[i] == '+')) i++;
        while (i < d.Length && char.IsDigit(d[i])) i++;
        // A second dot starts the next number (".5.5" is two numbers).
        if (i < d.Length && d[i] == '.')
        {
            i++;
            while (i < d.Length && char.IsDigit(d[i])) i++;
        }
        if (i < d.Length && (d[i] == 'e' || d[i] == 'E') && i > begin)
        {
            int mark = i++;
            if (i < d.Length && (d[i] == '-' || d[i] == '+')) i++;
            if (i < d.Length && char.IsDigit(d[i]))
                while (i < d.Length && char.IsDigit(d[i])) i++;
            else
                i = mark;
        }
        if (!double.TryParse(d.AsSpan(begin, i - begin), NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
            throw new FormatException($"Bad number at {begin}: {d}");
        return value;
    }
}
