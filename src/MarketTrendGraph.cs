/*
 * Draws an animated trend panel: a translucent backdrop, a 4-by-4 grid, a 28-point glowing line
 * whose sine-wave shape drifts over time, five fixed bars along the bottom and two labels. The
 * plotted values come only from the point index and _time, which _Process advances each frame
 * before requesting a redraw.
 */
using Godot;

public partial class MarketTrendGraph : Control
{
    private double _time;

    public override void _Ready()
    {
        SetProcess(true);
    }

    public override void _Process(double delta)
    {
        _time += delta;
        QueueRedraw();
    }

    public override void _Draw()
    {
        var size = Size;
        // At 10 pixels or less in either dimension nothing is drawn.
        if (size.X <= 10 || size.Y <= 10)
        {
            return;
        }

        var gridColor = new Color(0.18f, 0.76f, 0.82f, 0.14f);
        var lineColor = new Color(0.24f, 0.92f, 1.0f, 0.72f);
        var barColor = new Color(1.0f, 0.58f, 0.18f, 0.85f);
        var labelColor = new Color(0.88f, 0.94f, 0.96f, 0.82f);
        var font = ThemeDB.FallbackFont;

        DrawRect(new Rect2(Vector2.Zero, size), new Color(0.002f, 0.009f, 0.010f, 0.62f));

        for (var x = 0f; x <= size.X; x += size.X / 4)
        {
            DrawLine(new Vector2(x, 0), new Vector2(x, size.Y), gridColor, 1);
        }

        for (var y = 0f; y <= size.Y; y += size.Y / 4)
        {
            DrawLine(new Vector2(0, y), new Vector2(size.X, y), gridColor, 1);
        }

        Vector2? previous = null;
        var pointCount = 28;
        for (var i = 0; i < pointCount; i++)
        {
            // Points are spread evenly from x=14 to size.X - 14.
            var x = 14 + i * ((size.X - 28) / (pointCount - 1));
            var value = 0.52f + 0.26f * Mathf.Sin(i * 0.52f + (float)_time * 0.55f) + 0.12f * Mathf.Sin(i * 1.18f);
            // The value is clamped to 0.12 to 0.92 and mapped so y grows downward, between 18
            // pixels from the bottom and 20 from the top. Example: size.Y = 200 and value 0.5 give
            // y = 200 - 18 - 0.5 × 162 = 101.
            var y = size.Y - 18 - Mathf.Clamp(value, 0.12f, 0.92f) * (size.Y - 38);
            var point = new Vector2(x, y);

            if (previous is Vector2 last)
            {
                DrawLine(last, point, lineColor, 2, true);
                // A wider, faint copy 3 pixels lower gives the line its glow.
                DrawLine(last + new Vector2(0, 3), point + new Vector2(0, 3), new Color(lineColor, 0.18f), 5, true);
            }

            previous = point;
        }

        var bars = new[] { 0.84f, 0.67f, 0.92f, 0.58f, 0.73f };
        var barWidth = (size.X - 50) / bars.Length;
        for (var i = 0; i < bars.Length; i++)
        {
            // Bar heights are absolute pixels, at most 0.92 × 42, and do not scale with the
            // control's height; each bar leaves a 10-pixel gap before the next.
            var barHeight = bars[i] * 42;
            var barX = 20 + i * barWidth;
            var barY = size.Y - barHeight - 12;
            DrawRect(new Rect2(barX, barY, barWidth - 10, barHeight), new Color(barColor, 0.32f));
            DrawRect(new Rect2(barX, barY, barWidth - 10, 2), barColor);
        }

        DrawString(font, new Vector2(12, 18), "30D VOLUME", HorizontalAlignment.Left, -1, 10, labelColor);
        DrawString(font, new Vector2(size.X - 112, size.Y - 8), "POPULARITY INDEX", HorizontalAlignment.Left, -1, 10, labelColor);
    }
}
