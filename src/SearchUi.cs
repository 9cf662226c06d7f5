/*
 * Two Godot controls draw market data by hand: a 90-day price graph and a scrolling ticker line.
 * Callers push state through SetMessage or SetHistory, which store fields and call QueueRedraw, so
 * Godot later calls _Draw to paint from those fields. The graph scales each point's average price
 * into a plot rectangle, with a faint high-low bar and a volume bar per point. The ticker advances
 * a pixel offset every frame in _Process. Both controls take the same three-colour palette and
 * clip drawing to their bounds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;

public partial class SearchPriceTrendGraph : Control
{
    private readonly Color _cyan;
    private readonly Color _gold;
    private readonly Color _paper;
    /// <summary>
    /// An empty list makes _Draw show _message instead of a graph, which is why SetMessage clears
    /// it.
    /// </summary>
    private IReadOnlyList<MarketHistoryPoint> _points = [];
    private string _message = "SELECT ITEM // 90D MARKET HISTORY";
    private string _itemName = "";
    private string _hubName = "";

    public SearchPriceTrendGraph(Color cyan, Color gold, Color paper)
    {
        _cyan = cyan;
        _gold = gold;
        _paper = paper;
        ClipContents = true;
    }

    public void SetMessage(string message)
    {
        _points = [];
        // Null or whitespace falls back to a standby line, so the empty graph never shows blank
        // text.
        _message = string.IsNullOrWhiteSpace(message) ? "90D MARKET HISTORY STANDBY" : message;
        QueueRedraw();
    }

    public void SetHistory(IReadOnlyList<MarketHistoryPoint> points, string itemName, string hubName)
    {
        _points = points;
        _itemName = itemName;
        _hubName = hubName;
        // The message is only drawn when there are no points, so it is cleared whenever data
        // arrives.
        _message = points.Count == 0 ? "NO 90D HISTORY FOUND" : "";
        QueueRedraw();
    }

    public override void _Draw()
    {
        Vector2 size = Size;
        // Below 20 pixels the 10-pixel margins would give the plot a negative width or height.
        if (size.X <= 20.0f || size.Y <= 20.0f)
        {
            return;
        }

        Font font = ThemeDB.FallbackFont;
        // The bottom margin is 18 pixels, leaving room for the LOW and HIGH labels drawn 13 pixels
        // above the bottom edge.
        Rect2 plot = new Rect2(10, 10, size.X - 20, size.Y - 28);
        DrawGrid(plot);

        if (_points.Count == 0)
        {
            DrawString(font, new Vector2(12, size.Y * 0.52f), _message, HorizontalAlignment.Left, size.X - 24.0f, 11, new Color(_paper, 0.82f));
            return;
        }

        // Each point contributes its low, high and average, with a zero low or high replaced by
        // the average. Non-positive values are dropped so missing data cannot stretch the range
        // down to zero.
        List<double> prices = _points
            .SelectMany(point => new[] { point.Lowest > 0 ? point.Lowest : point.Average, point.Highest > 0 ? point.Highest : point.Average, point.Average })
            .Where(value => value > 0)
            .ToList();
        if (prices.Count == 0)
        {
            DrawString(font, new Vector2(12, size.Y * 0.52f), "NO PRICE HISTORY FOUND", HorizontalAlignment.Left, size.X - 24.0f, 11, new Color(_paper, 0.82f));
            return;
        }

        double minPrice = prices.Min();
        double maxPrice = prices.Max();
        // A flat series would divide by zero in PriceY, so the range is widened by 1 on each side.
        // For example, every price at 5 gives 4 to 6, and the line sits mid-plot.
        if (Math.Abs(maxPrice - minPrice) < 0.00001)
        {
            maxPrice += 1;
            minPrice = Math.Max(0, minPrice - 1);
        }

        // At least 1, so all-zero volumes give zero-height bars rather than a division by zero.
        double maxVolume = Math.Max(1, _points.Max(point => point.Volume));
        Vector2? previous = null;
        for (int index = 0; index < _points.Count; index++)
        {
            MarketHistoryPoint point = _points[index];
            // A single point is centred. Otherwise points are spread evenly from edge to edge, so
            // 91 points over 300 pixels are 3.33 pixels apart.
            float x = plot.Position.X + (_points.Count == 1 ? plot.Size.X * 0.5f : index * (plot.Size.X / (_points.Count - 1)));
            float y = PriceY(point.Average, minPrice, maxPrice, plot);
            double high = point.Highest > 0 ? point.Highest : point.Average;
            double low = point.Lowest > 0 ? point.Lowest : point.Average;
            float highY = PriceY(high, minPrice, maxPrice, plot);
            float lowY = PriceY(low, minPrice, maxPrice, plot);
            DrawLine(new Vector2(x, highY), new Vector2(x, lowY), new Color(_gold, 0.18f), 1.0f);
            // Volume bars are capped at 18 pixels or 26% of the plot height, whichever is smaller.
            float volumeHeight = (float)(point.Volume / maxVolume) * Math.Min(18.0f, plot.Size.Y * 0.26f);
            DrawRect(new Rect2(x - 1, plot.End.Y - volumeHeight, 2, volumeHeight), new Color(_cyan, 0.16f));

            Vector2 linePoint = new Vector2(x, y);
            if (previous.HasValue)
            {
                // A wide faint copy 2 pixels lower is drawn first, so the solid line lies over its
                // own shadow.
                DrawLine(previous.Value + new Vector2(0, 2), linePoint + new Vector2(0, 2), new Color(_gold, 0.2f), 4.0f, true);
                DrawLine(previous.Value, linePoint, _gold, 2.0f, true);
            }

            previous = linePoint;
        }

        MarketHistoryPoint last = _points[^1];
        // The same zero-to-average fallback as the range, so the labels match the plotted
        // extremes.
        string low90 = FormatIskLocal(_points.Min(point => point.Lowest > 0 ? point.Lowest : point.Average));
        string high90 = FormatIskLocal(_points.Max(point => point.Highest > 0 ? point.Highest : point.Average));
        string latest = FormatIskLocal(last.Average);
        DrawFitted(font, $"{_hubName.ToUpperInvariant()} // 90D AVG", new Rect2(12, 2, size.X * 0.58f, 14), _gold, 9, 7);
        DrawFitted(font, latest, new Rect2(size.X * 0.60f, 2, size.X * 0.34f, 14), _paper, 10, 7, HorizontalAlignment.Right);
        DrawFitted(font, $"LOW {low90}", new Rect2(12, size.Y - 13, size.X * 0.36f, 12), new Color(_paper, 0.76f), 8, 6);
        DrawFitted(font, $"HIGH {high90}", new Rect2(size.X * 0.48f, size.Y - 13, size.X * 0.46f, 12), new Color(_paper, 0.76f), 8, 6, HorizontalAlignment.Right);
    }

    private void DrawGrid(Rect2 plot)
    {
        DrawRect(new Rect2(Vector2.Zero, Size), new Color(0.002f, 0.006f, 0.007f, 0.28f));
        // The 0.1 tolerance keeps float rounding from dropping the last grid line at the right and
        // bottom edges. The row step is at least one pixel, so a plot with no height still ends.
        for (float x = plot.Position.X; x <= plot.End.X + 0.1f; x += plot.Size.X / 6.0f)
        {
            DrawLine(new Vector2(x, plot.Position.Y), new Vector2(x, plot.End.Y), new Color(_cyan, 0.10f), 1.0f);
        }

        for (float y = plot.Position.Y; y <= plot.End.Y + 0.1f; y += Math.Max(1.0f, plot.Size.Y / 4.0f))
        {
            DrawLine(new Vector2(plot.Position.X, y), new Vector2(plot.End.X, y), new Color(_gold, 0.10f), 1.0f);
        }
    }

    private static float PriceY(double price, double minPrice, double maxPrice, Rect2 plot)
    {
        // Out-of-range prices are clamped to the edges. Y is inverted because Godot's y grows
        // downward: with a range of 4 to 6, a price of 5 gives a ratio of 0.5 and lands mid-plot.
        double ratio = (price - minPrice) / (maxPrice - minPrice);
        return plot.End.Y - (float)Math.Clamp(ratio, 0.0, 1.0) * plot.Size.Y;
    }

    private void DrawFitted(Font font, string text, Rect2 rect, Color color, int maxFontSize, int minFontSize, HorizontalAlignment alignment = HorizontalAlignment.Left)
    {
        int fontSize = maxFontSize;
        string fitted = text;
        // The font first shrinks one size at a time down to minFontSize. Only if the text still
        // overflows is it cut.
        while (fontSize > minFontSize && font.GetStringSize(fitted, alignment, -1, fontSize).X > rect.Size.X)
        {
            fontSize--;
        }

        while (fitted.Length > 4 && font.GetStringSize(fitted, alignment, -1, fontSize).X > rect.Size.X)
        {
            // Each pass drops four characters and appends "...", a net loss of one. It stops at
            // four characters even if the text still overflows.
            fitted = fitted[..^4] + "...";
        }

        // DrawString places text by its baseline, so fontSize is added to sit the text inside the
        // rectangle's top.
        DrawString(font, rect.Position + new Vector2(0, fontSize), fitted, alignment, rect.Size.X, fontSize, color);
    }

    /// <summary>
    /// Scales by B, M or K with fewer decimals. For example, 1,234,567 becomes "1.2M". Values under
    /// 10 get three decimals. The N format uses the current culture's separators.
    /// </summary>
    private static string FormatIskLocal(double value)
    {
        double absValue = Math.Abs(value);
        if (absValue >= 1_000_000_000)
        {
            return $"{value / 1_000_000_000.0:N2}B";
        }

        if (absValue >= 1_000_000)
        {
            return $"{value / 1_000_000.0:N1}M";
        }

        if (absValue >= 1_000)
        {
            return $"{value / 1_000.0:N1}K";
        }

        return value >= 10 ? $"{value:N2}" : $"{value:N3}";
    }
}

public partial class MarketTickerControl : Control
{
    private readonly Color _cyan;
    private readonly Color _gold;
    private readonly Color _paper;
    /// <summary>
    /// Grows by 42 pixels per second and is only reset by SetMessage.
    /// </summary>
    private float _offset;
    private string _message = "MARKET TICKER // STANDBY";

    public MarketTickerControl(Color cyan, Color gold, Color paper)
    {
        _cyan = cyan;
        _gold = gold;
        _paper = paper;
        ClipContents = true;
    }

    public void SetMessage(string message)
    {
        _message = string.IsNullOrWhiteSpace(message) ? "MARKET TICKER // STANDBY" : message;
        _offset = 0.0f;
        QueueRedraw();
    }

    public override void _Ready()
    {
        // Turns on per-frame _Process calls, which drive the scrolling.
        SetProcess(true);
    }

    public override void _Process(double delta)
    {
        _offset += (float)delta * 42.0f;
        QueueRedraw();
    }

    public override void _Draw()
    {
        Vector2 size = Size;
        if (size.X <= 20.0f || size.Y <= 10.0f)
        {
            return;
        }

        Font font = ThemeDB.FallbackFont;
        string text = $"   {_message}   ";
        // At least 1, so the modulo below and the loop step are never zero.
        float width = Math.Max(1.0f, font.GetStringSize(text, HorizontalAlignment.Left, -1, 10).X);
        // The text enters from the right edge; once the strip is filled, the offset wraps over one
        // text width, so the copies below shift by a whole copy and the strip never empties.
        float x = _offset < size.X ? size.X - _offset : -((_offset - size.X) % width);
        // With size 200 and a text width of 100: an offset of 50 gives x = 150 as the text enters,
        // and an offset of 350 gives -(150 % 100) = -50.
        float y = size.Y * 0.5f + 10 * 0.36f;

        DrawLine(new Vector2(4, 1), new Vector2(size.X - 4, 1), new Color(_gold, 0.32f), 1.0f);
        DrawLine(new Vector2(4, size.Y - 2), new Vector2(size.X - 4, size.Y - 2), new Color(_cyan, 0.18f), 1.0f);
        // Copies are laid end to end one text width apart until past the right edge, so the strip
        // stays filled.
        for (float drawX = x; drawX < size.X + width; drawX += width)
        {
            Vector2 pos = new Vector2(drawX, y);
            // A near-black copy one pixel down and right is drawn first as a drop shadow.
            DrawString(font, pos + new Vector2(1, 1), text, HorizontalAlignment.Left, -1, 10, new Color(0, 0, 0, 0.88f));
            DrawString(font, pos, text, HorizontalAlignment.Left, -1, 10, _paper);
        }
    }
}
