/*
 * Immutable quote for one item in one market: lowest sell price, highest buy price, and their
 * quantities.
 */
namespace EveMarketNinja.Desktop.Services.Market;

public sealed record MarketTickerQuote(
    int TypeId,
    string ItemName,
    string MarketName,
    double LowestSellPrice,
    double HighestBuyPrice,
    long SellQuantity,
    long BuyQuantity)
{
}
