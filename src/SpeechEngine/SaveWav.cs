using System;
using System.IO;
using UnityEngine;

namespace SpeechEngine
{
    /// <summary>
    /// Turns recorded clips into 16-bit PCM WAV data for the transcription service.
    /// </summary>
    public static class SaveWav
    {
        private const int headerSize = 44;

        /// <summary>
        /// Returns a new clip without the leading and trailing samples whose magnitude is at most
        /// min, or null when no sample is louder than that.
        /// </summary>
        public static AudioClip TrimSilence(AudioClip clip, float min)
        {
            if (clip == null || clip.samples == 0)
                return null;

            int channels = clip.channels;
            float[] samples = new float[clip.samples * channels];
            clip.GetData(samples, 0);

            int first = Array.FindIndex(samples, s => Mathf.Abs(s) > min);
            if (first < 0)
                return null;
            int last = Array.FindLastIndex(samples, s => Mathf.Abs(s) > min);

            // Whole frames are kept so the channels stay interleaved.
            int startFrame = first / channels;
            int frameCount = last / channels + 1 - startFrame;
            float[] trimmed = new float[frameCount * channels];
            Array.Copy(samples, startFrame * channels, trimmed, 0, trimmed.Length);

            AudioClip result = AudioClip.Create(clip.name, frameCount, channels, clip.frequency, false);
            result.SetData(trimmed, 0);
            return result;
        }

        /// <summary>
        /// Writes the clip as a WAV file under the persistent data path (".wav" is added when the
        /// name lacks it) and returns the file's bytes.
        /// </summary>
        public static byte[] Save(string fileName, AudioClip clip)
        {
            if (!fileName.EndsWith(".wav", StringComparison.OrdinalIgnoreCase))
                fileName += ".wav";

            float[] samples = new float[clip.samples * clip.channels];
            clip.GetData(samples, 0);

            byte[] wav = new byte[headerSize + samples.Length * 2];
            using (MemoryStream stream = new MemoryStream(wav))
            using (BinaryWriter writer = new BinaryWriter(stream))
            {
                writer.Write("RIFF".ToCharArray());
                writer.Write(wav.Length - 8);
                writer.Write("WAVE".ToCharArray());
                writer.Write("fmt ".ToCharArray());
                writer.Write(16);
                writer.Write((short)1);
                writer.Write((short)clip.channels);
                writer.Write(clip.frequency);
                writer.Write(clip.frequency * clip.channels * 2);
                writer.Write((short)(clip.channels * 2));
                writer.Write((short)16);
                writer.Write("data".ToCharArray());
                writer.Write(samples.Length * 2);
                foreach (float sample in samples)
                {
                    writer.Write((short)Mathf.RoundToInt(Mathf.Clamp(sample, -1f, 1f) * short.MaxValue));
                }
            }

            string filePath = Path.Combine(Application.persistentDataPath, fileName);
            Directory.CreateDirectory(Path.GetDirectoryName(filePath));
            File.WriteAllBytes(filePath, wav);
            return wav;
        }
    }
}
