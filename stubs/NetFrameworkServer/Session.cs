// Replacement for the NetFrameworkServer library (see Server.cs): sessions that read HTTP/1.1
// requests from a connection and write the responses back.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;

namespace NetFrameworkServer
{
    public class HttpRequest
    {
        public string Method { get; internal set; }
        public string Url { get; internal set; }
        public string Body { get; internal set; }
    }

    public class HttpResponse
    {
        private readonly List<KeyValuePair<string, string>> _headers = new List<KeyValuePair<string, string>>();
        private byte[] _body = new byte[0];

        public int Status { get; private set; } = 200;

        public HttpResponse MakeGetResponse(string content, string contentType) { return Make(200, content, contentType); }

        public HttpResponse MakeErrorResponse(string content, string contentType) { return Make(500, content, contentType); }

        private HttpResponse Make(int status, string content, string contentType)
        {
            _body = Encoding.UTF8.GetBytes(content);
            _headers.Clear();
            Status = status;
            return SetHeader("Content-Type", contentType);
        }

        public HttpResponse SetHeader(string name, string value)
        {
            _headers.RemoveAll(h => string.Equals(h.Key, name, StringComparison.OrdinalIgnoreCase));
            _headers.Add(new KeyValuePair<string, string>(name, value));
            return this;
        }

        internal byte[] ToBytes()
        {
            StringBuilder head = new StringBuilder();
            head.AppendFormat("HTTP/1.1 {0} {1}\r\n", Status, Status == 200 ? "OK" : "Internal Server Error");
            foreach (var header in _headers)
                head.AppendFormat("{0}: {1}\r\n", header.Key, header.Value);
            head.AppendFormat("Content-Length: {0}\r\n\r\n", _body.Length);
            byte[] headBytes = Encoding.ASCII.GetBytes(head.ToString());
            byte[] bytes = new byte[headBytes.Length + _body.Length];
            headBytes.CopyTo(bytes, 0);
            _body.CopyTo(bytes, headBytes.Length);
            return bytes;
        }
    }

    /// <summary>
    /// One connection: reads requests (request line, headers, a Content-Length body) until the
    /// client closes it or asks for "Connection: close".
    /// </summary>
    public class TcpSession
    {
        private Stream _stream;

        public Socket Socket { get; private set; }
        public HttpResponse Response { get; private set; }

        internal void Run(Socket socket)
        {
            Socket = socket;
            try
            {
                _stream = OpenStream(new NetworkStream(socket, true));
                while (ReceiveRequest())
                {
                }
            }
            catch (Exception e)
            {
                SocketException socketError = (e as SocketException) ?? (e.InnerException as SocketException);
                OnError(socketError != null ? socketError.SocketErrorCode : SocketError.ConnectionAborted);
            }
            finally
            {
                if (_stream != null)
                    _stream.Dispose();
                socket.Close();
            }
        }

        internal virtual Stream OpenStream(NetworkStream stream)
        {
            return stream;
        }

        private bool ReceiveRequest()
        {
            string line = ReadLine();
            if (line == null)
                return false;
            HttpRequest request = new HttpRequest();
            string[] requestLine = line.Split(' ');
            if (requestLine.Length != 3 || !requestLine[2].StartsWith("HTTP/"))
                return Fail(request, "invalid request line: " + line);
            request.Method = requestLine[0];
            request.Url = requestLine[1];

            int contentLength = 0;
            bool close = false;
            while ((line = ReadLine()) != "")
            {
                if (line == null)
                    return false;
                int colon = line.IndexOf(':');
                if (colon <= 0)
                    return Fail(request, "invalid header: " + line);
                string name = line.Substring(0, colon).Trim();
                string value = line.Substring(colon + 1).Trim();
                if (name.Equals("Content-Length", StringComparison.OrdinalIgnoreCase) && (!int.TryParse(value, out contentLength) || contentLength < 0))
                    return Fail(request, "invalid Content-Length: " + value);
                if (name.Equals("Connection", StringComparison.OrdinalIgnoreCase) && value.Equals("close", StringComparison.OrdinalIgnoreCase))
                    close = true;
            }
            byte[] body = new byte[contentLength];
            for (int read = 0, n; read < contentLength; read += n)
            {
                if ((n = _stream.Read(body, read, contentLength - read)) == 0)
                    return false;
            }

            request.Body = Encoding.UTF8.GetString(body);
            Response = new HttpResponse();
            OnReceivedRequest(request);
            return !close;
        }

        private bool Fail(HttpRequest request, string error)
        {
            OnReceivedRequestError(request, error);
            return false;
        }

        /// <summary>
        /// A line without its CR LF; null when the connection closed first.
        /// </summary>
        private string ReadLine()
        {
            StringBuilder line = new StringBuilder();
            int b;
            while ((b = _stream.ReadByte()) != '\n')
            {
                if (b < 0)
                    return null;
                line.Append((char)b);
            }
            return line.ToString().TrimEnd('\r');
        }

        public bool SendResponseAsync(HttpResponse response)
        {
            byte[] bytes = response.ToBytes();
            _stream.Write(bytes, 0, bytes.Length);
            _stream.Flush();
            return true;
        }

        protected virtual void OnReceivedRequest(HttpRequest request) { }
        protected virtual void OnReceivedRequestError(HttpRequest request, string error) { }
        protected virtual void OnError(SocketError error) { }
    }

    /// <summary>
    /// A session whose connection is a TLS server stream with the server's SslContext.
    /// </summary>
    public class SslSession : TcpSession
    {
        private readonly SslContext _context;

        public SslSession(HttpsServer server)
        {
            _context = server.Context;
        }

        internal override Stream OpenStream(NetworkStream stream)
        {
            SslStream sslStream = new SslStream(stream, false);
            sslStream.AuthenticateAsServer(_context.Certificate, false, _context.Protocols, false);
            return sslStream;
        }
    }

    public class HttpSession : TcpSession
    {
        public HttpSession(HttpServer server) { }
    }

    public class HttpsSession : SslSession
    {
        public HttpsSession(HttpsServer server) : base(server) { }
    }
}
