// SKELETON
using System.IO;
using System.Net.Sockets;
using WebSockets.Common;
using WebSockets.Server.WebSocket;
namespace TokenSigning
{
    public class TokenSigingService : WebSocketService
    {
        public TokenSigingService(Stream stream, TcpClient tcpClient, string header, IWebSocketLogger logger)
            : base(stream, tcpClient, header, true, logger) { }
    }
}
