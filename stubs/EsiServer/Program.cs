// Stand-in for the game's public API (ESI) and the update site: `EsiServer [port] [data folder]`
// serves both on 127.0.0.1 until it is stopped. Not the real service.
using System;
using System.Globalization;
using System.IO;
using System.Threading;

var port = args.Length > 0 ? int.Parse(args[0], CultureInfo.InvariantCulture) : 8089;
var dataDir = args.Length > 1 ? args[1] : Path.Combine(AppContext.BaseDirectory, "data");
using var server = EsiStandIn.Start(port, dataDir);
Console.WriteLine($"ESI stand-in on {server.BaseUrl}latest/ and the update site on {server.BaseUrl}version.json, data from {dataDir}");
Thread.Sleep(Timeout.Infinite);
