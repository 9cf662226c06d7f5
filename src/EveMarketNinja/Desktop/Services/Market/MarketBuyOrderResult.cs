/*
 * Immutable record holding one buy order for an item, with its price, quantity, location, icon
 * path and update time.
 */
using System;

namespace EveMarketNinja.Desktop.Services.Market;

public sealed record MarketBuyOrderResult(
    int TypeId,
    string ItemName,
    double Price,
    long Quantity,
    string Station,
    string System,
    string Region,
    string Location,
    string IconFilePath,
    DateTimeOffset LastUpdated);
