// Stand-in for the IIS configuration API (Microsoft.Web.Administration): the application pools of
// this machine's web server. No IIS runs here, so pools are those this process has registered.
using System;
using System.Collections.Generic;

namespace Microsoft.Web.Administration
{
    public enum ObjectState { Starting, Started, Stopping, Stopped, Unknown }

    public sealed class ApplicationPool
    {
        internal ApplicationPool(string name)
        {
            Name = name;
            State = ObjectState.Started;
        }

        public string Name { get; private set; }

        public ObjectState State { get; private set; }

        public ObjectState Stop()
        {
            return State = ObjectState.Stopped;
        }

        public ObjectState Start()
        {
            return State = ObjectState.Started;
        }
    }

    public sealed class ApplicationPoolCollection
    {
        static readonly Dictionary<string, ApplicationPool> s_pools = new Dictionary<string, ApplicationPool>(StringComparer.OrdinalIgnoreCase);

        /// <summary>The pool of that name, or null when the web server has none.</summary>
        public ApplicationPool this[string name]
        {
            get
            {
                lock (s_pools)
                {
                    ApplicationPool pool;
                    return s_pools.TryGetValue(name, out pool) ? pool : null;
                }
            }
        }

        public ApplicationPool Add(string name)
        {
            lock (s_pools)
                return s_pools[name] = new ApplicationPool(name);
        }
    }

    public sealed class ServerManager : IDisposable
    {
        public ServerManager()
        {
            ApplicationPools = new ApplicationPoolCollection();
        }

        public ApplicationPoolCollection ApplicationPools { get; private set; }

        public void CommitChanges()
        {
        }

        public void Dispose()
        {
        }
    }
}
