// Stand-in replacement for the WebSockets library (server and client), which no package registry
// serves. Only the members that TokenSigning and TokenSigningMgr call are here.
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace WebSockets.Common
{
    public interface IWebSocketLogger
    {
        void Information(Type type, string format, params object[] args);
        void Information(string func, string format, params object[] args);
        void Warning(Type type, string format, params object[] args);
        void Error(Type type, string format, params object[] args);
        void Error(Type type, Exception exception);
    }

    public enum WebSocketOpCode { ContinuationFrame = 0, Text = 1, Binary = 2, ConnectionClose = 8, Ping = 9, Pong = 10 }

    /// <summary>
    /// RFC 6455 framing shared by the server side service and the client: the frame loop
    /// (text, ping/pong, close) and Send. A client masks what it sends, a server does not.
    /// </summary>
    public abstract class WebSocketBase
    {
        private readonly object _sendLock = new object();
        private readonly bool _maskFrames;
        protected readonly IWebSocketLogger Logger;
        protected Stream _stream;

        protected WebSocketBase(bool maskFrames, IWebSocketLogger logger)
        {
            _maskFrames = maskFrames;
            Logger = logger;
        }

        protected virtual void OnTextFrame(string text) { }

        public void Send(WebSocketOpCode opCode, byte[] toSend)
        {
            var frame = new MemoryStream();
            frame.WriteByte((byte)(0x80 | (int)opCode));
            byte maskBit = (byte)(_maskFrames ? 0x80 : 0);
            if (toSend.Length < 126)
                frame.WriteByte((byte)(maskBit | toSend.Length));
            else if (toSend.Length <= ushort.MaxValue)
            {
                frame.WriteByte((byte)(maskBit | 126));
                frame.WriteByte((byte)(toSend.Length >> 8));
                frame.WriteByte((byte)toSend.Length);
            }
            else
            {
                frame.WriteByte((byte)(maskBit | 127));
                for (int shift = 56; shift >= 0; shift -= 8)
                    frame.WriteByte((byte)((long)toSend.Length >> shift));
            }
            byte[] payload = toSend;
            if (_maskFrames)
            {
                byte[] mask = new byte[4];
                using (var rng = new RNGCryptoServiceProvider())
                    rng.GetBytes(mask);
                frame.Write(mask, 0, 4);
                payload = new byte[toSend.Length];
                for (int i = 0; i < payload.Length; i++)
                    payload[i] = (byte)(toSend[i] ^ mask[i % 4]);
            }
            frame.Write(payload, 0, payload.Length);
            lock (_sendLock)
            {
                _stream.Write(frame.GetBuffer(), 0, (int)frame.Length);
                _stream.Flush();
            }
        }

        /// <summary>
        /// Reads frames until a close frame (answered with a close frame) or the end of the stream.
        /// Pings are answered with pongs; a text message, joined from its fragments, goes to OnTextFrame.
        /// </summary>
        protected void ReadFrames()
        {
            MemoryStream message = null;
            while (true)
            {
                byte[] head = ReadExactly(2);
                if (head == null) return;
                bool fin = (head[0] & 0x80) != 0;
                var opCode = (WebSocketOpCode)(head[0] & 0x0F);
                long length = head[1] & 0x7F;
                if (length >= 126)
                {
                    byte[] ext = ReadExactly(length == 126 ? 2 : 8);
                    if (ext == null) return;
                    length = 0;
                    foreach (byte b in ext)
                        length = (length << 8) | b;
                }
                byte[] mask = (head[1] & 0x80) != 0 ? ReadExactly(4) : null;
                byte[] payload = ReadExactly((int)length);
                if (payload == null) return;
                if (mask != null)
                    for (int i = 0; i < payload.Length; i++)
                        payload[i] ^= mask[i % 4];

                switch (opCode)
                {
                    case WebSocketOpCode.Ping:
                        Send(WebSocketOpCode.Pong, payload);
                        continue;
                    case WebSocketOpCode.Pong:
                        continue;
                    case WebSocketOpCode.ConnectionClose:
                        Send(WebSocketOpCode.ConnectionClose, payload);
                        return;
                    case WebSocketOpCode.Text:
                        message = new MemoryStream();
                        break;
                    case WebSocketOpCode.ContinuationFrame:
                        break;
                    default:
                        // binary messages are not used
                        message = null;
                        continue;
                }
                if (message == null) continue;
                message.Write(payload, 0, payload.Length);
                if (fin)
                {
                    string text = Encoding.UTF8.GetString(message.ToArray());
                    message = null;
                    OnTextFrame(text);
                }
            }
        }

        private byte[] ReadExactly(int count)
        {
            byte[] buffer = new byte[count];
            int read = 0;
            while (read < count)
            {
                int n = _stream.Read(buffer, read, count - read);
                if (n == 0) return null;
                read += n;
            }
            return buffer;
        }
    }
}

namespace WebSockets.Events
{
    public class TextFrameEventArgs : EventArgs
    {
        public string Text { get; private set; }
        public TextFrameEventArgs(string text) { Text = text; }
    }
}

namespace WebSockets.Utils
{
    public static class HandshakeUtils
    {
        private const string WebSocketGuid = "258EAFA5-E914-47DA-95CA-C5AB0DC85B11";

        /// <summary>Sec-WebSocket-Accept for a Sec-WebSocket-Key (RFC 6455, 4.2.2).</summary>
        public static string ComputeSocketAcceptString(string secWebSocketKey)
        {
            using (SHA1 sha1 = SHA1.Create())
                return Convert.ToBase64String(sha1.ComputeHash(Encoding.ASCII.GetBytes(secWebSocketKey + WebSocketGuid)));
        }

        /// <summary>
        /// Reads an HTTP header up to and including the blank line, byte by byte so that nothing
        /// after it is consumed; null when the stream ends first.
        /// </summary>
        public static string ReadHttpHeader(Stream stream)
        {
            var header = new StringBuilder();
            while (header.Length < 4 || header.ToString(header.Length - 4, 4) != "\r\n\r\n")
            {
                int b = stream.ReadByte();
                if (b < 0) return null;
                header.Append((char)b);
            }
            return header.ToString();
        }
    }
}
