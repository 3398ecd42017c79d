// Stand-in for Unity's Microphone: one device while UNITY_MICROPHONE_WAV names a WAV file (none when unset or empty).
// Recording "hears" that file from its start (mono, resampled to the asked frequency, silence after its end); the
// device hands over its first 10 ms block once its position has been read (the first read gives 0, as a device
// just started does) or a frame has passed, then advances with the core's unscaled clock as frames pass.
using System;
using System.IO;

namespace UnityEngine
{
    public static class Microphone
    {
        const string DeviceName = "WAV Microphone";

        sealed class Recording { public AudioClip clip; public float[] input; public bool loop, delivered; public float start; public long written; }
        static Recording rec;

        static string Wav => Environment.GetEnvironmentVariable("UNITY_MICROPHONE_WAV");
        static bool Known(string device) => !string.IsNullOrEmpty(Wav) && (string.IsNullOrEmpty(device) || device == DeviceName);

        public static string[] devices => string.IsNullOrEmpty(Wav) ? new string[0] : new[] { DeviceName };

        public static AudioClip Start(string deviceName, bool loop, int lengthSec, int frequency)
        {
            if (!Known(deviceName)) { Debug.LogError($"Microphone: no device named '{deviceName}'"); return null; }
            if (lengthSec <= 0 || frequency <= 0) { Debug.LogError("Microphone.Start: length and frequency must be larger than 0"); return null; }
            End(deviceName);
            float[] input;
            try
            {
                var (s, ch, f) = AudioCodec.DecodeWav(File.ReadAllBytes(Wav));
                input = ToMono(s, ch, f, frequency);
            }
            catch (Exception e) { Debug.LogError($"Microphone: cannot read '{Wav}' ({e.Message}); recording silence"); input = new float[0]; }
            var r = new Recording { input = input, loop = loop, start = Time.unscaledTime };
            r.clip = AudioClip.Make(DeviceName, new float[(long)lengthSec * frequency], 1, frequency);
            r.clip.beforeRead = () => Sync(r);
            rec = r;
            return r.clip;
        }

        public static void End(string deviceName)
        {
            if (rec == null || !Known(deviceName)) return;
            Sync(rec);
            rec.clip.beforeRead = null;
            rec = null;
        }

        public static bool IsRecording(string deviceName) => rec != null && Known(deviceName) && (rec.loop || Captured(rec) < rec.clip.samples);

        public static int GetPosition(string deviceName)
        {
            if (!IsRecording(deviceName)) return 0;
            Sync(rec);
            int position = (int)(Captured(rec) % rec.clip.samples);
            rec.delivered = true;
            return position;
        }

        static long Captured(Recording r)
        {
            if (!r.delivered && Time.unscaledTime <= r.start) return 0;
            long n = r.clip.frequency / 100 + (long)(Math.Max(0f, Time.unscaledTime - r.start) * r.clip.frequency);
            return r.loop ? n : Math.Min(n, r.clip.samples);
        }

        // Copies what the device has captured since the last look into the clip's ring buffer.
        static void Sync(Recording r)
        {
            long n = Captured(r), len = r.clip.samples;
            for (long f = Math.Max(r.written, n - len); f < n; f++) r.clip.data[f % len] = f < r.input.Length ? r.input[f] : 0f;
            r.written = Math.Max(r.written, n);
        }

        static float[] ToMono(float[] s, int channels, int from, int to)
        {
            int frames = s.Length / channels;
            float Frame(long i) { float v = 0; for (int c = 0; c < channels; c++) v += s[i * channels + c]; return v / channels; }
            var o = new float[(long)frames * to / from];
            for (long i = 0; i < o.Length; i++)
            {
                double x = (double)i * from / to;
                long a = (long)x;
                float va = Frame(a), vb = a + 1 < frames ? Frame(a + 1) : va;
                o[i] = (float)(va + (vb - va) * (x - a));
            }
            return o;
        }
    }
}
