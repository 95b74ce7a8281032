/*
 * Reads and writes named string and integer settings under one fixed registry key, using the
 * current-user hive for private storage and the local-machine hive otherwise. The constructor
 * picks the 32- or 64-bit registry view once, and every later call reuses it. Readers fall back to
 * the caller's default on any failure, writers return success as a bool and log errors, and
 * enumeration returns the values of one subkey.
 */
namespace syroTra
{
	using Microsoft.Win32;
	using System;
	using System.Collections.Generic;

	public class RegistryParameterStorageProvider : IParameterStorageProvider
	{
		public const string REG_MAIN_PATH_LANLALIX = "SOFTWARE\\DALTAVIK SCT\\lanlalix";
		/// <summary>
		/// Stays 32-bit unless SetupRegistryView finds the main key in the 64-bit view of the
		/// local-machine hive.
		/// </summary>
		public RegistryView __regView = RegistryView.Registry32;
		public RegistryParameterStorageProvider()
		{
			SetupRegistryView();
		}

		public void SetupRegistryView()
		{
			try
			{
				// Only the local-machine hive is probed; the chosen view then applies to
				// current-user access too, and any failure here keeps the 32-bit default.
				if (RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).OpenSubKey(REG_MAIN_PATH_LANLALIX, false) != null)
				{
					__regView = RegistryView.Registry64;
				}
			}
			catch (Exception)
			{
			}
		}

		public string GetParam(ParameterManager.StorageType storageType, string paramName, string defaultValue)
		{
			string resultValue = defaultValue;
			try
			{
				RegistryKey tempKey = RegistryKey.OpenBaseKey((storageType == ParameterManager.StorageType.Private ? RegistryHive.CurrentUser : RegistryHive.LocalMachine), __regView);
				// A missing key leaves rk null, and a non-string value fails the cast; both throw
				// into the catch, which returns the default.
				using (RegistryKey rk = tempKey.OpenSubKey(REG_MAIN_PATH_LANLALIX, false))
					resultValue = (string)rk.GetValue(paramName);
				if (resultValue == null)
				{
					resultValue = defaultValue;
				}
			}
			catch (Exception)
			{
				resultValue = defaultValue;
			}

			return resultValue;
		}

		public int GetParamInt(ParameterManager.StorageType storageType, string paramName, int defaultValue)
		{
			int resultValue = defaultValue;
			try
			{
				RegistryKey tempKey = RegistryKey.OpenBaseKey((storageType == ParameterManager.StorageType.Private ? RegistryHive.CurrentUser : RegistryHive.LocalMachine), __regView);
				object regDateObject;
				using (RegistryKey rk = tempKey.OpenSubKey(REG_MAIN_PATH_LANLALIX, false))
					regDateObject = rk.GetValue(paramName);
				if (regDateObject == null)
				{
					resultValue = defaultValue;
				}
				else
				{
					// Unboxing works only for a DWORD value, as written by SetParamInt; a string
					// value such as "5" throws and yields the default.
					resultValue = (int)regDateObject;
				}
			}
			catch (Exception)
			{
				resultValue = defaultValue;
			}

			return resultValue;
		}

		public bool SetParam(ParameterManager.StorageType storageType, string paramName, string value)
		{
			bool resultValue = false;
			try
			{
				RegistryKey tempKey = RegistryKey.OpenBaseKey((storageType == ParameterManager.StorageType.Private ? RegistryHive.CurrentUser : RegistryHive.LocalMachine), __regView);
				// Creating first makes sure the path exists, so the writable open below does not
				// return null just because the key was absent.
				tempKey.CreateSubKey(REG_MAIN_PATH_LANLALIX).Dispose();
				using (RegistryKey rk = tempKey.OpenSubKey(REG_MAIN_PATH_LANLALIX, true))
					rk.SetValue(paramName, value);
				resultValue = true;
			}
			catch (Exception ex)
			{
				BRABENIA.App.Log.Error("SetParam() ex:" + ex.Message);
			}

			return resultValue;
		}

		public bool SetParamInt(ParameterManager.StorageType storageType, string paramName, int value)
		{
			bool resultValue = false;
			try
			{
				RegistryKey tempKey = RegistryKey.OpenBaseKey((storageType == ParameterManager.StorageType.Private ? RegistryHive.CurrentUser : RegistryHive.LocalMachine), __regView);
				tempKey.CreateSubKey(REG_MAIN_PATH_LANLALIX).Dispose();
				using (RegistryKey rk = tempKey.OpenSubKey(REG_MAIN_PATH_LANLALIX, true))
					rk.SetValue(paramName, value);
				resultValue = true;
			}
			catch (Exception ex)
			{
				BRABENIA.App.Log.Error("SetParamInt() ex:" + ex.Message);
			}

			return resultValue;
		}

		public Dictionary<string, string> EnumParameterValues(ParameterManager.StorageType storageType, string tag)
		{
			Dictionary<string, string> resultDictionary = new Dictionary<string, string>();
			try
			{
				RegistryKey tempKey = RegistryKey.OpenBaseKey((storageType == ParameterManager.StorageType.Private ? RegistryHive.CurrentUser : RegistryHive.LocalMachine), __regView);
				// tag names a subkey beneath the main path; if it is missing, the error is logged
				// and the dictionary comes back empty, and a non-string value ends the loop,
				// keeping only names read before it.
				using (RegistryKey mainKey = tempKey.OpenSubKey(REG_MAIN_PATH_LANLALIX, false))
				using (RegistryKey rk = mainKey.OpenSubKey(tag, false))
				{
					string[] names = rk.GetValueNames();
					foreach (string name in names)
					{
						resultDictionary.Add(name, (string)rk.GetValue(name));
					}
				}
			}
			catch (Exception ex)
			{
				BRABENIA.App.Log.Error("EnumParameterValues() ex:" + ex.Message);
			}

			return resultDictionary;
		}
	}
}
