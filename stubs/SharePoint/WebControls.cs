// Stand-in for Microsoft.SharePoint.WebControls of the host program: the base pages and WebForms
// controls the admin pages use, rendering plain HTML.
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace Microsoft.SharePoint.WebControls
{
    public class UnsecuredLayoutsPageBase : Page
    {
        public virtual string PageToRedirectOnCancel { get { return null; } }

        /// <summary>Ends a dialog page: tells the opener the dialog is done.</summary>
        protected void SendResponseForPopUI()
        {
            Response.Clear();
            Response.Write("<html><body><script type=\"text/javascript\">window.frameElement && window.frameElement.commitPopup ? window.frameElement.commitPopup() : window.close();</script>OK</body></html>");
            Response.End();
        }
    }

    public class LayoutsPageBase : UnsecuredLayoutsPageBase
    {
    }

    /// <summary>The master page of dialogs: its OK button is a control named OkButton on the master.</summary>
    public class DialogMaster : MasterPage
    {
        public Button OkButton { get { return (Button)FindControl("OkButton"); } }
    }

    /// <summary>A literal whose text is HTML-encoded when rendered.</summary>
    public class EncodedLiteral : Literal
    {
        protected override void Render(HtmlTextWriter writer)
        {
            writer.Write(HttpUtility.HtmlEncode(Text));
        }
    }

    public class InputFormTextBox : TextBox
    {
    }

    public class InputFormCheckBox : CheckBox
    {
        public string LabelText { get { return Text; } set { Text = value; } }
    }

    public class InputFormCustomValidator : CustomValidator
    {
        public bool BreakBefore { get; set; }

        public bool BreakAfter { get; set; }
    }

    public class InputFormRequiredFieldValidator : RequiredFieldValidator
    {
        public bool BreakBefore { get; set; }

        public bool BreakAfter { get; set; }

        public string FriendlyNameOfControlToValidate { get; set; }

        protected override void OnPreRender(EventArgs e)
        {
            if (string.IsNullOrEmpty(ErrorMessage))
                ErrorMessage = string.Format("You must specify a value for {0}.", FriendlyNameOfControlToValidate ?? "this required field");
            base.OnPreRender(e);
        }
    }

    /// <summary>The application pool choice of the Create page; the service uses its own pool.</summary>
    public class IisWebServiceApplicationPoolSection : Control
    {
    }

    /// <summary>Writes the form digest hidden field that SPUtility.ValidateFormDigest checks.</summary>
    public class FormDigest : Control
    {
        public const string FieldName = "__REQUESTDIGEST";

        /// <summary>The digest of this host process.</summary>
        public static readonly string CurrentDigest = Guid.NewGuid().ToString("N");

        protected override void Render(HtmlTextWriter writer)
        {
            writer.Write("<input type=\"hidden\" name=\"{0}\" id=\"{0}\" value=\"{1}\" />", FieldName, CurrentDigest);
        }
    }

    public enum SPPageStatusColor { Red, Yellow, Green, Blue }

    /// <summary>Status banners at the top of a page.</summary>
    public class SPPageStatusSetter : Control
    {
        readonly List<Tuple<string, string, SPPageStatusColor>> m_statuses = new List<Tuple<string, string, SPPageStatusColor>>();

        public void AddStatus(string title, string message, SPPageStatusColor color)
        {
            m_statuses.Add(Tuple.Create(title, message, color));
        }

        protected override void Render(HtmlTextWriter writer)
        {
            foreach (var status in m_statuses)
                writer.Write("<div class=\"ms-status-{0}\"><b>{1}</b> {2}</div>", status.Item3.ToString().ToLowerInvariant(),
                    HttpUtility.HtmlEncode(status.Item1), HttpUtility.HtmlEncode(status.Item2));
        }
    }

    /// <summary>A long operation shows a progress page in the host; here the work just runs.</summary>
    public sealed class SPLongOperation : IDisposable
    {
        public SPLongOperation(Page page)
        {
        }

        public string LeadingHTML { get; set; }

        public string TrailingHTML { get; set; }

        public void Begin()
        {
        }

        public void End(string strRedirectPage)
        {
            HttpContext.Current.Response.Redirect(strRedirectPage);
        }

        public void Dispose()
        {
        }
    }

    public class SPControl : Control
    {
        /// <summary>The web the request is for.</summary>
        public static SPWeb GetContextWeb(HttpContext context)
        {
            return SPContext.GetContext(context).Web;
        }

        public static SPSite GetContextSite(HttpContext context)
        {
            return SPContext.GetContext(context).Site;
        }
    }
}

namespace Microsoft.SharePoint.WebControls
{
    /// <summary>Shows one field's value of a list item on a list form.</summary>
    public class BaseFieldControl : Control
    {
        public string FieldName { get; set; }

        /// <summary>The item the form shows; the host's form sets it.</summary>
        public SPListItem ListItem { get; set; }

        protected override void CreateChildControls()
        {
            var value = ListItem == null ? null : ListItem[FieldName];
            Controls.Add(new LiteralControl(HttpUtility.HtmlEncode(Convert.ToString(value))));
        }
    }
}

namespace Microsoft.SharePoint.Search.Internal.WebControls
{
    using System.Linq;

    /// <summary>
    /// The search results web part: the items of the current web whose title or file name holds
    /// the query (parameter k), in the host's result markup. With no match it writes a no-results
    /// block instead of the results list.
    /// </summary>
    public class CoreResultsWebPart : WebPartPages.WebPart
    {
        protected override void RenderWebPart(HtmlTextWriter writer)
        {
            var context = SPContext.Current;
            string query = (HttpContext.Current.Request.QueryString["k"] ?? string.Empty).Trim();
            var results = context == null || query.Length == 0 ? new SPListItem[0] : context.Web.Lists
                .SelectMany(list => list.Items)
                .Where(item => (item.Title ?? string.Empty).IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0
                    || (item.Name ?? string.Empty).IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0)
                .ToArray();

            writer.Write("<div class=\"srch-WPBody\">");
            if (results.Length == 0)
            {
                writer.Write("<div class=\"srch-noresults\">No results matching your search were found.</div></div>");
                return;
            }
            writer.Write("<div class=\"srch-results\">");
            for (int i = 0; i < results.Length; i++)
            {
                var item = results[i];
                string url = context.Web.Url + item.ParentList.DefaultDisplayFormUrl + "&ID=" + item.ID;
                writer.Write("<span class=\"srch-Icon\" id=\"SRB_{0}_Icon\"><img alt=\"List Item\" src=\"/_layouts/images/icgen.gif\" /></span>", i + 1);
                writer.Write("<span class=\"srch-Title2\"><span class=\"srch-Title3\"><a id=\"SRB_{0}_Title\" href=\"{1}\">{2}</a></span></span>",
                    i + 1, HttpUtility.HtmlAttributeEncode(url), HttpUtility.HtmlEncode(item.Name));
                writer.Write("<div class=\"srch-Metadata2\"><span class=\"srch-URL2\">{0}</span></div>", HttpUtility.HtmlEncode(url));
            }
            writer.Write("</div></div>");
        }
    }
}
