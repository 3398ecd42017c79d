using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using UnityEngine;

/// <summary>
/// The services stand-in (stubs/Services), started once per test run on a free port and stopped when the
/// run ends. <see cref="Url"/> starts it and points the program's hosts at it (UNITY_WEB_REDIRECT).
/// </summary>
public static class ServicesFixture
{
    private static readonly Lazy<string> url = new Lazy<string>(Start);
    private static readonly ConcurrentQueue<string> log = new ConcurrentQueue<string>();
    private static readonly HttpClient http = new HttpClient(new SocketsHttpHandler { UseProxy = false });

    public static string Url => url.Value;

    /// <summary>What the stand-in has printed so far (each request, the map viewer's aircraft).</summary>
    public static string Log => string.Join("\n", log);

    /// <summary>Calls the stand-in itself, e.g. the test-only <c>POST /_test/owned?user=SESSION&amp;product=ID</c>.</summary>
    public static string Call(string method, string pathAndQuery) =>
        http.Send(new HttpRequestMessage(new HttpMethod(method), Url + pathAndQuery)).Content.ReadAsStringAsync().Result;

    /// <summary>Runs frames of simulated time (letting the stand-in answer in real time) until done or the time is up.</summary>
    public static bool RunUntil(Func<bool> done, float seconds = 30f)
    {
        for (float t = 0; t < seconds && !done(); t += 1f / 60f)
        {
            PlayerLoop.RunFrame(1f / 60f);
            Thread.Sleep(1);
        }
        return done();
    }

    private static string Start()
    {
        string dll = typeof(ServicesFixture).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == "ServicesDll").Value;
        for (int attempt = 0; ; attempt++)
        {
            // The map viewer's port is the one the code pings; a run that finds it taken leaves it to the other run.
            string baseUrl = "http://127.0.0.1:" + FreePort(0), mapUrl = "http://127.0.0.1:" + FreePort(41717);
            // Through a shell that stops it when this process's end closes the shell's input, however the run ends.
            var info = new ProcessStartInfo("/bin/sh")
            { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (string a in new[] { "-c", "\"$0\" \"$@\" & read _; kill $!", Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet", dll, "--urls", baseUrl })
                info.ArgumentList.Add(a);
            info.Environment["SERVICES_MAP_URL"] = mapUrl;
            var process = new Process { StartInfo = info };
            process.OutputDataReceived += (_, e) => { if (e.Data != null) log.Enqueue(e.Data); };
            process.ErrorDataReceived += (_, e) => { if (e.Data != null) log.Enqueue(e.Data); };
            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            AppDomain.CurrentDomain.ProcessExit += (_, _) => process.StandardInput.Close();
            for (var clock = Stopwatch.StartNew(); !process.HasExited && clock.Elapsed.TotalSeconds < 30; Thread.Sleep(50))
            {
                try { http.GetAsync(baseUrl + "/_test/owned?user=").Wait(); }
                catch (AggregateException) { continue; }
                Environment.SetEnvironmentVariable("UNITY_WEB_REDIRECT", baseUrl);
                return baseUrl;
            }
            try { process.Kill(true); } catch (Exception) { }
            if (attempt == 2) throw new InvalidOperationException("The services stand-in did not start:\n" + Log);
        }
    }

    private static int FreePort(int wanted)
    {
        try
        {
            var listener = new TcpListener(System.Net.IPAddress.Loopback, wanted);
            listener.Start();
            int port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
        catch (SocketException) { return FreePort(0); }
    }
}
