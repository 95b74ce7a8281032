/*
 * Gives the rest of the program one static entry point for configuration. Named constants pair
 * each stored key with the value returned when nothing is stored. Typed getters, setters and
 * properties fix the StorageType and forward to one shared IParameterStorageProvider.
 * SetupStorageProvider must run before any of them, because each call goes through that provider
 * with no null check. Temporary values are kept apart in an in-memory collection and never reach
 * the provider.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;

namespace syroTra
{
	public class ParameterManager
	{
		/// <summary>
		/// Passed through to the provider with every call; GetLogLevel accepts only System and
		/// Private and throws for Unknown.
		/// </summary>
		public enum StorageType
		{
			System,
			Private,
			Unknown
		}

		/// <summary>
		/// GetLanlalixVersion returns the stored Version setting when present, else this one
		/// (REG_ENT_VERSION_DEF).
		/// </summary>
		public const string LANLALIX_VERSION = "1.8.4.0";
		public const string URL_SYSINFO = "http://127.0.0.1:8800";
		public const string URL_LOCAL_CERT_CHECK = "https://lanlalix-server.example:8801";

		public const string URL_VERSIONS_DAT = "https://dp.vendor-updates.example/lanlalix/versions.dat";

		public const string URL_NEW_TLS_CERT = "https://dp.vendor-updates.example/lanlalix/d.dat";

		public const string REG_ENT_ISSETUP = "IsSetup";
		public const int REG_ENT_ISSETUP_DEF = 0;

		public const string REG_ENT_LIC_REMOTE_SESSIONS = "LicRemoteSessions";
		/// <summary>
		/// Returned by GetLicRemoteSessionsCount when nothing is stored;
		/// REG_ENT_LIC_FAST_USER_SWITCHING_DEF below plays the same role for
		/// GetLicFastUserSwitchingCount.
		/// </summary>
		public const int REG_ENT_LIC_REMOTE_SESSIONS_DEF = 100;

		public const string REG_ENT_LIC_FAST_USER_SWITCHING = "LicFastUserSwitching";
		public const int REG_ENT_LIC_FAST_USER_SWITCHING_DEF = 10;

		public const string REG_ENT_TID_MODE = "TidMode";
		public const string REG_ENT_TID = "tid";
		public const string REG_ENT_TID_DEF = "";
		public const string REG_ENT_TID_MODE_DEF = "";

		public const string REG_ENT_VERSION = "Version";
		public const string REG_ENT_VERSION_DEF = LANLALIX_VERSION;

		public const string REG_ENT_CERT_STORE = "CertStore";
		public const string REG_ENT_CERT_STORE_DEF = "";

		/// <summary>
		/// The one web origin whose scripts may read the answers (Access-Control-Allow-Origin);
		/// empty sends no such header.
		/// </summary>
		public const string REG_ENT_CORS_ORIGIN = "CorsOrigin";
		public const string REG_ENT_CORS_ORIGIN_DEF = "";

		public const string REG_ENT_LOG_LEVEL = "LogLevel";
		public const int REG_ENT_LOG_LEVEL_DEF_SYSTEM = 0x00000000; //TRACE_OFF
		/// <summary>
		/// GetLogLevel falls back to 0 for System and to 63 for Private, so the two storage types
		/// have different defaults.
		/// </summary>
		public const int REG_ENT_LOG_LEVEL_DEF_PRIVATE = 63;

		public const string REG_ENT_LOG_FILE = "LogFile";
		public const string REG_ENT_LOG_FILE_DEF = "";

		public const int LANLALIX_TID_TIMEOUT = 120;

		public const string REG_ENT_TLS_CERT_CHECK = "TlsCertCheck";
		public const int REG_ENT_TLS_CERT_CHECK_DEF = 1;

		public const string REG_ENT_TLS_CERT_LAST_CHECK_DATETIME = "TlsCertLastCheckDateTime";
		public const string REG_ENT_TLS_CERT_LAST_CHECK_DATETIME_DEF = "";

		public const string REG_ENT_TLS_CERT_CHECK_SECONDS = "TlsCertCheckSeconds";
		/// <summary>
		/// 1 * 60 * 60 = 3600 seconds; ClientUiTlsCertCheckIntervallSeconds returns this when
		/// nothing is stored.
		/// </summary>
		public const int REG_ENT_TLS_CERT_CHECK_SECONDS_DEF = 1 * 60 * 60; // 1h

		public const string REG_ENT_TLS_CERT_WARN_DAYS_LEFT = "TlsCertWarnDaysLeft";
		public const int REG_ENT_TLS_CERT_WARN_DAYS_LEFT_DEF = 30;

		public const string REG_ENT_TLS_CERT_LAST_CHECK_STATUS = "TlsCertLastCheckStatus";
		/// <summary>
		/// TlsCertLastCheckStatus returns -100 when nothing has been stored.
		/// </summary>
		public const int REG_ENT_TLS_CERT_LAST_CHECK_STATUS_DEF = -100;

		public const string REG_ENT_TLS_CERT_LAST_CHECK_STATUS_INFO = "TlsCertLastCheckStatusInfo";
		public const string REG_ENT_TLS_CERT_LAST_CHECK_STATUS_INFO_DEF = "";

		public const string REG_ENT_TLS_CERT_CHECK_FOR_NEW = "TlsCertCheckForNew";
		/// <summary>
		/// Also 3600, returned by GetTlsCertCheckForNew when nothing is stored.
		/// </summary>
		public const int REG_ENT_TLS_CERT_CHECK_FOR_NEW_DEF = 1 * 60 * 60;

		public const string REG_ENT_TLS_CERT_FORCE_DAYS_LEFT = "TlsCertForceDaysLeft";
		/// <summary>
		/// Used as the "not set" marker by ClientUiTlsForceDaysLeftIsSet.
		/// Storing exactly -4567 therefore reads as unset.
		/// </summary>
		public const int REG_ENT_TLS_CERT_FORCE_DAYS_LEFT_DEF = -4567;

		public const int CONNECTION_LOCK_TIMEOUT = 120000;

		public const string REG_ENT_SYSTRAY_STATUS = "SystrayStatus";
		public const string REG_ENT_SYSTRAY_NOTIFY = "SystrayNotify";

		public const string REG_ENT_SESSION_TIMEOUT = "SessionTimeout";
		public const int REG_ENT_SESSION_TIMEOUT_DEF = 30;

		public const string REG_ENT_LANGUAGE_ID = "LangID";
		public const string REG_ENT_LANGUAGE_ID_DEF = "de";

		public const string REG_SUBHIVE_PLUGINS = "plugins";

		public const string TEMP_ENT_ID = "ID";

		public const string TEMP_ENT_START_MODE = "StartMode";
		public const string TEMP_VAL_START_MODE_NORMAL = "normal";
		public const string TEMP_VAL_START_MODE_CORONIC = "coronic";

		public static readonly string[] PWD_TLS_CERT_ZIP_LIST = { "", "<ZIP_PASSWORD_1>", "<ZIP_PASSWORD_2>", "<ZIP_PASSWORD_3>" };

		/// <summary>
		/// Process-wide values held only in memory and lost on exit. NameValueCollection compares
		/// names case-insensitively by default, assigning replaces any earlier value, and reading a
		/// missing name gives null.
		/// </summary>
		public static NameValueCollection _tempParameters = new System.Collections.Specialized.NameValueCollection();

		public static string __dataDir = "";

		/// <summary>
		/// Null until SetupStorageProvider runs. Every Get, Set and plugin-list call below goes
		/// through it directly, so calling them earlier throws NullReferenceException.
		/// </summary>
		public static IParameterStorageProvider __parameterStorageProvider = null;

		public static void SetupStorageProvider(string dataDir = null)
		{
			// Creates the registry provider only when none is set, so a provider assigned to
			// __parameterStorageProvider beforehand is kept and repeated calls change nothing.
			if (__parameterStorageProvider == null)
			{
				__parameterStorageProvider = new RegistryParameterStorageProvider();
			}
		}

		/// <summary>
		/// The four wrappers forward unchanged: key casing, storage-type handling and failure
		/// results all come from the provider.
		/// </summary>
		public static string GetParam(StorageType storageType, string paramName, string defaultValue)
		{
			return __parameterStorageProvider.GetParam(storageType, paramName, defaultValue);
		}
		public static int GetParamInt(StorageType storageType, string paramName, int defaultValue)
		{
			return __parameterStorageProvider.GetParamInt(storageType, paramName, defaultValue);
		}
		public static bool SetParam(StorageType storageType, string paramName, string value)
		{
			return __parameterStorageProvider.SetParam(storageType, paramName, value);
		}
		public static bool SetParamInt(StorageType storageType, string paramName, int value)
		{
			return __parameterStorageProvider.SetParamInt(storageType, paramName, value);
		}

		public static bool GetParamIsSetup()
		{
			// Any nonzero stored value counts as set up; SetParamIsSetup stores 1 or 0.
			return (0 != GetParamInt(StorageType.System, REG_ENT_ISSETUP, REG_ENT_ISSETUP_DEF));
		}
		public static bool SetParamIsSetup(bool on)
		{
			return SetParamInt(StorageType.System, REG_ENT_ISSETUP, (on) ? 1 : 0);
		}

		public static int GetLicRemoteSessionsCount()
		{
			return GetParamInt(StorageType.System, ParameterManager.REG_ENT_LIC_REMOTE_SESSIONS, ParameterManager.REG_ENT_LIC_REMOTE_SESSIONS_DEF);
		}

		public static int GetLicFastUserSwitchingCount()
		{
			return GetParamInt(StorageType.System, ParameterManager.REG_ENT_LIC_FAST_USER_SWITCHING, ParameterManager.REG_ENT_LIC_FAST_USER_SWITCHING_DEF);
		}

		public static string GetLanlalixVersion()
		{
			return GetParam(StorageType.System, ParameterManager.REG_ENT_VERSION, REG_ENT_VERSION_DEF);
		}

		public static string GetParamTidMode()
		{
			return GetParam(StorageType.System, ParameterManager.REG_ENT_TID_MODE, ParameterManager.REG_ENT_TID_MODE_DEF);
		}

		public static string GetTlsCertStore()
		{
			return GetParam(StorageType.System, ParameterManager.REG_ENT_CERT_STORE, ParameterManager.REG_ENT_CERT_STORE_DEF);
		}

		public static string GetCorsOrigin()
		{
			return GetParam(StorageType.System, ParameterManager.REG_ENT_CORS_ORIGIN, ParameterManager.REG_ENT_CORS_ORIGIN_DEF);
		}

		/// <summary>
		/// Read-only here, with 1 returned when nothing is stored.
		/// </summary>
		public static int TlsCertCheck
		{
			get
			{
				return GetParamInt(StorageType.System, ParameterManager.REG_ENT_TLS_CERT_CHECK, ParameterManager.REG_ENT_TLS_CERT_CHECK_DEF);
			}
		}

		public static int GetTlsCertCheckForNew()
		{
			return GetParamInt(StorageType.System, ParameterManager.REG_ENT_TLS_CERT_CHECK_FOR_NEW, ParameterManager.REG_ENT_TLS_CERT_CHECK_FOR_NEW_DEF);
		}

		/// <summary>
		/// Returns Data Dir of currently running Lanlalix Version
		/// </summary>
		public static string GetLanlalixDataDir()
		{
			// Example: with CommonApplicationData at C:\ProgramData this gives
			// C:\ProgramData\CardVendor\\lanlalix\, the separator doubled where the two parts
			// join, and the result ends in a separator.
			return GetDaltavikSctDataDir() + String.Format("{0}lanlalix{1}", Path.DirectorySeparatorChar, Path.DirectorySeparatorChar);
		}

		/// <summary>
		/// Returns Log Dir
		/// </summary>
		public static string GetDaltavikSctLogDir()
		{
			return GetDaltavikSctDataDir() + String.Format("{0}log{1}", Path.DirectorySeparatorChar, Path.DirectorySeparatorChar);
		}

		/// <summary>
		/// Returns Dir of all vendor related ProgramData
		/// </summary>
		public static string GetDaltavikSctDataDir()
		{
			return System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData) + String.Format("{0}CardVendor{1}", Path.DirectorySeparatorChar, Path.DirectorySeparatorChar); //korrekt. Works under XP, win 7, 8, 8.1, 10.
		}

		public static string GetApplicationDir()
		{
			// Takes the folder of the running process's main executable, so the result does not
			// depend on the current working directory.
			return Path.GetDirectoryName(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName);
		}

		/// <summary>
		/// The same key name is used under System here and under Private by
		/// ClientUiTlsCertLastCheckDateTime. The two stay separate only with a provider that keeps
		/// storage types apart; both ini providers ignore the storage type. The setter discards
		/// SetParam's bool, so a failed write goes unnoticed.
		/// </summary>
		public static string TlsCertLastCheckDateTime
		{
			get
			{
				return GetParam(StorageType.System, ParameterManager.REG_ENT_TLS_CERT_LAST_CHECK_DATETIME, ParameterManager.REG_ENT_TLS_CERT_LAST_CHECK_DATETIME_DEF);
			}
			set
			{
				SetParam(StorageType.System, ParameterManager.REG_ENT_TLS_CERT_LAST_CHECK_DATETIME, value);
			}
		}

		/// <summary>
		/// Stored under System with -100 when nothing is set; the setter discards the provider's
		/// success flag.
		/// </summary>
		public static int TlsCertLastCheckStatus
		{
			get
			{
				return GetParamInt(StorageType.System, ParameterManager.REG_ENT_TLS_CERT_LAST_CHECK_STATUS, ParameterManager.REG_ENT_TLS_CERT_LAST_CHECK_STATUS_DEF);
			}
			set
			{
				SetParamInt(StorageType.System, ParameterManager.REG_ENT_TLS_CERT_LAST_CHECK_STATUS, value);
			}
		}
		/// <summary>
		/// Text companion to TlsCertLastCheckStatus, empty by default; a failed write is not
		/// reported.
		/// </summary>
		public static string TlsCertLastCheckStatusInfo
		{
			get
			{
				return GetParam(StorageType.System, ParameterManager.REG_ENT_TLS_CERT_LAST_CHECK_STATUS_INFO, ParameterManager.REG_ENT_TLS_CERT_LAST_CHECK_STATUS_INFO_DEF);
			}
			set
			{
				SetParam(StorageType.System, ParameterManager.REG_ENT_TLS_CERT_LAST_CHECK_STATUS_INFO, value);
			}
		}

		// log

		public static int GetLogLevel(StorageType storageType)
		{
			int defaultLogLevel = 16;
			// The default is picked before the read: System gives 0, Private gives 63, and Unknown
			// throws LanlalixException with InvData before the provider is touched.
			switch (storageType)
			{
				case StorageType.System:
					defaultLogLevel = ParameterManager.REG_ENT_LOG_LEVEL_DEF_SYSTEM;
					break;
				case StorageType.Private:
					defaultLogLevel = ParameterManager.REG_ENT_LOG_LEVEL_DEF_PRIVATE;
					break;
				default:
					throw new LanlalixException(LanlalixException.EReason.InvData);
			}
			return GetParamInt(storageType, ParameterManager.REG_ENT_LOG_LEVEL, defaultLogLevel);
		}

		public static string GetLogFile(StorageType storageType)
		{
			// Empty by default for either storage type; the type is passed through unchecked.
			return GetParam(storageType, ParameterManager.REG_ENT_LOG_FILE, ParameterManager.REG_ENT_LOG_FILE_DEF);
		}


		// Temp Params

		public static void SetTempParam(string paramName, string value)
		{
			// Never touches the provider; storing a value again under the same name replaces it.
			_tempParameters[paramName] = value;
		}

		public static string GetTempParam(string paramName)
		{
			return _tempParameters[paramName];
		}


		// Private Param

		public static int GetSessionTimeOut()
		{
			// Read under Private, with 30 returned when nothing is stored.
			return GetParamInt(StorageType.Private, ParameterManager.REG_ENT_SESSION_TIMEOUT, REG_ENT_SESSION_TIMEOUT_DEF);
		}

		public static string GetLanguageID()
		{
			// Read under Private, with "de" returned when nothing is stored; SetLanguageID below
			// returns the provider's write result.
			return GetParam(StorageType.Private, ParameterManager.REG_ENT_LANGUAGE_ID, REG_ENT_LANGUAGE_ID_DEF);
		}
		public static bool SetLanguageID(string langID)
		{
			return SetParam(StorageType.Private, ParameterManager.REG_ENT_LANGUAGE_ID, langID);
		}


		public static string TID
		{
			get
			{
				// Kept under Private and empty by default; the setter drops the provider's success
				// flag.
				return GetParam(StorageType.Private, ParameterManager.REG_ENT_TID, ParameterManager.REG_ENT_TID_DEF);
			}
			set
			{
				SetParam(StorageType.Private, ParameterManager.REG_ENT_TID, value);
			}
		}

		public static string ClientUiTlsCertLastCheckDateTime
		{
			get
			{
				// Private counterpart of TlsCertLastCheckDateTime, using the same key name.
				return GetParam(StorageType.Private, ParameterManager.REG_ENT_TLS_CERT_LAST_CHECK_DATETIME, ParameterManager.REG_ENT_TLS_CERT_LAST_CHECK_DATETIME_DEF);
			}
			set
			{
				SetParam(StorageType.Private, ParameterManager.REG_ENT_TLS_CERT_LAST_CHECK_DATETIME, value);
			}
		}

		public static int ClientUiTlsCertCheckIntervallSeconds
		{
			get
			{
				// Example: with nothing stored this returns 3600.
				return GetParamInt(StorageType.Private, ParameterManager.REG_ENT_TLS_CERT_CHECK_SECONDS, ParameterManager.REG_ENT_TLS_CERT_CHECK_SECONDS_DEF);
			}
			set
			{
				SetParamInt(StorageType.Private, ParameterManager.REG_ENT_TLS_CERT_CHECK_SECONDS, value);
			}
		}

		public static int ClientUiTlsCertWarnDaysLeft
		{
			get
			{
				// Returns 30 when nothing is stored; the setter ignores the write result.
				return GetParamInt(StorageType.Private, ParameterManager.REG_ENT_TLS_CERT_WARN_DAYS_LEFT, ParameterManager.REG_ENT_TLS_CERT_WARN_DAYS_LEFT_DEF);
			}
			set
			{
				SetParamInt(StorageType.Private, ParameterManager.REG_ENT_TLS_CERT_WARN_DAYS_LEFT, value);
			}
		}

		public static int ClientUiTlsForceDaysLeft
		{
			get
			{
				return GetParamInt(StorageType.Private, ParameterManager.REG_ENT_TLS_CERT_FORCE_DAYS_LEFT, REG_ENT_TLS_CERT_FORCE_DAYS_LEFT_DEF);
			}
			set
			{
				SetParamInt(StorageType.Private, ParameterManager.REG_ENT_TLS_CERT_FORCE_DAYS_LEFT, value);
			}
		}

		public static bool ClientUiTlsForceDaysLeftIsSet
		{
			get
			{
				// Any value other than the marker counts as set, including 0 and negative numbers.
				return (ClientUiTlsForceDaysLeft != REG_ENT_TLS_CERT_FORCE_DAYS_LEFT_DEF);
			}
		}

		public static Dictionary<string,string> GetPluginList()
		{
			// Asks the provider to enumerate the plugins group under System; the dictionary comes
			// back exactly as the provider builds it.
			return __parameterStorageProvider.EnumParameterValues(StorageType.System, REG_SUBHIVE_PLUGINS);
		}
	}
}
