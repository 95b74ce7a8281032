using System;
using System.IO;
using ILanlalixExternalPluginNs;
using syroTra;

namespace BRABENIA
{
    /// <summary>
    /// Application-wide logging. Until Init has read the settings nothing is written.
    /// </summary>
    public static class App
    {
        public static Logger Log = new Logger(0, null);

        /// <summary>
        /// Sets up the settings provider, then takes the log level and file from the System settings;
        /// an empty file setting logs to the vendor log dir.
        /// </summary>
        public static void Init(string[] args)
        {
            ParameterManager.SetupStorageProvider();

            string logFile = ParameterManager.GetLogFile(ParameterManager.StorageType.System);
            if (string.IsNullOrEmpty(logFile))
            {
                Directory.CreateDirectory(ParameterManager.GetDaltavikSctLogDir());
                logFile = ParameterManager.GetDaltavikSctLogDir() + "dorvaRen.log";
            }
            Log = new Logger(ParameterManager.GetLogLevel(ParameterManager.StorageType.System), logFile);
        }

        /// <summary>
        /// Writes a line when its level's bit (LogHelper.LogLevel) is set in the configured level.
        /// </summary>
        public class Logger
        {
            private static readonly object _fileLock = new object();
            private readonly int _logLevel;
            private readonly string _logFile;

            public Logger(int logLevel, string logFile)
            {
                _logLevel = logLevel;
                _logFile = logFile;
            }

            public void Debug(string text) { Write(LogHelper.LogLevel.Debug, text); }
            public void Info(string text) { Write(LogHelper.LogLevel.Info, text); }
            public void Success(string text) { Write(LogHelper.LogLevel.Success, text); }
            public void Warning(string text) { Write(LogHelper.LogLevel.Warning, text); }
            public void Error(string text) { Write(LogHelper.LogLevel.Error, text); }
            public void Fatal(string text) { Write(LogHelper.LogLevel.Fatal, text); }

            private void Write(LogHelper.LogLevel level, string text)
            {
                if ((_logLevel & (int)level) == 0)
                    return;
                string line = string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} {1,-7} {2}{3}", DateTime.Now, level, text, Environment.NewLine);
                lock (_fileLock)
                {
                    File.AppendAllText(_logFile, line);
                }
            }
        }
    }
}
