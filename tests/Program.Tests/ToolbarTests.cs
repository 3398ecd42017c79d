using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;

// The toolbar server on port 41716, as a toolbar client sees it during a flight.
public class ToolbarTests
{
    sealed class Client : IDisposable
    {
        readonly ClientWebSocket socket = new ClientWebSocket();
        readonly ConcurrentQueue<string> received = new ConcurrentQueue<string>();

        public Client()
        {
            socket.ConnectAsync(new Uri("ws://127.0.0.1:41716/"), CancellationToken.None).Wait(5000);
            Task.Run(async () =>
            {
                // Each ReceiveAsync result is decoded on its own, without joining frames by
                // EndOfMessage, so a queued entry holds what one read of at most 65536 bytes
                // returned.
                var buffer = new byte[65536];
                while (socket.State == WebSocketState.Open)
                {
                    var r = await socket.ReceiveAsync(buffer, CancellationToken.None);
                    received.Enqueue(Encoding.UTF8.GetString(buffer, 0, r.Count));
                }
            });
        }

        /// <summary>
        /// Sends one whole text message and blocks until it is sent.
        /// </summary>
        public void Send(string text) => socket.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, CancellationToken.None).Wait();

        /// <summary>The next message that starts with prefix (earlier ones are dropped), while frames run.</summary>
        public string Next(string prefix)
        {
            string found = null;
            FlyTests.RunUntil(() =>
            {
                while (found == null && received.TryDequeue(out string m)) if (m.StartsWith(prefix)) found = m;
                return found != null;
            }, 10f);
            // RunUntil's own result is not used; this assert names the prefix that never came.
            Assert.True(found != null, "no " + prefix);
            return found;
        }

        public void Dispose() => socket.Dispose();
    }

    [Fact]
    public void ToolbarTunesTheRadioAnswersFrequenciesAsJsonAndFollowsTheToggles()
    {
        _ = ServicesFixture.Url;
        ToolbarServer.messages.Clear(); // the log of earlier tests' sessions in this process
        Environment.SetEnvironmentVariable("SIM_SCENERY", System.IO.Path.Combine(AppContext.BaseDirectory, "Editor/StreamingAirports/GeneratedAirports"));
        Scene scene = FlyTests.Fly("latitude=37.458384 longitude=-122.108459 altitude=7 heading=233 com1=125.000 on_ground=1 groundaltitude=7");
        Assert.True(FlyTests.RunUntil(() => scene.Asset<AirportData>().ReturnHasAirportLoaded("KPAO"), 60f));
        using var client = new Client();
        // A new client is first sent its AutoTune state, then the action list.
        Assert.Equal("AutoTune: false", client.Next("AutoTune"));
        client.Next("Actions: [");

        client.Send("set_frequency: 118.600");
        // The failure message shows the COM1 value actually reached.
        Assert.True(FlyTests.RunUntil(() => scene.Asset<PlayerData>().comm1Value == "118.600", 10f), scene.Asset<PlayerData>().comm1Value);
        client.Next("Actions: [Request IFR Clearance,Request Departure"); // the tower's requests, pushed as the player's actions change

        client.Send("frequencies");
        // Strips the "Frequencies: " prefix and parses the rest as a JSON array of objects with
        // frequency and type.
        var comms = JArray.Parse(client.Next("Frequencies: ").Substring("Frequencies: ".Length));
        Assert.Contains(comms, c => (string)c["frequency"] == "118.600" && (string)c["type"] == "Tower");

        int handledOn = 0;
        // Records which managed thread runs the toggle's handler.
        scene.Asset<BoolEvent>("onSetAutoTuneRadioToggle").OnEvent += _ => handledOn = Environment.CurrentManagedThreadId;
        client.Send("set_autotune: true");
        Assert.Equal("AutoTune: true", client.Next("AutoTune"));
        Assert.True(scene.Asset<CommonData>().AutoTuneRadio.Value);
        Assert.Equal(Environment.CurrentManagedThreadId, handledOn); // on the main thread, as the toggle would be

        scene.Asset<LogEvent>("onLogCommunication").Invoke("Palo Alto tower, November one seven two", UI.TransmissionLogType.Player, false);
        // The logged line is pushed at once as "Player: " followed by the text.
        Assert.Equal("Player: Palo Alto tower, November one seven two", client.Next("Player: "));
        client.Send("atc_log");
        // atc_log sends the same log line again on request.
        Assert.Equal("Player: Palo Alto tower, November one seven two", client.Next("Player: "));

        scene.Ui("MainInterface OnQuitToMainMenu");
    }
}
