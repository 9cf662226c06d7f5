/*
 * Draws one clickable row of a market search result: a background texture, an optional icon, the
 * item name with an optional secondary line, sell and buy prices each with a location, and profit
 * and jump text on the right. All placement uses fractions of the control's current size, so the
 * row scales with its layout. It redraws every frame, and a left-button press highlights it and
 * fires the Pressed callback.
 */
using System;
using Godot;

public partial class MarketResultBarControl : Control
{
    private readonly string _item;
    private readonly int _typeId;
    private readonly string _sellPrice;
    private readonly string _sellLocation;
    private readonly string _buyPrice;
    private readonly string _buyLocation;
    private readonly string _profit;
    private readonly string _jumps;
    private readonly string _identityLine;
    private readonly Texture2D _background;
    private readonly Texture2D? _icon;
    private readonly Color _gold;
    private readonly Color _paper;
    private readonly Color _cyan;
    private readonly Color _profitGreen = new Color(0.5f, 1.0f, 0.24f, 1.0f);
    /// <summary>
    /// Set from the left button's down and up state in _GuiInput and read only by _Draw, so the
    /// highlight shows only while the button is held.
    /// </summary>
    private bool _isPressed;

    /// <summary>
    /// Invoked on press, not on release; nothing happens if no handler is assigned.
    /// </summary>
    public Action? Pressed { get; set; }

    public MarketResultBarControl(
        string item,
        int typeId,
        string sellPrice,
        string sellLocation,
        string buyPrice,
        string buyLocation,
        string profit,
        string jumps,
        string identityLine,
        Texture2D background,
        Texture2D? icon,
        Color gold,
        Color paper,
        Color cyan)
    {
        _item = item;
        _typeId = typeId;
        _sellPrice = sellPrice;
        _sellLocation = sellLocation;
        _buyPrice = buyPrice;
        _buyLocation = buyLocation;
        _profit = profit;
        _jumps = jumps;
        _identityLine = identityLine;
        _background = background;
        _icon = icon;
        _gold = gold;
        _paper = paper;
        _cyan = cyan;
        // Stop delivers mouse clicks to _GuiInput and keeps them from reaching controls behind the
        // row.
        MouseFilter = MouseFilterEnum.Stop;
        MouseDefaultCursorShape = CursorShape.PointingHand;
    }

    public override void _Ready()
    {
        SetProcess(true);
    }

    public override void _Process(double delta)
    {
        // Redrawing every frame means a change in state never has to request its own redraw.
        QueueRedraw();
    }

    public override void _Draw()
    {
        var size = Size;
        var font = ThemeDB.FallbackFont;

        DrawTextureRect(_background, new Rect2(Vector2.Zero, size), false);

        if (_isPressed)
        {
            // Pressed look: a faint cyan wash over the whole row plus a 1-pixel outline inset by 2
            // pixels on every side.
            DrawRect(new Rect2(Vector2.Zero, size), new Color(_cyan, 0.1f));
            DrawRect(new Rect2(2, 2, size.X - 4, size.Y - 4), new Color(_cyan, 0.72f), false, 1);
        }

        // The icon, when the row has one, is a square half the row height, vertically centred
        // from 25% to 75% of the height.
        var iconWidth = size.Y * 0.5f;
        if (_icon != null)
            DrawTextureRect(_icon, new Rect2(size.X * 0.022f, size.Y * 0.25f, iconWidth, iconWidth), false);

        // Columns start at fixed fractions of the width: name and identity at 14.2%, sell at
        // 45.2%, buy at 66%, profit and jumps at 87.5%. The name goes straight to DrawText at size
        // 13, so it is neither shrunk nor truncated.
        DrawText(font, new Rect2(size.X * 0.142f, size.Y * 0.18f, size.X * 0.248f, size.Y * 0.28f), _item, _gold, 13, HorizontalAlignment.Left);
        if (!string.IsNullOrWhiteSpace(_identityLine))
        {
            DrawFittedText(font, new Rect2(size.X * 0.142f, size.Y * 0.49f, size.X * 0.248f, size.Y * 0.22f), _identityLine, new Color(0.62f, 0.72f, 0.74f, 1), 9, 6, HorizontalAlignment.Left);
        }
        // Prices arrive as preformatted strings; only the ISK suffix is added here.
        DrawPriceLocation(font, new Rect2(size.X * 0.452f, size.Y * 0.18f, size.X * 0.185f, size.Y * 0.58f), $"{_sellPrice} ISK", _sellLocation);
        DrawPriceLocation(font, new Rect2(size.X * 0.66f, size.Y * 0.18f, size.X * 0.185f, size.Y * 0.58f), $"{_buyPrice} ISK", _buyLocation);
        DrawFittedText(font, new Rect2(size.X * 0.875f, size.Y * 0.20f, size.X * 0.105f, size.Y * 0.30f), _profit, _profitGreen, 10, 7, HorizontalAlignment.Center);
        DrawFittedText(font, new Rect2(size.X * 0.875f, size.Y * 0.52f, size.X * 0.105f, size.Y * 0.24f), _jumps, _cyan, 8, 6, HorizontalAlignment.Center);
    }

    public override void _GuiInput(InputEvent @event)
    {
        if (@event is InputEventMouseButton mouseButton && mouseButton.ButtonIndex == MouseButton.Left)
        {
            _isPressed = mouseButton.Pressed;
            QueueRedraw();
            if (mouseButton.Pressed)
            {
                Pressed?.Invoke();
                AcceptEvent();
            }
        }
    }

    /// <summary>
    /// The price fills the top 48% of the column at full width; the location fills the next 48%,
    /// indented by 10% of the width and 86% wide.
    /// </summary>
    private void DrawPriceLocation(Font font, Rect2 rect, string price, string location)
    {
        DrawFittedText(font, new Rect2(rect.Position.X, rect.Position.Y, rect.Size.X, rect.Size.Y * 0.48f), price, _paper, 10, 7, HorizontalAlignment.Center);
        DrawFittedText(font, new Rect2(rect.Position.X + rect.Size.X * 0.10f, rect.Position.Y + rect.Size.Y * 0.48f, rect.Size.X * 0.86f, rect.Size.Y * 0.48f), location, _cyan, 9, 6, HorizontalAlignment.Center);
    }

    /// <summary>
    /// Steps the font down one point at a time from maxFontSize to minFontSize until the text fits
    /// the rect width. If it still overflows, each pass drops four characters and appends "...", a
    /// net loss of one character, stopping at four characters or fewer. Example: "ABCDEFGH" becomes
    /// "ABCD..." after one pass.
    /// </summary>
    private void DrawFittedText(Font font, Rect2 rect, string text, Color color, int maxFontSize, int minFontSize, HorizontalAlignment alignment)
    {
        var fontSize = maxFontSize;
        var value = text;

        while (fontSize > minFontSize && font.GetStringSize(value, HorizontalAlignment.Left, -1, fontSize).X > rect.Size.X)
        {
            fontSize--;
        }

        while (value.Length > 4 && font.GetStringSize(value, HorizontalAlignment.Left, -1, fontSize).X > rect.Size.X)
        {
            value = value[..^4] + "...";
        }

        DrawText(font, rect, value, color, fontSize, alignment);
    }

    private void DrawText(Font font, Rect2 rect, string text, Color color, int fontSize, HorizontalAlignment alignment)
    {
        var stringSize = font.GetStringSize(text, HorizontalAlignment.Left, -1, fontSize);
        // Width is measured without a limit, so centred or right-aligned text wider than rect
        // starts left of rect.Position.X.
        var x = alignment switch
        {
            HorizontalAlignment.Right => rect.Position.X + rect.Size.X - stringSize.X,
            HorizontalAlignment.Center => rect.Position.X + (rect.Size.X - stringSize.X) * 0.5f,
            _ => rect.Position.X,
        };
        // DrawString places text by its baseline, so the baseline goes at the rect's vertical
        // centre plus 0.36 of the font size. At font size 10 in a rect at y=20 with height 40, the
        // baseline is 20 + 20 + 3.6 = 43.6.
        var position = new Vector2(x, rect.Position.Y + rect.Size.Y * 0.5f + fontSize * 0.36f);
        // The dark copy, offset one pixel right and down, is drawn first so it sits behind the
        // coloured text as a shadow.
        DrawString(font, position + new Vector2(1, 1), text, HorizontalAlignment.Left, -1, fontSize, new Color(0, 0, 0, 0.82f));
        DrawString(font, position, text, HorizontalAlignment.Left, -1, fontSize, color);
    }
}
