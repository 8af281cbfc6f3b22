// Stand-in for the host program's features: definitions installed in the farm, and features
// activated at their scope (farm, web application, site collection, web), calling their receivers
// the way the host does.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Microsoft.SharePoint.Administration;

namespace Microsoft.SharePoint
{
    public enum SPFeatureScope { ScopeInvalid, Farm, WebApplication, Site, Web }

    public class SPFeatureDefinition
    {
        public SPFeatureDefinition(Guid id, string displayName, SPFeatureScope scope, Type receiverType)
        {
            Id = id;
            DisplayName = displayName;
            Scope = scope;
            ReceiverType = receiverType;
        }

        public Guid Id { get; private set; }

        public string DisplayName { get; private set; }

        public SPFeatureScope Scope { get; private set; }

        /// <summary>The feature receiver class, or null for a feature without one.</summary>
        public Type ReceiverType { get; private set; }

        /// <summary>What the feature's element files provision where it is activated, before its receiver runs.</summary>
        public Action<SPFeature> ProvisionElements { get; set; }

        /// <summary>What deactivation removes of the elements, after the receiver's FeatureDeactivating.</summary>
        public Action<SPFeature> UnprovisionElements { get; set; }

        internal SPFeatureReceiver CreateReceiver()
        {
            return ReceiverType == null ? null : (SPFeatureReceiver)Activator.CreateInstance(ReceiverType);
        }
    }

    public class SPFeatureDefinitionCollection : IEnumerable<SPFeatureDefinition>
    {
        readonly Dictionary<Guid, SPFeatureDefinition> m_definitions = new Dictionary<Guid, SPFeatureDefinition>();

        internal SPFeatureDefinitionCollection(SPFarm farm)
        {
        }

        public SPFeatureDefinition this[Guid id] { get { SPFeatureDefinition d; return m_definitions.TryGetValue(id, out d) ? d : null; } }

        /// <summary>Installs a feature: the definition joins the farm, then its receiver's FeatureInstalled runs.</summary>
        public void Add(SPFeatureDefinition definition)
        {
            m_definitions[definition.Id] = definition;
            var receiver = definition.CreateReceiver();
            if (receiver != null)
                receiver.FeatureInstalled(new SPFeatureReceiverProperties(definition, null));
        }

        /// <summary>Uninstalls a feature: its receiver's FeatureUninstalling runs, then the definition leaves the farm.</summary>
        public void Remove(Guid id)
        {
            var definition = this[id];
            if (definition == null)
                return;
            var receiver = definition.CreateReceiver();
            if (receiver != null)
                receiver.FeatureUninstalling(new SPFeatureReceiverProperties(definition, null));
            m_definitions.Remove(id);
        }

        public IEnumerator<SPFeatureDefinition> GetEnumerator()
        {
            return m_definitions.Values.ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class SPFeature
    {
        internal SPFeature(object parent, SPFeatureDefinition definition)
        {
            Parent = parent;
            Definition = definition;
        }

        /// <summary>The SPFarm, SPWebApplication, SPSite or SPWeb the feature is active on.</summary>
        public object Parent { get; internal set; }

        public SPFeatureDefinition Definition { get; private set; }

        public Guid DefinitionId { get { return Definition.Id; } }
    }

    public class SPFeatureReceiverProperties
    {
        public SPFeatureReceiverProperties(SPFeatureDefinition definition, SPFeature feature)
        {
            Definition = definition;
            Feature = feature;
        }

        public SPFeatureDefinition Definition { get; private set; }

        public SPFeature Feature { get; private set; }
    }

    public abstract class SPFeatureReceiver
    {
        public virtual void FeatureActivated(SPFeatureReceiverProperties properties)
        {
        }

        public virtual void FeatureDeactivating(SPFeatureReceiverProperties properties)
        {
        }

        public virtual void FeatureInstalled(SPFeatureReceiverProperties properties)
        {
        }

        public virtual void FeatureUninstalling(SPFeatureReceiverProperties properties)
        {
        }

        public virtual void FeatureUpgrading(SPFeatureReceiverProperties properties, string upgradeActionName, IDictionary<string, string> parameters)
        {
        }
    }

    /// <summary>The features active on one farm, web application, site collection or web.</summary>
    public class SPFeatureCollection : IEnumerable<SPFeature>
    {
        readonly List<SPFeature> m_features = new List<SPFeature>();
        readonly Func<object> m_parent;

        internal SPFeatureCollection(object parent) : this(() => parent)
        {
        }

        internal SPFeatureCollection(Func<object> parent)
        {
            m_parent = parent;
        }

        public int Count { get { return m_features.Count; } }

        public SPFeature this[Guid featureId] { get { lock (m_features) return m_features.FirstOrDefault(f => f.DefinitionId == featureId); } }

        public SPFeature Add(Guid featureId)
        {
            return Add(featureId, false);
        }

        /// <summary>Activates an installed feature here and runs its receiver's FeatureActivated.</summary>
        public SPFeature Add(Guid featureId, bool force)
        {
            var existing = this[featureId];
            if (existing != null)
            {
                if (!force)
                    throw new InvalidOperationException(string.Format("Feature '{0}' is already activated at this scope.", featureId));
                // With force on an active feature, this stub returns the existing feature without
                // running anything, unlike the host, where a forced activation activates the
                // feature again and runs its receiver's FeatureActivated once more.
                return existing;
            }
            var definition = SPFarm.Local.FeatureDefinitions[featureId];
            if (definition == null)
                throw new InvalidOperationException(string.Format("Feature '{0}' is not installed in this farm.", featureId));
            var feature = new SPFeature(m_parent(), definition);
            lock (m_features)
                m_features.Add(feature);
            if (definition.ProvisionElements != null)
                definition.ProvisionElements(feature);
            var receiver = definition.CreateReceiver();
            if (receiver != null)
            {
                try
                {
                    receiver.FeatureActivated(new SPFeatureReceiverProperties(definition, feature));
                }
                catch
                {
                    lock (m_features)
                        m_features.Remove(feature);
                    throw;
                }
            }
            return feature;
        }

        public void Remove(Guid featureId)
        {
            Remove(featureId, false);
        }

        /// <summary>Runs the receiver's FeatureDeactivating, then deactivates the feature.</summary>
        public void Remove(Guid featureId, bool force)
        {
            // The force flag is not read in this stub, so a FeatureDeactivating that throws leaves
            // the feature active, unlike the host, where force deactivates the feature despite
            // such errors.
            var feature = this[featureId];
            if (feature == null)
                throw new InvalidOperationException(string.Format("Feature '{0}' is not activated at this scope.", featureId));
            feature.Parent = m_parent();
            var receiver = feature.Definition.CreateReceiver();
            if (receiver != null)
                receiver.FeatureDeactivating(new SPFeatureReceiverProperties(feature.Definition, feature));
            if (feature.Definition.UnprovisionElements != null)
                feature.Definition.UnprovisionElements(feature);
            lock (m_features)
                m_features.Remove(feature);
        }

        /// <summary>Runs the receiver's FeatureUpgrading on an active feature, as a solution upgrade does.</summary>
        public void Upgrade(Guid featureId, string upgradeActionName, IDictionary<string, string> parameters)
        {
            var feature = this[featureId];
            var receiver = feature == null ? null : feature.Definition.CreateReceiver();
            if (receiver != null)
            {
                feature.Parent = m_parent();
                receiver.FeatureUpgrading(new SPFeatureReceiverProperties(feature.Definition, feature), upgradeActionName, parameters ?? new Dictionary<string, string>());
            }
        }

        public IEnumerator<SPFeature> GetEnumerator()
        {
            lock (m_features)
                return m_features.ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
