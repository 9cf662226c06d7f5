/*
 * Builds the home screen and the scanner layer as Godot nodes and loads the textures they use.
 * Image loading falls back to a generated placeholder texture, so the build methods never receive
 * a null texture. BuildFrameAssets sets _centerLogoClip, and BuildHolographicDisplay places its 3D
 * view inside it when it exists; otherwise the view goes straight into the given parent, so call
 * order changes where the hologram lives. BuildHolographicDisplay fills _fireflyNodes, and
 * UpdateFireflies moves those nodes using the shared _time value on each call. The header ticker
 * builders and ScannerPanel are helpers for the scanner and search layers.
 */
using Godot;
using System.Collections.Generic;
using System.IO;

public partial class Main : Control
{
	/// <summary>
	/// Holds the glint meshes created by the most recent BuildHolographicDisplay call.
	/// UpdateFireflies reads it, so while the list is empty that method does nothing.
	/// </summary>
	private readonly List<MeshInstance3D> _fireflyNodes = new();

	/// <summary>
	/// Returns a new array on each call: a short "Decrypting" entry followed by sixteen sections.
	/// Each section starts with a heading line and a blank line, and uses ** pairs around
	/// emphasised words.
	/// </summary>
	private static string[] HelpTextBlocks()
	{
		return new []
		{
			"Decrypting",
			"Overview\n\n" +
			"**EVE Market Ninja** is a QUAVARIA-classified market intelligence tool for EVE Online. It is designed to help capsuleers find direct market opportunities by comparing existing sell orders against existing buy orders across major New Eden markets.\n\n" +
			"The goal is simple:\n\n" +
			"Buy from an active sell order, move the item if needed, and sell directly into an active buy order.\n\n" +
			"EVE Market Ninja does **not** calculate hypothetical relisting profit. It focuses on executable market PvP intelligence using public ESI market data.",

			"First Launch\n\n" +
			"When the program starts, a secure startup splash screen appears while the system initializes.\n\n" +
			"On first launch, the program may ask for update permission:\n\n" +
			"- **ALLOW** enables automatic update staging from Nebula Forge update files.\n" +
			"- **MANUAL** keeps automatic installation disabled, but the program will still notify you when updates are available.\n\n" +
			"If an update is available in manual mode, the program will show a manual update notification with a download button.",

			"Main Screen\n\n" +
			"The main screen contains:\n\n" +
			"- **Enter Scanner**: Opens the market scanner.\n" +
			"- **About**: Opens the classified program information page.\n" +
			"- **nebula-forge.example**: Opens the Nebula Forge website.\n\n" +
			"The About page uses a decryption-style letter rain display. Press **Enter**, **Space**, or click the text area to advance each information block.",

			"Scanner Page\n\n" +
			"The scanner page is the primary market intelligence screen.\n\n" +
			"Run Scan\n\n" +
			"Press the scanner/run button to begin scanning major public EVE markets.\n\n" +
			"The scan compares:\n\n" +
			"- Lowest active sell order.\n" +
			"- Highest active buy order.\n" +
			"- Available sell quantity.\n" +
			"- Buy order demand.\n" +
			"- Estimated profit.\n" +
			"- Route jump count when available.\n\n" +
			"The scanner only reports opportunities where an existing buy order can absorb the trade.",

			"Reading Market Bars\n\n" +
			"Each result bar represents one direct arbitrage opportunity.\n\n" +
			"The bar shows:\n\n" +
			"- Item name.\n" +
			"- Lowest sell price and location.\n" +
			"- Highest buy price and location.\n" +
			"- Estimated profit.\n" +
			"- Quantity information.\n" +
			"- Route/jump information when available.\n\n" +
			"Click a result bar to show more detail in the left-side information panel.",

			"Detail Panel\n\n" +
			"When a result is selected, the detail panel shows:\n\n" +
			"- Searchable item name.\n" +
			"- Buy-from location.\n" +
			"- Sell-into-buy-order location.\n" +
			"- Sell quantity available.\n" +
			"- Buy demand available.\n" +
			"- Tradable quantity.\n" +
			"- Estimated net profit.\n" +
			"- Route jump count.\n\n" +
			"Use this panel to decide whether the opportunity is worth acting on.",

			"Filter Page\n\n" +
			"The filter page allows you to set the minimum profit threshold for reported opportunities.\n\n" +
			"It also includes the high-sec capital ship exclusion option. This is enabled by default to reduce false or impractical results caused by capital ships listed in high-security space.",

			"Search Page\n\n" +
			"The search page is used to inspect a specific item.\n\n" +
			"Searching for an Item\n\n" +
			"Type an item name into the search field.\n\n" +
			"If the spelling is close but not exact, suggested item names appear below the search bar. Select the correct name from the list.\n\n" +
			"Press **Enter** or click the search icon to run the search.",

			"Top Buy Orders\n\n" +
			"The center panel displays the top buy orders found across the scanned markets.\n\n" +
			"Each row shows:\n\n" +
			"- Rank.\n" +
			"- Buyer station or structure name when available.\n" +
			"- Region.\n" +
			"- Buy price.\n" +
			"- Quantity demanded.\n" +
			"- System and region.\n\n" +
			"Click a buy order row to display the selected item on the right panel.",

			"Selected Item Panel\n\n" +
			"The selected item panel shows:\n\n" +
			"- Item icon.\n" +
			"- Item name.\n" +
			"- Top buy order price.\n" +
			"- Quantity demanded.\n\n" +
			"This is useful when checking the best current demand for a specific item.",

			"90-Day Market Trend Graph\n\n" +
			"The search page includes a 90-day market history graph.\n\n" +
			"Use the hub selector to switch the graph between major market regions.\n\n" +
			"The graph uses ESI market history data for the selected item and hub. It helps you understand recent price behavior before committing to a trade.",

			"Market Ticker\n\n" +
			"The ticker area streams current market-style price information independently from the scanner results.\n\n" +
			"It is intended as a general market pulse, not as a full explanation of scanner logic.",

			"Updates\n\n" +
			"EVE Market Ninja checks the Nebula Forge update manifest at startup after update permission has been chosen.\n\n" +
			"If auto-update is enabled:\n\n" +
			"1. The program checks for a newer version.\n" +
			"2. If one is available, it downloads the approved update package.\n" +
			"3. It stages the update locally.\n" +
			"4. The app restarts through the updater script.\n\n" +
			"If manual update mode is enabled:\n\n" +
			"1. The program checks for a newer version.\n" +
			"2. If one is available, it displays a manual update notification.\n" +
			"3. Press **Download** to open the update package link.",

			"Closing the Program\n\n" +
			"Press the **Exit** button to close the program.\n\n" +
			"A closing splash screen appears for several seconds before the program shuts down.",

			"Practical Use\n\n" +
			"Use EVE Market Ninja to answer these questions quickly:\n\n" +
			"- What items currently have profitable direct buy/sell opportunities?\n" +
			"- Where is the cheapest active sell order?\n" +
			"- Where is the highest active buy order?\n" +
			"- How much quantity can actually be traded?\n" +
			"- Is there enough profit to justify the hauling route?\n" +
			"- Is the item historically stable or unusually volatile?",

			"Important Notes\n\n" +
			"EVE Market Ninja uses public EVE ESI data. Market data can be cached by ESI and may not reflect every in-game change instantly.\n\n" +
			"Always confirm the final order details in the EVE client before committing ISK, cargo space, or hauling time.\n\n" +
			"The tool is designed for market intelligence, not financial guarantees."
		};
	}

	/// <summary>
	/// Siblings added later draw over earlier ones at the same ZIndex, so the order here stacks
	/// outer frame, inner frame, clipped logo, alliance mark and corp mark from back to front. No
	/// sizes are set here. IgnoreSize with Scale makes each texture fill whatever rect the control
	/// gets later. MouseFilter Ignore lets clicks fall through to controls underneath.
	/// </summary>
	private void BuildFrameAssets(Control parent)
	{
		var outerFrame = new TextureRect
		{
			Name = "OuterWindowFrame",
			Texture = LoadTextureFromProject("res://assets/frames/outer_window_frame.png"),
			ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
			StretchMode = TextureRect.StretchModeEnum.Scale,
			MouseFilter = Control.MouseFilterEnum.Ignore
		};
		parent.AddChild(outerFrame);

		var innerFrame = new TextureRect
		{
			Name = "InnerLogoFrame",
			Texture = LoadTextureFromProject("res://assets/frames/inner_logo_frame.png"),
			ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
			StretchMode = TextureRect.StretchModeEnum.Scale,
			MouseFilter = Control.MouseFilterEnum.Ignore
		};
		parent.AddChild(innerFrame);

		// ClipContents crops every child to this control's rect. That includes the logo below and
		// the hologram container that BuildHolographicDisplay adds here.
		_centerLogoClip = new Control
		{
			Name = "CenterLogoClip",
			ClipContents = true,
			MouseFilter = Control.MouseFilterEnum.Ignore
		};
		parent.AddChild(_centerLogoClip);

		_centerLogo = new TextureRect
		{
			Name = "CenterFireflyLogo",
			Texture = LoadTextureFromProject("res://assets/branding/center_firefly_display.png"),
			ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
			StretchMode = TextureRect.StretchModeEnum.Scale,
			MouseFilter = Control.MouseFilterEnum.Ignore
		};
		_centerLogoClip.AddChild(_centerLogo);

		_allianceMark = new TextureRect
		{
			Name = "AllianceMark",
			Texture = LoadTextureFromProject("res://assets/branding/alliance_mark.png"),
			ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
			StretchMode = TextureRect.StretchModeEnum.Scale,
			MouseFilter = Control.MouseFilterEnum.Ignore
		};
		parent.AddChild(_allianceMark);

		// Unlike the other images, the corp mark keeps its aspect ratio and centres itself instead
		// of stretching to its rect.
		_corpMark = new TextureRect
		{
			Name = "CorpMark",
			Texture = LoadTextureFromProject("res://assets/branding/corp_mark.png"),
			ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
			StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
			MouseFilter = Control.MouseFilterEnum.Ignore
		};
		parent.AddChild(_corpMark);
	}

	/// <summary>
	/// Reuse takes the cached resource when one is already loaded. If Load returns null, a
	/// placeholder is drawn instead, so callers never handle a null texture.
	/// </summary>
	private static Texture2D LoadTextureFromProject(string resourcePath)
	{
		return ResourceLoader.Load<Texture2D>(resourcePath, cacheMode: ResourceLoader.CacheMode.Reuse) ?? FallbackTexture();
	}

	private static Texture2D LoadMarketIcon(MarketRoute route)
	{
		if (!string.IsNullOrWhiteSpace(route.IconFilePath) && File.Exists(route.IconFilePath))
		{
			return LoadTextureFromFile(route.IconFilePath);
		}

		return LoadTextureFromProject($"res://assets/icons/type_{route.TypeId}.png");
	}

	/// <summary>
	/// Checks existence again because this method can be called with any path. Images that fail to
	/// load or have zero width or height also yield the placeholder, not an error.
	/// </summary>
	private static Texture2D LoadTextureFromFile(string filePath)
	{
		if (!File.Exists(filePath))
		{
			return FallbackTexture();
		}

		var image = Image.LoadFromFile(filePath);
		if (image is null || image.GetWidth() <= 0 || image.GetHeight() <= 0)
		{
			return FallbackTexture();
		}

		return ImageTexture.CreateFromImage(image);
	}

	/// <summary>
	/// Draws a new 64x64 image on every call; nothing is cached. It has a near-black fill and a
	/// 40x40 square spanning pixels 12 through 51, with a one-pixel orange border and faint cyan
	/// dots along diagonals.
	/// </summary>
	private static Texture2D FallbackTexture()
	{
		var image = Image.CreateEmpty(64, 64, false, Image.Format.Rgba8);
		image.Fill(new Color(0.014f, 0.018f, 0.018f, 1f));
		for (var y = 12; y < 52; y++)
		{
			for (var x = 12; x < 52; x++)
			{
				// Border pixels are the first and last row and column of the 12..51 range. Only
				// non-border pixels fall through to the diagonal test below.
				var border = x is 12 or 51 || y is 12 or 51;
				if (border)
				{
					image.SetPixel(x, y, new Color(1f, 0.58f, 0.18f, 0.9f));
				}
				else if ((x + y) % 9 == 0)
				{
					image.SetPixel(x, y, new Color(0.24f, 0.92f, 1f, 0.22f));
				}
			}
		}

		return ImageTexture.CreateFromImage(image);
	}

	private static void ConfigureWindow()
	{
		DisplayServer.WindowSetMode(DisplayServer.WindowMode.Windowed);
		// A missing app icon is skipped, so the window still opens with the default icon.
		var icon = ResourceLoader.Load<Texture2D>("res://assets/branding/app_icon.png")?.GetImage();
		if (icon is not null)
		{
			DisplayServer.SetIcon(icon);
		}

		// The size must be set before centring because the position below reads WindowGetSize.
		DisplayServer.WindowSetSize(new Vector2I(1120, 640));
		DisplayServer.WindowSetMinSize(new Vector2I(900, 520));
		DisplayServer.WindowSetFlag(DisplayServer.WindowFlags.Borderless, true);
		DisplayServer.WindowSetFlag(DisplayServer.WindowFlags.ResizeDisabled, true);

		var usableRect = DisplayServer.ScreenGetUsableRect();
		// Centres the window on the usable screen area using integer halves. On a 1920x1040 usable
		// rect at the origin, (1920-1120)/2 = 400 and (1040-640)/2 = 200, so the window lands at
		// (400,200).
		DisplayServer.WindowSetPosition(usableRect.Position + (usableRect.Size - DisplayServer.WindowGetSize()) / 2);
	}

	/// <summary>
	/// Each ticker label sits inside a clipping strip, so text wider than the strip is cut off at
	/// its edges. Labels use ZIndex 81 to draw above their strips at 80. The mode line starts
	/// empty.
	/// </summary>
	private void BuildHeader(Control parent)
	{
		_corporateHeaderStrip = new Control
		{
			Name = "CorporateHeaderStrip",
			ClipContents = true,
			MouseFilter = Control.MouseFilterEnum.Ignore,
			ZIndex = 80
		};
		parent.AddChild(_corporateHeaderStrip);
		_corporateHeaderLabel = GlowLabel(BuildTickerText("QUAVARIA MARKET NINJA", "RESTRICTED ACCESS", true), _gold, 9, HorizontalAlignment.Left);
		_corporateHeaderLabel.Name = "CorporateHeader";
		_corporateHeaderLabel.ZIndex = 81;
		_corporateHeaderStrip.AddChild(_corporateHeaderLabel);

		_classifiedHeaderStrip = new Control
		{
			Name = "ClassifiedHeaderStrip",
			ClipContents = true,
			MouseFilter = Control.MouseFilterEnum.Ignore,
			ZIndex = 80
		};
		parent.AddChild(_classifiedHeaderStrip);
		_classifiedHeaderLabel = GlowLabel(BuildTickerText("CLASSIFIED", "QUAVARIA SECURITY CHANNEL", false), _gold, 10, HorizontalAlignment.Left);
		_classifiedHeaderLabel.Name = "ClassifiedHeader";
		_classifiedHeaderLabel.ZIndex = 81;
		_classifiedHeaderStrip.AddChild(_classifiedHeaderLabel);

		_modeLabel = GlowLabel("", _cyan, 13, HorizontalAlignment.Center);
		_modeLabel.Name = "ModeLine";
		parent.AddChild(_modeLabel);

		_statusLabel = GlowLabel("SYS.STATUS: SECURE", new Color(0.42f, 0.78f, 0.84f, 1f), 12, HorizontalAlignment.Left);
		_statusLabel.Name = "StatusLine";
		parent.AddChild(_statusLabel);
	}

	private void BuildHolographicDisplay(Control parent)
	{
		// Stretch makes the container resize the SubViewport to its own size, so the 3D render
		// follows the container's layout.
		_holoContainer = new SubViewportContainer
		{
			Name = "InteractiveCenterDisplay",
			Stretch = true,
			MouseFilter = Control.MouseFilterEnum.Pass
		};
		(_centerLogoClip ?? parent).AddChild(_holoContainer);

		// The transparent background lets the logo texture show behind the 3D scene. UpdateMode
		// Always re-renders every frame, which keeps the animated glints moving.
		_holoViewport = new SubViewport
		{
			TransparentBg = true,
			RenderTargetUpdateMode = SubViewport.UpdateMode.Always
		};
		_holoContainer.AddChild(_holoViewport);

		_holoRoot = new Node3D { Name = "HologramRoot" };
		_holoViewport.AddChild(_holoRoot);

		var camera = new Camera3D
		{
			Current = true,
			Position = new Vector3(0f, 0.15f, 5.65f),
			Fov = 39f
		};
		_holoRoot.AddChild(camera);
		// LookAt reads the global transform, so it runs only after the camera has been added to
		// the tree. This aims it at the origin where the glints orbit.
		camera.LookAt(Vector3.Zero);

		var key = new OmniLight3D
		{
			LightColor = _gold,
			LightEnergy = 2.6f,
			OmniRange = 8f,
			Position = new Vector3(0f, 1.7f, 3f)
		};
		_holoRoot.AddChild(key);

		var cyanFill = new OmniLight3D
		{
			LightColor = _cyan,
			LightEnergy = 1.25f,
			OmniRange = 7f,
			Position = new Vector3(-3f, -1f, 2f)
		};
		_holoRoot.AddChild(cyanFill);

		// Clearing first keeps the list at the 14 glints made by this call when the display is
		// rebuilt.
		_fireflyNodes.Clear();
		for (var i = 0; i < 14; i++)
		{
			// Every fourth glint (i = 0, 4, 8, 12) is cyan, giving 4 cyan and 10 gold. Radii cycle
			// through 0.030, 0.036 and 0.042 with i % 3.
			var color = i % 4 == 0 ? _cyan : _gold;
			var radius = 0.030f + (0.006f * (i % 3));
			var glint = new MeshInstance3D
			{
				Name = $"FireflyGlint_{i}",
				Mesh = new SphereMesh
				{
					Radius = radius,
					Height = radius * 2f,
					RadialSegments = 12,
					Rings = 6
				},
				MaterialOverride = EmissiveMaterial(color, 1.9f)
			};
			_holoRoot.AddChild(glint);
			_fireflyNodes.Add(glint);
		}
	}

	/// <summary>
	/// Positions each glint on its own looping path from _time and its index, so it must be called
	/// every frame to animate. The modulo terms vary speed, width and height across glints. Each
	/// phase offset of i * 0.173 turns spreads them around the loop so they do not overlap.
	/// </summary>
	private void UpdateFireflies()
	{
		for (var i = 0; i < _fireflyNodes.Count; i++)
		{
			var node = _fireflyNodes[i];
			var phase = i * 0.173f;
			var orbit = (float)_time * (0.52f + (0.035f * (i % 5))) + (phase * Mathf.Tau);
			var width = 2.7f - (0.16f * (i % 4));
			var height = 0.86f + (0.06f * (i % 3));
			var drift = 0.14f * Mathf.Sin((float)_time * (1.4f + (i * 0.08f)) + (phase * 11f));
			// For i = 0 the pulse is 0.74 + 0.34 * sin(orbit * 2.7), ranging from 0.40 to 1.08.
			// The clamp below lifts the low end to 0.5, and the 1.18 cap is never reached.
			var pulse = 0.74f + (0.34f * Mathf.Sin((orbit * 2.7f) + i));
			node.Position = new Vector3(
				Mathf.Cos(orbit) * width,
				Mathf.Sin((orbit * 1.18f) + phase) * height + drift,
				0.18f * Mathf.Sin((orbit * 0.72f) + (phase * 5f)));
			// Uniform scaling keeps each sphere round while it pulses.
			node.Scale = Vector3.One * Mathf.Clamp(pulse, 0.5f, 1.18f);
		}
	}

	/// <summary>
	/// Buttons are added in this order, each bound to its callback. The website button opens the
	/// URL held in FallbackUpdateDownloadUrl through the OS shell.
	/// </summary>
	private void BuildCommandButtons(Control parent)
	{
		parent.AddChild(AssetButton("EnterScanner", "", "res://assets/buttons/splash_enter_generated.png", _cyan, new Vector2(272, 66), ShowScannerLayer));
		parent.AddChild(AssetButton("AboutButton", "", "res://assets/buttons/splash_about_generated.png", _gold, new Vector2(230, 66), ShowAboutPage));
		parent.AddChild(AssetButton("WebsiteButton", "", "res://assets/buttons/splash_firefly_generated.png", _gold, new Vector2(235, 66), () => OS.ShellOpen(FallbackUpdateDownloadUrl)));
		parent.AddChild(ImageAssetButton("HelpButton", "res://assets/buttons/button_help_question.png", new Vector2(190f, 54f), ShowHelpPage));
	}

	/// <summary>
	/// These are fixed telemetry texts; nothing here updates them later.
	/// </summary>
	private void BuildSideTelemetry(Control parent)
	{
		var leftLines = GlowLabel("KOS-CT // SECURE INTERFACE\nCHANNEL ENCRYPTED\nUSER AUTH REQUIRED\nPUBLIC ESI: STANDBY", new Color(0.24f, 0.62f, 0.68f, 1f), 12, HorizontalAlignment.Left);
		leftLines.Name = "LeftTelemetry";
		parent.AddChild(leftLines);

		var rightLines = GlowLabel("CLEARANCE: GOLD\nDIRECT ORDERS ONLY\nNO RELIST MODEL\nNO SPREAD-ONLY RANKING", _gold, 12, HorizontalAlignment.Right);
		rightLines.Name = "RightTelemetry";
		parent.AddChild(rightLines);
	}


	/// <summary>
	/// The layer is added to this node itself, covering the full rect. It starts with Visible false
	/// and alpha 0, so showing it requires changing both. ZIndex 120 places it above the home
	/// header strips at 80.
	/// </summary>
	private void BuildScannerLayer()
	{
		_scannerLayer = new Control
		{
			Name = "ScannerLayer",
			Visible = false,
			MouseFilter = Control.MouseFilterEnum.Pass,
			Modulate = new Color(1, 1, 1, 0)
		};
		_scannerLayer.ZIndex = 120;
		_scannerLayer.SetAnchorsPreset(LayoutPreset.FullRect);
		AddChild(_scannerLayer);

		var backdrop = new TextureRect
		{
			Name = "ScannerFrame",
			Texture = LoadTextureFromProject("res://assets/frames/market_scanner_base.png"),
			ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
			StretchMode = TextureRect.StretchModeEnum.Scale,
			MouseFilter = Control.MouseFilterEnum.Ignore
		};
		_scannerLayer.AddChild(backdrop);
		BuildScannerHeaderTickers(_scannerLayer);

		// Each panel is added to the layer before its content is built, so the Build*Panel calls
		// below fill panels already in the tree.
		var controlPanel = ScannerPanel("MarketControlPanel", _gold);
		MakeLayoutEditable(controlPanel);
		_scannerLayer.AddChild(controlPanel);

		var resultsPanel = ScannerPanel("MarketResultsPanel", _gold);
		MakeLayoutEditable(resultsPanel);
		_scannerLayer.AddChild(resultsPanel);

		var trendsPanel = ScannerPanel("MarketTrendsPanel", _gold);
		MakeLayoutEditable(trendsPanel);
		_scannerLayer.AddChild(trendsPanel);

		BuildMarketControlPanel(controlPanel);
		BuildMarketResultsPanel(resultsPanel);
		BuildMarketTrendsPanel(trendsPanel);
		// The filter and search layers are built after the panels. That keeps them later in the
		// tree than the panels, though their parents are set inside those methods.
		BuildMarketFilterLayer();
		BuildMarketSearchLayer();

		// Command buttons are added after the panels, so at equal ZIndex they draw above the
		// panels.
		var filterButton = OverlayChromeButton("FiltersCommand", "", _gold, new Vector2(238, 52), ShowMarketFilters);
		MakeLayoutEditable(filterButton);
		_scannerLayer.AddChild(filterButton);

		var scanButton = OverlayChromeButton("RunScanCommand", "", _cyan, new Vector2(238, 52), RunMajorMarketScan);
		MakeLayoutEditable(scanButton);
		_scannerLayer.AddChild(scanButton);

		var homeButton = OverlayChromeButton("ReturnHomeCommand", "", _gold, new Vector2(238, 52), HideScannerLayer);
		MakeLayoutEditable(homeButton);
		_scannerLayer.AddChild(homeButton);

		// Button height is tied to PlacementGridStep, so changing the grid step also resizes the
		// search and exit buttons.
		var searchButton = ImageAssetButton("MarketSearchCommand", "res://assets/buttons/button_search_gold.png", new Vector2(172, PlacementGridStep), ShowMarketSearchPage);
		MakeLayoutEditable(searchButton);
		_scannerLayer.AddChild(searchButton);

		var exitButton = ImageAssetButton("ScannerExitCommand", "res://assets/buttons/button_exit_red.png", new Vector2(172, PlacementGridStep), QuitProgram);
		MakeLayoutEditable(exitButton);
		_scannerLayer.AddChild(exitButton);

		// The status readouts use ZIndex 180 and 181 so they draw above the scanner tickers at 170
		// and 171. The cycle readout starts with the READY status.
		_marketStatusReadout = new MarketStatusReadout(_cyan, _gold, true)
		{
			Name = "MarketStatusBar",
			ZIndex = 180,
			MouseFilter = Control.MouseFilterEnum.Ignore
		};
		_scannerLayer.AddChild(_marketStatusReadout);

		_marketCycleReadout = new MarketStatusReadout(_gold, _cyan, false)
		{
			Name = "MarketCycleStatus",
			ZIndex = 181,
			MouseFilter = Control.MouseFilterEnum.Ignore
		};
		_marketCycleReadout.SetStatus("SCAN CYCLE: READY");
		_scannerLayer.AddChild(_marketCycleReadout);
	}

	/// <summary>
	/// Builds the scanner-layer equivalents of the home header strips. ZIndex 170/171 keeps them
	/// above the scanner panels and buttons, which use the default index.
	/// </summary>
	private void BuildScannerHeaderTickers(Control parent)
	{
		_scannerCorporateHeaderStrip = new Control
		{
			Name = "ScannerCorporateHeaderStrip",
			ClipContents = true,
			MouseFilter = Control.MouseFilterEnum.Ignore,
			ZIndex = 170
		};
		parent.AddChild(_scannerCorporateHeaderStrip);
		_scannerCorporateHeaderLabel = GlowLabel(BuildTickerText("QUAVARIA MARKET NINJA", "SCANNER ACCESS RESTRICTED", true), _gold, 9, HorizontalAlignment.Left);
		_scannerCorporateHeaderLabel.Name = "ScannerCorporateHeader";
		_scannerCorporateHeaderLabel.ZIndex = 171;
		_scannerCorporateHeaderStrip.AddChild(_scannerCorporateHeaderLabel);

		_scannerClassifiedHeaderStrip = new Control
		{
			Name = "ScannerClassifiedHeaderStrip",
			ClipContents = true,
			MouseFilter = Control.MouseFilterEnum.Ignore,
			ZIndex = 170
		};
		parent.AddChild(_scannerClassifiedHeaderStrip);
		_scannerClassifiedHeaderLabel = GlowLabel(BuildTickerText("CLASSIFIED", "MARKET TICKER SECURE", false), _gold, 10, HorizontalAlignment.Left);
		_scannerClassifiedHeaderLabel.Name = "ScannerClassifiedHeader";
		_scannerClassifiedHeaderLabel.ZIndex = 171;
		_scannerClassifiedHeaderStrip.AddChild(_scannerClassifiedHeaderLabel);
	}

	/// <summary>
	/// Builds the search-page ticker strips at ZIndex 240/241, higher than the scanner tickers. The
	/// caller supplies the parent.
	/// </summary>
	private void BuildSearchHeaderTickers(Control parent)
	{
		_searchCorporateHeaderStrip = new Control
		{
			Name = "SearchCorporateHeaderStrip",
			ClipContents = true,
			MouseFilter = Control.MouseFilterEnum.Ignore,
			ZIndex = 240
		};
		parent.AddChild(_searchCorporateHeaderStrip);
		_searchCorporateHeaderLabel = GlowLabel(BuildTickerText("QUAVARIA MARKET NINJA", "ITEM SEARCH RESTRICTED", true), _gold, 9, HorizontalAlignment.Left);
		_searchCorporateHeaderLabel.Name = "SearchCorporateHeader";
		_searchCorporateHeaderLabel.ZIndex = 241;
		_searchCorporateHeaderStrip.AddChild(_searchCorporateHeaderLabel);

		_searchClassifiedHeaderStrip = new Control
		{
			Name = "SearchClassifiedHeaderStrip",
			ClipContents = true,
			MouseFilter = Control.MouseFilterEnum.Ignore,
			ZIndex = 240
		};
		parent.AddChild(_searchClassifiedHeaderStrip);
		_searchClassifiedHeaderLabel = GlowLabel(BuildTickerText("CLASSIFIED", "HUB HISTORY CHANNEL", false), _gold, 10, HorizontalAlignment.Left);
		_searchClassifiedHeaderLabel.Name = "SearchClassifiedHeader";
		_searchClassifiedHeaderLabel.ZIndex = 241;
		_searchClassifiedHeaderStrip.AddChild(_searchClassifiedHeaderLabel);
	}

	/// <summary>
	/// Pass lets the panel receive mouse events while still forwarding unhandled ones to its
	/// parent. The "panel" stylebox override swaps the default panel background for the box
	/// TransparentPanelBox returns.
	/// </summary>
	private Panel ScannerPanel(string name, Color accent)
	{
		var panel = new Panel
		{
			Name = name,
			MouseFilter = Control.MouseFilterEnum.Pass
		};
		panel.AddThemeStyleboxOverride("panel", TransparentPanelBox());
		return panel;
	}

}
