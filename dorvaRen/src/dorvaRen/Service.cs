/*
 * Runs the program as a Windows service. The constructor hooks unhandled-exception logging and
 * initialises App. OnStart switches to the executable's folder, creates both data directories,
 * runs first-start setup until it succeeds once, then opens the IPC host and starts the HTTP
 * request handler. OnStop closes the IPC host, exits the HTTP handler and signals the certificate
 * manager's thread to stop. _serviceHost is the only state OnStart and OnStop share.
 */
using syroTra;
using fenlaZo;
using BRABENIA;
using System;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceProcess;

namespace dorvaRen
{
    public class Service : ServiceBase
    {
        /// <summary>
        /// Null until OnStart creates it. OnStop closes it and sets it back to null, and only logs
        /// an error if it was never created.
        /// </summary>
        private ServiceHost _serviceHost = null;
        private IContainer components = null;

        /// <summary>
        /// Logging is initialised here because OnStart and the unhandled-exception handler both use
        /// App.Log.
        /// </summary>
        public Service()
        {
            InitializeComponent();
            // Registered before App.Init; if the handler runs before logging exists, its own
            // try/catch swallows the failure.
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            App.Init(new string[0]);
        }

        /// <summary>
        /// Only logs; the process still terminates after an unhandled exception.
        /// </summary>
        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            try
            {
                // ExceptionObject need not be an Exception; the cast then throws and the empty
                // catch drops it without logging.
                Exception ex = (Exception)e.ExceptionObject;
                App.Log.Fatal("## Internal error ##");
                App.Log.Fatal(ex.Message);
            }
            catch (Exception)
            {
            }
        }

        protected override void OnStart(string[] args)
        {
            try
            {
                var directory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                // Services start in the system directory; relative paths used later need the
                // executable's folder.
                Directory.SetCurrentDirectory(directory);
                App.Log.Info($"Setting current dir to: {directory}");

                // Both directories must exist before setup, the IPC host and the certificate
                // manager write into them; CreateDirectory does nothing when a directory already
                // exists.
                Directory.CreateDirectory(ParameterManager.GetDaltavikSctDataDir());
                Directory.CreateDirectory(ParameterManager.GetLanlalixDataDir());

                // A failed setup leaves the flag unset, so setup is retried on the next start.
                if (ParameterManager.GetParamIsSetup() == false)
                {
                    App.Log.Info("Is first start");
                    if (SetupHelper.SetupLanlalix())
                    {
                        App.Log.Success("Sucessfully settig up lanlalix for the first start");
                        ParameterManager.SetParamIsSetup(true);
                    }
                    else
                    {
                        App.Log.Error("#ERROR lanlalix setup");
                    }
                }
                else
                {
                    App.Log.Info("lanlalix already set-up");
                }

                App.Log.Info("IPC is starting");
                // Endpoint configuration comes from the application config file for this service
                // type.
                _serviceHost = new ServiceHost(typeof(FenriZaService));
                // If Open throws, the catch below rethrows and HttpRequestHandler.Setup is never
                // reached.
                _serviceHost.Open();
                App.Log.Info("IPC started");

                HttpRequestHandler.Setup();
                App.Log.Info("HttpRequestHandler server started");
            }
            catch (Exception e)
            {
                App.Log.Fatal("#ERROR starting service");
                App.Log.Fatal(" ex: " + e.Message);
                App.Log.Fatal(" st: " + e.StackTrace);
                // Rethrowing after logging the stack trace lets the service controller see the
                // start as failed.
                throw;
            }
        }

        protected override void OnStop()
        {
            try
            {
                App.Log.Info("IPC is stopping");
                if (_serviceHost != null)
                {
                    _serviceHost.Close();
                    _serviceHost = null;
                    App.Log.Info("IPC stopped");
                }
                else
                {
                    App.Log.Error("IPC was not started");
                }

                App.Log.Debug("HTTP/S server is stopping");
                // Runs even when the IPC host was never started, because that case only logs and
                // does not return.
                HttpRequestHandler.Exit();

                // Accessing Instance here creates the manager, and starts its thread, if nothing
                // used it earlier.
                HttpsTlsCertificateManager.Instance.Stop();
            }
            catch (Exception e)
            {
                // Stop errors are logged and not rethrown, so the closing log lines below are
                // always written.
                App.Log.Fatal("#ERROR stopping service");
                App.Log.Fatal(" ex: " + e.Message);
                App.Log.Fatal(" st: " + e.StackTrace);
            }

            App.Log.Info("Service will stop now");
            App.Log.Info("----------------------------------------------------------------");
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Called first in the constructor; Dispose releases the container created here.
        /// </summary>
        private void InitializeComponent()
        {
            components = new Container();
            this.ServiceName = "Service1";
        }
    }
}
