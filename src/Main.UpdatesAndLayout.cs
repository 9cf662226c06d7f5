/*
 * Handles the main-thread side of background work, number formatting, the update lifecycle and the
 * window layout. Background tasks write results into pending fields under _scanStateLock, and each
 * Flush method swaps a result out under that lock before touching UI nodes outside it. Updates go
 * in order: stored consent, then a throttled manifest check, then either a prompt or a
 * hash-checked download that stages a PowerShell script and quits. LayoutInterface recomputes
 * every rect from the control's current Size, mostly as fractions of width and height, and runs on
 * each resize.
 */
using Godot;
using System.Collections.Generic;
using System;
using System.IO;
using System.Diagnostics;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Linq;

[ScriptPath("res://scripts/Main.cs")]
public partial class Main : Control
{
	/// <summary>
	/// Applies a finished 90-day history request. The pending points and error are cleared inside
	/// the lock, so a stale result is dropped rather than retried. The request id is only read, so
	/// a later flush still compares against it.
	/// </summary>
	private void FlushPendingMarketHistory()
	{
		IReadOnlyList<MarketHistoryPoint>? points;
		string? error;
		int requestId;
		lock (_scanStateLock)
		{
			points = _pendingHistoryPoints;
			error = _pendingHistoryError;
			requestId = _pendingHistoryRequestId;
			_pendingHistoryPoints = null;
			_pendingHistoryError = null;
		}
		// Neither field set means no request has finished since the last flush.
		if (points == null && error == null)
		{
			return;
		}
		// A newer request was issued after this one. Its result is discarded, and the running flag
		// stays set for the newer request.
		if (requestId != _historyRequestId)
		{
			return;
		}
		_historySearchRunning = false;
		if (error != null)
		{
			_searchPriceTrendGraph?.SetMessage($"HISTORY FAILED // {error}");
			SetMarketStatus($"90D HISTORY FAILED // {error}");
			return;
		}
		string itemName = _selectedSearchOrder?.ItemName ?? "SELECTED ITEM";
		string hubName = SelectedHistoryHubName();
		// A null points list with no error still draws the graph, using an empty sequence.
		_searchPriceTrendGraph?.SetHistory(points ?? Array.Empty<MarketHistoryPoint>(), itemName, hubName);
		SetMarketStatus($"90D HISTORY READY // {itemName} // {hubName}");
	}

	/// <summary>
	/// Returns the hub label the history selector shows. A fixed default name is used when the
	/// selector is missing or has nothing selected (Selected is -1).
	/// </summary>
	private string SelectedHistoryHubName()
	{
		if (_historyHubSelector == null || _historyHubSelector.Selected < 0)
		{
			return "The Forge";
		}
		return _historyHubSelector.GetItemText(_historyHubSelector.Selected);
	}

	private void SelectMarketRoute(MarketRoute route)
	{
		_marketRouteDetailPanel?.SetRoute(route);
		SetMarketStatus($"SELECTED: {route.Item} // {FormatJumps(route.RouteJumps)} // SELL QTY {route.SourceQuantityAvailable:N0} // BUY DEMAND {route.DestinationQuantityDemanded:N0} // TRADE {route.TradableQuantity:N0} // NET {FormatCompactIsk(route.ProfitAvailable)}");
	}

	/// <summary>
	/// Turns display text such as "1,234.50 ISK" into 1234.5 by stripping commas and the unit.
	/// Blank or unparseable text gives null instead of throwing.
	/// </summary>
	private static double? ParseIsk(string value)
	{
		if (string.IsNullOrWhiteSpace(value))
		{
			return null;
		}
		string clean = value
			.Replace(",", "", StringComparison.OrdinalIgnoreCase)
			.Replace("ISK", "", StringComparison.OrdinalIgnoreCase)
			.Trim();
		return double.TryParse(clean, out double number) ? number : null;
	}

	/// <summary>
	/// Values of 1,000 or more drop the decimals, so 2500 gives "2,500" and 12.5 gives "12.50".
	/// Negative values never pass the check, so -5000 gives "-5,000.00".
	/// </summary>
	private static string FormatIsk(double value)
	{
		return value >= 1_000 ? $"{value:N0}" : $"{value:N2}";
	}

	/// <summary>
	/// Scales by the absolute value so losses get the same suffix as gains. For example, 1,234,567
	/// gives "1.2M ISK" and -2,500 gives "-2.5K ISK".
	/// </summary>
	private static string FormatCompactIsk(double value)
	{
		double magnitude = Math.Abs(value);
		if (magnitude >= 1_000_000_000)
		{
			return $"{value / 1_000_000_000d:N2}B ISK";
		}
		if (magnitude >= 1_000_000)
		{
			return $"{value / 1_000_000d:N1}M ISK";
		}
		if (magnitude >= 1_000)
		{
			return $"{value / 1_000d:N1}K ISK";
		}
		return $"{value:N0} ISK";
	}

	/// <summary>
	/// Works like FormatCompactIsk without the unit, and with extra precision for small prices.
	/// 2,345,678 gives "2.35M", 42 gives "42.00" and 5.5 gives "5.500".
	/// </summary>
	private static string FormatTickerIsk(double value)
	{
		double magnitude = Math.Abs(value);
		if (magnitude >= 1_000_000_000)
		{
			return $"{value / 1_000_000_000d:N2}B";
		}
		if (magnitude >= 1_000_000)
		{
			return $"{value / 1_000_000d:N2}M";
		}
		if (magnitude >= 1_000)
		{
			return $"{value / 1_000d:N1}K";
		}
		// This tests the signed value, so any negative amount under 1,000 in magnitude falls
		// through to three decimals.
		if (value >= 10)
		{
			return $"{value:N2}";
		}
		return $"{value:N3}";
	}

	/// <summary>
	/// Quantity counterpart of the ticker price format. 1,500 gives "1.5K" and 999 gives "999".
	/// </summary>
	private static string FormatTickerQuantity(long value)
	{
		long magnitude = Math.Abs(value);
		if (magnitude >= 1_000_000_000L)
		{
			return $"{value / 1_000_000_000d:N2}B";
		}
		if (magnitude >= 1_000_000L)
		{
			return $"{value / 1_000_000d:N1}M";
		}
		if (magnitude >= 1_000L)
		{
			return $"{value / 1_000d:N1}K";
		}
		return $"{value:N0}";
	}

	/// <summary>
	/// Formats as total minutes and seconds, so 75 seconds gives "01:15" and 65 minutes gives
	/// "65:00", not an hours field. Negative spans are clamped to "00:00".
	/// </summary>
	private static string FormatDuration(TimeSpan duration)
	{
		if (duration < TimeSpan.Zero)
		{
			duration = TimeSpan.Zero;
		}

		return $"{(int)duration.TotalMinutes:00}:{duration.Seconds:00}";
	}

	/// <summary>
	/// A negative jump count marks an unknown route length and is shown as "JUMPS ?".
	/// </summary>
	private static string FormatJumps(int jumps)
	{
		return jumps >= 0 ? $"{jumps:N0} JUMPS" : "JUMPS ?";
	}

	private void SelectOpportunity(string item, string buyHub, string sellHub, string profit, string margin)
	{
		// Strips the two marker glyphs that decorate item labels before showing the name.
		string cleanItem = item.Replace("✹", "").Replace("✦", "").Trim();
		SetScannerStatus($"SELECTED {cleanItem} // DIRECT ROUTE VERIFIED");
		if (_scannerSummaryProfitLabel != null)
		{
			_scannerSummaryProfitLabel.Text = $"{profit} ISK\n{margin} MARGIN";
		}
		if (_scannerRouteLabel != null)
		{
			// Hub labels may hold line breaks. These are flattened so both hubs fit on the route
			// line.
			_scannerRouteLabel.Text = $"{buyHub.Replace("\n", " ")}  →  {sellHub.Replace("\n", " ")}\nROUTE LOCKED // EXISTING BUY ORDER REQUIRED";
		}
	}

	/// <summary>
	/// Sets the scan status and gives the logo area a short flash. The tween steps run one after
	/// another: alpha falls to 0.35 over 0.12s, then returns to 1 over 0.22s.
	/// </summary>
	private void SimulateScannerPulse()
	{
		SetScannerStatus("RUNNING DIRECT SCAN // ESI BACKGROUND PIPE ACTIVE");
		Tween tween = CreateTween();
		if (_holoContainer != null)
		{
			tween.TweenProperty(_holoContainer, "modulate:a", 0.35f, 0.12f);
			tween.TweenProperty(_holoContainer, "modulate:a", 1.0f, 0.22f);
		}
	}

	/// <summary>
	/// Sends status to the market readout while the scanner layer is visible. Otherwise it goes to
	/// the last-scan label and the mode text.
	/// </summary>
	private void SetScannerStatus(string status)
	{
		if (_scannerLayer?.Visible == true && _marketStatusReadout != null)
		{
			SetMarketStatus(status);
			return;
		}
		if (_scannerLastScanLabel != null)
		{
			_scannerLastScanLabel.Text = $"{status}    ⟳";
		}
		SetModeText(status);
	}

	/// <summary>
	/// Shows the status overlay on every call and raises it above its siblings so it is not hidden
	/// by other layers.
	/// </summary>
	private void SetMarketStatus(string status)
	{
		if (_marketStatusReadout != null)
		{
			_marketStatusReadout.SetStatus(status);
			_marketStatusReadout.Visible = true;
			_marketStatusReadout.MoveToFront();
		}
	}

	/// <summary>
	/// Starts one background manifest check. It does nothing until the user has chosen a consent
	/// value, while a check is running, or before _nextUpdateCheck unless force is set. Force skips
	/// only the time gate, not the running gate.
	/// </summary>
	private void QueueUpdateCheck(bool force = false)
	{
		if (_autoUpdateConsent == null)
		{
			return;
		}
		if (_updateCheckRunning)
		{
			return;
		}
		if (!force && DateTimeOffset.UtcNow < _nextUpdateCheck)
		{
			return;
		}

		_updateCheckRunning = true;
		// The next allowed time is set before the request starts, so a failed check is still
		// throttled by UpdateCheckInterval.
		_nextUpdateCheck = DateTimeOffset.UtcNow.Add(UpdateCheckInterval);
		_ = Task.Run(async () =>
		{
			try
			{
				UpdateManifest? manifest = await UpdateHttp.GetFromJsonAsync<UpdateManifest>(UpdateManifestUrl);
				// Only a strictly newer, parseable version is handed to the main thread. Older,
				// equal or malformed versions leave nothing pending.
				if (manifest != null && IsNewerVersion(manifest.Version, AppVersion))
				{
					lock (_scanStateLock)
					{
						_pendingUpdateManifest = manifest;
					}
				}
			}
			catch
			{
			}
			finally
			{
				_updateCheckRunning = false;
			}
		});
	}

	/// <summary>
	/// Acts on a manifest left by QueueUpdateCheck. A required update installs automatically even
	/// without consent. Otherwise automatic install needs consent to be true, and false gets the
	/// prompt.
	/// </summary>
	private void FlushPendingUpdateManifest()
	{
		UpdateManifest? manifest;
		lock (_scanStateLock)
		{
			manifest = _pendingUpdateManifest;
			_pendingUpdateManifest = null;
		}
		if (manifest == null)
		{
			return;
		}

		if (_autoUpdateConsent == true || manifest.Required)
		{
			StartAutoUpdate(manifest);
		}
		else
		{
			ShowUpdatePrompt(manifest);
		}
	}

	/// <summary>
	/// Shows status text that the install task left behind, such as staging or failure messages.
	/// The update dialog's message is mirrored only while that dialog is open.
	/// </summary>
	private void FlushPendingUpdateStatus()
	{
		string? status;
		lock (_scanStateLock)
		{
			status = _pendingUpdateStatus;
			_pendingUpdateStatus = null;
		}
		if (string.IsNullOrWhiteSpace(status))
		{
			return;
		}

		SetMarketStatus(status);
		if (_updateMessageLabel != null && _updateLayer?.Visible == true)
		{
			_updateMessageLabel.Text = status;
		}
	}

	/// <summary>
	/// A missing or unreadable config file leaves consent null. ShowUpdateConsentIfNeeded uses that
	/// null to ask the user, and QueueUpdateCheck uses it to skip checks.
	/// </summary>
	private void LoadUpdateConsent()
	{
		ConfigFile file = new();
		Error error = file.Load(UpdateConsentPath);
		if (error != Error.Ok)
		{
			_autoUpdateConsent = null;
			return;
		}

		_autoUpdateConsent = (bool)file.GetValue("updates", "auto_update", false);
	}

	/// <summary>
	/// Null is stored as false. After a save, the next load always gives a definite choice.
	/// </summary>
	private void SaveUpdateConsent()
	{
		ConfigFile file = new();
		file.SetValue("updates", "auto_update", _autoUpdateConsent == true);
		file.Save(UpdateConsentPath);
	}

	private void ShowUpdateConsentIfNeeded()
	{
		if (_autoUpdateConsent != null || _updateConsentLayer == null)
		{
			return;
		}

		_updateConsentLayer.Visible = true;
		_updateConsentLayer.MoveToFront();
	}

	/// <summary>
	/// Records the choice, hides the consent dialog and forces a check at once, skipping the
	/// interval.
	/// </summary>
	private void SetUpdateConsent(bool allow)
	{
		_autoUpdateConsent = allow;
		SaveUpdateConsent();
		if (_updateConsentLayer != null)
		{
			_updateConsentLayer.Visible = false;
		}
		SetMarketStatus(allow ? "AUTO UPDATE ENABLED // STARTUP CHECK ACTIVE" : "AUTO UPDATE DISABLED // MANUAL DOWNLOAD MODE");
		QueueUpdateCheck(true);
	}

	private void ShowUpdatePrompt(UpdateManifest manifest)
	{
		// URL preference is DownloadUrl, then Download, then FallbackUpdateDownloadUrl. As a
		// result, DOWNLOAD always has something to open.
		_availableUpdateUrl = !string.IsNullOrWhiteSpace(manifest.DownloadUrl) ? manifest.DownloadUrl : !string.IsNullOrWhiteSpace(manifest.Download) ? manifest.Download : FallbackUpdateDownloadUrl;
		if (_updateTitleLabel != null)
		{
			_updateTitleLabel.Text = manifest.Required ? "REQUIRED UPDATE" : (_autoUpdateConsent == false ? "MANUAL UPDATE AVAILABLE" : "UPDATE AVAILABLE");
		}
		if (_updateMessageLabel != null)
		{
			// At most the first three release notes are shown, each on its own line.
			string notes = manifest.Notes?.Length > 0 ? "\n" + string.Join("\n", manifest.Notes.Take(3)) : "";
			string mode = _autoUpdateConsent == false && !manifest.Required ? "\nManual update mode is enabled. Press DOWNLOAD to get the latest package." : "";
			_updateMessageLabel.Text = $"Installed: {AppVersion}\nAvailable: {manifest.Version}{mode}{notes}";
		}
		if (_updateLayer != null)
		{
			_updateLayer.Visible = true;
			_updateLayer.MoveToFront();
		}
		SetMarketStatus(_autoUpdateConsent == false && !manifest.Required ? $"MANUAL UPDATE AVAILABLE // VERSION {manifest.Version}" : $"UPDATE AVAILABLE // VERSION {manifest.Version}");
	}

	private void HideUpdatePrompt()
	{
		if (_updateLayer != null)
		{
			_updateLayer.Visible = false;
		}
	}

	/// <summary>
	/// Opens the URL chosen by the last ShowUpdatePrompt in the system handler, then closes the
	/// dialog.
	/// </summary>
	private void DownloadAvailableUpdate()
	{
		OS.ShellOpen(_availableUpdateUrl);
		HideUpdatePrompt();
	}

	/// <summary>
	/// Downloads, verifies and stages an update package, then hands it to an external script and
	/// quits. The _autoUpdateRunning flag stops a second install from starting while one is in
	/// flight.
	/// </summary>
	private void StartAutoUpdate(UpdateManifest manifest)
	{
		if (_autoUpdateRunning)
		{
			return;
		}
		string downloadUrl = !string.IsNullOrWhiteSpace(manifest.DownloadUrl) ? manifest.DownloadUrl : !string.IsNullOrWhiteSpace(manifest.Download) ? manifest.Download : "";
		// With no direct package URL, or only the fallback URL, there is nothing to install
		// automatically, so the manual prompt is shown instead.
		if (string.IsNullOrWhiteSpace(downloadUrl) || downloadUrl.Equals(FallbackUpdateDownloadUrl, StringComparison.OrdinalIgnoreCase))
		{
			ShowUpdatePrompt(manifest);
			return;
		}
		_autoUpdateRunning = true;
		SetMarketStatus($"AUTO UPDATE // DOWNLOADING VERSION {manifest.Version}");
		_ = Task.Run(async () =>
		{
			try
			{
				// Staging goes in an "updates" folder beside the user data directory, in its
				// parent folder. The data directory itself is used if it has no parent.
				string stageRoot = Path.Combine(Path.GetDirectoryName(OS.GetUserDataDir()) ?? OS.GetUserDataDir(), "updates");
				Directory.CreateDirectory(stageRoot);
				string zipPath = Path.Combine(stageRoot, "update.zip");
				string extractDir = Path.Combine(stageRoot, "extract");
				byte[] zipBytes = await UpdateHttp.GetByteArrayAsync(downloadUrl);
				await File.WriteAllBytesAsync(zipPath, zipBytes);
				// A manifest without a hash is treated the same as a mismatch, so a package is
				// never extracted unless its SHA-256 matches.
				if (string.IsNullOrWhiteSpace(manifest.Sha256) || !ValidateSha256(zipPath, manifest.Sha256))
				{
					throw new InvalidOperationException("Update package hash was missing or did not match manifest. Auto-update stopped.");
				}
				// ZipFile.ExtractToDirectory throws when a file already exists, so leftovers from
				// an earlier run are removed first.
				if (Directory.Exists(extractDir))
				{
					Directory.Delete(extractDir, true);
				}
				System.IO.Compression.ZipFile.ExtractToDirectory(zipPath, extractDir);
				string installDir = Path.GetDirectoryName(OS.GetExecutablePath()) ?? Directory.GetCurrentDirectory();
				string currentExe = OS.GetExecutablePath();
				string updaterScript = WriteUpdaterScript(stageRoot, extractDir, installDir, currentExe);
				// Queued for FlushPendingUpdateStatus. This task does not touch UI nodes directly.
				lock (_scanStateLock)
				{
					_pendingUpdateStatus = $"UPDATE STAGED // RESTARTING QUAVARIA MARKET NINJA {manifest.Version}";
				}
				ProcessStartInfo info = new()
				{
					FileName = "powershell.exe",
					Arguments = $"-NoProfile -ExecutionPolicy Bypass -File \"{updaterScript}\"",
					UseShellExecute = true,
					WindowStyle = ProcessWindowStyle.Hidden
				};
				Process.Start(info);
				// The quit is deferred so the running process can exit while the script waits. The
				// script's sleep and wait exist so the files can be replaced after the exit.
				GetTree().CallDeferred(SceneTree.MethodName.Quit);
			}
			catch (Exception ex)
			{
				// Any step's exception, including a hash mismatch, ends up here as a status
				// message. The staged files are left in place.
				lock (_scanStateLock)
				{
					_pendingUpdateStatus = $"AUTO UPDATE FAILED // {ex.GetType().Name}: {ex.Message}";
				}
			}
			finally
			{
				_autoUpdateRunning = false;
			}
		});
	}

	/// <summary>
	/// Convert.ToHexString returns uppercase hex, so the comparison ignores case. Spaces and outer
	/// whitespace in the manifest value are also ignored.
	/// </summary>
	private static bool ValidateSha256(string filePath, string expected)
	{
		using FileStream stream = File.OpenRead(filePath);
		byte[] hash = SHA256.HashData(stream);
		string actual = Convert.ToHexString(hash);
		return actual.Equals(expected.Trim().Replace(" ", "", StringComparison.OrdinalIgnoreCase), StringComparison.OrdinalIgnoreCase);
	}

	/// <summary>
	/// Writes a PowerShell script into the staging folder and returns its path. The script sleeps
	/// 12 seconds, waits up to 30 seconds for each process running this executable path to exit,
	/// copies the extracted files over the install directory recursively, then relaunches the
	/// executable.
	/// </summary>
	private static string WriteUpdaterScript(string stageRoot, string sourceDir, string installDir, string currentExe)
	{
		string scriptPath = Path.Combine(stageRoot, "apply_update.ps1");
		// Single quotes are doubled because the paths are embedded in single-quoted PowerShell
		// literals.
		string source = sourceDir.Replace("'", "''", StringComparison.Ordinal);
		string install = installDir.Replace("'", "''", StringComparison.Ordinal);
		string executable = currentExe.Replace("'", "''", StringComparison.Ordinal);
		// The doubled braces in this interpolated string produce the literal braces of the
		// PowerShell script blocks.
		string script = $"\nStart-Sleep -Seconds 12\n$source = '{source}'\n$install = '{install}'\n$exe = '{executable}'\nGet-Process | Where-Object {{ $_.Path -eq $exe }} | ForEach-Object {{ $_.WaitForExit(30000) }}\nCopy-Item -LiteralPath (Join-Path $source '*') -Destination $install -Recurse -Force\nStart-Process -FilePath $exe\n";
		File.WriteAllText(scriptPath, script);
		return scriptPath;
	}

	/// <summary>
	/// Anything that fails to parse on either side counts as not newer, so a bad manifest never
	/// triggers an update.
	/// </summary>
	private static bool IsNewerVersion(string remoteVersion, string currentVersion)
	{
		if (string.IsNullOrWhiteSpace(remoteVersion))
		{
			return false;
		}
		if (!TryParseVersion(remoteVersion, out Version remote) || !TryParseVersion(currentVersion, out Version current))
		{
			return false;
		}
		return remote > current;
	}

	/// <summary>
	/// Normalizes loose version text before System.Version parses it. "v1.2-beta" becomes "1.2",
	/// which is padded to "1.2.0". Build metadata after '+' is cut off the same way. More than four
	/// dot parts still fails.
	/// </summary>
	private static bool TryParseVersion(string text, out Version version)
	{
		string clean = text.Trim().TrimStart('v', 'V');
		int suffix = clean.IndexOfAny(new[] { '-', '+' });
		if (suffix >= 0)
		{
			clean = clean.Substring(0, suffix);
		}

		List<string> parts = clean.Split('.', StringSplitOptions.RemoveEmptyEntries).ToList();
		while (parts.Count < 3)
		{
			parts.Add("0");
		}

		return System.Version.TryParse(string.Join('.', parts), out version);
	}

	/// <summary>
	/// Each resize of this control reruns the full layout and redraws the custom drawing.
	/// </summary>
	public override void _Notification(int what)
	{
		if (what == NotificationResized)
		{
			LayoutInterface();
			QueueRedraw();
		}
	}

	private void LayoutInterface()
	{
		Vector2 size = Size;
		// A zero or negative size is skipped, so fractional rects never get a degenerate size.
		if (size.X <= 0 || size.Y <= 0)
		{
			return;
		}
		PlaceTopChrome(size);
		Place("ModeLine", new Rect2(size.X * 0.24f, 136f, size.X * 0.52f, 22f));
		Place("StatusLine", new Rect2(96f, size.Y - 48f, 720f, 24f));
		Place("OuterWindowFrame", new Rect2(0f, 0f, size.X, size.Y));
		Place("InnerLogoFrame", new Rect2(size.X * 0.210f, size.Y * 0.245f, size.X * 0.580f, size.Y * 0.430f));
		Place("AllianceMark", new Rect2(size.X * 0.5f - 34f, 14f, 68f, 68f));
		Place("CorpMark", new Rect2(900f, size.Y * 0.46f - 34f, 70f, 68f));
		Rect2 logoClip = new(size.X * 0.323f, size.Y * 0.350f, size.X * 0.354f, size.Y * 0.263f);
		Place("CenterLogoClip", logoClip);
		// The logo and holo container fill the clip rect from its origin, so they are placed
		// relative to the clip.
		if (_centerLogo != null)
		{
			_centerLogo.Position = Vector2.Zero;
			_centerLogo.Size = logoClip.Size;
		}
		if (_holoContainer != null)
		{
			_holoContainer.Position = Vector2.Zero;
			_holoContainer.Size = logoClip.Size;
		}

		// The four command buttons are centered as one row. The total is 250+210+220+190 plus
		// three 16px gaps, which is 918. In a 1920-wide window the row starts at x = 960 - 459 =
		// 501.
		float gap = 16f;
		float scannerWidth = 250f;
		float aboutWidth = 210f;
		float websiteWidth = 220f;
		float helpWidth = 190f;
		float totalWidth = scannerWidth + aboutWidth + websiteWidth + helpWidth + gap * 3f;
		float commandStartX = size.X * 0.5f - totalWidth * 0.5f;
		float commandY = size.Y * 0.735f;
		Place("EnterScanner", new Rect2(commandStartX, commandY, scannerWidth, 62f));
		Place("AboutButton", new Rect2(commandStartX + scannerWidth + gap, commandY, aboutWidth, 62f));
		Place("WebsiteButton", new Rect2(commandStartX + scannerWidth + gap + aboutWidth + gap, commandY, websiteWidth, 62f));
		// The help button is 4px shorter and moved down by 2, so it stays vertically centered
		// against the 62px buttons.
		Place("HelpButton", new Rect2(commandStartX + scannerWidth + gap + aboutWidth + gap + websiteWidth + gap, commandY + 2f, helpWidth, 58f));
		Place("LeftTelemetry", new Rect2(92f, size.Y * 0.62f, 300f, 120f));
		Place("RightTelemetry", new Rect2(size.X - 390f, size.Y * 0.62f, 300f, 120f));
		// The scanner layer may be missing, while the other layers check for null inside their own
		// methods.
		if (_scannerLayer != null)
		{
			LayoutScanner(size);
		}
		LayoutAboutLayer(size);
		LayoutHelpLayer(size);
		LayoutUpdateLayer(size);
		LayoutUpdateConsentLayer(size);
		LayoutStartupSplashLayer(size);
		LayoutShutdownSplashLayer(size);
	}

	private void LayoutAboutLayer(Vector2 size)
	{
		if (_aboutLayer == null)
		{
			return;
		}
		PlaceIn(_aboutLayer, "AboutFrame", new Rect2(0f, 0f, size.X, size.Y));
		PlaceIn(_aboutLayer, "AboutTextRain", new Rect2(size.X * 0.185f, size.Y * 0.245f, size.X * 0.630f, size.Y * 0.570f));
		PlaceIn(_aboutLayer, "AboutHomeCommand", new Rect2(size.X * 0.713f, size.Y * 0.878f, size.X * 0.081f, size.Y * 0.056f));
	}

	private void LayoutHelpLayer(Vector2 size)
	{
		if (_helpLayer == null)
		{
			return;
		}
		PlaceIn(_helpLayer, "HelpFrame", new Rect2(0f, 0f, size.X, size.Y));
		PlaceIn(_helpLayer, "HelpTextRain", new Rect2(size.X * 0.165f, size.Y * 0.245f, size.X * 0.670f, size.Y * 0.585f));
		PlaceIn(_helpLayer, "HelpHomeCommand", new Rect2(size.X * 0.713f, size.Y * 0.878f, size.X * 0.081f, size.Y * 0.056f));
	}

	private void LayoutUpdateLayer(Vector2 size)
	{
		if (_updateLayer == null)
		{
			return;
		}
		PlaceIn(_updateLayer, "UpdateDim", new Rect2(0f, 0f, size.X, size.Y));
		// The panel is a fixed 490x236 rect centered in the window. The child rects below are
		// relative to the panel.
		Rect2 panel = new(size.X * 0.5f - 245f, size.Y * 0.5f - 118f, 490f, 236f);
		PlaceIn(_updateLayer, "UpdatePanel", panel);
		Panel? panelNode = _updateLayer.GetNodeOrNull<Panel>("UpdatePanel");
		if (panelNode == null)
		{
			return;
		}
		PlaceIn(panelNode, "UpdateTitle", new Rect2(24f, 22f, panel.Size.X - 48f, 30f));
		PlaceIn(panelNode, "UpdateMessage", new Rect2(34f, 66f, panel.Size.X - 68f, 78f));
		// The download button spans center-178 to center-8 and dismiss starts at center+28,
		// leaving a 36px gap between them.
		PlaceIn(panelNode, "DownloadUpdateCommand", new Rect2(panel.Size.X * 0.5f - 178f, panel.Size.Y - 62f, 170f, 42f));
		PlaceIn(panelNode, "DismissUpdateCommand", new Rect2(panel.Size.X * 0.5f + 28f, panel.Size.Y - 62f, 150f, 42f));
	}

	private void LayoutUpdateConsentLayer(Vector2 size)
	{
		if (_updateConsentLayer == null)
		{
			return;
		}
		PlaceIn(_updateConsentLayer, "UpdateConsentDim", new Rect2(0f, 0f, size.X, size.Y));
		// The consent dialog is a fixed 560x290 rect centered in the window. Its two 150px buttons
		// sit symmetrically at center-168 and center+18.
		Rect2 panel = new(size.X * 0.5f - 280f, size.Y * 0.5f - 145f, 560f, 290f);
		PlaceIn(_updateConsentLayer, "UpdateConsentPanel", panel);
		Panel? panelNode = _updateConsentLayer.GetNodeOrNull<Panel>("UpdateConsentPanel");
		if (panelNode == null)
		{
			return;
		}
		PlaceIn(panelNode, "UpdateConsentTitle", new Rect2(24f, 22f, panel.Size.X - 48f, 30f));
		PlaceIn(panelNode, "UpdateConsentMessage", new Rect2(38f, 66f, panel.Size.X - 76f, 122f));
		PlaceIn(panelNode, "AllowAutoUpdateCommand", new Rect2(panel.Size.X * 0.5f - 168f, panel.Size.Y - 64f, 150f, 42f));
		PlaceIn(panelNode, "DenyAutoUpdateCommand", new Rect2(panel.Size.X * 0.5f + 18f, panel.Size.Y - 64f, 150f, 42f));
	}

	private void LayoutStartupSplashLayer(Vector2 size)
	{
		if (_startupSplashLayer == null)
		{
			return;
		}
		PlaceIn(_startupSplashLayer, "StartupSplashFrame", new Rect2(0f, 0f, size.X, size.Y));
		PlaceIn(_startupSplashLayer, "StartupSplashStatus", new Rect2(size.X * 0.31f, size.Y * 0.780f, size.X * 0.380f, 26f));
	}

	private void LayoutShutdownSplashLayer(Vector2 size)
	{
		if (_shutdownSplashLayer == null)
		{
			return;
		}
		PlaceIn(_shutdownSplashLayer, "ShutdownSplashFrame", new Rect2(0f, 0f, size.X, size.Y));
		PlaceIn(_shutdownSplashLayer, "ShutdownSplashStatus", new Rect2(size.X * 0.31f, size.Y * 0.805f, size.X * 0.380f, 26f));
	}

	/// <summary>
	/// The strips act as fixed-size windows at the top corners, with the right one anchored from
	/// the window width. The labels inside are much wider than the strips for the scrolling ticker.
	/// </summary>
	private void PlaceTopChrome(Vector2 size)
	{
		if (_corporateHeaderStrip != null)
		{
			_corporateHeaderStrip.Position = new Vector2(96f, 20f);
			_corporateHeaderStrip.Size = new Vector2(322f, 18f);
		}
		if (_corporateHeaderLabel != null)
		{
			_corporateHeaderLabel.Size = new Vector2(980f, 18f);
		}
		if (_classifiedHeaderStrip != null)
		{
			_classifiedHeaderStrip.Position = new Vector2(size.X - 434f, 20f);
			_classifiedHeaderStrip.Size = new Vector2(314f, 18f);
		}
		if (_classifiedHeaderLabel != null)
		{
			_classifiedHeaderLabel.Size = new Vector2(1040f, 18f);
		}
	}

	/// <summary>
	/// Uses the same pattern as PlaceTopChrome for the scanner and search screens. Both screens
	/// share the same strip positions.
	/// </summary>
	private void PlaceScannerTopChrome(Vector2 size)
	{
		if (_scannerCorporateHeaderStrip != null)
		{
			_scannerCorporateHeaderStrip.Position = new Vector2(88f, 20f);
			_scannerCorporateHeaderStrip.Size = new Vector2(315f, 18f);
		}
		if (_scannerCorporateHeaderLabel != null)
		{
			_scannerCorporateHeaderLabel.Size = new Vector2(920f, 18f);
		}
		if (_scannerClassifiedHeaderStrip != null)
		{
			_scannerClassifiedHeaderStrip.Position = new Vector2(size.X - 382f, 20f);
			_scannerClassifiedHeaderStrip.Size = new Vector2(240f, 18f);
		}
		if (_scannerClassifiedHeaderLabel != null)
		{
			_scannerClassifiedHeaderLabel.Size = new Vector2(940f, 18f);
		}
		if (_searchCorporateHeaderStrip != null)
		{
			_searchCorporateHeaderStrip.Position = new Vector2(88f, 20f);
			_searchCorporateHeaderStrip.Size = new Vector2(315f, 18f);
		}
		if (_searchCorporateHeaderLabel != null)
		{
			_searchCorporateHeaderLabel.Size = new Vector2(900f, 18f);
		}
		if (_searchClassifiedHeaderStrip != null)
		{
			_searchClassifiedHeaderStrip.Position = new Vector2(size.X - 382f, 20f);
			_searchClassifiedHeaderStrip.Size = new Vector2(240f, 18f);
		}
		if (_searchClassifiedHeaderLabel != null)
		{
			_searchClassifiedHeaderLabel.Size = new Vector2(900f, 18f);
		}
	}

	/// <summary>
	/// Scrolls the label left at 24px per second of _time, wrapping by the cycle length. At _time =
	/// 30, 720 mod 509.6 is 210.4, so x = -210.4.
	/// </summary>
	private void UpdateCorporateTicker()
	{
		if (_corporateHeaderLabel == null)
		{
			return;
		}
		_corporateHeaderLabel.Text = BuildTickerText("QUAVARIA MARKET NINJA", "RESTRICTED ACCESS", true);
		float width = 980f;
		float cycle = 509.6f;
		float x = -((float)_time * 24f % cycle);
		_corporateHeaderLabel.Position = new Vector2(x, 0f);
		_corporateHeaderLabel.Size = new Vector2(width, 18f);
	}

	private void UpdateClassifiedTicker()
	{
		if (_classifiedHeaderLabel == null)
		{
			return;
		}
		_classifiedHeaderLabel.Text = BuildTickerText("CLASSIFIED", "QUAVARIA SECURITY CHANNEL", false);
		float width = 1040f;
		float cycle = 520f;
		// The 180px phase offset starts this ticker part-way through its cycle, out of step with
		// the left one. It scrolls at 21px per second.
		float x = -(((float)_time * 21f + 180f) % cycle);
		_classifiedHeaderLabel.Position = new Vector2(x, 0f);
		_classifiedHeaderLabel.Size = new Vector2(width, 18f);
	}

	private void UpdateScannerCorporateTicker()
	{
		if (_scannerCorporateHeaderLabel == null)
		{
			return;
		}
		_scannerCorporateHeaderLabel.Text = BuildTickerText("QUAVARIA MARKET NINJA", "SCANNER ACCESS RESTRICTED", true);
		float width = 920f;
		float cycle = 404.8f;
		float x = -((float)_time * 24f % cycle);
		_scannerCorporateHeaderLabel.Position = new Vector2(x, 0f);
		_scannerCorporateHeaderLabel.Size = new Vector2(width, 18f);
	}

	private void UpdateScannerClassifiedTicker()
	{
		if (_scannerClassifiedHeaderLabel == null)
		{
			return;
		}
		_scannerClassifiedHeaderLabel.Text = BuildTickerText("CLASSIFIED", "MARKET TICKER SECURE", false);
		float width = 940f;
		float cycle = 441.8f;
		float x = -(((float)_time * 21f + 120f) % cycle);
		_scannerClassifiedHeaderLabel.Position = new Vector2(x, 0f);
		_scannerClassifiedHeaderLabel.Size = new Vector2(width, 18f);
	}

	private void UpdateSearchCorporateTicker()
	{
		if (_searchCorporateHeaderLabel == null)
		{
			return;
		}
		_searchCorporateHeaderLabel.Text = BuildTickerText("QUAVARIA MARKET NINJA", "ITEM SEARCH RESTRICTED", true);
		float width = 900f;
		float cycle = 378f;
		float x = -((float)_time * 24f % cycle);
		_searchCorporateHeaderLabel.Position = new Vector2(x, 0f);
		_searchCorporateHeaderLabel.Size = new Vector2(width, 18f);
	}

	private void UpdateSearchClassifiedTicker()
	{
		if (_searchClassifiedHeaderLabel == null)
		{
			return;
		}
		_searchClassifiedHeaderLabel.Text = BuildTickerText("CLASSIFIED", "HUB HISTORY CHANNEL", false);
		float width = 900f;
		float cycle = 405f;
		float x = -(((float)_time * 21f + 120f) % cycle);
		_searchClassifiedHeaderLabel.Position = new Vector2(x, 0f);
		_searchClassifiedHeaderLabel.Size = new Vector2(width, 18f);
	}

	/// <summary>
	/// Builds the repeating ticker sentence. The tail shows a warning only while (int)(_time / 11)
	/// mod 3 is 1, which is one 11-second window in every 33. Otherwise it shows the nominal text.
	/// The right side picks its warning three slots after the left side.
	/// </summary>
	private string BuildTickerText(string primary, string secondary, bool leftSide)
	{
		string warning = _corporateWarnings[(int)((_time / 11.0 + (leftSide ? 0.0 : 3.0)) % _corporateWarnings.Length)];
		string tail = ((int)(_time / 11.0) % 3) == 1 ? warning : "ASSET COMPLIANCE NOMINAL";
		return $"{primary}   //   {secondary}   //   SECURE CHANNEL ACTIVE   //   {tail}   //   QUAVARIA MARKET NINJA   //   RESTRICTED ACCESS   //   ";
	}

	private void LayoutScanner(Vector2 size)
	{
		if (_scannerLayer == null)
		{
			return;
		}
		PlaceIn(_scannerLayer, "ScannerFrame", new Rect2(0f, 0f, size.X, size.Y));
		PlaceScannerTopChrome(size);

		// The three scanner panels share a top at 23.5% of the height and a height of 55.5%. Their
		// widths run left to right at 17.8%, 45.5% and 22% of the width.
		float panelTop = size.Y * 0.235f;
		float panelHeight = size.Y * 0.555f;
		Rect2 controlPanel = new(size.X * 0.056f, panelTop, size.X * 0.178f, panelHeight);
		Rect2 resultsPanel = new(size.X * 0.255f, panelTop, size.X * 0.455f, panelHeight);
		Rect2 trendPanel = new(size.X * 0.730f, panelTop, size.X * 0.220f, panelHeight);
		float commandY = size.Y * 0.825f;
		PlaceIn(_scannerLayer, "MarketControlPanel", controlPanel);
		PlaceIn(_scannerLayer, "MarketResultsPanel", resultsPanel);
		PlaceIn(_scannerLayer, "MarketTrendsPanel", trendPanel);
		LayoutMarketControlPanel(_scannerLayer.GetNodeOrNull<Panel>("MarketControlPanel"), controlPanel.Size);
		LayoutMarketResultsPanel(_scannerLayer.GetNodeOrNull<Panel>("MarketResultsPanel"), resultsPanel.Size);
		LayoutMarketTrendsPanel(_scannerLayer.GetNodeOrNull<Panel>("MarketTrendsPanel"), trendPanel.Size);
		// Filter and search overlays are laid out before the command buttons and status rects are
		// placed.
		LayoutMarketFilterLayer(size);
		LayoutMarketSearchLayer(size);
		PlaceIn(_scannerLayer, "FiltersCommand", new Rect2(size.X * 0.154f, commandY, size.X * 0.210f, 52f));
		PlaceIn(_scannerLayer, "RunScanCommand", new Rect2(size.X * 0.396f, commandY, size.X * 0.213f, 52f));
		PlaceIn(_scannerLayer, "ReturnHomeCommand", new Rect2(size.X * 0.638f, commandY, size.X * 0.213f, 52f));
		PlaceIn(_scannerLayer, "ScannerExitCommand", new Rect2(size.X * 0.062f, size.Y * 0.101f, size.X * 0.154f, size.Y * 0.063f));
		PlaceIn(_scannerLayer, "MarketSearchCommand", new Rect2(size.X * 0.780f, size.Y * 0.106f, size.X * 0.154f, size.Y * 0.052f));
		PlaceIn(_scannerLayer, "MarketCycleStatus", new Rect2(size.X * 0.396f, commandY - 24f, size.X * 0.213f, 20f));
		PlaceIn(_scannerLayer, "MarketStatusBar", new Rect2(size.X * 0.190f, size.Y - 42f, size.X * 0.585f, 22f));
		// Runs last, so overrides win over every rect computed above.
		ApplyLayoutOverrides();
	}

}
