/*
 * Shows up to five buy orders as ranked rows with station, region, price, quantity and system, or
 * a single status message when there are no orders. A click on a row raises OrderSelected with
 * that row's order. SetMessage clears the orders so the message is drawn, and SetOrders sets a
 * message only for an empty list. _Draw and RowIndexAt derive the same row top and row height from
 * the control's height, so the two must change together.
 */
using System;
using System.Collections.Generic;
using Godot;

public partial class SearchBuyOrdersPanel : Control
{
    public event Action<MarketBuyOrderResult>? OrderSelected;

    private readonly Color _cyan;
    private readonly Color _gold;
    private readonly Color _paper;
    private IReadOnlyList<MarketBuyOrderResult> _orders = Array.Empty<MarketBuyOrderResult>();
    private string _message = "ENTER ITEM NAME";

    public SearchBuyOrdersPanel(Color cyan, Color gold, Color paper)
    {
        _cyan = cyan;
        _gold = gold;
        _paper = paper;
    }

    public void SetMessage(string message)
    {
        _orders = Array.Empty<MarketBuyOrderResult>();
        _message = message;
        QueueRedraw();
    }

    public void SetOrders(IReadOnlyList<MarketBuyOrderResult> orders)
    {
        _orders = orders;
        // The empty string is never drawn, because _Draw only shows the message when there are no
        // orders.
        _message = orders.Count == 0 ? "NO ACTIVE BUY ORDERS FOUND" : "";
        QueueRedraw();
    }

    public override void _GuiInput(InputEvent @event)
    {
        if (@event is InputEventMouseButton mouse &&
            mouse.ButtonIndex == MouseButton.Left &&
            mouse.Pressed)
        {
            var index = RowIndexAt(mouse.Position);
            if (index >= 0 && index < _orders.Count)
            {
                OrderSelected?.Invoke(_orders[index]);
                GetViewport().SetInputAsHandled();
            }
        }
    }

    public override void _Draw()
    {
        var font = ThemeDB.FallbackFont;
        var size = Size;
        // Below 20 pixels in either direction nothing is drawn at all.
        if (size.X <= 20f || size.Y <= 20f)
        {
            return;
        }

        if (_orders.Count == 0)
        {
            DrawString(font, new Vector2(size.X * 0.06f, size.Y * 0.22f), _message, HorizontalAlignment.Left, -1, 13, _paper);
            return;
        }

        var rowTop = size.Y * 0.146f;
        var rowHeight = size.Y * 0.168f;

        for (var i = 0; i < Math.Min(5, _orders.Count); i++)
        {
            var order = _orders[i];
            var y = rowTop + rowHeight * i;
            // The first three ranks are drawn in gold and at a larger font size.
            var color = i < 3 ? _gold : _paper;
            DrawString(font, new Vector2(size.X * 0.036f, y + rowHeight * 0.47f), $"{i + 1}", HorizontalAlignment.Center, size.X * 0.07f, i < 3 ? 24 : 17, color);
            DrawFitted(font, order.Station, new Rect2(size.X * 0.135f, y + rowHeight * 0.18f, size.X * 0.285f, 18), _paper, 12, 8);
            DrawFitted(font, order.Region, new Rect2(size.X * 0.135f, y + rowHeight * 0.47f, size.X * 0.285f, 16), _gold, 10, 7);
            DrawFitted(font, FormatIskLocal(order.Price), new Rect2(size.X * 0.485f, y + rowHeight * 0.32f, size.X * 0.125f, 18), _paper, 12, 8, HorizontalAlignment.Right);
            DrawFitted(font, $"{order.Quantity:N0}", new Rect2(size.X * 0.640f, y + rowHeight * 0.32f, size.X * 0.125f, 18), _paper, 12, 8, HorizontalAlignment.Right);
            DrawFitted(font, order.System, new Rect2(size.X * 0.805f, y + rowHeight * 0.17f, size.X * 0.145f, 17), _paper, 11, 7);
            DrawFitted(font, order.Region, new Rect2(size.X * 0.805f, y + rowHeight * 0.45f, size.X * 0.145f, 16), _gold, 10, 7);
        }
    }

    private int RowIndexAt(Vector2 position)
    {
        var size = Size;
        var rowTop = size.Y * 0.146f;
        var rowHeight = size.Y * 0.168f;
        // This early return is needed because the cast below truncates toward zero, so a point
        // just above the first row would otherwise map to row 0.
        if (position.Y < rowTop)
        {
            return -1;
        }

        // At a height of 500, rows start at 73 and are 84 tall, so a click at y 250 gives (250 −
        // 73) / 84 ≈ 2.1, which is row 2. The X coordinate is not checked.
        var index = (int)((position.Y - rowTop) / rowHeight);
        return index < 0 || index >= 5 ? -1 : index;
    }

    private void DrawFitted(Font font, string text, Rect2 rect, Color color, int maxFontSize, int minFontSize, HorizontalAlignment alignment = HorizontalAlignment.Left)
    {
        var fontSize = maxFontSize;
        var value = text;

        while (fontSize > minFontSize && font.GetStringSize(value, alignment, -1, fontSize).X > rect.Size.X)
        {
            fontSize--;
        }

        while (value.Length > 4 && font.GetStringSize(value, alignment, -1, fontSize).X > rect.Size.X)
        {
            value = value[..^4] + "...";
        }

        // Passing the box width as the draw width lets right alignment place price and quantity
        // against the right edge of their boxes.
        DrawString(font, new Vector2(rect.Position.X, rect.Position.Y + fontSize), value, alignment, rect.Size.X, fontSize, color);
    }

    private static string FormatIskLocal(double value)
    {
        // N0 and N2 use the current culture's separators: 1234.5 gives "1,235 ISK" and 12.5 gives
        // "12.50 ISK" under a culture such as en-US.
        return value >= 1000 ? $"{value:N0} ISK" : $"{value:N2} ISK";
    }
}
