/*
 * Builds the scanner's market summary panel and its label helpers, and runs three kinds of
 * background market work: full scans, the price ticker, and item search with name suggestions and
 * 90-day history. Each background job runs through Task.Run and touches only the pending fields,
 * under _scanStateLock. The matching Flush method takes and clears those fields under the same
 * lock, and only then updates labels, panels and running flags. Running flags are set before a
 * task starts and cleared by a flush, so a repeated request in between is refused. Counters such
 * as _suggestionRequestId and _historyRequestId tag each request so that stale replies can be
 * recognised.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

public partial class Main : Control
{
	/// <summary>
	/// Fills the summary panel with fixed sample text and numbers, giving every child a fixed Name
	/// with an index suffix for the spread rows. Only the profit label and the route label are also
	/// kept in fields, so they are the only parts other code can reach to change later.
	/// </summary>
	private void BuildSummaryPanel(Panel panel)
	{
		panel.AddChild(PanelTitle("MARKET SUMMARY", "SummaryTitle"));

		panel.AddChild(PanelLabel("TOP OPPORTUNITY", "TopOpportunityLabel", _gold));
		panel.AddChild(PanelLabel("✹  Megacyte\nAmarr 8-6 → Jita 4-4", "TopOpportunityText", _paper));
		_scannerSummaryProfitLabel = PanelLabel("5,937.78 ISK\n9.39% MARGIN", "TopOpportunityProfit", new Color(0.50f, 1f, 0.24f), HorizontalAlignment.Right);
		panel.AddChild(_scannerSummaryProfitLabel);
		panel.AddChild(Metric("TOTAL OPPORTUNITIES", "2,347", "Metric0"));
		panel.AddChild(Metric("AVERAGE MARGIN", "12.47%", "Metric1"));
		panel.AddChild(Metric("ACTIVE HUBS", "24", "Metric2"));
		panel.AddChild(Metric("EST. DAILY PROFIT", "54.2M ISK", "Metric3"));

		panel.AddChild(PanelLabel("PRICE SPREAD OVERVIEW", "SpreadTitle", _gold));
		// Value is a 0 to 1 fraction that only sets the bar length, scaled by 100 below. Text is
		// printed separately, so the two are not derived from each other: Megacyte fills its bar
		// to 42 while its label reads 9.39%.
		var spreads = new (string Name, float Value, string Text)[]
		{
			("Megacyte", 0.42f, "9.39%"),
			("Morphite", 0.72f, "16.80%"),
			("Zydrine", 0.94f, "23.61%"),
			("Tritanium", 0.52f, "12.98%"),
			("Nocxium", 0.63f, "17.56%")
		};
		for (int i = 0; i < spreads.Length; i++)
		{
			panel.AddChild(PanelLabel(spreads[i].Name, "SpreadName_" + i, _cyan));
			var bar = new ProgressBar { Name = "SpreadBar_" + i, Value = spreads[i].Value * 100f, MaxValue = 100, ShowPercentage = false };
			bar.AddThemeStyleboxOverride("background", PanelBox(new Color(0.03f, 0.025f, 0.015f, 0.8f), new Color(_gold, 0.18f)));
			bar.AddThemeStyleboxOverride("fill", PanelBox(new Color(_gold, 0.76f), new Color(_gold, 0.20f)));
			panel.AddChild(bar);
			panel.AddChild(PanelLabel(spreads[i].Text, "SpreadValue_" + i, _paper, HorizontalAlignment.Right));
		}

		panel.AddChild(PanelLabel("ROUTE OVERVIEW", "RouteOverviewTitle", _gold));
		_scannerRouteLabel = PanelLabel("Jita 4-4  →  Amarr 8-6       4 JUMPS\nDISTANCE: 23.74 LY        SEC STATUS: 0.8", "RouteOverviewText", _cyan);
		panel.AddChild(_scannerRouteLabel);
	}

	/// <summary>
	/// Titles use font size 15, while the PanelLabel overloads below use size 12. Both use
	/// GlowLabel and then set Name.
	/// </summary>
	private Label PanelTitle(string text, string name)
	{
		var label = GlowLabel(text, _gold, 15, HorizontalAlignment.Left);
		label.Name = name;
		return label;
	}

	/// <summary>
	/// Left-aligned shorthand for the four-argument overload.
	/// </summary>
	private Label PanelLabel(string text, string name, Color color)
	{
		return PanelLabel(text, name, color, HorizontalAlignment.Left);
	}

	private Label PanelLabel(string text, string name, Color color, HorizontalAlignment alignment)
	{
		var label = GlowLabel(text, color, 12, alignment);
		label.Name = name;
		return label;
	}

	/// <summary>
	/// Same as PanelLabel, but it takes a font size and sets ZIndex 3, so the label draws above
	/// sibling nodes with a lower z index. It also centres the text vertically, wraps at word
	/// boundaries and adds a 3-pixel, mostly opaque black outline.
	/// </summary>
	private Label MarketBarLabel(string text, string name, Color color, int size, HorizontalAlignment alignment)
	{
		var label = GlowLabel(text, color, size, alignment);
		label.Name = name;
		label.ZIndex = 3;
		label.VerticalAlignment = VerticalAlignment.Center;
		label.AutowrapMode = TextServer.AutowrapMode.WordSmart;
		label.AddThemeConstantOverride("outline_size", 3);
		label.AddThemeColorOverride("font_outline_color", new Color(0, 0, 0, 0.82f));
		return label;
	}

	/// <summary>
	/// Builds a Panel holding a label named name + "_Text", not an editable field. The search flag
	/// switches the border to cyan and the text to grey. MouseFilter Pass lets the panel react to
	/// the mouse and still pass the event on to its parent.
	/// </summary>
	private Control FilterInput(string text, string name, bool search)
	{
		var panel = new Panel { Name = name, MouseFilter = Control.MouseFilterEnum.Pass };
		panel.AddThemeStyleboxOverride("panel", PanelBox(new Color(0.010f, 0.017f, 0.019f, 0.92f), new Color(search ? _cyan : _gold, 0.22f)));
		var label = GlowLabel(text, search ? new Color(0.55f, 0.63f, 0.65f, 1f) : _paper, 13, HorizontalAlignment.Left);
		label.Name = name + "_Text";
		panel.AddChild(label);
		return panel;
	}

	/// <summary>
	/// Builds a bare Control holding a cyan caption and a right-aligned value label, named name +
	/// "_Label" and name + "_Value". No sizes or positions are set here.
	/// </summary>
	private Control Metric(string label, string value, string name)
	{
		var root = new Control { Name = name };
		var left = PanelLabel(label, name + "_Label", _cyan);
		var right = PanelLabel(value, name + "_Value", _paper, HorizontalAlignment.Right);
		root.AddChild(left);
		root.AddChild(right);
		return root;
	}

	/// <summary>
	/// Starts a full market scan unless one is running or the cooldown from the last successful
	/// scan has not yet passed. In both of those cases it only reports status.
	/// </summary>
	private void RunMajorMarketScan()
	{
		if (_scanRunning)
		{
			SetMarketStatus("SCAN ALREADY RUNNING // PUBLIC ESI CACHE ACTIVE");
			return;
		}
		if (_scanCooldownUntil is DateTimeOffset cooldownUntil && cooldownUntil > DateTimeOffset.UtcNow)
		{
			var remaining = cooldownUntil - DateTimeOffset.UtcNow;
			SetMarketStatus("SCAN COOLDOWN // NEXT FULL SCAN IN " + FormatDuration(remaining));
			_marketCycleReadout?.SetStatus("SCAN COMPLETE // NEXT SCAN IN " + FormatDuration(remaining));
			return;
		}

		// An unreadable or missing minimum-profit text falls back to a threshold of 0. A missing
		// toggle counts as excluding high-sec capitals.
		var threshold = ParseIsk(_minimumProfitInput?.Text) ?? 0;
		var excludeHighSecCapitals = _excludeHighSecCapitalsToggle?.ButtonPressed ?? true;
		// The flags are set on the calling thread before the task starts, so a second call made
		// before the flush hits the running guard above. Clearing the cooldown here also means an
		// expired cooldown cannot linger.
		_scanRunning = true;
		_scanHasCompleted = false;
		_scanCooldownUntil = null;
		SetMarketStatus("SCAN RUNNING // MIN PROFIT " + FormatCompactIsk(threshold));
		_marketCycleReadout?.SetStatus("SCAN CYCLE: RUNNING");
		if (_marketScanStatusLabel != null)
		{
			_marketScanStatusLabel.Text = "SCAN RUNNING // FETCHING PUBLIC ESI MARKET ORDERS";
		}

		Task.Run(async () =>
		{
			try
			{
				if (_liveScanner == null)
				{
					throw new InvalidOperationException("Market scanner is not initialized.");
				}
				// Threshold and toggle were read before Task.Run, so the worker never reads the
				// input controls. Progress messages reach the UI only through QueueMarketStatus.
				var routes = await _liveScanner.ScanMajorMarketsAsync(threshold, excludeHighSecCapitals, QueueMarketStatus);
				lock (_scanStateLock)
				{
					// Results are copied into a List, so the flush reads a snapshot held only in
					// the pending field.
					_pendingScanResults = routes.ToList();
					_pendingScanThreshold = threshold;
					_pendingScanError = null;
				}
			}
			catch (Exception ex)
			{
				lock (_scanStateLock)
				{
					// Clearing the results on failure means the flush sees only the error, never a
					// stale result from before.
					_pendingScanResults = null;
					_pendingScanThreshold = threshold;
					_pendingScanError = ex.Message;
				}
			}
		});
	}

	/// <summary>
	/// Holds only the latest status. A message not yet flushed is overwritten by the next one, so
	/// the UI may skip intermediate steps.
	/// </summary>
	private void QueueMarketStatus(string status)
	{
		lock (_scanStateLock)
		{
			_pendingMarketStatus = status;
		}
	}

	/// <summary>
	/// Takes and clears the pending scan fields under the lock, then applies them to the UI. The
	/// threshold is not cleared, because it is only used together with results or an error taken in
	/// the same snapshot.
	/// </summary>
	private void FlushPendingMarketScanUpdates()
	{
		string? status;
		List<MarketRoute>? results;
		string? error;
		double threshold;
		lock (_scanStateLock)
		{
			status = _pendingMarketStatus;
			results = _pendingScanResults;
			error = _pendingScanError;
			threshold = _pendingScanThreshold;
			_pendingMarketStatus = null;
			_pendingScanResults = null;
			_pendingScanError = null;
		}

		// A progress status is shown even when the same flush also carries a result or an error.
		// Those branches then overwrite the labels with their own text.
		if (!string.IsNullOrWhiteSpace(status))
		{
			SetMarketStatus(status);
			if (_marketScanStatusLabel != null)
			{
				_marketScanStatusLabel.Text = status;
			}
		}

		// An error wins over results. The running flag is cleared and no cooldown is set, so the
		// next RunMajorMarketScan call can start a new scan at once.
		if (!string.IsNullOrWhiteSpace(error))
		{
			_scanRunning = false;
			_scanHasCompleted = false;
			_scanCooldownUntil = null;
			if (_marketScanStatusLabel != null)
			{
				_marketScanStatusLabel.Text = "SCAN FAILED // " + error;
			}
			SetMarketStatus("SCAN FAILED // " + error);
			return;
		}

		// No error and no results means the scan is still running, or nothing was queued, so the
		// scan state is left as it is.
		if (results == null)
		{
			return;
		}

		_scanRunning = false;
		_scanHasCompleted = true;
		_lastCompletedScanCount = results.Count;
		// The cooldown counts from when the flush applies the results, not from when the scan
		// started. For example, with a 5-minute ScanCooldown and a flush at time t, the next scan
		// is allowed after t + 5 min.
		_scanCooldownUntil = DateTimeOffset.UtcNow.Add(ScanCooldown);
		_marketRoutes = results;
		// The result bars are rebuilt before LayoutInterface, so the new bars are included in the
		// layout pass.
		RebuildMarketResultBars();
		LayoutInterface();
		if (_marketResultCountLabel != null)
		{
			_marketResultCountLabel.Text = $"{_marketRoutes.Count} PROFITABLE ROUTES ABOVE {FormatCompactIsk(threshold)}";
		}
		if (_marketScanStatusLabel != null)
		{
			_marketScanStatusLabel.Text = $"SCAN COMPLETE // {_marketRoutes.Count} DIRECT ROUTES ABOVE {FormatCompactIsk(threshold)}";
		}
		SetMarketStatus($"SCAN COMPLETE // {_marketRoutes.Count} DIRECT ROUTES ABOVE {FormatCompactIsk(threshold)}");
		_marketCycleReadout?.SetStatus("SCAN COMPLETE // NEXT SCAN IN " + FormatDuration(ScanCooldown));
	}

	/// <summary>
	/// Refreshes the cycle readout only while the scanner layer is visible. It checks, in order:
	/// running, inside cooldown, cooldown expired, never scanned.
	/// </summary>
	private void UpdateScanCycleReadout()
	{
		if (_marketCycleReadout == null || _scannerLayer?.Visible != true)
		{
			return;
		}

		if (_scanRunning)
		{
			_marketCycleReadout.SetStatus("SCAN CYCLE: RUNNING");
			return;
		}

		if (_scanCooldownUntil is DateTimeOffset cooldownUntil)
		{
			var remaining = cooldownUntil - DateTimeOffset.UtcNow;
			if (remaining > TimeSpan.Zero)
			{
				_marketCycleReadout.SetStatus("SCAN COMPLETE // NEXT SCAN IN " + FormatDuration(remaining));
				return;
			}
			// The expired cooldown is cleared here, so later calls go straight to the ready text
			// at the end of the method.
			_scanCooldownUntil = null;
			_marketCycleReadout.SetStatus($"SCAN READY // LAST CYCLE {_lastCompletedScanCount:N0} ROUTES");
			return;
		}

		_marketCycleReadout.SetStatus(_scanHasCompleted ? $"SCAN READY // LAST CYCLE {_lastCompletedScanCount:N0} ROUTES" : "SCAN CYCLE: READY");
	}

	/// <summary>
	/// Finds the list through the fixed node path
	/// MarketResultsPanel/MarketResultsScroll/MarketResultsList and does nothing if any node is
	/// missing.
	/// </summary>
	private void RebuildMarketResultBars()
	{
		var panel = _scannerLayer?.GetNodeOrNull<Panel>("MarketResultsPanel");
		if (panel == null)
		{
			return;
		}

		var scroll = panel.GetNodeOrNull<ScrollContainer>("MarketResultsScroll");
		var list = scroll?.GetNodeOrNull<VBoxContainer>("MarketResultsList");
		if (list == null)
		{
			return;
		}

		foreach (var child in list.GetChildren())
		{
			// Each old child is removed from the list at once and only freed later by QueueFree.
			// The new bars are therefore the only children, indexed from 0.
			list.RemoveChild(child);
			child.QueueFree();
		}

		for (var i = 0; i < _marketRoutes.Count; i++)
		{
			list.AddChild(BuildMarketResultBar(_marketRoutes[i], i));
		}
	}

	/// <summary>
	/// Starts a ticker refresh unless one is running or the next refresh time has not arrived. The
	/// force flag skips only the time check, not the running guard.
	/// </summary>
	private void QueueMarketTickerRefresh(bool force = false)
	{
		if (_liveScanner == null || _tickerRefreshRunning)
		{
			return;
		}
		if (!force && DateTimeOffset.UtcNow < _nextTickerRefresh)
		{
			return;
		}

		_tickerRefreshRunning = true;
		// The next allowed time is set when the refresh starts, so the interval is measured from
		// the start of a fetch, not from its end.
		_nextTickerRefresh = DateTimeOffset.UtcNow.Add(MarketTickerRefresh);
		Task.Run(async () =>
		{
			// This fallback text is kept when the fetch throws or returns no quotes.
			var message = "MARKET TAPE // PRICE FEED TEMPORARILY UNAVAILABLE";
			try
			{
				var quotes = await _liveScanner.FetchMarketTickerQuotesAsync();
				if (quotes.Count > 0)
				{
					message = BuildMarketTickerMessage(quotes);
				}
			}
			catch (Exception)
			{
			}

			// The message and the cleared running flag are published together under the lock.
			lock (_scanStateLock)
			{
				_pendingTickerMessage = message;
				_tickerRefreshRunning = false;
			}
		});
	}

	/// <summary>
	/// Takes and clears the pending ticker text. Null or blank text leaves the ticker unchanged.
	/// </summary>
	private void FlushPendingMarketTickerUpdate()
	{
		string? message;
		lock (_scanStateLock)
		{
			message = _pendingTickerMessage;
			_pendingTickerMessage = null;
		}
		if (!string.IsNullOrWhiteSpace(message))
		{
			_marketTicker?.SetMessage(message);
		}
	}

	/// <summary>
	/// Skips quotes with neither a sell nor a buy price and keeps at most the first 12. A missing
	/// side prints as NO SELL or NO BUY, and the volume shown is the larger of the two quantities.
	/// If no quote qualifies, the result is just the MARKET TAPE prefix.
	/// </summary>
	private string BuildMarketTickerMessage(IReadOnlyList<MarketTickerQuote> quotes)
	{
		var quoteText = quotes
			.Where(quote => quote.LowestSellPrice > 0 || quote.HighestBuyPrice > 0)
			.Take(12)
			.Select(quote =>
			{
				var sell = quote.LowestSellPrice > 0 ? FormatTickerIsk(quote.LowestSellPrice) : "NO SELL";
				var buy = quote.HighestBuyPrice > 0 ? FormatTickerIsk(quote.HighestBuyPrice) : "NO BUY";
				var volume = Math.Max(quote.SellQuantity, quote.BuyQuantity);
				return $"{quote.MarketName} {quote.ItemName}  SELL {sell}  BUY {buy}  VOL {FormatTickerQuantity(volume)}";
			});
		return "MARKET TAPE // " + string.Join("  |  ", quoteText);
	}

	/// <summary>
	/// Shows the filter layer on top of its siblings and moves keyboard focus to the minimum profit
	/// input.
	/// </summary>
	private void ShowMarketFilters()
	{
		if (_marketFilterLayer == null)
		{
			return;
		}

		_marketFilterLayer.Visible = true;
		_marketFilterLayer.MoveToFront();
		_minimumProfitInput?.GrabFocus();
		SetModeText("FILTER PAGE // MINIMUM PROFIT THRESHOLD");
	}

	private void HideMarketFilters()
	{
		if (_marketFilterLayer == null)
		{
			return;
		}
		_marketFilterLayer.Visible = false;
		SetModeText("DIRECT MARKET SCAN // LOWEST SELL VS HIGHEST BUY // PROFIT ONLY");
	}

	/// <summary>
	/// Hides the header ticker strips while the search page is open. The hide method below shows
	/// them again even if the search layer is missing.
	/// </summary>
	private void ShowMarketSearchPage()
	{
		if (_marketSearchLayer == null)
		{
			return;
		}

		SetScannerHeaderTickersVisible(false);
		_marketSearchLayer.Visible = true;
		_marketSearchLayer.MoveToFront();
		SetMarketStatus("ITEM SEARCH // MARKET ORDER VIEW");
		_itemSearchInput?.GrabFocus();
	}

	private void HideMarketSearchPage()
	{
		if (_marketSearchLayer != null)
		{
			_marketSearchLayer.Visible = false;
		}
		SetScannerHeaderTickersVisible(true);
		SetMarketStatus("MARKET READY");
	}

	/// <summary>
	/// Hides the search page first, which restores the header tickers, and then hides the scanner
	/// layer.
	/// </summary>
	private void ReturnHomeFromSearchPage()
	{
		HideMarketSearchPage();
		HideScannerLayer();
	}

	private void QuitProgram()
	{
		BeginShutdownSequence();
	}

	private void SetScannerHeaderTickersVisible(bool visible)
	{
		if (_scannerCorporateHeaderStrip != null)
		{
			_scannerCorporateHeaderStrip.Visible = visible;
		}
		if (_scannerClassifiedHeaderStrip != null)
		{
			_scannerClassifiedHeaderStrip.Visible = visible;
		}
	}

	/// <summary>
	/// A left-button press in the top 96 pixels of the layer, in its local coordinates, starts a
	/// window drag. The event is then marked as handled so no other control acts on it.
	/// </summary>
	private void OnMarketSearchLayerGuiInput(InputEvent inputEvent)
	{
		if (inputEvent is not InputEventMouseButton mouse || mouse.ButtonIndex != MouseButton.Left || !mouse.Pressed)
		{
			return;
		}
		if (mouse.Position.Y < 96f)
		{
			DisplayServer.WindowStartDrag();
			GetViewport().SetInputAsHandled();
		}
	}

	/// <summary>
	/// Runs a buy-order search for the trimmed query. It refuses while a search is running, when
	/// the query is blank, or when the scanner is missing.
	/// </summary>
	private void RunItemSearch()
	{
		if (_itemSearchRunning)
		{
			SetMarketStatus("ITEM SEARCH // QUERY ALREADY RUNNING");
			return;
		}

		var query = _itemSearchInput?.Text.Trim() ?? "";
		if (string.IsNullOrWhiteSpace(query))
		{
			SetMarketStatus("ITEM SEARCH // ENTER AN ITEM NAME");
			_itemSearchInput?.GrabFocus();
			return;
		}
		if (_liveScanner == null)
		{
			SetMarketStatus("ITEM SEARCH // MARKET LINK OFFLINE");
			return;
		}

		// The previously selected order and graph are cleared before the request, so nothing stale
		// from the last item stays on screen while waiting.
		_itemSearchRunning = true;
		HideSearchSuggestions();
		_searchBuyOrdersPanel?.SetMessage("SEARCHING // " + query);
		_selectedSearchItemPanel?.SetOrder(null);
		_selectedSearchOrder = null;
		_searchPriceTrendGraph?.SetMessage("SEARCHING // 90D HISTORY STANDBY");
		SetMarketStatus("ITEM SEARCH // " + query);

		Task.Run(async () =>
		{
			try
			{
				// Progress goes through QueueMarketStatus, the same pending status slot the market
				// scan uses. FlushPendingMarketScanUpdates therefore shows it.
				var response = await _liveScanner.SearchTopBuyOrdersWithSuggestionsAsync(query, QueueMarketStatus);
				lock (_scanStateLock)
				{
					_pendingItemSearchResponse = response;
					_pendingBuyOrderError = null;
				}
			}
			catch (Exception ex)
			{
				lock (_scanStateLock)
				{
					_pendingItemSearchResponse = null;
					_pendingBuyOrderError = ex.Message;
				}
			}
		});
	}

	/// <summary>
	/// Requests up to 6 name suggestions for the trimmed query text.
	/// </summary>
	private void QueueSearchSuggestions(string query)
	{
		if (_liveScanner == null)
		{
			return;
		}

		var cleaned = query.Trim();
		// The counter is incremented before the length check. A query cut below 2 characters
		// therefore invalidates any reply still in flight, since the flush only shows the reply
		// whose id equals the current counter.
		var requestId = ++_suggestionRequestId;
		if (cleaned.Length < 2)
		{
			HideSearchSuggestions();
			return;
		}

		Task.Run(async () =>
		{
			IReadOnlyList<MarketItemSearchResult> suggestions;
			try
			{
				suggestions = await _liveScanner.SuggestItemTypesAsync(cleaned, 6);
			}
			catch (Exception)
			{
				// A failed lookup becomes an empty list. When flushed, it builds no buttons, so
				// the dropdown is hidden.
				suggestions = Array.Empty<MarketItemSearchResult>();
			}

			lock (_scanStateLock)
			{
				// A reply older than the one already pending is dropped, so it cannot replace it.
				if (requestId < _pendingSearchSuggestionRequestId)
				{
					return;
				}
				_pendingSearchSuggestions = suggestions;
				_pendingSearchSuggestionRequestId = requestId;
			}
		});
	}

	/// <summary>
	/// Shows pending suggestions only for the newest request, and only while the input still holds
	/// at least 2 characters and no full search is running. The pending id is kept, so older
	/// replies can still be compared against it.
	/// </summary>
	private void FlushPendingSearchSuggestions()
	{
		IReadOnlyList<MarketItemSearchResult>? suggestions;
		int requestId;
		lock (_scanStateLock)
		{
			suggestions = _pendingSearchSuggestions;
			requestId = _pendingSearchSuggestionRequestId;
			_pendingSearchSuggestions = null;
		}

		if (suggestions == null || requestId != _suggestionRequestId)
		{
			return;
		}
		if (_itemSearchInput == null || _itemSearchInput.Text.Trim().Length < 2 || _itemSearchRunning)
		{
			return;
		}

		ShowSearchSuggestions(suggestions);
	}

	/// <summary>
	/// Applies a finished buy-order search. An error takes priority, and a null response means the
	/// search is still running.
	/// </summary>
	private void FlushPendingBuyOrderSearch()
	{
		MarketItemSearchResponse? response;
		string? error;
		lock (_scanStateLock)
		{
			response = _pendingItemSearchResponse;
			error = _pendingBuyOrderError;
			_pendingItemSearchResponse = null;
			_pendingBuyOrderError = null;
		}

		if (error != null)
		{
			_itemSearchRunning = false;
			_searchBuyOrdersPanel?.SetMessage("SEARCH FAILED // " + error);
			SetMarketStatus("ITEM SEARCH FAILED // " + error);
			return;
		}
		if (response == null)
		{
			return;
		}

		_itemSearchRunning = false;
		var orders = response.BuyOrders;
		_searchBuyOrdersPanel?.SetOrders(orders);
		// The first order is selected automatically, or null when there are none. History is
		// loaded only when an order exists.
		_selectedSearchOrder = orders.FirstOrDefault();
		_selectedSearchItemPanel?.SetOrder(_selectedSearchOrder);
		if (orders.Count > 0)
		{
			HideSearchSuggestions();
			AddRecentItemSearch(orders[0].ItemName);
			LoadSelectedItemHistory();
		}
		else if (response.Suggestions.Count > 0)
		{
			_searchBuyOrdersPanel?.SetMessage("SELECT A CLOSE ITEM NAME FROM THE SEARCH LIST");
			ShowSearchSuggestions(response.Suggestions);
			_searchPriceTrendGraph?.SetMessage("SELECT CLOSE MATCH // 90D HISTORY STANDBY");
		}
		else
		{
			HideSearchSuggestions();
			_searchPriceTrendGraph?.SetMessage("NO MARKET HISTORY // NO ACTIVE BUY ORDERS");
		}
		// With no orders the status reports close matches if suggestions exist, otherwise that no
		// buy orders were found. With orders it reports how many there are.
		SetMarketStatus(orders.Count == 0 && response.Suggestions.Count > 0
			? "ITEM SEARCH // CLOSE MATCHES FOUND FOR " + response.Query
			: orders.Count == 0 ? "ITEM SEARCH // NO ACTIVE BUY ORDERS FOUND" : $"ITEM SEARCH COMPLETE // {orders.Count} BUY ORDERS");
	}

	/// <summary>
	/// Writes the chosen name into the input before searching, because RunItemSearch reads its
	/// query from that input.
	/// </summary>
	private void SelectSuggestedItem(MarketItemSearchResult suggestion)
	{
		if (_itemSearchInput != null)
		{
			_itemSearchInput.Text = suggestion.Name;
		}
		HideSearchSuggestions();
		RunItemSearch();
	}

	/// <summary>
	/// Replaces the dropdown contents with at most 6 buttons. FocusMode None keeps a click from
	/// taking focus away from the search input.
	/// </summary>
	private void ShowSearchSuggestions(IReadOnlyList<MarketItemSearchResult> suggestions)
	{
		if (_searchSuggestionDropdown == null || _searchSuggestionList == null)
		{
			return;
		}

		foreach (var child in _searchSuggestionList.GetChildren())
		{
			_searchSuggestionList.RemoveChild(child);
			child.QueueFree();
		}

		foreach (var suggestion in suggestions.Take(6))
		{
			var button = new Button
			{
				Text = suggestion.Name,
				FocusMode = Control.FocusModeEnum.None,
				MouseDefaultCursorShape = Control.CursorShape.PointingHand,
				ClipText = true,
			};
			button.AddThemeStyleboxOverride("normal", TransparentButtonBox());
			button.AddThemeStyleboxOverride("hover", ButtonBox(new Color(0.032f, 0.025f, 0.014f, 0.82f), new Color(_gold, 0.48f)));
			button.AddThemeStyleboxOverride("pressed", ButtonBox(new Color(0.050f, 0.036f, 0.018f, 0.94f), new Color(_gold, 0.82f)));
			button.AddThemeColorOverride("font_color", _paper);
			button.AddThemeColorOverride("font_hover_color", new Color(1f, 0.76f, 0.36f));
			button.AddThemeFontSizeOverride("font_size", 12);
			// Each loop pass declares its own suggestion variable, so every button's handler
			// selects its own item.
			button.Pressed += () => SelectSuggestedItem(suggestion);
			_searchSuggestionList.AddChild(button);
		}

		// The dropdown is shown only if at least one button was added. LayoutInterface runs
		// afterwards to position it.
		_searchSuggestionDropdown.Visible = _searchSuggestionList.GetChildCount() > 0;
		_searchSuggestionDropdown.MoveToFront();
		LayoutInterface();
	}

	private void HideSearchSuggestions()
	{
		if (_searchSuggestionDropdown != null)
		{
			_searchSuggestionDropdown.Visible = false;
		}
	}

	/// <summary>
	/// Keeps the recent searches most recent first, without case-insensitive duplicates, and capped
	/// at 5. For example, adding "b" to [A, B, C, D, E] gives [b, A, C, D, E]. Adding F to that
	/// gives [F, b, A, C, D] once the sixth entry is trimmed.
	/// </summary>
	private void AddRecentItemSearch(string itemName)
	{
		if (string.IsNullOrWhiteSpace(itemName))
		{
			return;
		}

		_recentItemSearches.RemoveAll(item => item.Equals(itemName, StringComparison.OrdinalIgnoreCase));
		_recentItemSearches.Insert(0, itemName);
		if (_recentItemSearches.Count > 5)
		{
			_recentItemSearches.RemoveRange(5, _recentItemSearches.Count - 5);
		}
		_recentSearchesPanel?.SetItems(_recentItemSearches);
	}

	private void SearchRecentItem(string itemName)
	{
		if (_itemSearchInput != null)
		{
			_itemSearchInput.Text = itemName;
		}
		RunItemSearch();
	}

	/// <summary>
	/// Makes the clicked order the selection, shows it, and reloads history for its type.
	/// </summary>
	private void SelectSearchBuyOrder(MarketBuyOrderResult order)
	{
		_selectedSearchOrder = order;
		_selectedSearchItemPanel?.SetOrder(order);
		LoadSelectedItemHistory();
		SetMarketStatus($"SELECTED BUY ORDER // {order.ItemName} // {FormatCompactIsk(order.Price)} // QTY {order.Quantity:N0}");
	}

	/// <summary>
	/// Fetches 90-day history for the selected order's type in the currently selected region. It
	/// does nothing without a scanner or a selection.
	/// </summary>
	private void LoadSelectedItemHistory()
	{
		if (_liveScanner == null || _selectedSearchOrder == null)
		{
			return;
		}

		// The order, region and hub are copied into locals, so a selection made while the fetch
		// runs does not change this request.
		var order = _selectedSearchOrder;
		var regionId = _selectedHistoryRegionId;
		var hubName = SelectedHistoryHubName();
		// Each reply is stored with its own request id, so an older reply can be told apart from
		// the latest request.
		var requestId = ++_historyRequestId;
		_historySearchRunning = true;
		_searchPriceTrendGraph?.SetMessage("LOADING 90D // " + hubName.ToUpperInvariant());
		SetMarketStatus("90D HISTORY // " + order.ItemName + " // " + hubName);

		Task.Run(async () =>
		{
			try
			{
				var points = await _liveScanner.FetchNinetyDayHistoryAsync(regionId, order.TypeId);
				lock (_scanStateLock)
				{
					_pendingHistoryPoints = points;
					_pendingHistoryError = null;
					_pendingHistoryRequestId = requestId;
				}
			}
			catch (Exception ex)
			{
				lock (_scanStateLock)
				{
					_pendingHistoryPoints = null;
					_pendingHistoryError = ex.Message;
					_pendingHistoryRequestId = requestId;
				}
			}
		});
	}

}
