using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Web;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;

namespace My
{
    /// <summary>
    /// Common helpers: site, web, list and item lookups, disposal, page URL and parameters, text and
    /// parse helpers, event log writing, installer option, field add and the web.config module
    /// registration.
    /// </summary>
    public static class Shared
    {
        #region Sites and webs

        public static SPSite GetSite(Guid siteGuid)
        {
            return new SPSite(siteGuid);
        }

        public static SPWeb GetWeb(SPSite spSite, Guid webGuid)
        {
            return spSite.OpenWeb(webGuid);
        }

        /// <summary>
        /// Opens the site and the web (the root web when webGuid is null); both are queued for
        /// SiteAndWebDispose.Dispose of this thread.
        /// </summary>
        public static void GetSiteAndWeb(Guid siteGuid, Guid? webGuid, out SPSite spSite, out SPWeb spWeb)
        {
            spSite = GetSite(siteGuid);
            spWeb = webGuid.HasValue ? GetWeb(spSite, webGuid.Value) : spSite.RootWeb;
            SiteAndWebDispose.Add(spSite);
            SiteAndWebDispose.Add(spWeb);
        }

        /// <summary>
        /// Disposes the webs, then the sites; a failure on one is logged and the others are still
        /// disposed.
        /// </summary>
        public static void DisposeSiteAndWebs(SPSite[] spSites, SPWeb[] spWebs)
        {
            foreach (var spWeb in spWebs)
            {
                try
                {
                    spWeb.Dispose();
                }
                catch (Exception ex)
                {
                    LogOSWriteError("Web dispose.", ex);
                }
            }

            foreach (var spSite in spSites)
            {
                try
                {
                    spSite.Dispose();
                }
                catch (Exception ex)
                {
                    LogOSWriteError("Site dispose.", ex);
                }
            }
        }

        /// <summary>
        /// 14 for a site collection in SharePoint 2010 user interface mode, 15 otherwise.
        /// </summary>
        public static int GetSharepointUIVersion(SPSite spSite)
        {
            return spSite.RootWeb.UIVersion <= 4 ? 14 : 15;
        }

        public static string GetWebAbsoluteUrl(SPWeb spWeb)
        {
            return spWeb.Url;
        }

        public static string GetWebRelativeUrl(SPWeb spWeb)
        {
            return spWeb.ServerRelativeUrl;
        }

        public static string GetWebApplicationUrl(SPWebApplication spWebApplication)
        {
            return spWebApplication.GetResponseUri(SPUrlZone.Default).AbsoluteUri;
        }

        #endregion

        #region Lists and items

        public static SPList[] GetLists(SPWeb spWeb)
        {
            return spWeb.Lists.Cast<SPList>().ToArray();
        }

        public static SPList GetList(SPWeb spWeb, Guid listGuid)
        {
            return GetLists(spWeb).FirstOrDefault(it => it.ID == listGuid);
        }

        /// <summary>
        /// The list with this title, or whose folder in the web has this name; null when none.
        /// </summary>
        public static SPList GetList(SPWeb spWeb, string listTitleOrUrlName)
        {
            return GetLists(spWeb).FirstOrDefault(it => string.Equals(it.Title, listTitleOrUrlName, StringComparison.OrdinalIgnoreCase))
                ?? GetLists(spWeb).FirstOrDefault(it => string.Equals(it.RootFolder.Name, listTitleOrUrlName, StringComparison.OrdinalIgnoreCase));
        }

        public static SPField[] GetListFields(SPList spList)
        {
            return spList.Fields.Cast<SPField>().ToArray();
        }

        public static SPListItem[] GetListItems(SPList spList)
        {
            return spList.Items.Cast<SPListItem>().ToArray();
        }

        public static SPListItem GetListItem(SPListItem[] spListItems, int listItemId)
        {
            return spListItems.FirstOrDefault(it => it.ID == listItemId);
        }

        public static SPListItem GetListItem(SPList spList, int listItemId)
        {
            return spList == null ? null : GetListItem(GetListItems(spList), listItemId);
        }

        /// <summary>
        /// Adds a column of the type (a custom field type makes its own field class) to the
        /// collection and returns it.
        /// </summary>
        public static SPField ListFieldAdd(SPFieldCollection spFields, string fieldName, string displayName, bool required, string type, string groupTitle)
        {
            var spField = spFields.CreateNewField(type, fieldName);
            spField.Required = required;
            spField.Group = groupTitle;
            var internalName = spFields.Add(spField);
            var added = spFields.GetFieldByInternalName(internalName);
            added.Title = displayName;
            added.Update();
            return added;
        }

        #endregion

        #region Pages

        public static string GetPageUrl(HttpRequest request)
        {
            return request.Url.AbsoluteUri;
        }

        public static Dictionary<string, string> GetPageParams(HttpRequest request)
        {
            var result = new Dictionary<string, string>();
            foreach (string key in request.QueryString.AllKeys.Where(it => it != null))
            {
                result[key] = request.QueryString[key];
            }

            return result;
        }

        /// <summary>
        /// The decoded path of the URL below the web, without the query, e.g. "/Shared Documents/Forms/AllItems.aspx".
        /// </summary>
        public static string GetRelativeUrlFromAbsoluteUrl(string url, SPWeb spWeb)
        {
            var path = Uri.UnescapeDataString(new Uri(url).AbsolutePath);
            var webPath = spWeb.ServerRelativeUrl.TrimEnd('/');
            return path.StartsWith(webPath + "/", StringComparison.OrdinalIgnoreCase) ? path.Substring(webPath.Length) : path;
        }

        /// <summary>
        /// One event argument for the page's postback: sender, command and flag joined by '$'.
        /// </summary>
        public static string ConvertToClientControlEventArg(string sender, string command, string flag)
        {
            return sender + "$" + command + "$" + flag;
        }

        #endregion

        #region Text and parsing

        public static string ToString<T>(T value)
        {
            return value == null ? null : value.ToString();
        }

        /// <summary>
        /// Null when the text is not a T.
        /// </summary>
        public static T? TryParse<T>(string value) where T : struct
        {
            try
            {
                return value == null ? (T?)null : (T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromInvariantString(value);
            }
            catch (Exception)
            {
                return null;
            }
        }

        public static string StringFormat(string format, params object[] args)
        {
            return string.Format(CultureInfo.InvariantCulture, format, args);
        }

        public static string ArrayToString(string[] values, string separator)
        {
            return string.Join(separator, values);
        }

        public static bool IsMultiplicity(int value, int divisor)
        {
            return value % divisor == 0;
        }

        /// <summary>
        /// The elements in groups of the size; the last group holds the rest.
        /// </summary>
        public static IEnumerable<T[]> SplitElements<T>(T[] elements, int size)
        {
            for (int i = 0; i < elements.Length; i += size)
            {
                yield return elements.Skip(i).Take(size).ToArray();
            }
        }

        #endregion

        #region Installer

        /// <summary>
        /// The installer's action written in the web's properties; Undefined when none.
        /// </summary>
        public static InstallerActionKeyValue InstallerOption(SPPropertyBag properties)
        {
            InstallerActionKeyValue result;
            var value = properties[Consts.mInstallerActionKeyName];
            return value != null && Enum.TryParse(value, true, out result) ? result : InstallerActionKeyValue.Undefined;
        }

        /// <summary>
        /// Registers (or removes) the modules in the web.config of each web application through
        /// web.config modifications and applies them; returns the web applications changed.
        /// </summary>
        public static void HttpModuleInstallOrUninstall(SPWebApplication[] spWebApplications, Type[] moduleTypes, bool isInstall, out SPWebApplication[] spWebApplicationsChanged)
        {
            var changed = new List<SPWebApplication>();
            foreach (var spWebApplication in spWebApplications)
            {
                foreach (var moduleType in moduleTypes)
                {
                    var name = string.Format("add[@name='{0}']", moduleType.Name);
                    foreach (var existing in spWebApplication.WebConfigModifications.Where(it => it.Name == name).ToArray())
                    {
                        spWebApplication.WebConfigModifications.Remove(existing);
                    }

                    if (isInstall)
                    {
                        var modification = new SPWebConfigModification();
                        new SPWebConfigModificationParam
                        {
                            Name = name,
                            Path = "configuration/system.webServer/modules",
                            Sequence = 0,
                            Type = SPWebConfigModification.SPWebConfigModificationType.EnsureChildNode,
                            Value = string.Format("<add name=\"{0}\" type=\"{1}\" />", moduleType.Name, moduleType.AssemblyQualifiedName)
                        }.Fill(modification);
                        spWebApplication.WebConfigModifications.Add(modification);
                    }
                }

                spWebApplication.Update();
                spWebApplication.WebService.ApplyWebConfigModifications();
                changed.Add(spWebApplication);
            }

            spWebApplicationsChanged = changed.ToArray();
        }

        #endregion

        #region Event log

        private static string LogOSSource
        {
            get { return Consts.mApplicationTitleAndVersion; }
        }

        /// <summary>
        /// Creates the application's source in the Application log when it is missing.
        /// </summary>
        public static void LogOSRegisterSource()
        {
            try
            {
                if (!EventLog.SourceExists(LogOSSource))
                {
                    EventLog.CreateEventSource(LogOSSource, Consts.mLogOSApplicationName);
                }
            }
            catch (Exception)
            {
                // Logging never stops the caller.
            }
        }

        public static void LogOSWriteInformation(string message)
        {
            LogOSWrite(message, EventLogEntryType.Information);
        }

        public static void LogOSWriteInformation(string message, SPWeb spWeb)
        {
            LogOSWriteInformation(message + Environment.NewLine + "spWeb=" + WebUrlOrEmpty(spWeb));
        }

        public static void LogOSWriteError(string message, Exception exception)
        {
            LogOSWrite(message + Environment.NewLine + exception, EventLogEntryType.Error);
        }

        public static void LogOSWriteError(string message, SPWeb spWeb, Exception exception)
        {
            LogOSWriteError(message + Environment.NewLine + "spWeb=" + WebUrlOrEmpty(spWeb), exception);
        }

        private static string WebUrlOrEmpty(SPWeb spWeb)
        {
            try
            {
                return spWeb == null ? string.Empty : spWeb.Url;
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        private static void LogOSWrite(string message, EventLogEntryType type)
        {
            try
            {
                LogOSRegisterSource();
                EventLog.WriteEntry(LogOSSource, message, type);
            }
            catch (Exception)
            {
                // Logging never stops the caller.
            }
        }

        #endregion
    }
}
