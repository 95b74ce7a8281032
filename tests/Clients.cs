/*
 * Test clients that reach the running service from outside. They send raw HTTP/1.1 requests on
 * port 8800, the same over TLS 1.2 on 8801, a TLS handshake on 8801 that only reads the server's
 * certificate, and WCF duplex calls over net.tcp on 8802. Each HTTP request sends "Connection:
 * close" and reads until the server closes the connection, so the returned text is everything the
 * server sent.
 */
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;
using System.Text;
using fenlaZo;
using Newtonsoft.Json.Linq;

namespace Tests
{
    /// <summary>
    /// The service's users: a browser page over HTTP/HTTPS and a terminal client over net.tcp.
    /// </summary>
    public static class Clients
    {
        /// <summary>
        /// The whole response, status line and headers included.
        /// </summary>
        public static string Request(string path, string method = "GET", bool https = false, IPAddress from = null, string body = "")
        {
            // Binding the local end to the given address (port 0 takes any free port) lets a test
            // send from another loopback address, such as 127.0.0.2.
            using (TcpClient client = new TcpClient(new IPEndPoint(from ?? IPAddress.Loopback, 0)))
            {
                client.Connect(IPAddress.Loopback, https ? 8801 : 8800);
                // A server that answers nothing but keeps the connection open makes ReadToEnd
                // throw after 3 seconds instead of blocking the test.
                client.ReceiveTimeout = 3000;
                Stream stream = client.GetStream();
                if (https)
                {
                    // The callback returns true for every certificate, so neither the chain nor
                    // the host name given below decides whether the handshake succeeds.
                    SslStream sslStream = new SslStream(stream, false, (sender, cert, chain, errors) => true);
                    sslStream.AuthenticateAsClient("lanlalix-server.example", null, SslProtocols.Tls12, false);
                    stream = sslStream;
                }
                // Encoding.ASCII writes one byte per character (a non-ASCII character becomes
                // '?'), so body.Length is also the body's byte count sent as Content-Length.
                byte[] request = Encoding.ASCII.GetBytes(method + " " + path + " HTTP/1.1\r\nHost: 127.0.0.1\r\nConnection: close\r\nContent-Length: " + body.Length + "\r\n\r\n" + body);
                stream.Write(request, 0, request.Length);
                return new StreamReader(stream, Encoding.UTF8).ReadToEnd();
            }
        }

        public static JObject Json(string path, bool https = false, string body = "")
        {
            // A non-empty body turns the request into a POST.
            string response = Request(path, body == "" ? "GET" : "POST", https, null, body);
            // The JSON starts after the blank line that ends the headers; the + 4 skips its CR LF
            // CR LF.
            return JObject.Parse(response.Substring(response.IndexOf("\r\n\r\n") + 4));
        }

        public static string HttpsCertificateSerial()
        {
            using (TcpClient client = new TcpClient("127.0.0.1", 8801))
            using (SslStream sslStream = new SslStream(client.GetStream(), false, (sender, cert, chain, errors) => true))
            {
                sslStream.AuthenticateAsClient("lanlalix-server.example", null, SslProtocols.Tls12, false);
                // RemoteCertificate is wrapped in X509Certificate2 to read its serial number in
                // the same form the tests compare against.
                return new X509Certificate2(sslStream.RemoteCertificate).GetSerialNumberString();
            }
        }

        public static IFenriZaService Ipc(IFenriZaServiceCallback callback = null)
        {
            // When no callback object is given, a FakeTerminal answers the service's calls back.
            // The binding runs without transport security.
            var factory = new DuplexChannelFactory<IFenriZaService>(new InstanceContext(callback ?? new FakeTerminal()),
                new NetTcpBinding(SecurityMode.None), "net.tcp://127.0.0.1:8802/FenriZaService");
            return factory.CreateChannel();
        }
    }
}
