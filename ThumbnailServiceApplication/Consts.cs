using System;
using System.IO;
using System.Web;
using Microsoft.SharePoint.Utilities;

namespace ThumbnailServiceApplication
{
    /// <summary>
    ///     Provides various HarePoint Document Thumbnails product constants.
    /// </summary>
    // ReSharper disable once CheckNamespace
    public static class Consts
    {
        #region Feature-related constants

        /// <summary>
        ///     Gets the service folder name.
        /// </summary>
        public const string ServiceFolderName = "ThumbnailService";

        /// <summary>
        ///     Gets the service file name.
        /// </summary>
        public const string ServiceFileName = "ThumbnailService.svc";

        /// <summary>
        ///     Gets the product Id of the solution.
        /// </summary>
        public const string ProductId = "HWE";

        /// <summary>
        ///     Version of HarePoint Document Thumbnailer.
        /// </summary>
        public const string ApplicationVersionString = "1.2.2371.980";
        
        /// <summary>
        ///     Name of the page with thumbnail service application creation settings.
        /// </summary>
        public const string CreatePageName = "Create2013.aspx";

        /// <summary>
        ///     Name of the page with thumbnail service application settings management.
        /// </summary>
        public const string ManagePageName = "Manage2013.aspx";

        /// <summary>
        ///     Gets the log area name of ULS logging.
        /// </summary>
        public const string ULSLogArea = "HarePoint Thumbnailer";

        /// <summary>
        ///     Name of the service application pool.
        /// </summary>
        public const string ApplicationPoolName = "HarePointDocumentThumbnailServiceAppPool";

        /// <summary>
        ///     Mask to get admin resources.
        /// </summary>
        public const string AdminResourcesMask = "HarepointThumbnailServiceResources*.resx";

        /// <summary>
        ///     Gets the path to web.config binary folder.
        /// </summary>
        /// <returns>Path to web.config binary folder.</returns>
        internal static string GetBinPath()
        {
            // The hive number 15 pins this to the versioned setup folder, so the result is the
            // "bin\ThumbnailService" folder under that hive.
            return SPUtility.GetVersionedGenericSetupPath(string.Format("bin\\{0}",
                ServiceFolderName), 15);
        }

        /// <summary>
        ///     Gets the path to images folder.
        /// </summary>
        /// <returns>Path to images folder.</returns>
        internal static string GetImagesPath()
        {
            // Combines the versioned TEMPLATE folder with "images\ThumbnailService"; this is the
            // disk location behind ImagesRelativeUrl.
            return Path.Combine(SPUtility.GetVersionedGenericSetupPath("TEMPLATE",
                15),
                string.Format("images\\{0}", ServiceFolderName));
        }

        /// <summary>
        /// Gets the localized string.
        /// </summary>
        /// <param name="source">The source.</param>
        /// <returns>
        /// Localized string.
        /// </returns>
        public static string GetLocalizedString(string source)
        {
            // Reads from the App_GlobalResources file of the current web application, so it needs
            // an HttpContext. The cast yields null when the key is not found.
            return (string)HttpContext.GetGlobalResourceObject("HarepointThumbnailServiceResources", source);
        }
        #endregion

        #region Service constants

        /// <summary>
        ///     Service type name.
        /// </summary>
        public static string ServiceTypeName = EmbeddedResources.HarepointThumbnailServiceResources.Service_ServiceTypeName;

        /// <summary>
        ///     Service display name.
        /// </summary>
        public static string ServiceDisplayName = EmbeddedResources.HarepointThumbnailServiceResources.Service_ServiceDisplayName;

        /// <summary>
        ///     Service type description.
        /// </summary>
        public static string ServiceTypeDescription = EmbeddedResources.HarepointThumbnailServiceResources.Service_ServiceTypeDescription;

        /// <summary>
        ///     Application type name.
        /// </summary>
        public static string ApplicationTypeName = EmbeddedResources.HarepointThumbnailServiceResources.Service_ApplicationTypeName;

        /// <summary>
        ///     Default application name.
        /// </summary>
        public static string DefaultApplicationName = EmbeddedResources.HarepointThumbnailServiceResources.Service_DefaultApplicationName;

        /// <summary>
        ///     Default application identifier.
        /// </summary>
        public static readonly Guid DefaultApplicationId = new Guid("38951C85-8D9C-4675-BBF6-3C1CF1199763");

        /// <summary>
        ///     Application installation path.
        /// </summary>
        public static readonly string ApplicationInstallPath = string.Format("WebServices\\{0}", ServiceFolderName);

        /// <summary>
        ///     Application virtualh path.
        /// </summary>
        public static readonly string ApplicationVirtualPath = ServiceFileName;

        /// <summary>
        ///     Application class identifier.
        /// </summary>
        public static readonly Guid ApplicationClassId = new Guid("B2A1E09C-A4E6-46F5-86E1-68331318E220");
        #endregion

        #region Proxy constants

        /// <summary>
        ///     Proxy type name.
        /// </summary>
        public static string ProxyTypeName = EmbeddedResources.HarepointThumbnailServiceResources.Service_ProxyTypeName;

        /// <summary>
        ///     Proxy type description.
        /// </summary>
        public static string ProxyTypeDescription = EmbeddedResources.HarepointThumbnailServiceResources.Service_ProxyTypeDescription;

        #endregion

        /// <summary>
        /// Served URL of the images folder; the "15" segment must match the hive number used in
        /// GetImagesPath.
        /// </summary>
        internal static readonly string ImagesRelativeUrl = String.Format("/_layouts/15/images/{0}/", ServiceFolderName);

        /// <summary>
        ///     Enable thumbnails site feature unique identifier.
        /// </summary>
        internal static readonly Guid EnableThumbnailsSiteFeatureGuid = new Guid("69279e14-7205-43f0-8b2a-398d308eee94");

        /// <summary>
        ///     Enable thumbnails farm solution unique identifier.
        /// </summary>
        internal static readonly Guid SoultionGuid = new Guid("7ef2ba4c-6530-4340-b19b-6f4f35cf5dd4");

        /// <summary>
        ///     Path to farm resources.
        /// </summary>
        public static readonly string AdminResourcesConfigPath = SPUtility.GetVersionedGenericSetupPath(@"Config\AdminResources", 15);
    }
}
