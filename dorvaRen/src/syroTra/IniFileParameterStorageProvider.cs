/*
 * Persists named parameters in a flat key=value text file by mirroring the file in a dictionary
 * keyed by lowercased names. The constructor loads the file once, and the getters answer only from
 * the dictionary. Each setter reloads first if the last load failed, replaces one entry and then
 * rewrites the whole file from the dictionary. Quoted values are held as text and unquoted ones as
 * integers. The storage type argument is ignored, so System and Private parameters share one
 * namespace.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace syroTra
{
    public class IniFileParameterStorageProvider : IParameterStorageProvider
    {
		/// <summary>
		/// Holds one entry: the text field for a quoted value, the number field otherwise; the
		/// writer emits the text form whenever the text field is not null.
		/// </summary>
		public class ValueObj
		{
			public string _strValue;
			public int _numValue;

			public ValueObj() { }
			public ValueObj(int val)
			{
				_numValue = val;
			}
			public ValueObj(string val)
			{
				_strValue = val;
			}
		}

		private const string LINE_SEPARATOR = "\n";
		private const string KEY_VALUE_SEPARATOR = "=";

		private string _filePath;
		private bool _iniFileLoaded;
		/// <summary>
		/// Keys are stored lowercase and every lookup lowercases the name too, so "LogLevel" and
		/// "loglevel" are the same entry.
		/// </summary>
		private Dictionary<string, ValueObj> _valueDict = new Dictionary<string, ValueObj>();

		public IniFileParameterStorageProvider(string filePath)
		{
			_filePath = filePath;
			this.ReadIniFile();
		}

		/// <summary>
		/// Returns the text field, so a name stored as a number yields null here rather than the
		/// default.
		/// </summary>
		public string GetParam(ParameterManager.StorageType storageType, string paramName, string defaultValue)
		{
			paramName = paramName.ToLower();
			if (!_valueDict.ContainsKey(paramName))
			{
				return defaultValue;
			}
			return _valueDict[paramName]._strValue;
		}

		/// <summary>
		/// Returns the number field, so a name stored as quoted text yields 0 here rather than the
		/// default.
		/// </summary>
		public int GetParamInt(ParameterManager.StorageType storageType, string paramName, int defaultValue)
		{
			paramName = paramName.ToLower();
			if (!_valueDict.ContainsKey(paramName))
			{
				return defaultValue;
			}
			return _valueDict[paramName]._numValue;
		}

		public bool SetParam(ParameterManager.StorageType storageType, string paramName, string value)
		{
			this.CheckLoaded();
			paramName = paramName.ToLower();
			// Replacing the whole ValueObj also switches the entry's type: a name written here and
			// then read with GetParamInt gives 0.
			_valueDict[paramName] = new ValueObj(value);
			return WriteIniFile();
		}

		public bool SetParamInt(ParameterManager.StorageType storageType, string paramName, int value)
		{
			this.CheckLoaded();
			paramName = paramName.ToLower();
			_valueDict[paramName] = new ValueObj(value);
			return WriteIniFile();
		}

		/// <summary>
		/// Retrying the load before a write lets the rewrite keep the file's other entries if the
		/// file has become readable since the last failed load.
		/// </summary>
		public void CheckLoaded()
		{
			if (!_iniFileLoaded)
			{
				this.ReadIniFile();
			}
		}

		public void ReadIniFile()
		{
			try
			{
				// Removing "\r" first makes CRLF and LF files split the same way. If the read
				// throws, the Clear below never runs and the previous dictionary stays in place.
				var trimmedLines = System.IO.File.ReadAllText(_filePath).Replace("\r", "").Split(new string[] { LINE_SEPARATOR },StringSplitOptions.RemoveEmptyEntries).Select(l => l.Trim());
				_valueDict.Clear();
				foreach (var line in trimmedLines)
				{
					// Whitespace-only lines are empty after trimming, so the empty check must come
					// before line[0]. Lines starting with # or [ are skipped, and section names
					// are not kept, so keys from different sections share one namespace.
					if (line == "" || line[0] == '#' || line[0] == '[')
					{
						continue;
					}
					{
						var keyValuePair = line.Split(new string[] { KEY_VALUE_SEPARATOR }, 2, StringSplitOptions.None);
						// A line with no "=" is dropped; an "=" inside the value stays part of it.
						if (keyValuePair.Length == 2)
						{
							ValueObj valObj = new ValueObj();
							String val = keyValuePair[1].Trim();
							// Example: name="abc" stores abc as text. A value with an opening
							// quote but no closing one is still added with neither field set, so
							// it reads as null text or 0.
							if (val.StartsWith("\""))
							{
								val = val.Remove(0,1);
								if (val.EndsWith("\""))
								{
									valObj._strValue = val.Remove(val.Length - 1,1);
								}
							}
							else
							{
								// An unquoted value is a number. A non-numeric value drops only its
								// own line.
								if (!Int32.TryParse(val, out valObj._numValue))
								{
									continue;
								}
							}
							string key = String.Format("{0}",keyValuePair[0].Trim().ToLower());
							try
							{
								// A repeated key makes Add throw; the first value is kept and the
								// duplicate is only logged.
								_valueDict.Add(key.ToLower(), valObj);
							}
							catch (Exception)
							{
								BRABENIA.App.Log.Error("#Error reading tag="+key+", in"+_filePath);
							}
						}
					}
				}
				_iniFileLoaded = true;
			}
			catch (Exception )
			{
				// Leaving the flag false makes the next setter retry the load through CheckLoaded.
				_iniFileLoaded = false;
			}
		}

		public bool WriteIniFile()
		{
			// Skipped lines, comments and section headers never reach the dictionary, so a write
			// drops them from the file.
			var ini = "";
			foreach (var valueObjs in _valueDict)
			{
				string line = "";
				if (valueObjs.Value._strValue != null)
				{
					line = valueObjs.Key+"=\""+valueObjs.Value._strValue+"\"";
				}
				else
				{
					line = string.Format("{0}={1}", valueObjs.Key, valueObjs.Value._numValue);
				}
				ini += line;
				ini += "\n";
			}
			// Up to 10 attempts with a 100 ms pause after each failure, about one second in all;
			// returns false once every attempt has failed.
			int retries = 10;
			bool success = false;
			do
			{ // retrying in case of file access problems
				try
				{
					System.IO.File.WriteAllText(_filePath,ini);
					success = true;
				}
				catch (Exception )
				{
					System.Threading.Thread.Sleep(100);
				}
				retries--;
			} while ((retries > 0) && !success);
			return success;
		}
		
		public Dictionary<string, string> EnumParameterValues(ParameterManager.StorageType storageType, string tag)
		{
			throw new Exception("Not implemented yet");
		}
	}
}
