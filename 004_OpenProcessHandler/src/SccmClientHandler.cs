/*
 * Talks to the configuration manager client through WMI in the root\ccm\ClientSDK namespace.
 * GetCcmApplication finds a CCM_Application by ID and derives its install action from the
 * deployment types it shares with the caller's list. ForceUnInstallApplication rereads the
 * application's Revision and IsMachineTarget, then starts its Install or Uninstall method.
 * ForceApplicationDeploymentEvaluation triggers EvaluateAllPolicies with IsEnforceAction set.
 * Every WMI failure is logged and absorbed, so callers see either null or no effect instead of an
 * exception.
 */
using OpenProcessHandler.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Reflection;

namespace OpenProcessHandler
{
    internal class SccmClientHandler
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private const string WMI_NAMESPACE_CCM_CLIENTSDK = "root\\ccm\\ClientSDK";
        private const string CCM_APPLICATION_CLASS = "CCM_Application";
        private const string CCM_APPLICATION_METHOD_INSTALL = "Install";
        private const string CCM_APPLICATION_METHOD_UNINSTALL = "Uninstall";
        /// <summary>
        /// The "Id", "Revision" and "IsMachineTarget" constants serve both as method parameter
        /// names and as the property names read from CCM_Application instances.
        /// </summary>
        private const string CCM_APPLICATION_METHODPARAM_ID = "Id";
        private const string CCM_APPLICATION_METHODPARAM_REVISION = "Revision";
        private const string CCM_APPLICATION_METHODPARAM_ISMACHINETARGET = "IsMachineTarget";
        private const string CCM_APPLICATIONPOLICY_CLASS = "CCM_ApplicationPolicy";
        private const string CCM_APPLICATIONPOLICY_METHOD_EVALUATEALLPOLICIES = "EvaluateAllPolicies";
        private const string CCM_APPLICATIONPOLICY_METHODPARAM_IS_ENFORCE_ACTION = "IsEnforceAction";

        /// <summary>
        /// Invokes the static EvaluateAllPolicies method on CCM_ApplicationPolicy with
        /// IsEnforceAction true; errors are only logged.
        /// </summary>
        public void ForceApplicationDeploymentEvaluation()
        {
            try
            {
                using (var managementClass = new ManagementClass(WMI_NAMESPACE_CCM_CLIENTSDK, CCM_APPLICATIONPOLICY_CLASS, null))
                {
                    var methodParameters = managementClass.GetMethodParameters(CCM_APPLICATIONPOLICY_METHOD_EVALUATEALLPOLICIES);
                    methodParameters[CCM_APPLICATIONPOLICY_METHODPARAM_IS_ENFORCE_ACTION] = true;

                    managementClass.InvokeMethod(CCM_APPLICATIONPOLICY_METHOD_EVALUATEALLPOLICIES, methodParameters, null);
                    log.Debug("Forced application deployment evaluation on SCCM client");
                }
            }
            catch (Exception ex)
            {
                log.Error("Failed to force application deployment evaluation on SCCM client", ex);
            }
        }

        /// <summary>
        /// Despite the name, the method starts Install or Uninstall depending on the info's
        /// InstallAction; an Unknown action leaves methodName empty, so nothing is invoked.
        /// </summary>
        public void ForceUnInstallApplication(CcmApplicationInfo ccmApp)
        {
            var methodName = "";
            if (ccmApp.InstallAction == CcmInstallAction.Install)
            {
                methodName = CCM_APPLICATION_METHOD_INSTALL;
            }
            else if (ccmApp.InstallAction == CcmInstallAction.Uninstall)
            {
                methodName = CCM_APPLICATION_METHOD_UNINSTALL;
            }
            else
            {
                log.ErrorFormat("Unknown application install action. No install method will be invoked for application '{1}' with ID '{2}'", ccmApp.InstallAction, ccmApp.Name, ccmApp.ID);
            }

            if (!String.IsNullOrEmpty(methodName))
            {
                // Replaces Revision and IsMachineTarget with the values WMI holds now; if that
                // read fails, the values captured at lookup time are used.
                RefreshCcmApplicationEnforceData(ref ccmApp);

                try
                {
                    using (var managementClass = new ManagementClass(WMI_NAMESPACE_CCM_CLIENTSDK, CCM_APPLICATION_CLASS, null))
                    {
                        var methodParameters = managementClass.GetMethodParameters(methodName);
                        methodParameters[CCM_APPLICATION_METHODPARAM_ID] = ccmApp.ID;
                        methodParameters[CCM_APPLICATION_METHODPARAM_REVISION] = ccmApp.Revision;
                        methodParameters[CCM_APPLICATION_METHODPARAM_ISMACHINETARGET] = ccmApp.IsMachineTarget;

                        managementClass.InvokeMethod(methodName, methodParameters, null);
                        log.DebugFormat("Started method '{0}' for application '{1}', revision '{2}', ID '{3}'", methodName, ccmApp.Name, ccmApp.Revision, ccmApp.ID);
                    }
                }
                catch (Exception ex)
                {
                    log.Error(String.Format("Failed to start method '{0}' for application '{1}', revision '{2}', ID '{3}'", methodName, ccmApp.Name, ccmApp.Revision, ccmApp.ID), ex);
                }
            }
        }

        /// <summary>
        /// Uses only the first instance returned for the ID. Its AppDTs are matched
        /// case-insensitively against deploymentTypes to choose an install action. Returns null
        /// when nothing is found, no action can be derived, or an exception occurs.
        /// </summary>
        public CcmApplicationInfo GetCcmApplication(string id, IEnumerable<CcmDeploymentType> deploymentTypes, CcmDeploymentType triggeringDeploymentType)
        {
            CcmApplicationInfo ccmApp = null;

            try
            {
                // The ID is escaped for the single-quoted WQL literal, e.g. a'b becomes a\'b and
                // a\b becomes a\\b.
                var wmiQuery = new ObjectQuery(String.Format("SELECT * FROM {0} WHERE Id = '{1}'", CCM_APPLICATION_CLASS, EscapeWqlString(id)));
                using (var searcher = new ManagementObjectSearcher(WMI_NAMESPACE_CCM_CLIENTSDK, wmiQuery.QueryString))
                using (var results = searcher.Get())
                {
                    foreach (ManagementObject wmiApplication in results)
                    {
                        using (wmiApplication)
                        {
                            // Later instances for the same ID are disposed without being read.
                            if (ccmApp == null)
                            {
                                // Fetches the full instance before its properties are read, so
                                // values such as AppDTs are present rather than only those
                                // delivered by the query.
                                wmiApplication.Get();

                                string name = (string)wmiApplication.Properties["Name"].Value;
                                string revision = (string)wmiApplication.Properties[CCM_APPLICATION_METHODPARAM_REVISION].Value;
                                bool isMachineTarget = (bool)wmiApplication.Properties[CCM_APPLICATION_METHODPARAM_ISMACHINETARGET].Value;
                                log.DebugFormat("Found application. Name: '{0}', ID: '{1}'", name, id);
                                log.Debug("Searching for matching deployment types to determine InstallAction...");

                                var ccmInstallAction = CcmInstallAction.Unknown;
                                bool isTriggeringDeploymentTypeFound = false;
                                foreach (ManagementBaseObject wmiAppDeploymentType in (ManagementBaseObject[])wmiApplication.Properties["AppDTs"].Value)
                                {
                                    string dtID = (string)wmiAppDeploymentType.Properties[CCM_APPLICATION_METHODPARAM_ID].Value;

                                    var deploymentType = deploymentTypes.Where(x => x.ID.Equals(dtID, StringComparison.InvariantCultureIgnoreCase)).FirstOrDefault();
                                    if (deploymentType == null)
                                    {
                                        log.DebugFormat("DeploymentTypeID '{0}' was no match.", dtID);
                                    }
                                    else
                                    {
                                        log.DebugFormat("DeploymentTypeID '{0}' matches.", dtID);
                                        // The first match sets the action, and a later Install can
                                        // overwrite an Uninstall but never the reverse. Example:
                                        // matches Uninstall then Install give Install; Install
                                        // then Uninstall also give Install.
                                        if (ccmInstallAction == CcmInstallAction.Unknown ||
                                            (ccmInstallAction == CcmInstallAction.Uninstall && deploymentType.InstallAction == CcmInstallAction.Install))
                                        {
                                            ccmInstallAction = deploymentType.InstallAction;
                                        }

                                        // Records whether the caller's triggering deployment type
                                        // is among this application's matching deployment types;
                                        // once true it stays true.
                                        if (triggeringDeploymentType != null && !isTriggeringDeploymentTypeFound)
                                        {
                                            isTriggeringDeploymentTypeFound = dtID.Equals(triggeringDeploymentType.ID, StringComparison.InvariantCultureIgnoreCase);
                                        }
                                    }

                                    wmiAppDeploymentType.Dispose();
                                }

                                // Fallback when no AppDT matched: if any supplied deployment type
                                // has Install, the application is treated as Install.
                                if (ccmInstallAction == CcmInstallAction.Unknown)
                                {
                                    if (deploymentTypes.Where(x => x.InstallAction == CcmInstallAction.Install).Count() > 0)
                                    {
                                        ccmInstallAction = CcmInstallAction.Install;
                                        log.DebugFormat("One or more linked deployment types have InstallAction Install, so InstallAction Install is implicitly set for this application. Name: '{0}', ID: '{1}'", name, id);
                                    }
                                }

                                if (ccmInstallAction == CcmInstallAction.Unknown)
                                {
                                    log.DebugFormat("Could not determine InstallAction for application. Name: '{0}', ID: '{1}'", name, id);
                                }
                                else
                                {
                                    log.DebugFormat("Application InstallAction is '{0}'", ccmInstallAction);

                                    // The triggering deployment type is attached only when it did
                                    // not match one of this application's deployment types;
                                    // otherwise the property is null.
                                    var triggerDT = isTriggeringDeploymentTypeFound ? null : triggeringDeploymentType;
                                    ccmApp = new CcmApplicationInfo() { ID = id, Name = name, Revision = revision, IsMachineTarget = isMachineTarget, InstallAction = ccmInstallAction, TriggeringDeploymentType = triggerDT };
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                log.Error(String.Format("Failed to get application from WMI by ID '{0}'", id), ex);
            }

            return ccmApp;
        }

        /// <summary>
        /// Every returned instance overwrites Revision and IsMachineTarget, so the last one wins;
        /// with no results the info is left unchanged.
        /// </summary>
        private void RefreshCcmApplicationEnforceData(ref CcmApplicationInfo ccmApp)
        {
            try
            {
                var wmiQuery = new ObjectQuery(String.Format("SELECT * FROM {0} WHERE Id = '{1}'", CCM_APPLICATION_CLASS, EscapeWqlString(ccmApp.ID)));
                using (var searcher = new ManagementObjectSearcher(WMI_NAMESPACE_CCM_CLIENTSDK, wmiQuery.QueryString))
                using (var results = searcher.Get())
                {
                    foreach (ManagementObject wmiApplication in results)
                    {
                        using (wmiApplication)
                        {
                            string revision = (string)wmiApplication.Properties[CCM_APPLICATION_METHODPARAM_REVISION].Value;
                            bool isMachineTarget = (bool)wmiApplication.Properties[CCM_APPLICATION_METHODPARAM_ISMACHINETARGET].Value;

                            ccmApp.Revision = revision;
                            ccmApp.IsMachineTarget = isMachineTarget;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                log.Error(String.Format("Failed to refresh application enforce data from WMI by ID '{0}'", ccmApp.ID), ex);
            }
        }

        /// <summary>
        /// Null passes through unchanged; backslashes are doubled first so that the backslashes
        /// added before quotes are not doubled again.
        /// </summary>
        private static string EscapeWqlString(string value)
        {
            if (value == null)
                return null;
            return value.Replace("\\", "\\\\").Replace("'", "\\'");
        }
    }
}
