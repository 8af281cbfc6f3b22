/*
 * A web-application feature receiver. On activation it registers CyriRelHttpModule with the web
 * application the feature belongs to, and on deactivation it removes it, both through
 * HttpModuleInstallOrUninstall. Install, uninstall and upgrade only register the log source or
 * write a log line. Errors while activating or deactivating are logged with the web application
 * URL and not rethrown, so a failed module change does not stop the feature's state change.
 */
namespace CyriRel.Features.InstallerWebApplication
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.InteropServices;
    using System.Security.Permissions;
    using Microsoft.SharePoint;
    using Microsoft.SharePoint.Administration;

    [Guid("a34b4b79-a056-4408-9447-1ca02dca5e1e")]
    public class InstallerWebApplicationEventReceiver : SPFeatureReceiver
    {
        public override void FeatureInstalled(SPFeatureReceiverProperties properties) { FeatureInstallUninstall(properties, true); }
        public override void FeatureActivated(SPFeatureReceiverProperties properties) { FeatureActivateDeactivate(properties, true); }
        public override void FeatureDeactivating(SPFeatureReceiverProperties properties) { FeatureActivateDeactivate(properties, false); }
        public override void FeatureUninstalling(SPFeatureReceiverProperties properties) { FeatureInstallUninstall(properties, false); }

        public override void FeatureUpgrading(SPFeatureReceiverProperties properties, string upgradeActionName, IDictionary<string, string> parameters)
        {
            My.Shared.LogOSWriteInformation("Upgrading site collection feature.");
        }

        static void FeatureInstallUninstall(SPFeatureReceiverProperties properties, bool isInstall)
        {
            My.Shared.LogOSRegisterSource();
            My.Shared.LogOSWriteInformation((isInstall ? "Installing" : "Uninstalling") + " web application feature.");
        }

        void FeatureActivateDeactivate(SPFeatureReceiverProperties properties, bool isActivate)
        {
            // The cast holds because this feature's parent is the web application it is scoped to.
            var spWebApplication = (SPWebApplication)properties.Feature.Parent;

            My.Shared.LogOSWriteInformation((isActivate ? "Activating" : "Deactivating") + " web application feature." + Environment.NewLine + "spWebApplication=" + My.Shared.GetWebApplicationUrl(spWebApplication));

            try
            {
                SPWebApplication[] spWebApplicationsChanged;
                // A single web application is passed, and isActivate selects whether the module
                // type is installed or uninstalled.
                My.Shared.HttpModuleInstallOrUninstall(new[] { spWebApplication }, new Type[] { typeof(CyriRelHttpModule) }, isActivate, out spWebApplicationsChanged);
            }
            catch (Exception exc)
            {
                // Unlike the site collection receiver, this one rethrows nothing, even on
                // activation.
                My.Shared.LogOSWriteError("Can't " + (isActivate ? "activate" : "deactivate") + " site collection level feature." + Environment.NewLine + "spWebApplication=" + My.Shared.GetWebApplicationUrl(spWebApplication), exc);
            }
        }
    }
}
