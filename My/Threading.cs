/*
 * Serializes SharePoint list writes through one static lock and retries them on save conflicts.
 * ItemAdd, ItemUpdate and ItemsDelete run their work inside WaitForOtherThreads, reopen the site
 * and web by GUID on every attempt inside using blocks, and sleep 100 ms before each retry. Errors
 * inside the locked work are logged through Shared.LogOSWriteError rather than thrown. The
 * overloads taking SPList or SPListItem by ref take GUIDs and titles from those objects, call the
 * GUID overload, then reload the result on a site and web left for SiteAndWebDispose. TryUpdate
 * and the two Update methods retry a single Update call outside the lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using System.Threading;
using System.Security.Principal;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Security;
using System.Web;
using Microsoft.SharePoint.Workflow;

namespace My
{
    public static class Threading
    {
        /// <summary>
        /// Runs the action while holding objectForLock, so only one thread at a time in the
        /// application domain runs any of the list operations below; a thread already holding it
        /// may enter again, as Monitor locks are reentrant. An exception from the action propagates
        /// after the lock is released.
        /// </summary>
        public static void WaitForOtherThreads(Action action)
        {
            lock (objectForLock)
            {
                action();
            }
        }

        /// <summary>
        /// Retries up to 11 attempts on SPException whose message contains "conflict", sleeping 100
        /// ms between them, about 1 s in all. Returns the last conflict exception, or null on
        /// success; any other error propagates.
        /// </summary>
        public static Exception TryUpdate(Action codeToRun)
        {
            // Conflicts 1 to 10 are retried; the 11th returns its exception, after one more 100 ms
            // sleep.
            int conflictsCount = 0;
            while (true)
            {
                try
                {
                    codeToRun();
                }
                catch (SPException ex)
                {
                    // ToLower makes the match case-insensitive, so Conflict or CONFLICT in the
                    // message also counts.
                    if (ex.Message.ToLower().Contains("conflict"))
                    {
                        Thread.Sleep(100);
                        conflictsCount += 1;
                        if (conflictsCount > 10)
                        {
                            return ex;
                        }
                        continue;
                    }
                    throw;
                }

                // Reached only when codeToRun returned without throwing.
                break;
            }

            return null;
        }

        public static void Update(SPView spObject)
        {
            // A conflict that survives all retries is thrown here instead of being returned.
            Exception exception = TryUpdate(() => spObject.Update());
            if (exception != null)
            {
                throw exception;
            }
        }

        /// <summary>
        /// айдишки элементов сохраняются!
        /// </summary>
        /// <param name="spObject"></param>
        public static void Update(SPList spObject)
        {
            Exception exception = TryUpdate(() => spObject.Update());
            if (exception != null)
            {
                throw exception;
            }
        }

        public static class List
        {
            /// <summary>
            /// Sets each field named by mVal1 to mVal2 in array order, so a repeated name ends with
            /// its last value. The delegate may run more than once when ItemAdd retries.
            /// </summary>
            public static SPListItem ItemAdd(ref SPList spList, ValuesGroup<string, object>[] fields)
            {
                return ItemAdd(ref spList, delegate(SPListItem spListItem)
                {
                    for (int i = 0; i < fields.Length; i++)
                    {
                        spListItem[fields[i].mVal1] = fields[i].mVal2;
                    }
                });
            }

            /// <summary>
            /// Only the list's site and web GUIDs and its title are used; the list is reopened
            /// inside ItemAdd, and the returned item comes from newly opened objects, not from
            /// spList.
            /// </summary>
            public static SPListItem ItemAdd(ref SPList spList, Action<SPListItem> funcUpdateItem)
            {
                SPWeb spWeb = spList.ParentWeb;
                SPSite spSite = spWeb.Site;
                Guid siteGuid = spSite.ID;
                Guid webGuid = spWeb.ID;
                string listTitle = spList.Title;

                int spListItemId = ItemAdd(siteGuid, webGuid, listTitle, funcUpdateItem);
                // The site and web opened here hold the returned item, so they are queued for
                // SiteAndWebDispose.Dispose of this thread, not disposed in this method.
                Shared.GetSiteAndWeb(siteGuid, webGuid, out spSite, out spWeb);
                return Shared.GetListItem(Shared.GetList(spWeb, listTitle), spListItemId);
            }

            public static int ItemAdd(Guid siteGuid, Guid webGuid, string listTitle, Action<SPListItem> funcUpdateItem)
            {
                // Holds the web URL and list title of the latest attempt for the error log; it
                // stays empty if the first attempt fails before the list is opened.
                string exceptionDescription = "";
                // Minus one means no item has been saved yet; it is also what the caller gets if
                // the first item Update fails.
                int spListItemId = -1;
                WaitForOtherThreads(delegate()
                {
                    try
                    {
                        bool conflict = false;
                        int conflicts = 0;
                        // On a save conflict on the list update, the saved item is updated again on
                        // reopened objects every 100 ms, up to 10 times, instead of adding another.
                        while (true)
                        {
                            conflict = false;
                            using (SPSite spSite = Shared.GetSite(siteGuid))
                            using (SPWeb spWeb = Shared.GetWeb(spSite, webGuid))
                            {
                                var spList = Shared.GetList(spWeb, listTitle);
                                exceptionDescription = "spWeb=" + Shared.GetWebAbsoluteUrl(spWeb) + Environment.NewLine + "spList=" + spList.Title;

                                // After a conflict the id is already set, so the saved item is
                                // reopened and funcUpdateItem runs on it again, which means it
                                // must give the same result when repeated. If Shared.GetListItem
                                // returns null, a new item is added.
                                SPListItem spListItem = spListItemId == -1 ? null : Shared.GetListItem(spList, spListItemId);

                                if (spListItem == null)
                                {
                                    spListItem = spList.Items.Add();//Если SPWeb не находится сейчас в новом потоке - то изменения сохранятся только после Update()
                                }
                                funcUpdateItem(spListItem);

                                spListItem.Update();
                                // The id is stored before spList.Update, so even when the list
                                // update later fails for good the method returns the saved item's
                                // id.
                                spListItemId = spListItem.ID;

                                try
                                {
                                    spList.Update();
                                }
                                catch (SPException exSPException)
                                {
                                    // The prefix increment counts this conflict first: conflicts 1
                                    // to 10 set a retry, the 11th is rethrown and then logged by
                                    // the outer catch.
                                    if (exSPException.Message.ToLower().Contains("save conflict") && ++conflicts <= 10)
                                    {
                                        conflict = true;
                                    }
                                    else
                                    {
                                        throw exSPException;
                                    }
                                }
                            }
                            if (!conflict)
                            {
                                break;
                            }
                            Thread.Sleep(100);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Logged, not rethrown, so callers see only the returned id.
                        Shared.LogOSWriteError("Item add." + Environment.NewLine + exceptionDescription, ex);
                    }
                });
                return spListItemId;
            }

            /// <summary>
            /// Same field-setting rule as the fields overload of ItemAdd: later duplicates win, and
            /// the delegate reruns on each conflict retry.
            /// </summary>
            public static void ItemUpdate(ref SPListItem spListItem, ValuesGroup<string, object>[] fields)
            {
                ItemUpdate(ref spListItem, delegate(SPListItem item)
                {
                    for (int i = 0; i < fields.Length; i++)
                    {
                        item[fields[i].mVal1] = fields[i].mVal2;
                    }
                });
            }

            /// <summary>
            /// Afterwards the ref argument is replaced by the item as reloaded through
            /// Shared.GetListItem.
            /// </summary>
            public static void ItemUpdate(ref SPListItem spListItem, Action<SPListItem> funcUpdateItem)
            {
                SPList spList = spListItem.ParentList;
                SPWeb spWeb = spList.ParentWeb;
                SPSite spSite = spWeb.Site;
                Guid siteGuid = spSite.ID;
                Guid webGuid = spWeb.ID;
                string listTitle = spList.Title;
                int listItemId = spListItem.ID;

                ItemUpdate(siteGuid, webGuid, listTitle, listItemId, funcUpdateItem);
                // Queued for SiteAndWebDispose.Dispose of this thread, as the reloaded item lives on them.
                Shared.GetSiteAndWeb(siteGuid, webGuid, out spSite, out spWeb);
                spListItem = Shared.GetListItem(Shared.GetList(spWeb, listTitle), listItemId);
            }

            public static void ItemUpdate(Guid siteGuid, Guid webGuid, string listTitle, int listItemId, Action<SPListItem> funcUpdateItem)
            {
                string exceptionDescription = "";
                WaitForOtherThreads(delegate()
                {
                    try
                    {
                        bool conflict = false;
                        while (true)
                        {
                            conflict = false;
                            using (SPSite spSite = Shared.GetSite(siteGuid))
                            using (SPWeb spWeb = Shared.GetWeb(spSite, webGuid))
                            {
                                var spList = Shared.GetList(spWeb, listTitle);
                                exceptionDescription = "spWeb=" + Shared.GetWebAbsoluteUrl(spWeb) + Environment.NewLine + "spList=" + spList.Title;

                                // Finds the item by enumerating every item in the list and
                                // comparing ids, so the cost grows with the list size.
                                SPListItem spListItem = spList.Items.Cast<SPListItem>().Where(it => it.ID == listItemId).FirstOrDefault();
                                if (spListItem == null)
                                {
                                    // A missing item ends the locked work without error or log;
                                    // the using blocks still dispose the site and web.
                                    return;
                                }

                                funcUpdateItem(spListItem);//Если SPWeb не находится сейчас в новом потоке - то изменения сохранятся только после Update()

                                try
                                {
                                    spListItem.Update();
                                }
                                catch (SPException exSPException)
                                {
                                    // There is no retry limit here: the loop goes on for as long
                                    // as each item Update reports a save conflict.
                                    if (exSPException.Message.ToLower().Contains("save conflict"))
                                    {
                                        conflict = true;
                                    }
                                    else
                                    {
                                        throw exSPException;
                                    }
                                }
                            }

                            if (!conflict)
                            {
                                break;
                            }
                            Thread.Sleep(100);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Logged, not rethrown; a caller cannot tell whether the update took
                        // place.
                        Shared.LogOSWriteError("Item update." + Environment.NewLine + exceptionDescription, ex);
                    }
                });
            }

            public static void ItemDelete(SPListItem spListItem)
            {
                ItemsDelete(new SPListItem[] { spListItem });
            }

            public static void ItemDelete(Guid siteGuid, Guid webGuid, string listTitle, int listItemId)
            {
                ItemsDelete(siteGuid, webGuid, listTitle, new int[] { listItemId });
            }

            /// <summary>
            /// Returns at once on an empty array. Site, web and list come from the first item only,
            /// and all the ids are looked up in that list.
            /// </summary>
            public static void ItemsDelete(SPListItem[] spListItems)
            {
                if (spListItems.Length == 0)
                {
                    return;
                }

                Guid siteGuid = spListItems[0].ParentList.ParentWeb.Site.ID;
                Guid webGuid = spListItems[0].ParentList.ParentWeb.ID;
                string listTitle = spListItems[0].ParentList.Title;
                int[] listItemsIds = spListItems.Select(it => it.ID).ToArray();

                ItemsDelete(siteGuid, webGuid, listTitle, listItemsIds);
            }

            /// <summary>
            /// Может выдавать ошибку при каждом 3 потоке: {"Save conflict Use SPWeb.AllowUnsafeUpdates property if you need to update a hidden list."}
            /// </summary>
            public static void ItemsDelete(Guid siteGuid, Guid webGuid, string listTitle, int[] listItemsIds)
            {
                string exceptionDescription = "";
                WaitForOtherThreads(delegate()
                {
                    try
                    {
                        bool conflict = false;
                        while (true)
                        {
                            conflict = false;
                            using (SPSite spSite = Shared.GetSite(siteGuid))
                            using (SPWeb spWeb = Shared.GetWeb(spSite, webGuid))
                            {
                                exceptionDescription = "spWeb=" + Shared.GetWebAbsoluteUrl(spWeb) + Environment.NewLine + "listTitle=" + listTitle;

                                var spList = Shared.GetList(spWeb, listTitle);

                                // Keeps only ids still in the list, in list order, and stores them
                                // back so a retry skips items already deleted. Example: asking for
                                // 3, 7, 9 with the list holding 3 and 9 gives 3, 9.
                                listItemsIds = Shared.GetListItems(spList).Select(it => it.ID).Join(listItemsIds, it => it, it2 => it2, (it, it2) => it).ToArray();
                                // Each chunk from Shared.SplitElements, called with 100, is
                                // deleted and then saved with its own spList.Update; a conflict in
                                // one chunk still lets later chunks run before the whole pass is
                                // retried.
                                foreach (int[] listItemIds in Shared.SplitElements(listItemsIds, 100))
                                {
                                    Array.ForEach(listItemIds, it => spList.Items.DeleteItemById(it));
                                    try
                                    {
                                        spList.Update();
                                    }
                                    catch (SPException exSPException)
                                    {
                                        if (exSPException.Message.ToLower().Contains("save conflict"))
                                        {
                                            // As in ItemUpdate, save conflicts are retried without
                                            // a limit.
                                            conflict = true;
                                        }
                                        else
                                        {
                                            throw exSPException;
                                        }
                                    }
                                }
                            }

                            if (!conflict)
                            {
                                break;
                            }
                            Thread.Sleep(100);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Logged, not rethrown, like the other list operations.
                        Shared.LogOSWriteError("Item delete." + Environment.NewLine + exceptionDescription, ex);
                    }
                });
            }
        }

        /// <summary>
        /// Static, so one lock object serves every caller of WaitForOtherThreads in the application
        /// domain.
        /// </summary>
        private static object objectForLock = new object();
    }
}
