/*
 * A tree view node that lets a user turn the thumbnails site feature on or off for a web
 * application or a site collection. The Create factories build a node from an SPWebApplication or
 * SPSite, store its URL and kind, and set the display text. For a site collection, the factory
 * hides the check box when the current user can't view or administer the root web. Url and
 * NodeType are saved with the base node state so they survive postbacks. ThumbnailsFeatureEnabled
 * opens a new SPSite from Url on every get and set.
 */
using System;
using System.Text;
using System.Web;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using ThumbnailServiceApplication.EmbeddedResources;

namespace ThumbnailServiceApplication.CONTROLTEMPLATES.ThumbnailService
{
    internal class UrlNode : TreeNode
    {
        /// <summary>
        /// Private, so callers build nodes through Create. A null or empty url throws because Url
        /// is later used to open the site. Every node made here starts with a check box and does
        /// nothing when selected.
        /// </summary>
        private UrlNode(string url, UrlNodeType nodeType)
        {
            if (string.IsNullOrEmpty(Url = url))
            {
                throw new ArgumentException("url is null or empty");
            }

            NodeType = nodeType;

            ShowCheckBox = true;
            SelectAction = TreeNodeSelectAction.None;
        }

        /// <summary>
        /// Used by Mono's TreeView, which rebuilds the nodes of the view state through the default
        /// constructor; Url and NodeType come from the view state.
        /// </summary>
        public UrlNode()
        {
        }

        /// <summary>
        /// Passes through to the TreeNode constructor that ties the node to its owner view. Url and
        /// NodeType stay unset.
        /// </summary>
        public UrlNode(TreeView owner, bool isRoot)
            : base(owner, isRoot)
        {
        }

        public string Url { get; private set; }
        public UrlNodeType NodeType { get; private set; }

        /// <summary>
        /// Reads the three-item array written by SaveViewState: the URL, the node type and the base
        /// state. An array of any other length goes whole to the base class. A state that is not an
        /// object array throws on the cast.
        /// </summary>
        protected override void LoadViewState(object state)
        {
            var innerState = (object[])state;
            if (innerState.Length != 3)
            {
                base.LoadViewState(state);
                return;
            }

            Url = innerState[0] as string;
            NodeType = (UrlNodeType)innerState[1];
            base.LoadViewState(innerState[2]);
        }

        /// <summary>
        /// The slot order must match LoadViewState: URL at 0, type at 1, base state at 2.
        /// </summary>
        protected override object SaveViewState()
        {
            var state = new object[3];
            state[2] = base.SaveViewState();

            state[0] = Url;
            state[1] = NodeType;
            return state;
        }

        /// <summary>
        /// Get counts the feature as active when the site's feature collection has an entry for its
        /// guid. Any failure, such as a bad URL or missing rights, is logged and read as false, so
        /// false means either inactive or unknown.
        /// </summary>
        public bool ThumbnailsFeatureEnabled
        {
            get
            {
                try
                {
                    using (var site = new SPSite(Url))
                    {
                        return site.Features[Consts.EnableThumbnailsSiteFeatureGuid] != null;
                    }
                }
                catch (Exception ex)
                {
                    ULS.Medium(ULS.LogCategory.General, string.Format("Unable to get EnableThumbnailsSiteFeature state. Error: {0} ", ex.Message));
                    return false;
                }
            }

            set
            {
                try
                {
                    // Reads the current state first, which opens the site a separate time. Setting
                    // the value already in place changes nothing, and so does setting false when
                    // the read failed.
                    if (value == ThumbnailsFeatureEnabled)
                    {
                        return;
                    }

                    using (var site = new SPSite(Url))
                    {
                        if (value)
                        {
                            site.Features.Add(Consts.EnableThumbnailsSiteFeatureGuid);
                        }
                        else
                        {
                            site.Features.Remove(Consts.EnableThumbnailsSiteFeatureGuid);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A failed change is logged and rethrown, so the caller does not take it as saved.
                    ULS.Medium(ULS.LogCategory.General, string.Format("Unable to {0} EnableThumbnailsSiteFeature. Error: {1} ", value ? "activate" : "deactivate", ex.Message));
                    throw;
                }
            }
        }

        /// <summary>
        /// Uses the Default zone response URL as Url. SetFromWebApplication then builds the node
        /// text from that same URL.
        /// </summary>
        public static UrlNode Create(SPWebApplication webApplication)
        {
            if (webApplication == null)
            {
                throw new ArgumentNullException("webApplication");
            }

            var applicationNode = new UrlNode(webApplication.GetResponseUri(SPUrlZone.Default).ToString(),
                UrlNodeType.WebApplication);

            applicationNode.SetFromWebApplication(webApplication);
            return applicationNode;
        }

        public static UrlNode Create(SPSite siteCollection)
        {
            if (siteCollection == null)
            {
                throw new ArgumentNullException("siteCollection");
            }

            var siteNode = new UrlNode(siteCollection.Url, UrlNodeType.SiteCollection);
            siteNode.SetFromSiteCollection(siteCollection);
            return siteNode;
        }

        /// <summary>
        /// Text is the URL followed by a label in parentheses. The label is the Central
        /// Administration resource string for the admin application, otherwise the display name,
        /// otherwise the name. If both are empty, no label is added.
        /// </summary>
        private void SetFromWebApplication(SPWebApplication webApplication)
        {
            if (webApplication == null)
            {
                throw new ArgumentNullException("webApplication");
            }

            var builder = new StringBuilder(webApplication.GetResponseUri(SPUrlZone.Default).ToString());

            if (webApplication.IsAdministrationWebApplication)
            {
                builder.AppendFormat("     ({0})", HarepointThumbnailServiceResources.SiteFeatureTreeControl_CentralAdministration);
            }
            else if (!string.IsNullOrEmpty(webApplication.DisplayName))
            {
                builder.AppendFormat("     ({0})", webApplication.DisplayName);
            }
            else if (!string.IsNullOrEmpty(webApplication.Name))
            {
                builder.AppendFormat("     ({0})", webApplication.Name);
            }

            Text = HttpUtility.HtmlEncode(builder.ToString());
        }

        /// <summary>
        /// Text is the site URL with the root web title in parentheses. A suffix is added when the
        /// user can't view the root web, or can view it but isn't a site admin. In those cases, and
        /// on any error, the check box is hidden so the feature can't be toggled there.
        /// </summary>
        private void SetFromSiteCollection(SPSite siteCollection)
        {
            if (siteCollection == null)
            {
                throw new ArgumentNullException("siteCollection");
            }

            string name;
            bool isCheckBoxShown = true;

            try
            {
                name = siteCollection.RootWeb.Title;

                if (!IsAccessible(siteCollection.RootWeb))
                {
                    name += HarepointThumbnailServiceResources.SiteFeatureTreeControl_InaccessibleForView;
                    isCheckBoxShown = false;
                }

                // The admin check runs only if the view check passed, so at most one suffix is
                // appended.
                if (isCheckBoxShown && !IsCurrentUserAdminForSite(siteCollection.RootWeb))
                {
                    name += HarepointThumbnailServiceResources.SiteFeatureTreeControl_NoAdminRights;
                    isCheckBoxShown = false;
                }
            }
            catch (UnauthorizedAccessException)
            {
                // Access denied replaces the title entirely with a resource message.
                name = HarepointThumbnailServiceResources.SiteFeatureTreeControl_AccessDenied;
                isCheckBoxShown = false;
            }
            catch (Exception ex)
            {
                // Any other error shows its message in angle brackets in place of the title.
                name = "<" + ex.Message + ">";
                isCheckBoxShown = false;
            }

            // The tree writes Text as markup, so the title and messages are encoded.
            Text = HttpUtility.HtmlEncode(string.Format("{0}    ({1})", siteCollection.Url, name));
            ShowCheckBox = isCheckBoxShown;
        }

        private bool IsAccessible(SPWeb web)
        {
            try
            {
                // Needs both view-pages and manage-web rights together; any exception counts as no
                // access.
                return web.DoesUserHavePermissions(SPBasePermissions.ViewPages | SPBasePermissions.ManageWeb);
            }
            catch
            {
            }

            return false;
        }

        private bool IsCurrentUserAdminForSite(SPWeb web)
        {
            try
            {
                // Any failure here, including a null CurrentUser, is read as not an admin.
                return web.CurrentUser.IsSiteAdmin;
            }
            catch
            {
            }

            return false;
        }
    }
}
