/*
 * Minimal item identity, a type ID and a name, compared by value as a record.
 */
namespace EveMarketNinja.Desktop.Services.Market;

public sealed record MarketItemSearchResult(int TypeId, string Name);
