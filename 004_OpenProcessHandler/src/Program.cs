using CommandLine;
using log4net;
using OpenProcessHandler.Models;
using Newtonsoft.Json;
using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using log4net.Config;
using System.Threading;

namespace OpenProcessHandler
{
    /// <summary>
    /// Program class. Used to start the OpenProcessHandler.
    /// </summary>
    public class Program
    {
        /// <summary>
        /// Main method for this application.
        /// </summary>
        /// <param name="args">Command line args.</param>
        [STAThread]
        public static void Main(string[] args)
        {
            // Load log4net config file
            XmlConfigurator.Configure();

            // Read config file
            CloseProcessHandlerConfig config = CloseProcessHandlerConfigReader.Read();
            // Nothing else, not even argument parsing, runs without this config.
            if (config == null)
            {
                log.Error("Read CloseProcessHandlerConfig failed");
                return;
            }

            // Use command line params to get the parameter values from caller
            CommandLineOptions options = new CommandLineOptions();
            // Parsing happens before the mutex check, so a second start with invalid arguments
            // only logs an error and sends nothing.
            if (!Parser.Default.ParseArguments(args, options))
            {
                log.Error("Command line parameters are incomplete or incorrect");
            }
            else
            {
                try
                {
                    // The named mutex is shared by every instance; the first process to own it
                    // becomes the primary instance.
                    using (Mutex m = new Mutex(false, mutexName))
                    {
                        // Check if an instance of OpenProcessHandler is already running
                        if (!m.WaitOne(0, false))
                        {
                            // A wait of 0 checks ownership without blocking.
                            log.Debug("Another instance is already running");

                            try
                            {
                                log.Debug("Sending command line parameters to first instance");
                                // A failed hand-off is only logged, and this start exits either
                                // way.
                                SendParametersToPrimaryInstance(options);
                            }
                            catch (Exception ex)
                            {
                                log.Error("Failed to send command line parameters to first instance", ex);
                            }

                            // The second start ends here and never opens a window of its own.
                            return;
                        }

                        // Read config file
                        ApplicationConfig appConfig = ApplicationConfigReader.Read();

                        // Create a new close process handler with the config
                        ICloseProcessHandler closeProcessHandler = new CloseProcessHandler(config);

                        // Create our WPF App
                        App app = new App(appConfig, options, closeProcessHandler);
                        // InitializeComponent loads the App resources, such as the confirmation
                        // texts, before Run starts the message loop.
                        app.InitializeComponent();
                        // Run blocks until the app ends, so the mutex stays owned for the whole
                        // lifetime of the window.
                        app.Run();
                    }
                }
                catch (Exception ex)
                {
                    log.Error("An unexpected error occured", ex);
                }
            }
        }

        /// <summary>
        /// Sends the parameters to primary instance.
        /// </summary>
        private static void SendParametersToPrimaryInstance(CommandLineOptions parameters)
        {
            // Serialize command line parameters
            string commandLineOptions = JsonConvert.SerializeObject(parameters);

            // Get other processes with name 'OpenProcessHandler' in the same session as this process
            Process currentProcess = Process.GetCurrentProcess();
            // Only processes in the same session are searched, so an instance started by another
            // logged-on user is never the target.
            int currentSessionID = currentProcess.SessionId;
            int currentProcessID = currentProcess.Id;

            // The query is deferred, so Min and SingleOrDefault below each list the processes
            // again.
            var processes = Process.GetProcessesByName(processName)
                .Where(p => (p.SessionId == currentSessionID) && (p.Id != currentProcessID));

            // Min throws when no other instance is found; the caller catches and logs it.
            DateTime minimumStartTime = processes.Min(x => x.StartTime);
            // The oldest instance is taken as primary. If two processes have the same start time,
            // SingleOrDefault throws.
            Process primaryProcess = processes.SingleOrDefault(x => x.StartTime.Equals(minimumStartTime));

            // Polls every 200 ms for up to 60 s (60000 / 200 = 300 checks) because the primary may
            // not have created its window yet.
            for (int timeout = timeoutWaitingMainWindowHandle * 1000;
                 (primaryProcess.MainWindowHandle == IntPtr.Zero) && (timeout > 0);
                 timeout -= 200)
            {
                System.Threading.Thread.Sleep(200);
            }
            // Process caches MainWindowHandle once it is read, so a handle that appears later may
            // not be seen while waiting.
            if (primaryProcess.MainWindowHandle == IntPtr.Zero)
            {
                throw new TimeoutException(string.Format("Timeout of {0} s reached while waiting for main window handle", timeoutWaitingMainWindowHandle));
            }

            // Send command line parameters from this program to primary instance
            IpcHandler ipcHandler = new IpcHandler();
            // The JSON text is sent to the window hook in MainWindow, which raises MessageReceived
            // there.
            if (!ipcHandler.SendMessageToHandle(commandLineOptions, primaryProcess.MainWindowHandle))
            {
                throw new Exception("Send message to main window handle failed");
            }
        }

        /// <summary>
        /// Get logger for logging.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Name mutex of this process.
        /// </summary>
        private static string mutexName = "47D4B237-24F0-4790-B8EA-DEAB600A41AF";

        /// <summary>
        /// Name of this process.
        /// </summary>
        private static string processName = "OpenProcessHandler";

        /// <summary>
        /// Timeout for waiting on new instance of OpenProcessHandler to be visable (MainWindowHandle != null).
        /// </summary>
        private static int timeoutWaitingMainWindowHandle = 60;
    }
}
