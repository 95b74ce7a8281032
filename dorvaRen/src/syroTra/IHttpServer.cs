/*
 * Declares an HTTP and HTTPS server that hands each incoming request to a processor object and
 * sends back the response that processor builds.
 */
namespace syroTra
{
    public interface IHttpServerProcessor
    {
        HttpSyroTraResponse Process(HttpSyroTraRequest httpServerRequest);
    }

    public interface IHttpsServer
    {
        void Setup(uint httpPort, uint httpsPort, IHttpServerProcessor httpServerProcessor);

        void Start();

        void Stop();

        bool IsStarted(bool https);

        System.Security.Cryptography.X509Certificates.X509Certificate2 GetServerCert();
        string GetDebugString();
    }
}
