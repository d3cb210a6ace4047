// SKELETON (to be replaced by the working library)
using System;
using System.IO;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using WebSockets.Common;
using WebSockets.Events;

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
    public abstract class WebSocketBase { }
}
namespace WebSockets.Events
{
    public class TextFrameEventArgs : EventArgs { public string Text { get; private set; } public TextFrameEventArgs(string text) { Text = text; } }
}
namespace WebSockets.Utils { public static class HandshakeUtils { } }
namespace WebSockets.Server
{
    public enum ConnectionType { Http, WebSocket, Unknown }
    public interface IService : IDisposable { void Respond(); }
    public interface IServiceFactory { IService CreateInstance(ConnectionDetails connectionDetails); }
    public class ConnectionDetails
    {
        public static string domainConnect;
        public static string domainWithoutHttp;
        public Stream Stream { get; private set; }
        public TcpClient TcpClient { get; private set; }
        public ConnectionType ConnectionType { get; private set; }
        public string Header { get; private set; }
        public string Path { get; private set; }
        public ConnectionDetails(Stream stream, TcpClient tcpClient, string path, ConnectionType connectionType, string header)
        { Stream = stream; TcpClient = tcpClient; Path = path; ConnectionType = connectionType; Header = header; }
    }
    public class WebServer : IDisposable
    {
        public WebServer(IServiceFactory serviceFactory, IWebSocketLogger logger) { }
        public void Listen(int port, X509Certificate2 sslCertificate) { throw new NotImplementedException(); }
        public void Dispose() { }
    }
}
namespace WebSockets.Server.Http
{
    public class HttpService : WebSockets.Server.IService
    {
        public HttpService(Stream stream, string path, string webRoot, IWebSocketLogger logger) { }
        public void Respond() { throw new NotImplementedException(); }
        public void Dispose() { }
    }
    public class BadRequestService : WebSockets.Server.IService
    {
        public BadRequestService(Stream stream, string header, IWebSocketLogger logger) { }
        public void Respond() { throw new NotImplementedException(); }
        public void Dispose() { }
    }
}
namespace WebSockets.Server.WebSocket
{
    public class WebSocketService : WebSockets.Server.IService
    {
        public WebSocketService(Stream stream, TcpClient tcpClient, string header, bool noDelay, IWebSocketLogger logger) { }
        public void Respond() { throw new NotImplementedException(); }
        protected virtual void OnTextFrame(string text) { }
        public void Send(WebSocketOpCode opCode, byte[] toSend) { throw new NotImplementedException(); }
        public virtual void Dispose() { }
    }
}
namespace WebSockets.Client
{
    public class WebSocketClient : IDisposable
    {
        public event EventHandler ConnectionOpened;
        public event EventHandler<TextFrameEventArgs> TextFrame;
        public WebSocketClient(bool noDelay, IWebSocketLogger logger) { }
        public void OpenBlocking(Uri uri) { throw new NotImplementedException(); }
        protected virtual void OnTextFrame(string text) { TextFrame?.Invoke(this, new TextFrameEventArgs(text)); }
        public void Send(WebSocketOpCode opCode, byte[] toSend) { throw new NotImplementedException(); }
        public virtual void Dispose() { }
    }
}
