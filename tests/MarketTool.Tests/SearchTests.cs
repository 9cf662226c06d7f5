/*
 * Tests the item search page reached from the scanner: exact, empty and partial queries, the
 * suggestion dropdown, picking a buy order row, switching the history hub, rerunning a recent
 * search and leaving the page. SearchPage opens the page in a fresh app. Search types a query,
 * presses Enter and polls the status bar for a given prefix, because lookups finish in the
 * background and the status bar signals when results are drawn.
 */
using Godot;
using Xunit;

public class SearchTests
{
    private static TestApp SearchPage()
    {
        var app = new TestApp();
        app.Run("click EnterScanner_HitTarget", "click MarketSearchCommand_HitTarget");
        return app;
    }

    /// <summary>
    /// The status is matched with StartsWith, so a caller can pass only the start of a longer
    /// status, such as one ending in the item name.
    /// </summary>
    private static void Search(TestApp app, string query, string status)
    {
        app.Run($"type MarketItemSearchInput {query}", "key Enter");
        app.Until(() => app.Drawn("MarketStatusBar").StartsWith(status));
    }

    [Fact]
    public void AnExactNameGivesTheTopBuyOrdersTheSelectedItemARecentSearchAndHistory()
    {
        var app = SearchPage();
        // The query is lower case but the panels show Tritanium, so names match regardless of
        // case.
        Search(app, "tritanium", "SYS.STATUS: 90D HISTORY READY");
        app.Frames(0.25);
        var orders = app.Drawn("MarketSearchResultsPanel");
        // Each of the five ranks pairs a hub with its position, and the panel also shows prices
        // with their regions.
        foreach (var rank in new[] { "Amarr | 1 |", "Hek | 2 |", "Rens | 3 |", "Dodixie | 4 |", "Jita | 5 |", "5.20 ISK | Domain", "3.90 ISK | The Forge" })
        {
            Assert.Contains(rank, orders);
        }

        // 3.80 ISK must not appear, so orders beyond those listed are left out.
        Assert.DoesNotContain("3.80 ISK", orders);
        // The selected panel starts on the top order, 5.20 ISK, which matches the first rank.
        Assert.Equal("Tritanium | TOP BUY ORDER | 5.20 ISK | QUANTITY | 1,500,000", app.Drawn("SelectedSearchItemPanel"));
        Assert.Equal("◇ | Tritanium", app.Drawn("RecentSearchesPanel"));
        Assert.StartsWith("THE FORGE // 90D AVG", app.Drawn("SearchPriceTrendGraph"));
    }

    [Fact]
    public void AnEmptyQueryAsksForANameAndAPartialNameGivesCloseMatches()
    {
        var app = SearchPage();
        // Enter on an empty box asks for a name instead of searching.
        app.Run("key Enter");
        app.Frames(0.25);
        Assert.Equal("SYS.STATUS: ITEM SEARCH // ENTER AN ITEM NAME", app.Drawn("MarketStatusBar"));

        Search(app, "xallo", "SYS.STATUS: ITEM SEARCH // CLOSE MATCHES");
        app.Frames(0.25);
        Assert.Equal("SELECT A CLOSE ITEM NAME FROM THE SEARCH LIST", app.Drawn("MarketSearchResultsPanel"));
        // Each close match appears as a Button named after the item, which the session can find by
        // name.
        Assert.True(app.Session.Find("Mexallon") is Button);
    }

    [Fact]
    public void TypingTwoLettersSuggestsItemsAndPickingOneSearchesIt()
    {
        var app = SearchPage();
        // Two letters are enough to open the dropdown, and the list holds two suggestions for
        // them.
        app.Run("type MarketItemSearchInput me");
        app.Until(() => app.Visible("SearchSuggestionDropdown"));
        Assert.Equal(2, app.Node<VBoxContainer>("SearchSuggestionList").GetChildCount());
        // Typing replaces the box text, so a single letter closes the dropdown again.
        app.Run("type MarketItemSearchInput m");
        Assert.False(app.Visible("SearchSuggestionDropdown"));

        app.Run("type MarketItemSearchInput meg");
        app.Until(() => app.Session.Find("Megacyte") is Button);
        // Clicking a suggestion fills the box with its name and searches without Enter.
        app.Run("click Megacyte");
        app.Until(() => app.Drawn("MarketStatusBar").StartsWith("SYS.STATUS: 90D HISTORY"));
        Assert.Equal("Megacyte", app.Node<LineEdit>("MarketItemSearchInput").Text);
        Assert.StartsWith("Megacyte | TOP BUY ORDER | 1,200 ISK", app.Drawn("SelectedSearchItemPanel"));
    }

    [Fact]
    public void SelectingABuyOrderRowShowsItAndSwitchingTheHubLoadsItsHistory()
    {
        var app = SearchPage();
        Search(app, "Tritanium", "SYS.STATUS: 90D HISTORY READY");
        // The click lands at a pixel position inside the panel and selects the 4.50 ISK order for
        // 900,000 instead of the top one.
        app.Run("click MarketSearchResultsPanel 200 166");
        app.Frames(0.25);
        Assert.StartsWith("Tritanium | TOP BUY ORDER | 4.50 ISK | QUANTITY | 900,000", app.Drawn("SelectedSearchItemPanel"));

        // Choosing index 1 on the hub selector loads Domain history, and the status bar ends with
        // the item and hub once it is ready.
        app.Run("select SearchHistoryHubSelector 1");
        app.Until(() => app.Drawn("MarketStatusBar") == "SYS.STATUS: 90D HISTORY READY // Tritanium // Domain");
        app.Frames(0.25);
        Assert.StartsWith("DOMAIN // 90D AVG", app.Drawn("SearchPriceTrendGraph"));
    }

    [Fact]
    public void ARecentSearchRunsAgain()
    {
        var app = SearchPage();
        Search(app, "Tritanium", "SYS.STATUS: 90D HISTORY READY");
        // The second wait matches a status ending in Megacyte, so the leftover status from the
        // first search cannot satisfy it.
        Search(app, "Megacyte", "SYS.STATUS: 90D HISTORY READY // Megacyte");
        app.Frames(0.25);
        Assert.Equal("◇ | Megacyte | ◇ | Tritanium", app.Drawn("RecentSearchesPanel"));
        // The click hits the second entry, Tritanium, and rerunning it moves that entry to the
        // front of the recent list.
        app.Run("click RecentSearchesPanel 60 36");
        app.Until(() => app.Drawn("SelectedSearchItemPanel").StartsWith("Tritanium"));
        Assert.Equal("Tritanium", app.Node<LineEdit>("MarketItemSearchInput").Text);
        app.Frames(0.25);
        Assert.Equal("◇ | Tritanium | ◇ | Megacyte", app.Drawn("RecentSearchesPanel"));
    }

    [Fact]
    public void BackGoesHomeAndRunClosesTheSearchPage()
    {
        var app = SearchPage();
        // Run leaves the search page for the scanner, while Back goes on to the access layer.
        app.Run("click MarketSearchRunCommand_HitTarget");
        Assert.False(app.Visible("MarketSearchLayer"));
        Assert.True(app.Visible("ScannerLayer"));
        app.Run("click MarketSearchCommand_HitTarget", "click MarketSearchBackCommand_HitTarget");
        Assert.False(app.Visible("ScannerLayer"));
        Assert.True(app.Visible("AccessLayer"));
    }
}
