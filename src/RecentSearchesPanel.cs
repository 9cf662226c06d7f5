/*
 * Draws up to five recent search strings as stacked rows, each with a diamond marker, and raises
 * SearchSelected with the string of the row that a left click lands in. SetItems stores a copy of
 * the list and queues a redraw. _Draw and RowIndexAt both take row bounds from RowRect, so the
 * drawn rows and the clickable rows stay aligned as the control resizes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;

public partial class RecentSearchesPanel : Control
{
    public event Action<string>? SearchSelected;

    private readonly Color _cyan;
    private readonly Color _gold;
    private readonly Color _paper;
    private IReadOnlyList<string> _items = Array.Empty<string>();

    public RecentSearchesPanel(Color cyan, Color gold, Color paper)
    {
        _cyan = cyan;
        _gold = gold;
        _paper = paper;
    }

    /// <summary>
    /// ToList copies the items, so later changes to the caller's list only appear after another
    /// SetItems call.
    /// </summary>
    public void SetItems(IReadOnlyList<string> items)
    {
        _items = items.ToList();
        QueueRedraw();
    }

    public override void _GuiInput(InputEvent @event)
    {
        if (@event is InputEventMouseButton mouse &&
            mouse.ButtonIndex == MouseButton.Left &&
            mouse.Pressed)
        {
            var index = RowIndexAt(mouse.Position);
            // RowIndexAt can return any row up to 4 even when there are fewer items, so the count
            // check ignores clicks on empty rows.
            if (index >= 0 && index < _items.Count)
            {
                SearchSelected?.Invoke(_items[index]);
                GetViewport().SetInputAsHandled();
            }
        }
    }

    public override void _Draw()
    {
        var font = ThemeDB.FallbackFont;
        for (var i = 0; i < Math.Min(5, _items.Count); i++)
        {
            var row = RowRect(i);
            DrawFitted(font, _items[i], new Rect2(row.Position.X + row.Size.X * 0.14f, row.Position.Y + row.Size.Y * 0.26f, row.Size.X * 0.78f, row.Size.Y * 0.46f), _paper, 11, 7);
            DrawString(font, new Vector2(row.Position.X + row.Size.X * 0.045f, row.Position.Y + row.Size.Y * 0.62f), "◇", HorizontalAlignment.Center, row.Size.X * 0.08f, 11, _gold);
        }
    }

    private int RowIndexAt(Vector2 position)
    {
        for (var i = 0; i < 5; i++)
        {
            if (RowRect(i).HasPoint(position))
            {
                return i;
            }
        }

        return -1;
    }

    /// <summary>
    /// Rows are 15.6% of the height with 4.5% gaps between them; at a height of 200, row 2 starts
    /// at 2 × (31.2 + 9) = 80.4.
    /// </summary>
    private Rect2 RowRect(int index)
    {
        var rowGap = Size.Y * 0.045f;
        var rowHeight = Size.Y * 0.156f;
        return new Rect2(
            0f,
            index * (rowHeight + rowGap),
            Size.X,
            rowHeight);
    }

    private void DrawFitted(Font font, string text, Rect2 rect, Color color, int maxFontSize, int minFontSize)
    {
        var fontSize = maxFontSize;
        var value = text;

        while (fontSize > minFontSize && font.GetStringSize(value, HorizontalAlignment.Left, -1, fontSize).X > rect.Size.X)
        {
            fontSize--;
        }

        // Each pass drops four characters and adds three dots, a net loss of one, so "ABCDEFGH"
        // becomes "ABCD...". Strings of four or fewer characters are not cut further.
        while (value.Length > 4 && font.GetStringSize(value, HorizontalAlignment.Left, -1, fontSize).X > rect.Size.X)
        {
            value = value[..^4] + "...";
        }

        DrawString(font, new Vector2(rect.Position.X, rect.Position.Y + fontSize), value, HorizontalAlignment.Left, -1, fontSize, color);
    }
}
