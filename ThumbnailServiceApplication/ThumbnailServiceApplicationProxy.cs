/*
 * Application proxy that SharePoint persists. It stores only the Id of its service application and
 * forwards each contract call to the application found by that Id at call time. Create builds the
 * proxy through the application's service, stores and provisions it, and can add it to the farm's
 * default proxy group. Because the lookup happens on every call, a deleted application surfaces as
 * an InvalidOperationException from each call, not when the proxy is loaded.
 */
using System;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using ThumbnailServiceCommon;

namespace ThumbnailServiceApplication
{
    /// <summary>
    /// Connects web applications to one thumbnail service application; calls go to that
    /// application in the farm.
    /// </summary>
    public class ThumbnailServiceApplicationProxy : SPServiceApplicationProxy, IThumbnailServiceContract
    {
        /// <summary>
        /// The Persisted attribute makes SharePoint save this field with the proxy in the
        /// configuration store. Only the Id is kept, not an object reference.
        /// </summary>
        [Persisted]
        private Guid m_applicationId;

        /// <summary>
        /// SharePoint needs a parameterless constructor to recreate persisted objects when it loads
        /// them.
        /// </summary>
        public ThumbnailServiceApplicationProxy()
        {
        }

        public ThumbnailServiceApplicationProxy(string name, ThumbnailServiceProxy serviceProxy, ThumbnailServiceApplication application)
            : base(name, serviceProxy)
        {
            // The base constructor has already run with the name and service proxy by the time
            // this check throws.
            if (application == null)
            {
                throw new ArgumentNullException("application");
            }

            m_applicationId = application.Id;
        }

        /// <summary>
        /// Creates, stores and provisions the proxy of an application; a default proxy joins the
        /// farm's default proxy group, which web applications use.
        /// </summary>
        public static ThumbnailServiceApplicationProxy Create(ThumbnailServiceApplication application, bool isDefault)
        {
            if (application == null)
            {
                throw new ArgumentNullException("application");
            }

            // The cast throws InvalidCastException when the application's service is not a
            // ThumbnailService.
            var service = (ThumbnailService)application.Service;
            var proxy = (ThumbnailServiceApplicationProxy)service.CreateProxy(application.Name, true, application, null);
            // The proxy is stored before it is provisioned and before it can join a group.
            proxy.Update(true);
            proxy.Provision();
            ULS.Information(ULS.LogCategory.AppProxy, string.Format("Application proxy {0} created.", proxy.Name));

            if (isDefault)
            {
                SPServiceApplicationProxyGroup group = SPServiceApplicationProxyGroup.Default;
                group.Add(proxy);
                // Update stores the group's changed membership.
                group.Update();
                ULS.Information(ULS.LogCategory.AppProxy, string.Format("Application proxy {0} added to the default proxy group.", proxy.Name));
            }

            return proxy;
        }

        public override string TypeName
        {
            get { return Consts.ProxyTypeName; }
        }

        /// <summary>
        /// The application this proxy connects to; throws when it is gone.
        /// </summary>
        public ThumbnailServiceApplication ServiceApplication
        {
            get
            {
                // This lookup runs on each access, so every forwarded call below does one lookup
                // and then the call.
                var application = ThumbnailServiceApplication.GetApplicationById(m_applicationId);
                if (application == null)
                {
                    throw new InvalidOperationException(string.Format("Thumbnail application with ID:{0} was not found.", m_applicationId));
                }

                return application;
            }
        }

        /// <summary>
        /// The contract methods pass straight through, and any exception from the lookup or the
        /// application reaches the caller unchanged.
        /// </summary>
        public Thumbnail[] GetThumbnails(string documentUrl)
        {
            return ServiceApplication.GetThumbnails(documentUrl);
        }

        public Thumbnail[] GetThumbnails(string documentUrl, ThumbnailSettings options)
        {
            return ServiceApplication.GetThumbnails(documentUrl, options);
        }

        public bool IsThumbnailAvailable(string documentUrl)
        {
            return ServiceApplication.IsThumbnailAvailable(documentUrl);
        }

        public bool UpdateOOConnectionStatus()
        {
            return ServiceApplication.UpdateOOConnectionStatus();
        }

        public ThumbnailSettings GetDefaultSettings()
        {
            return ServiceApplication.GetDefaultSettings();
        }
    }
}
