/*
 * Base user control for SharePoint pages that exposes the current site, web, web application,
 * request and page parameters from the current contexts. On load it first flushes site and web
 * objects queued on this thread through SiteAndWebDispose, then runs the base load; any exception
 * there goes to ProcessError, which logs it and passes its message to mFuncExecuteOnLoadError.
 */
using System;
using System.Collections.Generic;
using Microsoft.SharePoint;
using System.Web.UI;
using System.Web;
using Microsoft.SharePoint.WebControls;

namespace My
{
    public class UserControlWithAdditionalProperties : UserControl
    {
        /// <summary>
        /// Receives the error message from ProcessError; if it is null, the call throws and that
        /// error is logged as well.
        /// </summary>
        public Action<string> mFuncExecuteOnLoadError;

        public SPSite mSPSiteCurrent
        {
            get
            {
                return SPContext.Current.Site;
            }
        }

        /// <summary>
        /// Each read reassigns AllowUnsafeUpdates on the context web, so the value follows the
        /// latest digest check.
        /// </summary>
        public SPWeb mSPWebCurrent
        {
            get
            {
                SPWeb spWeb = SPContext.Current.Web;
                // Unsafe updates are on only for a post that carries this farm's form digest.
                spWeb.AllowUnsafeUpdates = Microsoft.SharePoint.Utilities.SPUtility.ValidateFormDigest();
                return spWeb;
            }
        }

        public Microsoft.SharePoint.Administration.SPWebApplication mSPWebApplicationCurrent
        {
            get
            {
                return mSPSiteCurrent.WebApplication;
            }
        }

        public HttpRequest Request
        {
            get
            {
                return HttpContext.Current.Request;
            }
        }

        public Dictionary<string, string> mPageParameters
        {
            get
            {
                // Recomputed from the request on every read.
                return Shared.GetPageParams(Request);
            }
        }

        protected override void OnLoad(EventArgs e)
        {
            try
            {
                // Сброс SPSite и SPWeb потоков
                SiteAndWebDispose.Dispose();

                base.OnLoad(e);
            }
            catch (Exception ex)
            {
                ProcessError(ex);
            }
        }

        protected void ProcessError(Exception exception)
        {
            // Response.Redirect and Response.End raise this in ASP.NET, so it is not logged.
            if (exception is System.Threading.ThreadAbortException) //Игнорирование ошибок отмены потока
            {
                return;
            }

            // Stays empty if reading the URL throws, so logging still happens.
            string requestUrl = "";
            try
            {
                requestUrl = Request.Url.AbsoluteUri;
            }
            catch
            {
            }
            Shared.LogOSWriteError("Load page." + Environment.NewLine + "requestUrl=" + requestUrl, exception);
            try
            {
                mFuncExecuteOnLoadError(exception.Message);
            }
            catch (Exception ex)
            {
                Shared.LogOSWriteError("Load page. ProcessError." + Environment.NewLine + "requestUrl=" + requestUrl, ex);
            }
        }
    }
}
