// Stand-in for the host program's content object model (Microsoft.SharePoint): site collections,
// webs, lists and document libraries, items, files, fields, security and service contexts, held
// in memory by the farm. Only the members this code and the host example call.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.SharePoint.Administration;

namespace Microsoft.SharePoint
{
    public class SPException : Exception
    {
        public SPException(string message) : base(message)
        {
        }

        public SPException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    [Flags]
    public enum SPBasePermissions : ulong
    {
        EmptyMask = 0,
        ViewListItems = 0x1,
        AddListItems = 0x2,
        EditListItems = 0x4,
        DeleteListItems = 0x8,
        ViewPages = 0x20000,
        ManageWeb = 0x40000000,
        FullMask = ulong.MaxValue
    }

    public static class SPSecurity
    {
        public delegate void CodeToRunElevated();

        public static bool CatchAccessDeniedException { get; set; }

        /// <summary>The host's console user already has full control, so the code just runs.</summary>
        public static void RunWithElevatedPrivileges(CodeToRunElevated secureCode)
        {
            // The delegate runs under the caller's own identity in this stub, unlike the host,
            // which runs it as the application pool account with full control.
            secureCode();
        }
    }

    public class SPMember
    {
        public int ID { get; internal set; }
    }

    public class SPPrincipal : SPMember
    {
        public string Name { get; internal set; }
    }

    public class SPUser : SPPrincipal
    {
        internal SPUser(string loginName, bool isSiteAdmin)
        {
            LoginName = loginName;
            Name = loginName;
            IsSiteAdmin = isSiteAdmin;
        }

        public string LoginName { get; private set; }

        public bool IsSiteAdmin { get; private set; }
    }

    /// <summary>Service applications reachable from one proxy group.</summary>
    public sealed class SPServiceContext
    {
        SPServiceContext(SPServiceApplicationProxyGroup group)
        {
            ProxyGroup = group;
        }

        public SPServiceApplicationProxyGroup ProxyGroup { get; private set; }

        public static SPServiceContext GetContext(SPServiceApplicationProxyGroup serviceApplicationProxyGroup, SPSiteSubscriptionIdentifier siteSubscriptionId)
        {
            // The site subscription id is ignored here, so every subscription gets the same proxy
            // group; the host uses the id to reach partitioned service applications.
            return new SPServiceContext(serviceApplicationProxyGroup);
        }

        public static SPServiceContext GetContext(SPSite site)
        {
            return new SPServiceContext(site.WebApplication.ServiceApplicationProxyGroup);
        }

        public SPServiceApplicationProxy GetDefaultProxy(Type serviceApplicationProxyType)
        {
            return ProxyGroup.Proxies.FirstOrDefault(serviceApplicationProxyType.IsInstanceOfType);
        }
    }

    /// <summary>A site collection of a web application; SPSite objects are handles on it.</summary>
    internal class SiteData
    {
        internal SiteData(SPWebApplication webApplication, string url)
        {
            Id = Guid.NewGuid();
            WebApplication = webApplication;
            Url = url.TrimEnd('/');
            Webs = new List<SPWeb>();
        }

        public Guid Id;
        public string Url;
        public SPWebApplication WebApplication;
        public List<SPWeb> Webs;
        public SPFeatureCollection Features;
        public int UIVersion = 15;
    }

    public class SPSite : IDisposable
    {
        internal static List<SiteData> AllSites { get { return SPFarm.Local.SiteList; } }
        readonly SiteData m_data;

        internal SPSite(SiteData data)
        {
            m_data = data;
        }

        /// <summary>Opens the site collection that holds the URL (the longest matching path).</summary>
        public SPSite(string requestUrl)
        {
            var uri = new Uri(requestUrl);
            lock (AllSites)
                m_data = AllSites.Where(s => IsUnder(uri, s.Url)).OrderByDescending(s => s.Url.Length).FirstOrDefault();
            if (m_data == null)
                throw new FileNotFoundException(string.Format("The site {0} could not be found in the Web application.", requestUrl));
        }

        public SPSite(Guid id)
        {
            lock (AllSites)
                m_data = AllSites.FirstOrDefault(s => s.Id == id);
            if (m_data == null)
                throw new FileNotFoundException(string.Format("The site with the id {0} could not be found.", id));
        }

        internal static bool IsUnder(Uri uri, string url)
        {
            var baseUri = new Uri(url.TrimEnd('/') + "/");
            return string.Equals(baseUri.GetLeftPart(UriPartial.Authority), uri.GetLeftPart(UriPartial.Authority), StringComparison.OrdinalIgnoreCase)
                && (Uri.UnescapeDataString(uri.AbsolutePath).TrimEnd('/') + "/").StartsWith(Uri.UnescapeDataString(baseUri.AbsolutePath), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Creates a site collection with its root web (the host's part).</summary>
        internal static SPSite Create(SPWebApplication webApplication, string url, string title, int uiVersion)
        {
            var data = new SiteData(webApplication, url) { UIVersion = uiVersion };
            var site = new SPSite(data);
            data.Features = new SPFeatureCollection(() => new SPSite(data));
            data.Webs.Add(new SPWeb(data, data.Url, title, null));
            lock (AllSites)
                AllSites.Add(data);
            return site;
        }

        internal SiteData Data { get { return m_data; } }

        public Guid ID { get { return m_data.Id; } }

        public string Url { get { return m_data.Url; } }

        public string ServerRelativeUrl { get { return new Uri(m_data.Url + "/").AbsolutePath; } }

        public SPWebApplication WebApplication { get { return m_data.WebApplication; } }

        public SPWeb RootWeb { get { return m_data.Webs[0]; } }

        public SPWebCollection AllWebs { get { return new SPWebCollection(m_data.Webs); } }

        public SPFeatureCollection Features { get { return m_data.Features; } }

        public SPWeb OpenWeb()
        {
            // This stub hands back the shared root web object itself, unlike the host, which opens
            // a new SPWeb on each call that the caller has to dispose.
            return RootWeb;
        }

        public SPWeb OpenWeb(Guid id)
        {
            var web = m_data.Webs.FirstOrDefault(w => w.ID == id);
            if (web == null)
                throw new FileNotFoundException(string.Format("The web with the id {0} could not be found.", id));
            return web;
        }

        /// <summary>
        /// Disposing does nothing in this stub, unlike the host, where Dispose releases the site's
        /// unmanaged resources and a disposed object must no longer be used.
        /// </summary>
        public void Dispose()
        {
        }

        public override bool Equals(object obj)
        {
            var other = obj as SPSite;
            return other != null && other.m_data == m_data;
        }

        public override int GetHashCode()
        {
            return m_data.GetHashCode();
        }
    }

    public class SPWebCollection : IEnumerable<SPWeb>
    {
        readonly List<SPWeb> m_webs;

        internal SPWebCollection(List<SPWeb> webs)
        {
            m_webs = webs;
        }

        public int Count { get { return m_webs.Count; } }

        public SPWeb this[int index] { get { return m_webs[index]; } }

        public IEnumerator<SPWeb> GetEnumerator()
        {
            return m_webs.ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class SPWeb : IDisposable
    {
        readonly SiteData m_site;
        readonly List<SPList> m_lists = new List<SPList>();

        internal SPWeb(SiteData site, string url, string title, SPWeb parent)
        {
            m_site = site;
            ID = Guid.NewGuid();
            Url = url.TrimEnd('/');
            Title = title;
            ParentWeb = parent;
            Fields = new SPFieldCollection(null, this);
            Features = new SPFeatureCollection(this);
            AllProperties = new Hashtable();
            Properties = new SPPropertyBag();
            // Each web in this stub gets the process's Windows user name as its current user,
            // always a site administrator, unlike the host, which takes the user of the request.
            CurrentUser = new SPUser(Environment.UserName, true);
            SiteGroups = new SPGroupCollection();
            EventReceivers = new SPEventReceiverDefinitionCollection();
            ContentTypes = new SPContentTypeCollection(this);
            if (parent == null)
            {
                ContentTypes.Add(new SPContentType(new SPContentTypeId("0x01"), ContentTypes, "Item"));
                ContentTypes.Add(new SPContentType(new SPContentTypeId("0x0101"), ContentTypes, "Document"));
            }
        }

        public SPPropertyBag Properties { get; private set; }

        public SPGroupCollection SiteGroups { get; private set; }

        public SPEventReceiverDefinitionCollection EventReceivers { get; private set; }

        /// <summary>The content types of this web (the root web holds Item and Document).</summary>
        public SPContentTypeCollection ContentTypes { get; private set; }

        /// <summary>The content types this web can use: its own and those of the webs above it.</summary>
        public SPContentTypeCollection AvailableContentTypes { get { return IsRootWeb ? ContentTypes : m_site.Webs[0].ContentTypes; } }

        public Guid ID { get; private set; }

        public string Url { get; private set; }

        public string Title { get; set; }

        public SPWeb ParentWeb { get; private set; }

        public bool IsRootWeb { get { return ParentWeb == null; } }

        public SPSite Site { get { return new SPSite(m_site); } }

        public string ServerRelativeUrl
        {
            get
            {
                string path = new Uri(Url + "/").AbsolutePath.TrimEnd('/');
                return path.Length == 0 ? "/" : path;
            }
        }

        /// <summary>4 for a site in SharePoint 2010 user interface mode, 15 for 2013.</summary>
        public int UIVersion { get { return m_site.UIVersion; } set { m_site.UIVersion = value; } }

        public SPListCollection Lists { get { return new SPListCollection(this, m_lists); } }

        /// <summary>The site columns of this web.</summary>
        public SPFieldCollection Fields { get; private set; }

        public SPFeatureCollection Features { get; private set; }

        public Hashtable AllProperties { get; private set; }

        public SPUser CurrentUser { get; private set; }

        /// <summary>
        /// No update in this stub reads this flag, unlike the host, which refuses updates made
        /// during a GET request unless it is set.
        /// </summary>
        public bool AllowUnsafeUpdates { get; set; }

        public bool DoesUserHavePermissions(SPBasePermissions permissionMask)
        {
            // Every permission check passes in this stub, unlike the host, which checks the mask
            // against the current user's rights on the web.
            return true;
        }

        /// <summary>Finds a file of a document library of this web by its absolute, server-relative or web-relative URL.</summary>
        public SPFile GetFile(string strUrl)
        {
            string path = Uri.IsWellFormedUriString(strUrl, UriKind.Absolute) ? new Uri(strUrl).AbsolutePath : strUrl;
            path = Uri.UnescapeDataString(path).TrimStart('/');
            string webPath = ServerRelativeUrl.Trim('/');
            if (webPath.Length > 0 && path.StartsWith(webPath + "/", StringComparison.OrdinalIgnoreCase))
                path = path.Substring(webPath.Length + 1);
            foreach (var library in m_lists.OfType<SPDocumentLibrary>())
            {
                string prefix = library.RootFolderName + "/";
                if (!path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    continue;
                var item = library.ItemList.FirstOrDefault(i => i.File != null && string.Equals(i.File.Name, path.Substring(prefix.Length), StringComparison.OrdinalIgnoreCase));
                if (item != null)
                    return item.File;
            }
            // A missing file throws here, unlike the host, where GetFile returns an SPFile whose
            // Exists is false.
            throw new FileNotFoundException(string.Format("The file {0} does not exist.", strUrl));
        }

        /// <summary>
        /// Web changes take effect in memory at once, so Update does nothing here, unlike the host,
        /// which saves them to the content database.
        /// </summary>
        public void Update()
        {
        }

        public void Dispose()
        {
        }
    }

    public enum SPListTemplateType { GenericList = 100, DocumentLibrary = 101 }

    public enum SPBaseType { GenericList = 0, DocumentLibrary = 1 }

    public class SPListCollection : IEnumerable<SPList>
    {
        readonly SPWeb m_web;
        readonly List<SPList> m_lists;

        internal SPListCollection(SPWeb web, List<SPList> lists)
        {
            m_web = web;
            m_lists = lists;
        }

        public int Count { get { return m_lists.Count; } }

        public SPList this[string title]
        {
            get
            {
                var list = m_lists.FirstOrDefault(l => string.Equals(l.Title, title, StringComparison.OrdinalIgnoreCase));
                if (list == null)
                    throw new ArgumentException(string.Format("List '{0}' does not exist at site with URL '{1}'.", title, m_web.Url));
                return list;
            }
        }

        public SPList this[Guid id] { get { return m_lists.First(l => l.ID == id); } }

        public SPList TryGetList(string title)
        {
            return m_lists.FirstOrDefault(l => string.Equals(l.Title, title, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Creates a list; a document library keeps its files under a folder named after its title.</summary>
        public Guid Add(string title, string description, SPListTemplateType templateType)
        {
            SPList list = templateType == SPListTemplateType.DocumentLibrary ? new SPDocumentLibrary(m_web, title) : new SPList(m_web, title, SPBaseType.GenericList);
            lock (m_lists)
                m_lists.Add(list);
            SPList.OnListAdded(list);
            m_web.EventReceivers.Fire(SPEventReceiverType.ListAdded, new SPListEventProperties(m_web, list));
            return list.ID;
        }

        public void Delete(Guid id)
        {
            lock (m_lists)
                m_lists.RemoveAll(l => l.ID == id);
        }

        public IEnumerator<SPList> GetEnumerator()
        {
            lock (m_lists)
                return m_lists.ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class SPList
    {
        /// <summary>Called after a list is created; the host's list event receivers hook in here.</summary>
        public static event Action<SPList> ListAdded;

        internal readonly List<SPListItem> ItemList = new List<SPListItem>();
        int m_lastId;

        internal SPList(SPWeb web, string title, SPBaseType baseType)
        {
            ID = Guid.NewGuid();
            ParentWeb = web;
            Title = title;
            BaseType = baseType;
            Fields = new SPFieldCollection(this, web);
            Fields.AddBuiltIn(SPBuiltInFieldId.ID, "ID", "ID", "Counter");
            Fields.AddBuiltIn(SPBuiltInFieldId.Title, "Title", "Title", "Text");
            var parentType = web.AvailableContentTypes[new SPContentTypeId(baseType == SPBaseType.DocumentLibrary ? "0x0101" : "0x01")];
            ContentTypes = new SPContentTypeCollection(web);
            ContentTypes.Add(new SPContentType(new SPContentTypeId(parentType.Id + "00" + ID.ToString("N").ToUpperInvariant()), ContentTypes, parentType.Name));
            Views = new SPViewCollection(this);
            Views.Add(baseType == SPBaseType.DocumentLibrary ? "All Documents" : "All Items",
                baseType == SPBaseType.DocumentLibrary ? new[] { "DocIcon", "LinkFilename", "Modified", "Editor" } : new[] { "LinkTitle" });
        }

        /// <summary>The list's own content types, each a child of a content type of its web.</summary>
        public SPContentTypeCollection ContentTypes { get; private set; }

        public SPViewCollection Views { get; private set; }

        /// <summary>The list's folder: a library's is named after its title, a list's lies under "Lists".</summary>
        public SPFolder RootFolder { get { return new SPFolder(this is SPDocumentLibrary ? ((SPDocumentLibrary)this).RootFolderName : "Lists/" + Title); } }

        public string DefaultDisplayFormUrl { get { return string.Format("/_layouts/listform.aspx?PageType=4&ListId={0}", ID.ToString("B").ToUpperInvariant()); } }

        public string DefaultEditFormUrl { get { return string.Format("/_layouts/listform.aspx?PageType=6&ListId={0}", ID.ToString("B").ToUpperInvariant()); } }

        /// <summary>A document library takes content types of documents; another list the others.</summary>
        public bool IsContentTypeAllowed(SPContentType contentType)
        {
            return contentType != null && contentType.Id.IsChildOf(new SPContentTypeId("0x0101")) == (BaseType == SPBaseType.DocumentLibrary);
        }

        internal static void OnListAdded(SPList list)
        {
            var handler = ListAdded;
            if (handler != null)
                handler(list);
        }

        public Guid ID { get; private set; }

        public string Title { get; set; }

        public SPWeb ParentWeb { get; private set; }

        public SPBaseType BaseType { get; private set; }

        public SPFieldCollection Fields { get; private set; }

        public SPListItemCollection Items { get { return new SPListItemCollection(this); } }

        public int ItemCount { get { return ItemList.Count; } }

        internal int NextId()
        {
            return ++m_lastId;
        }

        /// <summary>
        /// List changes are already in memory here, so Update does nothing, unlike the host, where
        /// changes are saved only by this call.
        /// </summary>
        public void Update()
        {
        }
    }

    public class SPFolder
    {
        internal SPFolder(string url)
        {
            Url = url;
        }

        /// <summary>The folder's URL relative to its web.</summary>
        public string Url { get; private set; }

        public string Name { get { return Url.Substring(Url.LastIndexOf('/') + 1); } }
    }

    public class SPDocumentLibrary : SPList
    {
        internal SPDocumentLibrary(SPWeb web, string title) : base(web, title, SPBaseType.DocumentLibrary)
        {
            RootFolderName = title;
            Fields.AddBuiltIn(SPBuiltInFieldId.FileLeafRef, "FileLeafRef", "Name", "File");
            Fields.AddBuiltIn(SPBuiltInFieldId.EncodedAbsUrl, "EncodedAbsUrl", "Encoded Absolute URL", "Computed");
        }

        internal string RootFolderName { get; private set; }

        /// <summary>Uploads a file as a new, published item (version 1.0), or a new version of an existing one.</summary>
        public SPFile AddFile(string name, byte[] content)
        {
            var existing = ItemList.FirstOrDefault(i => string.Equals(i.File.Name, name, StringComparison.OrdinalIgnoreCase));
            if (existing != null)
            {
                existing.File.SetContent(content);
                existing.AddVersion();
                return existing.File;
            }
            var item = new SPListItem(this, NextId());
            item.File = new SPFile(item, name, content);
            item["Title"] = Path.GetFileNameWithoutExtension(name);
            item.AddVersion();
            lock (ItemList)
                ItemList.Add(item);
            return item.File;
        }
    }

    public class SPListItemCollection : IEnumerable<SPListItem>
    {
        readonly SPList m_list;

        internal SPListItemCollection(SPList list)
        {
            m_list = list;
        }

        public int Count { get { return m_list.ItemList.Count; } }

        public SPListItem this[int index] { get { return m_list.ItemList[index]; } }

        public SPListItem GetItemById(int id)
        {
            var item = m_list.ItemList.FirstOrDefault(i => i.ID == id);
            if (item == null)
                throw new ArgumentException(string.Format("Item does not exist: {0}", id));
            return item;
        }

        public SPListItem Add()
        {
            return new SPListItem(m_list, 0);
        }

        public void DeleteItemById(int id)
        {
            lock (m_list.ItemList)
                m_list.ItemList.RemoveAll(i => i.ID == id);
        }

        public IEnumerator<SPListItem> GetEnumerator()
        {
            lock (m_list.ItemList)
                return m_list.ItemList.ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public enum SPFileLevel { Published = 1, Draft = 2, Checkout = 255 }

    public class SPListItemVersion
    {
        internal SPListItemVersion(string label, SPFileLevel level)
        {
            VersionLabel = label;
            Level = level;
            Created = DateTime.Now;
        }

        public string VersionLabel { get; private set; }

        public SPFileLevel Level { get; private set; }

        public DateTime Created { get; private set; }
    }

    /// <summary>Versions of an item, newest first.</summary>
    public class SPListItemVersionCollection : IEnumerable<SPListItemVersion>
    {
        readonly List<SPListItemVersion> m_versions;

        internal SPListItemVersionCollection(List<SPListItemVersion> versions)
        {
            m_versions = versions;
        }

        public int Count { get { return m_versions.Count; } }

        public SPListItemVersion this[int index] { get { return m_versions[index]; } }

        public IEnumerator<SPListItemVersion> GetEnumerator()
        {
            return m_versions.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class SPListItem
    {
        readonly Dictionary<string, object> m_values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        readonly List<SPListItemVersion> m_versions = new List<SPListItemVersion>();

        internal SPListItem(SPList list, int id)
        {
            ParentList = list;
            ID = id;
        }

        public int ID { get; private set; }

        public SPList ParentList { get; private set; }

        public SPFieldCollection Fields { get { return ParentList.Fields; } }

        public SPFile File { get; internal set; }

        public string Title { get { return this["Title"] as string; } }

        public string Name { get { return File != null ? File.Name : Title; } }

        public string DisplayName { get { return File != null ? Path.GetFileNameWithoutExtension(File.Name) : Title; } }

        /// <summary>The item's URL relative to its web.</summary>
        public string Url { get { return File != null ? File.Url : string.Format("Lists/{0}/{1}_.000", ParentList.Title, ID); } }

        public SPListItemVersionCollection Versions { get { return new SPListItemVersionCollection(m_versions); } }

        public SPContentTypeId ContentTypeId { get { return ParentList.ContentTypes.First().Id; } }

        internal void AddVersion()
        {
            m_versions.Insert(0, new SPListItemVersion(string.Format("{0}.0", m_versions.Count + 1), SPFileLevel.Published));
        }

        public object this[string fieldName]
        {
            get
            {
                switch (fieldName)
                {
                    case "ID":
                        return ID;
                    case "FileLeafRef":
                        return File == null ? null : File.Name;
                    case "File_x0020_Type":
                        return File == null ? null : Path.GetExtension(File.Name).TrimStart('.');
                    case "EncodedAbsUrl":
                        return File == null ? null : Uri.EscapeUriString(ParentList.ParentWeb.Url + "/" + File.Url);
                }
                // An unknown field name gives null on reading here, and setting one stores the
                // value under that name; the host throws an ArgumentException for a field the list
                // does not have.
                var field = Fields.TryGetField(fieldName);
                object value;
                return m_values.TryGetValue(field != null ? field.InternalName : fieldName, out value) ? value : null;
            }
            set
            {
                var field = Fields.TryGetField(fieldName);
                m_values[field != null ? field.InternalName : fieldName] = value;
            }
        }

        public object this[Guid fieldId]
        {
            get { return this[Fields[fieldId].InternalName]; }
            set { this[Fields[fieldId].InternalName] = value; }
        }

        /// <summary>Saves the item without a new version.</summary>
        public void SystemUpdate(bool incrementListItemVersion)
        {
            Save();
            if (incrementListItemVersion)
                AddVersion();
        }

        /// <summary>Saves the item as a new version.</summary>
        public void Update()
        {
            // Each Update adds a major version in this stub, unlike the host, which adds one only
            // when versioning is enabled on the list.
            Save();
            AddVersion();
        }

        void Save()
        {
            if (ID != 0)
                return;
            ID = ParentList.NextId();
            lock (ParentList.ItemList)
                ParentList.ItemList.Add(this);
        }

        public void Delete()
        {
            lock (ParentList.ItemList)
                ParentList.ItemList.Remove(this);
        }
    }

    public class SPFile
    {
        byte[] m_content;

        internal SPFile(SPListItem item, string name, byte[] content)
        {
            Item = item;
            Name = name;
            m_content = content;
        }

        internal void SetContent(byte[] content)
        {
            m_content = content;
        }

        public string Name { get; private set; }

        public SPListItem Item { get; private set; }

        /// <summary>The file's URL relative to its web, e.g. "Shared Documents/a.pdf".</summary>
        public string Url { get { return ((SPDocumentLibrary)Item.ParentList).RootFolderName + "/" + Name; } }

        public string ServerRelativeUrl { get { return Item.ParentList.ParentWeb.ServerRelativeUrl.TrimEnd('/') + "/" + Url; } }

        public long Length { get { return m_content.LongLength; } }

        /// <summary>
        /// Always true in this stub, unlike the host, where Exists is false for a URL that has no
        /// file.
        /// </summary>
        public bool Exists { get { return true; } }

        public byte[] OpenBinary()
        {
            return (byte[])m_content.Clone();
        }

        public Stream OpenBinaryStream()
        {
            return new MemoryStream(m_content, false);
        }
    }

    public static class SPBuiltInFieldId
    {
        public static readonly Guid ID = new Guid("1d22ea11-1e32-424e-89ab-9fedbadb6ce1");
        public static readonly Guid Title = new Guid("fa564e0f-0c70-4ab9-b863-0177e6ddd247");
        public static readonly Guid FileLeafRef = new Guid("8553196d-ec8d-4564-9861-3dbe931050c8");
        public static readonly Guid EncodedAbsUrl = new Guid("7177cfc7-f399-4d4d-905d-37dd51bc90bf");
    }

    public class SPField
    {
        public SPField(SPFieldCollection fields, string fieldName) : this(fields, "Text", fieldName)
        {
        }

        public SPField(SPFieldCollection fields, string typeName, string displayName)
        {
            ParentFields = fields;
            Id = Guid.NewGuid();
            TypeAsString = typeName;
            Title = displayName;
            // The internal name is the display name unchanged here, unlike the host, which escapes
            // characters such as spaces (a display name "My Field" becomes "My_x0020_Field").
            InternalName = displayName;
        }

        public SPFieldCollection ParentFields { get; private set; }

        public Guid Id { get; internal set; }

        public string InternalName { get; internal set; }

        public string StaticName { get { return InternalName; } }

        public string Title { get; set; }

        public string TypeAsString { get; internal set; }

        public string Group { get; set; }

        public bool Hidden { get; set; }

        public bool Required { get; set; }

        public bool? ShowInNewForm { get; set; }

        public bool? ShowInEditForm { get; set; }

        public bool? ShowInDisplayForm { get; set; }

        /// <summary>The control that shows the field's value on a list form.</summary>
        public virtual WebControls.BaseFieldControl FieldRenderingControl
        {
            get { return new WebControls.BaseFieldControl { FieldName = InternalName }; }
        }

        public virtual void OnAdded(SPAddFieldOptions op)
        {
        }

        public virtual void OnAddingToContentType(SPContentType contentType)
        {
        }

        /// <summary>
        /// Field changes stay in memory, so Update does nothing here, unlike the host, which saves
        /// a field's changed properties only on Update.
        /// </summary>
        public virtual void Update()
        {
        }

        public virtual void Delete()
        {
            ParentFields.Delete(InternalName);
        }
    }

    [Flags]
    public enum SPAddFieldOptions { Default = 0, AddToDefaultContentType = 1, AddFieldInternalNameHint = 8, AddFieldToDefaultView = 16, AddToAllContentTypes = 4 }

    public class SPFieldCollection : IEnumerable<SPField>
    {
        readonly List<SPField> m_fields = new List<SPField>();

        internal SPFieldCollection(SPList list, SPWeb web)
        {
            List = list;
            Web = web;
        }

        public SPList List { get; private set; }

        public SPWeb Web { get; private set; }

        public int Count { get { return m_fields.Count; } }

        internal void AddBuiltIn(Guid id, string internalName, string title, string type)
        {
            m_fields.Add(new SPField(this, type, title) { Id = id, InternalName = internalName });
        }

        public SPField this[Guid id]
        {
            get
            {
                var field = m_fields.FirstOrDefault(f => f.Id == id);
                if (field == null)
                    throw new ArgumentException(string.Format("Field with the id {0} does not exist.", id));
                return field;
            }
        }

        public SPField this[string displayName]
        {
            get
            {
                var field = TryGetField(displayName);
                if (field == null)
                    throw new ArgumentException(string.Format("Field '{0}' does not exist.", displayName));
                return field;
            }
        }

        internal SPField TryGetField(string name)
        {
            lock (m_fields)
                return m_fields.FirstOrDefault(f => f.InternalName == name) ?? m_fields.FirstOrDefault(f => f.Title == name);
        }

        public bool ContainsField(string fieldName)
        {
            return TryGetField(fieldName) != null;
        }

        public bool ContainsFieldWithStaticName(string staticName)
        {
            return m_fields.Any(f => f.StaticName == staticName);
        }

        /// <summary>A new field of a type: a custom type registered in the farm gets its own field class.</summary>
        public SPField CreateNewField(string typeName, string displayName)
        {
            Type fieldType;
            if (SPFarm.Local.FieldTypes.TryGetValue(typeName, out fieldType))
                return (SPField)Activator.CreateInstance(fieldType, this, typeName, displayName);
            return new SPField(this, typeName, displayName);
        }

        public SPField GetFieldByInternalName(string internalName)
        {
            var field = m_fields.FirstOrDefault(f => f.InternalName == internalName);
            if (field == null)
                throw new ArgumentException(string.Format("Field '{0}' does not exist.", internalName));
            return field;
        }

        /// <summary>Adds a field (a copy of one from another collection, or a new one) and returns its internal name.</summary>
        public string Add(SPField field)
        {
            var added = field.ParentFields == this ? field : Copy(field);
            lock (m_fields)
                m_fields.Add(added);
            added.OnAdded(SPAddFieldOptions.Default);
            return added.InternalName;
        }

        SPField Copy(SPField field)
        {
            var copy = (SPField)System.Runtime.Serialization.FormatterServices.GetUninitializedObject(field.GetType());
            foreach (var info in typeof(SPField).GetProperties().Where(p => p.CanWrite && p.GetSetMethod(true) != null))
                info.GetSetMethod(true).Invoke(copy, new[] { info.GetValue(field) });
            typeof(SPField).GetProperty("ParentFields").GetSetMethod(true).Invoke(copy, new object[] { this });
            return copy;
        }

        public void Delete(string strName)
        {
            lock (m_fields)
                m_fields.Remove(this[strName]);
        }

        public IEnumerator<SPField> GetEnumerator()
        {
            lock (m_fields)
                return m_fields.ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}

namespace Microsoft.SharePoint.Administration
{
    public class SPSiteCollection : IEnumerable<SPSite>
    {
        readonly SPWebApplication m_webApplication;

        internal SPSiteCollection(SPWebApplication webApplication)
        {
            m_webApplication = webApplication;
        }

        List<SPSite> Sites
        {
            get
            {
                lock (SPSite.AllSites)
                    return SPSite.AllSites.Where(s => s.WebApplication == m_webApplication).Select(s => new SPSite(s)).ToList();
            }
        }

        public int Count { get { return Sites.Count; } }

        public SPSite this[int index] { get { return Sites[index]; } }

        /// <summary>Creates a site collection at a path of the web application, with the given user interface version (4 or 15).</summary>
        public SPSite Add(string siteUrl, string title, int uiVersion)
        {
            string url = m_webApplication.GetResponseUri(SPUrlZone.Default).ToString().TrimEnd('/') + "/" + siteUrl.Trim('/');
            return SPSite.Create(m_webApplication, url.TrimEnd('/'), title, uiVersion);
        }

        public void Delete(string siteUrl)
        {
            lock (SPSite.AllSites)
                SPSite.AllSites.RemoveAll(s => s.WebApplication == m_webApplication && s.Url.EndsWith("/" + siteUrl.Trim('/')));
        }

        public IEnumerator<SPSite> GetEnumerator()
        {
            return Sites.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}

namespace Microsoft.SharePoint
{
    /// <summary>The site and web of the current request, found from its URL.</summary>
    public sealed class SPContext
    {
        SPContext(SPSite site, SPWeb web)
        {
            Site = site;
            Web = web;
        }

        public SPSite Site { get; private set; }

        public SPWeb Web { get; private set; }

        /// <summary>Null outside a request, or for a request no site collection holds.</summary>
        public static SPContext Current
        {
            get { return System.Web.HttpContext.Current == null ? null : GetContext(System.Web.HttpContext.Current); }
        }

        public static SPContext GetContext(System.Web.HttpContext context)
        {
            var cached = context.Items[typeof(SPContext)] as SPContext;
            if (cached != null)
                return cached;
            SPSite site;
            try
            {
                site = new SPSite(context.Request.Url.ToString());
            }
            catch (System.IO.FileNotFoundException)
            {
                return null;
            }
            var path = Uri.UnescapeDataString(context.Request.Url.AbsolutePath).TrimEnd('/') + "/";
            var web = site.AllWebs.Where(w => path.StartsWith(w.ServerRelativeUrl.TrimEnd('/') + "/", StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(w => w.ServerRelativeUrl.Length).FirstOrDefault() ?? site.RootWeb;
            var result = new SPContext(site, web);
            context.Items[typeof(SPContext)] = result;
            return result;
        }
    }
}
