/*
 * Static durations of five minutes, three minutes and four hours, plus one shared HTTP client, for
 * the Main control.
 */
using System;
using Godot;

public partial class Main : Control
{
	private static readonly TimeSpan ScanCooldown = TimeSpan.FromMinutes(5);
	private static readonly TimeSpan MarketTickerRefresh = TimeSpan.FromMinutes(3);
	private static readonly TimeSpan UpdateCheckInterval = TimeSpan.FromHours(4);
	/// <summary>
	/// Static, so every Main instance shares this client.
	/// </summary>
	private static readonly System.Net.Http.HttpClient UpdateHttp = new()
	{
		Timeout = TimeSpan.FromSeconds(12)
	};
}
