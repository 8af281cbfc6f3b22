/*
 * A site-collection feature receiver that sets up a hidden site column, the site group named like
 * its column group, and a content type link to that column, then places the column first in the
 * views of lists that carry it. Install, uninstall and upgrade only log. On activation and
 * deactivation, unless the root web's installer option is Upgrade, everything is first removed and
 * then added back only when activating, so a repeated activation starts from nothing left by an
 * earlier run. Adds run group, column, link; removals run the same steps reversed. Activation
 * errors are logged and rethrown, deactivation errors only logged.
 */
namespace CyriRel.Features.InstallerWeb
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Runtime.InteropServices;
    using System.Security.Permissions;
    using Microsoft.SharePoint;
    using Microsoft.SharePoint.Administration;
    using Microsoft.SharePoint.Utilities;
    using System.IO;

    [Guid("5926095b-5450-4e62-b8db-2ab2b8499793")]
    public class InstallerWebEventReceiver : SPFeatureReceiver
    {
        public override void FeatureInstalled(SPFeatureReceiverProperties properties) { FeatureInstallUninstall(properties, true); }
        public override void FeatureActivated(SPFeatureReceiverProperties properties) { FeatureActivateDeactivate(properties, true); }
        public override void FeatureDeactivating(SPFeatureReceiverProperties properties) { FeatureActivateDeactivate(properties, false); }
        public override void FeatureUninstalling(SPFeatureReceiverProperties properties) { FeatureInstallUninstall(properties, false); }

        public override void FeatureUpgrading(SPFeatureReceiverProperties properties, string upgradeActionName, IDictionary<string, string> parameters)
        {
            My.Shared.LogOSWriteInformation("Upgrading site collection feature.");
        }

        static void FeatureInstallUninstall(SPFeatureReceiverProperties properties, bool isInstall)
        {
            My.Shared.LogOSRegisterSource();
            My.Shared.LogOSWriteInformation((isInstall ? "Installing" : "Uninstalling") + " site collection feature.");
        }

        void FeatureActivateDeactivate(SPFeatureReceiverProperties properties, bool isActivate)
        {
            var spSite = (SPSite)properties.Feature.Parent;
            var spWebRoot = spSite.RootWeb;

            My.Shared.LogOSRegisterSource();

            My.Shared.LogOSWriteInformation((isActivate ? "Activating" : "Deactivating") + " site collection feature.", spWebRoot);

            try
            {
                // With the Upgrade option, the column, group and link are left as they are, and
                // only the debug block below may still run.
                var installerOption = My.Shared.InstallerOption(spSite.RootWeb.Properties);
                if (installerOption != My.InstallerActionKeyValue.Upgrade)
                {
                    // The first call always removes. The second re-adds on activation, and on
                    // deactivation it runs the removal a second time.
                    ColumnPreviewDocumentAddDelete(spSite, spWebRoot, false);
                    ColumnPreviewDocumentAddDelete(spSite, spWebRoot, isActivate);
                }

                // In debug mode only, this fills the column of every item in each root-web list
                // that has the column with a test path.
                if (My.Consts.mDebug)
                {
                    var lists = My.Shared.GetLists(spWebRoot).Where(it => it.Fields.ContainsField(My.Consts.mFieldName)).ToArray();
                    Array.ForEach(lists, spList =>
                    {
                        var spListItems = My.Shared.GetListItems(spList);
                        Array.ForEach(spListItems.Select((item, index) => new { item, index }).ToArray(), pair =>
                        {
                            var it = pair.item;
                            My.Threading.List.ItemUpdate(ref it, spListItem =>
                            {
                                const string fileName = "test";

                                // The suffix comes from IsMultiplicity on the item's zero-based
                                // index and 2: a true result gives /_layouts/CyriRel/test3.txt and
                                // a false one gives /_layouts/CyriRel/test1.txt.
                                string resDir = "/_layouts/CyriRel/" + fileName + (My.Shared.IsMultiplicity(pair.index, 2) ? "3" : "1") + ".txt";
                                spListItem[My.Consts.mFieldName] = resDir;
                            });
                        });
                    });
                }
            }
            catch (Exception exc)
            {
                My.Shared.LogOSWriteError("Can't " + (isActivate ? "activate" : "deactivate") + " site collection level feature.", spWebRoot, exc);
                // A failed activation is not reported as done.
                if (isActivate) throw;
            }
        }

        void ColumnPreviewDocumentAddDelete(SPSite spSite, SPWeb spWebRoot, bool isAdd)
        {
            //// musi byc w tej kolejności jest blad w polach
            var actions = new Action[] {
                () => WebGroupAddDelete(spSite, spWebRoot, My.Consts.mFieldGroupName, isAdd),
                () => WebColumnAddDelete(spSite, spWebRoot, My.Consts.mFieldName, My.Consts.mFieldDisplayName, My.Consts.mFieldType, My.Consts.mFieldGroupName, isAdd),
                () => ContentTypeColumnLinkAddDelete(spSite, spWebRoot, My.Consts.mContentTypeDocumentGuid, My.Consts.mFieldName, My.Consts.mFieldType, isAdd),
            };

            // Removal runs the steps reversed, so the content type link and list columns go before
            // the site column, and the site column goes before the group.
            Array.ForEach((isAdd ? actions : actions.Reverse()).ToArray(), it => it());
        }

        /// <summary>
        /// Deletes every root-web field with this internal name. On add, it creates the field again
        /// and hides it from the new, display and edit forms, so it appears only in views.
        /// </summary>
        void WebColumnAddDelete(SPSite spSite, SPWeb spWebRoot, string fieldName, string displayName, string type, string groupTitle, bool isAdd)
        {
            // The fields are copied to an array before deleting, so the loop never enumerates the
            // collection it changes.
            var spWebRootFields = spWebRoot.Fields.Cast<SPField>().ToArray();

            var fieldsAll = spWebRootFields.Where(it => it.InternalName == fieldName).ToArray();
            Array.ForEach(fieldsAll, it =>
            {
                spWebRoot.Fields.Delete(it.InternalName);
            });
            spWebRoot.Update();

            if (isAdd)
            {
                My.Shared.ListFieldAdd(spWebRoot.Fields, fieldName, displayName, false, type, groupTitle);
                spWebRoot.Update();

                // Single throws unless exactly one field with this internal name exists after the
                // add.
                var field = spWebRoot.Fields.Cast<SPField>().Single(it => it.InternalName == fieldName);
                field.ShowInNewForm = field.ShowInDisplayForm = field.ShowInEditForm = false;
                field.Update();
            }
        }

        /// <summary>
        /// Removes every site group with this name. On add, it creates one with the current user as
        /// both owner and default member, and an empty description.
        /// </summary>
        void WebGroupAddDelete(SPSite spSite, SPWeb spWebRoot, string title, bool isAdd)
        {
            var spGroupAll = spWebRoot.SiteGroups.Cast<SPGroup>().Where(it => it.Name == title).ToArray();
            Array.ForEach(spGroupAll, it =>
            {
                spWebRoot.SiteGroups.RemoveByID(it.ID);
            });
            spWebRoot.Update();

            if (isAdd)
            {
                spWebRoot.SiteGroups.Add(title, spWebRoot.CurrentUser, spWebRoot.CurrentUser, "");
                spWebRoot.Update();
            }
        }

        /// <param name="fieldName">pole którego ma być użyte w content type</param>
        void ContentTypeColumnLinkAddDelete(SPSite spSite, SPWeb spWebRoot, string contentTypeId, string fieldName, string fieldType, bool isAdd)
        {
            var spContentType = spWebRoot.ContentTypes.Cast<SPContentType>().SingleOrDefault(it => it.Id.ToString() == contentTypeId);

            // remowe paneli z wszystkich content type w całej kolekcji
            Func<SPWeb, SPList[]> funcGetListsWithCurrentContentType = web => My.Shared.GetLists(web).Where(it => My.Shared.GetListFields(it).Select(field => field.TypeAsString).Contains(fieldType)).ToArray();

            // The cleanup matches list fields by type string, not by name, so every field of
            // fieldType in any list of any web in the collection is taken out of all views and
            // then deleted from its list.
            Array.ForEach(spSite.AllWebs.Cast<SPWeb>().ToArray(), spWeb =>
            {
                Array.ForEach(funcGetListsWithCurrentContentType(spWeb), spList =>
                {
                    var spFields = My.Shared.GetListFields(spList).Where(it => it.TypeAsString == fieldType).ToArray();
                    var spFieldNames = spFields.Select(it => it.InternalName).ToArray();

                    Array.ForEach(spList.Views.Cast<SPView>().ToArray(), spView =>
                    {
                        // Only view columns whose names belong to the matched fields are removed;
                        // other view columns stay.
                        var spViewFields = spView.ViewFields.Cast<string>().Where(it => spFieldNames.Contains(it)).ToArray();
                        Array.ForEach(spViewFields, it => spView.ViewFields.Delete(it));
                        spView.Update();
                    });

                    Array.ForEach(spFields, it =>
                    {
                        spList.Fields.Delete(it.InternalName);
                    });
                    spList.Update();
                });
                // Each SPWeb handed out by AllWebs is a new object the caller must dispose, here
                // and in the loop below.
                spWeb.Dispose();
            });

            // Every link named fieldName is removed, and the update pushes the removal to child
            // content types.
            var spContentTypeFieldLinks = spContentType.FieldLinks.Cast<SPFieldLink>().Where(it => it.Name == fieldName).ToArray();
            Array.ForEach(spContentTypeFieldLinks, it =>
            {
                spContentType.FieldLinks.Delete(it.Id);
            });
            spContentType.Update(true, false);

            if (isAdd)
            {
                // trzeba pobrać pole z set defined in Column element definition of File Fields — as a link in Content Type
                var spField = spWebRoot.Fields.Cast<SPField>().SingleOrDefault(it => it.TypeAsString == fieldType);

                // When adding, the column step has already run, so the link is built from the
                // root-web field whose type string is fieldType, which that step has just created.
                spContentType.FieldLinks.Add(new SPFieldLink(spField));
                // Pushing to children carries the new column into lists that use this content
                // type, and the loop below then finds those lists by field type.
                spContentType.Update(true, false);

                // update widoków w just created content type
                Array.ForEach(spSite.AllWebs.Cast<SPWeb>().ToArray(), spWeb =>
                {
                    var spSite2Guid = spSite.ID;
                    var spWeb2Guid = spWeb.ID;

                    using (var spSite2 = My.Shared.GetSite(spSite2Guid))
                    using (var spWeb2 = My.Shared.GetWeb(spSite2, spWeb2Guid))
                    {
                        var spListAll = funcGetListsWithCurrentContentType(spWeb);

                        Array.ForEach(spListAll, spList =>
                        {
                            var spViewAll = spList.Views.Cast<SPView>().ToArray();
                            Array.ForEach(spViewAll, spView =>
                            {
                                if (spView != null)
                                {
                                    // Each view gets the column added and then moved to position
                                    // 0, saving after each step.
                                    spView.ViewFields.Add(fieldName);
                                    spView.Update();

                                    spView.ViewFields.MoveFieldTo(fieldName, 0);
                                    spView.Update();
                                }
                            });
                        });
                    }
                    spWeb.Dispose();
                });
            }
        }
    }
}
