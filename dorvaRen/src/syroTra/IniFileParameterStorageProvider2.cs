/*
 * Stores each parameter as its own small text file named after the parameter, reading or writing
 * that file on every call with no cache. Read failures turn into null and write failures into
 * false, so a missing or unreadable file yields the caller's default. The storage type argument is
 * ignored.
 */
using System;
using System.Collections.Generic;

namespace syroTra
{
    public class IniFileParameterStorageProvider2 : IParameterStorageProvider
    {
		private string _path;

		public IniFileParameterStorageProvider2(string path)
		{
			_path = path;
		}

		public string GetParam(ParameterManager.StorageType storageType, string paramName, string defaultValue)
		{
			string retVal = ReadParam(paramName);
			// Only a failed read gives null; an existing empty file returns "" rather than the
			// default.
			if (retVal == null)
			{
				retVal = defaultValue;
			}
			return retVal;
		}

		public int GetParamInt(ParameterManager.StorageType storageType, string paramName, int defaultValue)
		{
			string val = ReadParam(paramName);
			int retVal = defaultValue;
			if (val != null)
			{
				// Int32.Parse accepts surrounding whitespace such as a trailing newline, but
				// non-numeric contents throw FormatException to the caller.
				retVal = Int32.Parse(val);
			}
			return retVal;
		}

		public bool SetParam(ParameterManager.StorageType storageType, string paramName, string value)
		{
			return WriteParam(paramName, value);
		}

		public bool SetParamInt(ParameterManager.StorageType storageType, string paramName, int value)
		{
			// Stored as decimal text such as "42", the form GetParamInt parses back.
			return WriteParam(paramName, value.ToString());
		}

		public string GetFileName(string paramName)
		{
			// Example: path "C:\data" and name "LogLevel" give "C:\data/lanlalix/LogLevel.param".
			return _path+"/lanlalix/"+paramName+".param";
		}

		/// <summary>
		/// Overwrites the whole file with the bare value and no newline. Names are used as given,
		/// so whether "LogLevel" and "loglevel" are one parameter depends on the file system.
		/// </summary>
		public bool WriteParam(string paramName, string paramValue)
		{
			bool retVal = false;
			try
			{
				// The lanlalix folder is not created here. If it is missing, the write fails and
				// false is returned.
				System.IO.File.WriteAllText(GetFileName(paramName), paramValue);
				retVal = true;
			}
			catch (Exception)
			{
			}
			return retVal;
		}

		public string ReadParam(string paramName)
		{
			string retVal = null;
			try
			{
				retVal = System.IO.File.ReadAllText(GetFileName(paramName));
			}
			catch (Exception)
			{
			}
			return retVal;
		}

		public Dictionary<string, string> EnumParameterValues(ParameterManager.StorageType storageType, string tag)
		{
			throw new Exception("Not implemented yet");
		}
	}
}
