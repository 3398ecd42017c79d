// Stand-in for Unity's download and upload handlers (UnityEngine.Networking).
using System;
using System.IO;
using System.Text;

namespace UnityEngine.Networking
{
    // ReceiveContentLengthHeader and ReceiveData run on the request's worker thread; CompleteContent on the main thread.
    public class DownloadHandler : IDisposable
    {
        public bool isDone { get; private set; }
        public string error { get; protected set; }
        public byte[] data => GetData();
        public string text => GetText();

        protected virtual byte[] GetData() => null;
        /// <summary>
        /// Always decodes as UTF-8; Unity takes the encoding from the charset in the response's
        /// Content-Type and falls back to UTF-8 only when none is given.
        /// </summary>
        protected virtual string GetText() { var d = GetData(); return d == null ? "" : Encoding.UTF8.GetString(d); }
        protected virtual bool ReceiveData(byte[] data, int dataLength) => true;
        protected virtual void ReceiveContentLengthHeader(ulong contentLength) { }
        protected virtual void CompleteContent() { }
        internal virtual void Aborted() { }
        public virtual void Dispose() { }

        internal bool OnData(byte[] d, int n) => ReceiveData(d, n);
        internal void OnContentLength(ulong n) => ReceiveContentLengthHeader(n);
        internal void OnComplete(bool failed)
        {
            if (failed) Aborted(); else CompleteContent();
            isDone = true;
        }
    }

    public class DownloadHandlerBuffer : DownloadHandler
    {
        readonly MemoryStream buffer = new MemoryStream();

        protected override bool ReceiveData(byte[] data, int dataLength)
        {
            lock (buffer) buffer.Write(data, 0, dataLength);
            return true;
        }

        protected override byte[] GetData()
        {
            lock (buffer) return buffer.Length == 0 ? null : buffer.ToArray();
        }
    }

    public class DownloadHandlerFile : DownloadHandler
    {
        readonly string path;
        readonly object gate = new object();
        FileStream file;
        public bool removeFileOnAbort { get; set; }

        public DownloadHandlerFile(string path)
        {
            this.path = path;
            string dir = Path.GetDirectoryName(Path.GetFullPath(path));
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            file = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read);
        }

        protected override bool ReceiveData(byte[] data, int dataLength)
        {
            lock (gate) { if (file == null) return false; file.Write(data, 0, dataLength); }
            return true;
        }

        protected override byte[] GetData() => throw new NotSupportedException("Raw data access is not supported");
        protected override string GetText() => throw new NotSupportedException("String access is not supported");
        protected override void CompleteContent() => Close();

        internal override void Aborted()
        {
            Close();
            if (removeFileOnAbort && File.Exists(path)) File.Delete(path);
        }

        public override void Dispose() => Close();

        void Close()
        {
            lock (gate) { file?.Dispose(); file = null; }
        }
    }

    public class UploadHandler : IDisposable
    {
        public byte[] data { get; protected set; }
        public string contentType { get; set; }
        public virtual void Dispose() { }
    }

    public class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data) { this.data = data == null ? null : (byte[])data.Clone(); }
    }
}
