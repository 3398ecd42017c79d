// Stand-in for Unity's AudioClip: real float samples (interleaved frames), plus the WAV/MPEG codecs the stand-ins use.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    public enum AudioDataLoadState { Unloaded, Loading, Loaded, Failed }
    public enum AudioType { UNKNOWN = 0, MPEG = 13, WAV = 20 }

    public sealed class AudioClip : Object
    {
        internal float[] data = new float[0];
        internal Action beforeRead;   // a recording microphone brings the buffer up to date first

        AudioClip() { }

        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;
        public AudioDataLoadState loadState { get; internal set; } = AudioDataLoadState.Loaded;

        /// <summary>
        /// The stream flag is ignored here and the clip always holds its whole buffer in memory,
        /// whereas Unity with stream set creates a streamed clip.
        /// </summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (lengthSamples <= 0 || channels <= 0 || frequency <= 0)
            {
                Debug.LogError($"AudioClip.Create: length ({lengthSamples}), channels ({channels}) and frequency ({frequency}) must be larger than 0");
                return null;
            }
            return Make(name, new float[lengthSamples * channels], channels, frequency);
        }

        internal static AudioClip Make(string name, float[] interleaved, int channels, int frequency) => new AudioClip
        {
            name = name ?? "", data = interleaved, channels = channels, frequency = frequency, samples = interleaved.Length / Math.Max(1, channels)
        };

        // Both copy from/to offsetSamples (in frames) and wrap around the end of the clip, as Unity does.
        public bool GetData(float[] data, int offsetSamples)
        {
            beforeRead?.Invoke();
            if (data == null || this.data.Length == 0) return false;
            for (int i = 0, start = offsetSamples * channels; i < data.Length; i++) data[i] = this.data[Wrap(start + i)];
            return true;
        }

        public bool SetData(float[] data, int offsetSamples)
        {
            if (data == null || this.data.Length == 0) return false;
            for (int i = 0, start = offsetSamples * channels; i < data.Length; i++) this.data[Wrap(start + i)] = data[i];
            return true;
        }

        internal int Wrap(long i) => (int)(((i % data.Length) + data.Length) % data.Length);
    }

    // Decoding and encoding used by DownloadHandlerAudioClip, Microphone and AudioSource.
    internal static class AudioCodec
    {
        internal static (float[] samples, int channels, int frequency) Decode(byte[] bytes, AudioType type)
        {
            // The data decides, the type being a hint (as the player's decoders probe the data): a RIFF header is WAV.
            if (type == AudioType.UNKNOWN || type == AudioType.WAV || type == AudioType.MPEG)
                type = bytes.Length > 12 && bytes[0] == 'R' && bytes[1] == 'I' && bytes[2] == 'F' && bytes[3] == 'F' ? AudioType.WAV : AudioType.MPEG;
            if (type == AudioType.WAV) return DecodeWav(bytes);
            if (type == AudioType.MPEG) return DecodeMpeg(bytes);
            throw new NotSupportedException("Unsupported audio type " + type);
        }

        // RIFF/WAVE with PCM 8/16/24/32-bit, IEEE float 32/64 or WAVE_FORMAT_EXTENSIBLE holding either.
        internal static (float[], int, int) DecodeWav(byte[] b)
        {
            if (b.Length < 12 || Tag(b, 0) != "RIFF" || Tag(b, 8) != "WAVE") throw new InvalidDataException("Not a RIFF/WAVE file");
            int format = 0, channels = 0, rate = 0, bits = 0, pos = 12;
            while (pos + 8 <= b.Length)
            {
                string id = Tag(b, pos);
                long size = BitConverter.ToUInt32(b, pos + 4);
                pos += 8;
                if (id == "data" && size == 0) size = b.Length - pos;   // size left open by a streaming writer
                if (id == "fmt " && size >= 16)
                {
                    format = BitConverter.ToUInt16(b, pos); channels = BitConverter.ToUInt16(b, pos + 2);
                    rate = BitConverter.ToInt32(b, pos + 4); bits = BitConverter.ToUInt16(b, pos + 14);
                    if (format == 0xFFFE && size >= 26) format = BitConverter.ToUInt16(b, pos + 24);
                }
                else if (id == "data")
                {
                    if (channels <= 0 || rate <= 0 || bits <= 0) throw new InvalidDataException("WAV data before a valid fmt chunk");
                    if (format != 1 && format != 3) throw new NotSupportedException("WAV format " + format + " is not PCM or float");
                    int width = bits / 8, count = (int)(Math.Min(size, b.Length - pos) / width);
                    var s = new float[count - count % channels];
                    for (int i = 0; i < s.Length; i++)
                    {
                        int p = pos + i * width;
                        s[i] = format == 3
                            ? (width == 8 ? (float)BitConverter.ToDouble(b, p) : BitConverter.ToSingle(b, p))
                            : width switch
                            {
                                1 => (b[p] - 128) / 128f,
                                2 => BitConverter.ToInt16(b, p) / 32768f,
                                3 => ((b[p] | b[p + 1] << 8 | (sbyte)b[p + 2] << 16)) / 8388608f,
                                4 => BitConverter.ToInt32(b, p) / 2147483648f,
                                _ => throw new NotSupportedException(bits + "-bit PCM"),
                            };
                    }
                    return (s, channels, rate);
                }
                pos += (int)Math.Min(size + (size & 1), int.MaxValue - pos);
            }
            throw new InvalidDataException("WAV file has no data chunk");
        }

        static string Tag(byte[] b, int p) => p + 4 <= b.Length ? System.Text.Encoding.ASCII.GetString(b, p, 4) : "";

        static (float[], int, int) DecodeMpeg(byte[] bytes)
        {
            using var mpeg = new NLayer.MpegFile(new MemoryStream(bytes));
            var all = new List<float>();
            var buffer = new float[16384];
            int n;
            while ((n = mpeg.ReadSamples(buffer, 0, buffer.Length)) > 0)
                for (int i = 0; i < n; i++) all.Add(buffer[i]);
            if (all.Count == 0 || mpeg.Channels <= 0) throw new InvalidDataException("No MPEG audio frames found");
            return (all.ToArray(), mpeg.Channels, mpeg.SampleRate);
        }

        // 16-bit PCM WAV of interleaved samples.
        internal static byte[] EncodeWav(float[] samples, int channels, int frequency)
        {
            using var ms = new MemoryStream();
            using var w = new BinaryWriter(ms);
            int dataBytes = samples.Length * 2;
            w.Write("RIFF"u8); w.Write(36 + dataBytes); w.Write("WAVEfmt "u8);
            w.Write(16); w.Write((short)1); w.Write((short)channels); w.Write(frequency);
            w.Write(frequency * channels * 2); w.Write((short)(channels * 2)); w.Write((short)16);
            w.Write("data"u8); w.Write(dataBytes);
            foreach (float f in samples) w.Write((short)Math.Round(Math.Clamp(f, -1f, 1f) * 32767f));
            w.Flush();
            return ms.ToArray();
        }
    }
}
