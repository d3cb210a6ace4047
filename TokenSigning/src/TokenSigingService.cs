using log4net;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using TokenSigning.Common;
using WebSockets.Common;
using WebSockets.Server.WebSocket;
using static TokenSigning.Common.ErrorConstants;

namespace TokenSigning
{
    /// <summary>
    /// The WebSocket service on /tokensigning: each text frame is a TSRequest, answered with a
    /// JSON TSReponse after the origin and licence checks. Each connection has its own handler.
    /// </summary>
    public class TokenSigingService : WebSocketService
    {
        private static readonly ILog _LOG = LogManager.GetLogger(MethodBase.GetCurrentMethod().ReflectedType);

        private readonly string _header;
        private readonly TokenSigningHandler _handler = new TokenSigningHandler();

        public TokenSigingService(Stream stream, TcpClient tcpClient, string header, IWebSocketLogger logger)
            : base(stream, tcpClient, header, true, logger)
        {
            _header = header;
        }

        protected override void OnTextFrame(string text)
        {
            _LOG.Info("Request: " + LogRedactor.Redact(text));
            TSReponse reponse;
            try
            {
                reponse = Process(text);
            }
            catch (Exception ex)
            {
                _LOG.Error(ex);
                reponse = new TSReponse { code = (int)RESPONSE_CODE.error, error = ex.Message };
            }
            Send(WebSocketOpCode.Text, Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(reponse)));
        }

        private TSReponse Process(string text)
        {
            TSRequest request = null;
            try
            {
                request = JsonConvert.DeserializeObject<TSRequest>(text);
            }
            catch (JsonException)
            {
                // not a request, e.g. the watchdog's "bzzz"
            }
            if (request == null)
                return BadRequest();

            if (!OriginPolicy.IsAllowed(OriginPolicy.OriginFromHeader(_header), request.functionID))
                return new TSReponse { code = (int)RESPONSE_CODE.error, error = "Origin not allowed" };

            TSReponse check = TSLicenseKey.CheckKey(request.key);
            if (check.code != (int)ErrorCode.LICENSE_KEY)
                return check;

            return Dispatch(_handler, request);
        }

        private static TSReponse BadRequest()
        {
            return new TSReponse { code = (int)RESPONSE_CODE.error, error = "Bad Request" };
        }

        /// <summary>
        /// Runs the function of a request that has passed the origin and licence checks; the IDs
        /// follow the handler's declaration order.
        /// </summary>
        public static TSReponse Dispatch(TokenSigningHandler handler, TSRequest request)
        {
            switch (request.functionID)
            {
                case 0: return handler.GetCertificate(request.options);
                case 1: return handler.GetTokenList(request.options);
                case 2: return handler.GenCsrWithNewKey(request.options);
                case 3: return handler.ImportCert(request.options);
                case 4: return handler.GetFipsVersion(request.options);
                case 5: return handler.GetMiddlewareHash(request.options);
                case 6: return handler.SignPortalRequest(request.data, request.options);
                case 7: return new TSReponse { code = (int)RESPONSE_CODE.success, data = handler.GetComputerInfo() };
                case 8: return handler.GenCsrWithSoftKey(request.options);
                case 9: return handler.ImportCertWithSoftKey(request.options);
                case 10: return handler.SignXml(request.data, request.options);
                case 11: return handler.SignPdfHash(request.data, request.options);
                case 12: return handler.AuthenByToken(request.data, request.options);
                default: return BadRequest();
            }
        }
    }
}
