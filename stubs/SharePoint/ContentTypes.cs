// Stand-in for the host program's content types, views, groups, property bags, list event
// receivers and custom actions: only the members this code calls, in memory.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;

namespace Microsoft.SharePoint
{
    /// <summary>
    /// Keeps content types, field links, views, groups, property bags, event receiver registrations
    /// and custom actions in in-memory lists, and each collection enumerates over a copy so callers
    /// may add or remove items while iterating. Content type ids compare without regard to case,
    /// and one id is a child of another when it starts with it. Saving a content type with
    /// updateChildren walks every web of its site. To each list that holds a derived content type,
    /// it adds the root web's columns the content type links but the list lacks. Registered
    /// ListAdded receivers are created from their type name and called when a web's lists raise
    /// that event.
    /// </summary>
    public struct SPContentTypeId
    {
        readonly string m_id;

        public SPContentTypeId(string id)
        {
            m_id = id.ToUpperInvariant().Replace("0X", "0x");
        }

        public bool IsChildOf(SPContentTypeId parent)
        {
            return m_id.StartsWith(parent.m_id, StringComparison.OrdinalIgnoreCase);
        }

        public override string ToString()
        {
            return m_id;
        }

        public override bool Equals(object obj)
        {
            return obj is SPContentTypeId && string.Equals(((SPContentTypeId)obj).m_id, m_id, StringComparison.OrdinalIgnoreCase);
        }

        public override int GetHashCode()
        {
            return m_id.ToUpperInvariant().GetHashCode();
        }

        public static bool operator ==(SPContentTypeId a, SPContentTypeId b)
        {
            return a.Equals(b);
        }

        public static bool operator !=(SPContentTypeId a, SPContentTypeId b)
        {
            return !a.Equals(b);
        }
    }

    public class SPFieldLink
    {
        public SPFieldLink(SPField field)
        {
            if (field == null)
                throw new ArgumentNullException("field");
            Id = field.Id;
            Name = field.InternalName;
        }

        public Guid Id { get; private set; }

        public string Name { get; private set; }
    }

    public class SPFieldLinkCollection : IEnumerable<SPFieldLink>
    {
        readonly List<SPFieldLink> m_links = new List<SPFieldLink>();

        public void Add(SPFieldLink fieldLink)
        {
            if (m_links.All(l => l.Id != fieldLink.Id))
                m_links.Add(fieldLink);
        }

        public void Delete(Guid id)
        {
            m_links.RemoveAll(l => l.Id == id);
        }

        public IEnumerator<SPFieldLink> GetEnumerator()
        {
            return m_links.ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class SPContentType
    {
        readonly SPContentTypeCollection m_collection;

        public SPContentType(SPContentTypeId id, SPContentTypeCollection contentTypes, string name)
        {
            Id = id;
            m_collection = contentTypes;
            Name = name;
            FieldLinks = new SPFieldLinkCollection();
        }

        public SPContentTypeId Id { get; private set; }

        public string Name { get; set; }

        public SPFieldLinkCollection FieldLinks { get; private set; }

        public SPWeb ParentWeb { get { return m_collection.Web; } }

        public void Update()
        {
            Update(false, false);
        }

        /// <summary>
        /// Saves the content type; with updateChildren its field links reach the lists whose content
        /// types derive from it: each list gains a copy of the site column it lacks.
        /// </summary>
        public void Update(bool updateChildren, bool throwOnSealedOrReadOnly)
        {
            // Update() and Update with updateChildren false return here without saving anything,
            // and throwOnSealedOrReadOnly is never read. SharePoint instead persists the content
            // type and, when that flag is set, throws for a sealed or read-only one.
            if (!updateChildren)
                return;
            var rootWeb = ParentWeb.Site.RootWeb;
            foreach (var web in ParentWeb.Site.AllWebs)
                foreach (var list in web.Lists)
                {
                    if (!list.ContentTypes.Any(c => c.Id.IsChildOf(Id)))
                        continue;
                    foreach (var link in FieldLinks)
                    {
                        var column = rootWeb.Fields.FirstOrDefault(f => f.Id == link.Id);
                        if (column == null || list.Fields.ContainsField(column.InternalName))
                            continue;
                        column.OnAddingToContentType(this);
                        list.Fields.Add(column);
                    }
                }
        }
    }

    public class SPContentTypeCollection : IEnumerable<SPContentType>
    {
        readonly List<SPContentType> m_contentTypes = new List<SPContentType>();

        internal SPContentTypeCollection(SPWeb web)
        {
            Web = web;
        }

        internal SPWeb Web { get; private set; }

        public int Count { get { return m_contentTypes.Count; } }

        public SPContentType this[SPContentTypeId id] { get { return m_contentTypes.FirstOrDefault(c => c.Id == id); } }

        public SPContentType this[string name] { get { return m_contentTypes.FirstOrDefault(c => c.Name == name); } }

        public SPContentType Add(SPContentType contentType)
        {
            m_contentTypes.Add(contentType);
            return contentType;
        }

        public IEnumerator<SPContentType> GetEnumerator()
        {
            return m_contentTypes.ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    /// <summary>The internal names of a view's columns, in their order.</summary>
    public class SPViewFieldCollection : IEnumerable
    {
        readonly List<string> m_fields;

        internal SPViewFieldCollection(IEnumerable<string> fields)
        {
            m_fields = fields.ToList();
        }

        public int Count { get { return m_fields.Count; } }

        public string this[int index] { get { return m_fields[index]; } }

        public void Add(string strField)
        {
            if (!m_fields.Contains(strField))
                m_fields.Add(strField);
        }

        public void Delete(string strField)
        {
            m_fields.Remove(strField);
        }

        public void MoveFieldTo(string strField, int index)
        {
            if (!m_fields.Remove(strField))
                throw new ArgumentException(string.Format("The field {0} is not in the view.", strField));
            m_fields.Insert(Math.Min(index, m_fields.Count), strField);
        }

        public IEnumerator GetEnumerator()
        {
            return m_fields.ToList().GetEnumerator();
        }
    }

    public class SPView
    {
        internal SPView(SPList list, string title, IEnumerable<string> fields)
        {
            ID = Guid.NewGuid();
            ParentList = list;
            Title = title;
            ViewFields = new SPViewFieldCollection(fields);
        }

        public Guid ID { get; private set; }

        public string Title { get; set; }

        public SPList ParentList { get; private set; }

        public SPViewFieldCollection ViewFields { get; private set; }

        /// <summary>
        /// Empty in this stub, so view changes live only in memory, whereas SharePoint's
        /// SPView.Update saves them to the list.
        /// </summary>
        public void Update()
        {
        }
    }

    public class SPViewCollection : IEnumerable<SPView>
    {
        readonly SPList m_list;
        readonly List<SPView> m_views = new List<SPView>();

        internal SPViewCollection(SPList list)
        {
            m_list = list;
        }

        public int Count { get { return m_views.Count; } }

        public SPView this[int index] { get { return m_views[index]; } }

        public SPView Add(string title, IEnumerable<string> fields)
        {
            var view = new SPView(m_list, title, fields);
            m_views.Add(view);
            return view;
        }

        public IEnumerator<SPView> GetEnumerator()
        {
            return m_views.ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class SPGroup : SPPrincipal
    {
        internal SPGroup(int id, string name, SPMember owner, string description)
        {
            ID = id;
            Name = name;
            Owner = owner;
            Description = description;
        }

        public SPMember Owner { get; private set; }

        public string Description { get; set; }
    }

    public class SPGroupCollection : IEnumerable<SPGroup>
    {
        readonly List<SPGroup> m_groups = new List<SPGroup>();
        int m_lastId = 2;

        public int Count { get { return m_groups.Count; } }

        public void Add(string name, SPMember owner, SPUser defaultUser, string description)
        {
            if (m_groups.Any(g => g.Name == name))
                throw new SPException(string.Format("The specified name is already in use: {0}", name));
            m_groups.Add(new SPGroup(++m_lastId, name, owner, description));
        }

        public void RemoveByID(int id)
        {
            m_groups.RemoveAll(g => g.ID == id);
        }

        public IEnumerator<SPGroup> GetEnumerator()
        {
            return m_groups.ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class SPPropertyBag : StringDictionary
    {
        /// <summary>
        /// Empty in this stub, so the properties are never persisted, whereas SharePoint's Update
        /// saves the bag's values.
        /// </summary>
        public void Update()
        {
        }
    }

    public enum SPEventReceiverType { ListAdding = 104, ListAdded = 10104, ListDeleting = 105, ListDeleted = 10105 }

    public class SPEventReceiverDefinition
    {
        public SPEventReceiverType Type { get; internal set; }

        public string Assembly { get; internal set; }

        public string Class { get; internal set; }
    }

    /// <summary>Event receivers registered on a web; the web's list events call them.</summary>
    public class SPEventReceiverDefinitionCollection : IEnumerable<SPEventReceiverDefinition>
    {
        readonly List<SPEventReceiverDefinition> m_receivers = new List<SPEventReceiverDefinition>();

        public int Count { get { return m_receivers.Count; } }

        public void Add(SPEventReceiverType receiverType, string assembly, string className)
        {
            m_receivers.Add(new SPEventReceiverDefinition { Type = receiverType, Assembly = assembly, Class = className });
        }

        public void Remove(SPEventReceiverDefinition definition)
        {
            m_receivers.Remove(definition);
        }

        internal void Fire(SPEventReceiverType type, SPListEventProperties properties)
        {
            foreach (var definition in m_receivers.Where(r => r.Type == type).ToList())
            {
                var receiver = (SPListEventReceiver)Activator.CreateInstance(System.Type.GetType(definition.Class + ", " + definition.Assembly, true));
                // Receivers of any other type are created but never called here, while SharePoint
                // invokes their matching ListAdding, ListDeleting or ListDeleted method.
                if (type == SPEventReceiverType.ListAdded)
                    receiver.ListAdded(properties);
            }
        }

        public IEnumerator<SPEventReceiverDefinition> GetEnumerator()
        {
            return m_receivers.ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class SPListEventProperties
    {
        internal SPListEventProperties(SPWeb web, SPList list)
        {
            Web = web;
            List = list;
        }

        public SPWeb Web { get; private set; }

        public SPList List { get; private set; }

        public Guid ListId { get { return List.ID; } }
    }

    public class SPListEventReceiver
    {
        public virtual void ListAdded(SPListEventProperties properties)
        {
        }
    }

    public enum SPUserCustomActionRegistrationType { None, List, ContentType, ProgId, FileType }

    public class SPUserCustomAction
    {
        public string CommandUIExtension { get; set; }
        public string Description { get; set; }
        public string Group { get; set; }
        public string ImageUrl { get; set; }
        public string Location { get; set; }
        public string Name { get; set; }
        public string RegistrationId { get; set; }
        public SPUserCustomActionRegistrationType RegistrationType { get; set; }
        public SPBasePermissions Rights { get; set; }
        public string ScriptBlock { get; set; }
        public string ScriptSrc { get; set; }
        public int Sequence { get; set; }
        public string Title { get; set; }
        public string Url { get; set; }
    }
}

namespace Microsoft.SharePoint.Workflow
{
    public class SPWorkflowAssociation
    {
        public Guid Id { get; internal set; }
    }
}

namespace Microsoft.SharePoint.WebPartPages
{
    /// <summary>A web part of the host's pages: it renders through RenderWebPart.</summary>
    public class WebPart : System.Web.UI.WebControls.WebControl
    {
        protected override void Render(System.Web.UI.HtmlTextWriter writer)
        {
            RenderWebPart(writer);
        }

        protected virtual void RenderWebPart(System.Web.UI.HtmlTextWriter output)
        {
        }
    }
}
