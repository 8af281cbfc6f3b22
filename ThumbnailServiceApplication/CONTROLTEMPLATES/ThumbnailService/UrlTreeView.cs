/*
 * Tree view that creates every node, including nodes rebuilt from view state, as a UrlNode.
 */
using System.Web.UI.WebControls;

namespace ThumbnailServiceApplication.CONTROLTEMPLATES.ThumbnailService
{
    public class UrlTreeView : TreeView
    {
        #region Methods

        protected override TreeNode CreateNode()
        {
            return new UrlNode(this, false);
        }

        #endregion
    }
}
