// Stand-in for Unity's AudioSource: playback follows the core's unscaled clock; each played clip is logged and, when
// UNITY_AUDIO_OUT names a folder, written there as a numbered WAV (volume and pitch applied).
using System;
using System.IO;
using System.Threading;

namespace UnityEngine
{
    public class AudioSource : Behaviour
    {
        static int written = -1;
        AudioClip clipValue;
        float volumeValue = 1f, pitchValue = 1f;
        bool playing;
        float startClock, startPos;   // clip position in seconds at clock startClock

        static float Now => Time.unscaledTime;

        public AudioClip clip
        {
            get => clipValue;
            set { if (!ReferenceEquals(clipValue, value)) { Stop(); clipValue = value; } }
        }
        public float volume { get => volumeValue; set => volumeValue = Mathf.Clamp01(value); }
        public float pitch { get => pitchValue; set => pitchValue = Mathf.Clamp(value, -3f, 3f); }
        public bool loop { get; set; }

        float RawPosition => startPos + (Now - startClock) * pitchValue;
        bool Finished => !loop && clipValue != null && RawPosition >= clipValue.length;

        void Settle() { if (playing && Finished) Stop(); }   // a finished clip leaves the source stopped at 0

        public bool isPlaying => playing && clipValue != null && clipValue.samples > 0 && !Finished && isActiveAndEnabled;

        public float time
        {
            get
            {
                if (!playing || clipValue == null) return startPos;
                if (Finished) return 0f;
                float p = RawPosition, len = clipValue.length;
                return loop && len > 0 ? ((p % len) + len) % len : p;
            }
            set
            {
                Settle();
                startPos = clipValue == null ? 0f : Mathf.Clamp(value, 0f, clipValue.length);
                startClock = Now;
            }
        }

        public void Play()
        {
            if (clipValue == null) return;
            if (!isActiveAndEnabled) { Debug.LogWarning("Can not play a disabled audio source"); return; }
            Settle();
            if (playing) startPos = 0f;   // restarts a playing clip from its beginning
            playing = true;
            startClock = Now;
            Emit();
        }

        public void Stop() { playing = false; startPos = 0f; }

        // The last samples.Length samples of one channel that this source has played, scaled by volume.
        public void GetOutputData(float[] samples, int channel)
        {
            Array.Clear(samples);
            if (!isPlaying || channel < 0 || channel >= clipValue.channels) return;
            clipValue.beforeRead?.Invoke();
            int ch = clipValue.channels;
            long end = (long)(RawPosition * clipValue.frequency);
            for (int i = 0; i < samples.Length; i++)
            {
                long frame = end - samples.Length + i;
                if (frame < 0 && !loop) continue;
                samples[i] = clipValue.data[clipValue.Wrap(frame * ch + channel)] * volumeValue;
            }
        }

        void Emit()
        {
            var c = clipValue;
            string dir = Environment.GetEnvironmentVariable("UNITY_AUDIO_OUT"), file = null;
            if (!string.IsNullOrEmpty(dir) && c.beforeRead == null && c.samples > 0)   // a live microphone clip is not written
            {
                try
                {
                    Directory.CreateDirectory(dir);
                    if (written < 0) Interlocked.CompareExchange(ref written, Directory.GetFiles(dir, "*.wav").Length, -1);
                    file = Path.Combine(dir, $"{Interlocked.Increment(ref written):D4}-{string.Join("_", (name ?? "source").Split(Path.GetInvalidFileNameChars()))}.wav");
                    var s = new float[c.data.Length];
                    for (int i = 0; i < s.Length; i++) s[i] = c.data[i] * volumeValue;
                    // Pitch is written as a changed sample rate with its sign dropped, so a
                    // negative pitch gives a file that plays forward, while Unity plays the clip
                    // backwards.
                    File.WriteAllBytes(file, AudioCodec.EncodeWav(s, c.channels, Math.Max(1, (int)(c.frequency * Math.Abs(pitchValue)))));
                }
                catch (Exception e) { Debug.LogError("AudioSource: cannot write " + file + ": " + e.Message); file = null; }
            }
            Debug.Log($"AudioSource '{name}' plays '{c.name}' ({c.length:0.###} s, volume {volumeValue:0.##}, pitch {pitchValue:0.##}" +
                      $"{(loop ? ", loop" : "")}{(startPos > 0 ? $", from {startPos:0.##} s" : "")})" + (file != null ? " -> " + file : ""));
        }
    }
}
