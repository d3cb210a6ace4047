/*
 * Picks the service object for each incoming connection. Plain HTTP requests are served from the
 * web root given to the constructor. A WebSocket opened on the exact path /tokensigning gets the
 * token-signing service, and every other case gets a bad-request service. The factory keeps only
 * the web root and logger it was built with, and passes them on to the services it creates.
 */
using TokenSigning;
using System;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using WebSockets.Common;
using WebSockets.Server;
using WebSockets.Server.Http;

namespace TokenSigning
{
    class TSServiceFactory : IServiceFactory
    {
        private readonly IWebSocketLogger _logger;
        private readonly string _webRoot;

        /// <summary>
        /// Takes the directory part of the executing assembly's code-base URI and removes the
        /// file-URI prefix to get a plain folder path.
        /// </summary>
        private string GetWebRoot()
        {
            string codeBase =  Assembly.GetExecutingAssembly().GetName().CodeBase;
            return Path.GetDirectoryName(codeBase).Replace(@"file:\", string.Empty);
        }
        public TSServiceFactory(string webRoot, IWebSocketLogger logger)
        {
            this._webRoot = webRoot;
            this._logger = logger;
        }

        public IService CreateInstance(ConnectionDetails connectionDetails)
        {
            switch (connectionDetails.ConnectionType)
            {
                case WebSockets.Server.ConnectionType.Http:
                    {
                        // The web root passed in here is the one given to the constructor, not the
                        // result of GetWebRoot.
                        return new HttpService(connectionDetails.Stream, connectionDetails.Path, _webRoot, this._logger);
                    }
                case WebSockets.Server.ConnectionType.WebSocket:
                    {
                        // The match is exact, so case and a trailing slash matter. Any other
                        // WebSocket path breaks out of the switch and gets the bad-request result
                        // below.
                        if (connectionDetails.Path == "/tokensigning")
                        {
                            {
                                return new TokenSigingService(connectionDetails.Stream, connectionDetails.TcpClient,
                                    connectionDetails.Header, _logger);
                            }
                        }
                        else
                        {
                            break;
                        }
                    }
            }
            // Reached for WebSocket paths other than /tokensigning and for any connection type the
            // switch does not list.
            return new BadRequestService(connectionDetails.Stream, connectionDetails.Header, _logger);
        }
    }
}
