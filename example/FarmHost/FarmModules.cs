using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Web;
using System.Xml.Linq;
using Microsoft.SharePoint.Administration;

namespace FarmHost
{
    /// <summary>
    /// What SharePoint's request handling does with the modules a web application's web.config
    /// modifications register: each request of that web application runs their handlers. Each
    /// module is initialised once on an application of its own, whose handlers are then called for
    /// the real request, so a module removed from the modifications stops at once.
    /// </summary>
    public class FarmModules : IHttpModule
    {
        static readonly ConcurrentDictionary<string, HttpApplication> s_modules = new ConcurrentDictionary<string, HttpApplication>();

        public void Init(HttpApplication application)
        {
            application.BeginRequest += (s, e) => Dispatch(application, "BeginRequest");
            application.PreRequestHandlerExecute += (s, e) => Dispatch(application, "PreRequestHandlerExecute");
            application.PostRequestHandlerExecute += (s, e) => Dispatch(application, "PostRequestHandlerExecute");
            application.EndRequest += (s, e) => Dispatch(application, "EndRequest");
        }

        static void Dispatch(HttpApplication application, string eventName)
        {
            if (SPFarm.Local == null)
                return;
            var webApplication = SPWebApplication.Lookup(application.Request.Url);
            if (webApplication == null || webApplication.AppliedWebConfigModifications == null)
                return;
            var moduleTypes = webApplication.AppliedWebConfigModifications
                .Where(m => m.Path.EndsWith("system.webServer/modules", StringComparison.OrdinalIgnoreCase) || m.Path.EndsWith("system.web/httpModules", StringComparison.OrdinalIgnoreCase))
                .Select(m => (string)XElement.Parse(m.Value).Attribute("type"));
            foreach (var typeName in moduleTypes)
            {
                var handler = Handler(s_modules.GetOrAdd(typeName, Initialise), eventName);
                if (handler != null)
                    handler.DynamicInvoke(application, EventArgs.Empty);
            }
        }

        static HttpApplication Initialise(string typeName)
        {
            var module = (IHttpModule)Activator.CreateInstance(Type.GetType(typeName, true), true);
            var own = new HttpApplication();
            module.Init(own);
            return own;
        }

        /// <summary>The handlers the module added to the event (the runtime keeps them in its Events list).</summary>
        static Delegate Handler(HttpApplication own, string eventName)
        {
            var events = (EventHandlerList)typeof(HttpApplication).GetProperty("Events", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(own);
            var key = typeof(HttpApplication).GetField(eventName + "Event", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
            return events[key];
        }

        public void Dispose()
        {
        }
    }
}
