/*
 * Sets up log4net for the application and writes messages through it. The constructor configures
 * the root logger with a rolling file appender, plus a console appender on Linux. It writes one
 * entry so that the file gets created, then reads a registry flag. LogMessage maps the class's own
 * four levels onto log4net calls on a logger named "default". That logger inherits the root's
 * appenders, so InitLog must have run first.
 */
using log4net;
using log4net.Appender;
using log4net.Core;
using log4net.Layout;
using log4net.Repository.Hierarchy;
using Microsoft.Win32;
using System;
using System.IO;

namespace qWebUI
{
    public class LoggerMod
    {
        public LoggerMod()
        {
            InitLog("qWebUI.log");
            LogMessage(LoggerMod.Level.Error, "start of app"); // this force the creation of the log file (if no error then the file wont be created).

            string registryPath = @"SOFTWARE\callaRia";
            string valueName = "logall";
             
            // True only for an integer value of exactly 1 under the local-machine key. Any other
            // outcome, including a platform without a registry, leaves logAll false.
            bool exists = IsRegistryValueSet(registryPath, valueName);
            if (exists == true)
            {
                logAll = true;
            }
        }
        public enum Level
        {
            /// <summary>
            /// Info and Detail are both written at log4net's Info level, because LogMessage sends
            /// every level except Error and Warning to its default branch.
            /// </summary>
            Error, Warning, Info, Detail
        }
        public LoggerMod.Level LogLevel { get; set; }
        private bool logAll = false;

        public void InitLog(string logfilename)
        {
            string logDirectory = "";
            Hierarchy hierarchy = (Hierarchy)LogManager.GetRepository();
            // The root level is All, so the logger filters nothing; only an appender threshold can
            // drop entries.
            hierarchy.Root.Level = log4net.Core.Level.All;
            // On Linux the logs go under /var/log. Elsewhere they go under the shared public
            // Documents folder. Both get the same two-level subfolder.
            if (OperatingSystem.IsLinux())
            {
                logDirectory = @"/var/log";
                logDirectory = Path.Combine(logDirectory, "CallaRia/Logs");
            }
            else
            {
                logDirectory = Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments);
                logDirectory = Path.Combine(logDirectory, "CallaRia/Logs");
            }
            Console.WriteLine("Logging to: " + logDirectory + " with base name " + logfilename);

            // crate the folder if it doesnt exits.
            Directory.CreateDirectory(logDirectory);

            //   write all log to the daily file.
            RollingFileAppender rollingFileAppender = new RollingFileAppender();
            rollingFileAppender.File = Path.Combine(logDirectory, logfilename);
            rollingFileAppender.AppendToFile = true;
            // Composite rolling starts a new file both when the date changes and when a file
            // reaches MaximumFileSize. The date pattern appends "_yyyyMMdd.log" to the base name,
            // because StaticLogFileName is false.
            rollingFileAppender.RollingStyle = RollingFileAppender.RollingMode.Composite; // Enables daily rolling files
            rollingFileAppender.DatePattern = "_yyyyMMdd\".log\""; // Date pattern for daily files
            rollingFileAppender.StaticLogFileName = false; // Dynamically generate file names
            // log4net applies this limit to the numbered backups created by size rolling.
            rollingFileAppender.MaxSizeRollBackups = 21; // Maximum number of rollovers = 3 weeks retention
            rollingFileAppender.MaximumFileSize = "20MB";
            rollingFileAppender.ImmediateFlush = true; // Ensures immediate flushing of log entries

            if (logAll == true)
            {
                // With the threshold at Info, this appender drops entries below Info.
                rollingFileAppender.Threshold = log4net.Core.Level.Info;
                Console.WriteLine("Rolling file appender threshold set to Info");
            }

            PatternLayout patternLayout = new PatternLayout("%date [%thread] %-5level %logger - %message%newline");
            // Both the layout and the appender must be activated after their properties are set;
            // otherwise the appender is not ready to write.
            patternLayout.ActivateOptions();
            rollingFileAppender.Layout = patternLayout;
            rollingFileAppender.ActivateOptions();
            hierarchy.Root.AddAppender(rollingFileAppender);


            if (OperatingSystem.IsLinux()) // if linux, redirect also to console, for debug puprpos
            {
                ConsoleAppender consoleAppender = new ConsoleAppender();
                consoleAppender.Layout = patternLayout;
                consoleAppender.ActivateOptions();
                hierarchy.Root.AddAppender(consoleAppender);
            }

            // Marks the repository as configured, so log4net treats the added appenders as the
            // active setup.
            hierarchy.Configured = true;
        }
        public void LogMessage(LoggerMod.Level level, string message)
        {
            // Each call fetches the named logger again from the shared repository, so no logger is
            // stored on the instance.
            log4net.ILog log = log4net.LogManager.GetLogger("default");
            switch (level)
            {
                case LoggerMod.Level.Error:
                    {
                        log.Error(message);
                        break;
                    }
                case LoggerMod.Level.Warning:
                    {
                        log.Warn(message);
                        break;
                    }
                default:
                    {
                        log.Info(message);
                        break;
                    }
            }
        }
        /// <summary>
        /// Reads from the local-machine hive. A missing key or value, or a value that is not an int
        /// (a string "1", for example), gives false. Any exception, including an unsupported
        /// platform, is swallowed and also gives false.
        /// </summary>
        static bool IsRegistryValueSet(string registryPath, string valueName)
        {
            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(registryPath))
                {
                    if (key != null)
                    {
                        object value = key.GetValue(valueName);
                        if (value != null && value is int intValue)
                        {
                            if (intValue == 1)
                            {
                                return true; // The registry key exists, and it's equal to 1
                            }
                        }
                    }
                }

                return false; // The registry key doesn't exist or is not equal to 1
            }
            catch (Exception)
            {
                // Registry access issues are ignored
            }

            return false;
        }

    }
}
