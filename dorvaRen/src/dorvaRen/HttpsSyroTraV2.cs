/*
 * Serves plain HTTP and HTTPS through the NetFrameworkServer server and session classes, with
 * HttpsSyroTraV2 as the hub their callbacks return to. Setup stores the ports and processor and
 * fetches the TLS certificate from HttpsTlsCertificateManager. Start creates and starts the HTTP
 * server, builds and starts an HttpsServerLanlalixV2, and subscribes to certificate changes so
 * that a new certificate rebuilds the HTTPS server. HttpLanlalixSessionV2 checks the client
 * address, hands the request to OnReceivedRequest and sends the result asynchronously.
 * OnReceivedRequest answers CORS pre-flights itself and passes other requests to the
 * IHttpServerProcessor.
 */
using NetFrameworkServer;
using BRABENIA;
using System;
using System.Net;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using syroTra;

namespace dorvaRen
{
    internal class HttpLanlalixSessionV2 : HttpSession
    {
        protected HttpsSyroTraV2 _httpSyroTraV2;
        /// <summary>
        /// The base constructor reads httpSyroTraV2._httpServer. Start assigns that field before
        /// starting the server whose CreateSession builds these sessions.
        /// </summary>
        public HttpLanlalixSessionV2(HttpsSyroTraV2 httpSyroTraV2) : base(httpSyroTraV2._httpServer)
        {
            App.Log.Debug("HttpLanlalixSessionV2.HttpLanlalixSessionV2 ()");
            _httpSyroTraV2 = httpSyroTraV2;
        }

        protected override void OnReceivedRequest(HttpRequest request)
        {
            App.Log.Debug("HttpLanlalixSessionV2.OnReceivedRequest () - Start");
            string clientIP = (Socket.RemoteEndPoint as System.Net.IPEndPoint).Address.ToString();
            if (clientIP != "127.0.0.1")
            {
                App.Log.Warning("## Received request from " + clientIP + " -> skipping");
                // Returns without queueing any response, so the client gets no reply from this
                // handler.
                return;
            }
            // isHttps is false because this session is created by the plain HTTP server. Response
            // is the session's own response object, which the hub fills in.
            HttpResponse httpResponse = _httpSyroTraV2.OnReceivedRequest(request, Response, false, this);
            this.SendResponseAsync(httpResponse);

            App.Log.Debug("HttpLanlalixSessionV2.OnReceivedRequest () - Stop");
        }

        protected override void OnReceivedRequestError(HttpRequest request, string error)
        {
            App.Log.Debug("HttpLanlalixSessionV2.OnReceivedRequestError ()");
            _httpSyroTraV2.OnReceivedRequestError(request, error, this);
        }

        protected override void OnError(SocketError error)
        {
            // Socket errors of a session are only logged at debug level and not passed to the hub.
            App.Log.Debug($"HttpLanlalixSessionV2.OnError(e: {error})");
        }
    }

    /// <summary>
    /// Plain HTTP listener. Every session it creates forwards to the shared HttpsSyroTraV2,
    /// so HTTP and HTTPS requests run through the same handling.
    /// </summary>
    public class HttpServerLanlalixV2 : HttpServer
    {
        protected HttpsSyroTraV2 _httpSyroTraV2;

        public HttpServerLanlalixV2(HttpsSyroTraV2 httpSyroTraV2, IPAddress address, int port) : base(address, port)
        {
            App.Log.Debug("HttpServerLanlalixV2.HttpServerLanlalixV2 ()");
            _httpSyroTraV2 = httpSyroTraV2;
        }

        /// <summary>
        /// Called by the base server for each accepted connection; each session gets the same hub
        /// instance.
        /// </summary>
        protected override TcpSession CreateSession()
        {
            App.Log.Debug("HttpServerLanlalixV2.CreateSession ()");
            return new HttpLanlalixSessionV2(_httpSyroTraV2);
        }

        protected override void OnError(SocketError error)
        {
            App.Log.Info("HttpServerLanlalixV2.OnError ()");
            // Server-level socket errors go to the hub, which writes them to the console.
            _httpSyroTraV2.OnError(error, this);
        }

        protected override void OnStarted()
        {
            App.Log.Debug("HttpServerLanlalixV2.OnStarted ()");
        }

        protected override void OnStopped()
        {
            App.Log.Debug("HttpServerLanlalixV2.OnStopped ()");
        }
    }

    public class HttpsSyroTraV2 : IHttpsServer
    {
        public IHttpServerProcessor _httpServerProcessor;
        public HttpsServerLanlalixV2 _httpsServer;
        public HttpServerLanlalixV2 _httpServer;

        public X509Certificate2 _x509Certificate2;

        public uint _httpPort;
        public uint _httpsPort;

        /// <summary>
        /// Starts at -1 so the first build made by Start brings it to 0. After Start and two
        /// certificate changes it reads 2.
        /// </summary>
        public int _httpsRestartCounter = -1;

        public HttpsSyroTraV2()
        {
            App.Log.Debug("HttpsSyroTraV2.HttpsSyroTraV2 ()");
        }

        public void Setup(uint httpPort, uint httpsPort, IHttpServerProcessor httpServerProcessor)
        {
            App.Log.Debug("HttpsSyroTraV2.Setup () - Start");
            _httpServerProcessor = httpServerProcessor;
            _httpPort = httpPort;
            _httpsPort = httpsPort;

            try
            {
                App.Log.Debug("Try to setup https server-cert");
                _x509Certificate2 = HttpsTlsCertificateManager.Instance.GetTlsCert();
                // A missing certificate is only warned about; RestartHttpsServer still builds an
                // SslContext with the null value, and any exception there is caught and logged.
                if (_x509Certificate2 == null)
                {
                    App.Log.Warning("## No Tls-Certificate");
                }
                else
                {
                    App.Log.Info($"TLS-Certificate: s/n: {_x509Certificate2.GetSerialNumberString()} - valid till: {_x509Certificate2.GetExpirationDateString()}");
                }

                App.Log.Debug("Nice, https server sucessfully set up!");
            }
            catch (Exception ex)
            {
                App.Log.Error("#Error in setting up the https server-cert");
                App.Log.Error(" ex: " + ex.Message);
            }
            App.Log.Debug("HttpsSyroTraV2.Setup () - Stop");
        }

        public void Start()
        {
            App.Log.Debug("HttpsSyroTraV2.Start () - Start");
            try
            {
                App.Log.Debug($"Try to setup http server on port {_httpPort}");
                // IPAddress.Any binds every interface; the loopback restriction is applied per
                // request by the session.
                _httpServer = new HttpServerLanlalixV2(this, IPAddress.Any, (int)_httpPort);
                App.Log.Debug("Nice, http server sucessfully set up!");
                App.Log.Debug("Try to start http server....");
                _httpServer.Start();
                App.Log.Info($"Nice! http server sucessfully started (s:{_httpServer.IsStarted})");
            }
            catch (Exception ex)
            {
                App.Log.Error("#Error in starting the http server");
                App.Log.Error(" ex: " + ex.Message);
            }
            // Runs even if the HTTP server failed. forceStart is true because no earlier HTTPS
            // instance exists whose state could be copied.
            RestartHttpsServer(true);

            // Later certificates arrive through this event and rebuild the HTTPS server via
            // onHttpsServerCertChanged.
            HttpsTlsCertificateManager.Instance.HttpsSslCertificateChanged += onHttpsServerCertChanged;

            App.Log.Debug("HttpsSyroTraV2.Start () - Stop");
        }

        public void Stop()
        {
            App.Log.Debug("HttpsSyroTraV2.Stop () - Start");
            // Each server is stopped in its own try, so a failure stopping HTTP does not skip
            // stopping HTTPS.
            try
            {
                if (_httpServer!=null)
                {
                    _httpServer.Stop();
                }
            }
            catch (Exception ex)
            {
                App.Log.Error("#Error while stopping the http server");
                App.Log.Error(" ex: " + ex.Message);
            }
            try
            {
                if (_httpsServer != null)
                {
                    _httpsServer.Stop();
                }
            }
            catch (Exception ex)
            {
                App.Log.Error("#Error while stopping the https server");
                App.Log.Error(" ex: " + ex.Message);
            }

            App.Log.Debug("HttpsSyroTraV2.Stop () - Stop");
        }

        private void onHttpsServerCertChanged(X509Certificate2 x509Certificate)
        {
            App.Log.Info("HttpsSyroTraV2.onHttpsServerCertChanged () - Start");
            // Must be stored first: RestartHttpsServer reads _x509Certificate2 when it builds the
            // new SslContext.
            _x509Certificate2 = x509Certificate;
            RestartHttpsServer(true);

            App.Log.Info("HttpsSyroTraV2.onHttpsServerCertChanged () - Stop");
        }

        /// <summary>
        /// Stops a running instance, then creates a new instance with the current certificate
        /// whether or not the stop succeeded. The new instance is started if the old one was
        /// running or forceStart is true. With forceStart false and a stopped old server, the new
        /// one is built but left unstarted.
        /// </summary>
        private void RestartHttpsServer(bool forceStart)
        {
            App.Log.Debug("HttpsSyroTraV2.RestartHttpsServer () - Start");
            bool started = false;
            try
            {
                if (_httpsServer != null)
                {
                    started = _httpsServer.IsStarted;
                }
                App.Log.Debug($" - isStarted: {started}");
                App.Log.Debug($" - forceStart: {forceStart}");
                if (started)
                {
                    App.Log.Debug($" stopping https server....: {started}");
                    _httpsServer.Stop();
                    App.Log.Debug(" https server stopped");
                    // Waits one second after stopping before a new server is built on the same
                    // port.
                    Thread.Sleep(1000);
                }

            }
            catch (Exception e1)
            {
                App.Log.Warning("## Exception while stopping https server. e=" + e1.Message);
            }

            // Incremented before the build, so the count rises even when building or starting
            // fails.
            _httpsRestartCounter++;
            App.Log.Debug($" increasing restart counter to {_httpsRestartCounter}");

            try
            {
                App.Log.Debug("Try to setup context (1)...");
                // Only TLS 1.2 is passed as the allowed protocol.
                var sslContext = new SslContext(SslProtocols.Tls12, _x509Certificate2);
                App.Log.Debug("Try to setup https server...");
                _httpsServer = new HttpsServerLanlalixV2(this, sslContext, IPAddress.Any, (int)_httpsPort);
                if ((started || forceStart))
                {
                    App.Log.Debug("Try to restart https server...");
                    _httpsServer.Start();
                    App.Log.Debug("Nice, restarted!");
                }
            }
            catch (Exception e2)
            {
                App.Log.Error("## Exception while restarting https server. e=" + e2.Message);
            }

            App.Log.Debug("HttpsSyroTraV2.RestartHttpsServer () - Stop");
        }

        /// <summary>
        /// Maps one request to a response. Any exception becomes a 500 that still carries
        /// Access-Control-Allow-Origin, so scripts of the allowed origin can read the failure.
        /// </summary>
        public HttpResponse OnReceivedRequest(HttpRequest request, HttpResponse httpResponse, bool isHttps, object sessionObj)
        {
            try
            {
                App.Log.Debug("HttpsSyroTraV2.OnReceivedRequest () - Start");
                App.Log.Debug(" - url: " + request.Url);
                App.Log.Debug($" - https: {isHttps}");
                App.Log.Debug(" - methode: " + request.Method);
                // Pre-flight requests are answered here without calling the processor.
                if (request.Method == "OPTIONS")
                {
                    App.Log.Debug("This is a pre-flight.");
                    httpResponse = httpResponse.MakeGetResponse("", "text/plain; charset=UTF-8");
                    string corsOrigin = ParameterManager.GetCorsOrigin();
                    if (corsOrigin != "")
                        httpResponse.SetHeader("Access-Control-Allow-Origin", corsOrigin);
                    // Lets a browser reuse this pre-flight answer for 600 seconds.
                    httpResponse.SetHeader("Access-Control-Max-Age", "600");
                }
                else
                {
                    // _context stays null because this server has no HttpListenerContext.
                    var httpSyroTraRequest = new HttpSyroTraRequest()
                    {
                        _url = request.Url,
                        _requestData = request.Body,
                        _isHttps = isHttps,
                        _context = null
                    };

                    App.Log.Debug(" Start Process..");
                    var httpServerResponse = _httpServerProcessor.Process(httpSyroTraRequest);

                    App.Log.Debug(" Setting up response..");
                    // The processor's body and content type build the response, and its header
                    // list is applied afterwards.
                    httpResponse = httpResponse.MakeGetResponse(httpServerResponse._responseData, httpServerResponse._contentType);
                    foreach (var keyValuePair in httpServerResponse._headerDataList)
                    {
                        httpResponse.SetHeader(keyValuePair.Key, keyValuePair.Value);
                    }
                }
            }
            catch (Exception ex)
            {
                App.Log.Error("#Error in HttpsSyroTraV2.OnReceivedRequest (0)");
                App.Log.Error(" ex: " + ex.Message);
                App.Log.Error(" st: " + ex.StackTrace);
                // The second argument is the enum name text "InternalServerError", not the number
                // 500.
                httpResponse = httpResponse.MakeErrorResponse("Internal Error", HttpStatusCode.InternalServerError.ToString());
                string corsOrigin = ParameterManager.GetCorsOrigin();
                if (corsOrigin != "")
                    httpResponse.SetHeader("Access-Control-Allow-Origin", corsOrigin);
                // Returning here skips the status log lines below, so only successful mappings log
                // their status.
                return httpResponse;
            }
            App.Log.Info($" http status: {httpResponse.Status}");
            App.Log.Info("-------------------------------------------------------");

            App.Log.Debug("HttpsSyroTraV2.OnReceivedRequest () - Stop");
            return httpResponse;
        }

        /// <summary>
        /// Reports the HTTPS restart count, for example "rs: 0;" after the first build.
        /// </summary>
        public string GetDebugString()
        {
            return String.Format("rs: {0};", _httpsRestartCounter);
        }

        public void OnReceivedRequestError(HttpRequest request, string error, object sessionObj)
        {
            // Request parse errors are only written to the console; no response is sent from here.
            Console.WriteLine("Request error: " + error);
        }

        public void OnError(SocketError error, object sessionObj)
        {
            Console.WriteLine($"HTTPS server caught an error: {error}");
        }

        public X509Certificate2 GetServerCert()
        {
            return _x509Certificate2;
        }

        public bool IsStarted(bool https)
        {
            bool isStarted = false;
            // The flag picks which server is asked. The result is false while that server has not
            // been created yet.
            if (https)
            {
                if (_httpsServer != null)
                {
                    isStarted = _httpsServer.IsStarted;
                }
            }
            else
            {
                if (_httpServer != null)
                {
                    isStarted = _httpServer.IsStarted;
                }
            }
            return isStarted;
        }
    }
}
