/*
 * Immutable record of one date's market figures: average, highest and lowest price, plus volume.
 */
using System;

namespace EveMarketNinja.Desktop.Services.Market;

public sealed record MarketHistoryPoint(
    DateOnly Date,
    double Average,
    double Highest,
    double Lowest,
    long Volume);
