// Stand-in for Microsoft.SharePoint.Administration of the host program (SharePoint 2013): a plain
// in-memory farm with only the members this code calls. Objects are "persisted" by Update into
// the farm's store, in memory, for the life of the process.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.SharePoint.Utilities;

namespace Microsoft.SharePoint.Administration
{
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class PersistedAttribute : Attribute
    {
    }

    public enum SPObjectStatus { Online, Disabled, Offline, Provisioning, Unprovisioning, Upgrading }

    public class SPPersistedObject
    {
        SPFarm m_farm;

        protected SPPersistedObject()
        {
            Id = Guid.NewGuid();
        }

        protected SPPersistedObject(string name, SPPersistedObject parent) : this()
        {
            Name = name ?? string.Empty;
            Parent = parent;
        }

        public string Name { get; set; }

        public virtual string DisplayName { get { return Name; } }

        public Guid Id { get; set; }

        public SPPersistedObject Parent { get; internal set; }

        public SPObjectStatus Status { get; set; }

        public SPFarm Farm
        {
            get
            {
                for (var o = this; o != null; o = o.Parent)
                    if (o is SPFarm)
                        return (SPFarm)o;
                return m_farm ?? SPFarm.Local;
            }
        }

        /// <summary>Stores the object in the farm; a second call keeps the one entry.</summary>
        public virtual void Update()
        {
            Farm.Store(this);
        }

        public virtual void Update(bool ensure)
        {
            Update();
        }

        /// <summary>Removes the object and everything under it from the farm.</summary>
        public virtual void Delete()
        {
            Farm.Remove(this);
        }

        public virtual void Uncache()
        {
        }

        public virtual void Provision()
        {
            Status = SPObjectStatus.Online;
        }

        public virtual void Unprovision()
        {
            Status = SPObjectStatus.Disabled;
        }

        public override string ToString()
        {
            return string.Format("{0} '{1}' ({2}, {3})", GetType().Name, DisplayName, Id, Status);
        }
    }

    /// <summary>A live view of the farm's stored objects of one kind under one owner.</summary>
    public class SPPersistedObjectCollection<T> : IEnumerable<T> where T : SPPersistedObject
    {
        readonly Func<T, bool> m_filter;

        internal SPPersistedObjectCollection(Func<T, bool> filter)
        {
            m_filter = filter;
        }

        IEnumerable<T> Items { get { return SPFarm.Local == null ? Enumerable.Empty<T>() : SPFarm.Local.Objects.OfType<T>().Where(m_filter).ToList(); } }

        public int Count { get { return Items.Count(); } }

        public T this[Guid id] { get { return Items.FirstOrDefault(o => o.Id == id); } }

        public TValue GetValue<TValue>() where TValue : T
        {
            return Items.OfType<TValue>().FirstOrDefault();
        }

        public TValue GetValue<TValue>(string name) where TValue : T
        {
            return Items.OfType<TValue>().FirstOrDefault(o => string.Equals(o.Name, name ?? string.Empty, StringComparison.OrdinalIgnoreCase));
        }

        public TValue GetValue<TValue>(Guid id) where TValue : T
        {
            return Items.OfType<TValue>().FirstOrDefault(o => o.Id == id);
        }

        public void Remove(Guid id)
        {
            var item = this[id];
            if (item != null)
                item.Delete();
        }

        public IEnumerator<T> GetEnumerator()
        {
            return Items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class SPServiceCollection : SPPersistedObjectCollection<SPService>
    {
        internal SPServiceCollection(SPFarm farm) : base(s => s.Parent == farm) { }
    }

    public class SPServiceProxyCollection : SPPersistedObjectCollection<SPServiceProxy>
    {
        internal SPServiceProxyCollection(SPFarm farm) : base(s => s.Parent == farm) { }
    }

    public class SPProcessAccount
    {
        public SPProcessAccount(string loginName)
        {
            LoginName = loginName;
        }

        public string LoginName { get; private set; }
    }

    public class SPSolution : SPPersistedObject
    {
        public SPSolution(string name, Guid id, SPFarm farm) : base(name, farm)
        {
            Id = id;
            DeployedServers = new Collection<SPServer>();
        }

        public bool Deployed { get { return DeployedServers.Count > 0; } }

        public Collection<SPServer> DeployedServers { get; private set; }
    }

    public class SPSolutionCollection : SPPersistedObjectCollection<SPSolution>
    {
        internal SPSolutionCollection(SPFarm farm) : base(s => s.Parent == farm) { }
    }

    /// <summary>The farm: the store of every persisted object, its servers, services and features.</summary>
    public sealed class SPFarm : SPPersistedObject
    {
        readonly List<SPPersistedObject> m_objects = new List<SPPersistedObject>();
        internal readonly List<SiteData> SiteList = new List<SiteData>();

        /// <summary>The farm of this process; the host sets it when it builds the farm.</summary>
        public static SPFarm Local { get; set; }

        public SPFarm()
        {
            Name = "SharePoint_Config";
            DefaultServiceAccount = new SPProcessAccount(Environment.UserName);
            FeatureDefinitions = new SPFeatureDefinitionCollection(this);
            Features = new SPFeatureCollection(this);
            DefaultServiceApplicationProxyGroup = new SPServiceApplicationProxyGroup(string.Empty);
        }

        public IEnumerable<SPPersistedObject> Objects { get { lock (m_objects) return m_objects.ToList(); } }

        internal void Store(SPPersistedObject item)
        {
            lock (m_objects)
            {
                if (item is SPFarm || m_objects.Contains(item))
                    return;
                if (m_objects.Any(o => o.Id == item.Id))
                    throw new SPUpdatedConcurrencyException(string.Format("An object with the Id {0} already exists in the farm.", item.Id));
                m_objects.Add(item);
            }
        }

        internal void Remove(SPPersistedObject item)
        {
            lock (m_objects)
            {
                // Children go first, recursively, so deleting an object also deletes everything
                // under it; SharePoint instead refuses to delete an object that other objects
                // still depend on.
                foreach (var child in m_objects.Where(o => o.Parent == item).ToList())
                    Remove(child);
                m_objects.Remove(item);
            }
            var proxy = item as SPServiceApplicationProxy;
            if (proxy != null)
                DefaultServiceApplicationProxyGroup.Remove(proxy.Id);
        }

        public SPPersistedObject GetObject(Guid id)
        {
            return Objects.FirstOrDefault(o => o.Id == id);
        }

        public SPPersistedObject GetObject(string name, Guid parentId, Type type)
        {
            return Objects.FirstOrDefault(o => string.Equals(o.Name, name ?? string.Empty, StringComparison.OrdinalIgnoreCase)
                && o.Parent != null && o.Parent.Id == parentId && type.IsInstanceOfType(o));
        }

        public SPServiceCollection Services { get { return new SPServiceCollection(this); } }

        public SPServiceProxyCollection ServiceProxies { get { return new SPServiceProxyCollection(this); } }

        public SPSolutionCollection Solutions { get { return new SPSolutionCollection(this); } }

        public SPPersistedObjectCollection<SPServer> Servers { get { return new SPPersistedObjectCollection<SPServer>(s => s.Parent == this); } }

        public SPProcessAccount DefaultServiceAccount { get; private set; }

        public SPServiceApplicationProxyGroup DefaultServiceApplicationProxyGroup { get; private set; }

        /// <summary>Features known to the farm (installed with their solution), by Id.</summary>
        public SPFeatureDefinitionCollection FeatureDefinitions { get; private set; }

        public SPFeatureCollection Features { get; private set; }

        /// <summary>Custom field types deployed to the farm, by type name, with their field classes.</summary>
        public Dictionary<string, Type> FieldTypes = new Dictionary<string, Type>();
    }

    public sealed class SPServer : SPPersistedObject
    {
        public SPServer(string name, SPFarm farm) : base(name, farm)
        {
        }

        public static SPServer Local
        {
            // In this stub, the first server stored under the local farm, or null when there is no
            // farm or server; SharePoint returns the entry for the machine the code runs on.
            get { return SPFarm.Local == null ? null : SPFarm.Local.Servers.FirstOrDefault(); }
        }

        public SPPersistedObjectCollection<SPServiceInstance> ServiceInstances
        {
            get { return new SPPersistedObjectCollection<SPServiceInstance>(i => i.Parent == this); }
        }
    }

    public class SPAdministrationLink
    {
        public SPAdministrationLink(string url)
        {
            Url = url;
        }

        public string Url { get; private set; }
    }

    public class SPPersistedTypeDescription
    {
        public SPPersistedTypeDescription(string name, string description)
        {
            Name = name;
            Description = description;
        }

        public string Name { get; private set; }

        public string Description { get; private set; }
    }

    public class SPServiceProvisioningContext
    {
        public SPServiceProvisioningContext(SPIisWebServiceApplicationPool pool)
        {
            IisWebServiceApplicationPool = pool;
        }

        public SPIisWebServiceApplicationPool IisWebServiceApplicationPool { get; private set; }
    }

    public interface IServiceAdministration
    {
        SPServiceApplication CreateApplication(string name, Type serviceApplicationType, SPServiceProvisioningContext provisioningContext);

        SPServiceApplicationProxy CreateProxy(string name, SPServiceApplication serviceApplication, SPServiceProvisioningContext provisioningContext);

        SPPersistedTypeDescription GetApplicationTypeDescription(Type serviceApplicationType);

        Type[] GetApplicationTypes();
    }

    public class SPService : SPPersistedObject
    {
        public SPService()
        {
        }

        public SPService(string name, SPFarm farm) : base(name, farm)
        {
        }

        public SPPersistedObjectCollection<SPServiceInstance> Instances
        {
            get { return new SPPersistedObjectCollection<SPServiceInstance>(i => i.Service == this); }
        }

        public SPPersistedObjectCollection<SPServiceApplication> Applications
        {
            get { return new SPPersistedObjectCollection<SPServiceApplication>(a => a.Parent == this); }
        }

        public SPPersistedObjectCollection<SPJobDefinition> JobDefinitions
        {
            get { return new SPPersistedObjectCollection<SPJobDefinition>(j => j.Parent == this); }
        }

        public virtual SPAdministrationLink GetCreateApplicationLink(Type serviceApplicationType)
        {
            return null;
        }
    }

    public class SPIisWebService : SPService
    {
        public SPIisWebService()
        {
        }

        public SPIisWebService(SPFarm farm) : base(string.Empty, farm)
        {
        }
    }

    public class SPServiceInstance : SPPersistedObject
    {
        public SPServiceInstance()
        {
        }

        public SPServiceInstance(string name, SPServer server, SPService service) : base(name, server)
        {
            Service = service;
        }

        public SPService Service { get; private set; }

        public SPServer Server { get { return Parent as SPServer; } }
    }

    public class SPIisWebServiceInstance : SPServiceInstance
    {
        public SPIisWebServiceInstance()
        {
        }

        public SPIisWebServiceInstance(SPServer server, SPIisWebService service) : base(string.Empty, server, service)
        {
        }
    }

    public class SPIisWebServiceApplicationPool : SPPersistedObject
    {
        public SPIisWebServiceApplicationPool()
        {
        }

        SPIisWebServiceApplicationPool(string name, SPFarm farm, SPProcessAccount account) : base(name, farm)
        {
            ProcessAccount = account;
        }

        public SPProcessAccount ProcessAccount { get; private set; }

        static SPIisWebServiceApplicationPool GetInstance(SPFarm farm, string name)
        {
            return farm.Objects.OfType<SPIisWebServiceApplicationPool>().FirstOrDefault(p => p.Name == name);
        }

        static SPIisWebServiceApplicationPool Create(SPFarm farm, string name, SPProcessAccount account)
        {
            return new SPIisWebServiceApplicationPool(name, farm, account);
        }
    }

    public enum SPIisWebServiceBindingType { Http, Https }

    public class SPIisWebServiceEndpoint
    {
        internal SPIisWebServiceEndpoint(string name, SPIisWebServiceBindingType bindingType, string relativeAddress)
        {
            Name = name;
            BindingType = bindingType;
            RelativeAddress = relativeAddress;
        }

        public string Name { get; private set; }

        public SPIisWebServiceBindingType BindingType { get; private set; }

        public string RelativeAddress { get; private set; }
    }

    public abstract class SPServiceApplication : SPPersistedObject
    {
        protected SPServiceApplication()
        {
        }

        protected SPServiceApplication(string name, SPService service) : base(name, service)
        {
        }

        public SPService Service { get { return Parent as SPService; } }

        public virtual string TypeName { get { return GetType().Name; } }

        public virtual SPAdministrationLink ManageLink { get { return null; } }

        public virtual Guid ApplicationClassId { get { return Guid.Empty; } }

        public virtual Version ApplicationVersion { get { return new Version(1, 0); } }

        /// <summary>The proxy group the farm's web applications use.</summary>
        public SPServiceApplicationProxyGroup ServiceApplicationProxyGroup
        {
            get { return Farm.DefaultServiceApplicationProxyGroup; }
        }

        public virtual void Unprovision(bool deleteData)
        {
            Unprovision();
        }

        /// <summary>Stand-in rights check: the host's console user is the farm administrator.</summary>
        protected void DemandAdministrationAccess(AccessControl.SPCentralAdministrationRights rights)
        {
        }
    }

    public abstract class SPIisWebServiceApplication : SPServiceApplication
    {
        readonly List<SPIisWebServiceEndpoint> m_endpoints = new List<SPIisWebServiceEndpoint>();

        protected SPIisWebServiceApplication()
        {
        }

        protected SPIisWebServiceApplication(string name, SPIisWebService service, SPIisWebServiceApplicationPool applicationPool)
            : base(name, service)
        {
            ApplicationPool = applicationPool;
        }

        public SPIisWebServiceApplicationPool ApplicationPool { get; private set; }

        public IEnumerable<SPIisWebServiceEndpoint> Endpoints { get { return m_endpoints; } }

        protected abstract string DefaultEndpointName { get; }

        protected abstract string InstallPath { get; }

        protected abstract string VirtualPath { get; }

        public SPIisWebServiceEndpoint AddServiceEndpoint(string name, SPIisWebServiceBindingType bindingType)
        {
            return AddServiceEndpoint(name, bindingType, null);
        }

        public SPIisWebServiceEndpoint AddServiceEndpoint(string name, SPIisWebServiceBindingType bindingType, string relativeAddress)
        {
            var endpoint = new SPIisWebServiceEndpoint(name, bindingType, relativeAddress);
            m_endpoints.Add(endpoint);
            return endpoint;
        }
    }

    public class SPServiceProxy : SPPersistedObject
    {
        public SPServiceProxy()
        {
        }

        public SPServiceProxy(string name, SPFarm farm) : base(name, farm)
        {
        }

        public SPPersistedObjectCollection<SPServiceApplicationProxy> ApplicationProxies
        {
            get { return new SPPersistedObjectCollection<SPServiceApplicationProxy>(p => p.Parent == this); }
        }
    }

    public class SPIisWebServiceProxy : SPServiceProxy
    {
        public SPIisWebServiceProxy()
        {
        }

        public SPIisWebServiceProxy(SPFarm farm) : base(string.Empty, farm)
        {
        }
    }

    public abstract class SPServiceApplicationProxy : SPPersistedObject
    {
        protected SPServiceApplicationProxy()
        {
        }

        protected SPServiceApplicationProxy(string name, SPServiceProxy serviceProxy) : base(name, serviceProxy)
        {
        }

        public SPServiceProxy ServiceProxy { get { return Parent as SPServiceProxy; } }

        public virtual string TypeName { get { return GetType().Name; } }

        public virtual void Unprovision(bool deleteData)
        {
            Unprovision();
        }
    }

    public sealed class SPServiceApplicationProxyGroup
    {
        readonly List<Guid> m_proxies = new List<Guid>();

        internal SPServiceApplicationProxyGroup(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }

        public static SPServiceApplicationProxyGroup Default
        {
            get { return SPFarm.Local.DefaultServiceApplicationProxyGroup; }
        }

        public IEnumerable<SPServiceApplicationProxy> Proxies
        {
            get
            {
                lock (m_proxies)
                    return m_proxies.Select(id => SPFarm.Local.GetObject(id)).OfType<SPServiceApplicationProxy>().ToList();
            }
        }

        public void Add(SPServiceApplicationProxy proxy)
        {
            lock (m_proxies)
                if (!m_proxies.Contains(proxy.Id))
                    m_proxies.Add(proxy.Id);
        }

        public void Remove(Guid proxyId)
        {
            lock (m_proxies)
                m_proxies.Remove(proxyId);
        }

        /// <summary>
        /// Does nothing in this stub, since the group lives only in this object; SharePoint's
        /// Update saves the group to the configuration database.
        /// </summary>
        public void Update()
        {
        }
    }

    public sealed class SPSiteSubscriptionIdentifier
    {
        public SPSiteSubscriptionIdentifier(Guid id)
        {
            Id = id;
        }

        public Guid Id { get; private set; }
    }

    public enum SPUrlZone { Default, Intranet, Internet, Custom, Extranet }

    public class SPIisSettings
    {
        public SPIisSettings(string path)
        {
            Path = new DirectoryInfo(path);
        }

        /// <summary>The web application's folder on disk (its web.config and App_GlobalResources).</summary>
        public DirectoryInfo Path { get; private set; }
    }

    public partial class SPWebService : SPService
    {
        public SPWebService(string name, SPFarm farm) : base(name, farm)
        {
        }

        /// <summary>The farm's Central Administration web service.</summary>
        public static SPWebService AdministrationService
        {
            get { return SPFarm.Local.Services.GetValue<SPWebService>("WSS_Administration"); }
        }

        /// <summary>The farm's content web service.</summary>
        public static SPWebService ContentService
        {
            get { return SPFarm.Local.Services.GetValue<SPWebService>(string.Empty); }
        }

        public SPPersistedObjectCollection<SPWebApplication> WebApplications
        {
            get { return new SPPersistedObjectCollection<SPWebApplication>(w => w.Parent == this); }
        }
    }

    public class SPWebApplication : SPPersistedObject
    {
        readonly Uri m_url;

        public SPWebApplication(string name, SPWebService service, Uri url, string iisPath) : base(name, service)
        {
            m_url = url;
            IisSettings = new Dictionary<SPUrlZone, SPIisSettings> { { SPUrlZone.Default, new SPIisSettings(iisPath) } };
            Features = new SPFeatureCollection(this);
            WebConfigModifications = new Collection<SPWebConfigModification>();
        }

        public SPWebService WebService { get { return Parent as SPWebService; } }

        public bool IsAdministrationWebApplication { get { return WebService != null && WebService.Name == "WSS_Administration"; } }

        public Dictionary<SPUrlZone, SPIisSettings> IisSettings { get; private set; }

        public SPIisSettings GetIisSettingsWithFallback(SPUrlZone zone)
        {
            return IisSettings.ContainsKey(zone) ? IisSettings[zone] : IisSettings[SPUrlZone.Default];
        }

        public Uri GetResponseUri(SPUrlZone zone)
        {
            // The zone is ignored and the one URL given at construction is returned; SharePoint
            // returns the URL that the zone's alternate access mapping sets.
            return m_url;
        }

        public SPSiteCollection Sites { get { return new SPSiteCollection(this); } }

        public SPPersistedObjectCollection<SPJobDefinition> JobDefinitions
        {
            get { return new SPPersistedObjectCollection<SPJobDefinition>(j => j.Parent == this); }
        }

        public SPServiceApplicationProxyGroup ServiceApplicationProxyGroup
        {
            // Always the farm's default group in this stub; in SharePoint a web application can be
            // given a custom proxy group.
            get { return Farm.DefaultServiceApplicationProxyGroup; }
        }

        public SPFeatureCollection Features { get; private set; }

        public Collection<SPWebConfigModification> WebConfigModifications { get; private set; }

        /// <summary>The modifications applied by the last ApplyWebConfigModifications, for the host to read.</summary>
        public IList<SPWebConfigModification> AppliedWebConfigModifications { get; internal set; }

        public static SPWebApplication Lookup(Uri requestUri)
        {
            return SPFarm.Local.Objects.OfType<SPWebApplication>().FirstOrDefault(w =>
                string.Equals(w.m_url.GetLeftPart(UriPartial.Authority), requestUri.GetLeftPart(UriPartial.Authority), StringComparison.OrdinalIgnoreCase)
                && requestUri.AbsolutePath.StartsWith(w.m_url.AbsolutePath, StringComparison.OrdinalIgnoreCase));
        }
    }

    public class SPUpdatedConcurrencyException : Exception
    {
        public SPUpdatedConcurrencyException(string message) : base(message)
        {
        }
    }

    public class SPDatabaseException : Exception
    {
        public SPDatabaseException(string message) : base(message)
        {
        }
    }

    public enum SPJobLockType { None, ContentDatabase, Job }

    public abstract class SPSchedule
    {
        /// <summary>The next start time after the given time.</summary>
        public abstract DateTime NextOccurrence(DateTime time);
    }

    public class SPDailySchedule : SPSchedule
    {
        public int BeginHour { get; set; }
        public int BeginMinute { get; set; }
        public int BeginSecond { get; set; }
        public int EndHour { get; set; }
        public int EndMinute { get; set; }
        public int EndSecond { get; set; }

        public override DateTime NextOccurrence(DateTime time)
        {
            var next = time.Date.AddHours(BeginHour).AddMinutes(BeginMinute).AddSeconds(BeginSecond);
            // Only the Begin fields count, so the result is always the start of the window, on the
            // same day when that start is later than time and otherwise on the next day;
            // SharePoint picks a time within the window. For example, at 10:00 with a begin of
            // 02:00, the result is 02:00 the next day.
            return next > time ? next : next.AddDays(1);
        }

        public override string ToString()
        {
            return string.Format("daily between {0:00}:{1:00}:{2:00} and {3:00}:{4:00}:{5:00}", BeginHour, BeginMinute, BeginSecond, EndHour, EndMinute, EndSecond);
        }
    }

    public class SPJobDefinition : SPPersistedObject
    {
        public SPJobDefinition()
        {
        }

        public SPJobDefinition(string name, SPWebApplication webApplication, SPServer server, SPJobLockType lockType)
            : base(name, webApplication)
        {
            Server = server;
            LockType = lockType;
        }

        public SPServer Server { get; private set; }

        public SPJobLockType LockType { get; private set; }

        public string Title { get; set; }

        public SPSchedule Schedule { get; set; }

        public DateTime LastRunTime { get; private set; }

        public virtual void Execute(Guid targetInstanceId)
        {
        }

        /// <summary>What the timer service does when the job is due: runs it on this server.</summary>
        public void RunNow()
        {
            // In this stub the job runs at once, on the caller's thread, with an empty target
            // instance Id; SharePoint's RunNow instead has the timer service run the job in its
            // own process.
            LastRunTime = DateTime.Now;
            Execute(Guid.Empty);
        }
    }
}

namespace Microsoft.SharePoint.Administration.AccessControl
{
    [Flags]
    public enum SPCentralAdministrationRights { None = 0, Read = 1, Write = 3, FullControl = 0x7fffffff }
}
