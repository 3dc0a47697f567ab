/*
 * Puts NLog behind ILogger. Every level method ends in Message. Message drops text below the
 * minimum level or while logging is disabled, and keeps Error-and-above lines in a 20-entry buffer
 * exposed through MessageCache. It then passes the text to the NLog logger. The exception
 * overloads first turn the exception into text through ExceptionTool. Changing the file, the
 * level, the console flag, archiving or archive limits rebuilds the whole NLog configuration
 * through ChangeLogger, so new settings apply at once. EnableLog only flips the gate in Message.
 */
using Com.Evdanor.Evdanor_transfer.Utils;
using System;
using System.IO;
using System.Text;

namespace Com.Evdanor.Evdanor_transfer.Logging
{
    public class Nlogger : ILogger
    {
        private static readonly int MESSAGE_BUFFER_SIZE = 20;
        private readonly CircularBuffer<string> _messageQueue = new CircularBuffer<string>(MESSAGE_BUFFER_SIZE);
        private NLog.Logger _logger;
        private bool _fileArchive = true;

        private string _outputFile;
        private bool _consoleOutput;
        private LoggerLevel _outputLvl = LoggerLevel.Warning;

        private bool _isActivated = true;

        private int _maxLogFileNumber = 60;
        private int _maxLogFileSize = 30; //Max MB size of the logfile before archiving


        public Nlogger()
        {
            // The setters are used instead of the fields so ChangeLogger runs and creates _logger
            // before any message can reach Message.
            OutputFile = "log.txt";
            OutputLvl = LoggerLevel.Warning;
        }

        public void EnableLog(bool state)
        {
            // No rebuild here: the flag is read on each Message call, and the NLog configuration
            // stays as it is.
            _isActivated = state;
        }

        public void EnableLogArchive(bool state)
        {
            _fileArchive = state;
            ChangeLogger();
        }

        /// <summary>
        /// Logs an exception with Fatal severity.
        /// </summary>
        /// <param name="except">An exception.</param>
        public void Fatal(Exception except)
        {
            // Unlike the other levels, this logs except.ToString(), which already holds the type,
            // the inner exceptions and the stack trace, whatever the output level.
            Message(LoggerLevel.Fatal, except.ToString());
        }

        /// <summary>
        /// Logs the message and writes it to the file.
        /// </summary>
        /// <param name="messLvl">Level.</param>
        /// <param name="message">Message.</param>
        private void Message(LoggerLevel messLvl, string message)
        {
            // With the default Warning level, Info and Debug return here; Warning passes on to
            // NLog but is not cached, since only Error and above are.
            if (messLvl < _outputLvl || !_isActivated) { return; }
            // Add to messagequeue
            if (messLvl >= LoggerLevel.Error)
            {
                // The cached copy has its own local-time prefix and level, separate from the NLog
                // layout, and the buffer holds at most MESSAGE_BUFFER_SIZE entries.
                _messageQueue.Add(DateTime.Now.ToString() + " " + messLvl.ToString() + " : " + message + "\r\n\r\n");
            }

            _logger.Log(ToLogLevel(messLvl), message);
        }

        private string OutputFile
        {
            get => _outputFile;
            set
            {
                _outputFile = value;
                ChangeLogger();
            }
        }

        private LoggerLevel OutputLvl
        {
            get => _outputLvl;
            set
            {
                _outputLvl = value;
                ChangeLogger();
            }
        }

        private bool ConsoleOutput
        {
            get => _consoleOutput;
            set
            {
                _consoleOutput = value;
                ChangeLogger();
            }
        }

        public void SetFile(string filename)
        {
            // The directory is created first so that the rebuilt file target can write there
            // straight away.
            FileTools.MakeDirectory(FileTools.GetDirectoryName(filename));
            OutputFile = filename;
        }

        public void SetOutputLevel(LoggerLevel minLevel)
        {
            OutputLvl = minLevel;
        }

        public void SetConsolUse(bool shouldPrint)
        {
            ConsoleOutput = shouldPrint;
        }

        public string GetFilePath()
        {
            return _outputFile;
        }

        public void SetMaxLogFileNumber(int maxLogFileNumber)
        {
            // This and SetMaxLogFileSize rebuild the logger, so the new value applies at once.
            _maxLogFileNumber = maxLogFileNumber;
            ChangeLogger();
        }

        public void SetMaxLogFileSize(int maxLogFileSize)
        {
            _maxLogFileSize = maxLogFileSize;
            ChangeLogger();
        }

        public void Error(Exception except)
        {
            Error(ExceptionTool.GetExceptionString(LoggerLevel.Error, except));
        }

        public void Error(string msg)
        {
            Message(LoggerLevel.Error, msg);
        }

        public void Warning(Exception except)
        {
            Warning(ExceptionTool.GetExceptionString(LoggerLevel.Warning, except));
        }

        public void Warning(string msg)
        {
            Message(LoggerLevel.Warning, msg);
        }

        public void Info(Exception except)
        {
            Info(ExceptionTool.GetExceptionString(LoggerLevel.Info, except));
        }

        public void Info(string msg)
        {
            Message(LoggerLevel.Info, msg);
        }

        public void Debug(Exception except)
        {
            Debug(ExceptionTool.GetExceptionString(LoggerLevel.Debug, except));
        }

        public void Debug(string msg)
        {
            Message(LoggerLevel.Debug, msg);
        }

        public void Trace(Exception except)
        {
            Trace(ExceptionTool.GetExceptionString(LoggerLevel.Trace, except));
        }

        public void Trace(string msg)
        {
            Message(LoggerLevel.Trace, msg);
        }

        /// <summary>
        /// Generic method to send a message
        /// </summary>
        /// <param name="lvl">Message severity</param>
        /// <param name="msg">The message</param>
        public void Write(LoggerLevel lvl, string msg)
        {
            Message(lvl, msg);
        }

        /// <summary>
        /// Generic method to send a message packed with an exception
        /// </summary>
        /// <param name="lvl">Message severity</param>
        /// <param name="e">The message (not toString)</param>
        public void Write(LoggerLevel lvl, Exception e)
        {
            Write(lvl, ExceptionTool.GetExceptionString(lvl, e));
        }

        public LoggerLevel GetOutputLevel()
        {
            return OutputLvl;
        }

        public CircularBuffer<string> MessageCache()
        {
            return _messageQueue;
        }

        private void ChangeLogger()
        {
            var config = new NLog.Config.LoggingConfiguration();
            var level = ToLogLevel(OutputLvl);
            // Any level at or below Trace becomes NLog Trace, so a level that ToLogLevel does not
            // list does not fall to its Warn default here.
            if (OutputLvl <= LoggerLevel.Trace) { level = NLog.LogLevel.Trace; }

            // Targets where to log to: File 
            var logfile = new NLog.Targets.FileTarget();
            // Each call builds a new configuration and target from the current fields, so no
            // setting carries over from the previous NLog setup.
            config.AddTarget("file", logfile);
            logfile.FileName = OutputFile;
            logfile.Encoding = Encoding.UTF8;
            logfile.Layout = "${date:format=yyyy-MM-ddTHH\\:mm\\:ss.fff} [${level}] :\r\n${message}";
            // The archive flag also drives compression: size-based rolling, archiving at startup
            // and the retention count are set only in this branch.
            logfile.EnableArchiveFileCompression = _fileArchive;
            if (logfile.EnableArchiveFileCompression)
            {
                logfile.ArchiveOldFileOnStartup = true;
                // Converts MB to bytes: the default 30 gives 31,457,280 bytes before a file is
                // rolled into an archive.
                logfile.ArchiveAboveSize = _maxLogFileSize * 1024 * 1024;
                logfile.ArchiveNumbering = NLog.Targets.ArchiveNumberingMode.DateAndSequence;
                logfile.MaxArchiveFiles = _maxLogFileNumber;
                // For "logs/app.txt" this gives "logs/app_{##}.zip"; NLog fills {##} with the
                // sequence number, and the date part uses ArchiveDateFormat under DateAndSequence
                // numbering.
                var archiveFileName = Path.Combine(Path.GetDirectoryName(OutputFile), Path.GetFileNameWithoutExtension(OutputFile) + "_{##}.zip");
                logfile.ArchiveDateFormat = "yyyyMMdd";
                logfile.ArchiveFileName = archiveFileName;
            }
            else
            {
                logfile.ArchiveFileName+=Path.GetExtension(OutputFile);
            }
            
            // Rules for mapping loggers to targets            
            var rule1 = new NLog.Config.LoggingRule("*", level, logfile);
            config.LoggingRules.Add(rule1);

            if (ConsoleOutput)
            {
                // Targets where to log to: console
                var logconsole = new NLog.Targets.ColoredConsoleTarget();
                config.AddTarget("console", logconsole);
                // The console uses the same layout, so its lines look like those in the file.
                logconsole.Layout = logfile.Layout;
                // Rules for mapping loggers to targets            
                var rule2 = new NLog.Config.LoggingRule("*", level, logconsole);
                config.LoggingRules.Add(rule2);
            }
            // This assignment replaces the NLog configuration for the whole process, and _logger
            // is then fetched again so later calls use the new targets.
            NLog.LogManager.Configuration = config;
            _logger = NLog.LogManager.GetCurrentClassLogger();
        }

        private static NLog.LogLevel ToLogLevel(LoggerLevel level)
        {
            switch (level)
            {
                case LoggerLevel.Fatal:
                    return NLog.LogLevel.Fatal;
                case LoggerLevel.Error:
                    return NLog.LogLevel.Error;
                case LoggerLevel.Warning:
                    return NLog.LogLevel.Warn;
                case LoggerLevel.Info:
                    return NLog.LogLevel.Info;
                case LoggerLevel.Debug:
                    return NLog.LogLevel.Debug;
                case LoggerLevel.Trace:
                    return NLog.LogLevel.Trace;
                // MegaTrace has no NLog equivalent and shares Trace; how much detail is logged
                // differs only through ExceptionTool's stack-trace rule.
                case LoggerLevel.MegaTrace:
                    return NLog.LogLevel.Trace;
                default:
                    // Unlisted values fall back to Warn.
                    return NLog.LogLevel.Warn;
            }
        }
    }
}
