/*
 * When a list is added and it is a document library, this re-applies the content type whose ID
 * string equals mContentTypeDocumentGuid to it under elevated rights, so that the mFieldName
 * column ends up in the list and first in every view. Only the site and list IDs cross into the
 * elevated delegate, where the root web and list are fetched again. Inside, any existing copies of
 * the column are deleted, the content type is pushed to its children, and the list is re-read to
 * see whether the column arrived. Errors are logged, not rethrown.
 */
namespace CyriRel.EventReceiver
{
    using System;
    using System.Linq;
    using System.Security.Permissions;
    using Microsoft.SharePoint;
    using Microsoft.SharePoint.Administration;
    using System.Web;
    using System.Web.Caching;

    public class EventReceiver : SPListEventReceiver
    {
        public override void ListAdded(SPListEventProperties properties)
        {
            base.ListAdded(properties);

            // Kept outside the elevated block so that both catch blocks can log against the web
            // that raised the event.
            SPWeb spWeb = properties.Web;
            try
            {
                const string contentTypeId = My.Consts.mContentTypeDocumentGuid;

                if (properties.List.BaseType != SPBaseType.DocumentLibrary)
                    return;

                // Only IDs are captured for the delegate, because objects taken from properties
                // carry the calling user's context, so the elevated code opens its own site, web
                // and list from these values.
                var siteGuid = spWeb.Site.ID;
                var listGuid = properties.List.ID;

                const string fieldName = My.Consts.mFieldName;

                SPSecurity.RunWithElevatedPrivileges(() =>
                {
                    try
                    {
                        // Returns every list field whose internal name equals fieldName, or an
                        // empty array; it is used both before and after the push.
                        Func<SPList, SPField[]> funcGetListFields = list => list.Fields.Cast<SPField>().Where(it => it.InternalName == fieldName).ToArray();

                        SPSite spSite;
                        SPWeb spWebRoot;
                        My.Shared.GetSiteAndWeb(siteGuid, null, out spSite, out spWebRoot);

                        var spContentType = spWebRoot.ContentTypes.Cast<SPContentType>().SingleOrDefault(it => it.Id.ToString() == contentTypeId);

                        var spList = My.Shared.GetList(spWebRoot, listGuid);

                        // Libraries where the content type is not allowed are left unchanged.
                        if (spList.IsContentTypeAllowed(spContentType))
                        {
                            var listFields = funcGetListFields(spList);
                            if (listFields.Length > 0)
                            {
                                Array.ForEach(listFields, it =>
                                {
                                    it.Delete();
                                });

                                spList.Update();
                            }

                            // Update(true, false) pushes the content type to its child content
                            // types without throwing on sealed or read-only ones, which brings the
                            // column back into the list that was just cleared.
                            spContentType = spWebRoot.ContentTypes.Cast<SPContentType>().SingleOrDefault(it => it.Id.ToString() == contentTypeId);
                            spContentType.Update(true, false);

                            // The site, web and list are fetched again so the check below sees the
                            // list as it is after the push.
                            My.Shared.GetSiteAndWeb(siteGuid, null, out spSite, out spWebRoot);
                            spList = My.Shared.GetList(spWebRoot, listGuid);

                            if (funcGetListFields(spList).Length > 0)
                            {
                                var spViewAll = spList.Views.Cast<SPView>().ToArray();
                                Array.ForEach(spViewAll, spView =>
                                {
                                    if (spView != null)
                                    {
                                        // Adding the column and then moving it to index 0 makes it
                                        // the first column shown, and each step is saved.
                                        spView.ViewFields.Add(fieldName);
                                        spView.Update();

                                        spView.ViewFields.MoveFieldTo(fieldName, 0);
                                        spView.Update();
                                    }
                                });
                            }
                        }
                    }
                    catch (Exception exc)
                    {
                        My.Shared.LogOSWriteError("New list update.", spWeb, exc);
                    }

                    My.SiteAndWebDispose.Dispose();
                });
            }
            catch (Exception exc)
            {
                // This catches failures outside the delegate, such as reading properties.List or
                // the elevation call itself.
                My.Shared.LogOSWriteError("New list update.", spWeb, exc);
            }
        }
    }
}
