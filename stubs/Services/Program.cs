// Stand-in for every remote host the program calls: licence and account manager, store backend,
// traffic schedule, parking, SimBrief, METAR (per airport and the bulk gzip XML), speech (Speech.cs) and
// the map viewer on localhost:41717. One local program on 127.0.0.1. The UnityWebRequest stand-in sends
// https://HOST[:PORT]/PATH?Q to $UNITY_WEB_REDIRECT/HOST/PATH?Q, so each route starts with the real
// host name. Answers are computed from the request and the files in $SERVICES_DATA.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

static class Services
{
    static string data;
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    const string Store = "https://lm.store-backend.example";
    static readonly ConcurrentDictionary<string, ConcurrentDictionary<string, bool>> owned = new();
    static readonly ConcurrentDictionary<string, JsonObject> orders = new();
    static readonly ConcurrentDictionary<string, JsonNode> mapAircraft = new();
    static int orderCount;

    static void Main(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        data = Environment.GetEnvironmentVariable("SERVICES_DATA") is { Length: > 0 } d ? d
            : Directory.Exists(Path.Combine(Here(), "data")) ? Path.Combine(Here(), "data") : Path.Combine(AppContext.BaseDirectory, "../../../data");
        // Bound on 127.0.0.1 only, whatever host the URLs name; the map viewer's port is always added.
        string urls = builder.Configuration["urls"] ?? Environment.GetEnvironmentVariable("SERVICES_URL") ?? "http://127.0.0.1:5080";
        int mapPort = new Uri(Environment.GetEnvironmentVariable("SERVICES_MAP_URL") ?? "http://127.0.0.1:41717").Port;
        var ports = urls.Split(';', StringSplitOptions.RemoveEmptyEntries).Select(u => new Uri(u.Trim()).Port).Append(mapPort).Distinct();
        builder.WebHost.UseUrls(ports.Select(p => "http://127.0.0.1:" + p).ToArray());
        builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
        builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.PropertyNamingPolicy = null);
        var app = builder.Build();
        Console.WriteLine("services: data folder " + Path.GetFullPath(data));

        // The map viewer's own port answers at its root, as /localhost/... does on the main port.
        app.Use(async (c, next) =>
        {
            if (c.Connection.LocalPort == mapPort) c.Request.Path = "/localhost" + c.Request.Path;
            await next();
            Console.WriteLine($"services: {c.Request.Method} {c.Request.Path}{c.Request.QueryString} -> {c.Response.StatusCode}");
        });
        app.UseRouting();

        // Licence and account manager: every call is refused, so no session is ever handed out.
        foreach (var host in new[] { "lm.license-server.example", "pg.license-server.example", "lm.torrilio.example", "db.torrilio.example" })
            app.Map($"/{host}/{{**path}}", async (HttpContext c, string path) =>
            {
                string raw = await new StreamReader(c.Request.Body).ReadToEndAsync() + c.Request.QueryString;
                string who = new[] { "user_name", "user_email", "email", "session_id", "session" }
                    .Select(k => Regex.Match(raw, $@"\b{k}""?\s*[:=]\s*""?([^""&,}}]+)").Groups[1].Value).FirstOrDefault(v => v != "") ?? "anonymous";
                return Results.Text($"Refused: {Regex.Replace(path, "^.*?v1/", "")} for '{who}'. This licence server stand-in lets no account in.", statusCode: 401);
            });

        // Store backend: version list and packages from data/updates/<version_class>/<version>/.
        app.MapGet("/lm.store-backend.example/lm/api/v1/signatures_by_class", (string version_class) =>
        {
            string dir = Safe(version_class) ? Path.Combine(data, "updates", version_class) : null;
            if (dir == null || !Directory.Exists(dir)) return Results.Text($"No versions for class '{version_class}'", statusCode: 404);
            var versions = Directory.GetDirectories(dir).Select(Path.GetFileName)
                .OrderByDescending(v => Version.TryParse(v, out var x) ? x : new Version()).ThenByDescending(v => v, StringComparer.Ordinal);
            return Results.Json(new
            {
                versions = versions.Select(v => new
                {
                    version = v, signature = Convert.ToHexStringLower(MD5.HashData(Zip(Path.Combine(dir, v)))),
                    download_url = $"{Store}/lm/api/v1/package?version_class={Uri.EscapeDataString(version_class)}&version={Uri.EscapeDataString(v)}",
                    version_class,
                }).ToArray()
            });
        });
        app.MapGet("/lm.store-backend.example/lm/api/v1/package", (string version_class, string version) =>
        {
            string dir = Safe(version_class) && Safe(version) ? Path.Combine(data, "updates", version_class, version) : null;
            return dir != null && Directory.Exists(dir) ? Results.Bytes(Zip(dir), "application/zip", version + ".zip") : Results.Text("No such package", statusCode: 404);
        });

        // Billing: orders are made and stay unpaid; nothing that src calls marks a product owned.
        app.MapPost("/lm.store-backend.example/cc/api/v1/ppp", async (HttpRequest r) =>
            NewOrder(await Body(r), "PAYID-") is { } o ? Results.Text($"{Store}/cc/pay/{o["intent_id"]}") : UnknownProduct());
        app.MapPost("/lm.store-backend.example/cc/api/v1/create_batc_intent", async (HttpRequest r) =>
            NewOrder(await Body(r), "pi_") is { } o ? Results.Json(o) : UnknownProduct());
        app.MapPost("/lm.store-backend.example/cc/api/v1/create_batc_checkout", async (HttpRequest r) =>
            orders.TryGetValue(Str(await Body(r), "intent_id"), out var o) ? Results.Text($"{Store}/cc/pay/{o["intent_id"]}") : Results.Text("Unknown payment intent", statusCode: 404));
        app.MapGet("/lm.store-backend.example/cc/pay/{id}", (string id) => orders.TryGetValue(id, out var o)
            ? Results.Text($"Order {id}: {o["name"]} ({o["product_id"]}), {o["amount"]} {o["currency_code"]}, session {o["session_id"]}: {o["status"]}. This store stand-in takes no payment.")
            : Results.Text("Unknown order", statusCode: 404));
        // Products owned by a session id (RemoteServerConnectionManager), with the purchase confirmations not yet viewed.
        app.MapPost("/lm.store-backend.example/cc/api/v1/products_owned", async (HttpRequest r) =>
        {
            var mine = Owned(Str(await Body(r), "session_id"));
            return Results.Json(new { owned_products = mine.Keys.Order().ToArray(), product_confirmations = mine.Where(p => p.Value).Select(p => p.Key).Order().ToArray() });
        });
        app.MapPost("/lm.store-backend.example/cc/api/v1/product_viewed", async (HttpRequest r) =>
        {
            var b = await Body(r);
            return Owned(Str(b, "session_id")).TryUpdate(Str(b, "product_id"), false, true) ? Results.Text("viewed") : Results.Text("No confirmation pending", statusCode: 404);
        });
        // Test-only (nothing in src calls it): set a product owned by a session id (with confirm=true, also a
        // confirmation pending), or no longer owned; each answers the products owned.
        app.MapPost("/_test/owned", (string user, string product, bool? confirm) =>
        {
            if (string.IsNullOrEmpty(user) || string.IsNullOrEmpty(product)) return Results.Text("user and product are needed", statusCode: 400);
            Owned(user)[product] = confirm == true;
            return Results.Text(string.Join(",", Owned(user).Keys.Order()));
        });
        app.MapDelete("/_test/owned", (string user, string product) => { Owned(user).TryRemove(product ?? "", out _); return Results.Text(string.Join(",", Owned(user).Keys.Order())); });
        app.MapGet("/_test/owned", (string user) => Results.Text(string.Join(",", Owned(user).Keys.Order())));

        // Traffic schedule: flights whose departure-to-arrival span meets [low_end, high_end] (seconds of the week).
        app.MapPost("/ds.traffic-data.example/ds/api/v1/range", async (HttpRequest r) =>
        {
            var b = await Body(r);
            double lo = Num(b, "low_end"), hi = Num(b, "high_end");
            return Results.Json(Csv("schedule.csv").Where(f =>
            {
                double o = Convert.ToDouble(f["OrigZuluSecs"]), d = Convert.ToDouble(f["DestZuluSecs"]);
                return o <= d ? o <= hi && d >= lo : o <= hi || d >= lo; // o > d: across the end of the week
            }).ToList());
        });

        // Parking: positions at icao for the operator and type (an empty or * cell matches any).
        app.MapPost("/ds.parking-service.example/ds/api/v1/parking", async (HttpRequest r) =>
        {
            var b = await Body(r);
            bool Match(Dictionary<string, object> p, string k) => p[k] is string s && (s is "" or "*" || s.Equals(Str(b, k), StringComparison.OrdinalIgnoreCase));
            return Results.Json(Csv("parking.csv", false).Where(p => Match(p, "icao") && Match(p, "operator") && Match(p, "type"))
                .Select(p => new { OrigLat = p["lat"], OrigLon = p["lon"] }).ToList());
        });

        // SimBrief: the latest flight plan of a pilot id, data/simbrief/<userid>.json.
        app.MapGet("/www.simbrief.com/api/xml.fetcher.php", (HttpRequest r) =>
        {
            // Only userid is read, and the stored file is always answered as JSON, whereas
            // SimBrief answers XML unless json=1 is passed.
            string id = r.Query["userid"], file = Path.Combine(data, "simbrief", id + ".json");
            return id?.All(char.IsAsciiDigit) == true && id != "" && File.Exists(file)
                ? Results.Text(File.ReadAllText(file), "application/json")
                : Results.Json(new { fetch = new { status = "Error: Unknown UserID" } }, statusCode: 400);
        });

        // METAR: data/metars.txt, one report a line; per airport as text, all of them as the bulk gzip XML.
        app.MapGet("/metar.vatsim.net/{icao}", (string icao) =>
            Metars().FirstOrDefault(m => m.Station.Equals(icao, StringComparison.OrdinalIgnoreCase)) is { Raw: { } raw } ? Results.Text(raw) : Results.Text("", statusCode: 404));
        app.MapGet("/aviationweather.gov/data/cache/metars.cache.xml.gz", () =>
        {
            var list = Metars();
            // Each METAR element carries only raw_text, station_id and flight_category.
            // aviationweather.gov's cache file also gives observation time, position, wind,
            // temperature and more for each report.
            var doc = new XElement("response", new XElement("data", new XAttribute("num_results", list.Count), list.Select(m => new XElement("METAR",
                new XElement("raw_text", m.Raw), new XElement("station_id", m.Station), new XElement("flight_category", Category(m.Raw))))));
            var ms = new MemoryStream();
            using (var gz = new GZipStream(ms, CompressionLevel.Optimal, true)) using (var w = new StreamWriter(gz, new UTF8Encoding(false))) w.Write(doc.ToString());
            return Results.Bytes(ms.ToArray(), "application/x-gzip");
        });

        // Map viewer (localhost:41717): keeps the aircraft it is sent, by callsign, and logs them.
        var map = app.MapGroup("/localhost");
        map.MapGet("/ping", () => Results.Text($"map viewer: {mapAircraft.Count} aircraft"));
        map.MapGet("/aircraft", () => Results.Json(mapAircraft.Values.ToList()));
        map.MapPost("/aircraft", async (HttpRequest r) =>
        {
            if (await Body(r, true) is not JsonArray list) return Results.Text("Expected a JSON array of aircraft", statusCode: 400);
            foreach (var a in list) mapAircraft[Str(a, "callsign")] = a.DeepClone();
            Console.WriteLine($"map viewer: {list.Count} received, {mapAircraft.Count} kept: " + string.Join("; ",
                list.Select(a => $"{Str(a, "callsign")} {Str(a, "type")} {Str(a, "lat")},{Str(a, "lon")} {Str(a, "alt")}ft {Str(a, "state")}")));
            return Results.Text($"{list.Count} received, {mapAircraft.Count} kept");
        });
        map.MapGet("/clear", (HttpRequest r) =>
        {
            string callsign = r.Query["callsign"];
            bool gone = callsign != null && mapAircraft.TryRemove(callsign, out _);
            Console.WriteLine($"map viewer: clear {callsign}: {(gone ? "removed" : "not kept")}, {mapAircraft.Count} kept");
            return Results.Text((gone ? "removed " : "not kept: ") + callsign);
        });
        map.MapGet("/clearall", () =>
        {
            int n = mapAircraft.Count;
            mapAircraft.Clear();
            Console.WriteLine($"map viewer: clear all ({n} removed)");
            return Results.Text($"removed {n}");
        });

        Speech.Map(app);
        app.Run();
    }

    static string Here([CallerFilePath] string p = "") => Path.GetDirectoryName(p);
    static bool Safe(string name) => !string.IsNullOrEmpty(name) && name.IndexOfAny(new[] { '/', '\\' }) < 0 && name != "..";
    static ConcurrentDictionary<string, bool> Owned(string user) => owned.GetOrAdd(user ?? "", _ => new());

    static async Task<JsonNode> Body(HttpRequest r, bool any = false)
    {
        try { var n = JsonNode.Parse(await new StreamReader(r.Body).ReadToEndAsync()); return any || n is JsonObject ? n : new JsonObject(); }
        catch (Exception) { return any ? null : new JsonObject(); }
    }
    static string Str(JsonNode n, string key) => n is JsonObject o && o[key] is { } v ? (v is JsonValue jv && jv.TryGetValue(out string s) ? s : v.ToJsonString()) : "";
    static double Num(JsonNode n, string key) => double.TryParse(Str(n, key), NumberStyles.Float, Inv, out var d) ? d : 0;

    // An order for a known product (data/products.csv), kept unpaid.
    static JsonObject NewOrder(JsonNode b, string prefix)
    {
        var p = Csv("products.csv", false).FirstOrDefault(x => (string)x["id"] == Str(b, "product_id"));
        if (p == null) return null;
        string id = prefix + Interlocked.Increment(ref orderCount).ToString("D6", Inv);
        return orders[id] = new JsonObject
        {
            ["intent_id"] = id, ["product_id"] = Str(b, "product_id"), ["name"] = (string)p["name"], ["session_id"] = Str(b, "session_id"),
            ["amount"] = (string)p["price"], ["currency_code"] = Str(b, "currency_code") is { Length: > 0 } c ? c : "USD", ["status"] = "unpaid",
        };
    }
    static IResult UnknownProduct() => Results.Text("Unknown product", statusCode: 404);

    // A CSV file of data/ with a header line; '#' lines are comments. Numbers become numbers if typed.
    static List<Dictionary<string, object>> Csv(string name, bool typed = true)
    {
        var lines = File.ReadAllLines(Path.Combine(data, name)).Where(l => l.Trim() != "" && !l.StartsWith('#')).ToList();
        var head = lines[0].Split(',').Select(h => h.Trim()).ToArray();
        return lines.Skip(1).Select(l => l.Split(',')).Select(cells => head.Select((h, i) => (h, v: i < cells.Length ? cells[i].Trim() : ""))
            .ToDictionary(x => x.h, x => typed && double.TryParse(x.v, NumberStyles.Float, Inv, out var d) ? (x.v.Contains('.') ? d : (object)(long)d) : x.v)).ToList();
    }

    record Metar(string Station, string Raw);
    static List<Metar> Metars() => File.ReadAllLines(Path.Combine(data, "metars.txt")).Select(l => l.Trim()).Where(l => l != "" && !l.StartsWith('#'))
        .Select(l => new Metar(l.Split(' ').SkipWhile(t => t is "METAR" or "SPECI").First(), l)).ToList();

    // Flight category from the report's prevailing visibility and ceiling (the FAA's thresholds).
    static string Category(string raw)
    {
        double vis = 10, ceiling = 1e6, whole = 0;
        foreach (var t in raw.Split(' ', StringSplitOptions.RemoveEmptyEntries).TakeWhile(t => t is not ("RMK" or "TEMPO" or "BECMG" or "NOSIG")))
        {
            Match m;
            if (Regex.IsMatch(t, @"^\d$")) { whole = double.Parse(t, Inv); continue; }
            if ((m = Regex.Match(t, @"^[MP]?(?:(\d+)/(\d+)|(\d+))SM$")).Success)
                vis = whole + (m.Groups[3].Success ? double.Parse(m.Groups[3].Value, Inv) : double.Parse(m.Groups[1].Value, Inv) / double.Parse(m.Groups[2].Value, Inv));
            else if ((m = Regex.Match(t, @"^(\d{4})(NDV)?$")).Success) vis = double.Parse(m.Groups[1].Value, Inv) / 1609.344;
            else if ((m = Regex.Match(t, @"^(BKN|OVC|VV)(\d{3})")).Success) ceiling = Math.Min(ceiling, 100 * double.Parse(m.Groups[2].Value, Inv));
            whole = 0;
        }
        return ceiling < 500 || vis < 1 ? "LIFR" : ceiling < 1000 || vis < 3 ? "IFR" : ceiling <= 3000 || vis <= 5 ? "MVFR" : "VFR";
    }

    // The package of a version folder as a zip; the same folder always gives the same bytes (and MD5).
    static byte[] Zip(string dir)
    {
        var ms = new MemoryStream();
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
            foreach (var f in Directory.GetFiles(dir, "*", SearchOption.AllDirectories).Order(StringComparer.Ordinal))
            {
                var e = zip.CreateEntry(Path.GetRelativePath(dir, f).Replace('\\', '/'));
                e.LastWriteTime = new DateTimeOffset(File.GetLastWriteTimeUtc(f));
                if (!OperatingSystem.IsWindows()) e.ExternalAttributes = (int)File.GetUnixFileMode(f) << 16;
                using var s = e.Open();
                s.Write(File.ReadAllBytes(f));
            }
        return ms.ToArray();
    }
}
