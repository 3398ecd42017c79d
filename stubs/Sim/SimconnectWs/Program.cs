// Stand-in for simconnect_ws, the simulator's helper server that the program starts through
// StreamingAssets/run.bat <token> [true] (src/UI/MainInterface.cs). It reads config.json from its
// working directory (sim_port, database, key_bindings; KeyBindReload reads it again) and serves
// ws://127.0.0.1:<sim_port>/sim_data to SimConnectServerCommunicator and
// ServerUtilitiesCommunicator. Airport facility files come from the folder in env SIM_SCENERY
// (ICAO.json; ICAO.traffic.json for traffic loads, else ICAO.json) and are written where the
// program reads them: <UNITY_DATA, else UnityData beside the program (the parent of this
// StreamingAssets folder)>/GeneratedAirports/ICAO[.traffic].json. RequestAIInfoData answers from
// the SIM_STATE file (wing_span, static_cg_to_ground, static_pitch for the player, object 0;
// ai_wing_span, ai_static_cg_to_ground, ai_static_pitch for any other object).
// Each line on standard input is sent to every client: "MicState on", "MicState off",
// "ToggleOnTop", "FirstButton" ("Quit" stops). Logs go to standard error: the program redirects
// standard output and never reads it. It stops when its parent process is gone.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

public static class Program
{
    public class Config
    {
        public int sim_port { get; set; } = 2356;
        public string database { get; set; }
        public int[] key_bindings { get; set; } = new int[5];
    }

    class Client
    {
        public WebSocket Socket;
        public SemaphoreSlim Gate = new(1, 1);
        public string Facility = "NO_FACILITY_DATA_READY";
    }

    static readonly List<Client> clients = new();
    static Config config = new();
    static string token = "";

    [System.Runtime.InteropServices.DllImport("libc")] static extern int prctl(int option, string name, long a3, long a4, long a5);

    static void Log(string text) => Console.Error.WriteLine("simconnect_ws: " + text);

    public static int Main(string[] args)
    {
        token = args.Length > 0 ? args[0] : "";
        LoadConfig();
        Log($"token {(token.Length > 0 ? "given" : "empty")}, facilities download {(args.Length > 1 && args[1] == "true" ? "on" : "off")}");
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{config.sim_port}/");
        try { listener.Start(); }
        catch (Exception e) { Log($"cannot listen on port {config.sim_port}: {e.Message}"); return 1; }
        Log($"listening on ws://127.0.0.1:{config.sim_port}/sim_data");
        // The program takes a process named simconnect_ws for a serving helper and connects once, a
        // second later (the real one serves at once): run.bat starts this one through the dotnet host,
        // and it takes the name now that it listens.
        prctl(15 /* PR_SET_NAME */, "simconnect_ws", 0, 0, 0);
        new Thread(ReadInput) { IsBackground = true }.Start();
        int parent = ParentId();
        new Timer(_ => { if (ParentId() != parent) { Log("parent gone, stopping"); Environment.Exit(0); } }, null, 1000, 1000);
        while (true)
        {
            var context = listener.GetContext();
            _ = Task.Run(() => Serve(context));
        }
    }

    static int ParentId()
    {
        foreach (string line in File.ReadLines("/proc/self/status"))
            if (line.StartsWith("PPid:")) return int.Parse(line.Substring(5).Trim());
        return 0;
    }

    static void LoadConfig()
    {
        try
        {
            if (File.Exists("config.json"))
                config = JsonSerializer.Deserialize<Config>(File.ReadAllText("config.json")) ?? new Config();
        }
        catch (Exception e) { Log("config.json unreadable: " + e.Message); }
        Log($"config: sim_port {config.sim_port}, database {config.database}, key_bindings [{string.Join(", ", config.key_bindings ?? new int[0])}]");
    }

    static async Task Serve(HttpListenerContext context)
    {
        if (context.Request.Url.AbsolutePath != "/sim_data" || !context.Request.IsWebSocketRequest)
        {
            context.Response.StatusCode = 404;
            context.Response.Close();
            return;
        }
        var client = new Client { Socket = (await context.AcceptWebSocketAsync(null)).WebSocket };
        lock (clients) clients.Add(client);
        Log("client connected");
        var buffer = new byte[65536];
        var message = new MemoryStream();
        try
        {
            while (client.Socket.State == WebSocketState.Open)
            {
                var result = await client.Socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    await client.Socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
                    break;
                }
                message.Write(buffer, 0, result.Count);
                if (!result.EndOfMessage) continue;
                string reply = Handle(client, Encoding.UTF8.GetString(message.ToArray()));
                message.SetLength(0);
                if (reply != null) await Send(client, reply);
            }
        }
        catch (Exception e) { Log("client error: " + e.Message); }
        lock (clients) clients.Remove(client);
        Log("client disconnected");
    }

    static async Task Send(Client client, string text)
    {
        await client.Gate.WaitAsync();
        try { await client.Socket.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, CancellationToken.None); }
        catch (Exception e) { Log("send failed: " + e.Message); }
        finally { client.Gate.Release(); }
    }

    static string Handle(Client client, string text)
    {
        int colon = text.IndexOf(':');
        string command = colon < 0 ? text : text.Substring(0, colon), arg = colon < 0 ? "" : text.Substring(colon + 1);
        Log("received " + (command == "UpdateJWT" ? "UpdateJWT" : text));
        switch (command)
        {
            case "ping": return "pong";
            case "GetFacilitiesData": return client.Facility;
            // The result is told on the next GetFacilitiesData poll.
            case "LoadFacilitiesData":
                client.Facility = WriteFacility(arg, false) ? "FacilitiesDataReady" : "SCENERY_FILE_BAD";
                return null;
            // Nothing polls after a traffic load: the program waits for the file. A failure is only
            // logged, since a SCENERY_FILE_BAD here would be read by the next airport's load.
            case "LoadTrafficFacilitiesData": WriteFacility(arg, true); return null;
            case "FacilitiesJson": return WriteFacility(arg, false) ? "JsonFacilityReady" : "SCENERY_FILE_BAD";
            case "TrafficFacilitiesJson": return WriteFacility(arg, true) ? "JsonFacilityReady" : "SCENERY_FILE_BAD";
            case "RequestAIInfoData": return AiCraftData(arg);
            case "UpdateJWT": token = arg; return null;
            case "KeyBindReload": LoadConfig(); return null;
            case "Quit": Stop(); return null;
            default: return JsonSerializer.Serialize(new { response = "ErrorResponse", error = "Unknown message: " + text });
        }
    }

    static bool WriteFacility(string icao, bool traffic)
    {
        icao = icao.Trim().ToUpperInvariant();
        string scenery = Environment.GetEnvironmentVariable("SIM_SCENERY"), source = null;
        if (!string.IsNullOrEmpty(scenery) && icao.Length > 0 && icao.IndexOfAny(new[] { '/', '\\' }) < 0)
            foreach (string name in traffic ? new[] { icao + ".traffic.json", icao + ".json" } : new[] { icao + ".json" })
                if (File.Exists(Path.Combine(scenery, name))) { source = Path.Combine(scenery, name); break; }
        if (source == null) { Log($"no facility data for '{icao}' in SIM_SCENERY '{scenery}'"); return false; }
        string json = File.ReadAllText(source);
        try { JsonDocument.Parse(json).Dispose(); }
        catch (JsonException e) { Log($"bad facility file {source}: {e.Message}"); return false; }
        string folder = Environment.GetEnvironmentVariable("UNITY_DATA");
        if (string.IsNullOrEmpty(folder))
            folder = Path.Combine(Path.GetDirectoryName(AppContext.BaseDirectory.TrimEnd('/')), "UnityData");
        folder = Path.Combine(folder, "GeneratedAirports");
        Directory.CreateDirectory(folder);
        string target = Path.Combine(folder, icao + (traffic ? ".traffic.json" : ".json"));
        File.WriteAllText(target + ".tmp", json);
        File.Move(target + ".tmp", target, true);
        Log("wrote " + target);
        return true;
    }

    static string AiCraftData(string arg)
    {
        if (!int.TryParse(arg, out int id))
            return JsonSerializer.Serialize(new { response = "ErrorResponse", error = "Bad object id: " + arg });
        var state = ReadState();
        string prefix = id == 0 ? "" : "ai_";
        double Value(string key, double fallback) => state.TryGetValue(prefix + key, out double v) ? v : fallback;
        var payload = new
        {
            design_wing_span = Value("wing_span", id == 0 ? 35.8 : 117.5),
            static_cg_to_ground = Value("static_cg_to_ground", id == 0 ? 4.5 : 9.5),
            static_pitch = Value("static_pitch", id == 0 ? 2.0 : 0.9)
        };
        return JsonSerializer.Serialize(new { response = "AiCraftData", object_id = id, payload });
    }

    // The SIM_STATE file: key=value tokens split by newlines, spaces, tabs or ';'.
    static Dictionary<string, double> ReadState()
    {
        var state = new Dictionary<string, double>();
        string path = Environment.GetEnvironmentVariable("SIM_STATE");
        if (string.IsNullOrEmpty(path) || !File.Exists(path)) return state;
        foreach (string token in File.ReadAllText(path).Split(new[] { '\n', '\r', ' ', '\t', ';' }, StringSplitOptions.RemoveEmptyEntries))
        {
            int eq = token.IndexOf('=');
            if (eq > 0 && double.TryParse(token.Substring(eq + 1), NumberStyles.Float, CultureInfo.InvariantCulture, out double v))
                state[token.Substring(0, eq)] = v;
        }
        return state;
    }

    // Closes every connection cleanly, then ends the process.
    static void Stop()
    {
        Log("quit");
        Client[] all;
        lock (clients) all = clients.ToArray();
        foreach (var client in all)
            try { client.Socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "Quit", CancellationToken.None).Wait(500); }
            catch (Exception) { }
        Environment.Exit(0);
    }

    static void ReadInput()
    {
        string line;
        while ((line = Console.In.ReadLine()) != null)
        {
            string[] words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) continue;
            string message = words[0] switch
            {
                "MicState" when words.Length > 1 && (words[1] == "on" || words[1] == "off") =>
                    JsonSerializer.Serialize(new { response = "MicState", payload = new { microphone_state = words[1] } }),
                "ToggleOnTop" or "FirstButton" => JsonSerializer.Serialize(new { response = words[0] }),
                "Quit" => null,
                _ => ""
            };
            if (message == null) Stop();
            if (message == "") { Log("unknown input: " + line); continue; }
            Client[] all;
            lock (clients) all = clients.ToArray();
            Log($"sending {message} to {all.Length} client(s)");
            foreach (var client in all) _ = Send(client, message);
        }
    }
}
