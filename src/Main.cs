/*
 * Main builds its whole screen in code on one root Control and runs it from Godot's frame loop.
 * _Ready loads saved layout overrides and the auto-update answer, opens the market scanner on a
 * SQLite cache in the user data folder, and builds every layer. The access screen sits under
 * overlays for the scanner, about, help, update, consent, splash, grid and layout HUD, each
 * stacked by its own ZIndex. Each frame _Process advances one shared clock that drives every
 * animation, then flushes the pending results and queues the next ticker refresh and update check.
 * Input lets the window be dragged by its top band, and F2 opens a layout editor whose drags are
 * recorded per control name.
 */
using System;
using System.Collections.Generic;
using Godot;

public partial class Main : Control
{
    /// <summary>
    /// When false the placement grid starts hidden; the G key still toggles it.
    /// </summary>
    private const bool PlacementGridEnabled = false;
    /// <summary>
    /// Passed to the PlacementGridOverlay constructor as its step.
    /// </summary>
    private const float PlacementGridStep = 50f;
    private const string LayoutConfigPath = "user://layout_overrides.cfg";
    private const string AppVersion = "0.1.2";
    /// <summary>
    /// When the environment variable is set, its value replaces the built-in manifest address. It
    /// is read once when Main is constructed, so a change needs a restart.
    /// </summary>
    private readonly string UpdateManifestUrl = System.Environment.GetEnvironmentVariable("UPDATE_MANIFEST_URL") ?? "https://northwindlabs.example/eve-market-ninja/version.json";
    private const string FallbackUpdateDownloadUrl = "https://northwindlabs.example";
    private const string UpdateConsentPath = "user://update_consent.cfg";

    /// <summary>
    /// Buttons listed here have their alpha pulsed every frame in _Process. Idle alpha swings
    /// between 0.56 and 0.72; a hovered button pulses faster between 0.78 and 1.22.
    /// </summary>
    private readonly List<Button> _glowButtons = new();
    /// <summary>
    /// Controls listed here have Modulate reset to plain white every frame, which undoes any tint
    /// set on them elsewhere.
    /// </summary>
    private readonly List<Control> _assetButtons = new();
    /// <summary>
    /// Keyed by node Name, so controls that share a name share one entry. Each value holds a
    /// position relative to the parent plus the control's current size.
    /// </summary>
    private readonly Dictionary<string, Rect2> _layoutOverrides = new();
    private readonly Color _cyan = new Color("#00f5ff");
    private readonly Color _gold = new Color("#f6b73c");
    private readonly Color _paper = new Color("#dfe6e0");
    private readonly string[] _corporateWarnings = new[]
    {
        "SYS-WARN",
        "EVE NORTHWIND DEV COMM LINK SECURE",
        "NOVA-CHAN SAYS KON!",
        "SYS-WARN"
    };

    private List<MarketRoute> _marketRoutes = new();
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
    private readonly List<string> _recentItemSearches = new();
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
    /// <summary>
    /// Distance from the grabbed control's top-left corner to the mouse at press time, so the
    /// control keeps its grip point instead of jumping its corner to the cursor.
    /// </summary>
    private Vector2 _layoutDragOffset = Vector2.Zero;
    /// <summary>
    /// Toggled by F2. While it is true, _Input takes left clicks before any control sees them, and
    /// _Draw outlines controls in the layout_edit group.
    /// </summary>
    private bool _layoutEditMode = false;

    private bool _scanRunning;
    private bool _scanHasCompleted;
    private int _lastCompletedScanCount;
    private DateTimeOffset? _scanCooldownUntil;
    private readonly object _scanStateLock = new object();
    private string _pendingMarketStatus;
    private List<MarketRoute> _pendingScanResults;
    private string _pendingScanError;
    private double _pendingScanThreshold = 100000.0;
    private bool _tickerRefreshRunning;
    private DateTimeOffset _nextTickerRefresh;
    private string _pendingTickerMessage;
    private bool _updateCheckRunning;
    private DateTimeOffset _nextUpdateCheck;
    private UpdateManifest _pendingUpdateManifest;
    private bool? _autoUpdateConsent;
    private bool _autoUpdateRunning;
    private string _pendingUpdateStatus;
    private bool _itemSearchRunning;
    private int _suggestionRequestId;
    private MarketItemSearchResponse _pendingItemSearchResponse;
    private IReadOnlyList<MarketItemSearchResult> _pendingSearchSuggestions;
    private int _pendingSearchSuggestionRequestId;
    private string _pendingBuyOrderError;
    private bool _historySearchRunning;
    private int _historyRequestId;
    private int _pendingHistoryRequestId;
    private int _selectedHistoryRegionId = EsiMarketScanner.FORGE_REGION_ID;
    private MarketBuyOrderResult _selectedSearchOrder;
    private IReadOnlyList<MarketHistoryPoint> _pendingHistoryPoints;
    private string _pendingHistoryError;
    private EsiMarketScanner _liveScanner;
    /// <summary>
    /// Seconds summed in _Process; every sine pulse and dot cycle uses it as its phase.
    /// </summary>
    private double _time;
    private double _startupSplashElapsed;
    private double _shutdownSplashElapsed;
    private bool _shutdownInProgress;

    public override void _Ready()
    {
        // Overrides and consent are loaded before BuildInterface and ShowUpdateConsentIfNeeded, so
        // both are already in memory when the interface is built and the consent check runs.
        LoadLayoutOverrides();
        LoadUpdateConsent();
        _liveScanner = new EsiMarketScanner(ProjectSettings.GlobalizePath("user://market_cache.sqlite3"));
        ConfigureWindow();
        // Stop makes the root take the mouse events that no child consumes, which is how
        // background clicks reach _GuiInput for window dragging.
        MouseFilter = MouseFilterEnum.Stop;
        // Click focus lets the root take keys once its background is clicked, so G reaches _GuiInput.
        FocusMode = FocusModeEnum.Click;
        BuildInterface();
        ShowUpdateConsentIfNeeded();
        // Passes true only here at startup; the per-frame calls in _Process use the default
        // argument.
        QueueMarketTickerRefresh(true);
        // Enables _Process, which drives all animation and applies pending results.
        SetProcess(true);
    }

    public override void _GuiInput(InputEvent @event)
    {
        // A left press in the top 96 pixels of the root starts an OS window drag. _GuiInput only
        // gets events that no child consumed, so buttons in that band still work.
        if (@event is InputEventMouseButton mouse &&
            mouse.ButtonIndex == MouseButton.Left &&
            mouse.Pressed &&
            mouse.Position.Y < 96f)
        {
            DisplayServer.WindowStartDrag();
        }

        // Echo events are skipped, so holding G flips the grid once instead of flickering with key
        // repeat.
        if (@event is InputEventKey key && key.Pressed && !key.Echo && key.Keycode == Key.G)
        {
            if (_placementGrid is not null)
            {
                _placementGrid.Visible = !_placementGrid.Visible;
            }
        }
    }
    /// <summary>
    /// _Input runs before GUI controls get events, so the layout editor can grab clicks even on
    /// buttons that would otherwise consume them.
    /// </summary>
    public override void _Input(InputEvent @event)
    {
        if (@event is InputEventKey key && key.Pressed && !key.Echo)
        {
            // F2 works at any time; F3 and F4 act only in edit mode and otherwise fall through to
            // normal handling.
            if (key.Keycode == Key.F2)
            {
                ToggleLayoutEditMode();
                GetViewport().SetInputAsHandled();
                return;
            }

            if (key.Keycode == Key.F3 && _layoutEditMode)
            {
                SaveLayoutOverrides();
                GetViewport().SetInputAsHandled();
                return;
            }

            if (key.Keycode == Key.F4 && _layoutEditMode)
            {
                ClearLayoutOverrides();
                GetViewport().SetInputAsHandled();
                return;
            }
        }

        // Outside edit mode every remaining event is left for the GUI.
        if (!_layoutEditMode)
        {
            return;
        }

        // Press and release are both consumed, so no button fires while editing. If
        // FindEditableControlAt finds nothing, the target stays null, the offset is zero and later
        // motion is ignored.
        if (@event is InputEventMouseButton mouse && mouse.ButtonIndex == MouseButton.Left)
        {
            if (mouse.Pressed)
            {
                _layoutDragTarget = FindEditableControlAt(mouse.Position);
                _layoutDragOffset = _layoutDragTarget is null
                    ? Vector2.Zero
                    : mouse.Position - _layoutDragTarget.GlobalPosition;
            }
            else
            {
                // Releasing ends the drag. The override recorded during motion stays in memory
                // until F3 saves it or F4 clears it.
                _layoutDragTarget = null;
            }

            GetViewport().SetInputAsHandled();
            return;
        }

        if (@event is InputEventMouseMotion drag && _layoutDragTarget is not null)
        {
            // Position is relative to the parent, so the parent's global origin and the grab
            // offset are taken off the mouse point. With the parent at (100,50), a grab 10,5 into
            // the control and the mouse at (300,200), Position becomes (190,145). A non-Control
            // parent counts as origin zero.
            var parent = _layoutDragTarget.GetParent() as Control;
            var parentOrigin = parent?.GlobalPosition ?? Vector2.Zero;
            _layoutDragTarget.Position = drag.Position - parentOrigin - _layoutDragOffset;
            // Every motion event rewrites this control's override with its new position and
            // current size.
            _layoutOverrides[_layoutDragTarget.Name] = new Rect2(_layoutDragTarget.Position, _layoutDragTarget.Size);
            UpdateLayoutHud($"EDITING: {_layoutDragTarget.Name}  X:{_layoutDragTarget.Position.X:0} Y:{_layoutDragTarget.Position.Y:0}");
            // Redraws so the outlines in _Draw follow the moved control.
            QueueRedraw();
            GetViewport().SetInputAsHandled();
        }
    }
    public override void _Process(double delta)
    {
        _time += delta;
        // The splash timers advance first, so the startup overlay hides and the shutdown countdown
        // ends on the same frame their limits are reached.
        UpdateStartupSplash(delta);
        UpdateShutdownSplash(delta);
        UpdateFireflies();

        var viewportSize = Size;
        // PlaceTopChrome is skipped while the root has no size yet, for example on frames before
        // the first layout pass.
        if (viewportSize.X > 0f && viewportSize.Y > 0f)
        {
            PlaceTopChrome(viewportSize);
        }

        UpdateCorporateTicker();
        UpdateClassifiedTicker();
        UpdateScannerCorporateTicker();
        UpdateScannerClassifiedTicker();
        UpdateSearchCorporateTicker();
        UpdateSearchClassifiedTicker();

        if (_allianceMark is not null)
        {
            // Alliance mark alpha swings between 0.76 and 0.96. The corp mark below swings between
            // 0.66 and 0.82 with a 1.7 phase offset, so the two marks never pulse in step.
            var glow = 0.86f + 0.10f * Mathf.Sin((float)_time * 1.8f);
            _allianceMark.Modulate = new Color(1.0f, 0.88f, 0.64f, glow);
        }

        if (_corpMark is not null)
        {
            var glow = 0.74f + 0.08f * Mathf.Sin((float)_time * 1.4f + 1.7f);
            _corpMark.Modulate = new Color(1.0f, 0.82f, 0.56f, glow);
        }

        foreach (var button in _glowButtons)
        {
            var hover = button.IsHovered() ? 0.78f + 0.22f * Mathf.Sin((float)_time * 8.0f) : 0.42f + 0.08f * Mathf.Sin((float)_time * 2.6f);
            button.Modulate = new Color(1f, 1f, 1f, hover + 0.22f);
        }

        foreach (var assetButton in _assetButtons)
        {
            assetButton.Modulate = Colors.White;
        }

        if (_statusLabel is not null)
        {
            // The signal figure is cosmetic: the sine times 8, truncated to an int and added to
            // 64, ranges from 56 to 72 percent.
            var pulse = 64 + (int)(Mathf.Sin((float)_time * 2.0f) * 8.0f);
            _statusLabel.Text = $"SYS.STATUS: SECURE  //  SIGNAL {pulse}%  //  PUBLIC ESI STANDBY";
        }

        // Pending results are applied here in the frame loop before the two queue calls decide
        // whether to start new work, so a result and its follow-up request never meet in one step.
        FlushPendingMarketScanUpdates();
        FlushPendingMarketTickerUpdate();
        FlushPendingUpdateManifest();
        FlushPendingUpdateStatus();
        FlushPendingBuyOrderSearch();
        FlushPendingSearchSuggestions();
        FlushPendingMarketHistory();
        QueueMarketTickerRefresh();
        QueueUpdateCheck();
        UpdateScanCycleReadout();

        // Asks for a redraw every frame so the background and the edit outlines are repainted
        // continuously.
        QueueRedraw();
    }

    public override void _Draw()
    {
        var viewportSize = Size;
        // The same full area is filled twice: first an opaque near-black base, then a translucent
        // warm tint over it.
        DrawRect(new Rect2(Vector2.Zero, viewportSize), new Color(0.003f, 0.006f, 0.007f, 1.0f));
        DrawRect(new Rect2(0f, 0f, viewportSize.X, viewportSize.Y), new Color(0.03f, 0.022f, 0.015f, 0.32f));

        if (!_layoutEditMode)
        {
            return;
        }

        // Outlines only controls that are visible and in the layout_edit group, using a faint cyan
        // fill and a 2-pixel orange border on their global rectangles.
        foreach (var node in GetTree().GetNodesInGroup("layout_edit"))
        {
            if (node is Control control && control.Visible)
            {
                var rect = control.GetGlobalRect();
                DrawRect(rect, new Color(0.2f, 0.94f, 1f, 0.16f), true);
                DrawRect(rect, new Color(1f, 0.62f, 0.18f, 0.92f), false, 2f);
            }
        }
    }

    private void BuildInterface()
    {
        // Ignore lets clicks on empty parts of the access screen fall through to the root, which
        // handles window dragging and takes focus for the G key.
        _accessLayer = new Control
        {
            Name = "AccessLayer",
            MouseFilter = MouseFilterEnum.Ignore
        };
        _accessLayer.SetAnchorsPreset(LayoutPreset.FullRect);
        AddChild(_accessLayer);

        // Order matters for siblings at equal ZIndex: later children draw on top. The overlays
        // shown here set their own ZIndex (about 260, help 265, update 500, consent 520, startup
        // 900, shutdown 950, grid 990). LayoutInterface runs last, once every layer exists.
        BuildFrameAssets(_accessLayer);
        BuildHeader(_accessLayer);
        BuildHolographicDisplay(_accessLayer);
        BuildCommandButtons(_accessLayer);
        BuildSideTelemetry(_accessLayer);
        BuildScannerLayer();
        BuildAboutLayer();
        BuildHelpLayer();
        BuildUpdateLayer();
        BuildUpdateConsentLayer();
        BuildStartupSplashLayer();
        BuildShutdownSplashLayer();
        BuildPlacementGrid();
        BuildLayoutEditorHud();
        LayoutInterface();
    }

    private void BuildPlacementGrid()
    {
        // The debug grid sits above every layer and ignores the mouse; it starts hidden unless
        // PlacementGridEnabled is set, and the G key toggles it.
        _placementGrid = new PlacementGridOverlay(PlacementGridStep)
        {
            Name = "PlacementGrid",
            Visible = PlacementGridEnabled,
            MouseFilter = MouseFilterEnum.Ignore,
            ZIndex = 990
        };
        _placementGrid.SetAnchorsPreset(LayoutPreset.FullRect);
        AddChild(_placementGrid);
    }
    private void BuildUpdateLayer()
    {
        // The layer, its dim backdrop and its panel all stop the mouse, so the main screen can't
        // be clicked while the prompt is shown.
        _updateLayer = new Control
        {
            Name = "UpdateLayer",
            Visible = false,
            MouseFilter = MouseFilterEnum.Stop,
            ZIndex = 500
        };
        _updateLayer.SetAnchorsPreset(LayoutPreset.FullRect);
        AddChild(_updateLayer);

        var dim = new ColorRect
        {
            Name = "UpdateDim",
            Color = new Color(0f, 0f, 0f, 0.64f),
            MouseFilter = MouseFilterEnum.Stop
        };
        dim.SetAnchorsPreset(LayoutPreset.FullRect);
        _updateLayer.AddChild(dim);

        var panel = new Panel
        {
            Name = "UpdatePanel",
            MouseFilter = MouseFilterEnum.Stop
        };
        panel.AddThemeStyleboxOverride("panel", PanelBox(new Color(0.006f, 0.012f, 0.014f, 0.96f), new Color(_gold, 0.62f)));
        _updateLayer.AddChild(panel);

        // The title and message labels are kept in fields, so their text can be changed after the
        // layer is built.
        _updateTitleLabel = GlowLabel("UPDATE AVAILABLE", _gold, 20, HorizontalAlignment.Center);
        _updateTitleLabel.Name = "UpdateTitle";
        _updateTitleLabel.VerticalAlignment = VerticalAlignment.Center;
        panel.AddChild(_updateTitleLabel);

        _updateMessageLabel = GlowLabel("", _paper, 13, HorizontalAlignment.Center);
        _updateMessageLabel.Name = "UpdateMessage";
        _updateMessageLabel.VerticalAlignment = VerticalAlignment.Center;
        _updateMessageLabel.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        panel.AddChild(_updateMessageLabel);

        // DOWNLOAD calls DownloadAvailableUpdate and LATER calls HideUpdatePrompt; neither button
        // is kept in a field.
        panel.AddChild(OverlayChromeButton("DownloadUpdateCommand", "DOWNLOAD", _gold, new Vector2(170, 42), DownloadAvailableUpdate));
        panel.AddChild(OverlayChromeButton("DismissUpdateCommand", "LATER", _cyan, new Vector2(150, 42), HideUpdatePrompt));
    }

    private void BuildUpdateConsentLayer()
    {
        // ZIndex 520 puts the consent question above the update prompt at 500 when both are
        // visible.
        _updateConsentLayer = new Control
        {
            Name = "UpdateConsentLayer",
            Visible = false,
            MouseFilter = MouseFilterEnum.Stop,
            ZIndex = 520
        };
        _updateConsentLayer.SetAnchorsPreset(LayoutPreset.FullRect);
        AddChild(_updateConsentLayer);

        var dim = new ColorRect
        {
            Name = "UpdateConsentDim",
            Color = new Color(0f, 0f, 0f, 0.70f),
            MouseFilter = MouseFilterEnum.Stop
        };
        dim.SetAnchorsPreset(LayoutPreset.FullRect);
        _updateConsentLayer.AddChild(dim);

        var panel = new Panel
        {
            Name = "UpdateConsentPanel",
            MouseFilter = MouseFilterEnum.Stop
        };
        panel.AddThemeStyleboxOverride("panel", PanelBox(new Color(0.006f, 0.012f, 0.014f, 0.97f), new Color(_gold, 0.68f)));
        _updateConsentLayer.AddChild(panel);

        var title = GlowLabel("AUTO UPDATE PERMISSION", _gold, 19, HorizontalAlignment.Center);
        title.Name = "UpdateConsentTitle";
        panel.AddChild(title);

        _updateConsentMessageLabel = GlowLabel("Allow EVE Market Ninja to check northwindlabs.example at startup, download approved update packages, and stage installation automatically?\n\nUpdates are downloaded from the Northwind Labs update manifest only. If you choose MANUAL, the program will still notify you when an update is available and provide a download button.", _paper, 12, HorizontalAlignment.Center);
        _updateConsentMessageLabel.Name = "UpdateConsentMessage";
        _updateConsentMessageLabel.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        panel.AddChild(_updateConsentMessageLabel);

        // Both buttons go through SetUpdateConsent, true for ALLOW and false for MANUAL.
        // _autoUpdateConsent is a nullable bool, so it can also hold a third, unanswered state.
        panel.AddChild(OverlayChromeButton("AllowAutoUpdateCommand", "ALLOW", _gold, new Vector2(150, 42), () => SetUpdateConsent(true)));
        panel.AddChild(OverlayChromeButton("DenyAutoUpdateCommand", "MANUAL", _cyan, new Vector2(150, 42), () => SetUpdateConsent(false)));
    }

    private void BuildStartupSplashLayer()
    {
        // Unlike the other overlays, the startup splash starts visible and stops the mouse,
        // blocking the main screen until UpdateStartupSplash hides it.
        _startupSplashLayer = new Control
        {
            Name = "StartupSplashLayer",
            Visible = true,
            MouseFilter = MouseFilterEnum.Stop,
            ZIndex = 900
        };
        _startupSplashLayer.SetAnchorsPreset(LayoutPreset.FullRect);
        AddChild(_startupSplashLayer);

        var frame = new TextureRect
        {
            Name = "StartupSplashFrame",
            Texture = LoadTextureFromProject("res://assets/frames/startup_splash.png"),
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.Scale,
            MouseFilter = MouseFilterEnum.Ignore
        };
        _startupSplashLayer.AddChild(frame);

        _startupSplashStatusLabel = GlowLabel("CONNECTING TO SECURE SERVER", _gold, 16, HorizontalAlignment.Center);
        _startupSplashStatusLabel.Name = "StartupSplashStatus";
        // The dark outline keeps the gold status text readable over the splash artwork.
        _startupSplashStatusLabel.AddThemeConstantOverride("outline_size", 3);
        _startupSplashStatusLabel.AddThemeColorOverride("font_outline_color", new Color(0f, 0f, 0f, 0.92f));
        _startupSplashLayer.AddChild(_startupSplashStatusLabel);
    }

    private void UpdateStartupSplash(double delta)
    {
        // Comparing to true covers both a null layer and a hidden one in one test.
        if (_startupSplashLayer?.Visible != true)
        {
            return;
        }

        // Elapsed time counts only while the splash is visible.
        _startupSplashElapsed += delta;

        if (_startupSplashStatusLabel is not null)
        {
            // The absolute sine keeps the alpha between 0.35 and 1.0, blinking twice per sine
            // period.
            var glow = 0.35f + 0.65f * Mathf.Abs(Mathf.Sin((float)_time * 4.8f));
            // The dot count cycles 1, 2, 3 every half second. At _time 1.2, (int)2.4 is 2, 2 % 3
            // is 2, plus 1 gives three dots.
            var dots = new string('.', 1 + ((int)(_time * 2.0) % 3));
            _startupSplashStatusLabel.Text = "CONNECTING TO SECURE SERVER" + dots;
            _startupSplashStatusLabel.Modulate = new Color(1f, 0.72f, 0.28f, glow);
        }

        // Hides after 12 visible seconds; nothing in this method looks at connection progress.
        if (_startupSplashElapsed >= 12.0)
        {
            _startupSplashLayer.Visible = false;
        }
    }

    private void BuildShutdownSplashLayer()
    {
        // Starts hidden at ZIndex 950, above every other layer except the placement grid.
        _shutdownSplashLayer = new Control
        {
            Name = "ShutdownSplashLayer",
            Visible = false,
            MouseFilter = MouseFilterEnum.Stop,
            ZIndex = 950
        };
        _shutdownSplashLayer.SetAnchorsPreset(LayoutPreset.FullRect);
        AddChild(_shutdownSplashLayer);

        var frame = new TextureRect
        {
            Name = "ShutdownSplashFrame",
            Texture = LoadTextureFromProject("res://assets/frames/shutdown_splash.png"),
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.Scale,
            MouseFilter = MouseFilterEnum.Ignore
        };
        _shutdownSplashLayer.AddChild(frame);

        _shutdownSplashStatusLabel = GlowLabel("SECURE SESSION TERMINATING", _gold, 16, HorizontalAlignment.Center);
        _shutdownSplashStatusLabel.Name = "ShutdownSplashStatus";
        _shutdownSplashStatusLabel.AddThemeConstantOverride("outline_size", 3);
        _shutdownSplashStatusLabel.AddThemeColorOverride("font_outline_color", new Color(0f, 0f, 0f, 0.92f));
        _shutdownSplashLayer.AddChild(_shutdownSplashStatusLabel);
    }

    /// <summary>
    /// The guard stops repeated calls from restarting the countdown. MoveToFront makes it the last
    /// child, so it also draws above siblings with the same ZIndex.
    /// </summary>
    private void BeginShutdownSequence()
    {
        if (_shutdownInProgress)
        {
            return;
        }

        _shutdownInProgress = true;
        _shutdownSplashElapsed = 0.0;

        if (_shutdownSplashLayer is not null)
        {
            _shutdownSplashLayer.Visible = true;
            _shutdownSplashLayer.MoveToFront();
        }
    }

    private void UpdateShutdownSplash(double delta)
    {
        if (!_shutdownInProgress)
        {
            return;
        }

        _shutdownSplashElapsed += delta;

        if (_shutdownSplashStatusLabel is not null)
        {
            // The alpha ranges from 0.40 to 1.0. The dots use the same half-second cycle as the
            // startup splash.
            var glow = 0.40f + 0.60f * Mathf.Abs(Mathf.Sin((float)_time * 4.2f));
            var dots = new string('.', 1 + ((int)(_time * 2.0) % 3));
            _shutdownSplashStatusLabel.Text = "SECURE SESSION TERMINATING" + dots;
            _shutdownSplashStatusLabel.Modulate = new Color(1f, 0.72f, 0.28f, glow);
        }

        // Quit is requested once 10 seconds have passed since BeginShutdownSequence reset the
        // counter.
        if (_shutdownSplashElapsed >= 10.0)
        {
            GetTree().Quit();
        }
    }

    private void BuildAboutLayer()
    {
        _aboutLayer = new Control
        {
            Name = "AboutLayer",
            Visible = false,
            MouseFilter = MouseFilterEnum.Stop,
            ZIndex = 260
        };
        _aboutLayer.SetAnchorsPreset(LayoutPreset.FullRect);
        AddChild(_aboutLayer);

        var frame = new TextureRect
        {
            Name = "AboutFrame",
            Texture = LoadTextureFromProject("res://assets/frames/about_page_base.png"),
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.Scale,
            MouseFilter = MouseFilterEnum.Ignore
        };
        _aboutLayer.AddChild(frame);

        // The about rain gets null for its text blocks, while the help rain gets HelpTextBlocks().
        // Stop keeps clicks on the rain from reaching the frame or the root.
        _aboutTextRain = new AboutTextRain(_cyan, _gold, _paper, null)
        {
            Name = "AboutTextRain",
            MouseFilter = MouseFilterEnum.Stop
        };
        _aboutLayer.AddChild(_aboutTextRain);

        // The label text is empty, so the button shows no text of its own at this size.
        _aboutLayer.AddChild(OverlayChromeButton("AboutHomeCommand", "", _gold, new Vector2(96.0f, 52.0f), HideAboutPage));
    }

    /// <summary>
    /// Each opening restarts the rain from its beginning and moves the layer in front of its
    /// siblings. The mode text is cleared on both show and hide.
    /// </summary>
    private void ShowAboutPage()
    {
        if (_aboutLayer is null)
        {
            return;
        }

        _aboutLayer.Visible = true;
        _aboutLayer.MoveToFront();
        _aboutTextRain?.Restart();
        SetModeText("");
    }

    private void HideAboutPage()
    {
        // Hiding only turns visibility off; the rain is not stopped here, and Restart runs again
        // on the next opening.
        if (_aboutLayer is not null)
        {
            _aboutLayer.Visible = false;
        }

        SetModeText("");
    }

    private void BuildHelpLayer()
    {
        // ZIndex 265 puts help above the about layer at 260 if both are open.
        _helpLayer = new Control
        {
            Name = "HelpLayer",
            Visible = false,
            MouseFilter = MouseFilterEnum.Stop,
            ZIndex = 265
        };
        _helpLayer.SetAnchorsPreset(LayoutPreset.FullRect);
        AddChild(_helpLayer);

        var frame = new TextureRect
        {
            Name = "HelpFrame",
            Texture = LoadTextureFromProject("res://assets/frames/help_page_base.png"),
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.Scale,
            MouseFilter = MouseFilterEnum.Ignore
        };
        _helpLayer.AddChild(frame);

        _helpTextRain = new AboutTextRain(_cyan, _gold, _paper, HelpTextBlocks())
        {
            Name = "HelpTextRain",
            MouseFilter = MouseFilterEnum.Stop
        };
        _helpLayer.AddChild(_helpTextRain);

        _helpLayer.AddChild(OverlayChromeButton("HelpHomeCommand", "", _gold, new Vector2(96.0f, 52.0f), HideHelpPage));
    }

    /// <summary>
    /// Mirrors ShowAboutPage: null guard, bring to front, restart the rain, clear the mode text.
    /// </summary>
    private void ShowHelpPage()
    {
        if (_helpLayer is null)
        {
            return;
        }

        _helpLayer.Visible = true;
        _helpLayer.MoveToFront();
        _helpTextRain?.Restart();
        SetModeText("");
    }

    private void HideHelpPage()
    {
        if (_helpLayer is not null)
        {
            _helpLayer.Visible = false;
        }

        SetModeText("");
    }
}
