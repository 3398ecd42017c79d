// Stand-in for Unity's UnityWebRequestMultimedia.GetAudioClip and DownloadHandlerAudioClip: the bytes fetched by
// UnityWebRequest are decoded (WAV by the stand-in's parser, MPEG by NLayer) into an AudioClip when the download ends.
using System;
using System.IO;

namespace UnityEngine.Networking
{
    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) =>
            new UnityWebRequest(uri, "GET", new DownloadHandlerAudioClip(uri, audioType), null);
    }

    public sealed class DownloadHandlerAudioClip : DownloadHandler
    {
        readonly MemoryStream buffer = new MemoryStream();
        readonly string url;
        readonly AudioType type;
        AudioClip clip;

        public DownloadHandlerAudioClip(string url, AudioType audioType) { this.url = url; type = audioType; }

        public AudioClip audioClip => clip;

        public static AudioClip GetContent(UnityWebRequest www) =>
            www.downloadHandler is DownloadHandlerAudioClip h ? h.audioClip
                : throw new InvalidOperationException("The request's download handler is not a DownloadHandlerAudioClip");

        protected override bool ReceiveData(byte[] data, int dataLength) { lock (buffer) buffer.Write(data, 0, dataLength); return true; }
        protected override byte[] GetData() { lock (buffer) return buffer.ToArray(); }

        // Runs on the main thread once the whole body has arrived; a body that does not decode gives a Failed, empty clip.
        protected override void CompleteContent()
        {
            string name = Path.GetFileNameWithoutExtension(Uri.TryCreate(url, UriKind.Absolute, out var u) ? u.LocalPath : url ?? "");
            try
            {
                var (samples, channels, frequency) = AudioCodec.Decode(GetData(), type);
                clip = AudioClip.Make(name, samples, channels, frequency);
            }
            catch (Exception e)
            {
                error = "Failed to decode audio clip: " + e.Message;
                Debug.LogError($"DownloadHandlerAudioClip: {url}: {error}");
                clip = AudioClip.Make(name, new float[0], 1, 44100);
                clip.loadState = AudioDataLoadState.Failed;
            }
        }
    }
}
