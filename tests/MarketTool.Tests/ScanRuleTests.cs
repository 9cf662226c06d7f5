using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using Xunit;

/// <summary>The rules the scan rests on, through the scanner the program creates, on the stand-in's data.</summary>
public class ScanRuleTests
{
    /// <summary>
    /// Shared by every test in the class, so counters such as NotModifiedCount keep rising and are
    /// compared against a value read first.
    /// </summary>
    private static readonly EsiStandIn Server = EsiStandIn.Start(0, TestApp.DataDir);

    private static EsiMarketScanner NewScanner(out string databasePath)
    {
        Environment.SetEnvironmentVariable("ESI_BASE_URL", Server.BaseUrl + "latest/");
        databasePath = Path.Combine(Directory.CreateTempSubdirectory("market-scan-").FullName, "cache.sqlite3");
        return new EsiMarketScanner(databasePath);
    }

    [Fact]
    public async Task ProfitIsTheSpreadOnTheTradableQuantityLessSalesTaxHighestFirst()
    {
        var routes = await NewScanner(out _).ScanMajorMarketsAsync(1_000_000, true, _ => { });
        Assert.Equal(new[] { "PLEX", "Tritanium", "Megacyte" }, routes.Select(route => route.Item));
        var tritanium = routes[1];
        // Spread 5.20 - 4.00 = 1.20 on the smaller side, min(2,000,000, 1,500,000) = 1,500,000,
        // gives 1,800,000 gross; tax 0.036 x 5.20 x 1,500,000 = 280,800 leaves 1,519,200; buying
        // costs 4.00 x 1,500,000 = 6,000,000.
        Assert.Equal((4.00, 5.20), (tritanium.LowestSellPrice, tritanium.HighestBuyPrice));
        Assert.Equal((2_000_000L, 1_500_000L, 1_500_000L), (tritanium.SourceQuantityAvailable, tritanium.DestinationQuantityDemanded, tritanium.TradableQuantity));
        Assert.Equal(1_800_000, tritanium.GrossProfit, 3);
        Assert.Equal(0.036 * 5.20 * 1_500_000, tritanium.EstimatedSalesTax, 3);
        Assert.Equal(1_519_200, tritanium.ProfitAvailable, 3);
        Assert.Equal(6_000_000, tritanium.TotalPurchaseCost, 3);
        Assert.Equal("Jita IV - Moon 4 - Caldari Navy Assembly Plant", tritanium.SellLocation);
        Assert.Equal("Amarr VIII (Oris) - Emperor Family Academy", tritanium.BuyLocation);
    }

    [Fact]
    public async Task TheMinimumKeepsRoutesAtOrAboveItAndJumpsFollowTheShortestGateRoute()
    {
        var scanner = NewScanner(out _);
        var all = await scanner.ScanMajorMarketsAsync(0, true, _ => { });
        Assert.Equal(
            new[] { ("PLEX", 2), ("Tritanium", 3), ("Megacyte", 1), ("Rifter", 0), ("Pyerite", 3) },
            all.Select(route => (route.Item, route.RouteJumps)));
        // Passing the second route's exact profit as the minimum keeps that route, showing the
        // bound is inclusive.
        var atTritanium = await scanner.ScanMajorMarketsAsync(all[1].ProfitAvailable, true, _ => { });
        Assert.Equal(new[] { "PLEX", "Tritanium" }, atTritanium.Select(route => route.Item));
    }

    [Fact]
    public async Task CapitalShipsSoldInHighSecComeBackWithTheFilterOff()
    {
        var unfiltered = await NewScanner(out _).ScanMajorMarketsAsync(1_000_000, false, _ => { });
        Assert.Equal("Revelation", unfiltered[0].Item);
        Assert.Equal(138_800_000, unfiltered[0].ProfitAvailable, 3);
    }

    [Fact]
    public async Task AStalePageAnswered304KeepsTheStoredBodyAndGetsANewExpiry()
    {
        var scanner = NewScanner(out var databasePath);
        await scanner.ScanMajorMarketsAsync(1_000_000, true, _ => { });
        using (var connection = new SqliteConnection($"Data Source={databasePath}"))
        {
            connection.Open();
            using var command = connection.CreateCommand();
            // One cached orders page has its buy price rewritten from 5.2 to 5.6 and its expiry
            // moved to the past, so the next scan must revalidate it.
            command.CommandText = "update esi_cache set body = replace(body, $price, $stored), expires_utc = $expired where cache_key like $key";
            command.Parameters.AddWithValue("$price", "\"price\":5.2,");
            command.Parameters.AddWithValue("$stored", "\"price\":5.6,");
            command.Parameters.AddWithValue("$expired", "2000-01-01T00:00:00.0000000Z");
            command.Parameters.AddWithValue("$key", "markets/10000043/orders/%");
            Assert.Equal(1, command.ExecuteNonQuery());
        }

        var notModified = Server.NotModifiedCount;
        var routes = await scanner.ScanMajorMarketsAsync(1_000_000, true, _ => { });
        // The server answered 304 once, and the route shows the edited 5.6, which only the stored
        // body holds, so the body was kept rather than fetched again.
        Assert.Equal(notModified + 1, Server.NotModifiedCount);
        Assert.Equal(5.6, routes.Single(route => route.Item == "Tritanium").HighestBuyPrice);
        // The page counts as fresh again, so the 304 reply stored a new expiry.
        Assert.True(new EsiSqliteCache(databasePath).TryGetFreshPage("markets/10000043/orders/?order_type=all&page=1", out _, out _));
    }

    [Fact]
    public async Task HistoryKeepsTheLastNinetyDays()
    {
        Assert.Equal(6, (await NewScanner(out _).FetchNinetyDayHistoryAsync(10000002, 34)).Count);
    }
}
