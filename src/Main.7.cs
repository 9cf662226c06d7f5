using Godot;

public partial class Main : Control
{
    private SubViewportContainer _holoContainer;
    private SubViewport _holoViewport;
    private Node3D _holoRoot;
    private Control _startupSplashLayer;
    private Label _startupSplashStatusLabel;
    private Control _shutdownSplashLayer;
    private Label _shutdownSplashStatusLabel;
    private Control _accessLayer;
    private Control _scannerLayer;
    private Control _aboutLayer;
    private Control _helpLayer;
    private Label _corporateHeaderLabel;
    private Label _classifiedHeaderLabel;
    private Label _scannerCorporateHeaderLabel;
    private Label _scannerClassifiedHeaderLabel;
    private Label _searchCorporateHeaderLabel;
    private Label _searchClassifiedHeaderLabel;
    private Label _modeLabel;
    private Label _statusLabel;
    private Label _scannerLastScanLabel;
    private Label _scannerSummaryProfitLabel;
    private Label _scannerRouteLabel;
    private Label _marketScanStatusLabel;
    private Label _marketResultCountLabel;
    private MarketStatusReadout _marketStatusReadout;
    private MarketStatusReadout _marketCycleReadout;
    private MarketRouteDetailPanel _marketRouteDetailPanel;
    private MarketTickerControl _marketTicker;
    private LineEdit _minimumProfitInput;
    private CheckButton _excludeHighSecCapitalsToggle;
    private MarketTrendGraph _marketTrendGraph;
    private Control _marketFilterLayer;
    private Control _marketSearchLayer;
    private LineEdit _itemSearchInput;
    private Panel _searchSuggestionDropdown;
    private VBoxContainer _searchSuggestionList;
    private SearchBuyOrdersPanel _searchBuyOrdersPanel;
    private SelectedSearchItemPanel _selectedSearchItemPanel;
    private SearchPriceTrendGraph _searchPriceTrendGraph;
    private OptionButton _historyHubSelector;
    private RecentSearchesPanel _recentSearchesPanel;
    private Control _corporateHeaderStrip;
    private Control _classifiedHeaderStrip;
    private Control _scannerCorporateHeaderStrip;
    private Control _scannerClassifiedHeaderStrip;
    private Control _searchCorporateHeaderStrip;
    private Control _searchClassifiedHeaderStrip;
    private Control _centerLogoClip;
    private TextureRect _centerLogo;
    private TextureRect _allianceMark;
    private TextureRect _corpMark;
    private Control _updateLayer;
    private Label _updateTitleLabel;
    private Label _updateMessageLabel;
    private Control _updateConsentLayer;
    private Label _updateConsentMessageLabel;
    private AboutTextRain _aboutTextRain;
    private AboutTextRain _helpTextRain;
    private string _availableUpdateUrl = "";
    
    private PlacementGridOverlay _placementGrid;
    private Label _layoutEditHud;
    private Control _layoutDragTarget;
    private Vector2 _layoutDragOffset = Vector2.Zero;
    /// <summary>
    /// While layout edit mode is on, a dragged control is tracked with its grab offset so it keeps
    /// its position relative to the cursor.
    /// </summary>
    private bool _layoutEditMode = false;
    
    /// <summary>
    /// Running flags mark work in progress so the same kind of job is not started twice at once.
    /// </summary>
    private bool _scanRunning;
    private bool _scanHasCompleted;
    private int _lastCompletedScanCount;
    /// <summary>
    /// Pending fields hold results produced off the main thread; they are kept here so node updates
    /// can be applied later on the main thread.
    /// </summary>
    private string _pendingMarketStatus;
    private string _pendingScanError;
    /// <summary>
    /// Minimum profit applied to a scan; starts at 100000 until the user enters another value.
    /// </summary>
    private double _pendingScanThreshold = 100000.0;
    private bool _tickerRefreshRunning;
    private string _pendingTickerMessage;
    private bool _updateCheckRunning;
    private bool _autoUpdateRunning;
    private string _pendingUpdateStatus;
    private bool _itemSearchRunning;
    /// <summary>
    /// Suggestion results are tagged with a request id, and only the pending id matching the latest
    /// request should be shown, so slower earlier lookups cannot overwrite newer ones.
    /// </summary>
    private int _suggestionRequestId;
    private int _pendingSearchSuggestionRequestId;
    private string _pendingBuyOrderError;
    private bool _historySearchRunning;
    /// <summary>
    /// Same pattern as the suggestion ids: history requests are numbered so stale price history
    /// results can be told apart from the current selection.
    /// </summary>
    private int _historyRequestId;
    private int _pendingHistoryRequestId;
    /// <summary>
    /// History defaults to the Forge region until the hub selector picks another.
    /// </summary>
    private int _selectedHistoryRegionId = MarketScanner.FORGE_REGION_ID;
    private string _pendingHistoryError;
    private double _time;
    private double _startupSplashElapsed;
    private double _shutdownSplashElapsed;
    /// <summary>
    /// Set once shutdown begins, so the shutdown splash runs only once.
    /// </summary>
    private bool _shutdownInProgress;
}
