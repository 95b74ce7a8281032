/*
 * End-to-end tests that drive the running service only the way its users do. They cover the HTTP
 * status page, the /system and /pcsc JSON commands with JSONP and CORS, HTTPS with the data dir
 * certificate, the periodic certificate download, the net.tcp terminal interface, the registry
 * settings provider, the log level bit mask and the plug-in example. Every test runs against the
 * same service, so tests that change settings, the web proxy, the certificate files or the
 * certificate manager put them back in a finally block.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using BRABENIA;
using dorvaRen;
using fenriZa;
using ILanlalixExternalPluginNs;
using Newtonsoft.Json.Linq;
using syroTra;
using Xunit;

namespace Tests
{
    /// <summary>
    /// One test for each thing the service does, through the running service as its users reach it.
    /// </summary>
    public class JobTests : ServiceTest
    {
        public JobTests() { }

        [Fact]
        public void StatusPageShowsServersCertificateAndTerminals()
        {
            AddTerminal("T-status", 1);

            string page = Clients.Request("/");

            Assert.Contains("lanlalix " + ParameterManager.LANLALIX_VERSION, page);
            Assert.Contains("<TD>HTTP server started</TD><TD>1</TD>", page);
            Assert.Contains("<TD>HTTPS request</TD><TD>0</TD>", page);
            Assert.Contains("<TD>HTTPS server started</TD><TD>1 (rs: ", page);
            Assert.Contains(HttpsTlsCertificateManager.Instance.GetTlsCert().GetSerialNumberString() + " (ok: 1)", page);
            Assert.Contains("<TR><TD>1</TD><TD>1</TD><TD>T-status</TD>", page);
            Assert.DoesNotContain("%", page);
            // The page must end exactly with "</BODY>", a bare LF and "</HTML>", with no trailing
            // line break.
            Assert.EndsWith("</BODY>\n</HTML>", page);
        }

        [Fact]
        public void CheckNamesTheTerminalToUse()
        {
            AddTerminal("T-check", 1);

            JObject answer = Clients.Json("/system?cmd=check");

            Assert.Equal(0, (int)answer["status"]);
            Assert.Equal("T-check", (string)answer["tid"]);
            Assert.Equal("OK", (string)answer["status_desc"]);
        }

        [Fact]
        public void SysInfoAnswersOsAndVersion()
        {
            JObject answer = Clients.Json("/system?cmd=sysinfo");

            Assert.Equal(0, (int)answer["status"]);
            Assert.Equal(SysInfo.GetOsString(), (string)answer["os"]);
            Assert.Equal(ParameterManager.LANLALIX_VERSION, (string)answer["morrisversion"]);
            Assert.Equal("none", (string)answer["tid"]);
        }

        [Fact]
        public void SyncAnswersTheTerminalThatShowsTheSyncId()
        {
            // Both terminals answer the sync request, but with different ids. T-other is
            // registered first, so naming T-sync shows that the service picks by the answer
            // matching sync_id 0815, not by registration order.
            AddTerminal("T-other", 1, new FakeTerminal { SyncAnswer = "4711" });
            AddTerminal("T-sync", 1, new FakeTerminal { SyncAnswer = "0815" });

            JObject answer = Clients.Json("/system?cmd=sync_req&sync_id=0815");

            Assert.Equal("T-sync", (string)answer["tid"]);
        }

        [Fact]
        public void RequestGoesToItsTerminalUnderItsMutex()
        {
            TidManager.TidObj tidObj = null;
            bool lockedDuringCall = false;
            tidObj = AddTerminal("T-forward", 1, new FakeTerminal
            {
                OnProcessRequest = (uri, dataIn) =>
                {
                    // A mutex belongs to its owning thread, and that thread may take it again, so
                    // the check runs on another thread through Task.Run. A zero-timeout WaitOne
                    // there fails while the request thread holds the terminal's LockObj, which
                    // sets lockedDuringCall to true.
                    lockedDuringCall = !System.Threading.Tasks.Task.Run(() => tidObj.LockObj.WaitOne(0)).Result;
                    // The reply echoes the uri and the field "a" of dataIn. For the GET the query
                    // parameters arrive as JSON (a=5) and the uri keeps its query string; for the
                    // POST the body gives a=6 while the uri is just "/pcsc".
                    return "{\"status\":0,\"uri\":\"" + uri + "\",\"a\":" + (string)JObject.Parse(dataIn)["a"] + "}";
                }
            });

            JObject answer = Clients.Json("/pcsc?cmd=read&a=5&tid=T-forward");
            JObject posted = Clients.Json("/pcsc", body: "{\"cmd\":\"read\",\"a\":6,\"tid\":\"T-forward\"}");
            JObject unknown = Clients.Json("/pcsc?cmd=read&tid=T-unknown");

            Assert.Equal("/pcsc?cmd=read&a=5&tid=T-forward", (string)answer["uri"]);
            Assert.Equal(5, (int)answer["a"]);
            Assert.Equal("/pcsc", (string)posted["uri"]);
            Assert.Equal(6, (int)posted["a"]);
            Assert.True(lockedDuringCall);
            // An unknown tid is answered by the service itself, with status -50 and "TidNotValid",
            // without reaching any terminal.
            Assert.Equal(-50, (int)unknown["status"]);
            Assert.Equal("TidNotValid", (string)unknown["status_desc"]);
        }

        [Fact]
        public void JsonpCorsAndLoopbackRules()
        {
            // These two requests go out before the CORS origin is set below. A name like
            // "jQuery_1.cb" is accepted and wraps the JSON as jQuery_1.cb({...});, while
            // "alert(1)" is answered with status 500.
            string jsonp = Clients.Request("/system?cmd=check&callback=jQuery_1.cb");
            string invalid = Clients.Request("/system?cmd=check&callback=alert(1)");
            ParameterManager.SetParam(ParameterManager.StorageType.System, ParameterManager.REG_ENT_CORS_ORIGIN, "https://shop.example");
            string preflight = Clients.Request("/system", "OPTIONS");
            string allowed = Clients.Request("/system?cmd=check");

            Assert.Contains("\r\n\r\njQuery_1.cb({", jsonp);
            Assert.EndsWith("});", jsonp);
            Assert.DoesNotContain("Access-Control-Allow-Origin", jsonp);
            Assert.DoesNotContain("Access-Control-Allow-Origin", invalid);
            Assert.StartsWith("HTTP/1.1 500", invalid);
            Assert.StartsWith("HTTP/1.1 200", preflight);
            Assert.Contains("Access-Control-Allow-Origin: https://shop.example\r\n", preflight);
            Assert.Contains("Access-Control-Max-Age: 600", preflight);
            Assert.Contains("Access-Control-Allow-Origin: https://shop.example\r\n", allowed);
            Assert.Equal("", Clients.Request("/system?cmd=check", from: IPAddress.Parse("127.0.0.2")));
        }

        [Fact]
        public void HttpsServesWithTheDataDirCertificate()
        {
            // The expected serial is read straight from the PKCS#12 file in the data dir, not
            // through the manager.
            string expected = new X509Certificate2(File.ReadAllBytes(TestHost.P12File), HttpsTlsCertificateManager.CERT_PW).GetSerialNumberString();

            Assert.Equal(expected, Clients.HttpsCertificateSerial());
            Assert.Equal(0, (int)Clients.Json("/system?cmd=sysinfo", https: true)["status"]);
            Assert.Contains("<TD>HTTPS request</TD><TD>1</TD>", Clients.Request("/", https: true));
        }

        [Fact]
        public void CertificateUpdateDownloadsWritesReloadsAndNotifies()
        {
            // The service's own first check (10 s after its start) is over before the download is routed
            // here, and its thread then stops, so only this test's manager downloads.
            WaitFor(() => ParameterManager.TlsCertLastCheckStatus != (int)HttpsTlsCertificateManager.TlsCertStatus.Unknown, 30);
            // Stops the service's own certificate manager, so that only the manager created below
            // downloads and writes the package.
            HttpsTlsCertificateManager.Instance.Stop();
            byte[] package = CertificateTests.Package(TestHost.CertTwo, ParameterManager.PWD_TLS_CERT_ZIP_LIST[1]);
            IWebProxy savedProxy = WebRequest.DefaultWebProxy;
            // The PKCS#12 file is removed because it wins over the package (see CertificateTests);
            // otherwise the downloaded package would not be the certificate loaded.
            File.Delete(TestHost.P12File);
            using (var certServer = new TunnelProxy(new X509Certificate2(TestHost.CertOne, HttpsTlsCertificateManager.CERT_PW), package))
            {
                // The proxy becomes the default for WebRequest, so the manager's HTTPS download
                // reaches it as a CONNECT tunnel, which the first assertion checks.
                WebRequest.DefaultWebProxy = new WebProxy("127.0.0.1", certServer.Port);
                // The tunnel end presents CertOne, not a certificate for the download host, so
                // every server certificate is accepted while the test runs.
                ServicePointManager.ServerCertificateValidationCallback = (sender, cert, chain, errors) => true;
                // The check setting is set to 5 here and put back to its default in finally.
                ParameterManager.SetParamInt(ParameterManager.StorageType.System, ParameterManager.REG_ENT_TLS_CERT_CHECK_FOR_NEW, 5);
                var manager = new HttpsTlsCertificateManager();
                X509Certificate2 notified = null;
                // The handler keeps the last certificate the manager announces, to compare it with
                // CertTwo.
                manager.HttpsSslCertificateChanged += cert => notified = cert;
                try
                {
                    WaitFor(() => ParameterManager.TlsCertLastCheckStatus == (int)HttpsTlsCertificateManager.TlsCertStatus.OK, 30);

                    Assert.Equal("CONNECT dp.certs.example:443 HTTP/1.1", certServer.Requests[0]);
                    // The downloaded package must be stored byte for byte as the .dat file.
                    Assert.Equal(package, File.ReadAllBytes(TestHost.DatFile));
                    Assert.Equal(new X509Certificate2(TestHost.CertTwo, HttpsTlsCertificateManager.CERT_PW).GetSerialNumberString(), notified.GetSerialNumberString());
                    Assert.Equal("ok", ParameterManager.TlsCertLastCheckStatusInfo);
                    // The status page shows the last check's time, then status 0 and the info text
                    // "ok".
                    Assert.Contains("<TD>TLS certificate last check</TD><TD>" + ParameterManager.TlsCertLastCheckDateTime + ": 0 ok</TD>", Clients.Request("/"));

                    // A broken package keeps the certificate loaded before, and is written only once.
                    certServer.Body = CertificateTests.Package(new byte[] { 1, 2, 3 }, ParameterManager.PWD_TLS_CERT_ZIP_LIST[1]);
                    WaitFor(() => ParameterManager.TlsCertLastCheckStatus == (int)HttpsTlsCertificateManager.TlsCertStatus.ErrorSetup, 30);
                    Assert.Equal(notified.GetSerialNumberString(), manager._x509Certificate.GetSerialNumberString());
                    // The next check sees the same broken package again and reports
                    // NoNewTlsCertificate instead of another setup error.
                    WaitFor(() => ParameterManager.TlsCertLastCheckStatus == (int)HttpsTlsCertificateManager.TlsCertStatus.NoNewTlsCertificate, 30);
                }
                finally
                {
                    // Undoes every change: stops the manager, resets the setting, proxy and
                    // validation callback, writes CertOne back and deletes the downloaded package.
                    manager.Stop();
                    ParameterManager.SetParamInt(ParameterManager.StorageType.System, ParameterManager.REG_ENT_TLS_CERT_CHECK_FOR_NEW, ParameterManager.REG_ENT_TLS_CERT_CHECK_FOR_NEW_DEF);
                    WebRequest.DefaultWebProxy = savedProxy;
                    ServicePointManager.ServerCertificateValidationCallback = null;
                    File.WriteAllBytes(TestHost.P12File, TestHost.CertOne);
                    File.Delete(TestHost.DatFile);
                }
            }
        }

        [Fact]
        public void IpcRegistersKeepsAliveAndUnregistersTerminals()
        {
            var ipc = Clients.Ipc();
            // A named mutex for the terminal "T-ipc", created unowned. GC.KeepAlive at the end
            // keeps it reachable, so it cannot be collected and closed while the test runs.
            var terminalMutex = new System.Threading.Mutex(false, "Global\\lanlalix_T-ipc");

            Assert.True(ipc.InfoReq("terminal 1.0"));
            Assert.Equal(0, ipc.PackageEnableLoopback("Example.App_1"));
            // KeepAlive gives -1 for a tid that is not registered, and 0 once RegisterTerminal has
            // succeeded; it gives -1 again after the unregister.
            Assert.Equal(-1, ipc.KeepAlive("T-ipc"));
            Assert.Equal(0, ipc.RegisterTerminal("T-ipc", 1, "Console"));
            Assert.Equal(0, ipc.KeepAlive("T-ipc"));
            // Mono can't carry calls back to a client's channel: the unregister's IsAlive check
            // goes to an in-process terminal.
            Assert.NotNull(TidManager.GetTidObj("T-ipc")._callBack);
            TidManager.GetTidObj("T-ipc")._callBack = new FakeTerminal();
            Assert.Equal(0, ipc.UnRegisterTerminal("T-ipc"));
            Assert.Equal(-1, ipc.KeepAlive("T-ipc"));
            GC.KeepAlive(terminalMutex);
        }

        [Fact]
        public void SettingsGoThroughTheRegistryProvider()
        {
            // The INI provider the tests normally use is saved and cleared, so that
            // SetupStorageProvider builds a new provider, which must be the registry one. The
            // saved provider is restored in finally.
            IParameterStorageProvider iniProvider = ParameterManager.__parameterStorageProvider;
            ParameterManager.__parameterStorageProvider = null;
            ParameterManager.SetupStorageProvider();
            try
            {
                Assert.IsType<RegistryParameterStorageProvider>(ParameterManager.__parameterStorageProvider);
                // Before any write the remote-session count is its default. The
                // fast-user-switching count is never written, so it stays at its default after the
                // other writes.
                Assert.Equal(ParameterManager.REG_ENT_LIC_REMOTE_SESSIONS_DEF, ParameterManager.GetLicRemoteSessionsCount());
                Assert.True(ParameterManager.SetParamInt(ParameterManager.StorageType.System, ParameterManager.REG_ENT_LIC_REMOTE_SESSIONS, 3));
                Assert.True(ParameterManager.SetLanguageID("en"));
                ParameterManager.TlsCertLastCheckStatusInfo = "checked";

                Assert.Equal(3, ParameterManager.GetLicRemoteSessionsCount());
                Assert.Equal("en", ParameterManager.GetLanguageID());
                Assert.Equal("checked", ParameterManager.TlsCertLastCheckStatusInfo);
                Assert.Equal(ParameterManager.REG_ENT_LIC_FAST_USER_SWITCHING_DEF, ParameterManager.GetLicFastUserSwitchingCount());
            }
            finally
            {
                ParameterManager.__parameterStorageProvider = iniProvider;
            }
        }

        [Fact]
        public void LogWritesTheLevelsWhoseBitsAreSet()
        {
            // Only the Error and Success bits are set. App.Init then re-reads the level, so the
            // new Logger writes only those two levels.
            ParameterManager.SetParamInt(ParameterManager.StorageType.System, ParameterManager.REG_ENT_LOG_LEVEL, (int)(LogHelper.LogLevel.Error | LogHelper.LogLevel.Success));
            App.Init(new string[0]);
            try
            {
                App.Log.Error("error line");
                App.Log.Info("info line");
                App.Log.Success("success line");
                App.Log.Fatal("fatal line");
                App.Log.Debug("debug line");
            }
            finally
            {
                // 63 sets the six lowest bits, and App.Init is called again so the app's logger
                // uses it.
                ParameterManager.SetParamInt(ParameterManager.StorageType.System, ParameterManager.REG_ENT_LOG_LEVEL, 63);
                App.Init(new string[0]);
            }

            string log = File.ReadAllText(TestHost.LogFile);
            // The level is padded to 7 characters and then followed by a space: "Error" gets three
            // spaces before the text, while "Success", already 7 long, gets one.
            Assert.Contains("Error   error line", log);
            Assert.Contains("Success success line", log);
            Assert.DoesNotContain("info line", log);
            Assert.DoesNotContain("fatal line", log);
            Assert.DoesNotContain("debug line", log);
        }

        [Fact]
        public void PluginExampleRunsThroughTheContract()
        {
            var output = new StringWriter();
            TextWriter console = Console.Out;
            // Console.Out is redirected to capture what the example prints, and is restored in
            // finally even if Main throws.
            Console.SetOut(output);
            try
            {
                Assert.Equal(0, PluginExample.Program.Main(new[] { "card", "data" }));
            }
            finally
            {
                Console.SetOut(console);
            }

            // The arguments are joined with a space into "card data", which the plug-in
            // upper-cases. Removing "\r" makes the comparison hold whatever line ending WriteLine
            // uses.
            Assert.Equal("[Info] plug-in set up\nprovider: example\n[Debug] processing: card data\nresult: CARD DATA\n", output.ToString().Replace("\r", ""));
        }
    }

    /// <summary>
    /// Start and stop. It stops the service, so it runs after all other tests (StopTestsLast).
    /// </summary>
    public class StopTests : ServiceTest
    {
        [Fact]
        public void StartServesHttpHttpsAndIpcAndStopClosesThem()
        {
            // Before the halt, HTTP, HTTPS and net.tcp must each answer; KeepAlive for an unknown
            // tid giving -1 is enough to show the IPC endpoint is up.
            Assert.True(ParameterManager.GetParamIsSetup());
            Assert.True(Directory.Exists(ParameterManager.GetLanlalixDataDir()));
            Assert.StartsWith("HTTP/1.1 200", Clients.Request("/system?cmd=check"));
            Assert.StartsWith("HTTP/1.1 200", Clients.Request("/system?cmd=check", https: true));
            Assert.Equal(-1, Clients.Ipc().KeepAlive("nobody"));

            TestHost.Service.Halt();

            // After Halt, connecting to each of the three ports must fail with a SocketException.
            foreach (int port in new[] { 8800, 8801, 8802 })
                Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", port).Close());
        }
    }
}
