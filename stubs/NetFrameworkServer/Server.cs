// Replacement for the NetFrameworkServer library, which no registry serves: a small HTTP/1.1 and
// HTTPS server with only the members HttpsSyroTraV2.cs and HttpsServerLanlalixV2.cs use.
using System.Net;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Threading;

namespace NetFrameworkServer
{
    public class SslContext
    {
        public SslProtocols Protocols { get; private set; }
        public X509Certificate2 Certificate { get; private set; }

        public SslContext(SslProtocols protocols, X509Certificate2 certificate)
        {
            Protocols = protocols;
            Certificate = certificate;
        }
    }

    /// <summary>
    /// Listens on a TCP port and runs one session per accepted connection on its own thread.
    /// </summary>
    public abstract class TcpServer
    {
        private readonly TcpListener _listener;

        public bool IsStarted { get; private set; }

        protected TcpServer(IPAddress address, int port)
        {
            _listener = new TcpListener(address, port);
            _listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        }

        internal abstract TcpSession NewSession();

        public bool Start()
        {
            _listener.Start();
            IsStarted = true;
            new Thread(Accept) { IsBackground = true }.Start();
            OnStarted();
            return true;
        }

        public bool Stop()
        {
            if (!IsStarted)
                return false;
            IsStarted = false;
            _listener.Stop();
            OnStopped();
            return true;
        }

        private void Accept()
        {
            while (IsStarted)
            {
                try
                {
                    Socket socket = _listener.AcceptSocket();
                    TcpSession session = NewSession();
                    new Thread(() => session.Run(socket)) { IsBackground = true }.Start();
                }
                catch (SocketException e)
                {
                    if (IsStarted)
                        OnError(e.SocketErrorCode);
                }
                catch (System.ObjectDisposedException)
                {
                }
            }
        }

        protected virtual void OnStarted() { }
        protected virtual void OnStopped() { }
        protected virtual void OnError(SocketError error) { }
    }

    public class HttpServer : TcpServer
    {
        public HttpServer(IPAddress address, int port) : base(address, port) { }

        protected virtual TcpSession CreateSession() { return new HttpSession(this); }

        internal override TcpSession NewSession() { return CreateSession(); }
    }

    public class HttpsServer : TcpServer
    {
        public SslContext Context { get; private set; }

        public HttpsServer(SslContext context, IPAddress address, int port) : base(address, port)
        {
            Context = context;
        }

        protected virtual SslSession CreateSession() { return new HttpsSession(this); }

        internal override TcpSession NewSession() { return CreateSession(); }
    }
}
