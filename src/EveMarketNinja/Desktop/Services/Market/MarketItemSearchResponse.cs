using System.Collections.Generic;

namespace EveMarketNinja.Desktop.Services.Market;

/// <summary>
/// Bundles a search query with its matching buy orders and suggested items, both as read-only
/// lists.
/// </summary>
public sealed record MarketItemSearchResponse(
    string Query,
    IReadOnlyList<MarketBuyOrderResult> BuyOrders,
    IReadOnlyList<MarketItemSearchResult> Suggestions);
