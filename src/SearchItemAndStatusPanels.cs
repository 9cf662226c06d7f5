using Godot;
using System;

public partial class SelectedSearchItemPanel : Control
{
	private readonly Color _cyan, _gold, _paper;
	/// <summary>
	/// Null means nothing is selected, and _Draw then shows only the placeholder text.
	/// </summary>
	private MarketBuyOrderResult? _order;
	private Texture2D? _icon;

	public SelectedSearchItemPanel(Color cyan, Color gold, Color paper)
	{
		_cyan = cyan;
		_gold = gold;
		_paper = paper;
	}

	public void SetOrder(MarketBuyOrderResult order)
	{
		_order = order;
		// The old icon is cleared first, so an order without an icon path never shows the previous
		// item's picture.
		_icon = null;
		if (order is not null && !string.IsNullOrWhiteSpace(order.IconFilePath))
			_icon = ImageTexture.CreateFromImage(Image.LoadFromFile(order.IconFilePath));
		// QueueRedraw makes Godot call _Draw again with the new order.
		QueueRedraw();
	}

	public override void _Draw()
	{
		if (_order is null)
		{
			DrawString(ThemeDB.FallbackFont, new Vector2(Size.X * 0.38f, Size.Y * 0.36f), "NO ITEM SELECTED", HorizontalAlignment.Left, -1, 11, _paper);
			return;
		}

		var font = ThemeDB.FallbackFont;

		if (_icon is not null)
		{
			// The icon is a square whose side is the smaller of 30% of the width and 66% of the
			// height; a 300x100 panel gives min(90, 66) = 66.
			var iconSize = Math.Min(Size.X * 0.3f, Size.Y * 0.66f);
			DrawTextureRect(_icon, new Rect2(Size.X * 0.035f, Size.Y * 0.1f, iconSize, iconSize), false);
		}

		var textX = Size.X * 0.4f;
		var textWidth = Size.X * 0.52f;

		DrawFitted(font, _order.ItemName, new Rect2(textX, Size.Y * 0.06f, textWidth, 18), _paper, 13, 8);
		DrawFitted(font, "TOP BUY ORDER", new Rect2(textX, Size.Y * 0.245f, textWidth, 12), _gold, 8, 6);
		DrawFitted(font, FormatIskLocal(_order.Price), new Rect2(textX, Size.Y * 0.33f, textWidth, 17), _paper, 13, 8);
		DrawFitted(font, "QUANTITY", new Rect2(textX, Size.Y * 0.475f, textWidth, 12), _gold, 8, 6);
		DrawFitted(font, $"{_order.Quantity:N0}", new Rect2(textX, Size.Y * 0.565f, textWidth, 17), _paper, 11, 7);
	}

	private void DrawFitted(Font font, string text, Rect2 rect, Color color, int maxFontSize, int minFontSize)
	{
		// The font shrinks one step at a time until the text fits or reaches minFontSize. After
		// that, each pass swaps the last four characters for "..." (one character shorter per
		// pass) until it fits or is four characters long.
		var fontSize = maxFontSize;
		var label = text;

		while (fontSize > minFontSize && font.GetStringSize(label, HorizontalAlignment.Left, -1, fontSize).X > rect.Size.X)
			fontSize--;

		while (label.Length > 4 && font.GetStringSize(label, HorizontalAlignment.Left, -1, fontSize).X > rect.Size.X)
			label = label[..^4] + "...";

		// DrawString places text by its baseline, so adding fontSize moves the text's top near
		// rect's top edge.
		DrawString(font, new Vector2(rect.Position.X, rect.Position.Y + fontSize), label, HorizontalAlignment.Left, -1, fontSize, color);
	}

	/// <summary>
	/// Values of 1,000 or more lose their decimals, so 1234.5 gives "1,235 ISK" and 12.5 gives
	/// "12.50 ISK".
	/// </summary>
	private static string FormatIskLocal(double value) => value >= 1_000.0 ? $"{value:N0} ISK" : $"{value:N2} ISK";
}

public partial class MarketStatusReadout : Control
{
	private readonly Color _cyan, _gold;
	private readonly bool _prefixSystemStatus;
	private string _status = "SYS.STATUS: MARKET READY";

	public MarketStatusReadout(Color cyan, Color gold, bool prefixSystemStatus = true)
	{
		_cyan = cyan;
		_gold = gold;
		_prefixSystemStatus = prefixSystemStatus;
		_status = prefixSystemStatus ? "SYS.STATUS: MARKET READY" : "SCAN CYCLE: READY";
	}

	public void SetStatus(string status)
	{
		// The prefix is added only when prefixing is on and the text lacks it; the check ignores
		// case, so "sys.status: ok" is kept as it is.
		_status = !_prefixSystemStatus || status.StartsWith("SYS.STATUS:", StringComparison.OrdinalIgnoreCase)
			? status
			: "SYS.STATUS: " + status;
		QueueRedraw();
	}

	public override void _Draw()
	{
		var size = Size;
		// Controls of 10 pixels or less in either direction draw nothing.
		if (size.X <= 10 || size.Y <= 10) return;
		var font = ThemeDB.FallbackFont;
		var label = FitText(font, _status, 13, size.X - 28);
		var y = size.Y * 0.5f + 5;
		// A dark copy one pixel down and right is drawn first, so the cyan text on top gets a
		// shadow.
		DrawString(font, new Vector2(15, y) + Vector2.One, label, HorizontalAlignment.Left, -1, 13, new Color(0, 0, 0, 0.9f));
		DrawString(font, new Vector2(15, y), label, HorizontalAlignment.Left, -1, 13, _cyan);
	}

	private static string FitText(Font font, string text, int fontSize, float width)
	{
		var label = text;
		while (label.Length > 4 && font.GetStringSize(label, HorizontalAlignment.Left, -1, fontSize).X > width)
			label = label[..^4] + "...";
		return label;
	}
}
