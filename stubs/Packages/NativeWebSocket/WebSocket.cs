// Stand-in for the NativeWebSocket package, on System.Net.WebSockets.ClientWebSocket.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace NativeWebSocket
{
    public enum WebSocketState { Connecting, Open, Closing, Closed }

    public enum WebSocketCloseCode
    {
        NotSet = 0, Normal = 1000, Away = 1001, ProtocolError = 1002, UnsupportedData = 1003, NoStatus = 1005,
        Abnormal = 1006, InvalidData = 1007, PolicyViolation = 1008, TooBig = 1009, MandatoryExtension = 1010, ServerError = 1011
    }

    public delegate void WebSocketOpenEventHandler();
    public delegate void WebSocketMessageEventHandler(byte[] data);
    public delegate void WebSocketErrorEventHandler(string errorMsg);
    public delegate void WebSocketCloseEventHandler(WebSocketCloseCode closeCode);

    public class WebSocket
    {
        readonly Uri uri;
        readonly ConcurrentQueue<byte[]> messages = new();
        readonly SemaphoreSlim sendLock = new(1, 1);
        ClientWebSocket socket;

        public event WebSocketOpenEventHandler OnOpen;
        public event WebSocketMessageEventHandler OnMessage;
        public event WebSocketErrorEventHandler OnError;
        public event WebSocketCloseEventHandler OnClose;

        public WebSocket(string url)
        {
            uri = new Uri(url);
            if (uri.Scheme != "ws" && uri.Scheme != "wss") throw new ArgumentException("Unsupported protocol: " + uri.Scheme);
        }

        public WebSocketState State => socket?.State switch
        {
            System.Net.WebSockets.WebSocketState.None or System.Net.WebSockets.WebSocketState.Connecting => WebSocketState.Connecting,
            System.Net.WebSockets.WebSocketState.Open => WebSocketState.Open,
            System.Net.WebSockets.WebSocketState.CloseSent or System.Net.WebSockets.WebSocketState.CloseReceived => WebSocketState.Closing,
            _ => WebSocketState.Closed
        };

        // Connects, raises OnOpen, then receives until the socket closes (messages wait for DispatchMessageQueue);
        // OnOpen, OnError and OnClose run on the caller's synchronization context.
        public async Task Connect()
        {
            var code = WebSocketCloseCode.Abnormal;
            try
            {
                socket = new ClientWebSocket();
                socket.Options.Proxy = null;
                await socket.ConnectAsync(uri, CancellationToken.None);
                OnOpen?.Invoke();
                code = await Task.Run(ReceiveLoop);
            }
            catch (Exception e)
            {
                OnError?.Invoke(e.Message);
            }
            OnClose?.Invoke(code);
        }

        async Task<WebSocketCloseCode> ReceiveLoop()
        {
            var buffer = new byte[8192];
            var message = new MemoryStream();
            while (true)
            {
                var r = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                if (r.MessageType == WebSocketMessageType.Close)
                {
                    if (socket.State == System.Net.WebSockets.WebSocketState.CloseReceived)
                        await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
                    return socket.CloseStatus.HasValue ? (WebSocketCloseCode)(int)socket.CloseStatus.Value : WebSocketCloseCode.NoStatus;
                }
                message.Write(buffer, 0, r.Count);
                if (r.EndOfMessage)
                {
                    messages.Enqueue(message.ToArray());
                    message.SetLength(0);
                }
            }
        }

        public void DispatchMessageQueue()
        {
            while (messages.TryDequeue(out var m)) OnMessage?.Invoke(m);
        }

        public Task SendText(string message) => Send(Encoding.UTF8.GetBytes(message), WebSocketMessageType.Text);
        public Task Send(byte[] bytes) => Send(bytes, WebSocketMessageType.Binary);

        async Task Send(byte[] bytes, WebSocketMessageType type)
        {
            if (State != WebSocketState.Open) return;
            await sendLock.WaitAsync();
            try { await socket.SendAsync(new ArraySegment<byte>(bytes), type, true, CancellationToken.None); }
            catch (Exception e) { OnError?.Invoke(e.Message); }
            finally { sendLock.Release(); }
        }

        public async Task Close()
        {
            if (State != WebSocketState.Open) return;
            await sendLock.WaitAsync();
            // Close sends only this side's close frame and returns without waiting for the
            // server's reply, unlike NativeWebSocket's Close, which awaits the whole close
            // handshake; ReceiveLoop later takes the server's close, and Connect then raises
            // OnClose.
            try { await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None); }
            catch (Exception e) { OnError?.Invoke(e.Message); }
            finally { sendLock.Release(); }
        }
    }
}
