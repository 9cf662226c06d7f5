/*
 * Draws a read-only text summary of one market route: the item, the jump count, where to buy from
 * a sell order and where to sell into a buy order, the quantities and the net profit. SetRoute
 * stores the route and asks for a redraw. _Draw then lays out rows from top to bottom, keeping a
 * running y offset that DrawSection moves forward by reference. Single-line text is shrunk and
 * then cut short by DrawFitted, while location names wrap across lines through DrawWrapped. When
 * no route is set, placeholder prompts are drawn instead.
 */
using Godot;

public partial class MarketRouteDetailPanel : Control
{
    private readonly Color _cyan;
    private readonly Color _gold;
    private readonly Color _paper;
    /// <summary>
    /// Stays null until SetRoute is called, and null selects the placeholder branch in _Draw.
    /// </summary>
    private MarketRoute _route;

    public MarketRouteDetailPanel(Color cyan, Color gold, Color paper)
    {
        _cyan = cyan;
        _gold = gold;
        _paper = paper;
    }

    public void SetRoute(MarketRoute route)
    {
        _route = route;
        // Godot only calls _Draw when a redraw is queued, so without this call the panel would
        // keep showing the previous route.
        QueueRedraw();
    }

    public override void _Draw()
    {
        Vector2 panelSize = Size;
        // Skips all drawing while the panel is 20 pixels or smaller in either direction.
        if (panelSize.X <= 20 || panelSize.Y <= 20)
            return;

        Font font = ThemeDB.FallbackFont;
        DrawString(font, new Vector2(0, 16), "ROUTE DETAIL", HorizontalAlignment.Left, -1, 11, _gold);

        if (_route == null)
        {
            DrawString(font, new Vector2(0, 48), "SELECT A MARKET BAR", HorizontalAlignment.Left, -1, 13, _cyan);
            DrawString(font, new Vector2(0, 72), "BUY AND SELL SYSTEMS WILL DISPLAY HERE", HorizontalAlignment.Left, -1, 9, new Color(_paper, 0.62f));
            return;
        }

        // y marks the top of each row's box, and DrawFitted adds the font size to it to get the
        // baseline.
        float y = 44;
        DrawFitted(font, _route.Item, new Rect2(0, y, panelSize.X, 26), _paper, 15, 9);
        y += 25;
        DrawFitted(font, $"SEARCH NAME: {_route.Item}", new Rect2(0, y, panelSize.X, 20), _cyan, 10, 7);
        y += 18;
        DrawFitted(font, $"ROUTE: {FormatJumpsLocal(_route.RouteJumps)}", new Rect2(0, y, panelSize.X, 18), _gold, 10, 7);
        y += 24;

        DrawSection(font, "BUY FROM SELL ORDER", _route.SellLocation,
            $"{FormatIskLocal(_route.LowestSellPrice)} ISK",
            $"SELL QTY: {_route.SourceQuantityAvailable:N0}", ref y, panelSize.X);

        y += 18;
        DrawSection(font, "SELL INTO BUY ORDER", _route.BuyLocation,
            $"{FormatIskLocal(_route.HighestBuyPrice)} ISK",
            $"BUY DEMAND: {_route.DestinationQuantityDemanded:N0}", ref y, panelSize.X);

        y += 24;
        DrawFitted(font, $"TRADABLE QTY: {_route.TradableQuantity:N0}", new Rect2(0, y, panelSize.X, 18), _cyan, 10, 7);
        y += 18;
        DrawFitted(font, $"NET PROFIT: {FormatCompactIskLocal(_route.ProfitAvailable)}", new Rect2(0, y, panelSize.X, 22), new Color(0.50f, 1.00f, 0.24f), 12, 8);
    }

    /// <summary>
    /// Each call moves y down by 102 pixels in total (18 + 48 + 18 + 18), so the 52-pixel wrap box
    /// slightly overlaps the price row.
    /// </summary>
    private void DrawSection(Font font, string title, string location, string price, string quantity, ref float y, float width)
    {
        DrawString(font, new Vector2(0, y), title, HorizontalAlignment.Left, -1, 9, _gold);
        y += 18;
        DrawWrapped(font, location, new Rect2(0, y, width, 52), _cyan, 10);
        y += 48;
        DrawFitted(font, price, new Rect2(0, y, width, 18), _paper, 11, 8);
        y += 18;
        DrawFitted(font, quantity, new Rect2(0, y, width, 18), new Color(_paper, 0.72f), 9, 7);
        y += 18;
    }

    private void DrawWrapped(Font font, string text, Rect2 rect, Color color, int fontSize)
    {
        string[] words = text.Split(' ', System.StringSplitOptions.RemoveEmptyEntries);
        string line = "";
        float lineY = rect.Position.Y;

        foreach (string word in words)
        {
            string test = string.IsNullOrWhiteSpace(line) ? word : line + " " + word;
            Vector2 measured = font.GetStringSize(test, HorizontalAlignment.Left, -1, fontSize);

            // When the line is still empty, a word wider than the box is kept on it, so that word
            // is drawn whole rather than broken.
            if (measured.X > rect.Size.X && !string.IsNullOrWhiteSpace(line))
            {
                DrawString(font, new Vector2(rect.Position.X, lineY), line, HorizontalAlignment.Left, -1, fontSize, color);
                // At size 10 the lines sit 15 pixels apart, at offsets 0, 15, 30 and 45. The next
                // step reaches 60, which is past the 52-pixel box, so at most four lines are
                // drawn.
                lineY += fontSize + 5;
                line = word;

                if (lineY > rect.Position.Y + rect.Size.Y)
                    return;
            }
            else
            {
                line = test;
            }
        }

        if (!string.IsNullOrWhiteSpace(line) && lineY <= rect.Position.Y + rect.Size.Y)
        {
            DrawString(font, new Vector2(rect.Position.X, lineY), line, HorizontalAlignment.Left, -1, fontSize, color);
        }
    }

    private void DrawFitted(Font font, string text, Rect2 rect, Color color, int maxFontSize, int minFontSize)
    {
        int fontSize = maxFontSize;
        string fitted = text;

        // The font size drops one point at a time until the text fits or reaches the minimum size.
        while (fontSize > minFontSize && font.GetStringSize(fitted, HorizontalAlignment.Left, -1, fontSize).X > rect.Size.X)
            fontSize--;

        // Each pass removes four characters and adds three dots, so the text gets one character
        // shorter: "ABCDEFGH" becomes "ABCD..." and then "ABC...".
        while (fitted.Length > 4 && font.GetStringSize(fitted, HorizontalAlignment.Left, -1, fontSize).X > rect.Size.X)
            fitted = fitted[..^4] + "...";

        DrawString(font, new Vector2(rect.Position.X, rect.Position.Y + fontSize), fitted, HorizontalAlignment.Left, -1, fontSize, color);
    }

    private static string FormatIskLocal(double value)
    {
        // Amounts of 1000 or more drop the decimals, so 1234.56 becomes "1,235", while 12.5
        // becomes "12.50".
        return value >= 1000 ? $"{value:N0}" : $"{value:N2}";
    }

    private static string FormatCompactIskLocal(double value)
    {
        // Uses the absolute value so that losses get the same suffix as gains: -2,500,000 becomes
        // "-2.5M ISK".
        double absValue = System.Math.Abs(value);
        if (absValue >= 1_000_000_000) return $"{value / 1_000_000_000:N2}B ISK";
        if (absValue >= 1_000_000) return $"{value / 1_000_000:N1}M ISK";
        if (absValue >= 1_000) return $"{value / 1_000:N1}K ISK";
        return $"{value:N0} ISK";
    }

    private static string FormatJumpsLocal(int jumps)
    {
        // A negative jump count is shown as unknown rather than as a number.
        return jumps < 0 ? "JUMPS UNKNOWN" : $"{jumps:N0} JUMPS";
    }
}
