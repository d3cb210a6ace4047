// Stand-in replacement for the WebSockets library (server and client), which no package registry
// serves. Only the members that TokenSigning and TokenSigningMgr call are here.
using System;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using WebSockets.Common;
using WebSockets.Events;
using WebSockets.Utils;

namespace WebSockets.Client
{
    /// <summary>
    /// WebSocket client for ws:// and wss://. Over wss:// to a loopback host it accepts the
    /// agent's own localhost certificate, which chains to no trusted root.
    /// </summary>
    public class WebSocketClient : WebSocketBase, IDisposable
    {
        private readonly bool _noDelay;
        private TcpClient _tcpClient;
        private volatile bool _isDisposed;

        public event EventHandler ConnectionOpened;
        public event EventHandler<TextFrameEventArgs> TextFrame;

        /// <summary>Sent as the Origin header of the handshake when set.</summary>
        public string Origin { get; set; }

        public WebSocketClient(bool noDelay, IWebSocketLogger logger) : base(true, logger)
        {
            _noDelay = noDelay;
        }

        /// <summary>
        /// Connects, raises ConnectionOpened after the handshake and reads frames until the
        /// connection closes or the client is disposed.
        /// </summary>
        public void OpenBlocking(Uri uri)
        {
            _tcpClient = new TcpClient { NoDelay = _noDelay };
            _tcpClient.Connect(uri.Host, uri.Port);
            Stream stream = _tcpClient.GetStream();
            if (uri.Scheme == "wss")
            {
                var sslStream = new SslStream(stream, false,
                    (sender, certificate, chain, errors) => errors == SslPolicyErrors.None || uri.IsLoopback);
                sslStream.AuthenticateAsClient(uri.Host);
                stream = sslStream;
            }
            _stream = stream;

            byte[] nonce = new byte[16];
            using (var rng = new RNGCryptoServiceProvider())
                rng.GetBytes(nonce);
            string key = Convert.ToBase64String(nonce);
            string request = "GET " + uri.PathAndQuery + " HTTP/1.1\r\nHost: " + uri.Authority + "\r\n"
                + "Upgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Key: " + key + "\r\nSec-WebSocket-Version: 13\r\n"
                + (Origin == null ? "" : "Origin: " + Origin + "\r\n") + "\r\n";
            byte[] bytes = Encoding.ASCII.GetBytes(request);
            _stream.Write(bytes, 0, bytes.Length);
            _stream.Flush();

            string response = HandshakeUtils.ReadHttpHeader(_stream);
            if (response == null || !response.StartsWith("HTTP/1.1 101")
                || !response.Contains("Sec-WebSocket-Accept: " + HandshakeUtils.ComputeSocketAcceptString(key)))
                throw new IOException("WebSocket handshake failed: " + (response == null ? "connection closed" : response.Split('\r')[0]));
            Logger.Information(GetType(), "Connection opened to {0}", uri);

            ConnectionOpened?.Invoke(this, EventArgs.Empty);
            try
            {
                ReadFrames();
            }
            catch (Exception) when (_isDisposed)
            {
                // the stream was closed by Dispose
            }
        }

        protected override void OnTextFrame(string text)
        {
            TextFrame?.Invoke(this, new TextFrameEventArgs(text));
        }

        /// <summary>Sends a close frame and closes the connection.</summary>
        public virtual void Dispose()
        {
            if (_isDisposed) return;
            _isDisposed = true;
            if (_stream != null)
            {
                try
                {
                    Send(WebSocketOpCode.ConnectionClose, new byte[0]);
                }
                catch (IOException) { }
                _stream.Dispose();
            }
            _tcpClient?.Close();
        }
    }
}
