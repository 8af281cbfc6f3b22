/*
 * Takes the standard search results markup and adds a row block and a script for each result that
 * points at a list item carrying the field named by My.Consts.mFieldName. The base part renders
 * into a buffer, which is parsed as XML. Icon and title elements are then paired by result number
 * and matched to list items through their URLs. Any exception falls back to the unmodified base
 * output and logs the error.
 */
namespace CyriRel.WebParts.ZENTETRASearch
{
	using System;
	using System.ComponentModel;
	using System.Linq;
	using System.Xml.Linq;
	using System.Collections.Generic;
	using System.IO;
	using System.Web.UI;

	using Microsoft.SharePoint;
	using Microsoft.SharePoint.WebControls;
	using Microsoft.SharePoint.Search.Internal.WebControls;

	/// <summary>
	/// WebPart class - ZENTETRASearch.
	/// </summary>
	[ToolboxItem(false)]
	public class ZENTETRASearch : CoreResultsWebPart
	{
		/// <summary>
		/// The override of method - RenderWebPart.
		/// </summary>
		protected override void RenderWebPart(HtmlTextWriter writer)
		{
			try
			{		
				SPSite spSite = SPContext.Current.Site;
				SPWeb spWeb = SPContext.Current.Web;

				// Rendering into a buffer leaves the real writer untouched until the final write,
				// so the fallback does not duplicate output.
				StringWriter sw = new StringWriter();
				HtmlTextWriter htmlWriter = new HtmlTextWriter(sw);

				base.RenderWebPart(htmlWriter);

				string content = sw.GetStringBuilder().ToString();

				// XDocument.Parse rejects an XML declaration that is not at the start of the text,
				// so "<?xml" and "?>" are masked here and restored after serialization.
				XDocument baseXml = XDocument.Parse(content.Replace("<?xml", "$myreplaced1$").Replace("?>", "$myreplaced3$"));

				// Single throws unless exactly one body div and one results div match, which sends
				// rendering to the fallback.
				XElement elementsMain = baseXml.Elements().Single(it => it.Name.LocalName == "div" && it.Attributes("class").Count() > 0 && it.Attribute("class").Value == "srch-WPBody").Elements().Single(it => it.Name.LocalName == "div" && it.Attributes("class").Count() > 0 && it.Attribute("class").Value == "srch-results");

				// A result qualifies only if its icon alt is "List Item", its link has an ID query
				// value, and a list in the current web has a default form URL contained in the
				// link (compared lower-case).
				var pairs = (from element in elementsMain.Elements()
							 where element.Attributes("class").Count() == 1
							 let cssClass = element.Attribute("class").Value
							 where cssClass == "srch-Icon" || cssClass == "srch-Title2"
							 let elementWithInfo = new
							 {
								 // The number is the text after the first underscore of an id, so
								 // "x_3" gives 3. Unparsable values become -1 and are dropped, as
								 // is 0.
								 element = element,
								 isIcon = cssClass == "srch-Icon",
								 elementNumber = (cssClass == "srch-Icon")
									 ? My.Shared.TryParse<int>(element.Attribute("id").Value.Split('_')[1]) ?? -1
									 : My.Shared.TryParse<int>(element.Elements().First().Elements().First().Attribute("id").Value.Split('_')[1]) ?? -1
							 }
							 where elementWithInfo.elementNumber > 0
							 group elementWithInfo by elementWithInfo.elementNumber into it
							 let elementIcon = it.Single(info => info.isIcon).element.Elements().First()
							 let elementTitle = it.Single(info => !info.isIcon).element.Elements().First().Elements().First()
							 where elementIcon.Attribute("alt").Value == "List Item"
							 let listItemUrl = elementTitle.Attribute("href").Value
							 where listItemUrl.Contains("?") && listItemUrl.Contains("ID=")
							 let listItemUrlLower = listItemUrl.ToLower()
							 let spList = (from list in My.Shared.GetLists(spWeb)
										   where list.DefaultEditFormUrl != null && list.DefaultDisplayFormUrl != null
										   let defaultEditFormUrl = list.DefaultEditFormUrl.ToLower()
										   let defaultDisplayFormUrl = list.DefaultDisplayFormUrl.ToLower()
										   where listItemUrlLower.Contains(defaultEditFormUrl) || listItemUrlLower.Contains(defaultDisplayFormUrl)
										   select list).FirstOrDefault()
							 where spList != null
							 let itemId = (from parameter in listItemUrl.Split(new string[] { "?" }, StringSplitOptions.None).Last().Split(new string[] { "&" }, StringSplitOptions.None)
										   let p = parameter.Split(new string[] { "=" }, StringSplitOptions.None)
										   where p.Length == 2 && p[0] == "ID"
										   select My.Shared.TryParse<int>(p[1])).FirstOrDefault()
							 let spListItem = My.Shared.GetListItem(My.Shared.GetListItems(spList), itemId ?? -1)
							 where spListItem != null && spListItem.Fields.ContainsField(My.Consts.mFieldName)
							 select new { listItemUrl = listItemUrl, spList = spList, spListItem = spListItem, elementIcon = elementIcon, elementTitle = elementTitle }).ToArray();

				List<string> scriptsForRows = new List<string>();
				Dictionary<string, string> htmlForRows = new Dictionary<string, string>();
				// i numbers rows from 0 and ties each row's HTML to its script.
				int i = 0;
				Array.ForEach(pairs, pair =>
				{
					string previewType = My.Shared.ToString<object>(pair.spListItem[My.Consts.mFieldName]);

					pair.elementIcon.Parent.Add(new XAttribute("style", "width: 16px;"));
					// The marker is added as a text node and replaced after serialization, so the
					// row HTML stays raw instead of being XML-escaped.
					string rowMarker = "$myrow" + Guid.NewGuid().ToString("N") + "$";
					htmlForRows.Add(rowMarker, string.Format(CyriRel.Properties.Resources.HtmlForRow, i));
					pair.elementIcon.AddAfterSelf(rowMarker);

					scriptsForRows.Add(My.Shared.StringFormat(CyriRel.Properties.Resources.ScriptCodeForRow, i, previewType, pair.spListItem.ID, pair.spList.ID.ToString("B").ToUpper(), My.Shared.ToString<SPContentTypeId>(pair.spListItem.ContentTypeId)));
					i += 1;
				});

				string resultsHtml = baseXml.ToString().Replace("$myreplaced1$", "<?xml").Replace("$myreplaced3$", "?>");
				foreach (KeyValuePair<string, string> rowHtml in htmlForRows)
				{
					resultsHtml = resultsHtml.Replace(rowHtml.Key, rowHtml.Value);
				}

				// The shared script comes first, then each row's script, the shared row HTML and
				// the results markup.
				string value = CyriRel.Properties.Resources.ScriptCodeForRows + Environment.NewLine + My.Shared.ArrayToString(scriptsForRows.ToArray(), Environment.NewLine) + Environment.NewLine + CyriRel.Properties.Resources.HtmlForRows + Environment.NewLine + resultsHtml;
				writer.Write(value);
			}
			catch (Exception ex)
			{
				base.RenderWebPart(writer);
				My.Shared.LogOSWriteError("Render search results web part.", ex);
			}
		}
	}
}
