/*
 * Serves HTTP and HTTPS on two ports through one HttpListener. Each request's raw URL and body go
 * to the IHttpServerProcessor given to Setup, and its result is written back as UTF-8. Setup must
 * run before Start, because Listen reads the ports stored by Initialize and Process calls the
 * stored processor. Start runs Listen on its own thread, which waits for each request and starts a
 * further thread that runs Process for it. Stop sets _endThreads before stopping the listener, so
 * the exception this raises in Listen is logged as a shutdown rather than an error.
 */
using System;
using System.Net;
using System.Threading;
using BRABENIA;
using System.Text;
using System.IO;
using syroTra;
using System.Security.Cryptography.X509Certificates;

namespace dorvaRen
{
    class HttpsSyroTraV1 : IHttpsServer
    {
        private Thread _serverThread;
        private string _rootDirectory;
        private HttpListener _listener;
        private uint _port;
        private uint _portSsl;
        /// <summary>
        /// Set by Stop before the listener is stopped; both catch blocks in Listen read it to tell
        /// an intended shutdown from a failure.
        /// </summary>
        private bool _endThreads;

        private IHttpServerProcessor _httpServerProcessor;

        public uint Port
        {
            get { return _port; }
            private set { }
        }

        public uint PortSsl
        {
            get { return _portSsl; }
            private set { }
        }

        public HttpsSyroTraV1()
        {
        }

        public void Setup(uint httpPort, uint httpsPort, IHttpServerProcessor httpServerProcessor)
        {
            _httpServerProcessor = httpServerProcessor;
            // The root directory is passed as an empty string.
            Initialize("", httpPort, httpsPort);
        }

        public void Start()
        {
            // Listen gets its own thread because GetContext blocks until a request arrives, and
            // Start must return.
            _serverThread = new Thread(this.Listen);
            _serverThread.Start();
        }

        public void Stop()
        {
            // The flag must be set before _listener.Stop(), since stopping makes the blocked
            // GetContext throw and Listen checks the flag in its catch.
            _endThreads = true;
            _listener.Stop();
            _serverThread.Abort();
            Thread.Sleep(1000);
        }

        private void Initialize(string path, uint port, uint portSsl)
        {
            App.Log.Info($"Initializing HTTP/S Server with port {port}/{portSsl}");
            _endThreads = false;
            _rootDirectory = path;
            _port = port;
            _portSsl = portSsl;
        }

        private void Listen()
        {
            try
            {
                _listener = new HttpListener();
                // The "*" host matches any host name, so one listener takes both the plain and the
                // TLS port.
                _listener.Prefixes.Add("http://*:" + _port.ToString() + "/");
                _listener.Prefixes.Add("https://*:" + _portSsl.ToString() + "/");
                _listener.Start();

                while (true)
                {
                    try
                    {
                        HttpListenerContext context = _listener.GetContext();
                        // One thread per request keeps a slow processor call from holding up the
                        // next GetContext.
                        Thread t = new Thread(new ParameterizedThreadStart(Process));
                        t.Start(context);
                    }
                    catch (Exception e1)
                    {
                        if (_endThreads)
                        {
                            App.Log.Info("Stopping HTTP Server(1)");
                            // Rethrowing leaves the while loop; the outer catch then logs the
                            // second stopping message and Listen returns, ending the server
                            // thread.
                            throw e1;
                        }
                        App.Log.Error("#Error in SimpleHTTPServer.Listen(0)");
                        App.Log.Error(" ex: " + e1.Message);
                        App.Log.Error(" st: " + e1.StackTrace);
                    }
                }
            }
            catch (Exception e0)
            {
                if (_endThreads)
                {
                    App.Log.Info("Stopping HTTP Server(2)");
                }
                else
                {
                    App.Log.Error("#Error in SimpleHTTPServer.Listen(1)");
                    App.Log.Error(" ex: " + e0.Message);
                    App.Log.Error(" st: " + e0.StackTrace);
                }
            }
        }

        /// <summary>
        /// Unlike the V2 session, a non-loopback request is rejected by throwing, so the caller
        /// receives a 500.
        /// </summary>
        private void Process(object contextInp)
        {
            HttpListenerContext context = null;
            try
            {
                App.Log.Info("-------------------------------------------------------");
                UTF8Encoding enc2 = new UTF8Encoding();

                context = (HttpListenerContext)contextInp;

                string clientIPString = context.Request.RemoteEndPoint.Address.ToString();
                // Both the IPv4 and the IPv6 loopback text are accepted.
                if (clientIPString != "127.0.0.1" && clientIPString != "::1")
                {
                    App.Log.Error($"#ERROR Request not from 127.0.0.1 but from {clientIPString}");
                    throw new Exception($"Inv. Request from {clientIPString}");
                }

                // Reads the whole body into one string before the processor is called, so an empty
                // body gives an empty string.
                string postData = (new StreamReader(context.Request.InputStream)).ReadToEnd();

                var httpSyroTraRequest = new HttpSyroTraRequest()
                {
                    _url = context.Request.RawUrl,
                    _requestData = postData,
                    _context = context
                };

                var httpServerResponse = _httpServerProcessor.Process(httpSyroTraRequest);

                // ContentLength64 must be the byte count, not the character count: a body of "é"
                // is 1 character but 2 bytes here.
                byte[] buf = enc2.GetBytes(httpServerResponse._responseData);
                // Status 200 is set for every response the processor returns; its own headers are
                // added after the content type.
                context.Response.StatusCode = 200;
                context.Response.ContentType = httpServerResponse._contentType;
                context.Response.ContentLength64 = buf.Length;
                foreach(var keyValuePair in httpServerResponse._headerDataList)
                {
                    context.Response.AddHeader(keyValuePair.Key, keyValuePair.Value);
                }

                context.Response.OutputStream.Write(buf, 0, buf.Length);
                context.Response.OutputStream.Flush();
            }
            catch (Exception ex)
            {
                App.Log.Error("#Error in SimpleHTTPServer.Process (0)");
                App.Log.Error(" ex: " + ex.Message);
                App.Log.Error(" st: " + ex.StackTrace);
                // No body is written here; only status 500 and, if configured, the CORS header, so
                // scripts of that origin can read the failure.
                context.Response.StatusCode = (int)(HttpStatusCode.InternalServerError);
                string corsOrigin = ParameterManager.GetCorsOrigin();
                if (corsOrigin != "")
                    context.Response.AddHeader("Access-Control-Allow-Origin", corsOrigin);
            }
            App.Log.Info($"http status: {context.Response.StatusCode}");
            App.Log.Info("-------------------------------------------------------");
            // Closing the output stream sends the response. It runs after both the success path
            // and the catch.
            context.Response.OutputStream.Close();
        }

        public X509Certificate2 GetServerCert()
        {
            return null;
        }

        public string GetDebugString()
        {
            return ";";
        }

        public bool IsStarted(bool https)
        {
            // The https argument is ignored because one listener serves both ports.
            return _listener != null && _listener.IsListening;
        }

        public void Dispose()
        {
        }
    }
}
