/*
 * Client-side entry to the thumbnail contract, bound to one SPServiceContext. Every call resolves
 * the context's default thumbnail proxy afresh and forwards to it. The constructor checks only
 * that the context is not null, so a missing proxy shows up at the first call, as a ULS warning
 * followed by an InvalidOperationException.
 */
using System;
using Microsoft.SharePoint;
using ThumbnailServiceCommon;

namespace ThumbnailServiceApplication
{
    /// <summary>
    /// Calls the thumbnail service through the default application proxy of a service context.
    /// </summary>
    public class ThumbnailServiceClient : IThumbnailServiceContract
    {
        public ThumbnailServiceClient(SPServiceContext serviceContext)
        {
            if (serviceContext == null)
            {
                throw new ArgumentNullException("serviceContext");
            }

            ServiceContext = serviceContext;
        }

        public SPServiceContext ServiceContext { get; private set; }

        /// <summary>
        /// Throws when the context's proxy group has no thumbnail application proxy.
        /// </summary>
        private ThumbnailServiceApplicationProxy Proxy
        {
            get
            {
                // The as cast yields null both when the context has no default proxy of this type
                // and when the object is of another type.
                var proxy = ServiceContext.GetDefaultProxy(typeof(ThumbnailServiceApplicationProxy)) as ThumbnailServiceApplicationProxy;
                if (proxy == null)
                {
                    ULS.Warning(ULS.LogCategory.Client, "No thumbnail service application proxy in the service context.");
                    throw new InvalidOperationException("No thumbnail service application proxy in the service context.");
                }

                return proxy;
            }
        }

        /// <summary>
        /// Each method resolves the proxy again, so IsThumbnailAvailable followed by GetThumbnails
        /// does two lookups, and a proxy added or removed between calls is seen.
        /// </summary>
        public Thumbnail[] GetThumbnails(string documentUrl)
        {
            return Proxy.GetThumbnails(documentUrl);
        }

        public Thumbnail[] GetThumbnails(string documentUrl, ThumbnailSettings options)
        {
            return Proxy.GetThumbnails(documentUrl, options);
        }

        public bool IsThumbnailAvailable(string documentUrl)
        {
            return Proxy.IsThumbnailAvailable(documentUrl);
        }

        public bool UpdateOOConnectionStatus()
        {
            return Proxy.UpdateOOConnectionStatus();
        }

        public ThumbnailSettings GetDefaultSettings()
        {
            return Proxy.GetDefaultSettings();
        }
    }
}
