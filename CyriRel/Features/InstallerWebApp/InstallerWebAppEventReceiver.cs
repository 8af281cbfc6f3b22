/*
 * SharePoint feature receiver for a web-application-scoped feature that adds or removes
 * CyriRelHttpModule in its parent web application. Install and uninstall only register the OS log
 * source and log the event, while activate and deactivate log, then pass the single web
 * application to the shared HTTP module helper. Failures of the module change are logged, not
 * rethrown.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Security;

namespace CyriRel.Features.InstallerWebApp
{
    /// <summary>
    /// Installer Feature Web Application Level Event Receiver.
    /// </summary>
    [Guid("6869ab3b-7af3-4623-b15f-fba61993e04a")]
    public class InstallerWebAppEventReceiver : SPFeatureReceiver
    {
        /// <summary>
        /// Delegates to the shared install/uninstall path with isInstall set to true.
        /// </summary>
        public override void FeatureInstalled(SPFeatureReceiverProperties properties)
        {
            FeatureInstallUninstall(properties, true);
        }

        public override void FeatureActivated(SPFeatureReceiverProperties properties)
        {
            FeatureActivateDeactivate(properties, true);
        }

        /// <summary>
        /// Uses the same path as activation; false makes the helper remove the module.
        /// </summary>
        public override void FeatureDeactivating(SPFeatureReceiverProperties properties)
        {
            FeatureActivateDeactivate(properties, false);
        }

        public override void FeatureUninstalling(SPFeatureReceiverProperties properties)
        {
            FeatureInstallUninstall(properties, false);
        }

        /// <summary>
        /// Only logs; no upgrade action is applied and upgradeActionName and parameters are
        /// ignored.
        /// </summary>
        public override void FeatureUpgrading(SPFeatureReceiverProperties properties, string upgradeActionName,
            IDictionary<string, string> parameters)
        {
            My.Shared.LogOSWriteInformation("Upgrading site collection feature.");
        }

        #region Private methods

        private static void FeatureInstallUninstall(SPFeatureReceiverProperties properties, bool isInstall)
        {
            // Runs on both install and uninstall, always before the information entry is written.
            My.Shared.LogOSRegisterSource();
            My.Shared.LogOSWriteInformation((isInstall ?
                                     "Installing" : "Uninstalling") + " web application feature.");
        }

        private void FeatureActivateDeactivate(SPFeatureReceiverProperties properties, bool isActivate)
        {
            // Assumes the feature is scoped to a web application; any other parent throws an
            // InvalidCastException here, outside the try, so it propagates to SharePoint.
            var spWebApplication = (SPWebApplication)properties.Feature.Parent;

            My.Shared.LogOSWriteInformation((isActivate ?
                                         "Activating" : "Deactivating") + " web application feature." +
                  Environment.NewLine + "spWebApplication=" +
                  My.Shared.GetWebApplicationUrl(spWebApplication));

            try
            {
                SPWebApplication[] spWebApplications = { spWebApplication };
                SPWebApplication[] spWebApplicationsChanged;
                // Passing isActivate selects install versus uninstall of CyriRelHttpModule for
                // this single web application; the out array is received but not used here.
                My.Shared.HttpModuleInstallOrUninstall(spWebApplications,
                    new[] { typeof(CyriRelHttpModule) },
                    isActivate, out spWebApplicationsChanged);
            }
            catch (Exception ex)
            {
                // Swallowing the exception lets activation or deactivation finish even when the
                // module change failed, leaving only this error log entry.
                My.Shared.LogOSWriteError("Can't " + (isActivate ?
                    "activate" : "deactivate") + " site collection level feature." +
                      Environment.NewLine + "spWebApplication=" +
                      My.Shared.GetWebApplicationUrl(spWebApplication), ex);
            }
        }
        #endregion
    }
}
