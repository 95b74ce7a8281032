/*
 * Tests how TidManager keeps terminals: the per-protocol licence limits in RegisterTerminal, which
 * terminal GetTidMode reports, dropping silent terminals, and routing requests by tid or sid. It
 * also checks the HTTP listener's start, POST handling and stop. Sessions come from the
 * WTS_SESSIONS environment variable, a space-separated table set through Sessions. Terminals are
 * FakeTerminal objects registered with AddTerminal. The ServiceTest constructor clears the
 * terminals, the session table and the licence settings before each test.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using System.Threading;
using BRABENIA;
using dorvaRen;
using fenriZa;
using Newtonsoft.Json.Linq;
using syroTra;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The rules for terminals: licence limits, which terminal GetTidMode picks, when a silent one is
    /// dropped, and how a request finds its terminal.
    /// </summary>
    public class TerminalTests : ServiceTest
    {
        private static void Sessions(string table)
        {
            Environment.SetEnvironmentVariable("WTS_SESSIONS", table);
        }

        [Fact]
        public void RegisterTerminalKeepsTheLicenceLimitsPerProtocol()
        {
            // Both licence limits are 1 and each protocol already has a terminal, so a new
            // terminal is refused with -60 on either protocol.
            Sessions("1:0:0:anna:HOME 2:2:0:bert:HOME");
            ParameterManager.SetParamInt(ParameterManager.StorageType.System, ParameterManager.REG_ENT_LIC_FAST_USER_SWITCHING, 1);
            ParameterManager.SetParamInt(ParameterManager.StorageType.System, ParameterManager.REG_ENT_LIC_REMOTE_SESSIONS, 1);
            AddTerminal("T-console", 1);
            AddTerminal("T-remote", 2);
            var ipc = Clients.Ipc();
            try
            {
                Assert.Equal(-60, ipc.RegisterTerminal("T-new", 1, "Console"));
                Assert.Equal(-60, ipc.RegisterTerminal("T-new", 2, "RDP-Tcp#1"));
                // A refused terminal is not added to the list.
                Assert.Null(TidManager.GetTidObj("T-new"));

                // Re-registering a known tid is not refused. It updates that entry's session in
                // place, so the list still holds two entries.
                Assert.Equal(0, ipc.RegisterTerminal("T-console", 2, "RDP-Tcp#1"));
                Assert.Equal(2, TidManager.GetTidObj("T-console")._wtsSessionId);
                Assert.Equal(2, TidManager._tidList.Count);
            }
            finally
            {
                // Its entry now holds a WCF callback channel, which Mono can't call.
                TidManager._tidList.Clear();
            }
        }

        /// <summary>
        /// Checks both the status and the tid that GetTidMode returns.
        /// </summary>
        private static void AssertTidMode(int status, string tid)
        {
            TidManager.TidMode tidMode = TidManager.GetTidMode();
            Assert.Equal(status, tidMode._status);
            Assert.Equal(tid, tidMode._tid);
        }

        [Fact]
        public void GetTidModePicksTheTerminalToUse()
        {
            Sessions("1:0:0:anna:HOME 2:2:0:bert:HOME 3:2:0:carl:HOME");
            // With no terminals the result is status 0 and "none".
            AssertTidMode(0, "none");
            AddTerminal("T-console", 1);
            AssertTidMode(0, "T-console");

            Sessions("1:0:4:anna:HOME 2:2:0:bert:HOME 3:2:0:carl:HOME");
            // Only the session table changed here, and the same single terminal now gives -52 and
            // "multiple".
            AssertTidMode(-52, "multiple");

            TidManager.UnRegister("T-console");
            AddTerminal("T-remote", 2);
            AssertTidMode(0, "T-remote");
            AddTerminal("T-remote2", 3);
            // One remote terminal on its own is picked. A second one gives -51 and "multiple".
            AssertTidMode(-51, "multiple");

            // A fixed TidMode setting is returned as it is, whatever terminals are registered.
            ParameterManager.SetParam(ParameterManager.StorageType.System, ParameterManager.REG_ENT_TID_MODE, "T-fixed");
            AssertTidMode(0, "T-fixed");
        }

        [Fact]
        public void CheckTidsAliveDropsTerminalsSilentForMoreThan120Seconds()
        {
            TidManager.TidObj alive = AddTerminal("T-alive", 1);
            TidManager.TidObj quiet = AddTerminal("T-quiet", 1, new FakeTerminal { Alive = false });
            TidManager.TidObj gone = AddTerminal("T-gone", 1, new FakeTerminal { Alive = false });
            // Trace: "T-alive" has been silent 300 s but answers IsAlive, so it stays and its
            // check time is refreshed. "T-quiet" fails IsAlive but has been silent only 100 s,
            // under the 120 s limit, so it stays. "T-gone" fails at 130 s and is dropped.
            alive._lastTimeChecked = DateTime.Now.AddSeconds(-300);
            quiet._lastTimeChecked = DateTime.Now.AddSeconds(-100);
            gone._lastTimeChecked = DateTime.Now.AddSeconds(-130);

            // The return value is the number of terminals dropped.
            Assert.Equal(1, TidManager.CheckTidsAlive());

            // The remaining terminals keep their registration order.
            Assert.Equal(new[] { "T-alive", "T-quiet" }, TidManager._tidList.Select(tidObj => tidObj._tid));
            Assert.True(DateTime.Now - alive._lastTimeChecked < TimeSpan.FromSeconds(10));
        }

        [Fact]
        public void SyncAsksOnlyTerminalsOfActiveSessions()
        {
            // All three terminals answer "42", but only the terminal of the first session is
            // expected to be asked.
            Sessions("1:1:0:anna:HOME 2:0:4:bert:HOME 3:2:4:carl:HOME");
            AddTerminal("T-ica", 1, new FakeTerminal { SyncAnswer = "42" });
            AddTerminal("T-console-inactive", 2, new FakeTerminal { SyncAnswer = "42" });
            AddTerminal("T-rdp-disconnected", 3, new FakeTerminal { SyncAnswer = "42" });

            Assert.Equal("T-ica", (string)Clients.Json("/system?cmd=sync_req&sync_id=42")["tid"]);
        }

        [Fact]
        public void RequestFindsItsTerminalBySidAndDropsOneWhoseCallFails()
        {
            // The tid is 16 characters long. The sid in the request starts with it and has more
            // characters after, yet the request still reaches this terminal.
            AddTerminal("0123456789abcdef", 1, new FakeTerminal { OnProcessRequest = (uri, dataIn) => "{\"status\":7}" });
            // A CommunicationException from the call gives status -50 and unregisters the
            // terminal.
            AddTerminal("T-broken", 1, new FakeTerminal { OnProcessRequest = (uri, dataIn) => throw new CommunicationException("gone") });

            JObject bySid = Clients.Json("/pcsc?cmd=read&sid=0123456789abcdefXYZ");
            JObject broken = Clients.Json("/pcsc?cmd=read&tid=T-broken");

            Assert.Equal(7, (int)bySid["status"]);
            Assert.Equal(-50, (int)broken["status"]);
            Assert.Null(TidManager.GetTidObj("T-broken"));
        }

        /// <summary>
        /// Keeps the body of the last request it handled and answers with an empty JSON object.
        /// </summary>
        private class RecordingProcessor : IHttpServerProcessor
        {
            public string RequestData;

            public HttpSyroTraResponse Process(HttpSyroTraRequest request)
            {
                RequestData = request._requestData;
                return new HttpSyroTraResponse { _responseData = "{}", _contentType = "application/javascript" };
            }
        }

        [Fact]
        public void ListenerServerListensFromStartPassesPostBodiesAndStops()
        {
            var processor = new RecordingProcessor();
            // HttpsSyroTraV1 is created by type name through reflection, from the assembly that
            // holds HttpsSyroTraV2. Ports 18800 and 18801 are fixed, so nothing else may hold
            // them.
            var server = (IHttpsServer)Activator.CreateInstance(typeof(HttpsSyroTraV2).Assembly.GetType("dorvaRen.HttpsSyroTraV1"));
            server.Setup(18800, 18801, processor);
            Thread.Sleep(500);
            // Setup alone does not start listening, even after 500 ms.
            Assert.False(server.IsStarted(false));
            // Stop aborts the listen thread: under Mono an abort within a log write leaves the log
            // file open, and every later log write fails. So this server logs nothing.
            App.Logger serviceLog = App.Log;
            App.Log = new App.Logger(0, null);
            try
            {
                server.Start();
                // Start returns before listening begins, so the test polls for up to 10 s.
                WaitFor(() => server.IsStarted(false), 10);
                using (var web = new WebClient())
                    Assert.Equal("{}", web.UploadString("http://127.0.0.1:18800/pcsc", "{\"cmd\":\"read\"}"));
                server.Stop();
            }
            finally
            {
                // The service logger is restored in finally, so later tests log even if an
                // assertion above failed.
                App.Log = serviceLog;
            }

            Assert.Equal("{\"cmd\":\"read\"}", processor.RequestData);
            // After Stop nothing accepts on the port, so connecting throws.
            Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", 18800).Close());
        }
    }
}
