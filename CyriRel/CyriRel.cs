/*
 * An ASP.NET HTTP module that hooks the page's PreRender for every page request except .asmx and
 * owssvr.dll URLs. In PreRender, under SharePoint elevated privileges, it first makes the page
 * header carry an X-UA-Compatible meta tag with IE=edge. It then works only on version 14
 * SharePoint pages that have a form. On new document library pages of lists holding the configured
 * field it redirects, on search result pages it writes the matching lists and items as a
 * JavaScript array, and on every such page it appends a script taken from the resources.
 * My.SiteAndWebDispose.Dispose() is called after each PreRender, even when that code throws.
 * FieldType is a custom SPField whose rendering control hides one of its own ancestors.
 */
using System;
using System.Linq;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Security;
using System.Security.Permissions;
using System.Runtime.InteropServices;
using System.Web;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.Hosting;
using System.Web.UI;
using System.Security.Cryptography;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Workflow;
using Microsoft.SharePoint.WebPartPages;

namespace CyriRel
{
    class CyriRelHttpModule : IHttpModule
    {
        HttpApplication mContext;

        static SPFarm mSPFarm { get { return SPFarm.Local; } }

        public void Dispose()
        {
            
        }

        /// <summary>
        /// Subscribes to PreRequestHandlerExecute once per HttpApplication instance. Any exception
        /// here is swallowed without logging.
        /// </summary>
        public void Init(HttpApplication context)
        {
            try
            {
                mContext = context;
                mContext.PreRequestHandlerExecute += new EventHandler(OnPreRequestHandlerExecute);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Runs after the handler is chosen, so Context.Handler is already the Page and its
        /// PreRender can be hooked here. The checks use the lowercased absolute URI, so ".ASMX"
        /// matches as well. A URL with a query string, such as "...asmx?wsdl", fails EndsWith and
        /// goes on to the Page check.
        /// </summary>
        void OnPreRequestHandlerExecute(object sender, EventArgs args)
        {
            try
            {
                var httpApplication = sender as HttpApplication;

                if (httpApplication != null)
                {
                    var url = httpApplication.Request.Url.AbsoluteUri.ToLower();

                    if (url.EndsWith(".asmx") || url.Contains("owssvr.dll")) return;

                    // For handlers that are not a Page the cast gives null, and nothing is hooked.
                    var page = httpApplication.Context.Handler as Page;

                    if (page != null)
                        page.PreRender += new EventHandler(OnPreRender);
                }
            }
            catch (Exception e)
            {
                My.Shared.LogOSWriteError("Http module OnPreRequestHandlerExecute.", e);
            }
        }

        /// <summary>
        /// The sender is the Page whose PreRender fired. The inner catch logs failures in the
        /// elevated body. The outer catch logs failures of RunWithElevatedPrivileges itself.
        /// Dispose runs after both.
        /// </summary>
        void OnPreRender(object sender, EventArgs args)
        {
            try
            {
                var codeToRunElevated = new SPSecurity.CodeToRunElevated(() =>
                    {
                        try
                        {
                            var page = sender as Page;

                            if (page != null)
                            {
                                // Force IE Version
                                const string metaHttpEquivxUaCompatible = "X-UA-Compatible";

                                var metaForceVersion = new HtmlMeta { HttpEquiv = metaHttpEquivxUaCompatible, Content = "IE=edge" };
                                var metaFound = false;

                                // Every HtmlMeta already in the header whose http-equiv matches
                                // X-UA-Compatible, ignoring case, gets its content set to IE=edge.
                                // A new tag is built only for the case where none matched.
                                for (var i = 0; i < page.Header.Controls.Count; i++)
                                    if (page.Header.Controls[i] is HtmlMeta)
                                    {
                                        var meta = (HtmlMeta)page.Header.Controls[i];

                                        if (meta.HttpEquiv.ToLower() == metaHttpEquivxUaCompatible.ToLower())
                                        {
                                            meta.Content = "IE=edge";
                                            metaFound = true;
                                        }
                                    }

                                // Index 0 makes the inserted tag the first control in the header.
                                if (!metaFound) page.Header.Controls.AddAt(0, metaForceVersion);

                                var spForm = page.Form;
                                var request = page.Request;
                                
                                var url = My.Shared.GetPageUrl(request);
                                var urlLower = url.ToLower();
                                var pageParamsDict = My.Shared.GetPageParams(request);

                                // Pages without a SharePoint context stop here, but they have
                                // already received the meta tag.
                                if (SPContext.Current == null) return;

                                var spSiteId = SPContext.Current.Site.ID;
                                var spWebId = SPContext.Current.Web.ID;

                                SPSite spSite; SPWeb spWeb;

                                // The IDs of the current site and web are passed to
                                // My.Shared.GetSiteAndWeb, which fills spSite and spWeb. If either
                                // comes back null, the exception below aborts the rest, and the
                                // inner catch logs it.
                                My.Shared.GetSiteAndWeb(spSiteId, spWebId, out spSite, out spWeb);

                                if (spSite == null || spWeb == null) throw new Exception("spSite == null || spWeb == null");

                                // Everything after this, inside the form check, runs only when the
                                // site's UI version is 14.
                                var isSharepoint14 = My.Shared.GetSharepointUIVersion(spSite) == 14;

                                if (spForm != null)
                                {
                                    // New document library
                                    if (isSharepoint14)
                                    {
                                        #region NewDocumentLibrary
                                        // Applies when the query holds InitialTabId and
                                        // VisibilityContext but not the menu action parameter. The
                                        // first segment of the web-relative path names the list.
                                        // For example, "/Shared Documents/Forms/AllItems.aspx" is
                                        // trimmed to "Shared Documents/Forms/AllItems.aspx", and
                                        // the list name is "Shared Documents". Paths starting with
                                        // "lists" are skipped. If the list has a field whose
                                        // static name is My.Consts.mFieldName, the code waits one
                                        // second and redirects to the same URL with
                                        // "&ZENTETRACustomAction=true" added.
                                        if (pageParamsDict.Keys.Contains("InitialTabId") && pageParamsDict.Keys.Contains("VisibilityContext") && !pageParamsDict.Keys.Contains(My.Consts.PageParametersNames.mMenuParamAction))
                                            try
                                            {
                                                var relativeUrl = My.Shared.GetRelativeUrlFromAbsoluteUrl(url, spWeb);
                                                var webRelativeUrl = My.Shared.GetWebRelativeUrl(spWeb);
                                                var relativeUrlTrimmed = relativeUrl.TrimStart('/');

                                                var urlPartByList = relativeUrlTrimmed.Split(new[] { "/" }, StringSplitOptions.None)[0];

                                                if (urlPartByList.ToLower() != "lists")
                                                {
                                                    var spList = My.Shared.GetList(spWeb, urlPartByList);

                                                    if (spList.Fields.Cast<SPField>().Select(it => it.StaticName).Contains(My.Consts.mFieldName))
                                                    {
                                                        System.Threading.Thread.Sleep(millisecondsTimeout: 1000);
                                                        // With endResponse false the redirect does not stop
                                                        // the request, so the rest of PreRender still runs.
                                                        page.Response.Redirect(url + "&ZENTETRACustomAction=true", false);
                                                    }
                                                }
                                            }
                                            catch (Exception e)
                                            {
                                                My.Shared.LogOSWriteError("Update new document library." + Environment.NewLine + "Url=" + url, e);
                                            }
                                        #endregion

                                        var urlArray = urlLower.Split('?');
                                        var urlFirst = urlArray.FirstOrDefault();
                                        var urlLast = urlFirst.Split('/').Last().Replace(".aspx", "");

                                        string listsAndItemsString = null;

                                        // Search result
                                        if (urlLast == "searchresults" || urlLast == "osssearchresults")
                                        {
                                            listsAndItemsString = "";

                                            // Each list in the context web that has the configured
                                            // field gives its ID in "B" format uppercased (with
                                            // braces), its title, and its edit and display form
                                            // URLs. Each of its items gives its ID, content type
                                            // ID, configured field value and "File_x0020_Type"
                                            // value, all as strings. The last projections drop the
                                            // SharePoint objects, so only strings reach the
                                            // script.
                                            try
                                            {
                                                // Read through the context web, with the visitor's own rights, not the elevated web.
                                                var listsAndItemsArr = My.Shared.GetLists(SPContext.Current.Web)
                                                    .Where(spList => spList.Fields.ContainsFieldWithStaticName(My.Consts.mFieldName))
                                                    .Select(spList => new { spList = spList, listGuid = spList.ID.ToString("B").ToUpper() })
                                                    .Select(e => new { spList = e.spList, listGuid = e.listGuid, listTitle = e.spList.Title })
                                                    .Select(e => new { spList = e.spList, listGuid = e.listGuid, listTitle = e.listTitle, defaultEditFormUrl = e.spList.DefaultEditFormUrl })
                                                    .Select(e => new { spList = e.spList, listGuid = e.listGuid, listTitle = e.listTitle, defaultEditFormUrl = e.defaultEditFormUrl, defaultDisplayFormUrl = e.spList.DefaultDisplayFormUrl })
                                                    .Select(e => new
                                                    {
                                                        spList = e.spList, listGuid = e.listGuid, listTitle = e.listTitle, defaultEditFormUrl = e.defaultEditFormUrl, defaultDisplayFormUrl = e.defaultDisplayFormUrl,
                                                        listItemsInfo = My.Shared.GetListItems(e.spList)
                                                            .Select(spListItem => new { spListItem = spListItem, listItemId = My.Shared.ToString(spListItem.ID) })
                                                            .Select(it => new { spListItem = it.spListItem, listItemId = it.listItemId, listItemContentTypeId = My.Shared.ToString(it.spListItem.ContentTypeId) })
                                                            .Select(it => new { spListItem = it.spListItem, listItemId = it.listItemId, listItemContentTypeId = it.listItemContentTypeId, listItemValue = My.Shared.ToString(it.spListItem[My.Consts.mFieldName]) })
                                                            .Select(it => new { spListItem = it.spListItem, listItemId = it.listItemId, listItemContentTypeId = it.listItemContentTypeId, listItemValue = it.listItemValue, docIconType = My.Shared.ToString(it.spListItem["File_x0020_Type"]) })
                                                            .Select(it => new { listItemId = it.listItemId, listItemContentTypeId = it.listItemContentTypeId, listItemValue = it.listItemValue, docIconType = it.docIconType })
                                                            .ToArray(),
                                                    })
                                                    .Select(e => new { listGuid = e.listGuid, listTitle = e.listTitle, defaultEditFormUrl = e.defaultEditFormUrl, defaultDisplayFormUrl = e.defaultDisplayFormUrl, listItemsInfo = e.listItemsInfo })
                                                    .ToArray();

                                                // Produces var
                                                // listsAndItems=[[guid,title,displayUrl,editUrl,[[ctId,id,value,type],...]],...];
                                                // with every value passed through JsStringEncode and
                                                // wrapped in double quotes. The display URL comes
                                                // before the edit URL here. For example, one list
                                                // with one item gives
                                                // [["{GUID}","Docs","disp","edit",[["ct","1","v","docx"]]]].
                                                listsAndItemsString = "var listsAndItems=[" +
                                                                       My.Shared.ArrayToString(listsAndItemsArr.Select(it => "[" +
                                                                                               My.Shared.ArrayToString(new[] { it.listGuid, it.listTitle, it.defaultDisplayFormUrl, it.defaultEditFormUrl }
                                                                                                          .Select(it2 => "\"" + JsStringEncode(it2) + "\"").ToArray().Concat(new string[] { "[" + My.Shared.ArrayToString(it.listItemsInfo.Select(it3 =>
                                                                                                              "[" + My.Shared.ArrayToString(new[] { it3.listItemContentTypeId, it3.listItemId, it3.listItemValue, it3.docIconType }
                                                                                                                  .Select(it5 => "\"" + JsStringEncode(it5) + "\"").ToArray(), ",") + "]").ToArray(), ",")
                                                                                                     + "]" }).ToArray(), ",") + "]").ToArray(), ",") + "];";

                                                // Added to the form's controls, so the array script
                                                // renders inside the form, before the resource
                                                // script added below.
                                                spForm.Controls.Add(new LiteralControl(
                                                    My.JavaScriptBuilder.GetScriptInBodyForPage(listsAndItemsString)));
                                            }
                                            catch (Exception e)
                                            {
                                                My.Shared.LogOSWriteError("Get lists and items." + Environment.NewLine + "Url=" + url, e);
                                            }
                                        }

                                        // add loaded helper
                                        // Datetime is need for refresh on F5
                                        spForm.Controls.Add(new LiteralControl(My.Shared.StringFormat(Properties.Resources.Rows, DateTime.Now.ToString("yyyy_MM_dd_HH_mm"))));
                                    }
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            My.Shared.LogOSWriteError("Http module OnPreRender.", e);
                        }

                    });
                SPSecurity.RunWithElevatedPrivileges(codeToRunElevated);
            }
            catch (Exception e)
            {
                My.Shared.LogOSWriteError("Http module OnPreRender.", e);
            }

            // Runs whether or not the elevated code threw, because both catch blocks swallow the
            // exception.
            My.SiteAndWebDispose.Dispose();
        }

        static string JsStringEncode(string value)
        {
            if (value == null) return "";
            var sb = new System.Text.StringBuilder(value.Length);
            foreach (var c in value)
            {
                if (c < 0x20 || c == '"' || c == '\'' || c == '\\' || c == '<' || c == '>' || c == '&' || c == '\u2028' || c == '\u2029')
                    sb.AppendFormat("\\u{0:x4}", (int)c);
                else
                    sb.Append(c);
            }
            return sb.ToString();
        }
    }

    /// <summary>
    /// Instead of building child controls it hides the control four levels up the parent chain.
    /// Which element that is depends on the form markup around the field.
    /// </summary>
    class FieldControl : Microsoft.SharePoint.WebControls.BaseFieldControl
    {
        protected override void CreateChildControls()
        {
            Parent.Parent.Parent.Parent.Visible = false;
        }
    }

    [Guid("733d9632-feb6-4398-a31d-9a92bff0558d")]
    public class FieldType : Microsoft.SharePoint.SPField
    {
        #region Constructors
        public FieldType(SPFieldCollection fields, string fieldName)
            : base(fields, fieldName)
        {
        }
        public FieldType(SPFieldCollection fields, string typeName, string displayName)
            : base(fields, typeName, displayName)
        {
        }
        #endregion

        /// <summary>
        /// Every field of this type renders through a FieldControl bound by InternalName, so its
        /// ancestor is hidden on forms.
        /// </summary>
        public override Microsoft.SharePoint.WebControls.BaseFieldControl FieldRenderingControl
        {
            [SharePointPermission(SecurityAction.LinkDemand, ObjectModel = true)]
            get
            {
                var control = new FieldControl();
                control.FieldName = InternalName;
                return control;
            }
        }

        public override void OnAdded(SPAddFieldOptions op)
        {
            SetFieldValue(this);
        }

        public override void OnAddingToContentType(SPContentType contentType)
        {
            SetFieldValue(this);
        }

        public static void SetFieldValue(FieldType fieldType)
        {
        }
    }
}
