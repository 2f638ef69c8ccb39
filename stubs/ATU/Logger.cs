// Stand-in for the maker's BelneLia.ATULogger, which can't be had here: the logging function that
// RegimeFunctions asks for, writing each message with its severity and sender to standard error.
namespace BelneLia.ATULogger
{
	using System;

	/// <summary>
	/// How serious a logged message is.
	/// </summary>
	public enum ERR_SEVERITY
	{
		ERROR_SEVERITY_CRITICAL,
		ERROR_SEVERITY_WARNING
	}

	/// <summary>
	/// A logging function: the sender, the message and its severity.
	/// </summary>
	public delegate void MessagingDelegate(object oSender, string sMessage, ERR_SEVERITY eSeverity);

	/// <summary>
	/// Hands out the logging function.
	/// </summary>
	public class Logger
	{
		/// <summary>
		/// Returns the function that writes a message where the user sees it.
		/// </summary>
		public static MessagingDelegate GetLoggingFunction()
		{
			return WriteMessage;
		}

		private static void WriteMessage(object oSender, string sMessage, ERR_SEVERITY eSeverity)
		{
			Console.Error.WriteLine("{0} from {1}: {2}", eSeverity, oSender, sMessage);
		}
	}
}
