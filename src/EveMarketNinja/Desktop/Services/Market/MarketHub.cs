/*
 * Pairs a region ID with a display name; as a record, it compares by value.
 */
namespace EveMarketNinja.Desktop.Services.Market;

public sealed record MarketHub(int RegionId, string Name);
