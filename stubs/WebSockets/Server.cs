// Stand-in replacement for the WebSockets library (server and client), which no package registry
// serves. Only the members that TokenSigning and TokenSigningMgr call are here.
using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using WebSockets.Common;
using WebSockets.Utils;

namespace WebSockets.Server
{
    public enum ConnectionType { Http, WebSocket, Unknown }

    public interface IService : IDisposable
    {
        void Respond();
    }

    public interface IServiceFactory
    {
        IService CreateInstance(ConnectionDetails connectionDetails);
    }

    public class ConnectionDetails
    {
        /// <summary>Origin of the latest connection ("https://host[:port]"), "" when it sent none.</summary>
        public static string domainConnect;
        /// <summary>The same origin without its scheme ("host[:port]").</summary>
        public static string domainWithoutHttp;

        public Stream Stream { get; private set; }
        public TcpClient TcpClient { get; private set; }
        public ConnectionType ConnectionType { get; private set; }
        public string Header { get; private set; }
        public string Path { get; private set; }

        public ConnectionDetails(Stream stream, TcpClient tcpClient, string path, ConnectionType connectionType, string header)
        {
            Stream = stream;
            TcpClient = tcpClient;
            Path = path;
            ConnectionType = connectionType;
            Header = header;
        }
    }

    /// <summary>
    /// TLS server on 127.0.0.1: one thread per connection reads the HTTP header and runs the
    /// service the factory picks for it.
    /// </summary>
    public class WebServer : IDisposable
    {
        private readonly IServiceFactory _serviceFactory;
        private readonly IWebSocketLogger _logger;
        private X509Certificate2 _sslCertificate;
        private TcpListener _listener;
        private volatile bool _isDisposed;

        public WebServer(IServiceFactory serviceFactory, IWebSocketLogger logger)
        {
            _serviceFactory = serviceFactory;
            _logger = logger;
        }

        public void Listen(int port, X509Certificate2 sslCertificate)
        {
            _sslCertificate = sslCertificate;
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            _logger.Information(GetType(), "Server started listening on port {0}", port);
            new Thread(AcceptConnections) { IsBackground = true }.Start();
        }

        private void AcceptConnections()
        {
            while (!_isDisposed)
            {
                try
                {
                    TcpClient tcpClient = _listener.AcceptTcpClient();
                    new Thread(HandleConnection) { IsBackground = true }.Start(tcpClient);
                }
                catch (Exception ex)
                {
                    if (_isDisposed) return;
                    _logger.Error(GetType(), ex);
                }
            }
        }

        private void HandleConnection(object state)
        {
            using (TcpClient tcpClient = (TcpClient)state)
            {
                try
                {
                    var sslStream = new SslStream(tcpClient.GetStream(), false);
                    sslStream.AuthenticateAsServer(_sslCertificate, false, SslProtocols.Tls12, false);
                    string header = HandshakeUtils.ReadHttpHeader(sslStream);
                    if (header == null) return;

                    Match request = Regex.Match(header, @"^GET\s+(\S+)\s+HTTP/", RegexOptions.IgnoreCase);
                    string path = request.Success ? request.Groups[1].Value : null;
                    ConnectionType connectionType = !request.Success ? ConnectionType.Unknown
                        : Regex.IsMatch(header, @"^Upgrade:\s*websocket\s*$", RegexOptions.IgnoreCase | RegexOptions.Multiline)
                            ? ConnectionType.WebSocket : ConnectionType.Http;

                    Match origin = Regex.Match(header, @"^Origin:\s*(\S+)\s*$", RegexOptions.IgnoreCase | RegexOptions.Multiline);
                    string domain = origin.Success ? origin.Groups[1].Value : "";
                    ConnectionDetails.domainConnect = domain;
                    ConnectionDetails.domainWithoutHttp = domain.Contains("://") ? domain.Substring(domain.IndexOf("://") + 3) : domain;

                    var details = new ConnectionDetails(sslStream, tcpClient, path, connectionType, header);
                    using (IService service = _serviceFactory.CreateInstance(details))
                        service.Respond();
                }
                catch (Exception ex)
                {
                    _logger.Error(GetType(), ex);
                }
            }
        }

        public void Dispose()
        {
            _isDisposed = true;
            if (_listener != null)
                _listener.Stop();
        }
    }
}

namespace WebSockets.Server.Http
{
    internal static class HttpResponse
    {
        public static void Write(Stream stream, string status, string contentType, byte[] body)
        {
            var header = new StringBuilder("HTTP/1.1 " + status + "\r\n");
            if (contentType != null)
                header.Append("Content-Type: " + contentType + "\r\n");
            header.Append("Content-Length: " + body.Length + "\r\nConnection: close\r\n\r\n");
            byte[] head = Encoding.ASCII.GetBytes(header.ToString());
            stream.Write(head, 0, head.Length);
            stream.Write(body, 0, body.Length);
            stream.Flush();
        }
    }

    /// <summary>Serves the file the path names under the web root, 404 when there is none.</summary>
    public class HttpService : IService
    {
        private readonly Stream _stream;
        private readonly string _path;
        private readonly string _webRoot;
        private readonly IWebSocketLogger _logger;

        public HttpService(Stream stream, string path, string webRoot, IWebSocketLogger logger)
        {
            _stream = stream;
            _path = path;
            _webRoot = webRoot;
            _logger = logger;
        }

        public void Respond()
        {
            string file = GetFile();
            if (file == null || !File.Exists(file))
            {
                _logger.Warning(GetType(), "File not found: {0}", _path);
                HttpResponse.Write(_stream, "404 Not Found", null, new byte[0]);
                return;
            }
            HttpResponse.Write(_stream, "200 OK", GetContentType(file), File.ReadAllBytes(file));
        }

        // The path without its query, unescaped, under the web root; null when it leads outside.
        private string GetFile()
        {
            string path = _path.Split('?', '#')[0];
            string root = Path.GetFullPath(_webRoot).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string file = Path.GetFullPath(Path.Combine(root, Uri.UnescapeDataString(path).TrimStart('/', '\\')));
            StringComparison comparison = Path.DirectorySeparatorChar == '\\' ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
            return file.StartsWith(root, comparison) ? file : null;
        }

        private static string GetContentType(string file)
        {
            switch (Path.GetExtension(file).ToLowerInvariant())
            {
                case ".html": case ".htm": return "text/html; charset=utf-8";
                case ".js": return "application/javascript";
                case ".css": return "text/css";
                case ".json": return "application/json";
                case ".png": return "image/png";
                case ".ico": return "image/x-icon";
                default: return "application/octet-stream";
            }
        }

        public void Dispose()
        {
            _stream.Dispose();
        }
    }

    /// <summary>Answers 400 Bad Request.</summary>
    public class BadRequestService : IService
    {
        private readonly Stream _stream;
        private readonly string _header;
        private readonly IWebSocketLogger _logger;

        public BadRequestService(Stream stream, string header, IWebSocketLogger logger)
        {
            _stream = stream;
            _header = header;
            _logger = logger;
        }

        public void Respond()
        {
            _logger.Warning(GetType(), "Bad request: {0}", _header.Split('\r')[0]);
            HttpResponse.Write(_stream, "400 Bad Request", null, new byte[0]);
        }

        public void Dispose()
        {
            _stream.Dispose();
        }
    }
}

namespace WebSockets.Server.WebSocket
{
    /// <summary>
    /// Server side of a WebSocket connection: answers the RFC 6455 handshake, then runs the frame
    /// loop until the connection closes.
    /// </summary>
    public class WebSocketService : WebSocketBase, IService
    {
        private readonly TcpClient _tcpClient;
        private readonly string _header;
        private readonly bool _noDelay;

        public WebSocketService(Stream stream, TcpClient tcpClient, string header, bool noDelay, IWebSocketLogger logger)
            : base(false, logger)
        {
            _stream = stream;
            _tcpClient = tcpClient;
            _header = header;
            _noDelay = noDelay;
        }

        public void Respond()
        {
            _tcpClient.NoDelay = _noDelay;
            Match key = Regex.Match(_header, @"^Sec-WebSocket-Key:\s*(\S+)\s*$", RegexOptions.IgnoreCase | RegexOptions.Multiline);
            if (!key.Success)
            {
                Logger.Warning(GetType(), "WebSocket upgrade without Sec-WebSocket-Key");
                Http.HttpResponse.Write(_stream, "400 Bad Request", null, new byte[0]);
                return;
            }
            string response = "HTTP/1.1 101 Switching Protocols\r\nConnection: Upgrade\r\nUpgrade: websocket\r\n"
                + "Sec-WebSocket-Accept: " + HandshakeUtils.ComputeSocketAcceptString(key.Groups[1].Value) + "\r\n\r\n";
            byte[] bytes = Encoding.ASCII.GetBytes(response);
            _stream.Write(bytes, 0, bytes.Length);
            _stream.Flush();
            ReadFrames();
        }

        public virtual void Dispose()
        {
            _stream.Dispose();
        }
    }
}
