/*
 * Declares two sealed, immutable records that carry market price data and compare by value; they
 * hold no logic.
 */
using System;

/// <summary>
/// Only the first seven values are required; the rest default, leaving quantities and costs at zero
/// and RouteJumps at -1.
/// </summary>
public sealed record MarketRoute(
    int TypeId,
    string Item,
    double LowestSellPrice,
    string SellLocation,
    double HighestBuyPrice,
    string BuyLocation,
    double ProfitAvailable,
    long SourceQuantityAvailable = 0,
    long DestinationQuantityDemanded = 0,
    long TradableQuantity = 0,
    int RouteJumps = -1,
    double TotalPurchaseCost = 0,
    double GrossProfit = 0,
    double EstimatedSalesTax = 0,
    DateTimeOffset? LastUpdated = null,
    string IconFilePath = "");

/// <summary>
/// All ten values are required.
/// </summary>
public sealed record MarketComparisonRow(
    int TypeId,
    string ItemName,
    string RegionName,
    double LowestSellPrice,
    long LowestSellQuantity,
    double HighestBuyPrice,
    long HighestBuyQuantity,
    double CurrentSpread,
    double NinetyDayAveragePrice,
    double NinetyDayAverageVolume);
