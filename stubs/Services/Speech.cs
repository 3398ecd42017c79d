// Stand-in for the speech hosts: the speech recognition worker (the posted WAV, resampled by sox without dither, is
// transcribed by Debian's pocketsphinx with its US English model; answered in the transcription JSON shape)
// and the premium speech proxy (the ElevenLabs-shaped request's text is spoken by espeak-ng in a voice picked
// by its voice key, answered as MP3 by lame).
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

static class Speech
{
    static readonly string[] Variants = { "m1", "m2", "m3", "m4", "m5", "m6", "m7", "f1", "f2", "f3", "f4", "f5" };

    public static void Map(WebApplication app)
    {
        app.MapPost("/speech-worker.example/", async (HttpRequest r) =>
        {
            string dir = Directory.CreateTempSubdirectory("speech-").FullName;
            try
            {
                using (var f = File.Create(Path.Combine(dir, "in.wav"))) await r.Body.CopyToAsync(f);
                var (ok, _, err) = await Run("sox", "-D", Path.Combine(dir, "in.wav"), "-r", "16000", "-c", "1", "-b", "16", Path.Combine(dir, "16k.wav"));
                if (!ok) return Results.Text("Not a WAV recording: " + err.Trim(), statusCode: 400);
                var (done, text, err2) = await Run("pocketsphinx_continuous", "-infile", Path.Combine(dir, "16k.wav"), "-logfn", "/dev/null");
                if (!done) return Results.Text("Recognition failed: " + err2.Trim(), statusCode: 500);
                string transcript = string.Join(" ", text.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
                Console.WriteLine($"speech worker: \"{transcript}\"");
                return Results.Json(new { results = new { channels = new[] { new { alternatives = new[] { new { transcript } } } } } });
            }
            finally { Directory.Delete(dir, true); }
        });

        app.MapPost("/speech-proxy.example/", async (HttpRequest r) =>
        {
            JsonNode b;
            try { b = JsonNode.Parse(await new StreamReader(r.Body).ReadToEndAsync()); } catch (Exception) { b = null; }
            string text = (string)b?["payload"]?["text"], key = (string)b?["voiceKey"] ?? "";
            if (string.IsNullOrWhiteSpace(text)) return Results.Text("No payload text to speak", statusCode: 400);
            // A locale in the key (en-GB) picks that espeak-ng language (else its language, else en-us); a hash the variant.
            string locale = Regex.Match(key, "[a-z]{2}-[A-Z]{2}").Value.ToLowerInvariant(), variant = "+" + Variants[key.Aggregate(0, (h, c) => (h * 31 + c) & 0xFFFFFF) % Variants.Length];
            string dir = Directory.CreateTempSubdirectory("speech-").FullName;
            try
            {
                string wav = Path.Combine(dir, "out.wav"), mp3 = Path.Combine(dir, "out.mp3"), voice = null, err = "";
                bool ok = false;
                foreach (string v in new[] { locale, locale.Split('-')[0], "en-us" }.Where(v => v != "" && !ok))
                    (ok, _, err) = await Run("espeak-ng", "-v", voice = v + variant, "-w", wav, "--", text);
                if (ok) (ok, _, err) = await Run("lame", "--quiet", wav, mp3);
                Console.WriteLine($"speech proxy: voice {key} ({voice}): \"{text}\"");
                return ok ? Results.Bytes(File.ReadAllBytes(mp3), "audio/mpeg") : Results.Text("Synthesis failed: " + err.Trim(), statusCode: 500);
            }
            finally { Directory.Delete(dir, true); }
        });
    }

    static async Task<(bool ok, string stdout, string stderr)> Run(string file, params string[] args)
    {
        var psi = new ProcessStartInfo(file) { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (string a in args) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi);
        Task<string> o = p.StandardOutput.ReadToEndAsync(), e = p.StandardError.ReadToEndAsync();
        await p.WaitForExitAsync();
        return (p.ExitCode == 0, await o, await e);
    }
}
