/*
 * Shows a check-box tree of the farm's web applications and their site collections, with each site
 * checked when its thumbnails feature is enabled, and writes the checked states back. Page_Load
 * builds the tree only on the first request, and view state carries it across postbacks.
 * UpdateFeaturesValues is the save path: it walks the tree and sets the feature state on each
 * site-collection node.
 */
using System;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.WebControls;

namespace ThumbnailServiceApplication.CONTROLTEMPLATES.ThumbnailService
{
    public class SiteFeatureTreeControl : UserControl
    {
        #region Private attributes

        protected UserControl m_ifcPlaceHolder;
        protected HtmlGenericControl m_label;
        protected UrlTreeView m_treeView;

        #endregion

        #region Public properties

        public string Description { get; set; }

        public string LabelText { get; set; }

        #endregion

        #region Page events

        protected void Page_Load(object sender, EventArgs e)
        {
            // On postbacks the nodes and the user's checkbox changes come from view state, so
            // rebuilding here would discard those changes.
            if (Page.IsPostBack) return;
            m_treeView.EnableViewState = true;
            var oldValue = SPSecurity.CatchAccessDeniedException;
            try
            {
                // Turning this off lets access denied errors reach the catch block here instead of
                // being handled by SharePoint's own redirect. The old value is restored in
                // finally. The tree is read with the current user's rights, so its access and
                // site-admin checks are the user's own.
                SPSecurity.CatchAccessDeniedException = false;
                PopulateTree();
            }
            catch (Exception ex)
            {
                // Failures of individual sites or web applications are caught in PopulateTree; an
                // exception that reaches this point skips the final Nodes.Add, so the tree stays
                // empty.
                ULS.Error(ULS.LogCategory.General, string.Format("Unable to load SiteFeatureTree control. Error: {0}", ex.Message));
            }
            finally
            {
                SPSecurity.CatchAccessDeniedException = oldValue;
            }
        }

        #endregion

        #region Private methods

        private void PopulateTree()
        {
            var root = new TreeNode(EmbeddedResources.HarepointThumbnailServiceResources.SiteFeatureTreeControl_RootTitle)
            {
                SelectAction = TreeNodeSelectAction.None,
            };

            // A parent starts checked and is cleared by any unchecked child, so a web application
            // with no site collections stays checked.
            var isRootChecked = true;

            var farm = SPFarm.Local;
            // The web service looked up with an empty name supplies the web applications that are
            // listed.
            var service = farm.Services.GetValue<SPWebService>("");

            foreach (SPWebApplication webApp in service.WebApplications)
            {
                try
                {
                    var webAppNode = UrlNode.Create(webApp);
                    var isWebChecked = true;

                    foreach (SPSite site in webApp.Sites)
                    {
                        // Each SPSite from the enumeration is disposed once its node has been
                        // built.
                        using (site)
                        try
                        {
                            var siteNode = UrlNode.Create(site);
                            siteNode.Checked = siteNode.ThumbnailsFeatureEnabled;
                            if (!siteNode.Checked)
                                isWebChecked = false;

                            webAppNode.ChildNodes.Add(siteNode);
                        }
                        catch (Exception ex)
                        {
                            // A failing site is logged and skipped and does not uncheck its web
                            // application.
                            ULS.Warning(ULS.LogCategory.General, string.Format("Failed to load site collection web application: {0}. Error: {1}", webApp.Id, ex.Message));
                        }
                    }

                    // Checked only if every site collection that loaded has the feature enabled.
                    webAppNode.Checked = isWebChecked;

                    root.ChildNodes.Add(webAppNode);

                    if (!webAppNode.Checked)
                        isRootChecked = false;
                }
                catch (Exception ex)
                {
                    ULS.Warning(ULS.LogCategory.General, string.Format("Failed to load web application. Error: {0}", ex.Message));
                }
            }

            root.Checked = isRootChecked;

            m_treeView.Nodes.Add(root);
        }

        public void UpdateFeaturesValues()
        {
            // Runs elevated, unlike the read in Page_Load, so the feature writes use the process
            // account's rights.
            SPSecurity.RunWithElevatedPrivileges(() => UpdateSiteNodes(m_treeView.Nodes));
        }

        private void UpdateSiteNodes(TreeNodeCollection nodes)
        {
            if (nodes == null || nodes.Count == 0) return;

            foreach (TreeNode node in nodes)
            {
                if (node.ChildNodes.Count > 0)
                {
                    // Depth-first: children are updated before the node itself is examined.
                    UpdateSiteNodes(node.ChildNodes);
                }

                var siteNode = node as UrlNode;
                // Only site collection nodes write the feature state; the web application and root
                // checkboxes are ignored when saving, and so are sites shown to the user without one.
                if (siteNode != null && siteNode.NodeType == UrlNodeType.SiteCollection && siteNode.ShowCheckBox == true)
                {
                    siteNode.ThumbnailsFeatureEnabled = siteNode.Checked;
                }
            }
        }

        #endregion
    }
}
