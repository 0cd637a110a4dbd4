/*
 * Draws one of a fixed set of named single-color icons, described as strokes on a 24-unit grid,
 * into any rectangle on a GDI+ surface. Callers pick the icon with one of the string constants and
 * pass it to Draw. Draw scales grid coordinates into the rectangle and switches on the key to emit
 * lines, arcs, ellipses and paths with one shared pen and brush. The private helpers return
 * GraphicsPath objects for shapes that need curves or rounded corners.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace ObvoTor.SuperPack.App.Ui;

/// <summary>
/// Single-color vector icons on a 24x24 grid, drawn with GDI+ strokes.
/// </summary>
public static class Icons
{
    /// <summary>
    /// Keys for Draw's switch. Matching is plain case-sensitive string equality, so callers should
    /// pass these constants rather than retyped literals.
    /// </summary>
    public const string Home = "home";
    public const string Diagnostics = "diagnostics";
    public const string Prepare = "prepare";
    public const string Optimize = "optimize";
    public const string Essentials = "essentials";
    public const string Extras = "extras";
    public const string Subscription = "subscription";
    public const string Check = "check";
    public const string Gamepad = "gamepad";
    public const string Clips = "clips";
    public const string Cpu = "cpu";
    public const string Gpu = "gpu";
    public const string Ram = "ram";
    public const string Disk = "disk";
    public const string Network = "network";
    public const string Compare = "compare";
    public const string Boost = "boost";
    public const string Restore = "restore";
    public const string Key = "key";
    public const string Settings = "settings";
    public const string Broom = "broom";
    public const string Image = "image";
    public const string Alert = "alert";
    public const string Clock = "clock";
    public const string Font = "font";
    public const string Wrench = "wrench";
    public const string Chat = "chat";
    public const string Shield = "shield";
    public const string Thermo = "thermo";
    public const string Trend = "trend";
    public const string Gauge = "gauge";
    public const string Gamepad2 = "gamepad-2";
    public const string Monitor = "monitor";
    public const string Settings2 = "settings-2";
    public const string Sliders = "sliders-horizontal";
    public const string Cog = "cog";

    /// <summary>Draw an icon inside rect, flat on whatever is behind it.
    /// strokeWidth is authored at scale 1 (grid 24); it scales down with the icon
    /// so small sizes stay crisp instead of getting pudgy.</summary>
    public static void Draw(Graphics g, string key, RectangleF rect, Color color, float strokeWidth = 1.7f)
    {
        // Anti-aliasing is set on the caller's Graphics, and the setting stays on g after Draw
        // returns.
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // The smaller side sets the scale, so the icon stays square. A 48x32 rect gives 32/24 =
        // 1.333. Drawing is anchored at rect's top-left with no centering offset, so on a
        // non-square rect the spare width or height is left to the right or below.
        var scale = Math.Min(rect.Width, rect.Height) / 24f;
        // Stroke width scales with the icon but never drops below one pixel. At 1.333 the default
        // 1.7 becomes about 2.27. A 12x12 rect gives scale 0.5 and 0.85, which is raised to 1.
        // Round caps and joins also turn near-zero-length lines into dots.
        using var pen = new Pen(color, Math.Max(1f, strokeWidth * scale)) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round };
        using var brush = new SolidBrush(color);
        // Maps a grid point into device space. With rect at (10,10) and scale 2, P(12,4) gives
        // (34,18). S scales lengths only and adds no offset, so it is used for widths, heights and
        // radii.
        PointF P(float x, float y) => new(rect.X + x * scale, rect.Y + y * scale);
        float S(float v) => v * scale;
        // Strokes a rounded rectangle whose position and size are already in device space, which
        // is why callers pass P(...) and S(...) values. The path is disposed after each stroke.
        void RoundRect(PointF topLeft, float width, float height, float radius)
        {
            using var path = RoundedRect(topLeft, width, height, radius);
            g.DrawPath(pen, path);
        }
        // A key that matches no case draws nothing and raises no error.
        switch (key)
        {
            case Home:
                g.DrawLines(pen, new[] { P(4, 11.5f), P(12, 4), P(20, 11.5f) });
                g.DrawLines(pen, new[] { P(6, 10), P(6, 19), P(9, 19), P(9, 13), P(13, 13), P(13, 19), P(16, 19), P(16, 10) });
                break;
            case Diagnostics:
                // DrawRectangle takes separate coordinates, so P is evaluated twice for X and Y.
                // All three bars end at grid y 20 (12+8, 7+13, 3.5+16.5), so they share a
                // baseline.
                g.DrawRectangle(pen, P(4, 12).X, P(4, 12).Y, S(3.4f), S(8));
                g.DrawRectangle(pen, P(10.3f, 7).X, P(10.3f, 7).Y, S(3.4f), S(13));
                g.DrawRectangle(pen, P(16.6f, 3.5f).X, P(16.6f, 3.5f).Y, S(3.4f), S(16.5f));
                break;
            case Prepare:
                RoundRect(P(5, 4.5f), S(14), S(16), S(2));
                // Short raised tab on the top edge of the rounded rectangle, with the tick mark
                // below it.
                g.DrawLines(pen, new[] { P(9, 4.5f), P(9, 3.6f), P(15, 3.6f), P(15, 4.5f) });
                g.DrawLines(pen, new[] { P(8.5f, 13.5f), P(10.7f, 15.7f), P(15.5f, 10.9f) });
                break;
            case Optimize:
                // Closed six-point zigzag polygon. DrawPolygon joins the last point back to the
                // first.
                g.DrawPolygon(pen, new[] { P(13, 2), P(4.5f, 13.5f), P(10.2f, 13.5f), P(10.5f, 22), P(19.5f, 10), P(13.8f, 10) });
                break;
            case Essentials:
                g.DrawEllipse(pen, P(6.5f, 6.5f).X, P(6.5f, 6.5f).Y, S(11), S(11));
                g.DrawEllipse(pen, P(9.7f, 9.7f).X, P(9.7f, 9.7f).Y, S(4.6f), S(4.6f));
                // Six short radial strokes at 60-degree steps, from radius 6.6 to 9.3 around the
                // grid center (12,12). For 60 degrees, cos 0.5 and sin about 0.866 put the inner
                // end near grid (15.3, 17.7).
                var spokesEssentials = new[] { 0, 60, 120, 180, 240, 300 };
                foreach (var deg in spokesEssentials)
                {
                    var a = deg * Math.PI / 180;
                    var p1 = P(12 + (float)(6.6 * Math.Cos(a)), 12 + (float)(6.6 * Math.Sin(a)));
                    var p2 = P(12 + (float)(9.3 * Math.Cos(a)), 12 + (float)(9.3 * Math.Sin(a)));
                    g.DrawLine(pen, p1, p2);
                }
                break;
            case Extras:
                // Four 7x7 squares in a 2x2 layout, separated by a 2-unit gap between grid 11 and
                // 13.
                RoundRect(P(4, 4), S(7), S(7), S(1.3f));
                RoundRect(P(13, 4), S(7), S(7), S(1.3f));
                RoundRect(P(4, 13), S(7), S(7), S(1.3f));
                RoundRect(P(13, 13), S(7), S(7), S(1.3f));
                break;
            case Subscription:
                g.DrawPolygon(pen, new[] { P(12, 3), P(5, 5.5f), P(5, 11.1f), P(12, 20.5f), P(19, 11.1f), P(19, 5.5f) });
                g.DrawLines(pen, new[] { P(9, 12.2f), P(11, 14.2f), P(15, 10) });
                break;
            case Check:
                g.DrawLines(pen, new[] { P(4, 12.5f), P(9, 17.5f), P(20, 6) });
                break;
            case Network:
                // Concentric arcs of radius 4, 8 and 12 around grid (12,19). The bounding box is
                // (12-r, 19-r) with side 2r. GDI+ measures angles clockwise from +x with y
                // pointing down, so 225 to 315 degrees is the upper quarter.
                foreach (var r in new float[] { 4f, 8f, 12f })
                    g.DrawArc(pen, P(12 - r, 19 - r).X, P(12 - r, 19 - r).Y, S(2 * r), S(2 * r), 225, 90);
                // A filled 2.4-unit dot centered on (12,19), the common center of the arcs.
                g.FillEllipse(brush, P(10.8f, 17.8f).X, P(10.8f, 17.8f).Y, S(2.4f), S(2.4f));
                break;
            case Compare:
                // Short and tall rounded bars with a right-pointing arrow between them. The arrow
                // shaft runs from x 10 to 13.5, and the head's tip is at (14,12).
                RoundRect(P(3.5f, 13), S(5), S(7.5f), S(1.2f));
                RoundRect(P(15.5f, 4), S(5), S(17), S(1.2f));
                g.DrawLines(pen, new[] { P(10, 12), P(13.5f, 12) });
                g.DrawLines(pen, new[] { P(12, 10), P(14, 12), P(12, 14) });
                break;
            case Gamepad:
                RoundRect(P(3, 8), S(18), S(9), S(4));
                g.DrawLines(pen, new[] { P(8, 10.5f), P(8, 14.5f) });
                g.DrawLines(pen, new[] { P(6, 12.5f), P(10, 12.5f) });
                // Two filled 1.8-unit dots, offset diagonally on the right side of the body.
                g.FillEllipse(brush, P(15.2f, 10.2f).X, P(15.2f, 10.2f).Y, S(1.8f), S(1.8f));
                g.FillEllipse(brush, P(17.4f, 12.4f).X, P(17.4f, 12.4f).Y, S(1.8f), S(1.8f));
                break;
            case Clips:
                RoundRect(P(3, 6.5f), S(13), S(11), S(2.5f));
                // An open three-segment line attached to the right edge (x 16) of the rounded
                // body.
                g.DrawLines(pen, new[] { P(16, 10.5f), P(21, 7.5f), P(21, 16.5f), P(16, 13.5f) });
                g.FillEllipse(brush, P(7.6f, 10.6f).X, P(7.6f, 10.6f).Y, S(3.8f), S(3.8f));
                break;
            case Cpu:
                RoundRect(P(6, 6), S(12), S(12), S(1.5f));
                RoundRect(P(9.5f, 9.5f), S(5), S(5), S(1));
                // Three pins on each side at 9, 12 and 15. Pins run from the grid edge (2.5 or
                // 21.5) to just short of the 6..18 body, ending at 4.7 or 19.3.
                foreach (var n in new float[] { 9f, 12f, 15f })
                {
                    g.DrawLine(pen, P(n, 2.5f), P(n, 4.7f));
                    g.DrawLine(pen, P(n, 19.3f), P(n, 21.5f));
                }
                foreach (var n in new float[] { 9f, 12f, 15f })
                {
                    g.DrawLine(pen, P(2.5f, n), P(4.7f, n));
                    g.DrawLine(pen, P(19.3f, n), P(21.5f, n));
                }
                break;
            case Gpu:
                RoundRect(P(3, 7), S(18), S(10), S(2));
                g.DrawEllipse(pen, P(5.8f, 9.8f).X, P(5.8f, 9.8f).Y, S(4.4f), S(4.4f));
                g.DrawEllipse(pen, P(12.3f, 9.8f).X, P(12.3f, 9.8f).Y, S(4.4f), S(4.4f));
                break;
            case Ram:
                RoundRect(P(4, 5), S(16), S(9), S(1.5f));
                // Four pins hang 3 units below the bottom edge of the 16x9 body, at y 14.
                foreach (var n in new float[] { 7f, 10f, 13f, 16f })
                    g.DrawLine(pen, P(n, 14), P(n, 17));
                break;
            case Disk:
                RoundRect(P(4, 4), S(16), S(16), S(2));
                g.DrawEllipse(pen, P(8.8f, 8.8f).X, P(8.8f, 8.8f).Y, S(6.4f), S(6.4f));
                g.FillEllipse(brush, P(11.4f, 11.4f).X, P(11.4f, 11.4f).Y, S(1.2f), S(1.2f));
                break;
            case Boost:
                // The rocket outline comes from RocketBody, which is given the local P and S
                // functions so it can work in grid units.
                g.DrawPath(pen, RocketBody(P, S));
                g.DrawEllipse(pen, P(10.4f, 8.6f).X, P(10.4f, 8.6f).Y, S(3.2f), S(3.2f));
                // Left and right fins are mirror images about x 12. The left fin's x values 8.4,
                // 5.2 and 7.6 match the right fin's 15.6, 18.8 and 16.4, since 24 minus each gives
                // the other.
                g.DrawLines(pen, new[] { P(8.4f, 14.6f), P(5.2f, 15.4f), P(7.6f, 11.2f) });
                g.DrawLines(pen, new[] { P(15.6f, 14.6f), P(18.8f, 15.4f), P(16.4f, 11.2f) });
                g.DrawLines(pen, new[] { P(12, 18.4f), P(12, 21.5f) });
                break;
            case Restore:
                // A 270-degree arc from 150 to 420 (that is, 60) degrees on a 15-unit circle. The
                // polyline after it sits near the arc's starting end.
                g.DrawArc(pen, P(4.5f, 4.5f).X, P(4.5f, 4.5f).Y, S(15), S(15), 150, 270);
                g.DrawLines(pen, new[] { P(3.2f, 3.8f), P(4.6f, 8.6f), P(9.2f, 7.2f) });
                g.DrawLines(pen, new[] { P(12, 8), P(12, 12.2f), P(15, 14) });
                break;
            case Key:
                g.DrawEllipse(pen, P(3.5f, 8.5f).X, P(3.5f, 8.5f).Y, S(7), S(7));
                g.DrawLines(pen, new[] { P(10.5f, 12), P(20.5f, 12) });
                g.DrawLines(pen, new[] { P(17, 12), P(17, 15.5f) });
                g.DrawLines(pen, new[] { P(20.5f, 12), P(20.5f, 15) });
                break;
            case Broom:
                g.DrawLines(pen, new[] { P(19, 3.5f), P(11.5f, 11) });
                g.DrawPolygon(pen, new[] { P(11.5f, 11), P(14, 13.5f), P(9, 20.5f), P(3.5f, 19), P(5.5f, 14) });
                g.DrawLines(pen, new[] { P(8.2f, 14.6f), P(9.5f, 18.2f) });
                break;
            case Image:
                RoundRect(P(3.5f, 5), S(17), S(14), S(2));
                g.DrawEllipse(pen, P(7, 8.2f).X, P(7, 8.2f).Y, S(3), S(3));
                g.DrawLines(pen, new[] { P(4.5f, 17.5f), P(10, 13), P(13.5f, 16), P(16, 13.5f), P(19.5f, 17) });
                break;
            case Thermo:
                // The half-circle from 180 to 360 degrees is the top cap. The two vertical lines
                // at x 9.5 and 14.5 match its 5-unit width.
                g.DrawArc(pen, P(9.5f, 3).X, P(9.5f, 3).Y, S(5), S(5), 180, 180);
                g.DrawLine(pen, P(9.5f, 5.5f), P(9.5f, 14.6f));
                g.DrawLine(pen, P(14.5f, 5.5f), P(14.5f, 14.6f));
                // A 290-degree arc on a 10.8-unit circle, ending at 415, that is 55, degrees. It
                // leaves a 70-degree opening between 55 and 125 degrees.
                g.DrawArc(pen, P(6.6f, 12.6f).X, P(6.6f, 12.6f).Y, S(10.8f), S(10.8f), 125, 290);
                g.FillEllipse(brush, P(9.6f, 15.6f).X, P(9.6f, 15.6f).Y, S(4.8f), S(4.8f));
                g.DrawLine(pen, P(12, 9), P(12, 16));
                break;
            case Trend:
                g.DrawLines(pen, new[] { P(3, 17.5f), P(9, 11.5f), P(13, 14.5f), P(21, 6.5f) });
                // Two strokes meeting at the polyline's end (21,6.5) form a right-angle arrowhead
                // there.
                g.DrawLines(pen, new[] { P(15.5f, 6.5f), P(21, 6.5f), P(21, 12) });
                break;
            case Alert:
                // Closed triangle. The vertical stroke and the filled dot below it are both
                // centered on x 12.
                g.DrawPolygon(pen, new[] { P(12, 3.8f), P(21, 19.5f), P(3, 19.5f) });
                g.DrawLine(pen, P(12, 9.5f), P(12, 14));
                g.FillEllipse(brush, P(11.1f, 15.9f).X, P(11.1f, 15.9f).Y, S(1.8f), S(1.8f));
                break;
            case Clock:
                g.DrawEllipse(pen, P(3.5f, 3.5f).X, P(3.5f, 3.5f).Y, S(17), S(17));
                g.DrawLines(pen, new[] { P(12, 7.5f), P(12, 12), P(15.5f, 14) });
                break;
            case Font:
                g.DrawLines(pen, new[] { P(4.5f, 7), P(4.5f, 5.5f), P(13.5f, 5.5f), P(13.5f, 7) });
                g.DrawLine(pen, P(9, 5.5f), P(9, 18.5f));
                g.DrawLine(pen, P(7, 18.5f), P(11, 18.5f));
                g.DrawLines(pen, new[] { P(14.5f, 11), P(14.5f, 10), P(20, 10), P(20, 11) });
                g.DrawLine(pen, P(17.2f, 10), P(17.2f, 18.5f));
                break;
            case Wrench:
                // A 270-degree arc from 90 to 360 degrees on an 8.5-unit circle whose box starts
                // at grid (12,3). The straight line then runs from near the arc down to
                // (4.5,19.5).
                g.DrawArc(pen, P(12, 3).X, P(12, 3).Y, S(8.5f), S(8.5f), 90, 270);
                g.DrawLines(pen, new[] { P(14.2f, 9.8f), P(4.5f, 19.5f) });
                g.DrawLines(pen, new[] { P(16, 7.5f), P(18.5f, 7.5f), P(18.5f, 5) });
                break;
            case Chat:
                // Seven-point closed outline. The (11,16), (7,19.5), (7,16) stretch forms a tail
                // below the 4..20 by 5..16 box.
                g.DrawPolygon(pen, new[] { P(4, 5), P(20, 5), P(20, 16), P(11, 16), P(7, 19.5f), P(7, 16), P(4, 16) });
                g.DrawLine(pen, P(8, 9), P(16, 9));
                g.DrawLine(pen, P(8, 12.2f), P(13.5f, 12.2f));
                break;
            case Shield:
                // The path is built from cubic Beziers and lines, each starting at the previous
                // end point. CloseFigure then adds the final straight edge from (20,6) back to the
                // start (20,13).
                using (var path = new GraphicsPath())
                {
                    path.AddBezier(P(20, 13), P(20, 18), P(16.5f, 20.5f), P(12.34f, 21.95f));
                    path.AddLine(P(12.34f, 21.95f), P(11.67f, 21.94f));
                    path.AddBezier(P(11.67f, 21.94f), P(7.5f, 20.5f), P(4, 18), P(4, 13));
                    path.AddLine(P(4, 13), P(4, 6));
                    path.AddBezier(P(4, 6), P(4, 5.45f), P(4.45f, 5), P(5, 5));
                    path.AddBezier(P(5, 5), P(7, 5), P(9.5f, 3.8f), P(11.24f, 2.28f));
                    path.AddBezier(P(11.24f, 2.28f), P(11.7f, 1.9f), P(12.3f, 1.9f), P(12.76f, 2.28f));
                    path.AddBezier(P(12.76f, 2.28f), P(14.51f, 3.81f), P(17, 5), P(19, 5));
                    path.AddBezier(P(19, 5), P(19.55f, 5), P(20, 5.45f), P(20, 6));
                    path.CloseFigure();
                    g.DrawPath(pen, path);
                }
                break;
            // Draws the same figure as the Essentials case.
            case Settings:
                g.DrawEllipse(pen, P(6.5f, 6.5f).X, P(6.5f, 6.5f).Y, S(11), S(11));
                g.DrawEllipse(pen, P(9.7f, 9.7f).X, P(9.7f, 9.7f).Y, S(4.6f), S(4.6f));
                var spokesSettings = new[] { 0, 60, 120, 180, 240, 300 };
                foreach (var deg in spokesSettings)
                {
                    var a = deg * Math.PI / 180;
                    var p1 = P(12 + (float)(6.6 * Math.Cos(a)), 12 + (float)(6.6 * Math.Sin(a)));
                    var p2 = P(12 + (float)(9.3 * Math.Cos(a)), 12 + (float)(9.3 * Math.Sin(a)));
                    g.DrawLine(pen, p1, p2);
                }
                break;
            case Gamepad2:
                // Closed path of lines and Beziers. The four-argument Bezier form takes start, two
                // control points and end. The outline is symmetric about x 12; for example, 6.68
                // and 17.32 add up to 24.
                using (var path = new GraphicsPath())
                {
                    path.AddLine(P(17.32f, 5f), P(6.68f, 5f));
                    path.AddBezier(P(6.68f, 5f), P(4.6f, 5f), P(2.9f, 6.6f), P(2.7f, 8.6f));
                    path.AddBezier(P(2.7f, 8.6f), P(2.6f, 9.4f), P(2f, 14.5f), P(2f, 16f));
                    path.AddBezier(P(2f, 16f), P(2f, 17.66f), P(3.34f, 19f), P(5f, 19f));
                    path.AddBezier(P(5f, 19f), P(6f, 19f), P(6.5f, 18.5f), P(7f, 18f));
                    path.AddLine(P(7f, 18f), P(8.414f, 16.586f));
                    path.AddBezier(P(8.414f, 16.586f), P(8.79f, 16.21f), P(9.3f, 16f), P(9.83f, 16f));
                    path.AddLine(P(9.83f, 16f), P(14.17f, 16f));
                    path.AddBezier(P(14.17f, 16f), P(14.7f, 16f), P(15.2f, 16.21f), P(15.586f, 16.586f));
                    path.AddLine(P(15.586f, 16.586f), P(17f, 18f));
                    path.AddBezier(P(17f, 18f), P(17.5f, 18.5f), P(18f, 19f), P(19f, 19f));
                    path.AddBezier(P(19f, 19f), P(20.66f, 19f), P(22f, 17.66f), P(22f, 16f));
                    path.AddBezier(P(22f, 16f), P(22f, 14.455f), P(21.396f, 9.416f), P(21.315f, 8.742f));
                    path.AddBezier(P(21.298f, 8.591f), P(21.1f, 6.5f), P(19.4f, 5f), P(17.32f, 5f));
                    path.CloseFigure();
                    g.DrawPath(pen, path);
                }
                g.DrawLine(pen, P(6, 11), P(10, 11));
                g.DrawLine(pen, P(8, 9), P(8, 13));
                // A line only 0.01 units long. With the round caps from the pen, it shows as a dot
                // about one pen width across.
                g.DrawLine(pen, P(15, 12), P(15.01f, 12));
                g.DrawLine(pen, P(18, 10), P(18.01f, 10));
                break;
            case Gauge:
                // The box at (2,4) with side 20 centers the circle on (12,14). Sweeping 240
                // degrees from 150 ends at 390, that is 30, degrees, leaving the lower 120 degrees
                // open. The needle runs from that center to (16,10), up and to the right at 45
                // degrees.
                g.DrawArc(pen, P(2, 4).X, P(2, 4).Y, S(20), S(20), 150, 240);
                g.DrawLine(pen, P(12, 14), P(16, 10));
                break;
            case Monitor:
                RoundRect(P(2, 3), S(20), S(14), S(2));
                g.DrawLine(pen, P(8, 21), P(16, 21));
                g.DrawLine(pen, P(12, 17), P(12, 21));
                break;
            case Settings2:
                // Each horizontal line stops at the edge of its 6-unit circle. The circle at
                // (14,14) spans x 14..20, and the upper one at (4,4) spans x 4..10.
                g.DrawLine(pen, P(20, 7), P(11, 7));
                g.DrawLine(pen, P(14, 17), P(5, 17));
                g.DrawEllipse(pen, P(14, 14).X, P(14, 14).Y, S(6), S(6));
                g.DrawEllipse(pen, P(4, 4).X, P(4, 4).Y, S(6), S(6));
                break;
            case Sliders:
                // Three tracks at y 4, 12 and 20, each split by a gap. A 4-unit vertical knob
                // fills each gap, at x 14, 8 and 16.
                g.DrawLine(pen, P(21, 4), P(14, 4));
                g.DrawLine(pen, P(10, 4), P(3, 4));
                g.DrawLine(pen, P(21, 12), P(12, 12));
                g.DrawLine(pen, P(8, 12), P(3, 12));
                g.DrawLine(pen, P(21, 20), P(16, 20));
                g.DrawLine(pen, P(12, 20), P(3, 20));
                g.DrawLine(pen, P(14, 2), P(14, 6));
                g.DrawLine(pen, P(8, 10), P(8, 14));
                g.DrawLine(pen, P(16, 18), P(16, 22));
                break;
            case Cog:
                var points = new List<PointF>();
                // Eight teeth, one every pi/4 radians (45 degrees). Each tooth adds four vertices,
                // giving a 32-point polygon.
                for (int i = 0; i < 8; i++)
                {
                    var centerAngle = i * Math.PI / 4d;
                    // The offsets are in radians around the tooth center. The root corners sit at
                    // plus or minus 0.3 on radius 7.6, and the tip corners at plus or minus 0.2 on
                    // radius 10.2, so each tooth narrows outward. Connecting root to root between
                    // teeth forms the gaps.
                    var toothForm = new[] { (-0.3d, 7.6f), (-0.2d, 10.2f), (0.2d, 10.2f), (0.3d, 7.6f) };
                    foreach (var (offset, radius) in toothForm)
                    {
                        var a = centerAngle + offset;
                        points.Add(P(12 + radius * (float)Math.Cos(a), 12 + radius * (float)Math.Sin(a)));
                    }
                }
                g.DrawPolygon(pen, points.ToArray());
                g.DrawEllipse(pen, P(8.8f, 8.8f).X, P(8.8f, 8.8f).Y, S(6.4f), S(6.4f));
                break;
        }
    }

    /// <summary>
    /// Builds the body in grid units through the passed point mapper. The outline is two mirrored
    /// Beziers joined by a straight base at y 18.4. The second Bezier ends at the first one's
    /// start, (12,2.5), so the outline meets itself without CloseFigure. The path is returned to
    /// the caller.
    /// </summary>
    private static GraphicsPath RocketBody(Func<float, float, PointF> pt, Func<float, float> sc)
    {
        var path = new GraphicsPath();
        path.AddBezier(pt(12, 2.5f), pt(7.5f, 6), pt(7.5f, 12), pt(8.6f, 18.4f));
        path.AddLine(pt(8.6f, 18.4f), pt(15.4f, 18.4f));
        path.AddBezier(pt(15.4f, 18.4f), pt(16.5f, 12), pt(16.5f, 6), pt(12, 2.5f));
        return path;
    }

    /// <summary>
    /// Adapts the point, width and height form used in Draw to UiDrawing.RoundedPath, which takes a
    /// RectangleF. Inputs are already in device units, and the caller owns the returned path;
    /// RoundRect disposes it.
    /// </summary>
    private static GraphicsPath RoundedRect(PointF topLeft, float width, float height, float radius)
    {
        return UiDrawing.RoundedPath(new RectangleF(topLeft.X, topLeft.Y, width, height), radius);
    }
}
