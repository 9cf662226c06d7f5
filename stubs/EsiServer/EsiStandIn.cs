// Stand-in for the game's public API (ESI) and the program's update site: a small HTTP server on
// 127.0.0.1 that computes every answer from the data files in its folder (universe.json,
// orders.json, history.json, update/). GETs carry ETag and Expires and answer 304 to a matching
// If-None-Match; order lists are paged with X-Pages. Not the real service.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

public sealed class EsiStandIn : IDisposable
{
    /// <summary>Small pages, so that a client has to follow X-Pages.</summary>
    public const int PageSize = 10;

    private readonly HttpListener _listener = new();
    private readonly string _dataDir;
    private int _notModified;

    private EsiStandIn(int port, string dataDir)
    {
        Port = port;
        _dataDir = dataDir;
        _listener.Prefixes.Add(BaseUrl);
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    public int Port { get; }
    public string BaseUrl => $"http://127.0.0.1:{Port}/";

    /// <summary>How many GETs were answered 304 Not Modified.</summary>
    public int NotModifiedCount => _notModified;

    /// <summary>Port 0 takes a free port.</summary>
    public static EsiStandIn Start(int port, string dataDir)
    {
        if (port == 0)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }

        return new EsiStandIn(port, dataDir);
    }

    public void Dispose()
    {
        _listener.Close();
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception) when (!_listener.IsListening)
            {
                return;
            }

            _ = Task.Run(() => Handle(context));
        }
    }

    private void Handle(HttpListenerContext context)
    {
        var request = context.Request;
        var response = context.Response;
        try
        {
            using var reader = new StreamReader(request.InputStream);
            var answer = Answer(request.HttpMethod, request.Url!, reader.ReadToEnd());
            response.StatusCode = answer.Status;
            if (answer.Pages > 0)
            {
                response.Headers["X-Pages"] = answer.Pages.ToString(CultureInfo.InvariantCulture);
            }

            if (request.HttpMethod == "GET" && answer.Status == 200)
            {
                var etag = "\"" + Convert.ToHexString(SHA256.HashData(answer.Body))[..16].ToLowerInvariant() + "\"";
                response.Headers["ETag"] = etag;
                response.Headers["Expires"] = DateTimeOffset.UtcNow.AddMinutes(5).ToString("R", CultureInfo.InvariantCulture);
                if (request.Headers["If-None-Match"] == etag)
                {
                    Interlocked.Increment(ref _notModified);
                    response.StatusCode = 304;
                    response.Close();
                    return;
                }
            }

            response.ContentType = answer.ContentType;
            response.OutputStream.Write(answer.Body);
        }
        catch (Exception ex)
        {
            response.StatusCode = 500;
            response.OutputStream.Write(Encoding.UTF8.GetBytes(Error(ex.Message)));
        }

        response.Close();
    }

    private (int Status, byte[] Body, string ContentType, int Pages) Answer(string method, Uri url, string requestBody)
    {
        var path = url.AbsolutePath.Trim('/').Split('/', StringSplitOptions.RemoveEmptyEntries);
        var query = url.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries)
            .Select(pair => pair.Split('=', 2))
            .ToDictionary(pair => pair[0], pair => pair.Length > 1 ? Uri.UnescapeDataString(pair[1]) : "");
        if (path is ["version.json"])
        {
            return Json(Manifest(url));
        }

        if (path is ["packages", _])
        {
            return (200, Package(), "application/zip", 0);
        }

        if (path.Length > 0 && path[0] == "latest")
        {
            path = path[1..];
        }

        var universe = Load("universe.json") ?? new JsonObject();
        switch (method, path)
        {
            case ("GET", ["markets", var region, "orders"]):
                var orders = Orders(universe)
                    .Where(order => (int)order["region_id"]! == int.Parse(region, CultureInfo.InvariantCulture))
                    .Where(order => !query.TryGetValue("type_id", out var typeId) || (int)order["type_id"]! == int.Parse(typeId, CultureInfo.InvariantCulture))
                    .Where(order => query.GetValueOrDefault("order_type", "all") switch
                    {
                        "buy" => (bool)order["is_buy_order"]!,
                        "sell" => !(bool)order["is_buy_order"]!,
                        _ => true
                    })
                    .Select(order =>
                    {
                        order.Remove("region_id");
                        return (JsonNode)order;
                    });
                return Page(orders, query);
            case ("GET", ["markets", var region, "types"]):
                var typeIds = Orders(universe)
                    .Where(order => (int)order["region_id"]! == int.Parse(region, CultureInfo.InvariantCulture))
                    .Select(order => (int)order["type_id"]!)
                    .Distinct()
                    .Order()
                    .Select(typeId => (JsonNode)JsonValue.Create(typeId));
                return Page(typeIds, query);
            case ("GET", ["markets", var region, "history"]):
                var today = DateTime.UtcNow.Date;
                var days = (Load("history.json")?.AsArray() ?? new JsonArray())
                    .Where(entry => (int)entry!["region_id"]! == int.Parse(region, CultureInfo.InvariantCulture) && (int)entry["type_id"]! == int.Parse(query["type_id"], CultureInfo.InvariantCulture))
                    .SelectMany(entry => entry!["days"]!.AsArray())
                    .Select(day => new JsonObject
                    {
                        ["date"] = today.AddDays(-(int)day!["days_ago"]!).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
                        ["average"] = (double)day["average"]!,
                        ["highest"] = (double)day["highest"]!,
                        ["lowest"] = (double)day["lowest"]!,
                        ["order_count"] = (long)day["order_count"]!,
                        ["volume"] = (long)day["volume"]!
                    })
                    .OrderBy(day => (string)day["date"]!);
                return Json(new JsonArray(days.ToArray<JsonNode>()));
            case ("GET", ["universe", "types", var id]):
                return Single(universe, "types", "type_id", id);
            case ("GET", ["universe", "groups", var id]):
                return Single(universe, "groups", "group_id", id);
            case ("GET", ["universe", "systems", var id]):
                return Single(universe, "systems", "system_id", id);
            // The route is always the fewest jumps. The flag and avoid query parameters are
            // ignored here, while ESI picks the secure route unless told otherwise.
            case ("GET", ["route", var origin, var destination]):
                var route = Route(universe, int.Parse(origin, CultureInfo.InvariantCulture), int.Parse(destination, CultureInfo.InvariantCulture));
                return route is null ? NotFound("No route found") : Json(new JsonArray(route.Select(id => (JsonNode)JsonValue.Create(id)).ToArray()));
            case ("POST", ["universe", "names"]):
                var named = Named(universe).ToList();
                var names = new JsonArray();
                foreach (var id in JsonSerializer.Deserialize<long[]>(requestBody)!.Distinct())
                {
                    var match = named.FirstOrDefault(entry => entry.Id == id);
                    if (match.Name is null)
                    {
                        return NotFound("Ensure all IDs are valid before resolving");
                    }

                    names.Add(new JsonObject { ["id"] = id, ["name"] = match.Name, ["category"] = match.Category });
                }

                return Json(names);
            case ("POST", ["universe", "ids"]):
                var wanted = JsonSerializer.Deserialize<string[]>(requestBody)!;
                var ids = new JsonObject();
                foreach (var group in Named(universe).Where(entry => wanted.Contains(entry.Name, StringComparer.OrdinalIgnoreCase)).GroupBy(entry => entry.Category))
                {
                    ids[group.Key + "s"] = new JsonArray(group.Select(entry => (JsonNode)new JsonObject { ["id"] = entry.Id, ["name"] = entry.Name }).ToArray());
                }

                return Json(ids);
            default:
                return NotFound("Requested page does not exist!");
        }
    }

    /// <summary>Orders with the system and region of their station added.</summary>
    private IEnumerable<JsonObject> Orders(JsonNode universe)
    {
        var stations = universe["stations"]?.AsArray() ?? new JsonArray();
        var systems = universe["systems"]?.AsArray() ?? new JsonArray();
        foreach (var order in (Load("orders.json")?.AsArray() ?? new JsonArray()).Select(order => order!.AsObject()))
        {
            var station = stations.First(entry => (long)entry!["station_id"]! == (long)order["location_id"]!)!;
            var system = systems.First(entry => (int)entry!["system_id"]! == (int)station["system_id"]!)!;
            var copy = order.DeepClone().AsObject();
            copy["system_id"] = (int)station["system_id"]!;
            copy["region_id"] = (int)system["region_id"]!;
            yield return copy;
        }
    }

    /// <summary>Regions, systems, stations and item types by id, with ESI's category names.</summary>
    private static IEnumerable<(long Id, string Name, string Category)> Named(JsonNode universe)
    {
        foreach (var (list, key, category) in new[] { ("regions", "region_id", "region"), ("systems", "system_id", "solar_system"), ("stations", "station_id", "station"), ("types", "type_id", "inventory_type") })
        {
            foreach (var entry in universe[list]?.AsArray() ?? new JsonArray())
            {
                yield return ((long)entry![key]!, (string)entry["name"]!, category);
            }
        }
    }

    /// <summary>The shortest gate path, both ends included, found breadth first.</summary>
    private static List<int> Route(JsonNode universe, int origin, int destination)
    {
        var gates = (universe["gates"]?.AsArray() ?? new JsonArray()).Select(gate => ((int)gate![0]!, (int)gate[1]!)).ToList();
        var previous = new Dictionary<int, int> { [origin] = origin };
        var queue = new Queue<int>(new[] { origin });
        while (queue.Count > 0)
        {
            var system = queue.Dequeue();
            if (system == destination)
            {
                var path = new List<int> { system };
                while (path[0] != origin)
                {
                    path.Insert(0, previous[path[0]]);
                }

                return path;
            }

            foreach (var next in gates.Where(gate => gate.Item1 == system).Select(gate => gate.Item2)
                .Concat(gates.Where(gate => gate.Item2 == system).Select(gate => gate.Item1)))
            {
                if (previous.TryAdd(next, system))
                {
                    queue.Enqueue(next);
                }
            }
        }

        return null;
    }

    /// <summary>
    /// update/manifest.json as stored, with the URL and SHA-256 of the package built from the
    /// folder it names; a sha256 the file gives itself is kept.
    /// </summary>
    private JsonNode Manifest(Uri url)
    {
        var manifest = Load("update/manifest.json") ?? new JsonObject();
        if (manifest["package"] is not null)
        {
            manifest["downloadUrl"] = $"http://{url.Authority}/packages/MarketTool-{manifest["version"]}.zip";
            manifest["sha256"] ??= Convert.ToHexString(SHA256.HashData(Package())).ToLowerInvariant();
            manifest.AsObject().Remove("package");
        }

        return manifest;
    }

    /// <summary>A zip of the package folder, entries in name order with a fixed time, so the same files give the same bytes.</summary>
    private byte[] Package()
    {
        var folder = Path.Combine(_dataDir, "update", (string)Load("update/manifest.json")?["package"] ?? "package");
        using var stream = new MemoryStream();
        using (var zip = new ZipArchive(stream, ZipArchiveMode.Create))
        {
            foreach (var file in Directory.GetFiles(folder, "*", SearchOption.AllDirectories).Order(StringComparer.Ordinal))
            {
                var entry = zip.CreateEntry(Path.GetRelativePath(folder, file).Replace('\\', '/'));
                entry.LastWriteTime = new DateTimeOffset(2026, 1, 1, 0, 0, 0, TimeSpan.Zero);
                using var content = entry.Open();
                content.Write(File.ReadAllBytes(file));
            }
        }

        return stream.ToArray();
    }

    private JsonNode Load(string name)
    {
        var file = Path.Combine(_dataDir, name);
        return File.Exists(file) ? JsonNode.Parse(File.ReadAllText(file)) : null;
    }

    private static (int, byte[], string, int) Page(IEnumerable<JsonNode> items, Dictionary<string, string> query)
    {
        var all = items.ToList();
        var pages = Math.Max(1, (all.Count + PageSize - 1) / PageSize);
        var page = int.Parse(query.GetValueOrDefault("page", "1"), CultureInfo.InvariantCulture);
        if (page < 1 || page > pages)
        {
            return NotFound("Requested page does not exist!");
        }

        var answer = Json(new JsonArray(all.Skip((page - 1) * PageSize).Take(PageSize).Select(item => item!.DeepClone()).ToArray()));
        return (answer.Item1, answer.Item2, answer.Item3, pages);
    }

    private static (int, byte[], string, int) Single(JsonNode universe, string list, string key, string id)
    {
        var entry = (universe[list]?.AsArray() ?? new JsonArray()).FirstOrDefault(entry => (long)entry![key]! == long.Parse(id, CultureInfo.InvariantCulture));
        return entry is null ? NotFound($"{list[..^1]} not found") : Json(entry.DeepClone());
    }

    private static (int, byte[], string, int) Json(JsonNode node) => (200, Encoding.UTF8.GetBytes(node.ToJsonString()), "application/json; charset=utf-8", 0);

    private static (int, byte[], string, int) NotFound(string message) => (404, Encoding.UTF8.GetBytes(Error(message)), "application/json; charset=utf-8", 0);

    private static string Error(string message) => new JsonObject { ["error"] = message }.ToJsonString();
}
