/*
 * Listens on a loopback port the system picks and serves one connection at a time on a background
 * thread. For each connection it reads the CONNECT head, records its first line, and replies that
 * the tunnel is established. It then runs TLS 1.2 as the server over the same socket, reads one
 * request head, and answers with Body. Tests point a client's proxy at Port, may swap Body between
 * requests, and read Requests. Dispose stops the listener, which ends the thread.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;

namespace Tests
{
    /// <summary>
    /// A proxy on loopback that ends every CONNECT tunnel itself: TLS with the given certificate,
    /// then Body as the answer to any request. It stands for the certificate server.
    /// </summary>
    public sealed class TunnelProxy : IDisposable
    {
        /// <summary>
        /// Port 0 lets the system choose a free port.
        /// </summary>
        private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);
        /// <summary>
        /// Locked when a line is added, because the accept thread writes it while tests may read
        /// it.
        /// </summary>
        public readonly List<string> Requests = new List<string>();
        public byte[] Body;

        public int Port { get { return ((IPEndPoint)_listener.LocalEndpoint).Port; } }

        public TunnelProxy(X509Certificate2 certificate, byte[] body)
        {
            Body = body;
            _listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    try
                    {
                        using (TcpClient client = _listener.AcceptTcpClient())
                        using (SslStream sslStream = Tunnel(client.GetStream(), certificate))
                        {
                            ReadHead(sslStream);
                            // Body is read once per connection, so a change takes effect on the
                            // next request.
                            byte[] answer = Body;
                            // Content-Length and "Connection: close" let the client read the whole
                            // answer before the stream is closed at the end of the using block.
                            byte[] head = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: " + answer.Length + "\r\nConnection: close\r\n\r\n");
                            sslStream.Write(head, 0, head.Length);
                            sslStream.Write(answer, 0, answer.Length);
                        }
                    }
                    catch (ObjectDisposedException)
                    {
                        return;
                    }
                    catch (Exception)
                    {
                        // After Stop the accept call fails. That ends the loop, while an error in
                        // a single connection just moves on to the next one.
                        if (_listener.Server == null || !_listener.Server.IsBound)
                            return;
                    }
                }
            }) { IsBackground = true }.Start();
        }

        private SslStream Tunnel(NetworkStream stream, X509Certificate2 certificate)
        {
            string connect = ReadHead(stream);
            lock (Requests)
                Requests.Add(connect.Substring(0, connect.IndexOf("\r\n")));
            byte[] established = Encoding.ASCII.GetBytes("HTTP/1.1 200 Connection established\r\n\r\n");
            stream.Write(established, 0, established.Length);
            SslStream sslStream = new SslStream(stream);
            // No client certificate is asked for, and revocation is not checked.
            sslStream.AuthenticateAsServer(certificate, false, SslProtocols.Tls12, false);
            return sslStream;
        }

        private static string ReadHead(Stream stream)
        {
            StringBuilder head = new StringBuilder();
            // Reads one byte at a time, so nothing after the blank line is consumed. That leaves
            // the TLS bytes for SslStream.
            while (!head.ToString().EndsWith("\r\n\r\n"))
            {
                int b = stream.ReadByte();
                // A closed stream before the blank line throws instead of looping forever.
                if (b < 0)
                    throw new IOException("closed");
                head.Append((char)b);
            }
            return head.ToString();
        }

        public void Dispose()
        {
            _listener.Stop();
        }
    }
}
