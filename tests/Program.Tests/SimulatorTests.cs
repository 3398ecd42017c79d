/*
 * Connects a flying scene to the simulator bridge through files named by environment variables.
 * Lines written to the SIM_INPUT FIFO arrive as button and microphone events. The SIM_STATE file
 * carries the aircraft's position, speed and transponder into the program, and tuning writes com1
 * back into that same file. Each test starts from FlyTests.Fly and runs the player loop until the
 * program has picked up the change.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using UnityEngine;
using Xunit;

// Sim bridge messages, track the player aircraft, tune the radio.
public class SimulatorTests
{
    /// <summary>
    /// mkfifo from libc creates a named pipe and returns 0 on success.
    /// </summary>
    [DllImport("libc")] static extern int mkfifo(string path, uint mode);

    [Fact]
    public void SimulatorButtonsReachTheProgram()
    {
        // simconnect_ws sends each line written to SIM_INPUT (here a FIFO) to the program.
        string fifo = Path.Combine(Path.GetTempPath(), "program-tests", Guid.NewGuid().ToString("N") + ".in");
        Directory.CreateDirectory(Path.GetDirectoryName(fifo));
        // Octal 600 gives the owner read and write permission on the pipe.
        Assert.Equal(0, mkfifo(fifo, Convert.ToUInt32("600", 8)));
        Environment.SetEnvironmentVariable("SIM_INPUT", fifo);
        StreamWriter input = null;
        // Opening a FIFO for writing blocks until a reader opens it, so the writer is opened on a
        // background thread. input only becomes non-null once the program, started by
        // FlyTests.Fly, opens SIM_INPUT.
        new Thread(() => input = new StreamWriter(File.OpenWrite(fifo)) { AutoFlush = true }) { IsBackground = true }.Start();
        try
        {
            Scene scene = FlyTests.Fly();
            Assert.True(FlyTests.Ready(scene));
            int actions = 0;
            scene.Asset<VoidEvent>("onDoActionOne").OnEvent += () => actions++;
            // "MicState on" holds push-to-talk down and turns the mic on; "FirstButton" must raise
            // onDoActionOne exactly once.
            input.WriteLine("MicState on");
            input.WriteLine("FirstButton");
            Assert.True(FlyTests.RunUntil(() => actions == 1, 5f));
            Assert.True(scene.Asset<BoolValue>("pushToTalkDown").Value);
            Assert.True(scene.Get<ServerUtilitiesCommunicator>().MicIsOn);
            input.WriteLine("MicState off");
            Assert.True(FlyTests.RunUntil(() => !scene.Asset<BoolValue>("pushToTalkDown").Value, 5f));
        }
        finally { Environment.SetEnvironmentVariable("SIM_INPUT", null); }
    }

    [Fact]
    public void MovingTheAircraftInTheSimulatorMovesItInTheProgram()
    {
        Scene scene = FlyTests.Fly();
        Assert.True(FlyTests.Ready(scene));
        // SIM_STATE holds space-separated key=value pairs. Airspeed 180.6 is expected as 180
        // knots, so the fraction is dropped, and xpndr 421 is expected as "0421", padded to four
        // digits.
        File.WriteAllText(Environment.GetEnvironmentVariable("SIM_STATE"),
            "latitude=37.5 longitude=-122.25 altitude=3000 heading=200 airspeed=180.6 xpndr=421 on_ground=0 groundaltitude=7");
        PlayerLoop.RunSeconds(0.2f);
        var player = scene.Asset<PlayerData>();
        Assert.Equal(37.5, player.playerAircraft.WorldPosition.worldCoord.latitude, 6);
        Assert.Equal(-122.25, player.playerAircraft.WorldPosition.worldCoord.longitude, 6);
        Assert.Equal(200f, player.playerAircraft.AircraftData.HeadingTrue);
        Assert.False(player.playerAircraft.AircraftData.IsOnGround);
        Assert.Equal(180, player.airspeedKnots);
        Assert.Equal("0421", player.transponderValue);
    }

    [Fact]
    public void TuningWritesCom1IntoTheSimulator()
    {
        Scene scene = FlyTests.Fly();
        Assert.True(FlyTests.Ready(scene));
        var player = scene.Asset<PlayerData>();
        Assert.Equal("125.000", player.comm1Value);
        Assert.True(FlyTests.RunUntil(() => scene.Asset<AirportData>().ReturnHasAirportLoaded("KPAO"), 10f));
        // Tuning waits until KPAO has loaded, so 118.6 resolves to Palo Alto Tower. The frequency
        // is written to SIM_STATE and to comm1Value with three decimals.
        scene.Ui("ToolbarServer SetFrequency 118.6");
        Assert.Contains("com1=118.600", File.ReadAllText(Environment.GetEnvironmentVariable("SIM_STATE")));
        Assert.Equal("118.600", player.comm1Value);
        Assert.Equal("Palo Alto Tower", player.playerAircraft.TunedControllerAI?.CommDetails.commName);
    }
}
