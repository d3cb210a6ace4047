using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities.Collections;
using Org.BouncyCastle.X509;
using TokenSigning;
using TokenSigning.Common;
using WebSockets.Client;
using WebSockets.Common;
using WebSockets.Server;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The agent's WebSocket service and static files through a real WebServer with TSServiceFactory,
    /// the development listener certificate and the WebSockets replacement's client.
    /// </summary>
    public class WebSocketServiceTests : IDisposable
    {
        private const string Portal = "https://ekyc.vendor.example";
        private static readonly Assembly Agent = typeof(TokenSigingService).Assembly;
        private static readonly IWebSocketLogger Logger =
            (IWebSocketLogger)Activator.CreateInstance(Agent.GetType("TokenSigning.Common.TSLogger"));

        private readonly string _dir = Path.Combine(Path.GetTempPath(), "ws-" + Guid.NewGuid().ToString("N"));
        private readonly string _webRoot;
        private readonly int _port;
        private readonly WebServer _server;

        public WebSocketServiceTests()
        {
            _webRoot = Directory.CreateDirectory(Path.Combine(_dir, "www")).FullName;
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            _port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            var factory = (IServiceFactory)Activator.CreateInstance(Agent.GetType("TokenSigning.TSServiceFactory"), _webRoot, Logger);
            _server = new WebServer(factory, Logger);
            _server.Listen(_port, ListenerCertificate());
        }

        public void Dispose()
        {
            _server.Dispose();
            Directory.Delete(_dir, true);
        }

        // The agent's own development certificate, through Program's own loader.
        private static X509Certificate2 ListenerCertificate()
        {
            Type program = typeof(Program);
            program.GetField("_logger", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, Logger);
            return (X509Certificate2)program.GetMethod("GetCertificate_SHA256_2", BindingFlags.NonPublic | BindingFlags.Static)
                .Invoke(null, null);
        }

        // Opens wss://localhost:port/tokensigning, sends each frame and returns the answers.
        private List<TSReponse> Ask(string origin, params string[] frames)
        {
            var answers = new BlockingCollection<string>();
            var opened = new ManualResetEventSlim();
            var result = new List<TSReponse>();
            using (var client = new WebSocketClient(true, Logger) { Origin = origin })
            {
                Exception error = null;
                client.ConnectionOpened += (s, e) => opened.Set();
                client.TextFrame += (s, e) => answers.Add(e.Text);
                new Thread(() =>
                {
                    try { client.OpenBlocking(new Uri("wss://localhost:" + _port + "/tokensigning")); }
                    catch (Exception ex) { error = ex; opened.Set(); }
                }) { IsBackground = true }.Start();
                Assert.True(opened.Wait(15000), "connection not opened");
                Assert.Null(error);
                foreach (string frame in frames)
                {
                    client.Send(WebSocketOpCode.Text, Encoding.UTF8.GetBytes(frame));
                    Assert.True(answers.TryTake(out string answer, 15000), "no answer to " + frame);
                    result.Add(JsonConvert.DeserializeObject<TSReponse>(answer));
                }
            }
            return result;
        }

        // Sends a raw request over https to the agent's port and returns the whole response.
        private string Https(string request)
        {
            using (var tcp = new TcpClient("localhost", _port))
            using (var ssl = new SslStream(tcp.GetStream(), false, (s, c, ch, e) => true))
            {
                ssl.AuthenticateAsClient("localhost");
                byte[] bytes = Encoding.ASCII.GetBytes(request + "Host: localhost\r\n\r\n");
                ssl.Write(bytes, 0, bytes.Length);
                return new StreamReader(ssl, Encoding.UTF8).ReadToEnd();
            }
        }

        [Fact]
        public void RequestsAreAnsweredBehindTheOriginAndLicenceChecks()
        {
            List<TSReponse> portal = Ask(Portal, "{\"functionID\":7}", "bzzz", "{\"functionID\":7,\"key\":\"%%\"}");
            Assert.Equal((2, "License key not found"), (portal[0].code, portal[0].error));
            Assert.Equal((-1, "Bad Request"), (portal[1].code, portal[1].error));
            Assert.Equal((3, "Key invalid"), (portal[2].code, portal[2].error));

            // a look-alike of the portal's origin is refused even for function 0
            TSReponse other = Ask("https://ekyc.vendor.example.evil.example", "{\"functionID\":0}")[0];
            Assert.Equal((-1, "Origin not allowed"), (other.code, other.error));

            // without an Origin only functions 0 and 1 reach the licence check
            List<TSReponse> none = Ask(null, "{\"functionID\":7}", "{\"functionID\":1}");
            Assert.Equal((-1, "Origin not allowed"), (none[0].code, none[0].error));
            Assert.Equal((2, "License key not found"), (none[1].code, none[1].error));
        }

        [Fact]
        public void LicenceKeysOfAnotherSignerAreRefused()
        {
            ConnectionDetails.domainConnect = Portal;
            ConnectionDetails.domainWithoutHttp = "ekyc.vendor.example";
            var keyGen = new RsaKeyPairGenerator();
            keyGen.Init(new KeyGenerationParameters(new SecureRandom(), 2048));
            AsymmetricCipherKeyPair pair = keyGen.GenerateKeyPair();
            var certGen = new X509V3CertificateGenerator();
            // the vendor's serial on the test's own certificate: the serial alone makes no valid signer
            certGen.SetSerialNumber(new BigInteger("5cd37c61", 16));
            certGen.SetIssuerDN(new X509Name("CN=Licence test signer"));
            certGen.SetSubjectDN(new X509Name("CN=Licence test signer"));
            certGen.SetNotBefore(DateTime.UtcNow.AddDays(-1));
            certGen.SetNotAfter(DateTime.UtcNow.AddDays(1));
            certGen.SetPublicKey(pair.Public);
            Org.BouncyCastle.X509.X509Certificate cert = certGen.Generate(new Asn1SignatureFactory("SHA256WITHRSA", pair.Private));

            Func<string, string> sign = json =>
            {
                var gen = new CmsSignedDataGenerator();
                gen.AddSigner(pair.Private, cert, CmsSignedGenerator.DigestSha256);
                gen.AddCertificates(CollectionUtilities.CreateStore(new[] { cert }));
                return Convert.ToBase64String(gen.Generate(new CmsProcessableByteArray(Encoding.UTF8.GetBytes(json)), true).GetEncoded());
            };
            string future = DateTime.Now.AddYears(1).ToString("M/d/yyyy", System.Globalization.CultureInfo.InvariantCulture);
            var cases = new[]
            {
                ("not base64!", 3, "Key invalid"),
                // listed domain and valid dates, but the signer is not the vendor's certificate
                (sign("{\"domain\":\"other.example,ekyc.vendor.example\",\"notAfer\":\"" + future + "\",\"notBefore\":\"1/1/2020\"}"), 3, "Key authen not valid"),
                (sign("{\"domain\":\"*\",\"notAfer\":\"1/1/2021\",\"notBefore\":\"1/1/2020\"}"), 4, "The license has expired"),
                (sign("{\"domain\":\"*\",\"notAfer\":\"" + future + "\",\"notBefore\":\"" + future + "\"}"), 5, "The license not yet valid"),
                (sign("{\"domain\":\"ekyc.vendor.example.evil.example\",\"notAfer\":\"00:00:00\",\"notBefore\":\"00:00:00\"}"), 3, "Key invalid. Not found your domain in key"),
            };
            foreach (var (key, code, error) in cases)
            {
                TSReponse reponse = TSLicenseKey.CheckKey(key);
                Assert.Equal((code, error), (reponse.code, reponse.error));
            }
        }

        [Fact]
        public void DispatchRunsTheRequestedFunction()
        {
            var handler = new TokenSigningHandler();
            TSReponse info = TokenSigingService.Dispatch(handler, new TSRequest { functionID = 7 });
            Assert.Equal(1, info.code);
            Assert.Equal(Environment.MachineName, JsonConvert.DeserializeObject<TSComputerInfo>(info.data).computerName);

            TSReponse unknown = TokenSigingService.Dispatch(handler, new TSRequest { functionID = 13 });
            Assert.Equal((-1, "Bad Request"), (unknown.code, unknown.error));
        }

        [Fact]
        public void HttpsServesTheWebRootOnTheSamePort()
        {
            File.WriteAllText(Path.Combine(_webRoot, "page.html"), "<p>agent page</p>");
            File.WriteAllText(Path.Combine(_dir, "secret.txt"), "outside the web root");

            string page = Https("GET /page.html?v=1 HTTP/1.1\r\n");
            Assert.StartsWith("HTTP/1.1 200", page);
            Assert.EndsWith("\r\n\r\n<p>agent page</p>", page);
            Assert.StartsWith("HTTP/1.1 404", Https("GET /missing.html HTTP/1.1\r\n"));
            Assert.StartsWith("HTTP/1.1 404", Https("GET /../secret.txt HTTP/1.1\r\n"));
            Assert.StartsWith("HTTP/1.1 404", Https("GET /%2e%2e/secret.txt HTTP/1.1\r\n"));
            Assert.StartsWith("HTTP/1.1 400", Https("GET /other HTTP/1.1\r\nUpgrade: websocket\r\nConnection: Upgrade\r\n"
                + "Sec-WebSocket-Key: dGhlIHNhbXBsZSBub25jZQ==\r\nSec-WebSocket-Version: 13\r\n"));
        }
    }
}
