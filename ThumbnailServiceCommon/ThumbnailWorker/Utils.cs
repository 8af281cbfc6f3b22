/*
 * Builds connection details for the worker service: a net.tcp address on localhost at a fixed
 * port, and a NetTcpBinding read from a named entry in a given configuration file instead of the
 * application's own. The public GetTcpBinding opens that file through OpenMappedExeConfiguration,
 * takes its service model section group and passes it to the private overload, which copies the
 * matching binding's settings onto a new binding object. Callers on both ends can use these so
 * that their addresses and bindings agree.
 */
using System;
using System.Configuration;
using System.ServiceModel;
using System.ServiceModel.Configuration;

namespace ThumbnailServiceCommon.ThumbnailWorker
{
    public static class Utils
    {
        public const string AddressName = "ThumbnailWorker";

        /// <summary>
        /// Loopback port of the worker's endpoint; one worker listens on it at a time.
        /// </summary>
        public const int Port = 8731;

        public static EndpointAddress GetEndpointAddress(string instanceName)
        {
            if(string.IsNullOrEmpty(instanceName))
            {
                throw new ArgumentException("instanceName is null or empty");
            }

            return new EndpointAddress(string.Format("net.tcp://localhost:{0}/{1}/{2}", Port, instanceName, AddressName));
        }

        public static NetTcpBinding GetTcpBinding(string configFilePath, string bindingName)
        {
            if (string.IsNullOrEmpty(configFilePath))
            {
                throw new ArgumentException("configFilePath is null or empty");
            }

            if (string.IsNullOrEmpty(bindingName))
            {
                throw new ArgumentException("bindingName is null or empty");
            }
            var fileMap = new ExeConfigurationFileMap { ExeConfigFilename = configFilePath };
            var config = ConfigurationManager.OpenMappedExeConfiguration(fileMap, ConfigurationUserLevel.None);
            var group = ServiceModelSectionGroup.GetSectionGroup(config);
            return GetTcpBinding(group, bindingName);
        }

        private static NetTcpBinding GetTcpBinding(ServiceModelSectionGroup group, string name)
        {
            if (group == null)
            {
                throw new ArgumentNullException("group");
            }

            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentException("name is null or empty");
            }

            // Returns null instead of throwing when the file has no netTcpBinding section or
            // no binding of that name.
            var bindings = group.Bindings["netTcpBinding"];

            if (bindings == null)
            {
                return null;
            }

            foreach (var binding in bindings.ConfiguredBindings)
            {
                // Names match case-insensitively and the first match wins.
                if (binding.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                {
                    // The cast holds because the entries come from the netTcpBinding section.
                    var bindingElement = (NetTcpBindingElement)binding;
                    var result = new NetTcpBinding();
                    // ApplyConfiguration copies the configured settings onto the new binding,
                    // which would otherwise keep the NetTcpBinding defaults.
                    bindingElement.ApplyConfiguration(result);
                    return result;
                }
            }

            return null;
        }
    }
}
