/*
 * Two Godot Control overlays redraw themselves every frame. One strokes four nested octagonal
 * outlines inside its rectangle, from a dark shadow in to a pale highlight. The other paints a
 * coordinate grid with alternating line styles, axis captions and a code in each cell. Each turns
 * on processing in _Ready and calls QueueRedraw from _Process, so _Draw reruns every frame against
 * the current Size. Each keeps only the value passed to its constructor.
 */
using Godot;

public partial class ButtonOutlineOverlay : Control
{
    private readonly Color _gold;

    public ButtonOutlineOverlay(Color gold)
    {
        _gold = gold;
    }

    public override void _Ready()
    {
        SetProcess(true);
    }

    public override void _Process(double delta)
    {
        QueueRedraw();
    }

    public override void _Draw()
    {
        Vector2 size = Size;
        // Controls 24 px or less on either side draw nothing, because margins of up to 9.2 plus
        // the corner cuts would collapse or invert the octagon.
        if (size.X <= 24.0f || size.Y <= 24.0f)
        {
            return;
        }

        // Strokes go from outer and thick to inner and thin, so each later line lies on top of the
        // earlier ones; only the third takes its RGB from _gold.
        DrawStroke(Octagon(size, 4.0f, 12.0f), new Color(0.0f, 0.0f, 0.0f, 0.72f), 5.0f);
        DrawStroke(Octagon(size, 5.5f, 12.0f), new Color(0.34f, 0.23f, 0.12f, 0.88f), 2.6f);
        DrawStroke(Octagon(size, 7.0f, 11.0f), new Color(_gold.R, _gold.G, _gold.B, 0.96f), 1.7f);
        DrawStroke(Octagon(size, 9.2f, 9.0f), new Color(1.0f, 0.78f, 0.34f, 0.54f), 0.85f);
    }

    private static Vector2[] Octagon(Vector2 size, float margin, float cornerCut)
    {
        // The cut is capped at 42% of the inner height so short controls keep vertical sides; e.g.
        // height 30, margin 4 gives min(12, 22 * 0.42 = 9.24) = 9.24.
        float cut = Mathf.Min(cornerCut, (size.Y - margin * 2.0f) * 0.42f);
        float left = margin;
        float right = size.X - margin;
        float top = margin;
        float bottom = size.Y - margin;

        return new[]
        {
            new Vector2(left + cut, top),
            new Vector2(right - cut, top),
            new Vector2(right, top + cut),
            new Vector2(right, bottom - cut),
            new Vector2(right - cut, bottom),
            new Vector2(left + cut, bottom),
            new Vector2(left, bottom - cut),
            new Vector2(left, top + cut)
        };
    }

    private void DrawStroke(Vector2[] points, Color color, float width)
    {
        for (int i = 0; i < points.Length; i++)
        {
            // The modulo wraps the last point back to the first, closing the outline.
            DrawLine(points[i], points[(i + 1) % points.Length], color, width, true);
        }
    }
}

public partial class PlacementGridOverlay : Control
{
    private readonly float _step;

    public PlacementGridOverlay(float step)
    {
        _step = step;
    }

    public override void _Ready()
    {
        SetProcess(true);
    }

    public override void _Process(double delta)
    {
        QueueRedraw();
    }

    public override void _Draw()
    {
        Vector2 size = Size;
        Color cool = new Color(0.15f, 0.95f, 1.0f, 0.18f);
        Color warm = new Color(1.0f, 0.62f, 0.2f, 0.3f);
        Color labelColor = new Color(0.7f, 0.96f, 1.0f, 0.88f);
        Color cellLabelColor = new Color(0.92f, 0.66f, 0.32f, 0.58f);
        Color labelBackground = new Color(0.0f, 0.0f, 0.0f, 0.34f);
        Font font = ThemeDB.FallbackFont;

        for (float x = 0.0f; x <= size.X; x += _step)
        {
            // A line is major when its position is an even multiple of _step, so warm and cool
            // lines alternate; with step 40, lines at 0, 80 and 160 are major.
            bool major = Mathf.IsZeroApprox(x % (_step * 2.0f));
            DrawLine(new Vector2(x, 0.0f), new Vector2(x, size.Y), major ? warm : cool, major ? 1.2f : 0.7f);
            DrawString(font, new Vector2(x + 4.0f, 14.0f), $"X:{(int)x}", HorizontalAlignment.Left, -1.0f, 10, labelColor);
        }

        for (float y = 0.0f; y <= size.Y; y += _step)
        {
            bool major = Mathf.IsZeroApprox(y % (_step * 2.0f));
            DrawLine(new Vector2(0.0f, y), new Vector2(size.X, y), major ? warm : cool, major ? 1.2f : 0.7f);
            DrawString(font, new Vector2(4.0f, y + 28.0f), $"Y:{(int)y}", HorizontalAlignment.Left, -1.0f, 10, labelColor);
        }

        // Rounding up keeps a partial last cell; width 100 with step 40 gives 3 columns, the third
        // clipped at the edge.
        int columns = Mathf.CeilToInt(size.X / _step);
        int rows = Mathf.CeilToInt(size.Y / _step);
        for (int row = 0; row < rows; row++)
        {
            for (int column = 0; column < columns; column++)
            {
                // Codes are 1-based and zero-padded, so column 0, row 2 reads X01-Y03.
                string code = $"X{column + 1:00}-Y{row + 1:00}";
                Vector2 cellOrigin = new Vector2(column * _step, row * _step);
                // The 13 px label box sits 5 px in from the cell's left and 4 px above its bottom
                // edge.
                Rect2 labelRect = new Rect2(cellOrigin + new Vector2(5.0f, _step - 17.0f), new Vector2(43.0f, 13.0f));
                DrawRect(labelRect, labelBackground, true);
                DrawString(font, labelRect.Position + new Vector2(3.0f, 10.0f), code, HorizontalAlignment.Left, -1.0f, 9, cellLabelColor);
            }
        }

        DrawString(font, new Vector2(8.0f, 44.0f), "X axis runs left to right", HorizontalAlignment.Left, -1.0f, 11, labelColor);
        DrawString(font, new Vector2(8.0f, 60.0f), "Y axis runs top to bottom", HorizontalAlignment.Left, -1.0f, 11, labelColor);
        DrawString(font, new Vector2(size.X - 306.0f, size.Y - 16.0f), "DEBUG GRID: G toggles // cells are X-column by Y-row", HorizontalAlignment.Left, -1.0f, 11, labelColor);
    }
}
