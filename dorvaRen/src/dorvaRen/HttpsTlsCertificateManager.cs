/*
 * Keeps the HTTPS server's TLS certificate loaded from a local PKCS#12 file and refreshes it in
 * the background from a downloaded transfer file. The singleton is created on first access to
 * Instance, and its constructor starts a worker thread that waits 10 s and then loops: it
 * downloads the zip transfer file, compares its SHA-256 with the raw bytes loaded last, writes a
 * changed file to the data directory, reloads the certificate and raises
 * HttpsSslCertificateChanged. GetTlsCert loads lazily for other callers, so the certificate field
 * and raw bytes are shared between that caller's thread and the worker. Each check's outcome is
 * stored in ParameterManager as a status code and a text.
 */
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using ICSharpCode.SharpZipLib.Core;
using ICSharpCode.SharpZipLib.Zip;
using BRABENIA;

namespace dorvaRen
{
    public class HttpsTlsCertificateManager
    {
        #region delegates
        /// <summary>
        /// Receives the newly loaded certificate after a successful reload; it is invoked on the
        /// update thread, not on the thread that subscribed.
        /// </summary>
        public delegate void HttpsSslCertificateChangedDelegate(X509Certificate2 x509Certificate);
        #endregion

        #region constants
        /// <summary>
        /// Name of the downloaded zip transfer file inside the data directory; the certificate is
        /// unzipped from its entry "1" on every load.
        /// </summary>
        public const string HTTPS_CERT_FILE = "d.dat";
        /// <summary>
        /// Uncompressed PKCS#12 file; when it exists, SetupTlsCert loads it instead of the transfer
        /// file.
        /// </summary>
        public const string HTTPS_CERT_FILE_UNCOMPRESSED = "d.p12";
        /// <summary>
        /// PKCS#12 password used for both the uncompressed file and the certificate unzipped from
        /// the transfer file.
        /// </summary>
        public const string CERT_PW = "CERT_PASSWORD_PLACEHOLDER";
        #endregion

        #region enums
        /// <summary>
        /// Stored as int in TlsCertLastCheckStatus; OK is the only non-negative value.
        /// </summary>
        public enum TlsCertStatus
        {
            OK = 0,
            ErrorSetup = -1,
            NoNewCertificate = -2,
            NoTlsCertificateOnServer = -3,
            NoNewTlsCertificate = -4,
            ErrorWriteCertFile = -5,
            /// <summary>
            /// Initial status of each check; it is also the value written when checking is disabled
            /// by TlsCertCheck == 0.
            /// </summary>
            Unknown = -100,
            InternalError = -1000
        }
        #endregion

        #region variables
        /// <summary>
        /// Every SetupInstance call replaces this, and each new manager starts its own update
        /// thread.
        /// </summary>
        public static HttpsTlsCertificateManager __instance = null;

        /// <summary>
        /// Null until SetupTlsCert succeeds; a failed reload keeps the certificate loaded before.
        /// </summary>
        public X509Certificate2 _x509Certificate = null;

        /// <summary>
        /// Raw bytes of the file SetupTlsCert read last, either d.p12 or d.dat; the worker hashes
        /// them to detect a new download. Before any load it is empty, so the first successful
        /// download counts as new.
        /// </summary>
        public MemBlock _localCertFileDataRaw = new MemBlock();
        private System.Threading.Thread _updateSslCertThread = null;
        /// <summary>
        /// Set by Stop and polled once per second during the wait between checks, so the thread
        /// ends after the current check and at most about a second of waiting.
        /// </summary>
        public bool _exitThread = false;
#endregion

        #region events
        /// <summary>
        /// Public delegate field; an exception thrown by any subscriber makes the check end with
        /// ErrorSetup.
        /// </summary>
        public HttpsSslCertificateChangedDelegate HttpsSslCertificateChanged = null;
        #endregion

        #region PROPERTIES
        /// <summary>
        /// Creates the manager, and with it the update thread, on first access.
        /// </summary>
        public static HttpsTlsCertificateManager Instance
        {
            get
            {
                if (__instance == null)
                    SetupInstance();
                return __instance;
            }
        }
        #endregion

        #region static methods
        public static void SetupInstance()
        {
            App.Log.Debug("HttpsTlsCertificateManager.SetupInstance()");
            __instance = new HttpsTlsCertificateManager();
        }
        #endregion

        #region constructors
        /// <summary>
        /// The thread is created without IsBackground, so it is a foreground thread and keeps the
        /// process alive until Stop is called and the loop ends.
        /// </summary>
        public HttpsTlsCertificateManager()
        {
            App.Log.Debug("HttpsTlsCertificateManager.HttpsTlsCertificateManager() - Start");

            _exitThread = false;
            _updateSslCertThread = new System.Threading.Thread(UpdateTlsCertificateThread);
            _updateSslCertThread.Start();

            App.Log.Debug("HttpsTlsCertificateManager.HttpsTlsCertificateManager() - Stop");
        }
        #endregion

        #region methods
        /// <summary>
        /// Only raises the flag; it neither waits for the thread nor unloads the certificate.
        /// </summary>
        public void Stop()
        {
            _exitThread = true;
        }

        /// <summary>
        /// Loads on first use; a failed load throws LanlalixException, so the warning branch below
        /// runs only if setup returned without a certificate.
        /// </summary>
        public X509Certificate2 GetTlsCert()
        {
            App.Log.Debug("HttpsTlsCertificateManager.GetTlsCert() - Start");

            // if there is no cert i present, (re-)setup cert
            if(_x509Certificate == null)
            {
                App.Log.Debug(" Tls-Certificate is null -> Setting up....");
                // A LanlalixException thrown here propagates to the caller of GetTlsCert.
                SetupTlsCert();
            }

            App.Log.Debug("Tls-Certificate:");
            if(_x509Certificate != null)
            {
                App.Log.Debug(" - s/n: " + _x509Certificate.GetSerialNumberString());
                App.Log.Debug(" - valid from: " + _x509Certificate.GetEffectiveDateString());
                App.Log.Debug(" - valid till: " + _x509Certificate.GetExpirationDateString());
            }
            else
            {
                App.Log.Warning("## Tls-Certificate is null after setting up !!");
            }

            App.Log.Debug("HttpsTlsCertificateManager.GetTlsCert() - Stop");
            // The worker may replace this field later, so callers that keep the returned object do
            // not see reloads unless they subscribe to HttpsSslCertificateChanged.
            return _x509Certificate;
        }

        #endregion

        #region private util functions
        public string TlsCertificateFilePath
        {
            get
            {
                // Plain concatenation with no separator added, so the file name is appended
                // directly to whatever GetLanlalixDataDir returns.
                return syroTra.ParameterManager.GetLanlalixDataDir() + HTTPS_CERT_FILE;
            }
        }
        public string TlsCertificateFilePathUncompressed
        {
            get
            {
                return syroTra.ParameterManager.GetLanlalixDataDir() + HTTPS_CERT_FILE_UNCOMPRESSED;
            }
        }
        /// <summary>
        /// If d.p12 exists it wins, and a newly downloaded d.dat is never used while it stays on
        /// disk. On any failure the certificate loaded before stays and LanlalixException is thrown.
        /// </summary>
        private void SetupTlsCert()
        {
            App.Log.Debug("HttpsTlsCertificateManager.SetupTlsCert () - Start");

            try
            {
                App.Log.Debug("Reading cert data..");

                if(File.Exists(TlsCertificateFilePathUncompressed))
                {
                    App.Log.Debug("Using local pkcs12 file...");
                    App.Log.Debug("Setting up cert data..");
                    // The raw bytes are stored before parsing, so if parsing throws the field
                    // already holds the new bytes while _x509Certificate keeps the old
                    // certificate.
                    _localCertFileDataRaw = new MemBlock(File.ReadAllBytes(TlsCertificateFilePathUncompressed));
                    _x509Certificate = new X509Certificate2(_localCertFileDataRaw.Data, CERT_PW);
                }
                else
                {
                    // Throws if d.dat does not exist yet, for example before the first successful
                    // download; the catch below turns this into LanlalixException.
                    _localCertFileDataRaw = new MemBlock(File.ReadAllBytes(TlsCertificateFilePath));

                    App.Log.Debug("Decompressing cert data..");
                    // Returns an empty block instead of throwing when no password works; parsing
                    // that empty data then throws and ends in the catch below.
                    MemBlock mbUncompressedP12Data = GetCertDataFromTransferFile(_localCertFileDataRaw);

                    App.Log.Debug("Setting up cert data..");
                    _x509Certificate = new X509Certificate2(mbUncompressedP12Data.Data, CERT_PW);
                }
                App.Log.Debug("Successfully setted up cert data!");
            }
            catch (Exception ex)
            {
                App.Log.Warning("## Exception in HttpsTlsCertificateManager.SetupTlsCert ()");
                App.Log.Warning("## ex: " + ex.Message);

                // Only the reason code is passed on; the original exception's message is written
                // to the log alone.
                throw new syroTra.LanlalixException(syroTra.LanlalixException.EReason.InvHttpsServerCert);
            }

            App.Log.Debug("HttpsTlsCertificateManager.SetupTlsCert () - Stop");
        }
        /// <summary>
        /// Null input gives an empty block; any other input, including an empty one, gives the
        /// 32-byte SHA-256 digest. The caller compares results with MemBlock's byte-wise ==.
        /// </summary>
        private MemBlock CalcSha256(MemBlock data)
        {
            MemBlock retHash = new MemBlock();
            if(data != null)
            {
                using (SHA256 sha256 = SHA256.Create())
                    retHash.Data = sha256.ComputeHash(data.Data);
            }
            return retHash;
        }

        private void UpdateTlsCertificateThread()
        {
            App.Log.Debug("HttpsTlsCertificateManager.UpdateTlsCertificateThread () - Start");

            // Wait 10s to let lanlalix start up
            System.Threading.Thread.Sleep(10000);

            do
            {
                App.Log.Debug("HttpsTlsCertificateManager.UpdateTlsCertificateThread () - loop-start");

                // The status is written as Unknown with the text "checking" before the download,
                // so a reader during a check sees it as in progress.
                TlsCertStatus status = TlsCertStatus.Unknown;
                string strStatusInfo = $"unknown";

                try
                {
                    App.Log.Debug(string.Format($" - last cert-check: {syroTra.ParameterManager.TlsCertLastCheckDateTime}; status: {syroTra.ParameterManager.TlsCertLastCheckStatus}"));

                    // With checking disabled, no timestamp is written and the end of the loop
                    // stores Unknown with the text "unknown".
                    if (syroTra.ParameterManager.TlsCertCheck == 0)
                    {
                        App.Log.Debug($"TlsCertCheck==0 => Skip checking for new certs...");
                    }
                    else
                    {

                        // Stored as a day-first local-time string, not as a DateTime.
                        syroTra.ParameterManager.TlsCertLastCheckDateTime = DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss");
                        App.Log.Debug($"setting TlsCertLastCheckDateTime=" + syroTra.ParameterManager.TlsCertLastCheckDateTime);

                        syroTra.ParameterManager.TlsCertLastCheckStatus = (int)status;
                        syroTra.ParameterManager.TlsCertLastCheckStatusInfo = "checking";

                        // Download  cert
                        MemBlock mbCertTransferFile = GetCertTransferFile();
                        // Zero length means the download failed or the server sent an empty body;
                        // GetCertTransferFile does not distinguish the two.
                        if (mbCertTransferFile.Length > 0)
                        {
                            App.Log.Debug($"ok, received some data from the server ({mbCertTransferFile.Length} bytes)");

                            // calc hash
                            MemBlock mbServerHash = CalcSha256(mbCertTransferFile);
                            // Compares against the bytes last loaded, not the file on disk, so a
                            // download equal to what is already in use is not written again.
                            MemBlock mbCurrentHash = CalcSha256(_localCertFileDataRaw);

                            App.Log.Debug($"hash server: " + mbServerHash.GetAsString());
                            App.Log.Debug($"hash local:  " + mbCurrentHash.GetAsString());

                            bool bLocalCertExists = File.Exists(TlsCertificateFilePath);
                            App.Log.Debug($"local cert file:  {bLocalCertExists}");

                            // The missing-file test forces a write when d.dat is absent even
                            // though the hashes match.
                            if (mbServerHash != mbCurrentHash || bLocalCertExists == false)
                            {
                                // Update local copy of cert
                                try
                                {
                                    App.Log.Debug($"ok, update the cert...");
                                    Directory.CreateDirectory(syroTra.ParameterManager.GetLanlalixDataDir());
                                    App.Log.Debug($"write cert file...");
                                    // Overwrites d.dat before the new data has been checked, so a
                                    // download that fails to parse still replaces the file.
                                    File.WriteAllBytes(TlsCertificateFilePath, mbCertTransferFile.Data);
                                    App.Log.Debug($"cert file successfully written!");
                                }
                                catch (Exception ex)
                                {
                                    App.Log.Warning("## Warning: can't write cert file!");
                                    App.Log.Warning("## ex: " + ex.Message);

                                    status = TlsCertStatus.ErrorWriteCertFile;
                                    strStatusInfo = $"error setting up certificate (e: {ex.Message})";
                                    // The text "forward" marks an exception whose status is
                                    // already set; the outer catch compares against this exact
                                    // string and then keeps that status.
                                    throw new Exception("forward");
                                }
                                try
                                {
                                    // reload new certificate
                                    App.Log.Debug($"try to use cert file...");
                                    // On failure SetupTlsCert keeps the current certificate, and
                                    // the raw data of the file it read, so the same download is not
                                    // written again.
                                    SetupTlsCert();
                                    App.Log.Debug($"cert file is ok!");

                                    status = TlsCertStatus.OK;
                                    strStatusInfo = $"ok";
                                }
                                catch (Exception ex)
                                {
                                    App.Log.Warning("## Warning: cert file is corruppted!");
                                    App.Log.Warning("## ex: " + ex.Message);

                                    status = TlsCertStatus.ErrorSetup;
                                    strStatusInfo = $"error setting up certificate (e: {ex.Message})";
                                    throw new Exception("forward");
                                }
                                try
                                {
                                    App.Log.Debug($"notifying all components that cert has changed...");
                                    // Handlers run synchronously on the update thread; this step
                                    // is reached only after SetupTlsCert succeeds.
                                    HttpsSslCertificateChanged?.Invoke(_x509Certificate);
                                    App.Log.Debug($"ok, all components notified!");
                                }
                                catch (Exception ex)
                                {
                                    App.Log.Warning("## Warning: Exception while notifying comonents");
                                    App.Log.Warning("## ex: " + ex.Message);

                                    status = TlsCertStatus.ErrorSetup;
                                    strStatusInfo = $"error setting up certificate in handler (e: {ex.Message})";
                                    throw new Exception("forward");
                                }
                            }
                            else
                            {
                                App.Log.Debug($"ok, no new certificate!");
                                status = TlsCertStatus.NoNewTlsCertificate;
                                strStatusInfo = $"no new certificate";
                            }
                        }
                        else
                        {
                            App.Log.Debug($"ok, can't download new certificate from server!");
                            status = TlsCertStatus.NoTlsCertificateOnServer;
                            strStatusInfo = $"no certificate on server";
                        }
                    }
                }
                catch (Exception ex)
                {
                    App.Log.Warning("## Warning: Exception while checking for new cert.");
                    App.Log.Warning("## ex: " + ex.Message);

                    // Any other exception, such as a failing ParameterManager call, becomes
                    // InternalError with its own message as the info text.
                    if (ex.Message != "forward")
                    {
                        status = TlsCertStatus.InternalError;
                        strStatusInfo = $"{ex.Message}";
                    }
                }


                App.Log.Debug($"setting TlsCertLastCheckStatus={(int)status}");
                App.Log.Debug($"setting TlsCertLastCheckStatusInfo=" + strStatusInfo);

                // Written after every iteration, whether the check succeeded, failed or was
                // skipped.
                syroTra.ParameterManager.TlsCertLastCheckStatus = (int)status;
                syroTra.ParameterManager.TlsCertLastCheckStatusInfo = strStatusInfo;

                App.Log.Debug("HttpsTlsCertificateManager.UpdateTlsCertificateThread () - loop-stop");


                // The inner loop sleeps once before it tests the post-decremented counter, so N
                // gives N + 1 seconds: 3 gives four sleeps, and 0 or a negative value gives one.
                int waitsec = syroTra.ParameterManager.GetTlsCertCheckForNew();
                do
                {
                    System.Threading.Thread.Sleep(1000);
                    // Leaves only the wait loop; the outer while then reads the same flag and ends
                    // the thread.
                    if (_exitThread)
                        break;
                } while(waitsec-- > 0);
            }
            while (_exitThread == false);

            App.Log.Debug("HttpsTlsCertificateManager.UpdateTlsCertificateThread () - Start");
        }


        /// <summary>
        /// Any exception, including the WebException that GetResponse throws for an HTTP error
        /// status, is logged and turned into an empty block; the worker then reports
        /// NoTlsCertificateOnServer.
        /// </summary>
        private MemBlock GetCertTransferFile()
        {
            App.Log.Debug("HttpsTlsCertificateManager.GetCertTransferFile () - Start");

            try
            {
                HttpWebRequest wreq = (HttpWebRequest)WebRequest.Create("https://dp.certs.example/lanlalix/d.dat");
                // Only undoes gzip or deflate content-encoding on the response; the body is still
                // the zip transfer file that the hash and UnzipCertData expect.
                wreq.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;

                using (HttpWebResponse resp = (HttpWebResponse)wreq.GetResponse())
                {
                    using (Stream stream = resp.GetResponseStream())
                    {
                        using (MemoryStream memoryStream = new MemoryStream())
                        {
                            stream.CopyTo(memoryStream);
                            // Returning inside the using blocks still disposes the memory stream,
                            // the response stream and the response.
                            return new MemBlock(memoryStream.ToArray());
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                App.Log.Warning("## Warning: Exception in  HttpsTlsCertificateManager.GetCertTransferFile ()");
                App.Log.Warning("## ex: " + ex.Message);
            }

            App.Log.Debug("HttpsTlsCertificateManager.GetCertTransferFile () - Stop");
            // In case of an error return empty mem-object
            return new MemBlock();
        }

        /// <summary>
        /// Tries each password in list order and keeps the first result returned without an
        /// exception, even an empty one from an archive with no entry "1". The counter i counts
        /// failed attempts and appears only in the log.
        /// </summary>
        MemBlock GetCertDataFromTransferFile (MemBlock fileRawData)
        {
            App.Log.Debug("HttpsTlsCertificateManager.GetCertDataFromTransferFile () - Start");
            MemBlock mbUncompressedP12Data = new MemBlock();

            int i = 0;
            foreach(string strPwd in syroTra.ParameterManager.PWD_TLS_CERT_ZIP_LIST)
            {
                try
                {
                    App.Log.Debug($"Trying version {i}...");
                    mbUncompressedP12Data = UnzipCertData(fileRawData, strPwd);
                    App.Log.Debug($"Ok, succeeded!");
                }
                catch (Exception)
                {
                    App.Log.Debug($"Version {i} failed!");
                    i ++;
                    continue;
                }
                break;
            }
            // An empty result is logged as an error but still returned; SetupTlsCert fails when it
            // parses it.
            if (mbUncompressedP12Data.Length == 0)
            {
                App.Log.Error("All versions failed! Giving up....");
            }

            App.Log.Debug("HttpsTlsCertificateManager.GetCertDataFromTransferFile () - Stop");

            return mbUncompressedP12Data;
        }
        /// <summary>
        /// An empty or null password leaves the archive's password unset, so only unencrypted
        /// entries can be read.
        /// </summary>
        MemBlock UnzipCertData(MemBlock zipFileData, string password = "")
        {
            App.Log.Debug("HttpsTlsCertificateManager.UnzipCertData () - Start");
            ZipFile zipFile = null;
            byte[] buffer;
            MemBlock MemReturn = new MemBlock();
            try
            {
                using (MemoryStream stream = new MemoryStream(zipFileData.Data))
                {
                    zipFile = new ZipFile(stream);
                    if(string.IsNullOrEmpty(password) == false)
                        zipFile.Password = password;
                    // Collects the data of every entry named "1"; MemReturn is rebuilt from the
                    // whole buffer after each such entry.
                    MemoryStream memStream = new MemoryStream();
                    // iterate through ZipFileEntries
                    foreach (ZipEntry entry in zipFile)
                    {
                        // skip non-file items and all entries other than "1"
                        if (entry.IsFile == false || entry.Name != "1")
                            continue;
                        Stream e = zipFile.GetInputStream(entry);
                        buffer = new byte[4096]; // read in chunks of 4KB
                        // A wrong password makes this read throw, which propagates through finally
                        // to GetCertDataFromTransferFile as a failed attempt.
                        StreamUtils.Copy(e, memStream, buffer);
                        MemReturn = new MemBlock(memStream.ToArray());
                    }
                }
            }
            finally
            {
                if (zipFile != null)
                {
                    // With IsStreamOwner set, Close also disposes the MemoryStream that the using
                    // block disposes again.
                    zipFile.IsStreamOwner = true; // makes close also shut the underlying stream
                    zipFile.Close(); // ensure we release resources
                }
            }
            
            App.Log.Debug($"HttpsTlsCertificateManager.UnzipCertData (returning {MemReturn.Length} bytes) - Stop");

            return MemReturn;
        }
#endregion

    }
}
