using System;

namespace ILanlalixExternalPluginNs
{
	/// <summary>
	/// ILanlalix External Plugin Communications Interface.
	/// The Setup(..) method passes an interface class with which to report back useful information.
	/// </summary>
    public interface ILanlalixExternalPlugin
    {
		/// <summary>
		/// Passes the callbacks the plugin uses to report back to the host.
		/// </summary>
	    bool Setup(ILanlalixExternalPluginCallbacks lanlalixExternalPluginCallbacks);

	    /// <summary>
	    /// Processes the given input data and returns the output.
	   /// </summary>
	    String Process(String dataIn);

	    /// <summary>
	    ///     Get the provider name the plugin represents.
	    /// </summary>
	    String GetProviderName();
    }

    /// <summary>
    /// Callbacks the host offers to the plugin.
    /// </summary>
	public interface ILanlalixExternalPluginCallbacks
	{
		/// <summary>
		/// The level is one LogHelper.LogLevel value, but since levels are separate bits, callers
		/// can also OR several together or pass All, and the enum type accepts those.
		/// </summary>
		void Log(LogHelper.LogLevel logType, String message);
    }
}
