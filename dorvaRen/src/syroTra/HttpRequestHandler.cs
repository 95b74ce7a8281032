/*
 * Answers HTTP and HTTPS requests that the wrapped server object hands to Process: a GET query
 * string or a POST JSON body is turned into one JSON object, and its provider (the URL path) and
 * cmd field pick how it is handled. The root path gets an HTML status page built from a template
 * file, and the "system" check, sysinfo and sync_req commands are answered locally. Every other
 * request goes to the callback of the tid entry named by the request, while that entry's lock is
 * held. Setup builds the static Instance and starts the server, and Exit stops it. Tid entries
 * kept by TidManager and settings from ParameterManager are shared with the rest of the program,
 * and any exception inside Process becomes a 500 reply.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;
using System.Text;
using System.Runtime.InteropServices;
using dorvaRen;
using fenriZa;
using BRABENIA;

using Newtonsoft.Json.Linq;

namespace syroTra
{
    /// <summary>
    /// The server object calls Process once per request because the constructor registers this
    /// instance as its processor.
    /// </summary>
    internal class HttpRequestHandler : IHttpServerProcessor
    {
        /// <summary>
        /// Set once in the constructor, where it is configured with both ports and this processor,
        /// so Start and Stop act on an already configured server.
        /// </summary>
        IHttpsServer _httpsServer;
        const UInt32 HTTP_PORT = 8800;
        const UInt32 HTTPS_PORT = 8801;

        /// <summary>
        /// Stays null until Setup runs, which is why Exit checks it before stopping.
        /// </summary>
        public static HttpRequestHandler Instance = null;

        /// <summary>
        /// Native call used by ProcessSync to tell whether a console tid entry belongs to the
        /// session that currently owns the console.
        /// </summary>
        [DllImport("kernel32.dll")]
        public static extern Int32 WTSGetActiveConsoleSessionId();

        /// <summary>
        /// The constructor configures the server before Start runs, so the server is always set up
        /// before it starts.
        /// </summary>
        public static void Setup()
        {
            Instance = new HttpRequestHandler(new HttpsSyroTraV2());
            Instance.Start();
        }

        public static void Exit()
        {
            if (Instance != null)
            {
                Instance.Stop();
            }
        }

        /// <summary>
        /// The ports are fixed constants: HTTP_PORT goes first and HTTPS_PORT second.
        /// </summary>
        public HttpRequestHandler(IHttpsServer httpsServer)
        {
            App.Log.Debug("HttpRequestHandler.HttpRequestHandler () - Start");

            _httpsServer = httpsServer;
            _httpsServer.Setup(HTTP_PORT, HTTPS_PORT, this);

            App.Log.Debug("HttpRequestHandler.HttpRequestHandler () - Stop");
        }

        public void Start()
        {
            App.Log.Debug("HttpRequestHandler.Start () - Start");

            _httpsServer.Start();

            App.Log.Debug("HttpRequestHandler.Start () - Stop");
        }

        public void Stop()
        {
            App.Log.Debug("HttpRequestHandler.Stop () - Start");

            _httpsServer.Stop();

            App.Log.Debug("HttpRequestHandler.Stop () - Stop");
        }

        //=====================================
        // Main PROCESSOR -->
        public HttpSyroTraResponse Process(HttpSyroTraRequest httpServerRequest)
        {

            // Built before the try block so that the catch handler can still fill in a 500 status
            // on this same object.
            HttpSyroTraResponse httpServerResponse = new HttpSyroTraResponse();

            // The request is attached to the response so the server side can pair each reply with
            // its request.
            httpServerResponse._httpServerRequest = httpServerRequest;




            try
            {

                App.Log.Info("HttpRequestHandler.Process () - Start");


                // An empty body is read as a GET request; any other body is read as POST JSON.
                string reqString = httpServerRequest._requestData;


                string provider = "";
                string retString = "";
                string callbackString = "";

                string cmd;
                string sid;
                string tid;

                // Used for every JSON or JSONP reply; only the root page overrides it with an HTML
                // type.
                string contentType = " application/javascript";
                dynamic req = new JObject();

                // For GET requests the query parameters are copied into req, so later steps see
                // the same JSON shape as a POST body.
                if (reqString == "")
                {

                    //===================================================================
                    // Handle GET requests

                    string[] getFullUrl = httpServerRequest._url.Split(new char[] { '?' });

                    // The provider is the path without its leading slash and query, e.g.
                    // "/system?cmd=check" splits to "/system", which becomes "system"; a bare "/"
                    // becomes "".
                    provider = getFullUrl[0].Substring(1);

                    // With no '?' in the URL an empty query is parsed, so req stays an empty
                    // object.
                    NameValueCollection qscoll = BrabeniaTools.ParseQueryString(getFullUrl.Length > 1 ? getFullUrl[1] : "");
                    foreach (string key in qscoll)
                    {
                        // Null keys are skipped, so only named parameters become fields of req.
                        if (key != null)
                        {
                            App.Log.Debug("GET -> " + key + ":" + qscoll[key]);
                            req[key] = qscoll[key];
                        }
                    }

                    // Kept for JSONP wrapping at the end; a NameValueCollection returns null when
                    // the key is absent.
                    callbackString = qscoll["callback"];

                    // Rewrites the request as a JSON string so forwarded tid callbacks receive the
                    // same form for GET and POST.
                    reqString = req.ToString();

                    //===================================================================
                    // (Handle GET requests)

                }
                else
                {
                    //===================================================================
                    // Handle POST requests

                    provider = httpServerRequest._url.Split(new char[] { '?' })[0].Substring(1);
                    // A POST body must be a JSON object; a parse error jumps to the outer catch
                    // and yields status 500.
                    req = JObject.Parse(reqString);

                    //===================================================================
                }


                App.Log.Info("HTTP/S Request:");
                App.Log.Info(String.Format("IN: => {0}", req.ToString()));







                //===================================================================
                // Get basic parameters from request

                cmd = (string)req.cmd;
                // Casting a missing JSON field gives null, so cmd, sid and tid may each be null
                // from here on.
                sid = (string)req.sid;
                tid = (string)req.tid;

                App.Log.Debug(" -> provider: " + provider);
                App.Log.Debug(" -> cmd: " + cmd);
                App.Log.Debug(" -> sid: " + sid);
                App.Log.Debug(" -> tid: " + tid);
                // (Get basic parameters from request)
                //===================================================================


                if (tid == null || tid == "")
                {
                    // With no tid given, the first 16 characters of a longer sid are used instead,
                    // e.g. a 20-character sid yields its first 16 characters; a sid of 16 or fewer
                    // characters leaves tid unset.
                    if (sid != null && sid.Length > 16)
                    {
                        tid = sid.Substring(0, 16);
                    }
                }


                //===================================================================
                // Try to process by dispatcher

                bool processedByDispatcher = false;
                // Local handlers replace this object; it is only used as it stands for the
                // TidNotValid replies built further down.
                dynamic dispatcherRet = new JObject();

                // Only the "system" commands and the root path are answered here; anything else
                // falls through to tid forwarding.
                switch (provider)
                {
                    case "system":

                        // An unknown cmd under "system" leaves processedByDispatcher false, so the
                        // request is then forwarded by tid like any other.
                        switch (cmd)
                        {
                            case "check":
                                dispatcherRet = ProcessCheck(req);
                                processedByDispatcher = true;
                                break;
                            case "sysinfo":
                                dispatcherRet = ProcessSysInfo(req);
                                processedByDispatcher = true;
                                break;
                            case "sync_req":
                                dispatcherRet = ProcessSync(req);
                                processedByDispatcher = true;
                                break;
                        }

                        break;
                        
                    // The root page fills retString directly with HTML, which is how the check
                    // below knows not to serialise dispatcherRet.
                    case "/":
                    case "":
                        retString = ProcessRoot(httpServerRequest);
                        contentType = "text/HTML";
                        processedByDispatcher = true;
                        break;


                }

                // (Try to process by dispatcher)
                //===================================================================


                if( processedByDispatcher)
                {
                    App.Log.Debug($"Processed by dispatcher");

                    // Only JSON handlers leave retString empty; their status is cast to EReason to
                    // add the matching text as status_desc.
                    if (retString == "")
                    {
                        dispatcherRet.status_desc = LanlalixException.StatusDesc((LanlalixException.EReason) dispatcherRet.status);

                        retString = dispatcherRet.ToString();
                    }
                }
                else
                {
                    App.Log.Debug($"Not Processed by dispatcher");

                    //===================================================================
                    // Get TID object
                    TidManager.TidObj tidObj = TidManager.GetTidObj(tid);
                    // A tid that is null, empty or not registered gets a JSON reply with status
                    // TidNotValid and no forwarding.
                    if( tidObj == null)
                    {
                        App.Log.Info($"TID not found...");

                        //===================================================================
                        // Create response
                        dispatcherRet.status = LanlalixException.EReason.TidNotValid;
                        dispatcherRet.status_desc = LanlalixException.StatusDesc(LanlalixException.EReason.TidNotValid);

                        retString = dispatcherRet.ToString();
                        // (Create response)
                        //===================================================================
                    }
                    else
                    {

                        //===================================================================
                        // Send Request to Client Object

                        bool getLock = false;
                        try
                        {
                            App.Log.Info($"Passing request to server tid={tid}");
                            App.Log.Info($"Try to lock dispatcher callback tid={tid}");
                            // The lock serialises requests sent to the same tid entry; its result
                            // is kept so that the unlock below runs only when the lock was really
                            // taken.
                            getLock = tidObj.DoLock(35000);
                            if (getLock)
                            {
                                App.Log.Info($"Lock sucessfully aquired tid={tid}");
                            }
                            else
                            {
                                App.Log.Error($"#Error aquirering lock for tid={tid}!");
                            }
                            // The callback receives the raw URL and the JSON request string, and
                            // its returned string is sent back unchanged.
                            retString = tidObj._callBack.ProcessRequest(httpServerRequest._url,reqString);

                        }
                        catch(Exception genEx)
                        {
                            // Any failure in the callback unregisters that tid, so later requests
                            // for it get TidNotValid until it is registered again.
                            App.Log.Error($"Communication to server failed, killing tid={tid} err={genEx.ToString()}");
                            TidManager.UnRegister(tidObj._tid);

                            //===================================================================
                            // Create response
                            dispatcherRet.status = LanlalixException.EReason.TidNotValid;
                            dispatcherRet.status_desc = LanlalixException.StatusDesc(LanlalixException.EReason.TidNotValid);

                            retString = dispatcherRet.ToString();
                            // (Create response)
                            //===================================================================
                        }


                        // The unlock runs after the try/catch, so it happens whether the forwarded
                        // call succeeded or threw.
                        if (getLock)
                        {
                            tidObj.DoUnLock();
                            App.Log.Info($"Lock released for tid={tid}");
                        }
                        else
                        {
                            App.Log.Info($"Lock for tis={tid} was not aquired => Lock not released...");
                        }


                        // (Send Request to Client Object)
                        //===================================================================
                    }
                    // (Get TID object)
                    //===================================================================

                }



                // JSONP: a callback parameter wraps the reply, e.g. callback "cb" and reply
                // {"status":0} become cb({"status":0});. An invalid name throws, which leads to a
                // 500 reply.
                if (callbackString != null && callbackString != "")
                {
                    if (!IsValidCallbackName(callbackString))
                    {
                        throw new ArgumentException("Invalid callback name");
                    }
                    App.Log.Debug("Adding jquery callback handler");
                    retString = String.Format("{0}({1});", callbackString, retString);
                }

                App.Log.Info($"OUT: <= {retString}");

                // Every reply that gets this far has status 200, even TidNotValid or failed ones;
                // errors are only reported inside the body.
                httpServerResponse._httpStatus = 200;
                httpServerResponse._contentType = contentType;
                httpServerResponse._responseData = retString;

                // The "r" format writes RFC 1123 dates; both headers use the current local time.
                httpServerResponse._headerDataList.Add(new KeyValuePair<string, string>("Date", DateTime.Now.ToString("r")));
                httpServerResponse._headerDataList.Add(new KeyValuePair<string, string>("Last-Modified", DateTime.Now.ToString("r")));
                // The CORS header is added only when a non-empty origin is configured.
                string corsOrigin = ParameterManager.GetCorsOrigin();
                if (corsOrigin != "")
                    httpServerResponse._headerDataList.Add(new KeyValuePair<string, string>("Access-Control-Allow-Origin", corsOrigin));


            }
            catch (Exception ex)
            {
                App.Log.Error("#Error in SimpleHTTPServer.Process (0)");
                App.Log.Error(" ex: " + ex.Message);
                App.Log.Error(" st: " + ex.StackTrace);

                // The 500 reply sets no content type or body here; the CORS header is still added
                // so a browser page can see the failure.
                httpServerResponse._httpStatus = 500;

                string corsOrigin = ParameterManager.GetCorsOrigin();
                if (corsOrigin != "")
                    httpServerResponse._headerDataList.Add(new KeyValuePair<string, string>("Access-Control-Allow-Origin", corsOrigin));

            }

            // Both success and failure paths reach this point, so a single response object is
            // always returned.
            App.Log.Info($"http status: {httpServerResponse._httpStatus}");
            App.Log.Info("HttpRequestHandler.Process () - Stop");
            return httpServerResponse;

        } // public HttpSyroTraResponse Process(HttpSyroTraRequest httpServerRequest) 



        //===================================================================
        // handle calls to site "/"

        #region process_root

        private string ProcessRoot(HttpSyroTraRequest httpServerRequest)
        {

            string retString = "";


            // Builds the root page by reading a template and replacing %name% placeholders with
            // runtime, server, certificate and session values.
            App.Log.Info("Processing system::root");

            try
            {
                // The resolved address is shown on the page and compared with loopback further
                // down.
                string lanlalixIp = BrabeniaTools.GetIP("lanlalix-server.example");

                // Candidate template paths are tried in order; when none exists the last one is
                // still read, so ReadAllText throws and the catch rethrows it.
                string tplFilename = "../../t.dat";
                if (!System.IO.File.Exists(tplFilename)) tplFilename = "./t.dat";
                if (!System.IO.File.Exists(tplFilename)) tplFilename = "./Contents/Resources/t.dat";
                if (!System.IO.File.Exists(tplFilename)) tplFilename = "../t.dat";

                retString = System.IO.File.ReadAllText(tplFilename);

                // Each placeholder token ends with '%', so tokens that share a prefix, such as
                // %os% and %osString%, never replace each other.
                retString = retString.Replace("%lanlalixVersion%", ParameterManager.GetLanlalixVersion());
                retString = retString.Replace("%currentDate%", DateTime.Now.ToString("dd.MM.yyyy"));
                retString = retString.Replace("%currentTime%", DateTime.Now.ToString("HH:mm:ss"));

                retString = retString.Replace("%os%", SysInfo.GetOsString());
                retString = retString.Replace("%osString%", Environment.OSVersion.VersionString);
                retString = retString.Replace("%osIs64%", Environment.Is64BitOperatingSystem ? "1" : "0");
                retString = retString.Replace("%userName%", Environment.UserName);
                retString = retString.Replace("%machineName%", Environment.MachineName);
                retString = retString.Replace("%userDomainName%", Environment.UserDomainName);

                // IsStarted(false) fills the HTTP flag and IsStarted(true) fills the HTTPS flag,
                // each written as "1" or "0".
                retString = retString.Replace("%httpSvrStarted%", _httpsServer.IsStarted(false) ? "1" : "0");
                retString = retString.Replace("%httpsSvrStarted%", _httpsServer.IsStarted(true) ? "1" : "0");
                retString = retString.Replace("%httpsSvrDebugStr%", _httpsServer.GetDebugString());
                retString = retString.Replace("%isHttpsRequest%", httpServerRequest._isHttps ? "1" : "0");
                retString = retString.Replace("%pathLanlalixDataDir%", ParameterManager.GetLanlalixDataDir());
                retString = retString.Replace("%pathLanlalixAppDir%", ParameterManager.GetApplicationDir());
                retString = retString.Replace("%pathCurDir%", Directory.GetCurrentDirectory());
                retString = retString.Replace("%pathComAppDir%", Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData));
                // The tid shown comes from the current tid mode and is not taken from this
                // request.
                retString = retString.Replace("%tid%", TidManager.GetTidMode()._tid);

                retString = retString.Replace("%ipLanlalix%", lanlalixIp);
                // The flag is "1" only when the name resolved to 127.0.0.1.
                retString = retString.Replace("%ipLanlalixOK%", (lanlalixIp == "127.0.0.1") ? "1" : "0");

                // Defaults used when the server has no certificate: serial "n/a", empty dates and
                // every flag "0".
                string TlsCertSerial = "n/a";
                string TlsCertFrom = "";
                string TlsCertTo = "";
                bool TlsCertInfoOK = false;
                bool TlsCertBeginDateOK = false;
                bool TlsCertEndDateOK = false;

                X509Certificate2 tlsCert = GetServerCert();
                if (tlsCert != null)
                {
                    TlsCertInfoOK = true;
                    TlsCertSerial = tlsCert.GetSerialNumberString();
                    TlsCertFrom = tlsCert.NotBefore.ToString("dd.MM.yyyy HH:mm:ss");
                    TlsCertTo = tlsCert.NotAfter.ToString("dd.MM.yyyy HH:mm:ss");

                    // Both date checks compare against local time, so the start flag is "1" once
                    // NotBefore has passed and the end flag is "1" until NotAfter.
                    TlsCertBeginDateOK = (tlsCert.NotBefore < DateTime.Now);
                    TlsCertEndDateOK = (DateTime.Now < tlsCert.NotAfter);
                }
                retString = retString.Replace("%tlsCertSerial%", TlsCertSerial);
                retString = retString.Replace("%tlsCertSerialOK%", TlsCertInfoOK ? "1" : "0");
                retString = retString.Replace("%tlsCertStartDate%", TlsCertFrom);
                retString = retString.Replace("%tlsCertStartDateOK%", TlsCertBeginDateOK ? "1" : "0");
                retString = retString.Replace("%tlsCertExperationDate%", TlsCertTo);
                retString = retString.Replace("%tlsCertExperationDateOK%", TlsCertEndDateOK ? "1" : "0");

                // The last certificate check values are copied straight from ParameterManager.
                retString = retString.Replace("%tlsCertLastCheckDateTime%", ParameterManager.TlsCertLastCheckDateTime);
                retString = retString.Replace("%tlsCertLastStatus%", ParameterManager.TlsCertLastCheckStatus.ToString());
                retString = retString.Replace("%tlsCertLastStatusInfo%", ParameterManager.TlsCertLastCheckStatusInfo);



                // Handle session data tags...
                int idxSessionDataSetStart = retString.IndexOf("%SESSION_DATA_SET_START%");
                int idxSessionDataSetStop = retString.IndexOf("%SESSION_DATA_SET_STOP%");
                // Text between the start and stop markers is a block repeated once for each tid
                // entry; the markers themselves are dropped from the page.
                if (idxSessionDataSetStart > 0)
                {
                    // Found template...

                    string sessionDataSetString = "";
                    // Block length is stop minus start minus the 24-character start marker, e.g.
                    // start 100 and stop 150 give 26 characters.
                    int templateSize = idxSessionDataSetStop - idxSessionDataSetStart - "%SESSION_DATA_SET_START%".Length;
                    string template = retString.Substring(idxSessionDataSetStart + "%SESSION_DATA_SET_START%".Length, templateSize);

                    string beforeTemplate = retString.Substring(0, idxSessionDataSetStart);
                    string afterTemplate = retString.Substring(idxSessionDataSetStop + "%SESSION_DATA_SET_STOP%".Length);

                    int idCount = 0;
                    // Reads TidManager's shared list directly, and every entry gets its WTS
                    // session data looked up by its stored session id.
                    foreach (TidManager.TidObj k in TidManager._tidList)
                    {
                        SysInfo.WtsSessionData wtsSessionData = SysInfo.GetWtsSessionData(k._wtsSessionId);
                        // Numbering starts at 1, so with two entries the block is emitted twice,
                        // with dataSetID 1 and 2.
                        idCount++;
                        string thisTemplate = template;
                        thisTemplate = thisTemplate.Replace("%dataSetID%", idCount.ToString());
                        thisTemplate = thisTemplate.Replace("%dataSetSid%", wtsSessionData._sessionId.ToString());
                        thisTemplate = thisTemplate.Replace("%dataSetTid%", k._tid);
                        thisTemplate = thisTemplate.Replace("%dataSetUserName%", wtsSessionData._userName);
                        thisTemplate = thisTemplate.Replace("%dataSetDomainName%", wtsSessionData._domainName);
                        thisTemplate = thisTemplate.Replace("%dataSetProtType%", wtsSessionData._protocolType.ToString());
                        thisTemplate = thisTemplate.Replace("%dataSetConnectionState%", wtsSessionData._connectState.ToString());

                        sessionDataSetString += thisTemplate;
                    }

                    // With an empty tid list the block is left out entirely, leaving only the text
                    // before and after it.
                    retString = beforeTemplate + sessionDataSetString + afterTemplate;

                }

            }
            catch(Exception ex)
            {
                App.Log.Error($"#Internal error in HttpRequestHandler.ProcessRoot()");
                App.Log.Debug($"ex: " + ex.Message);
                // Rethrowing makes Process log the error again and answer with 500 instead of
                // returning a partial page.
                throw;
            }



            // The closing tag is appended after the template text.
            retString += "</HTML>";


            return retString;
        }
        #endregion process_root

        /// <summary>
        /// Reports the tid mode status and version; the tid is included only when the status is 0,
        /// although it is logged either way.
        /// </summary>
        public dynamic ProcessCheck(dynamic req)
        {
            App.Log.Info("Processing system::check - start");

            dynamic ret = new JObject();
            TidManager.TidMode tidMode = TidManager.GetTidMode();

            ret.status = tidMode._status;
            ret.morrisversion = ParameterManager.GetLanlalixVersion();
            if (tidMode._status == 0)
            {
                ret.tid = tidMode._tid;
            }

            App.Log.Debug(string.Format("  + status:        {0}", (int)ret.status));
            App.Log.Debug(string.Format("  + tid:           {0}", tidMode._tid));
            App.Log.Debug(string.Format("  + morrisversion: {0}", (string)ret.morrisversion));

            App.Log.Info("Processing system::check - stop");
            return ret;
        }

        /// <summary>
        /// Status is always 0 here; the tid is read through the Tid property of the tid mode.
        /// </summary>
        public dynamic ProcessSysInfo(dynamic req)
        {
            App.Log.Info("Processing system::sys_info");

            dynamic ret = new JObject();
            OperatingSystem osEnvVars = Environment.OSVersion;

            ret.status = 0;
            ret.os = SysInfo.GetOsString();
            ret.version_string = osEnvVars.VersionString;
            ret.morrisversion = ParameterManager.GetLanlalixVersion();

            ret.tid = TidManager.GetTidMode().Tid;

            App.Log.Info(string.Format(" + morrisversion={0}", (string)ret.morrisversion));
            App.Log.Info(string.Format(" + tid={0}", (string)ret.tid));


            return ret;

        }


        /// <summary>
        /// Looks for the tid whose terminal reports the request's sync_id, checking only an active
        /// console session or an active RDP or Citrix session; the reply always has status 0 and
        /// gets a tid only on a match.
        /// </summary>
        public dynamic ProcessSync(dynamic req)
        {
            App.Log.Info("Processing system::sync");

            dynamic ret = new JObject();


            ret["status"] = 0;

            // A missing sync_id is null, so no non-empty sync result can equal it and the reply
            // carries no tid.
            String sync_id = (string)req.sync_id;


            // The loop has no break, so when several entries match, the last one checked decides
            // ret.tid.
            for (int i = 0; i < TidManager._tidList.Count; i++)
            {
                TidManager.TidObj e = TidManager._tidList[i];

                bool relevantEntry = false;


                try
                {
                    App.Log.Info($"Checking tid: {e._tid}");

                    SysInfo.WtsSessionData wtsSessionData = SysInfo.GetWtsSessionData(e._wtsSessionId);

                    switch (wtsSessionData._protocolType)
                    {
                        case SysInfo.WtsSessionData.ProtocolType.WTSProtocolTypeConsole:
                            // A console entry counts only if its session id equals the session
                            // currently attached to the console.
                            if (WTSGetActiveConsoleSessionId() == e._wtsSessionId)
                            {
                                App.Log.Info($" -> is console session & active");
                                relevantEntry = true;
                            }
                            else
                            {
                                App.Log.Info($" -> is console session, but not active");
                            }

                            break;

                        case SysInfo.WtsSessionData.ProtocolType.WTSProtocolTypeRdp:
                        case SysInfo.WtsSessionData.ProtocolType.WTSProtocolTypeCitrix:
                            {
                                // Remote entries count only when active; disconnected and other
                                // states are logged and skipped.
                                switch (wtsSessionData._connectState)
                                {
                                    case SysInfo.WTS_CONNECTSTATE_CLASS.WTSActive:
                                        App.Log.Info($" -> is remote session & active");
                                        relevantEntry = true;
                                        break;

                                    case SysInfo.WTS_CONNECTSTATE_CLASS.WTSDisconnected:
                                        App.Log.Info($" -> is remote session, but disconnected");
                                        break;

                                    default:
                                        App.Log.Info($" -> not relevant connection state: " + wtsSessionData._connectState.ToString());
                                        break;
                                }
                                break;
                            }

                        default:
                            App.Log.Info($" -> is unknown ProtocolType: " + wtsSessionData._protocolType.ToString());
                            break;
                    }

                    // Skipped entries are never asked to sync, so no callback runs for sessions
                    // that are inactive or of another type.
                    if (!relevantEntry)
                    {
                        App.Log.Info($" -> Skipping this tid");
                        continue;
                    }

                    App.Log.Info($"Starting Sync");
                    //=========================================================================
                    // Trigger Sync

                    String syncRet = e._callBack.SyncTerm();

                    // An empty result means that terminal had nothing to report; any other value
                    // is compared with sync_id exactly.
                    App.Log.Info("Sync returned with data: " + syncRet);
                    //=========================================================================


                    if (syncRet == "")
                    {
                        App.Log.Info("No QR found in tid");
                        continue;
                    }

                    if (syncRet != sync_id)
                    {
                        App.Log.Info(" -> QR found, but not valid");
                        App.Log.Info(" -> is:     " + syncRet);
                        App.Log.Info(" -> should: " + sync_id);
                        continue;
                    }

                    App.Log.Info(" -> QR found & valid");

                    //===================================================================
                    // We found our tid!
                    App.Log.Debug("OK, we found our tid: " + e._tid);
                    // The tid is added as a field, and status stays 0 whatever happens to the
                    // other entries.
                    ret.tid = e._tid;

                }
                catch (System.ServiceModel.CommunicationException ce)
                {
                    // Failures are caught per entry and logged, so one unreachable tid does not
                    // stop the checks on the rest.
                    App.Log.Error($"#Failed to communicate with tid={e._tid}");
                    App.Log.Debug($"cx: " + ce.Message);
                }
                catch (Exception ex)
                {
                    App.Log.Error($"#Internal error tid={e._tid}");
                    App.Log.Debug($"ex: " + ex.Message);
                }

            }

            return ret;
        }

        /// <summary>
        /// The certificate comes from the wrapped server; ProcessRoot treats null as "no
        /// certificate".
        /// </summary>
        private X509Certificate2 GetServerCert()
        {
            return _httpsServer.GetServerCert();
        }

        /// <summary>
        /// Accepts dotted names whose parts are non-empty, do not start with a digit and contain
        /// only letters, digits, '_' or '$', e.g. "jq.cb_1" passes while "a..b" and "1cb" fail;
        /// char.IsLetterOrDigit also accepts non-Latin letters.
        /// </summary>
        private static bool IsValidCallbackName(string name)
        {
            foreach (string part in name.Split('.'))
            {
                if (part.Length == 0 || char.IsDigit(part[0])) return false;
                foreach (char c in part)
                {
                    if (!(char.IsLetterOrDigit(c) || c == '_' || c == '$')) return false;
                }
            }
            return true;
        }

    }
}
