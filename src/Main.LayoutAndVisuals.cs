/*
 * Lays out and styles the market screens of the partial Main control. Each Layout method takes a
 * layer or panel and a pixel size, returns early when the target is null, and positions named
 * children through PlaceIn. Positions are fractions of the size where the art scales, and fixed
 * pixel offsets where rows and margins must stay constant. Factory methods build labels,
 * StyleBoxes, a 3D material and layered buttons; the buttons they build are recorded in
 * _assetButtons or _glowButtons. The rest toggles the scanner and access layers in opposite
 * directions and runs layout-edit mode, whose HUD, flag and hit test share _layoutEditMode and the
 * "layout_edit" group.
 */
using Godot;

public partial class Main
{
	/// <summary>
	/// Every rect is a fraction of the layer size, so the search art scales with the window. At
	/// 1920x1080 the search input lands at (192, 324) with size 228.48 x 52.92.
	/// </summary>
	private void LayoutMarketSearchLayer(Vector2 size)
	{
		if (_marketSearchLayer is null)
		{
			return;
		}

		PlaceIn(_marketSearchLayer, "MarketSearchFrame", new Rect2(0, 0, size.X, size.Y));
		PlaceIn(_marketSearchLayer, "MarketItemSearchInput", new Rect2(size.X * 0.100f, size.Y * 0.300f, size.X * 0.119f, size.Y * 0.049f));
		PlaceIn(_marketSearchLayer, "MarketItemSearchIconCommand", new Rect2(size.X * 0.067f, size.Y * 0.296f, size.X * 0.036f, size.Y * 0.058f));
		// The search art owns the location of the autocomplete dropdown: the green lower-left panel.
		PlaceIn(_marketSearchLayer, "SearchSuggestionDropdown", new Rect2(size.X * 0.064f, size.Y * 0.354f, size.X * 0.172f, size.Y * 0.195f));
		if (_searchSuggestionList is not null)
		{
			// The list sits 8 px in from the left and 7 px down, and shrinks by 16 and 14 px. That
			// leaves equal margins on every side of the dropdown rect placed above. At 1920x1080
			// the dropdown is 330.24 x 210.6 and the list is 314.24 x 196.6.
			_searchSuggestionList.Position = new Vector2(8, 7);
			_searchSuggestionList.Size = new Vector2(size.X * 0.172f - 16.0f, size.Y * 0.195f - 14.0f);
			// Each current suggestion row gets the full list width and a 26 px minimum height.
			// Rows added after this call keep their own minimum size until the layout runs again.
			foreach (var child in _searchSuggestionList.GetChildren(false))
			{
				if (child is Control control)
				{
					control.CustomMinimumSize = new Vector2(_searchSuggestionList.Size.X, 26);
				}
			}
		}
		PlaceIn(_marketSearchLayer, "RecentSearchesPanel", new Rect2(size.X * 0.064f, size.Y * 0.508f, size.X * 0.172f, size.Y * 0.204f));
		PlaceIn(_marketSearchLayer, "MarketSearchResultsPanel", new Rect2(size.X * 0.268f, size.Y * 0.303f, size.X * 0.424f, size.Y * 0.458f));
		PlaceIn(_marketSearchLayer, "SelectedSearchItemPanel", new Rect2(size.X * 0.722f, size.Y * 0.276f, size.X * 0.212f, size.Y * 0.178f));
		PlaceIn(_marketSearchLayer, "SearchHistoryHubSelector", new Rect2(size.X * 0.842f, size.Y * 0.476f, size.X * 0.079f, size.Y * 0.030f));
		PlaceIn(_marketSearchLayer, "SearchPriceTrendGraph", new Rect2(size.X * 0.744f, size.Y * 0.526f, size.X * 0.179f, size.Y * 0.139f));
		// The run and back commands share one y and a fixed 52 px height, so they stay aligned
		// while only their widths scale.
		float searchCommandY = size.Y * 0.832f;
		PlaceIn(_marketSearchLayer, "MarketSearchRunCommand", new Rect2(size.X * 0.396f, searchCommandY, size.X * 0.213f, 52));
		PlaceIn(_marketSearchLayer, "MarketSearchBackCommand", new Rect2(size.X * 0.638f, searchCommandY, size.X * 0.213f, 52));
		PlaceIn(_marketSearchLayer, "MarketSearchExitCommand", new Rect2(size.X * 0.062f, size.Y * 0.101f, size.X * 0.154f, size.Y * 0.063f));
	}

	private void LayoutMarketControlPanel(Panel panel, Vector2 size)
	{
		if (panel is null)
		{
			return;
		}

		// The detail scroll fills the panel minus 18 px side and 24 px top and bottom margins. For
		// a 400x300 panel this gives a 364x252 rect at (18, 24).
		var detailRect = new Rect2(18, 24, size.X - 36, size.Y - 48);
		PlaceIn(panel, "MarketRouteDetailScroll", detailRect);
		var detailScroll = panel.GetNodeOrNull<ScrollContainer>("MarketRouteDetailScroll");
		// The null-conditional lookup skips sizing when either the scroll container or its detail
		// child is absent.
		var detail = detailScroll?.GetNodeOrNull<MarketRouteDetailPanel>("MarketRouteDetail");
		if (detail is not null)
		{
			detail.Position = Vector2.Zero;
			// Height must comfortably exceed the ScrollContainer viewport so the drawn schematic
			// scrolls completely. Width leaves room for its vertical scrollbar.
			detail.Size = new Vector2(detailRect.Size.X - 16, Mathf.Max(440, detailRect.Size.Y));
			// A ScrollContainer sizes its scroll range from the child's minimum size. Copying the
			// size here is what makes the scroll range real; the 400x300 example gives a 348x440
			// detail.
			detail.CustomMinimumSize = detail.Size;
			// The detail draws its own content, so a size change only shows after a redraw.
			detail.QueueRedraw();
		}
	}

	private void LayoutMarketResultsPanel(Panel panel, Vector2 size)
	{
		if (panel is null)
		{
			return;
		}

		var listRect = new Rect2(12, 14, size.X - 24, size.Y - 28);
		PlaceIn(panel, "MarketResultsScroll", listRect);
		var scroll = panel.GetNodeOrNull<ScrollContainer>("MarketResultsScroll");
		var list = scroll?.GetNodeOrNull<VBoxContainer>("MarketResultsList");
		if (list is null)
		{
			return;
		}

		list.Position = Vector2.Zero;
		// The list height is 82 px per route, with at least one row. Three routes give 246 px, and
		// zero routes still give 82. The bars themselves are 76 px tall.
		list.Size = new Vector2(listRect.Size.X - 14, Mathf.Max(1, _marketRoutes.Count) * 82);
		for (var i = 0; i < _marketRoutes.Count; i++)
		{
			// Bars are found by their index in the node name, so bar i must be named
			// MarketResultBar_i. Indices with no matching node are skipped.
			if (list.GetNodeOrNull<Control>($"MarketResultBar_{i}") is { } bar)
			{
				var barSize = new Vector2(listRect.Size.X - 14, 76);
				bar.CustomMinimumSize = barSize;
				bar.Size = barSize;
				LayoutMarketResultBar(bar, i, barSize);
			}
		}
	}

	private void LayoutMarketResultBar(Control bar, int row, Vector2 size)
	{
		// The bar renders itself from its own size, so laying it out only needs a redraw.
		bar.QueueRedraw();
	}

	private void LayoutMarketTrendsPanel(Panel panel, Vector2 size)
	{
		if (panel is null)
		{
			return;
		}
		// The ticker is a thin strip across the lower part of the trends panel, 84.5% down and
		// 7.8% tall.
		PlaceIn(panel, "MarketTicker", new Rect2(size.X * 0.07f, size.Y * 0.845f, size.X * 0.835f, size.Y * 0.078f));
	}

	private void LayoutMarketFilterLayer(Vector2 size)
	{
		if (_marketFilterLayer is null)
		{
			return;
		}

		// The page rect is fractional, but everything inside it uses fixed pixels with 18 px side
		// margins.
		var rect = new Rect2(size.X * 0.056f, size.Y * 0.235f, size.X * 0.178f, size.Y * 0.555f);
		PlaceIn(_marketFilterLayer, "MarketFilterPage", rect);
		var panel = _marketFilterLayer.GetNodeOrNull<Panel>("MarketFilterPage");
		if (panel is null)
		{
			return;
		}

		var x = 18.0f;
		var w = rect.Size.X - 36.0f;
		PlaceIn(panel, "FilterPageTitle", new Rect2(x, 18, w, 26));
		PlaceIn(panel, "FilterMinimumProfitLabel", new Rect2(x, 68, w, 22));
		PlaceIn(panel, "MinimumProfitInput", new Rect2(x, 98, w, 40));
		PlaceIn(panel, "FilterHighSecCapitalLabel", new Rect2(x, 152, w, 22));
		PlaceIn(panel, "ExcludeHighSecCapitalToggle", new Rect2(x, 180, w, 34));
		PlaceIn(panel, "MarketScanStatus", new Rect2(x, 232, w, 72));
		// Both commands are pinned to the page bottom. Apply spans bottom−104 to bottom−62 and
		// close spans bottom−54 to bottom−12, leaving an 8 px gap and a 12 px bottom margin.
		PlaceIn(panel, "ApplyFiltersCommand", new Rect2(x, rect.Size.Y - 104, w, 42));
		PlaceIn(panel, "CloseFiltersCommand", new Rect2(x, rect.Size.Y - 54, w, 42));
	}

	private void LayoutFilterPanel(Panel panel, Vector2 size)
	{
		if (panel is null)
		{
			return;
		}
		// A running y cursor stacks the fields. A label takes 20 px and then a 24 px step, and a
		// 38 px input then a 54 px step, leaving a 16 px gap before the next label. Traced, the
		// inputs start at 60, 138, 216, 294, 372 and 522, and the taxes toggle at 450.
		var x = 16.0f;
		var y = 18.0f;
		var w = size.X - 32.0f;
		PlaceIn(panel, "FiltersTitle", new Rect2(x, y, w, 24));
		y += 42;
		PlaceFilter(panel, "FilterSearch", new Rect2(x, y, w, 38));
		y += 54;
		PlaceIn(panel, "RegionLabel", new Rect2(x, y, w, 20));
		y += 24;
		PlaceFilter(panel, "RegionInput", new Rect2(x, y, w, 38));
		y += 54;
		PlaceIn(panel, "MinProfitLabel", new Rect2(x, y, w, 20));
		y += 24;
		PlaceFilter(panel, "MinProfitInput", new Rect2(x, y, w, 38));
		y += 54;
		PlaceIn(panel, "MinMarginLabel", new Rect2(x, y, w, 20));
		y += 24;
		PlaceFilter(panel, "MinMarginInput", new Rect2(x, y, w, 38));
		y += 54;
		PlaceIn(panel, "MinVolumeLabel", new Rect2(x, y, w, 20));
		y += 24;
		PlaceFilter(panel, "MinVolumeInput", new Rect2(x, y, w, 38));
		y += 54;
		PlaceIn(panel, "TaxesLabel", new Rect2(x, y, w, 20));
		y += 24;
		// The toggle keeps a fixed 115 px width and so does not stretch with the panel.
		PlaceIn(panel, "TaxesToggle", new Rect2(x, y, 115, 34));
		y += 48;
		PlaceIn(panel, "RouteRangeLabel", new Rect2(x, y, w, 20));
		y += 24;
		PlaceFilter(panel, "RouteRangeInput", new Rect2(x, y, w, 38));
		// The route range input ends at y 560. The save button starts at size.Y − 66, so the two
		// clear each other only when size.Y is at least 626.
		PlaceIn(panel, "SavePresetButton", new Rect2(x, size.Y - 66, w, 46));
	}

	private void LayoutOpportunitiesPanel(Panel panel, Vector2 size)
	{
		if (panel is null)
		{
			return;
		}
		PlaceIn(panel, "OpportunitiesTitle", new Rect2(18, 14, 260, 24));
		PlaceIn(panel, "LastScanLabel", new Rect2(size.X - 285, 14, 260, 24));
		// The nine weights sum to exactly 1.0, so the columns fill totalW with no gap. At size.X
		// 1000, totalW is 972 and the first column is 155.52 px wide.
		float[] weights = { .16f, .115f, .115f, .105f, .105f, .095f, .105f, .105f, .095f };
		var x = 14.0f;
		var totalW = size.X - 28.0f;
		for (var col = 0; col < weights.Length; col++)
		{
			var w = totalW * weights[col];
			PlaceIn(panel, $"Header_{col}", new Rect2(x, 54, w, 38));
			x += w;
		}
		var rowsTop = 98.0f;
		var rowH = 44.0f;
		// Eight fixed rows, each 44 px, start at y 98, so the last row ends at 450. Cells are
		// inset 4 px top and bottom, and x restarts at 14 for each row so cells line up under the
		// headers.
		for (var row = 0; row < 8; row++)
		{
			PlaceIn(panel, $"OpportunityRowBg_{row}", new Rect2(10, rowsTop + row * rowH, size.X - 20, rowH));
			x = 14;
			for (var col = 0; col < weights.Length; col++)
			{
				var w = totalW * weights[col];
				PlaceIn(panel, $"Cell_{row}_{col}", new Rect2(x, rowsTop + row * rowH + 4, w, rowH - 8));
				x += w;
			}
		}
		// The pager's right edge, like the last-scan label's, sits 25 px from the panel's right
		// edge.
		PlaceIn(panel, "ResultsPager", new Rect2(size.X - 265, size.Y - 34, 240, 22));
	}

	private void LayoutSummaryPanel(Panel panel, Vector2 size)
	{
		if (panel is null)
		{
			return;
		}
		PlaceIn(panel, "SummaryTitle", new Rect2(18, 14, size.X - 36, 24));
		PlaceIn(panel, "TopOpportunityLabel", new Rect2(18, 54, size.X - 36, 20));
		PlaceIn(panel, "TopOpportunityText", new Rect2(18, 82, 170, 52));
		PlaceIn(panel, "TopOpportunityProfit", new Rect2(size.X - 132, 82, 112, 52));
		for (var i = 0; i < 4; i++)
		{
			// Missing metric nodes are skipped. Present ones are positioned directly rather than
			// through PlaceIn, so their own size is known before their label and value children
			// are laid out inside them.
			if (panel.GetNodeOrNull<Control>($"Metric{i}") is { } metric)
			{
				metric.Position = new Vector2(18, 154 + i * 34);
				metric.Size = new Vector2(size.X - 36, 28);
				PlaceIn(metric, $"Metric{i}_Label", new Rect2(0, 0, metric.Size.X * 0.64f, 28));
				PlaceIn(metric, $"Metric{i}_Value", new Rect2(metric.Size.X * 0.58f, 0, metric.Size.X * 0.42f, 28));
			}
		}
		PlaceIn(panel, "SpreadTitle", new Rect2(18, 306, size.X - 36, 22));
		for (var i = 0; i < 5; i++)
		{
			// The five spread rows sit 28 px apart from y 340, so the last ends at 472. The 12 px
			// bar is offset 4 px so it centres in the 20 px row.
			var y = 340 + i * 28;
			PlaceIn(panel, $"SpreadName_{i}", new Rect2(18, y, 82, 20));
			PlaceIn(panel, $"SpreadBar_{i}", new Rect2(96, y + 4, 116, 12));
			PlaceIn(panel, $"SpreadValue_{i}", new Rect2(size.X - 78, y, 58, 20));
		}
		// The route overview is anchored to the panel bottom: its title starts 100 px up and its
		// text fills from 72 px up to 16 px above the bottom.
		PlaceIn(panel, "RouteOverviewTitle", new Rect2(18, size.Y - 100, size.X - 36, 22));
		PlaceIn(panel, "RouteOverviewText", new Rect2(18, size.Y - 72, size.X - 36, 56));
	}

	private void PlaceFilter(Node parent, string name, Rect2 rect)
	{
		PlaceIn(parent, name, rect);
		if (parent.GetNodeOrNull<Control>(name) is { } control)
		{
			// The inner text child is inset 12 px on each side and 7 px from the top, with a 5 px
			// bottom margin. A 38 px field therefore gets 26 px of text height, from y 7 to 33.
			PlaceIn(control, name + "_Text", new Rect2(12, 7, rect.Size.X - 24, rect.Size.Y - 12));
		}
	}

	private void ShowScannerLayer()
	{
		// The mode text is set before the null check, so the label updates even when the scanner
		// layer does not exist. This text lacks "EXISTING SELL", so IsForbiddenModeLine lets it
		// through.
		SetModeText("SCANNER DECK ONLINE // DIRECT ARBITRAGE PIPE READY");
		if (_scannerLayer is null)
		{
			return;
		}

		_scannerLayer.Visible = true;
		// The scanner layer's alpha is restored here because HideScannerLayer drops it to zero;
		// making the layer visible alone would leave it transparent.
		_scannerLayer.Modulate = Colors.White;
		SetMarketStatus("MARKET READY");
		if (_accessLayer is not null)
		{
			_accessLayer.Visible = false;
		}
	}

	private void HideScannerLayer()
	{
		if (_scannerLayer is null)
		{
			return;
		}

		_scannerLayer.Visible = false;
		_scannerLayer.Modulate = new Color(1, 1, 1, 0);
		if (_accessLayer is not null)
		{
			_accessLayer.Visible = true;
		}
		// The mode text is cleared only after the early return, so with no scanner layer the
		// previous mode text stays.
		SetModeText(string.Empty);
	}

	private void SetModeText(string text)
	{
		if (_modeLabel is not null)
		{
			// The historical selector strip occupied the very top-left. Keep the
			// data layer intact for compatibility, but never render that chrome.
			_modeLabel.Text = IsForbiddenModeLine(text) ? string.Empty : text;
		}
	}

	private static bool IsForbiddenModeLine(string text)
	{
		// Both phrases must appear, compared case-insensitively, before a line is blanked. "direct
		// arbitrage / existing sell" is hidden, while the scanner's "DIRECT ARBITRAGE PIPE READY"
		// is shown.
		return text.Contains("DIRECT ARBITRAGE", System.StringComparison.OrdinalIgnoreCase)
			&& text.Contains("EXISTING SELL", System.StringComparison.OrdinalIgnoreCase);
	}

	private Label GlowLabel(string text, Color color, int size, HorizontalAlignment alignment)
	{
		// The label ignores the mouse so clicks reach the controls beneath it. Callers may raise
		// the outline size and recolour it afterwards.
		var label = new Label
		{
			Text = text,
			HorizontalAlignment = alignment,
			VerticalAlignment = VerticalAlignment.Center,
			AutowrapMode = TextServer.AutowrapMode.WordSmart,
			MouseFilter = MouseFilterEnum.Ignore
		};
		label.AddThemeFontSizeOverride("font_size", size);
		label.AddThemeColorOverride("font_color", color);
		label.AddThemeConstantOverride("outline_size", 2);
		// The outline reuses the text hue at 0.32 alpha, which produces the glow rather than a
		// hard border.
		label.AddThemeColorOverride("font_outline_color", new Color(color.R, color.G, color.B, 0.32f));
		return label;
	}

	private Control AssetButton(string name, string text, string texturePath, Color accent, Vector2 minimumSize, System.Action pressed)
	{
		// Children stack as plate, outline, optional label and hit target. Later children draw on
		// top and receive input first, so the full-rect transparent button covers the whole
		// control.
		var root = new Control { Name = name, CustomMinimumSize = minimumSize, MouseFilter = MouseFilterEnum.Pass };

		var plate = new TextureRect
		{
			Name = name + "_Plate",
			Texture = LoadTextureFromProject(texturePath),
			ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
			StretchMode = TextureRect.StretchModeEnum.Scale,
			MouseFilter = MouseFilterEnum.Ignore
		};
		plate.SetAnchorsPreset(LayoutPreset.FullRect);
		root.AddChild(plate);

		// Pure clean outline, no block fill.
		var outline = new ButtonOutlineOverlay(_gold)
		{
			Name = name + "_CleanOutline",
			MouseFilter = MouseFilterEnum.Ignore
		};
		outline.SetAnchorsPreset(LayoutPreset.FullRect);
		root.AddChild(outline);

		if (!string.IsNullOrWhiteSpace(text))
		{
			// The font size is 31% of the minimum height, clamped to 13–19. A 52 px height gives
			// 16, an 80 px height gives 19, and a 30 px height gives 13.
			var label = GlowLabel(text, _paper, Mathf.Clamp((int)(minimumSize.Y * .31f), 13, 19), HorizontalAlignment.Center);
			label.Name = name + "_Text";
			label.VerticalAlignment = VerticalAlignment.Center;
			// These overrides replace GlowLabel's paper-tinted 2 px outline with a thicker
			// accent-coloured one.
			label.AddThemeColorOverride("font_outline_color", new Color(accent, .58f));
			label.AddThemeConstantOverride("outline_size", 3);
			label.SetAnchorsPreset(LayoutPreset.FullRect);
			root.AddChild(label);
		}

		var button = new Button
		{
			Name = name + "_HitTarget",
			Text = "",
			Flat = true,
			FocusMode = FocusModeEnum.None,
			MouseDefaultCursorShape = CursorShape.PointingHand
		};
		button.AddThemeStyleboxOverride("normal", TransparentButtonBox());
		button.AddThemeStyleboxOverride("hover", TransparentButtonBox());
		button.AddThemeStyleboxOverride("pressed", TransparentButtonBox());
		button.SetAnchorsPreset(LayoutPreset.FullRect);
		// The caller's action is the only handler; the root is then tracked in _assetButtons.
		button.Pressed += pressed;
		root.AddChild(button);
		_assetButtons.Add(root);
		return root;
	}

	private Control ImageAssetButton(string name, string texturePath, Vector2 minimumSize, System.Action pressed)
	{
		var root = new Control { Name = name, CustomMinimumSize = minimumSize, MouseFilter = MouseFilterEnum.Pass };
		var plate = new TextureRect
		{
			Name = name + "_Plate",
			Texture = LoadTextureFromProject(texturePath),
			ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
			StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
			MouseFilter = MouseFilterEnum.Ignore
		};
		plate.SetAnchorsPreset(LayoutPreset.FullRect);
		root.AddChild(plate);

		// The art already owns its gradients/hovers; do not add circles or rings.
		var button = new Button
		{
			Name = name + "_HitTarget",
			Text = "",
			Flat = true,
			FocusMode = FocusModeEnum.None,
			MouseDefaultCursorShape = CursorShape.PointingHand
		};
		button.AddThemeStyleboxOverride("normal", TransparentButtonBox());
		button.AddThemeStyleboxOverride("hover", TransparentButtonBox());
		button.AddThemeStyleboxOverride("pressed", TransparentButtonBox());
		button.SetAnchorsPreset(LayoutPreset.FullRect);
		button.Pressed += pressed;
		root.AddChild(button);
		_assetButtons.Add(root);
		return root;
	}

	private Control OverlayChromeButton(string name, string text, Color accent, Vector2 minimumSize, System.Action pressed)
	{
		// The requested overlay chrome is intentionally pure geometry: no block, circle,
		// button plate, ring, or radial badge. Text is present only where the selected
		// overlay explicitly requires a word.
		var root = new Control { Name = name, CustomMinimumSize = minimumSize, MouseFilter = MouseFilterEnum.Pass };

		if (!string.IsNullOrWhiteSpace(text))
		{
			// Overlay text uses the accent colour at a fixed 16 px, regardless of the button's
			// size.
			var label = GlowLabel(text, accent, 16, HorizontalAlignment.Center);
			label.Name = name + "_Text";
			label.VerticalAlignment = VerticalAlignment.Center;
			label.AddThemeConstantOverride("outline_size", 3);
			label.AddThemeColorOverride("font_outline_color", new Color(accent, 0.60f));
			label.SetAnchorsPreset(LayoutPreset.FullRect);
			root.AddChild(label);
		}

		var button = new Button
		{
			Name = name + "_HitTarget",
			Text = "",
			Flat = true,
			FocusMode = FocusModeEnum.None,
			MouseDefaultCursorShape = CursorShape.PointingHand
		};
		button.AddThemeStyleboxOverride("normal", TransparentButtonBox());
		button.AddThemeStyleboxOverride("hover", TransparentButtonBox());
		button.AddThemeStyleboxOverride("pressed", TransparentButtonBox());
		button.SetAnchorsPreset(LayoutPreset.FullRect);
		button.Pressed += pressed;
		root.AddChild(button);
		_assetButtons.Add(root);
		return root;
	}

	private Button TechButton(string text, Color accent, Vector2 minimumSize)
	{
		var button = new Button
		{
			Text = text,
			CustomMinimumSize = minimumSize,
			FocusMode = FocusModeEnum.None,
			MouseDefaultCursorShape = CursorShape.PointingHand
		};
		// Each state gets its own fill and border tone, and the pressed state swaps the accent
		// border for full-alpha gold. These buttons go to _glowButtons, not _assetButtons.
		button.AddThemeStyleboxOverride("normal", ButtonBox(new Color(0.012f, .024f, .027f, .88f), new Color(accent, .56f)));
		button.AddThemeStyleboxOverride("hover", ButtonBox(new Color(.036f, .066f, .073f, .96f), new Color(accent, .95f)));
		button.AddThemeStyleboxOverride("pressed", ButtonBox(new Color(.060f, .042f, .026f, .98f), new Color(_gold, 1.0f)));
		button.AddThemeColorOverride("font_color", _paper);
		button.AddThemeColorOverride("font_hover_color", new Color(1, 1, 1, 1));
		button.AddThemeColorOverride("font_pressed_color", new Color(1, .75f, .38f, 1));
		button.AddThemeConstantOverride("outline_size", 2);
		button.AddThemeColorOverride("font_outline_color", new Color(accent, .46f));
		button.AddThemeFontSizeOverride("font_size", 16);
		_glowButtons.Add(button);
		return button;
	}

	private static StyleBoxFlat TransparentButtonBox()
	{
		// The authored art owns every visible pixel; this StyleBox only supplies input hit detection.
		var box = new StyleBoxFlat
		{
			BgColor = new Color(0, 0, 0, 0),
			BorderColor = new Color(0, 0, 0, 0),
			ShadowSize = 0,
			ShadowOffset = Vector2.Zero
		};
		box.SetBorderWidthAll(0);
		return box;
	}

	private static StyleBoxFlat TransparentPanelBox()
	{
		// A container may be useful for measuring bundled art it wraps, but it must not
		// create its own UI block. This is intentionally transparent rather than themed.
		var box = new StyleBoxFlat
		{
			BgColor = new Color(0, 0, 0, 0),
			BorderColor = new Color(0, 0, 0, 0),
			ShadowSize = 0,
			ShadowOffset = Vector2.Zero
		};
		box.SetBorderWidthAll(0);
		return box;
	}

	private StyleBoxFlat ButtonBox(Color fill, Color border)
	{
		// The shadow reuses the border colour at 0.24 alpha with zero offset, so it glows evenly
		// on all sides. The 16/10 content margins keep button text off the border.
		var box = new StyleBoxFlat
		{
			BgColor = fill,
			BorderColor = border,
			ShadowColor = new Color(border.R, border.G, border.B, .24f),
			ShadowSize = 9,
			ShadowOffset = Vector2.Zero
		};
		box.SetBorderWidthAll(1);
		box.SetCornerRadiusAll(4);
		box.ContentMarginLeft = 16;
		box.ContentMarginRight = 16;
		box.ContentMarginTop = 10;
		box.ContentMarginBottom = 10;
		return box;
	}

	private StyleBoxFlat PanelBox(Color fill, Color border)
	{
		// This is the panel counterpart of ButtonBox: a wider 16 px glow at lower alpha, a 5 px
		// radius and no content margins.
		var box = new StyleBoxFlat
		{
			BgColor = fill,
			BorderColor = border,
			ShadowColor = new Color(border.R, border.G, border.B, .18f),
			ShadowSize = 16,
			ShadowOffset = Vector2.Zero
		};
		box.SetBorderWidthAll(1);
		box.SetCornerRadiusAll(5);
		return box;
	}

	private StandardMaterial3D EmissiveMaterial(Color color, float energy)
	{
		// Emission matches the albedo and shading is unshaded, so the colour shows at full
		// strength regardless of scene lighting. Alpha transparency makes color.A take effect.
		var material = new StandardMaterial3D();
		material.AlbedoColor = color;
		material.EmissionEnabled = true;
		material.Emission = color;
		material.EmissionEnergyMultiplier = energy;
		material.ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded;
		material.Transparency = BaseMaterial3D.TransparencyEnum.Alpha;
		return material;
	}

	private void BuildLayoutEditorHud()
	{
		// The HUD starts hidden and at ZIndex 200 so it draws above the other controls. Its
		// position is taken from the size at build time, and UpdateLayoutHud recomputes it on each
		// call.
		_layoutEditHud = GlowLabel("LAYOUT EDIT OFF", _gold, 12, HorizontalAlignment.Left);
		_layoutEditHud.Name = "LayoutEditHud";
		_layoutEditHud.Visible = false;
		_layoutEditHud.ZIndex = 200;
		_layoutEditHud.MouseFilter = MouseFilterEnum.Ignore;
		_layoutEditHud.Position = new Vector2(18, Size.Y - 72);
		_layoutEditHud.Size = new Vector2(760, 24);
		AddChild(_layoutEditHud);
	}

	private void ToggleLayoutEditMode()
	{
		_layoutEditMode = !_layoutEditMode;
		// Clearing the drag target stops a drag started in one mode from carrying over into the
		// other.
		_layoutDragTarget = null;
		UpdateLayoutHud(_layoutEditMode
			? "LAYOUT EDIT ON // DRAG OUTLINED CONTROLS // F3 SAVE // F4 CLEAR"
			: "LAYOUT EDIT OFF");
		QueueRedraw();
	}

	private void UpdateLayoutHud(string text)
	{
		if (_layoutEditHud is null)
		{
			return;
		}
		// Visibility follows the edit flag, so text set while edit mode is off stays hidden. The
		// width tracks the control's size but never drops below 620 px.
		_layoutEditHud.Visible = _layoutEditMode;
		_layoutEditHud.Text = text;
		_layoutEditHud.Position = new Vector2(18, Size.Y - 72);
		_layoutEditHud.Size = new Vector2(Mathf.Max(620, Size.X - 36), 24);
	}

	private void MakeLayoutEditable(Control control)
	{
		// Only controls in this group are considered by FindEditableControlAt.
		control.AddToGroup("layout_edit");
	}

	private Control? FindEditableControlAt(Vector2 position)
	{
		Control? found = null;
		// Among the visible group members under the point, the smallest area wins, so a nested
		// control beats the container around it. A 200x40 input (8000) is chosen over a 400x300
		// panel (120000). Ties keep the first one found, and null is returned when nothing
		// matches.
		var area = float.MaxValue;
		foreach (var node in GetTree().GetNodesInGroup("layout_edit"))
		{
			// Hidden controls, and those in a hidden layer, are skipped so a drag cannot grab
			// something the user cannot see.
			if (node is not Control control || !control.IsVisibleInTree())
			{
				continue;
			}
			var rect = control.GetGlobalRect();
			if (!rect.HasPoint(position))
			{
				continue;
			}
			var candidateArea = rect.Size.X * rect.Size.Y;
			if (candidateArea < area)
			{
				found = control;
				area = candidateArea;
			}
		}
		return found;
	}
}
