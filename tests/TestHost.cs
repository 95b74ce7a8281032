/*
 * Builds the shared test environment once, in TestHost's static constructor. It creates a unique
 * temp folder and points ParameterManager at an ini settings file there. It then makes two
 * self-signed PKCS#12 certificates with the openssl command line, installs the first as the
 * service's certificate, and starts the service in-process. ServiceTest, the base of SettingsTests
 * and TerminalTests, touches TestHost.Service so that this setup runs before their tests, then
 * resets per-test state. Tests run one at a time, and StopTestsLast moves the collections whose
 * names end in ".StopTests" after all the others.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using dorvaRen;
using fenlaZo;
using fenriZa;
using syroTra;
using Xunit;
using Xunit.Abstractions;

[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: TestCollectionOrderer("Tests.StopTestsLast", "Tests")]

namespace Tests
{
    /// <summary>
    /// Starts the service once for all tests, its settings in an ini file in a temporary folder and
    /// its HTTPS certificate in d.p12. StopTests, which stops it, run last.
    /// </summary>
    public static class TestHost
    {
        /// <summary>
        /// Exposes Service's protected OnStart and OnStop, so tests can run the service without a
        /// service host.
        /// </summary>
        public class TestService : Service
        {
            public void Start() { OnStart(new string[0]); }
            public void Halt() { OnStop(); }
        }

        /// <summary>
        /// A fresh GUID keeps each run's files apart from other runs.
        /// </summary>
        public static readonly string TempDir = Path.Combine(Path.GetTempPath(), "dorvaRen-tests-" + Guid.NewGuid().ToString("N"));
        public static readonly string SettingsFile = Path.Combine(TempDir, "settings.ini");
        public static readonly string LogFile = Path.Combine(TempDir, "log.txt");
        public static readonly byte[] CertOne, CertTwo;
        public static readonly TestService Service;

        public static string P12File { get { return ParameterManager.GetLanlalixDataDir() + HttpsTlsCertificateManager.HTTPS_CERT_FILE_UNCOMPRESSED; } }
        public static string DatFile { get { return ParameterManager.GetLanlalixDataDir() + HttpsTlsCertificateManager.HTTPS_CERT_FILE; } }

        static TestHost()
        {
            Directory.CreateDirectory(TempDir);
            File.WriteAllText(SettingsFile, "LogLevel=63\nLogFile=\"" + LogFile + "\"\n");
            // The provider is swapped before anything reads settings, including the data-folder
            // lookup and the service start below.
            ParameterManager.__parameterStorageProvider = new IniFileParameterStorageProvider(SettingsFile);
            CertOne = CreatePkcs12("one");
            CertTwo = CreatePkcs12("two");
            Directory.CreateDirectory(ParameterManager.GetLanlalixDataDir());
            File.WriteAllBytes(P12File, CertOne);
            // Removing DatFile leaves only CertOne's file in the data folder when the service
            // starts.
            File.Delete(DatFile);
            // When the domain unloads, the installed certificate and the whole temp folder are
            // removed.
            AppDomain.CurrentDomain.DomainUnload += (sender, e) =>
            {
                File.Delete(P12File);
                Directory.Delete(TempDir, true);
            };
            Service = new TestService();
            Service.Start();
        }

        /// <summary>
        /// A self-signed certificate with its key, as PKCS#12 protected with CERT_PW.
        /// </summary>
        private static byte[] CreatePkcs12(string name)
        {
            string prefix = Path.Combine(TempDir, name);
            // The key is written unencrypted (-nodes), and the next step reads it from that file.
            Run("req -x509 -newkey rsa:2048 -nodes -days 30 -subj /CN=" + name + " -keyout " + prefix + ".key -out " + prefix + ".crt");
            // The export is protected with HttpsTlsCertificateManager.CERT_PW, the password the
            // service's certificate manager holds.
            Run("pkcs12 -export -legacy -in " + prefix + ".crt -inkey " + prefix + ".key -out " + prefix + ".p12 -passout pass:" + HttpsTlsCertificateManager.CERT_PW);
            return File.ReadAllBytes(prefix + ".p12");
        }

        private static void Run(string opensslArgs)
        {
            // Only standard error is redirected. It is read to the end before WaitForExit, so a
            // full pipe cannot stall openssl.
            var startInfo = new ProcessStartInfo("openssl", opensslArgs) { UseShellExecute = false, RedirectStandardError = true };
            using (Process process = Process.Start(startInfo))
            {
                string error = process.StandardError.ReadToEnd();
                process.WaitForExit();
                // A non-zero exit throws with openssl's error text, which fails the static
                // constructor and with it every test.
                if (process.ExitCode != 0)
                    throw new Exception("openssl " + opensslArgs + ": " + error);
            }
        }
    }

    /// <summary>
    /// Each test starts with no terminals, the default session table and the default settings.
    /// </summary>
    public abstract class ServiceTest
    {
        /// <summary>
        /// Keeps each terminal's named mutex referenced for the rest of the run.
        /// </summary>
        private static readonly List<Mutex> _terminalMutexes = new List<Mutex>();

        protected ServiceTest()
        {
            // Reading Service forces TestHost's static constructor to run first.
            Assert.NotNull(TestHost.Service);
            TidManager._tidList.Clear();
            Environment.SetEnvironmentVariable("WTS_SESSIONS", null);
            // These settings undo what earlier tests set: an empty TidMode and CORS origin, and
            // licence limits of 10 and 100.
            ParameterManager.SetParam(ParameterManager.StorageType.System, ParameterManager.REG_ENT_TID_MODE, "");
            ParameterManager.SetParam(ParameterManager.StorageType.System, ParameterManager.REG_ENT_CORS_ORIGIN, "");
            ParameterManager.SetParamInt(ParameterManager.StorageType.System, ParameterManager.REG_ENT_LIC_FAST_USER_SWITCHING, 10);
            ParameterManager.SetParamInt(ParameterManager.StorageType.System, ParameterManager.REG_ENT_LIC_REMOTE_SESSIONS, 100);
        }

        /// <summary>
        /// Registers an in-process terminal; its mutex is made here as the terminal client would.
        /// </summary>
        protected static TidManager.TidObj AddTerminal(string tid, int wtsSessionId, FakeTerminal terminal = null)
        {
            // The mutex is named "Global\lanlalix_" plus the tid and is created without being
            // owned.
            _terminalMutexes.Add(new Mutex(false, "Global\\lanlalix_" + tid));
            return TidManager.Register(tid, terminal ?? new FakeTerminal(), wtsSessionId, "session" + wtsSessionId);
        }

        protected static void WaitFor(Func<bool> condition, int seconds)
        {
            // Checks the condition every 100 ms and fails the test once the given seconds have
            // passed.
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                Assert.True(DateTime.Now < end, "timed out");
                Thread.Sleep(100);
            }
        }
    }

    public class StopTestsLast : ITestCollectionOrderer
    {
        public IEnumerable<ITestCollection> OrderTestCollections(IEnumerable<ITestCollection> testCollections)
        {
            // OrderBy on a bool puts false first and keeps the input order within each group, so
            // only the ".StopTests" collections move to the end.
            return testCollections.OrderBy(collection => collection.DisplayName.EndsWith(".StopTests"));
        }
    }

    /// <summary>
    /// Implements the service callback in process. Each answer comes from a public field that a
    /// test can set.
    /// </summary>
    public class FakeTerminal : IFenriZaServiceCallback
    {
        public string SyncAnswer = "";
        public Func<string, string, string> OnProcessRequest = (uri, dataIn) => "{}";
        public bool Alive = true;

        public string SyncTerm() { return SyncAnswer; }
        public string ProcessRequest(string uri, string dataIn) { return OnProcessRequest(uri, dataIn); }
        public string GetTid() { return ""; }

        /// <summary>
        /// When Alive is false, IsAlive throws CommunicationException, which CheckTidsAlive is
        /// expected to treat as a dead terminal.
        /// </summary>
        public bool IsAlive()
        {
            if (!Alive)
                throw new System.ServiceModel.CommunicationException("terminal gone");
            return true;
        }
    }
}
