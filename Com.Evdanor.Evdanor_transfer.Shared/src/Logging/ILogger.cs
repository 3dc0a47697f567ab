using System;

using Com.Evdanor.Evdanor_transfer.Utils;

namespace Com.Evdanor.Evdanor_transfer.Logging
{
	/** <summary>Level Possible of ILoggers</summary> */
	public enum LoggerLevel
	{
		/** <summary>Used for <see cref="ILogger.Write"/> or <see cref="ILogger.SetOutputLevel"/></summary> */
		MegaTrace = 0,
		/** <summary>Used for <see cref="ILogger.Write"/> or <see cref="ILogger.SetOutputLevel"/></summary> */
		Trace = 1,
		/** <summary>Used for <see cref="ILogger.Write"/> or <see cref="ILogger.SetOutputLevel"/></summary> */
		Debug = 2,
		/** <summary>Used for <see cref="ILogger.Write"/> or <see cref="ILogger.SetOutputLevel"/></summary> */
		Info = 3,
		/** <summary>Used for <see cref="ILogger.Write"/> or <see cref="ILogger.SetOutputLevel"/></summary> */
		Warning = 4,
		/** <summary>Used for <see cref="ILogger.Write"/> or <see cref="ILogger.SetOutputLevel"/></summary> */
		Error = 5,
		/** <summary>Used for <see cref="ILogger.Write"/> or <see cref="ILogger.SetOutputLevel"/></summary> */
		Fatal = 6
	}

	/** <summary>Interface of most common function of log library</summary> */
	public interface ILogger
	{
		/** <summary>Activate/Desactivate the use of log file</summary> */
		void EnableLog (bool state);

		/** <summary>Need to reinit log functionality</summary> */
		void EnableLogArchive (bool state);

		/** <summary>Write a fatal error to log and necessarily stop application</summary> */
		void Fatal (Exception except);

		/** <summary>Write an error to log</summary> */
		void Error (Exception except);
		/** <summary>Write an error to log</summary> */
		void Error (string msg);

		/** <summary>Write a warning to log</summary> */
		void Warning (Exception except);
		/** <summary>Write a warning to log</summary> */
		void Warning (string msg);

		/** <summary>Write an info to log</summary> */
		void Info (Exception except);
		/** <summary>Write an info to log</summary> */
		void Info (string msg);

		/** <summary>Write a debug to log</summary> */
		void Debug (Exception except);
		/** <summary>Write a debug to log</summary> */
		void Debug (string msg);

		/** <summary>Write a trace to log</summary> */
		void Trace (Exception except);
		/** <summary>Write a trace to log</summary> */
		void Trace (string msg);

		/** <summary>Write a line of log</summary> */
		void Write (LoggerLevel lvl, string msg);
		/** <summary>Write an exception to log</summary> */
		void Write (LoggerLevel lvl, Exception e);

		/** <summary>Change the log file</summary> */
		void SetFile (string filename);

		/** <summary>Set the current level of logger, all message with a smaller level
		 * won't be displayed</summary> */
		void SetOutputLevel (LoggerLevel minLevel);

		/** <summary>Give current output level, set by <see cref="SetOutputLevel"/></summary> */
		LoggerLevel GetOutputLevel ();

		/** <summary>Set the console output, <i>i.e.</i> all message are displayed in the console</summary> */
		void SetConsolUse (bool shouldPrint);

		/** <summary>Get the current log file path</summary> */
		String GetFilePath ();

		/** <summary>Set the max number of Log files</summary> */
		void SetMaxLogFileNumber(int maxLogFileNumber);

		/** <summary>Set the max size of a Log files</summary> */
		void SetMaxLogFileSize(int maxLogFileSize);

		/// <summary>
		/// Gives the logger's message cache, a CircularBuffer of strings.
		/// </summary>
		CircularBuffer<string> MessageCache();
	}
}
