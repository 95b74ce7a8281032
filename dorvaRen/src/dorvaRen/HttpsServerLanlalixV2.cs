using NetFrameworkServer;

namespace dorvaRen
{
  /// <summary>
  /// One session per HTTPS connection. Request handling is passed to the shared
  /// HttpsSyroTraV2.
  /// </summary>
  internal class HttpsLanlalixSessionV2 : HttpsSession
  {
    /// <summary>
    /// Shared handler taken from the server; its _httpsServer is also handed to the base session,
    /// so the session is attached to that server.
    /// </summary>
    protected HttpsSyroTraV2 _httpSyroTraV2;

    public HttpsLanlalixSessionV2(HttpsSyroTraV2 httpSyroTraV2)
      : base (httpSyroTraV2._httpsServer)
    {
      BRABENIA.App.Log.Debug("HttpsLanlalixSessionV2.HttpsLanlalixSessionV2 ()");
      _httpSyroTraV2 = httpSyroTraV2;
    }

    protected override void OnReceivedRequest(HttpRequest request)
    {
      // The address is read as text for the string comparison below, so an IPv6 loopback address
      // such as ::1 gives a different string and is skipped.
      string IpAddr = (((System.Net.IPEndPoint)Socket.RemoteEndPoint).Address.ToString());
      BRABENIA.App.Log.Debug("HttpsLanlalixSessionV2.OnReceivedRequest () - Start");

      if (IpAddr != "127.0.0.1")
      { 
        BRABENIA.App.Log.Warning("## Received request from " + IpAddr + " -> skipping");
        // Returning here sends no response at all, so a non-local client gets no HTTP answer to
        // this request.
        return;
      }

      // The handler is given this session's Response object and the session itself, and it returns
      // the response that the next line sends asynchronously.
      var response = _httpSyroTraV2.OnReceivedRequest(request, Response, 
                                                           true,
                                                           this);

      SendResponseAsync(response);
      BRABENIA.App.Log.Debug("HttpsLanlalixSessionV2.OnReceivedRequest () - Stop");
    }

    protected override void OnReceivedRequestError(HttpRequest request, string error)
    {
      BRABENIA.App.Log.Debug("HttpsLanlalixSessionV2.OnReceivedRequestError () - Start");
      // No response is sent here; whether anything goes back to the client is left to the shared
      // handler.
      _httpSyroTraV2.OnReceivedRequestError(request, error, this);
      BRABENIA.App.Log.Debug("HttpsLanlalixSessionV2.OnReceivedRequestError () - Stop");
    }

    protected override void OnError(System.Net.Sockets.SocketError error)
    {
      BRABENIA.App.Log.Debug("HttpsLanlalixSessionV2.OnReceivedRequestError () - Start");
      _httpSyroTraV2.OnError(error, this);
      BRABENIA.App.Log.Debug("HttpsLanlalixSessionV2.OnReceivedRequestError () - Stop");
    }

  }

  /// <summary>
  /// HTTPS listener bound to the given address and port. Every connection is handed to the same
  /// HttpsSyroTraV2.
  /// </summary>
  public class HttpsServerLanlalixV2 : HttpsServer
  {
    protected HttpsSyroTraV2 _httpSyroTraV2;

    public HttpsServerLanlalixV2(HttpsSyroTraV2 httpSyroTraV2, SslContext context, System.Net.IPAddress address, int port)
      : base (context, address, port)
    {
      BRABENIA.App.Log.Debug("HttpsServerLanlalixV2.HttpsServerLanlalixV2 () - Start");
      _httpSyroTraV2 = httpSyroTraV2;
      BRABENIA.App.Log.Debug("HttpsServerLanlalixV2.HttpsServerLanlalixV2 () - Stop");
    }

    protected override SslSession CreateSession()
    {
      BRABENIA.App.Log.Debug("HttpsServerLanlalixV2.CreateSession ()");
      // A new session is built per connection, and all sessions share one HttpsSyroTraV2
      // instance.
      return new HttpsLanlalixSessionV2(_httpSyroTraV2);
    }

    /// <summary>
    /// Server-level socket errors are only logged, while per-session errors go through the
    /// session's own OnError to the handler.
    /// </summary>
    protected override void OnError(System.Net.Sockets.SocketError error)
    {
      BRABENIA.App.Log.Debug(string.Format("HttpsServerLanlalixV2.OnError(e: {0})", error));
    }

    protected override void OnStarted()
    {
      BRABENIA.App.Log.Debug("HttpsServerLanlalixV2.OnStarted ()");
    }

    protected override void OnStopped()
    {
      BRABENIA.App.Log.Debug("HttpsServerLanlalixV2.OnStopped ()");
    }
  }
}
