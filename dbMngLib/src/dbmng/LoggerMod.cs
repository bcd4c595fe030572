using log4net;
using log4net.Appender;
using log4net.Layout;
using log4net.Repository.Hierarchy;
using Microsoft.Win32;
using System;

namespace dbmng
{
    /// <summary>
    /// The logAll flag lowers the file threshold. Container mode bypasses log4net and writes
    /// straight to the console.
    /// </summary>
    public class LoggerMod
    {
        private bool logAll;
        private bool isContainerMode;
        // Constructor to read command-line arguments
        public LoggerMod(string[] args)
        {

            // Check command-line arguments
            for (int i = 0; i < args.Length; ++i)
            {
                // Exact, case-sensitive match at any position. Repeating the argument changes
                // nothing.
                if (args[i] == "logall")
                {
                    logAll = true;
                }
           
            }

            // Registry path and value (if it exists and equals 1, set logAll to true)
            string registryPath = @"SOFTWARE\CallaRia";
            string valueName = "logall";
            // Either source can turn logAll on, but neither can turn it off.
            if (IsRegistryValueSet(registryPath, valueName))
            {
                logAll = true;
            }
       
        }
        /// <summary>
        /// Call before InitLog so that no appenders are set up. Once set, LogMessage never reaches
        /// log4net.
        /// </summary>
        public void SetContainerMode()
        {
            isContainerMode = true;
        }
        // Method to check if a registry value is set and equals 1
        static bool IsRegistryValueSet(string registryPath, string valueName)
        {
            try
            {
                // Where the registry is unavailable or unreadable, the exception is swallowed and
                // the result is false.
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(registryPath))
                {
                    if (key != null)
                    {
                        var value = key.GetValue(valueName);
                        // Only a DWORD equal to 1 counts. A string "1" or a QWORD is not an int
                        // and is ignored.
                        if (value != null && value is int)
                        {
                            int intValue = (int)value;
                            if (intValue == 1)
                            {
                                return true;
                            }
                        }
                    }
                }
                return false;
            }
            catch (Exception)
            {
                // Handle any exceptions, e.g., if the registry path or value doesn't exist
            }
            return false;

        }

        /// <summary>
        /// Call once only: each call adds another file appender and console appender to the root,
        /// which duplicates output.
        /// </summary>
        public void InitLog( string logfilename)
        {
            //if running in a Docker container, don't initialize log4net.
            if (isContainerMode) { return;  }

            Hierarchy hierarchy = (Hierarchy)LogManager.GetRepository();

            // Set the root logger's level to lowest (e.g., Debug or All)
            hierarchy.Root.Level = log4net.Core.Level.All;

            string logPath = "";

            // If the OS is Linux, use /var/log.  Otherwise use a standard location in windows
            if (OperatingSystem.IsLinux())
            {
                logPath = "/var/log";
                logPath = System.IO.Path.Combine(logPath, "CallaRia");
            }
            else
            {
                logPath = System.Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments);
                logPath = System.IO.Path.Combine(logPath, "CallaRia");
                logPath = System.IO.Path.Combine(logPath, "Logs");
            }

            Console.WriteLine("Logging to: " + logPath + " with base name " + logfilename);
            // Ensure the directory exists
            System.IO.Directory.CreateDirectory(logPath); // Creates the directory if it doesn't exist


            // Configure a RollingFileAppender programmatically
            RollingFileAppender rollingFileAppender = new RollingFileAppender();
            rollingFileAppender.File = System.IO.Path.Combine(logPath, logfilename);
            rollingFileAppender.AppendToFile = true;
            // Notice sits above Info and below Warn, so by default the file keeps only Error and
            // Warning messages.
            rollingFileAppender.Threshold = log4net.Core.Level.Notice;
            rollingFileAppender.RollingStyle = RollingFileAppender.RollingMode.Date; // Daily rolling
            // The ".log" is quoted so its letters are not read as date specifiers. Example: base
            // name "app" gives "app_yyyyMMdd.log" with the day filled in.
            rollingFileAppender.DatePattern = "_yyyyMMdd\".log\"";
            // The active file already carries the date suffix instead of being renamed when it
            // rolls.
            rollingFileAppender.StaticLogFileName = false;
            rollingFileAppender.MaxSizeRollBackups = 21;
            rollingFileAppender.MaximumFileSize = "20MB"; // Size of each log file
            rollingFileAppender.ImmediateFlush = true;    

            if (logAll)
            {
                rollingFileAppender.Threshold = log4net.Core.Level.Info;
                Console.WriteLine("Rolling file appender threshold set to Info");
            }

            PatternLayout patternLayout = new PatternLayout("%date [%thread] %-5level %logger - %message%newline");
            // The layout must be activated before use, and the appender only after its layout is
            // assigned.
            patternLayout.ActivateOptions();

            rollingFileAppender.Layout = patternLayout;
            rollingFileAppender.ActivateOptions();

            // Attach the appender to the root logger
            hierarchy.Root.AddAppender(rollingFileAppender);

            // On Linux the console shows Info and above, while elsewhere it shows only Error.
            if (OperatingSystem.IsLinux())
            {
                ConsoleAppender consoleAppender = new ConsoleAppender();


                consoleAppender.Threshold = log4net.Core.Level.Info;
                consoleAppender.Layout = patternLayout;
                consoleAppender.ActivateOptions();

                hierarchy.Root.AddAppender(consoleAppender);
            }
            else
            {

                ConsoleAppender consoleAppender = new ConsoleAppender();

                // Specify that only console output with a level of at least Error will be displayed.
                consoleAppender.Threshold = log4net.Core.Level.Error;
                consoleAppender.Layout = patternLayout;
                consoleAppender.ActivateOptions();

                hierarchy.Root.AddAppender(consoleAppender);
            }
            // Apply the configuration
            hierarchy.Configured = true;

        }


        /// <summary>
        /// Errors go to stderr and everything else to stdout. Detail is labelled INFO.
        /// </summary>
        private void LogMessageContainerMode(Level level, string message)
        {
            // Decide which output stream to use based on the level
            switch (level)
            {
                case Level.Error:
                    // Log to standard stderr for errors
                    Console.Error.WriteLine("[ERROR] " + message);
                    break;

                case Level.Warning:
                    // Log warnings to standard stdio
                    Console.WriteLine("[WARNING] " + message);
                    break;

                default:
                    Console.WriteLine("[INFO] " + message);
                    break;
            }

        }
        public void LogMessage(Level level, string message)
        {


            if (isContainerMode)
            {
                LogMessageContainerMode(level, message);
                return;
            }

            // Create or obtain a logger instance
            var logger = LogManager.GetLogger("default");

            // Call the appropriate log method based on the level
            switch (level)
            {
                case Level.Error:
                    logger.Error(message);
                    break;
                case Level.Warning:
                    logger.Warn(message);
                    break;
                // Info and Detail both map to logger.Info, so neither reaches the file unless
                // logAll is set.
                default:
                    logger.Info(message);
                    break;
            }
        }

        public enum Level
        {
            Error, // Critical/fatal errors. Represents serious problems that indicate the system might crash.
            Warning, // Indicates that something unexpected or undesired happened, but the system can continue.
            Info, // Normal operational messages. Represents logs that highlight the progress of the application.
            Detail // Informational, that is just added detail.
        }
    }
}
