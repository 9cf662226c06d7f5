/*
 * Builds the market screens of the scanner UI: a scrolling route detail view, a filter overlay, a
 * list of route results, a price ticker, an item search overlay, a scan-filter form and an
 * opportunities table. Each builder either fills a Panel it is given or adds a hidden full-screen
 * layer under _scannerLayer. The builders keep the controls they create in fields so that handlers
 * such as RunMajorMarketScan and LoadSelectedItemHistory can reach them later. The two layer
 * builders return early when _scannerLayer is null, so that layer must exist before they are
 * called.
 */
using Godot;
using System.Collections.Generic;

public partial class Main
{
  /// <summary>
  /// Puts the route detail inside a scroll container with horizontal scrolling turned off. The
  /// detail has a minimum height of 440, so the panel scrolls vertically whenever it is shorter
  /// than that.
  /// </summary>
  private void BuildMarketControlPanel(Panel panel)
  {
    var fullRouteScroll=new ScrollContainer
    {
      Name="MarketRouteDetailScroll",
      ClipContents=true,
      MouseFilter=Control.MouseFilterEnum.Pass,
      HorizontalScrollMode=ScrollContainer.ScrollMode.Disabled,
      VerticalScrollMode=ScrollContainer.ScrollMode.Auto
    };
    panel.AddChild(fullRouteScroll);
    // The detail ignores the mouse, so wheel and drag input reaches the scroll container around
    // it.
    _marketRouteDetailPanel=new MarketRouteDetailPanel(_cyan,_gold,_paper)
    {
      Name="MarketRouteDetail",
      CustomMinimumSize=new Vector2(190,440),
      MouseFilter=Control.MouseFilterEnum.Ignore
    };
    fullRouteScroll.AddChild(_marketRouteDetailPanel);
  }

  /// <summary>
  /// The overlay starts hidden and is only shown and hidden by other methods, such as
  /// HideMarketFilters.
  /// </summary>
  private void BuildMarketFilterLayer()
  {
    if(_scannerLayer==null)return;
    _marketFilterLayer=new Control{Name="MarketFilterLayer",Visible=false,MouseFilter=Control.MouseFilterEnum.Pass};
    // The FullRect anchors make the overlay cover the whole scanner layer.
    _marketFilterLayer.SetAnchorsPreset(Control.LayoutPreset.FullRect);
    _scannerLayer.AddChild(_marketFilterLayer);
    var page=ScannerPanel("MarketFilterPage",_gold);
    page.AddThemeStyleboxOverride("panel",PanelBox(new Color(.004f,.010f,.012f,.94f),new Color(_gold,.45f)));
    MakeLayoutEditable(page);
    _marketFilterLayer.AddChild(page);
    page.AddChild(PanelTitle("FILTERS","FilterPageTitle"));
    page.AddChild(PanelLabel("MINIMUM PROFIT TO REPORT","FilterMinimumProfitLabel",_cyan));
    // Submitting this field starts a scan straight away. The lambda throws away the submitted
    // text, so any reading of the value must come from the field itself.
    _minimumProfitInput=new LineEdit{Name="MinimumProfitInput",Text="1,000,000",PlaceholderText="ISK",Alignment=HorizontalAlignment.Right,SelectAllOnFocus=true,MouseDefaultCursorShape=Control.CursorShape.Ibeam};
    _minimumProfitInput.AddThemeStyleboxOverride("normal",PanelBox(new Color(.010f,.017f,.019f,.96f),new Color(_gold,.34f)));
    _minimumProfitInput.AddThemeStyleboxOverride("focus",PanelBox(new Color(.018f,.030f,.033f,.98f),new Color(_cyan,.7f)));
    _minimumProfitInput.AddThemeColorOverride("font_color",_paper);
    _minimumProfitInput.AddThemeColorOverride("font_placeholder_color",new Color(_paper,.38f));
    _minimumProfitInput.AddThemeFontSizeOverride("font_size",15);
    _minimumProfitInput.TextSubmitted+=_=>RunMajorMarketScan();
    page.AddChild(_minimumProfitInput);

    page.AddChild(PanelLabel("FILTER HIGH-SEC CAPITAL SHIPS","FilterHighSecCapitalLabel",_cyan));
    // The toggle starts pressed with the label "ON", which matches its Toggled handler. It takes
    // no keyboard focus, so Enter in the profit field is not taken by it.
    _excludeHighSecCapitalsToggle=new CheckButton{Name="ExcludeHighSecCapitalToggle",Text="ON",ButtonPressed=true,MouseDefaultCursorShape=Control.CursorShape.PointingHand,FocusMode=Control.FocusModeEnum.None};
    _excludeHighSecCapitalsToggle.AddThemeColorOverride("font_color",_paper);
    _excludeHighSecCapitalsToggle.AddThemeColorOverride("font_pressed_color",_gold);
    _excludeHighSecCapitalsToggle.AddThemeColorOverride("font_hover_color",new Color(1f,.82f,.48f,1f));
    _excludeHighSecCapitalsToggle.AddThemeFontSizeOverride("font_size",12);
    // The handler only relabels the toggle and posts a status line. It does not start a scan
    // itself; that happens through APPLY or by submitting the profit field.
    _excludeHighSecCapitalsToggle.Toggled+=enabled=>{_excludeHighSecCapitalsToggle.Text=enabled?"ON":"OFF";SetMarketStatus(enabled?"FILTER ON // HIGH-SEC CAPITAL SHIP LISTINGS EXCLUDED":"FILTER OFF // HIGH-SEC CAPITAL SHIP LISTINGS INCLUDED");};
    page.AddChild(_excludeHighSecCapitalsToggle);

    // This label is kept in a field, apparently the one SetMarketStatus writes to, so status text
    // can be shown while the overlay is open.
    _marketScanStatusLabel=PanelLabel("READY // PUBLIC ESI MARKET PIPE STANDBY","MarketScanStatus",new Color(.62f,.88f,.90f,1f),HorizontalAlignment.Left);
    page.AddChild(_marketScanStatusLabel);
    // APPLY scans first and then hides the overlay, so the scan runs with the values that were on
    // screen.
    page.AddChild(OverlayChromeButton("ApplyFiltersCommand","APPLY",_gold,new Vector2(160,42),()=>{RunMajorMarketScan();HideMarketFilters();}));
    page.AddChild(OverlayChromeButton("CloseFiltersCommand","CLOSE",_gold,new Vector2(160,42),HideMarketFilters));
  }

  /// <summary>
  /// The result bars are built once, from the contents of _marketRoutes at this moment. Routes
  /// added later do not show up unless this method runs again.
  /// </summary>
  private void BuildMarketResultsPanel(Panel panel)
  {
    var results=new ScrollContainer{Name="MarketResultsScroll",ClipContents=true,MouseFilter=Control.MouseFilterEnum.Pass};
    MakeLayoutEditable(results);
    panel.AddChild(results);
    var rows=new VBoxContainer{Name="MarketResultsList",MouseFilter=Control.MouseFilterEnum.Pass};
    rows.AddThemeConstantOverride("separation",6);
    results.AddChild(rows);
    // The index is used only to give each bar a unique name, for example "MarketResultBar_3" for
    // the fourth route.
    for(int i=0;i<_marketRoutes.Count;i++)rows.AddChild(BuildMarketResultBar(_marketRoutes[i],i));
  }

  private Control BuildMarketResultBar(MarketRoute route,int row)
  {
    // Prices, profit and jumps are passed in as text that has already been formatted. The frame
    // texture is loaded again for every bar. The Pressed closure captures its own route, so a
    // click selects that route.
    return new MarketResultBarControl(route.Item,route.TypeId,FormatIsk(route.LowestSellPrice),route.SellLocation,FormatIsk(route.HighestBuyPrice),route.BuyLocation,FormatCompactIsk(route.ProfitAvailable),FormatJumps(route.RouteJumps),"",LoadTextureFromProject("res://assets/frames/market_result_bar_cutout.png"),LoadMarketIcon(route),_gold,_paper,_cyan)
    {
      Name=$"MarketResultBar_{row}",
      CustomMinimumSize=new Vector2(680,76),
      Pressed=()=>SelectMarketRoute(route)
    };
  }

  private void BuildMarketTrendsPanel(Panel panel)
  {
    // The ticker ignores the mouse and shows a placeholder message until a feed replaces it.
    _marketTicker=new MarketTickerControl(_cyan,_gold,_paper){Name="MarketTicker",MouseFilter=Control.MouseFilterEnum.Ignore};
    _marketTicker.SetMessage("MARKET TAPE // ACQUIRING CURRENT PRICE FEED");
    panel.AddChild(_marketTicker);
  }

  private void BuildMarketSearchLayer()
  {
    if(_scannerLayer==null)return;
    // The Stop filter and a ZIndex of 230 make the open search overlay draw above the other layers
    // and keep their clicks from reaching them. Input the layer itself receives goes to
    // OnMarketSearchLayerGuiInput.
    _marketSearchLayer=new Control{Name="MarketSearchLayer",Visible=false,MouseFilter=Control.MouseFilterEnum.Stop,ZIndex=230};
    _marketSearchLayer.SetAnchorsPreset(Control.LayoutPreset.FullRect);
    _marketSearchLayer.GuiInput+=OnMarketSearchLayerGuiInput;
    _scannerLayer.AddChild(_marketSearchLayer);

    // The frame ignores the mouse and stretches to fill the layer, so it only draws the backdrop
    // and the controls added after it sit on top.
    var frame=new TextureRect
    {
      Name="MarketSearchFrame",
      Texture=LoadTextureFromProject("res://assets/frames/market_search_base.png"),
      ExpandMode=TextureRect.ExpandModeEnum.IgnoreSize,
      StretchMode=TextureRect.StretchModeEnum.Scale,
      MouseFilter=Control.MouseFilterEnum.Ignore
    };
    _marketSearchLayer.AddChild(frame);
    BuildSearchHeaderTickers(_marketSearchLayer);

    // Each change to the text queues a suggestion lookup. Enter runs the full item search.
    _itemSearchInput=new LineEdit
    {
      Name="MarketItemSearchInput",
      PlaceholderText="",
      ClearButtonEnabled=true,
      MouseDefaultCursorShape=Control.CursorShape.Ibeam,
      MouseFilter=Control.MouseFilterEnum.Stop,
      FocusMode=Control.FocusModeEnum.Click
    };
    // Transparent styleboxes in every state let the frame artwork show behind the text.
    _itemSearchInput.AddThemeStyleboxOverride("normal",TransparentPanelBox());
    _itemSearchInput.AddThemeStyleboxOverride("focus",TransparentPanelBox());
    _itemSearchInput.AddThemeStyleboxOverride("read_only",TransparentPanelBox());
    _itemSearchInput.AddThemeColorOverride("font_color",_paper);
    _itemSearchInput.AddThemeColorOverride("font_placeholder_color",new Color(_paper,.40f));
    _itemSearchInput.AddThemeFontSizeOverride("font_size",16);
    _itemSearchInput.TextChanged+=QueueSearchSuggestions;
    _itemSearchInput.TextSubmitted+=_=>RunItemSearch();
    _marketSearchLayer.AddChild(_itemSearchInput);

    // Suggestion dropdown, drawn above the item tables.
    _searchSuggestionDropdown=new Panel
    {
      Name="SearchSuggestionDropdown",
      Visible=false,
      MouseFilter=Control.MouseFilterEnum.Stop,
      ZIndex=8
    };
    _searchSuggestionDropdown.AddThemeStyleboxOverride("panel",PanelBox(new Color(.006f,.010f,.012f,.96f),new Color(_gold,.58f)));
    _marketSearchLayer.AddChild(_searchSuggestionDropdown);
    _searchSuggestionList=new VBoxContainer
    {
      Name="SearchSuggestionList",
      MouseFilter=Control.MouseFilterEnum.Pass
    };
    _searchSuggestionList.AddThemeConstantOverride("separation",2);
    _searchSuggestionDropdown.AddChild(_searchSuggestionList);
    // Choosing a buy order in this panel is handled by SelectSearchBuyOrder.
    _searchBuyOrdersPanel=new SearchBuyOrdersPanel(_cyan,_gold,_paper)
    {
      Name="MarketSearchResultsPanel",
      MouseFilter=Control.MouseFilterEnum.Stop
    };
    _searchBuyOrdersPanel.OrderSelected+=SelectSearchBuyOrder;
    _marketSearchLayer.AddChild(_searchBuyOrdersPanel);
    _selectedSearchItemPanel=new SelectedSearchItemPanel(_cyan,_gold,_paper)
    {
      Name="SelectedSearchItemPanel",
      MouseFilter=Control.MouseFilterEnum.Ignore
    };
    _marketSearchLayer.AddChild(_selectedSearchItemPanel);
    _searchPriceTrendGraph=new SearchPriceTrendGraph(_cyan,_gold,_paper)
    {
      Name="SearchPriceTrendGraph",
      MouseFilter=Control.MouseFilterEnum.Ignore
    };
    // The graph shows a prompt until an item's history is loaded.
    _searchPriceTrendGraph.SetMessage("SELECT ITEM // 90D MARKET HISTORY");
    _marketSearchLayer.AddChild(_searchPriceTrendGraph);
    _historyHubSelector=new OptionButton
    {
      Name="SearchHistoryHubSelector",
      FocusMode=Control.FocusModeEnum.None,
      MouseDefaultCursorShape=Control.CursorShape.PointingHand,
      ClipText=true
    };
    _historyHubSelector.AddThemeStyleboxOverride("normal",TransparentPanelBox());
    _historyHubSelector.AddThemeStyleboxOverride("hover",TransparentPanelBox());
    _historyHubSelector.AddThemeStyleboxOverride("pressed",TransparentPanelBox());
    _historyHubSelector.AddThemeStyleboxOverride("focus",TransparentPanelBox());
    _historyHubSelector.AddThemeColorOverride("font_color",_gold);
    _historyHubSelector.AddThemeColorOverride("font_hover_color",_gold);
    _historyHubSelector.AddThemeFontSizeOverride("font_size",9);
    // The hubs come from the live scanner when there is one. Without it, the list falls back to a
    // single Forge entry, so the selector is never empty.
    IReadOnlyList<MarketHub> hubs=_liveScanner?.MarketHubs??new[]{new MarketHub(EsiMarketScanner.FORGE_REGION_ID,"The Forge")};
    // Item i stores hubs[i].RegionId as its metadata, so a selected index leads back to its
    // region. With the fallback list, index 0 gives FORGE_REGION_ID.
    for(int i=0;i<hubs.Count;i++)
    {
      _historyHubSelector.AddItem(hubs[i].Name,i);
      _historyHubSelector.SetItemMetadata(i,hubs[i].RegionId);
    }
    // The signal passes a long index, which the handler casts to int to look up the metadata.
    _historyHubSelector.ItemSelected+=index=>
    {
      if(_historyHubSelector==null)return;
      // The chosen region is stored before the history is reloaded, so LoadSelectedItemHistory can
      // use the newly chosen hub.
      _selectedHistoryRegionId=_historyHubSelector.GetItemMetadata((int)index).AsInt32();
      LoadSelectedItemHistory();
    };
    _marketSearchLayer.AddChild(_historyHubSelector);
    _recentSearchesPanel=new RecentSearchesPanel(_cyan,_gold,_paper)
    {
      Name="RecentSearchesPanel",
      MouseFilter=Control.MouseFilterEnum.Stop
    };
    // Picking a recent search is handled by SearchRecentItem.
    _recentSearchesPanel.SearchSelected+=SearchRecentItem;
    _marketSearchLayer.AddChild(_recentSearchesPanel);

    // Search commands.
    _marketSearchLayer.AddChild(OverlayChromeButton("MarketItemSearchIconCommand","",_gold,new Vector2(42,42),RunItemSearch));
    _marketSearchLayer.AddChild(OverlayChromeButton("MarketSearchBackCommand","",_gold,new Vector2(238,52),ReturnHomeFromSearchPage));
    // The exit button's height is PlacementGridStep.
    var exit=ImageAssetButton("MarketSearchExitCommand","res://assets/buttons/button_exit_red.png",new Vector2(172,PlacementGridStep),QuitProgram);MakeLayoutEditable(exit);_marketSearchLayer.AddChild(exit);
    _marketSearchLayer.AddChild(OverlayChromeButton("MarketSearchRunCommand","",_gold,new Vector2(238,52),HideMarketSearchPage));
  }

  /// <summary>
  /// Builds a filter form whose inputs open with fixed display text. The toggle is a local
  /// variable, and SAVE PRESET only posts a status message.
  /// </summary>
  private void BuildFilterPanel(Panel panel)
  {
    panel.AddChild(PanelTitle("SCAN FILTERS","FiltersTitle"));
    panel.AddChild(FilterInput("Search item...","FilterSearch",true));
    panel.AddChild(PanelLabel("REGION","RegionLabel",_cyan));
    panel.AddChild(FilterInput("◎   The Forge     ˅","RegionInput",false));
    panel.AddChild(PanelLabel("MIN. PROFIT","MinProfitLabel",_cyan));
    panel.AddChild(FilterInput("10.00                                      ISK","MinProfitInput",false));
    panel.AddChild(PanelLabel("MIN. MARGIN %","MinMarginLabel",_cyan));
    panel.AddChild(FilterInput("5.00                                         %","MinMarginInput",false));
    panel.AddChild(PanelLabel("MIN. VOLUME","MinVolumeLabel",_cyan));
    panel.AddChild(FilterInput("1,000                                      m³","MinVolumeInput",false));
    panel.AddChild(PanelLabel("INCLUDE TAXES & FEES","TaxesLabel",_cyan));
    var toggle=new CheckButton{Name="TaxesToggle",Text="ON",ButtonPressed=true,MouseDefaultCursorShape=Control.CursorShape.PointingHand};
    toggle.AddThemeColorOverride("font_color",_cyan);
    panel.AddChild(toggle);
    panel.AddChild(PanelLabel("ROUTE RANGE","RouteRangeLabel",_cyan));
    panel.AddChild(FilterInput("5                                      JUMPS  ˅","RouteRangeInput",false));
    panel.AddChild(AssetButton("SavePresetButton","SAVE PRESET","res://assets/buttons/button_save_gold.png",_gold,new Vector2(210,46),()=>SetScannerStatus("PRESET CHANNEL SAVED // LOCAL PROFILE UPDATED")));
  }

  private void BuildOpportunitiesPanel(Panel panel)
  {
    panel.AddChild(PanelTitle("MARKET OPPORTUNITIES","OpportunitiesTitle"));
    // The last-scan text is a fixed string that is set here.
    _scannerLastScanLabel=PanelLabel("LAST SCAN: 00:00:23 AGO    ⟳","LastScanLabel",_cyan);
    _scannerLastScanLabel.HorizontalAlignment=HorizontalAlignment.Right;
    panel.AddChild(_scannerLastScanLabel);
    // There are nine headers, one for each column of the rows below. Only the first is
    // left-aligned and drawn in the paper color.
    string[] headers={"ITEM","BUY HUB","SELL HUB","BUY PRICE\n(ISK)","SELL PRICE\n(ISK)","FEES\n(ISK)","PROFIT\n(ISK)","MARGIN %","VOLUME\n(m³)"};
    for(int i=0;i<headers.Length;i++)panel.AddChild(PanelLabel(headers[i],$"Header_{i}",i==0?_paper:new Color(.70f,.78f,.80f,1f),i==0?HorizontalAlignment.Left:HorizontalAlignment.Center));
    // The table rows are hard-coded strings, not scan results.
    string[][] rows={
      new[]{"✦  Tritanium","Jita 4-4\n0 Jumps","Amarr 8-6\n4 Jumps","4.65","5.38","0.12","0.61","12.98%","48.7M"},
      new[]{"▣  PLEX","Jita 4-4\n0 Jumps","Dodixie 9-20\n5 Jumps","3,854,998","4,228,999","29,450","344,551","8.85%","7,780"},
      new[]{"✧  Morphite","Jita 4-4\n0 Jumps","Amarr 8-6\n4 Jumps","6,482.11","7,645.00","73.21","1,089.68","16.80%","36,420"},
      new[]{"◆  Isogen","Perimeter\n1 Jump","Rens 6-8\n4 Jumps","60.25","72.49","1.15","11.09","18.40%","412,000"},
      new[]{"✥  Nocxium","Jita 4-4\n0 Jumps","Hek 8-12\n5 Jumps","2,651.20","3,145.00","27.83","465.97","17.56%","29,800"},
      new[]{"✹  Megacyte","Amarr 8-6\n4 Jumps","Jita 4-4\n4 Jumps","58,450.00","64,998.00","610.22","5,937.78","9.39%","3,210"},
      new[]{"⬢  Zydrine","Dodixie 9-20\n5 Jumps","Jita 4-4\n5 Jumps","1,089.00","1,358.00","12.06","256.94","23.61%","87,800"},
      new[]{"⬖  Pyrite","Perimeter\n1 Jump","Amarr 8-6\n3 Jumps","11.32","13.41","0.23","1.86","18.57%","1.21M"}
    };
    for(int row=0;row<rows.Length;row++)
    {
      // Each row gets a flat button added before its cells. Later children draw on top, so the
      // cell labels appear over the button's hover box.
      var hover=new Button{Name=$"OpportunityRowBg_{row}",Text="",Flat=true,MouseDefaultCursorShape=Control.CursorShape.PointingHand};
      // Even rows use alpha .52 and odd rows .36, which gives alternating stripes.
      hover.AddThemeStyleboxOverride("normal",ButtonBox(new Color(.011f,.030f,.034f,row%2==0?.52f:.36f),new Color(_cyan,.08f)));
      hover.AddThemeStyleboxOverride("hover",ButtonBox(new Color(.025f,.065f,.070f,.78f),new Color(_cyan,.55f)));
      // The copy of the loop index is needed because a C# for variable is shared by all
      // iterations. Without it, every handler would read rows[8] and go out of range. The call
      // passes columns 0, 1, 2, 6 and 7: item, buy hub, sell hub, profit and margin.
      int capturedRow=row;hover.Pressed+=()=>SelectOpportunity(rows[capturedRow][0],rows[capturedRow][1],rows[capturedRow][2],rows[capturedRow][6],rows[capturedRow][7]);
      panel.AddChild(hover);
      for(int col=0;col<rows[row].Length;col++)
      {
        // The hub columns (1 and 2) are cyan, profit and margin (6 and 7) are green, and every
        // other column uses the paper color.
        var color=col==1||col==2?_cyan:(col==6||col==7?new Color(.50f,1f,.24f,1f):_paper);
        var align=col==0?HorizontalAlignment.Left:HorizontalAlignment.Center;
        panel.AddChild(PanelLabel(rows[row][col],$"Cell_{row}_{col}",color,align));
      }
    }
    // The pager text is fixed and does not depend on the number of rows.
    panel.AddChild(PanelLabel("1–10 OF 2,347 RESULTS","ResultsPager",_cyan,HorizontalAlignment.Right));
  }
}
