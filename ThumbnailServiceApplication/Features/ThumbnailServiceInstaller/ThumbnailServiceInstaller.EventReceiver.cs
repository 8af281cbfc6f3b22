/*
 * Sets up and tears down the farm-level objects of the thumbnail service. Installation registers
 * the logger and creates the service, the service proxy and a local service instance only where
 * each is missing. It then ensures a default application with its proxy and copies admin resource
 * files into the central administration web applications. Any install failure runs
 * DeleteAllInstances, unregisters the logger and rethrows. Activation and deactivation provision
 * or unprovision the existing applications, their thumbnail proxies and the service instances
 * without deleting them, while uninstalling deletes them all along with the application pool.
 */
namespace ThumbnailServiceApplication.Features.ThumbnailServiceInstaller
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Runtime.InteropServices;
    using Microsoft.SharePoint;
    using Microsoft.SharePoint.Administration;

    [Guid("45dd416b-2af1-4d3c-8551-3d5fd42e4a89")]
    public class ThumbnailServiceInstallerEventReceiver : SPFeatureReceiver
    {
        public override void FeatureInstalled(SPFeatureReceiverProperties properties)
        {
            // Registered first so that every later step, including the rollback in the catch
            // block, can log.
            ULS.Register();
            ULS.Information(ULS.LogCategory.EventReceiver, "Logger service registered.");

            try
            {
                // Service & Application
                ThumbnailService service = SPFarm.Local.Services.GetValue<ThumbnailService>();
                // Looking the service up by type lets installation run again without duplicating
                // it: an existing service is reused.
                if (service == null)
                {   
                    service = new ThumbnailService(SPFarm.Local);
                    service.Update();

                    ULS.Information(ULS.LogCategory.EventReceiver, "Application service installed.");
                }
                else
                {
                    ULS.Information(ULS.LogCategory.EventReceiver, "Application service found.");
                }

                // Proxy
                ThumbnailServiceProxy serviceProxy = SPFarm.Local.ServiceProxies.GetValue<ThumbnailServiceProxy>();
                if (serviceProxy == null)
                {
                    serviceProxy = new ThumbnailServiceProxy(SPFarm.Local);
                    serviceProxy.Update(true);

                    ULS.Information(ULS.LogCategory.EventReceiver, "Application service proxy installed.");
                }
                else
                {
                    ULS.Information(ULS.LogCategory.EventReceiver, "Application service proxy found.");
                }

                // Instance
                if (service.Instances.Count == 0)
                {
                    // An instance is created only on the local server, and only when the service
                    // has no instance at all.
                    ThumbnailServiceInstance instance = new ThumbnailServiceInstance(SPServer.Local, service);
                    instance.Update(true);

                    ULS.Information(ULS.LogCategory.EventReceiver, "Application service instance installed.");
                }
                else
                {
                    ULS.Information(ULS.LogCategory.EventReceiver, "Application service instance found.");
                }

                // Runs after the service, proxy and instance exist, because the default
                // application is created against this service.
                CreateDefaultApplication(service);

                ULS.Information(ULS.LogCategory.EventReceiver, "Copying admin resources");
                CopyAdminResources();
            }
            catch (Exception e)
            {
                // Also reached when resource copying fails after the default application was
                // created, so that application is removed as well.
                ULS.Error(ULS.LogCategory.EventReceiver, e);

                // Removes every object of these types found in the farm, including any found
                // rather than created above.
                DeleteAllInstances();

                ULS.Information(ULS.LogCategory.EventReceiver, "Unregistering logger service.");
                ULS.Unregister();

                throw;
            }
        }

        /// <summary>
        /// For each central administration web application and each of its IIS zones, copies every
        /// file that matches the mask from the config folder, overwriting existing copies. A zone
        /// is skipped when its App_GlobalResources folder is missing, and the source folder is
        /// checked per zone, so if it is absent every zone is skipped with a log line.
        /// </summary>
        private void CopyAdminResources()
        {
            foreach (SPWebApplication webApplication in SPWebService.AdministrationService.WebApplications)
            {
                ULS.Medium(ULS.LogCategory.EventReceiver, string.Format("Copying admin resources for {0} web application", webApplication.Name));
                foreach (var zone in webApplication.IisSettings.Keys)
                {
                    //Resource path is defined by web application's folder path
                    string resourcePath = string.Format(@"{0}\App_GlobalResources", webApplication.GetIisSettingsWithFallback(zone).Path);
                    if (!Directory.Exists(resourcePath))
                    {
                        ULS.Medium(ULS.LogCategory.EventReceiver, string.Format("Directory {0} not exists", resourcePath));
                        continue;
                    }

                    if (!Directory.Exists(Consts.AdminResourcesConfigPath))
                    {
                        ULS.Medium(ULS.LogCategory.EventReceiver, string.Format("Directory {0} not exists", Consts.AdminResourcesConfigPath));
                        continue;
                    }

                    var resourceFiles = Directory.GetFiles(Consts.AdminResourcesConfigPath, Consts.AdminResourcesMask);
                    foreach (string resourceFile in resourceFiles)
                    {
                        ULS.Medium(ULS.LogCategory.EventReceiver, string.Format("Copying {0} to {1}", resourceFile, resourcePath));
                        // TrimEnd plus a single backslash ensures exactly one separator, so
                        // "...\App_GlobalResources\" and "...\App_GlobalResources" both yield
                        // "...\App_GlobalResources\name.resx"; overwrite lets a reinstall replace
                        // older files.
                        File.Copy(resourceFile, Path.Combine(resourcePath.TrimEnd('\\') + "\\", Path.GetFileName(resourceFile)), true);
                    }
                }
            }
        }

        /// <summary>
        /// Tears down in the same way as the install rollback, then unregisters the logger last so
        /// the teardown itself is logged.
        /// </summary>
        public override void FeatureUninstalling(SPFeatureReceiverProperties properties)
        {
            DeleteAllInstances();

            ULS.Information(ULS.LogCategory.EventReceiver, "Unregistering logger service.");
            ULS.Unregister();
        }

        /// <summary>
        /// Only provisions objects that already exist; nothing is created here.
        /// </summary>
        public override void FeatureActivated(SPFeatureReceiverProperties properties)
        {
            ProvisionApplications();
        }

        /// <summary>
        /// Unprovisions only; the objects stay in the farm for a later activation.
        /// </summary>
        public override void FeatureDeactivating(SPFeatureReceiverProperties properties)
        {
            UnprovisionApplications();
        }

        /// <summary>
        /// Returns early when an application with the default name exists. Otherwise it creates one
        /// on the shared application pool together with its proxy, logs any failure, and wraps it
        /// in an SPException that names the service type and keeps the original as the inner
        /// exception.
        /// </summary>
        private void CreateDefaultApplication(ThumbnailService service)
        {
            if (service == null)
            {
                throw new ArgumentNullException("service");
            }

            try
            {
                // Don't create the default application if it already exists
                if (ThumbnailServiceApplication.GetApplicationByName(Consts.DefaultApplicationName) != null)
                {
                    return;
                }

                ULS.Information(ULS.LogCategory.EventReceiver, "Creating default application.");

                var app = ThumbnailServiceApplication.Create(Consts.DefaultApplicationName, service, ThumbnailServiceApplication.GetOrCreateApplicationPool(), true);
                ThumbnailServiceApplicationProxy.Create(app, true);
            }
            catch (Exception e)
            {
                ULS.Error(ULS.LogCategory.General, e);

                throw new SPException(string.Format("Error while creating {0} application.", Consts.ServiceTypeName), e);
            }
        }

        private void UnprovisionApplications()
        {
            var service = SPFarm.Local.Services.GetValue<ThumbnailService>();
            if (service == null)
            {
                return;
            }

            // Within each application's proxy group, only thumbnail proxies are unprovisioned and
            // other proxy types are left alone; the proxies go before the application itself.
            foreach (var application in service.Applications.Where(application => application != null))
            {
                foreach (var proxy in application.ServiceApplicationProxyGroup.Proxies.Where(p => p is ThumbnailServiceApplicationProxy))
                {
                    proxy.Unprovision(false);
                }

                application.Unprovision(false);
                ULS.Information(ULS.LogCategory.EventReceiver, string.Format("Application instance {0} unprovisioned", application.Name));
            }

            // Service instances are unprovisioned after all applications.
            foreach (SPServiceInstance serviceInstance in service.Instances.Where(i => i != null))
            {
                serviceInstance.Unprovision();
                ULS.Information(ULS.LogCategory.EventReceiver, string.Format("Service instance {0} unprovisioned", serviceInstance.Name));
            }
        }

        private void ProvisionApplications()
        {
            ThumbnailService service = SPFarm.Local.Services.GetValue<ThumbnailService>();
            if (service == null)
            {
                return;
            }

            // Uses the same order as UnprovisionApplications: proxies, then the application, then
            // the service instances.
            foreach (var application in service.Applications.Where(application => application != null))
            {
                foreach (var proxy in application.ServiceApplicationProxyGroup.Proxies.Where(p => p is ThumbnailServiceApplicationProxy))
                {
                    proxy.Provision();
                }

                application.Provision();
                ULS.Information(ULS.LogCategory.EventReceiver, string.Format("Application instance {0} provisioned", application.Name));
            }

            foreach (SPServiceInstance serviceInstance in service.Instances.Where(i => i != null))
            {
                serviceInstance.Provision();
                ULS.Information(ULS.LogCategory.EventReceiver, string.Format("Service instance {0} provisioned", serviceInstance.Name));
            }
        }

        private void DeleteAllInstances()
        {
            ThumbnailServiceProxy serviceProxy;
            // Fetching the proxy again after each removal, instead of enumerating ServiceProxies,
            // avoids changing the collection while walking it. The loop ends only when no proxy of
            // this type is left.
            while ((serviceProxy = SPFarm.Local.ServiceProxies.GetValue<ThumbnailServiceProxy>()) != null)
            {
                serviceProxy.Unprovision();
                SPFarm.Local.ServiceProxies.Remove(serviceProxy.Id);
            }
            ULS.Information(ULS.LogCategory.EventReceiver, "All application service proxies uninstalled.");

            ThumbnailService service = SPFarm.Local.Services.GetValue<ThumbnailService>();
            if (service != null)
            {
                foreach (var application in service.Applications.Where(application => application != null))
                {
                    // Each application is unprovisioned before it is deleted; instances follow the
                    // same pattern, and the service itself is removed from the farm last.
                    application.Unprovision();
                    application.Delete();
                    ULS.Information(ULS.LogCategory.EventReceiver, string.Format("Application instance {0} uninstalled", application.Name));
                }

                foreach (SPServiceInstance serviceInstance in service.Instances.Where(i => i != null))
                {
                    serviceInstance.Unprovision();
                    serviceInstance.Delete();
                    ULS.Information(ULS.LogCategory.EventReceiver, string.Format("Service instance {0} uninstalled", serviceInstance.Name));
                }
                SPFarm.Local.Services.Remove(service.Id);
            }

            // Runs even when no service was found, so the shared pool is removed in every case.
            ThumbnailServiceApplication.DeleteApplicationPool();

            ULS.Information(ULS.LogCategory.EventReceiver, "Application service uninstalled.");
        }
    }
}
