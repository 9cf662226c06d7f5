/*
 * Drives the scanner screen through TestApp input commands and checks what its labels and drawn
 * nodes show. It covers a finished scan and its result bars, a scan against an unreachable ESI,
 * the route detail for a selected bar, the filter page and the hub ticker. A scan finishes in the
 * background, so tests poll with Until before asserting, then use Frames to let drawn text catch
 * up.
 */
using Godot;
using Xunit;

public class ScannerTests
{
    /// <summary>
    /// Enters the scanner, starts one scan and waits for the status label to report completion, so
    /// callers begin with results already listed.
    /// </summary>
    private static TestApp ScannedApp()
    {
        var app = new TestApp();
        app.Run("click EnterScanner_HitTarget", "click RunScanCommand_HitTarget");
        // Until steps short frames for up to 20 seconds, which waits on the background scan
        // instead of a fixed frame count.
        app.Until(() => app.Node<Label>("MarketScanStatus").Text.StartsWith("SCAN COMPLETE"));
        return app;
    }

    [Fact]
    public void RunScanListsTheRoutesCountsThemAndWaitsOutTheCooldown()
    {
        var app = ScannedApp();
        Assert.Equal("SCAN COMPLETE // 3 DIRECT ROUTES ABOVE 1.0M ISK", app.Node<Label>("MarketScanStatus").Text);
        Assert.Equal(3, app.Node<VBoxContainer>("MarketResultsList").GetChildCount());
        // One quarter-second frame lets the result bars and cycle status redraw before their drawn
        // text is read.
        app.Frames(0.25);
        Assert.Equal("4,000,000 ISK  4,250,000 ISK | PLEX | 19.4M ISK | Jita IV - Moon 4 ...  Hek VIII - Moon 1... | 2 JUMPS", app.Drawn("MarketResultBar_0"));
        Assert.Equal("SCAN COMPLETE // NEXT S...", app.Drawn("MarketCycleStatus"));

        // Running again straight after a scan does not start a new one: the status bar reports the
        // cooldown instead.
        app.Run("click RunScanCommand_HitTarget");
        app.Frames(0.25);
        Assert.StartsWith("SYS.STATUS: SCAN COOLDOWN // NEXT FULL SCAN IN 0", app.Drawn("MarketStatusBar"));
    }

    [Fact]
    public void AnUnreachableEsiGivesScanFailed()
    {
        // ESI points at a local address with nothing serving, so the scan's request fails.
        var app = new TestApp(esiBaseUrl: "http://127.0.0.1:9/latest/");
        app.Run("click EnterScanner_HitTarget", "click RunScanCommand_HitTarget");
        app.Until(() => app.Node<Label>("MarketScanStatus").Text.StartsWith("SCAN FAILED // "));
        // A failed scan leaves the cycle ready instead of waiting out a cooldown.
        Assert.StartsWith("SCAN CYCLE: READY", app.Drawn("MarketCycleStatus"));
    }

    [Fact]
    public void SelectingAResultBarFillsTheRouteDetail()
    {
        var app = ScannedApp();
        // Result bars are named by index, so bar 1 is the second route listed.
        app.Run("click MarketResultBar_1");
        app.Frames(0.25);
        var detail = app.Drawn("MarketRouteDetail");
        Assert.Contains("Tritanium | SEARCH NAME: Tritanium | ROUTE: 3 JUMPS", detail);
        Assert.Contains("SELL QTY: 2,000,000", detail);
        Assert.Contains("TRADABLE QTY: 1,500,000 | NET PROFIT: 1.5M ISK", detail);
        Assert.StartsWith("SYS.STATUS: SELECTED: Tritanium // 3 JUMPS", app.Drawn("MarketStatusBar"));
    }

    [Fact]
    public void FiltersTakeANonNumericMinimumAsZeroRescanOnEnterAndReportTheCapitalFilter()
    {
        var app = new TestApp();
        app.Run("click EnterScanner_HitTarget", "click FiltersCommand_HitTarget");
        Assert.True(app.Visible("MarketFilterPage"));
        // The minimum becomes zero when its text is not a number, and Enter rescans, which raises
        // the count from 3 routes to 5.
        app.Run("type MinimumProfitInput lots", "key Enter");
        app.Until(() => app.Node<Label>("MarketScanStatus").Text.StartsWith("SCAN COMPLETE"));
        Assert.Equal("SCAN COMPLETE // 5 DIRECT ROUTES ABOVE 0 ISK", app.Node<Label>("MarketScanStatus").Text);

        app.Run("click ExcludeHighSecCapitalToggle");
        app.Frames(0.25);
        // The toggle's own text shows the new state, and the status bar says capital ship listings
        // are now included.
        Assert.Equal("OFF", app.Node<CheckButton>("ExcludeHighSecCapitalToggle").Text);
        Assert.Equal("SYS.STATUS: FILTER OFF // HIGH-SEC CAPITAL SHIP LISTINGS INCLUDED", app.Drawn("MarketStatusBar"));

        // Both Apply and Close hide the filter page.
        app.Run("click ApplyFiltersCommand_HitTarget");
        Assert.False(app.Visible("MarketFilterPage"));
        app.Run("click FiltersCommand_HitTarget", "click CloseFiltersCommand_HitTarget");
        Assert.False(app.Visible("MarketFilterPage"));
    }

    [Fact]
    public void TheTickerShowsQuotesPerHub()
    {
        var app = new TestApp();
        app.Run("click EnterScanner_HitTarget");
        app.Until(() => app.Drawn("MarketTicker").Contains("MARKET TAPE // The Forge PLEX"));
        Assert.Contains("The Forge PLEX  SELL 4.00M  BUY 3.95M  VOL 800  |  Domain PLEX  SELL 4.10M  BUY NO BUY  VOL 300", app.Drawn("MarketTicker"));
    }
}
