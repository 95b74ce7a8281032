using System;
using ILanlalixExternalPluginNs;

namespace PluginExample
{
	/// <summary>
	/// A minimal plug-in: it answers its input in upper case and reports what it does through the
	/// host's callbacks.
	/// </summary>
	public class UpperCasePlugin : ILanlalixExternalPlugin
	{
		private ILanlalixExternalPluginCallbacks _callbacks;

		public bool Setup(ILanlalixExternalPluginCallbacks lanlalixExternalPluginCallbacks)
		{
			_callbacks = lanlalixExternalPluginCallbacks;
			_callbacks.Log(LogHelper.LogLevel.Info, "plug-in set up");
			return true;
		}

		public String Process(String dataIn)
		{
			_callbacks.Log(LogHelper.LogLevel.Debug, "processing: " + dataIn);
			return dataIn.ToUpperInvariant();
		}

		public String GetProviderName()
		{
			return "example";
		}
	}

	/// <summary>
	/// The host's callbacks: each log line is printed with its level.
	/// </summary>
	public class ConsoleCallbacks : ILanlalixExternalPluginCallbacks
	{
		public void Log(LogHelper.LogLevel logType, String message)
		{
			Console.WriteLine("[{0}] {1}", logType, message);
		}
	}

	/// <summary>
	/// Does the host's part: Setup, GetProviderName, then Process on the command line's text.
	/// </summary>
	public static class Program
	{
		public static int Main(string[] args)
		{
			ILanlalixExternalPlugin plugin = new UpperCasePlugin();
			if (!plugin.Setup(new ConsoleCallbacks()))
				return 1;
			Console.WriteLine("provider: " + plugin.GetProviderName());
			Console.WriteLine("result: " + plugin.Process(String.Join(" ", args)));
			return 0;
		}
	}
}
