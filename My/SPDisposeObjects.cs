/*
 * Defers disposal of SharePoint SPSite and SPWeb objects per thread: callers queue them with Add,
 * and a later Dispose on the same thread drains both queues and hands them to
 * Shared.DisposeSiteAndWebs. Each managed thread id maps to its own SiteAndWebDisposeThread,
 * created on first use and kept in a static dictionary, so objects queued on one thread are
 * released only by Dispose on that thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.SharePoint;
using System.Linq.Expressions;
using System.Web;
using System.Threading;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.Security;
using System.Collections;
using System.Web.UI;

namespace My
{
    public static class SiteAndWebDispose
    {
        /// <summary>
        /// Shared by all request threads, so it is read and written under a lock on itself.
        /// </summary>
        private static Dictionary<int, SiteAndWebDisposeThread> mSitesAndWebsInThreads = new Dictionary<int, SiteAndWebDisposeThread>();
        /// <summary>
        /// Only the dictionary lookup and insert run under the lock; the returned queues are used
        /// without it. Entries are never removed.
        /// </summary>
        private static SiteAndWebDisposeThread SiteAndWebDisposeThreadCurrentThread
        {
            get
            {
                lock (mSitesAndWebsInThreads)
                {
                    if (!mSitesAndWebsInThreads.Keys.Contains(Thread.CurrentThread.ManagedThreadId))
                    {
                        mSitesAndWebsInThreads[Thread.CurrentThread.ManagedThreadId] = new SiteAndWebDisposeThread();
                    }
                    return mSitesAndWebsInThreads[Thread.CurrentThread.ManagedThreadId];
                }
            }
        }

        internal static void Add(params SPSite[] spSites)
        {
            // Each element reads the property again, taking the lock once per object; a null array
            // makes Array.ForEach throw.
            Array.ForEach(spSites, it =>
            {
                SiteAndWebDisposeThreadCurrentThread.mSPSites.Enqueue(it);
            });
        }

        internal static void Add(params SPWeb[] spWebs)
        {
            Array.ForEach(spWebs, it =>
            {
                SiteAndWebDisposeThreadCurrentThread.mSPWebs.Enqueue(it);
            });
        }

        public static void Dispose()
        {
            try
            {
                SiteAndWebDisposeThreadCurrentThread.Dispose();
            }
            catch (Exception ex)
            {
                // Failures are logged with the thread id and not rethrown.
                Shared.LogOSWriteError("Dispose in thread '" + Thread.CurrentThread.ManagedThreadId + "'", ex);
            }
        }
    }

    class SiteAndWebDisposeThread
    {
        public Queue<SPSite> mSPSites = new Queue<SPSite>();
        public Queue<SPWeb> mSPWebs = new Queue<SPWeb>();

        public void Dispose()
        {
            var spSites = new List<SPSite>();
            var spWebs = new List<SPWeb>();

            // Both queues are emptied before the disposal call, so they stay empty even if that
            // call throws.
            while (mSPSites.Count > 0)
            {
                spSites.Add(mSPSites.Dequeue());
            }

            while (mSPWebs.Count > 0)
            {
                spWebs.Add(mSPWebs.Dequeue());
            }

            Shared.DisposeSiteAndWebs(spSites.ToArray(), spWebs.ToArray());
        }
    }
}
