/*
 * Creates thumbnail service applications and their proxies in a SharePoint farm, and serves
 * thumbnail requests by handing a document to an out-of-process worker. ThumbnailService checks
 * types and looks up or builds applications and proxies through the farm's persisted-object store.
 * For each request, ThumbnailServiceApplication checks arguments and the license, makes a
 * GUID-named temp directory, saves the SharePoint file there and calls
 * ThumbnailWorkerClient.ExecuteByWorker, then deletes the directory. Settings live in the
 * persisted m_settings dictionary, read and written through the ApplicationSettings wrapper and
 * stored either raw or as XML strings. Each save goes through the Update override, which first
 * demands Central Administration write access. A single shared IIS application pool is found or
 * created through non-public SharePoint methods called by reflection.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Permissions;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using global::ThumbnailServiceApplication.ThumbnailWorker;
using global::ThumbnailServiceApplication.Licensing;
using global::ThumbnailServiceApplication.Settings;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Administration.AccessControl;
using Microsoft.SharePoint.Security;
using Microsoft.SharePoint.Utilities;
using Microsoft.Web.Administration;
using ThumbnailServiceCommon;
using ThumbnailServiceCommon.ThumbnailWorker;

namespace ThumbnailServiceApplication
{
    /// <summary>
    /// Represents the SharePoint Thumbnail Service
    /// </summary>
    public class ThumbnailService : SPIisWebService, IServiceAdministration
    {
        /// <summary>
        /// Default constructor
        /// </summary>
        public ThumbnailService()
        {
        }

        /// <summary>
        /// The constructor for setting up the SPPersistedObject
        /// </summary>
        /// <param name="farm">The farm that this service is deployed in</param>
        public ThumbnailService(SPFarm farm)
            : base(farm)
        {
        }

        /// <summary>
        /// Creates a new instance of the specified service application.
        /// </summary>
        /// <param name="name">The name of a service application instance.</param>
        /// <param name="serviceApplicationType">Type of the service application.</param>
        /// <param name="provisioningContext">Data used by a service application to create or upgrade an instance of the service application.</param>
        /// <returns>The newly created instance of the service application.</returns>
        public SPServiceApplication CreateApplication(string name, Type serviceApplicationType,
                                                      SPServiceProvisioningContext provisioningContext)
        {
            // The type check is exact equality, so a subclass of ThumbnailServiceApplication is
            // also refused with NotSupportedException.
            if (serviceApplicationType != typeof(ThumbnailServiceApplication))
            {
                throw new NotSupportedException();
            }

            if (provisioningContext == null)
            {
                throw new ArgumentNullException("provisioningContext");
            }

            // The lookup is scoped to this service's Id as parent. When nothing is found, the
            // as-cast yields null and control falls to Create, which builds a non-default
            // application in the provisioning context's pool.
            return Farm.GetObject(name, Id, serviceApplicationType) as ThumbnailServiceApplication ??
                ThumbnailServiceApplication.Create(name, this, provisioningContext.IisWebServiceApplicationPool, false);
        }

        /// <summary>
        /// Unlike the static Create, this path does no null checks on the pool, does not set
        /// Settings.LicenseInfo, and adds the https endpoint without the "secure" relative address.
        /// </summary>
        internal ThumbnailServiceApplication
            CreateApplication(string name, bool checkIfExist, SPIisWebServiceApplicationPool applicationPool)
        {
            // The lookup runs before the empty-name fallback. With checkIfExist true, a null or
            // empty name throws ArgumentException from GetApplicationByName instead of getting
            // a generated name.
            if (checkIfExist)
            {
                var app = GetApplicationByName(name);

                if (app != null)
                {
                    return app;
                }
            }

            if (string.IsNullOrEmpty(name))
            {
                // The "N" format drops hyphens, so the generated name is the prefix followed by 32
                // hex digits.
                name = "ThumbnailServiceApplication_" + Guid.NewGuid().ToString("N");
            }

            var application = new ThumbnailServiceApplication(name, this, applicationPool);

            ULS.Information(ULS.LogCategory.AppService, "Web service application created.");

            // The application is stored before its endpoints are added. Because this calls the
            // Update override, a caller without Central Administration write access gets an
            // exception before any endpoint exists.
            application.Update();

            ULS.Information(ULS.LogCategory.AppService, "Web service application committed to database.");

            application.AddServiceEndpoint("http", SPIisWebServiceBindingType.Http);
            application.AddServiceEndpoint("https", SPIisWebServiceBindingType.Https);

            ULS.Information(ULS.LogCategory.AppService, "Service end-points added.");

            return application;
        }

        /// <summary>
        /// Create a SPServiceApplicationProxy instance by providing a specific SPService Object referencing a thumbnail service application instance.  
        /// </summary>
        /// <param name="name">The name of the proxy set.</param>
        /// <param name="serviceApplication">The service application instance to wrap in a proxy.</param>
        /// <param name="provisioningContext">Data used by a service application to create or upgrade an instance of the service application.</param>
        /// <returns>SPServiceApplicationProxy</returns>
        public SPServiceApplicationProxy CreateProxy(string name, SPServiceApplication serviceApplication, SPServiceProvisioningContext provisioningContext)
        {
            // The null check comes before the type check, so a null argument reports
            // ArgumentNullException rather than NotSupportedException.
            if (serviceApplication == null)
            {
                throw new ArgumentNullException("serviceApplication");
            }

            if (serviceApplication.GetType() != typeof(ThumbnailServiceApplication))
            {
                throw new NotSupportedException();
            }

            // The farm-wide service proxy is stored under an empty name. Unlike the overload below,
            // a missing proxy is not created here, and the caller gets InvalidOperationException.
            var serviceProxy = (ThumbnailServiceProxy)this.Farm.GetObject(string.Empty, this.Farm.Id, typeof(ThumbnailServiceProxy));
            if (serviceProxy == null)
            {
                ULS.Medium(ULS.LogCategory.AppService, "ThumbnailServiceProxy does not exist in the farm.");
                throw new InvalidOperationException("ThumbnailServiceProxy does not exist in the farm.");
            }

            // An application proxy that already has this name is returned unchanged. Otherwise a
            // new one is constructed under the farm proxy, and no Update call is made on it here.
            return serviceProxy.ApplicationProxies.GetValue<ThumbnailServiceApplicationProxy>(name) ??
                   new ThumbnailServiceApplicationProxy(name, serviceProxy, (ThumbnailServiceApplication)serviceApplication);
        }

        /// <summary>
        /// Unlike the overload above, this one creates and stores the farm-wide
        /// ThumbnailServiceProxy when it is missing. It searches for an existing application proxy
        /// only when checkIfExist is true; with false a new proxy is constructed even if the name
        /// is taken. provisioningContext is not read.
        /// </summary>
        public SPServiceApplicationProxy CreateProxy(string name, bool checkIfExist, SPServiceApplication serviceApplication, SPServiceProvisioningContext provisioningContext)
        {
            if (null == serviceApplication)
            {
                throw new ArgumentNullException("serviceApplication");
            }

            if (!ValidateType(serviceApplication.GetType()))
            {
                throw new NotSupportedException();
            }

            ThumbnailServiceProxy serviceProxy = (ThumbnailServiceProxy)Farm.GetObject(string.Empty, Farm.Id, typeof(ThumbnailServiceProxy));

            if (serviceProxy == null)
            {
                serviceProxy = new ThumbnailServiceProxy(Farm);
                // The new farm proxy is saved right away so that the application proxy built below
                // has a stored parent.
                serviceProxy.Update(true);
            }

            if (checkIfExist)
            {
                ThumbnailServiceApplicationProxy proxy = serviceProxy.ApplicationProxies.GetValue<ThumbnailServiceApplicationProxy>(name);

                if (proxy != null)
                {
                    return proxy;
                }
            }

            return new ThumbnailServiceApplicationProxy(name, serviceProxy, (ThumbnailServiceApplication)serviceApplication);
        }

        /// <summary>
        /// Returns true only for the exact ThumbnailServiceApplication type. A null type or any
        /// other type is logged at Medium level and returns false, which the caller turns into
        /// NotSupportedException.
        /// </summary>
        private static bool ValidateType(Type type)
        {
            if (type != null && type == typeof(ThumbnailServiceApplication))
            {
                return true;
            }

            ULS.Medium(ULS.LogCategory.AppService, "Only applications of type ThumbnailService are supported by the Printing Service.");
            return false;
        }

        /// <summary>
        /// Gets the type description of the application.
        /// </summary>
        /// <param name="serviceApplicationType">Type of the serviceapplication.</param>
        /// <returns>SPPersistedTypeDescription</returns>
        public SPPersistedTypeDescription GetApplicationTypeDescription(Type serviceApplicationType)
        {
            if (serviceApplicationType != typeof(ThumbnailServiceApplication))
            {
                throw new NotSupportedException();
            }
            // The name and description come from Consts, so every call returns the same
            // description.
            return new SPPersistedTypeDescription(Consts.ServiceTypeName, Consts.ServiceTypeDescription);
        }

        /// <summary>
        /// Gets the types of the applications.
        /// </summary>
        /// <returns>Type[]</returns>
        public Type[] GetApplicationTypes()
        {
            return new Type[] { typeof(ThumbnailServiceApplication) };
        }

        /// <summary>
        /// Gets the access link to create new sevice application.
        /// </summary>
        /// <param name="serviceApplicationType">Type of the serviceapplication.</param>
        /// <returns>SPAdministrationLink</returns>
        public override SPAdministrationLink GetCreateApplicationLink(Type serviceApplicationType)
        {
            // serviceApplicationType is not read. Every type gets the same Central Administration
            // page, built as "/_admin/" + folder + "/" + page.
            return new SPAdministrationLink(string.Format("/_admin/{0}/{1}", Consts.ServiceFolderName, Consts.CreatePageName));
        }

        #region Properties
        /// <summary>
        /// Gets the local farm.
        /// </summary>
        /// <value>The local farm.</value>
        private static SPFarm LocalFarm
        {
            get
            {
                SPFarm farm = SPFarm.Local;

                if (farm == null)
                {
                    // the farm is not available for whatever reason (perhaps it has been deleted, or connected to another db) 
                    // but the user still has the old bits - oh well. throw an invalid operation exception.
                    throw new InvalidOperationException(
                        "The SharePoint farm has not been provisioned properly.");
                }

                return farm;
            }
        }

        /// <summary>
        /// Provides access to the singleton instance, no matter if it is registered to the config database or not.
        /// </summary>
        public static ThumbnailService Local
        {
            get
            {
                // Neither this getter nor LocalFarm ever returns null; a missing farm, service
                // collection or service ends in InvalidOperationException, so the static lookups
                // further down throw rather than return null in those cases.
                SPServiceCollection services = LocalFarm.Services;

                if (services == null)
                {
                    throw new InvalidOperationException("The SharePoint farm has not been provisioned properly.");
                }

                // With no name argument, GetValue picks the service by type alone.
                ThumbnailService service = services.GetValue<ThumbnailService>();

                if (service == null)
                {
                    throw new InvalidOperationException(
                        "The ThumbnailService has not been properly registered with the config DB.");
                }

                return service;
            }
        }
        #endregion

        internal ThumbnailServiceApplication GetApplicationById(Guid applicationId)
        {
            // Returns null when no application with this Id is registered under this service.
            return this.Applications.GetValue<ThumbnailServiceApplication>(applicationId);
        }

        internal ThumbnailServiceApplication GetApplicationByName(string applicationName)
        {
            // Empty names are refused here. This is why CreateApplication with checkIfExist true
            // cannot reach its generated-name fallback.
            if (string.IsNullOrEmpty(applicationName))
            {
                throw new ArgumentException("applicationName is null or empty");
            }

            return this.Applications.GetValue<ThumbnailServiceApplication>(applicationName);
        }
    }

    /// <summary>
    /// Persisted service application. It holds its settings in a dictionary stored with the object,
    /// exposes them through ApplicationSettings, and runs thumbnail work through
    /// ThumbnailWorkerClient.
    /// </summary>
    public class ThumbnailServiceApplication : SPIisWebServiceApplication, IThumbnailServiceContract
    {
        internal enum OpenOfficeConnetionStatus
        {
            Unknown,
            Available,
            NotAvailable
        }
        #region Fields

        /// <summary>
        /// Stored with the application. It stays at Unknown, the enum's zero value, until
        /// UpdateOOConnectionStatus records a result.
        /// </summary>
        [Persisted]
        internal OpenOfficeConnetionStatus OOConnectionStatus;

		
        /// <summary>
        /// Keys are compared ignoring case under the current culture, so "Width" and "width" share
        /// one entry. Values are raw objects or XML strings, so a reader must pass the same
        /// deserialize flag that the writer used for serialize.
        /// </summary>
        [Persisted]
        private readonly Dictionary<string, object> m_settings;
        #endregion

        #region Contructors
        /// <summary>
        /// The parameterless constructor is what SharePoint uses when it loads the object from the
        /// configuration database. It still creates the dictionary and the Settings wrapper, so a
        /// new instance never has them null.
        /// </summary>
        public ThumbnailServiceApplication()
        {
            m_settings = new Dictionary<string, object>(StringComparer.CurrentCultureIgnoreCase);
            Settings = new ApplicationSettings(this);
        }

        internal ThumbnailServiceApplication(string name, ThumbnailService service, SPIisWebServiceApplicationPool appPool)
            : base(name, service, appPool)
        {
            m_settings = new Dictionary<string, object>(StringComparer.CurrentCultureIgnoreCase);
            Settings = new ApplicationSettings(this);
        }

        /// <summary>
        /// Create a new application.
        /// </summary>
        /// <param name="name">The name of the service application.</param>
        /// <param name="service">The setvice</param>
        /// <param name="appPool">The application pool.</param>
        /// <param name="isDefault">True if this instance is the default thumbnail service.</param>
        /// <returns>ThumbnailServiceApplication.</returns>
        public static ThumbnailServiceApplication Create(string name, ThumbnailService service, SPIisWebServiceApplicationPool appPool, bool isDefault)
        {
            // Only null is refused. An empty name passes through, unlike the internal
            // CreateApplication, which generates a name in that case.
            if (name == null)
            {
                throw new ArgumentNullException("name");
            }

            if (service == null)
            {
                throw new ArgumentNullException("service");
            }

            if (appPool == null)
            {
                throw new ArgumentNullException("appPool");
            }

            var application = new ThumbnailServiceApplication(name, service, appPool);

            ULS.Information(ULS.LogCategory.Application, "Web service application created.");

            if (isDefault)
            {
                // The fixed Id is set before Update so that the object is stored under that Id
                // rather than a generated one.
                application.Id = Consts.DefaultApplicationId;
            }

            // Storing the object first gives it its config-database identity before the license
            // setting and the endpoints are attached to it.
            application.Update();     

            // The trial is counted from the installation time stored here.
            application.Settings.LicenseInfo = new LicenseInfo();

            ULS.Information(ULS.LogCategory.Application, "Web service application committed to database.");

            application.AddServiceEndpoint("http", SPIisWebServiceBindingType.Http);
            // The https endpoint gets the relative address "secure", which keeps its address apart
            // from the http endpoint.
            application.AddServiceEndpoint("https", SPIisWebServiceBindingType.Https, "secure");

            ULS.Information(ULS.LogCategory.Application, "Service end-points added.");

            return application;
        }
        #endregion

        #region Overrides
        protected override string DefaultEndpointName
        {
            get
            {
                // Matches the name of the http endpoint that both creation paths add.
                return @"http";
            }
        }

        public override string TypeName
        {
            get { return Consts.ApplicationTypeName; }
        }

        protected override string InstallPath
        {
            get
            {
                return SPUtility.GetGenericSetupPath(Consts.ApplicationInstallPath);
            }
        }

        protected override string VirtualPath
        {
            get { return Consts.ApplicationVirtualPath; }
        }

        public override Guid ApplicationClassId
        {
            get { return Consts.ApplicationClassId; }
        }

        public override Version ApplicationVersion
        {
            // The version string is parsed on every access, so a malformed Consts value throws
            // here each time.
            get { return new Version(Consts.ApplicationVersionString); }
        }

        public override SPAdministrationLink ManageLink
        {
            get
            {
                // The Id is appended with Guid's default format, hyphens included, e.g.
                // "...?Id=xxxxxxxx-xxxx-xxxx-xxxx-xxxxxxxxxxxx".
                return new SPAdministrationLink(string.Format("/_admin/{0}/{1}?Id={2}", Consts.ServiceFolderName, Consts.ManagePageName, this.Id));
            }
        }
        #endregion
        #region Public methods

        public Thumbnail[] GetThumbnails(string documentUrl)
        {
            // Uses the stored default thumbnail settings from ApplicationSettings.
            return GetThumbnails(documentUrl, Settings.GetThumbnailSettings());
        }

        public Thumbnail[] GetThumbnails(string documentUrl, ThumbnailSettings options)
        {
            // Parameters checking
            if (string.IsNullOrEmpty(documentUrl))
            {
                throw new ArgumentException("documentUrl is null or empty");
            }

            if (options == null)
            {
                throw new ArgumentNullException("options");
            }

            // Check licensing for this application
            CheckLicensing();

            // Reached only after CheckLicensing returned, so a license violation creates no temp
            // directory and opens no site.
            ULS.Medium(ULS.LogCategory.Application, string.Format("Getting thumbnails for: {0}", documentUrl));
            // Get temporary directory for file working
            string tempFilesPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

            // Clean-up our working directory on process exit (or abort)
            var cleanUpAction = new Action(() =>
            {
                // The directory name is a new GUID under the system temp path, so concurrent
                // requests never share a folder. The recursive delete removes the saved document
                // and any worker output, and the Exists check makes the delegate a no-op when the
                // directory was never created.
                if (Directory.Exists(tempFilesPath))
                {
                    Directory.Delete(tempFilesPath, true);
                    ULS.Medium(ULS.LogCategory.Application, string.Format("Working directory: {0} released", tempFilesPath));
                }
            }).ExecuteWithTries(120,500);

            try
            {
                // Create tempory directory if not exists
                if (!Directory.Exists(tempFilesPath))
                {
                    // Directory.CreateDirectory also creates any missing parent folders.
                    Directory.CreateDirectory(tempFilesPath);
                }

                ULS.Medium(ULS.LogCategory.Application, string.Format("Working directory: {0} created", tempFilesPath));

                // get file's binary from the web
                using (var site = new SPSite(documentUrl))
                {
                    // OpenWeb with no arguments opens the web that best matches the URL passed to
                    // SPSite, and GetFile resolves the same full URL within it.
                    using (SPWeb web = site.OpenWeb())
                    {
                        SPFile file = web.GetFile(documentUrl);

                        DocumentTypeHelper docTypeHelper = new DocumentTypeHelper(Settings);

                        // The document type is derived from file.Name alone, using the mappings
                        // held in this application's Settings.
                        DocumentType docType = docTypeHelper.GetDocumentTypeByFileName(file.Name);

                        // save file for workers to be pumped up
                        string filePath = Path.Combine(tempFilesPath, Guid.NewGuid() + Path.GetExtension(file.Name));
                        // The saved copy keeps only the original extension, e.g. "report.docx"
                        // becomes "<guid>.docx", so the worker sees the type but not the original
                        // name.
                        file.SaveToFile(filePath);

                        ULS.Medium(ULS.LogCategory.Application, string.Format("File binary saved to: {0}", filePath));

                        // getting thumbnails
                        var thumbnails =
                            ThumbnailWorkerClient.ExecuteByWorker(
                                w => w.GetThumbnails(filePath, tempFilesPath, docType, options));

                        // When this returns, the SPWeb and then the SPSite are disposed, and only
                        // after that does the finally block delete the working directory, once the
                        // worker call has completed.
                        return thumbnails;
                    }
                }
            }
            catch (Exception ex)
            {
                // The exception is logged and rethrown with a bare throw, which keeps the original
                // stack trace for the caller.
                ULS.Error(ULS.LogCategory.Application, ex);
                throw;
            }
            finally
            {
                // The delegate returned by ExecuteWithTries runs here, so the working directory is
                // removed whether the worker succeeded or threw.
                cleanUpAction();
            }
        }

        /// <summary>
        /// Unlike GetThumbnails, this does no license check and creates no files. It only reports
        /// whether the file name maps to a document type known to Settings.
        /// </summary>
        public bool IsThumbnailAvailable(string documentUrl)
        {
            if (string.IsNullOrEmpty(documentUrl))
            {
                throw new ArgumentException("documentUrl is null or empty");
            }
            using (var site = new SPSite(documentUrl))
            {
                using (SPWeb web = site.OpenWeb())
                {
                    SPFile file = web.GetFile(documentUrl);

                    DocumentTypeHelper docTypeHelper = new DocumentTypeHelper(Settings);

                    DocumentType docType;
                    if (docTypeHelper.TryGetDocumentTypeByFileName(file.Name, out docType))
                    {
                        return true;
                    }

                }
            }
            return false;
        }
        public bool UpdateOOConnectionStatus()
        {
            ULS.Medium(ULS.LogCategory.Application, "Updating OpenOffice connection status...");
            // The worker performs the check, and its boolean is stored as Available or
            // NotAvailable. The Update that follows demands Central Administration write access,
            // so a caller without it gets an exception after the check has already run.
            bool result = ThumbnailWorkerClient.ExecuteByWorker(w => w.CheckOOConnectionStatus());
            OOConnectionStatus = result ? OpenOfficeConnetionStatus.Available : OpenOfficeConnetionStatus.NotAvailable;
            this.Update();
            return result;
        }
        #endregion

        /// <summary>
        /// Set once in each constructor and wraps this instance, so its reads and writes land in
        /// m_settings.
        /// </summary>
        public ApplicationSettings Settings { get; private set; }

        public ThumbnailSettings GetDefaultSettings()
        {
            return Settings.GetThumbnailSettings();
        }

        #region Internal type
        internal void SetSettingValue(string settingName, object value, bool shouldUpdate, bool serialize)
        {
            // An existing key is overwritten. With serialize true, a null value is stored as an
            // empty string, which DeserializeValueFromXml turns back into null. Passing
            // shouldUpdate false lets a caller set several values and then save once.
            m_settings[settingName] = serialize ? SerializeValueToXml(value) : value;

            if (shouldUpdate)
            {
                Update();
            }
        }

        internal bool TryGetSettingValue<T>(string settingName, ref T value, bool deserialize)
        {
            if (string.IsNullOrEmpty(settingName))
            {
                return false;
            }

            // On a missing key the method returns false and leaves the ref argument unchanged, so
            // the caller's preset default survives; for example, a value of 10 stays 10.
            if (!m_settings.ContainsKey(settingName))
            {
                return false;
            }

            if (deserialize)
            {
                // If the stored value is not a string, for example because it was written with
                // serialize false, the read fails and returns false.
                string xml = m_settings[settingName] as string;

                if (xml == null)
                {
                    return false;
                }

                value = (T)DeserializeValueFromXml<T>(xml);
                return true;
            }

            // A raw null value fails the is-test, so it returns false rather than setting value to
            // null.
            if (!(m_settings[settingName] is T))
            {
                return false;
            }

            value = (T)m_settings[settingName];
            return true;
        }

        private string SerializeValueToXml(object value)
        {
            if (value == null)
            {
                return string.Empty;
            }

            // The serializer is built for the runtime type of the value, while reading uses
            // typeof(T). The two types need to agree for the stored XML to read back.
            XmlSerializer serializer = new XmlSerializer(value.GetType());
            StringBuilder buffer = new StringBuilder();

            using (XmlWriter writer = XmlWriter.Create(buffer))
            {
                serializer.Serialize(writer, value);
            }

            return buffer.ToString();
        }

        private object DeserializeValueFromXml<T>(string xml)
        {
            // An empty string is the marker SerializeValueToXml writes for null, so it maps back
            // to null without invoking the serializer.
            if (string.Empty.Equals(xml))
            {
                return null;
            }

            XmlSerializer serializer = new XmlSerializer(typeof(T));

            using (XmlTextReader reader = new XmlTextReader(new StringReader(xml)))
            {
                return serializer.Deserialize(reader);
            }
        }

        internal static ThumbnailServiceApplication GetApplicationById(Guid applicationId)
        {
            // Goes through ThumbnailService.Local, so an unregistered service throws
            // InvalidOperationException, while an unknown Id returns null.
            return ThumbnailService.Local.GetApplicationById(applicationId);
        }

        internal static ThumbnailServiceApplication GetApplicationByName(string name)
        {
            // The same route as the Id lookup, plus the ArgumentException that the service raises
            // for a null or empty name.
            return ThumbnailService.Local.GetApplicationByName(name);
        }
        #endregion

        // Licensing related stuff        
        internal void CheckLicensing()
        {
            LicenseInfo licenseInfo = Settings.LicenseInfo;

            // A missing LicenseInfo counts as a violation, and in that case the exception is built
            // with null.
            if (licenseInfo == null || licenseInfo.Violation)
            {
                throw new LicenseViolationException(licenseInfo);
            }
        }

        internal void DemandAdministrationReadAccess()
        {
            // Relies on the base-class demand for Central Administration rights, which throws when
            // the current user lacks them.
            DemandAdministrationAccess(SPCentralAdministrationRights.Read);
        }

        internal void DemandAdministrationWriteAccess()
        {
            DemandAdministrationAccess(SPCentralAdministrationRights.Write);
        }

        /// <summary>
        /// The LinkDemand checks the immediate caller for object-model permission. The body adds a
        /// Central Administration write demand, so every save in this class, including those made
        /// by Create, SetSettingValue and UpdateOOConnectionStatus, needs that right.
        /// </summary>
        [SharePointPermission(SecurityAction.LinkDemand, ObjectModel = true)]
        public override void Update()
        {
            DemandAdministrationWriteAccess();
            base.Update();
        }

        #region Singleton's app pool stuffs

        internal static SPIisWebServiceApplicationPool GetOrCreateApplicationPool()
        {
            // Every application shares one pool, found by the name in Consts.ApplicationPoolName.
            // A new pool is created only when the lookup returns null.
            SPIisWebServiceApplicationPool applicationPool = GetApplicationPool();

            if (applicationPool != null)
            {
                return applicationPool;
            }

            return CreateApplicationPool();
        }

        internal static void DeleteApplicationPool()
        {
            SPIisWebServiceApplicationPool applicationPool = GetApplicationPool();

            // A missing pool makes deletion a silent no-op.
            if (applicationPool == null)
            {
                return;
            }

            ULS.Medium(ULS.LogCategory.General, "Deleting application pool.");

            applicationPool.Delete();
        }

        internal static void StopApplicationPool()
        {
            SPIisWebServiceApplicationPool applicationPool = GetApplicationPool();

            if (applicationPool == null)
            {
                return;
            }

            ULS.Medium(ULS.LogCategory.General, "Stopping application pool");

            try
            {
                using (var manager = new ServerManager())
                {
                    // The IIS pool is looked up by the SharePoint pool's Id in "N" format, which
                    // is 32 hex digits with no hyphens. If IIS has no pool by that name, the
                    // method returns without logging.
                    var pool = manager.ApplicationPools[applicationPool.Id.ToString("N")];

                    if (pool == null)
                    {
                        return;
                    }

                    pool.Stop();
                }
            }
            catch (Exception ex)
            {
                // Any failure to stop the pool, including ServerManager errors, is logged as a
                // warning and not rethrown.
                ULS.Warning(ULS.LogCategory.General, string.Format("Unable to stop application pool. Error: {0}", ex.Message));
            }
        }

        /// <summary>
        /// A non-public static GetInstance(SPFarm, string) is called through reflection.
        /// </summary>
        private static SPIisWebServiceApplicationPool GetApplicationPool()
        {
            // Searches only for the exact non-public static overload that takes SPFarm and string.
            var method = typeof(SPIisWebServiceApplicationPool).GetMethod("GetInstance",
                BindingFlags.NonPublic | BindingFlags.Static, Type.DefaultBinder, new[] { typeof(SPFarm), typeof(string) }, null);

            ULS.Medium(ULS.LogCategory.General, "Getting application pool.");

            // The target is null because the method is static. The result is null when the farm
            // has no pool with that name.
            object result = method.Invoke(null, new object[] { SPFarm.Local, Consts.ApplicationPoolName });

            if (result != null)
            {
                return (SPIisWebServiceApplicationPool)result;
            }

            ULS.Medium(ULS.LogCategory.General, "Application pool not found.");

            return null;
        }

        private static SPIisWebServiceApplicationPool CreateApplicationPool()
        {
            // The farm's default service account becomes the identity of the new pool.
            SPProcessAccount account = SPFarm.Local.DefaultServiceAccount;

            MethodInfo method = typeof(SPIisWebServiceApplicationPool).GetMethod("Create",
                BindingFlags.NonPublic | BindingFlags.Static, Type.DefaultBinder, new[] { typeof(SPFarm), typeof(string), typeof(SPProcessAccount) }, null);

            ULS.Medium(ULS.LogCategory.General, "Creating application pool.");

            SPIisWebServiceApplicationPool applicationPool = (SPIisWebServiceApplicationPool)method.Invoke(null, new object[] { SPFarm.Local, Consts.ApplicationPoolName, account });

            // The pool is saved to the configuration database before it is returned, so a later
            // GetApplicationPool call can find it by name.
            applicationPool.Update();

            return applicationPool;
        }
        #endregion

    }
}
