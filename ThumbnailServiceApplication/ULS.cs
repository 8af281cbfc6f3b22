/*
 * SharePoint diagnostics service with one log area and a category for each LogCategory member.
 * Error, Warning and Information write to the event log, and High, Medium and Low write to the
 * trace log. All of them go through WriteLog, which reaches the registered instance through Local.
 * Register persists the service in the farm and must run before logging; Unregister removes it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Text;
using Microsoft.SharePoint.Administration;

namespace ThumbnailServiceApplication {
    public class ULS : SPDiagnosticsServiceBase {
        private const string LogAreaName = Consts.ULSLogArea;

        public ULS() : base(LogAreaName, SPFarm.Local) {}

        public ULS(string name, SPFarm parent) : base(name, parent) {}

        internal static ULS Local {
            get { return GetLocal<ULS>(); }
        }

        /// <summary>
        /// Each category takes its enum name and its numeric value as ID; e.g. TimerJob gets 80,
        /// the same ID WriteLog looks up.
        /// </summary>
        protected override IEnumerable<SPDiagnosticsArea> ProvideAreas() {
            var areas = new List<SPDiagnosticsArea>();
            var categories = Enum.GetNames(typeof(LogCategory))
                                 .Select(catName => new {
                                                            catName,
                                                            catId = (uint)Enum.Parse(typeof(LogCategory), catName)
                                                        })
                                 .Select(a => new SPDiagnosticsCategory(a.catName, TraceSeverity.Verbose, EventSeverity.Verbose, 0, a.catId))
                                 .ToList();


            areas.Add(new SPDiagnosticsArea(LogAreaName, 0, 0, false, categories));

            return areas;
        }

        /// <summary>
        /// Prefixes the caller's type and method name, writes the event, then the trace; a severity
        /// of None skips that log.
        /// </summary>
        private static void WriteLog(LogCategory category, TraceSeverity trcSeverity, EventSeverity evtSeverity, string message) {
            var catId = (uint)category;
            var cat = Local.Areas[LogAreaName].Categories[catId];
            try {
                var tracer = new StackTrace();
                // Frame 0 is WriteLog, frame 1 the public wrapper and frame 2 its caller; any
                // failure here just leaves the message unprefixed.
                var frame = tracer.GetFrame(2);
                var method = frame.GetMethod();
                message = string.Format("{0}.{1} : {2}", method.DeclaringType.Name, method.Name, message);
            } catch {
                // ignored
            }

            if (evtSeverity != EventSeverity.None) {
                try {
                    Local.WriteEvent(0, cat, evtSeverity, message);
                } catch (Exception ex) {
                    // When the event log write fails, the failure is traced and the trace severity
                    // is raised from the event severity, so the message still reaches the trace
                    // log; e.g. a Warning becomes a Monitorable trace.
                    Local.WriteTrace(0, cat, TraceSeverity.Unexpected, string.Format("Unable to write to event log {0} : {1}", ex.GetType(), ex.Message));
                    switch (evtSeverity) {
                        case EventSeverity.Error:
                            trcSeverity = TraceSeverity.Unexpected;
                            break;
                        case EventSeverity.Warning:
                            trcSeverity = TraceSeverity.Monitorable;
                            break;
                        case EventSeverity.Information:
                            trcSeverity = TraceSeverity.High;
                            break;
                    }
                }
            }

            if (trcSeverity != TraceSeverity.None) {
                Local.WriteTrace(0, cat, trcSeverity, message);
            }
        }

        /// <summary>
        /// Update(true) stores the service in the farm configuration so that Local can find it
        /// afterwards.
        /// </summary>
        public static void Register() {
            new ULS(string.Empty, SPFarm.Local).Update(true);
        }

        /// <summary>
        /// Does nothing if the service is not registered; otherwise it deletes, unprovisions and
        /// uncaches it, in that order.
        /// </summary>
        public static void Unregister() {
            var s = Local;
            if (s == null) {
                return;
            }

            s.Delete();
            s.Unprovision();
            s.Uncache();
        }

        /// <summary>
        /// The values serve as category IDs in both ProvideAreas and WriteLog, so each must stay
        /// unique.
        /// </summary>
        public enum LogCategory : uint {
            General = 1,
            EventReceiver = 10,
            PowerShell = 20,
            AppService = 30,
            Application = 40,
            AppProxy = 50,
            Client = 60,
            ThumbnailWorker = 70,
            TimerJob = 80,
            Licensing = 90
        }

        public static void Error(LogCategory category, string message) {
            WriteLog(category, TraceSeverity.None, EventSeverity.Error, message);
        }

        /// <summary>
        /// Joins the message of each nested exception with a semicolon and appends the outer stack
        /// trace; e.g. outer A with inner B gives the type in parentheses, then A; B, a newline and
        /// the trace.
        /// </summary>
        public static void Error(LogCategory category, Exception ex) {
            var msg = new StringBuilder(ex.Message);
            for (var iex = ex.InnerException; iex != null; iex = iex.InnerException) {
                msg.Append("; ");
                msg.Append(iex.Message);
            }

            msg.AppendLine();
            msg.AppendFormat("Stack trace: {0}", ex.StackTrace);
            WriteLog(category, TraceSeverity.None, EventSeverity.Error, string.Format("({0}) - {1}", ex.GetType(), msg));
        }

        public static void Warning(LogCategory category, string message) {
            WriteLog(category, TraceSeverity.None, EventSeverity.Warning, message);
        }

        public static void Information(LogCategory category, string message) {
            WriteLog(category, TraceSeverity.None, EventSeverity.Information, message);
        }

        public static void High(LogCategory category, string message){
            WriteLog(category, TraceSeverity.High, EventSeverity.None, message);
        }

        public static void Medium(LogCategory category, string message){
            WriteLog(category, TraceSeverity.Medium, EventSeverity.None, message);
        }

        /// <summary>
        /// Low maps to the Verbose trace severity.
        /// </summary>
        public static void Low(LogCategory category, string message){
            WriteLog(category, TraceSeverity.Verbose, EventSeverity.None, message);
        }
    }
}
