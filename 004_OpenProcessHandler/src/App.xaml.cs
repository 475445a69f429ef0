/*
 * Builds the main window, feeds it application entries parsed from the command line, and starts a
 * process monitor and, when a timeout is given, a countdown. The application closes when the
 * countdown reaches zero or the monitor reports no forbidden process left in the current session.
 * Closing first invokes the install or uninstall method for every client-SDK application the
 * window holds. Parameters sent later by another instance arrive as JSON through the window. They
 * add forbidden process names and rerun the application lookup on a thread-pool thread. Closing
 * can be requested from timer or monitor threads, so CloseApplication marshals itself onto the
 * dispatcher thread before shutting down.
 */
using OpenProcessHandler.Models;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows;

namespace OpenProcessHandler
{
    internal partial class App : Application
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private MainWindow mainWindow;
        private SccmClientHandler sccmClientHandler;
        private TimeoutHandler timeoutHandler;
        private ProcessMonitor processMonitor;
        /// <summary>
        /// Used by SetLanguageResource when the dictionary for the current UI language cannot be
        /// loaded; it is relative in the same way as the culture-specific path.
        /// </summary>
        private string fallbackLanguageResource = @"Language\LanguageStrings.en.xaml";

        /// <summary>
        /// Order matters: the window must exist before InvokeUpdateApplications hands it entries
        /// and before the monitor or timer can raise events whose handlers call into it.
        /// </summary>
        public App(ApplicationConfig applicationConfig, CommandLineOptions parameters, ICloseProcessHandler closeProcessHandler)
        {
            sccmClientHandler = new SccmClientHandler();

            // The second argument is true only when a countdown will run, which is the same
            // condition that starts the TimeoutHandler below.
            mainWindow = new MainWindow(applicationConfig, parameters.Timeout > 0);
            mainWindow.MessageReceived += new MainWindow.MessageReceivedEventHandler(mainWindow_MessageReceived);
            mainWindow.CloseProcessesInvoked += new MainWindow.CloseProcessesInvokedEventHandler(mainWindow_CloseProcessesInvoked);

            InvokeUpdateApplications(parameters);

            // Deferred query that reduces each entry to a bare name without directory or
            // extension, e.g. "C:\Tools\app.exe" becomes "app".
            var forbiddenProcessNames = from p in parameters.ForbiddenProcessNames select Path.GetFileNameWithoutExtension(p);
            InitializeProcessMonitor(forbiddenProcessNames, closeProcessHandler);

            if (parameters.Timeout > 0)
            {
                InitializeTimeoutHandler(parameters.Timeout);
            }
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            SetLanguageResource();

            mainWindow.Show();

            base.OnStartup(e);
        }

        private delegate void CloseApplicationDelegate(bool forceInstallProcessBeforeClosing);

        /// <summary>
        /// Runs its body only on the dispatcher thread; from any other thread it re-invokes itself
        /// synchronously through the dispatcher with the same flag, so the caller waits until
        /// shutdown has been requested.
        /// </summary>
        private void CloseApplication(bool forceInstallProcessBeforeClosing)
        {
            if (this.Dispatcher.CheckAccess())
            {
                if (forceInstallProcessBeforeClosing)
                {
                    // With the flag set, each CCM application info shown in the window gets its
                    // install or uninstall method started before shutdown; failures are logged
                    // inside SccmClientHandler and do not stop the loop.
                    foreach (var ccmApp in mainWindow.GetCcmApplicationInfos())
                    {
                        sccmClientHandler.ForceUnInstallApplication(ccmApp);
                    }
                }

                Application.Current.Shutdown();
            }
            else
            {
                this.Dispatcher.Invoke(new CloseApplicationDelegate(CloseApplication), new object[] { forceInstallProcessBeforeClosing });
            }
        }

        /// <summary>
        /// Parses two kinds of semicolon-separated entries: deployment types as
        /// "id;name;wasTrigger;action;group1,group2", and applications as "appId;groupId". Each
        /// application is resolved through WMI against the deployment types that list its group,
        /// and the results go to the window.
        /// </summary>
        private void InvokeUpdateApplications(CommandLineOptions parameters)
        {
            var deploymentTypes = new List<CcmDeploymentType>();

            if (parameters.DeploymentTypeEnforceData != null)
            {
                foreach (var dtData in parameters.DeploymentTypeEnforceData)
                {
                    try
                    {
                        // Example: "DT1;Main;true;Install;3,5" gives ID "DT1", name "Main",
                        // WasTrigger true, and group set {3, 5}; too few fields or a bad bool or
                        // int throws and only this entry is skipped.
                        string[] dtDataArr = dtData.Split(';');
                        string id = dtDataArr[0];
                        string name = dtDataArr[1];
                        bool wasTrigger = bool.Parse(dtDataArr[2]);
                        var installAction = CcmApplicationInfo.ParseInstallAction(dtDataArr[3]);
                        string[] applicationGroupIDs = dtDataArr[4].Split(',');
                        deploymentTypes.Add(new CcmDeploymentType()
                        {
                            ID = id,
                            Name = name,
                            WasTrigger = wasTrigger,
                            InstallAction = installAction,
                            ApplicationGroupIDs = new HashSet<int>(from x in applicationGroupIDs select int.Parse(x))
                        });
                    }
                    catch (Exception ex)
                    {
                        log.Error("Failed to parse command line parameter k (deployment type enforce data)", ex);
                    }
                }
            }

            // Null when no deployment type was flagged as the trigger; when several are flagged,
            // only the first in input order counts.
            var triggeringDeploymentType = (from x in deploymentTypes where x.WasTrigger select x).FirstOrDefault();

            var infos = new List<ApplicationInfoBase>();
            if (parameters.ApplicationEnforceData != null)
            {
                foreach (var appIdAppGroup in parameters.ApplicationEnforceData)
                {
                    try
                    {
                        // Example: "App1;5" looks up application "App1" with every parsed
                        // deployment type whose group set contains 5.
                        string[] appIdAppGroupArr = appIdAppGroup.Split(';');
                        string id = appIdAppGroupArr[0];
                        int groupID = int.Parse(appIdAppGroupArr[1]);

                        var matchingDeploymentTypes = from x in deploymentTypes where x.ApplicationGroupIDs.Contains(groupID) select x;
                        // Returns null when WMI has no matching instance, no install action could
                        // be derived, or the query failed; such applications are left out.
                        var ccmApp = sccmClientHandler.GetCcmApplication(id, matchingDeploymentTypes, triggeringDeploymentType);
                        if (ccmApp == null)
                        {
                            log.DebugFormat("No or incomplete application data was readout from WMI for application ID: '{0}'", id);
                        }
                        else
                        {
                            infos.Add(ccmApp);
                        }
                    }
                    catch (Exception ex)
                    {
                        log.Error("Failed to parse command line parameter j (application enforce data)", ex);
                    }
                }
            }

            // With no resolved application, a single launcher entry built from the manufacturer,
            // product and version parameters is shown instead, so the window always receives at
            // least one entry.
            if (infos.Count == 0)
            {
                infos.Clear();

                var info = new LauncherApplicationInfo() { ManufacturerName = parameters.ManufacturerName, ProductName = parameters.ProductName, ProductVersion = parameters.ProductVersion, PackageRevision = parameters.PackageVersion };
                infos.Add(info);
            }

            mainWindow.AddApplicationInfos(infos);
        }

        private void mainWindow_CloseProcessesInvoked(object sender)
        {
            processMonitor.CloseForbiddenProcesses();
        }

        private void mainWindow_MessageReceived(object sender, string message)
        {
            log.DebugFormat("Received parameters from other instance: {0}", message);

            CommandLineOptions parameters = null;
            try
            {
                // A message that is not valid JSON for CommandLineOptions is logged and leaves
                // parameters null, which the else branch reports.
                parameters = Newtonsoft.Json.JsonConvert.DeserializeObject(message, typeof(CommandLineOptions)) as CommandLineOptions;
            }
            catch (Exception ex)
            {
                log.Error("Failed to deserialize message to parameters", ex);
            }

            if (parameters != null)
            {
                // Materialised with ToList, unlike the constructor's deferred query, before being
                // passed to the running monitor.
                var forbiddenProcessNames = (from p in parameters.ForbiddenProcessNames select Path.GetFileNameWithoutExtension(p)).ToList();
                processMonitor.AddForbiddenProcessNames(forbiddenProcessNames);

                // The WMI lookups in InvokeUpdateApplications run on a thread-pool thread rather
                // than in this handler.
                ThreadPool.QueueUserWorkItem(s =>
                {
                    InvokeUpdateApplications(parameters);
                });
            }
            else
            {
                log.Warn("Deserialized parameters object is empty");
            }
        }

        private void InitializeTimeoutHandler(int timeoutInSeconds)
        {
            timeoutHandler = new TimeoutHandler(timeoutInSeconds);
            timeoutHandler.SecondElapsed += new TimeoutHandler.SecondElapsedEventHandler(timeoutHandler_SecondElapsed);
            timeoutHandler.TimeoutElapsed += new TimeoutHandler.TimeoutElapsedEventHandler(timeoutHandler_TimeoutElapsed);
            timeoutHandler.Start();
        }

        private void timeoutHandler_TimeoutElapsed(object sender)
        {
            // Forbidden processes are closed before the application shuts down;
            // CloseApplication(true) then starts the install or uninstall methods.
            processMonitor.CloseForbiddenProcesses();
            CloseApplication(true);
        }

        private void timeoutHandler_SecondElapsed(object sender, int remainingSeconds)
        {
            mainWindow.RefreshTimeout(remainingSeconds);
        }

        private void InitializeProcessMonitor(IEnumerable<string> forbiddenProcessNames, ICloseProcessHandler closeProcessHandler)
        {
            processMonitor = new ProcessMonitor(forbiddenProcessNames, closeProcessHandler);
            processMonitor.Finished += new ProcessMonitor.FinishedEventHandler(processMonitor_Finished);
            processMonitor.StartMonitor();
        }

        private void processMonitor_Finished(object sender, ProcessMonitorEventArgs e)
        {
            // The monitor keeps the application open while any forbidden process runs in the
            // current session; otherwise the window only gets the refreshed process information.
            if (!e.ForbiddenProcessesInfo.IsAnyForbiddenProcessRunningInCurrentSession)
            {
                log.Debug("No more forbidden processes are running. Closing application.");
                CloseApplication(true);
            }
            else
            {
                mainWindow.RefreshForbiddenProcessInfo(e.ForbiddenProcessesInfo);
            }
        }

        private void SetLanguageResource()
        {
            CultureInfo currentCulture = CultureInfo.CurrentUICulture;

            // Uses the two-letter UI language, e.g. German yields
            // Language\LanguageStrings.de.xaml.
            string languageResourceToUse = string.Format(@"Language\LanguageStrings.{0}.xaml", currentCulture.TwoLetterISOLanguageName);

            ResourceDictionary resourceDict = new ResourceDictionary();
            try
            {
                // Setting Source loads the dictionary immediately, so a missing language file
                // throws here and the English fallback is used instead.
                resourceDict.Source = new Uri(languageResourceToUse, UriKind.Relative);
            }
            catch
            {
                resourceDict.Source = new Uri(fallbackLanguageResource, UriKind.Relative);
            }

            Application.Current.Resources.MergedDictionaries.Add(resourceDict);
        }
    }
}
