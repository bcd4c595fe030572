/*
 * Launches .NET apps as child processes through the dotnet host and, in the monitored mode,
 * launches each one again whenever it exits. StartAndMonitorApps and RestartApp build the same
 * process setup: stdout and stderr are redirected and echoed to the console with the app name as a
 * prefix, and an Exited handler logs the exit code and calls RestartApp. Each restart attaches a
 * fresh handler of its own, so a monitored app is launched again five seconds after every exit for
 * as long as the host runs. JustStartApps starts processes once, with no redirection and no exit
 * handling.
 */
using dbmng;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace dbMngLib
{
    public class AppStartAndMonitor
    {
        private LoggerMod _logger;
        public AppStartAndMonitor(dbmng.LoggerMod logger)
        {
            _logger = logger;
        }
        /// <summary>
        /// Starts each entry once as "dotnet &lt;entry&gt;". The entry is passed as given, not
        /// joined to the base directory, so a relative entry resolves against the working
        /// directory. Nothing is kept, watched or restarted.
        /// </summary>
        public void JustStartApps(List<string> listAppsToStart)
        {
            // Start each app
            foreach ( string appName in listAppsToStart)
            {


                ProcessStartInfo startInfo = new ProcessStartInfo
                {
                    FileName = "dotnet",
                    Arguments = appName,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };

                Process appProcess = new Process { StartInfo = startInfo };
                appProcess.Start();
            }
            
        
        }
        public void StartAndMonitorApps( List<string> listAppsToStart )
        {

       
            foreach (var appName in listAppsToStart)
            {
                // Use appName directly as it includes the full path
                string fullPathToApp = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, appName);

                // The path above comes from Path.Combine. A rooted entry such as /opt/app/a.dll
                // comes back unchanged, while a.dll with base directory /srv/host/ becomes
                // /srv/host/a.dll.
                var appProcess = new Process();
                appProcess.StartInfo.FileName = "dotnet";
                appProcess.StartInfo.Arguments = fullPathToApp;
                _logger.LogMessage(LoggerMod.Level.Info, "start app " + fullPathToApp);
                appProcess.StartInfo.RedirectStandardOutput = true;
                appProcess.StartInfo.RedirectStandardError = true;
                // Without EnableRaisingEvents the Exited handler below never fires, and no restart
                // happens.
                appProcess.EnableRaisingEvents = true;

                // Subscribe to the Exited event
                appProcess.Exited += (sender, e) =>
                {
                    // The foreach variable is fresh on each pass, so every handler captures its
                    // own app's name and restarts that app, not the last one in the list.
                    int exitCode = ((Process)sender).ExitCode;
                    Console.WriteLine($"{appName} exited with code {exitCode}");
                    _logger.LogMessage(LoggerMod.Level.Info, $"{appName} exited with code {exitCode}");
                    // This runs on the thread that raised Exited, so RestartApp's five-second
                    // sleep blocks that thread and not the caller of StartAndMonitorApps.
                    RestartApp(appName);
                };

                // Start the app
                appProcess.Start();
                // stderr is read as it comes, so neither pipe fills while the other is read
                appProcess.ErrorDataReceived += (sender, e) => { if (e.Data != null) Console.WriteLine(appName + " Error: " + e.Data); };
                // ErrorDataReceived only fires once BeginErrorReadLine has been called, so
                // subscribing after Start still sees the first stderr lines.
                appProcess.BeginErrorReadLine();
                Console.WriteLine("Starting app");

                // Monitor output asynchronously
                ThreadPool.QueueUserWorkItem(_ =>
                {
                    // Reads stdout line by line on a pool thread. ReadLine blocks until a line
                    // arrives and gives null once the stream has ended; null is skipped while
                    // HasExited is still false.
                    while (!appProcess.HasExited)
                    {
                        var output = appProcess.StandardOutput.ReadLine();
                        if (output != null)
                        {
                            Console.WriteLine(appName + " Output: " + output);
                        }

                    }


                    // No need to restart here due to the Exited event handler
                });
            }
        }

        /// <summary>
        /// Waits five seconds, then launches the app again with the same setup as
        /// StartAndMonitorApps and a new Exited handler that calls back here, so each exit leads to
        /// one more launch. If starting throws, the error is logged and no handler is attached, so
        /// no further restart happens for that app.
        /// </summary>
        void RestartApp( string appName)
        {
            Console.WriteLine("Restarting " + appName + "...");
            _logger.LogMessage(LoggerMod.Level.Info, "Restarting " + appName + "...");
            // Sleep to avoid rapid restarts
            Thread.Sleep(TimeSpan.FromSeconds(5));

            // Restart logic
            try
            {
                // Use appName directly as it includes the full path
                string fullPathToApp = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, appName);

                // Same setup as in StartAndMonitorApps, except that no "start app" line is logged.
                var appProcess = new Process();
                appProcess.StartInfo.FileName = "dotnet";
                appProcess.StartInfo.Arguments = fullPathToApp;
                appProcess.StartInfo.RedirectStandardOutput = true;
                appProcess.StartInfo.RedirectStandardError = true;
                appProcess.EnableRaisingEvents = true;

                // Subscribe to the Exited event
                appProcess.Exited += (sender, e) =>
                {
                    int exitCode = ((Process)sender).ExitCode;
                    Console.WriteLine($"{appName} exited with code {exitCode}");
                    _logger.LogMessage(LoggerMod.Level.Info, $"{appName} exited with code {exitCode}");
                    RestartApp(appName);
                };

                // Start the app
                appProcess.Start();
                // stderr is read as it comes, so neither pipe fills while the other is read
                appProcess.ErrorDataReceived += (sender, e) => { if (e.Data != null) Console.WriteLine(appName + " Error: " + e.Data); };
                appProcess.BeginErrorReadLine();

                // Monitor output asynchronously
                ThreadPool.QueueUserWorkItem(_ =>
                {
                    while (!appProcess.HasExited)
                    {
                        var output = appProcess.StandardOutput.ReadLine();
                        if (output != null)
                        {
                            Console.WriteLine(appName + " Output: " + output);
                        }

                    }
                });
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error restarting " + appName + ": " + ex.Message);
                _logger.LogMessage(LoggerMod.Level.Error, "Error restarting " + appName + ": " + ex.Message);
            }
        }
    }
}
