// Stand-in for the host program's diagnostics (ULS) service: areas and categories as the code
// provides them, every trace and event line appended to LOGS/ULS.log under the hive folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.SharePoint.Utilities;

namespace Microsoft.SharePoint.Administration
{
    public enum TraceSeverity { None = 0, Unexpected = 10, Monitorable = 15, High = 20, Medium = 50, Verbose = 100, VerboseEx = 200 }

    public enum EventSeverity { None = 0, ErrorCritical = 1, Error = 10, Warning = 20, Information = 50, Verbose = 100 }

    public class SPDiagnosticsCategory
    {
        /// <summary>
        /// The default trace and event severities and the message id are ignored in this stub,
        /// unlike the public category, which keeps them as its defaults.
        /// </summary>
        public SPDiagnosticsCategory(string name, TraceSeverity traceDefault, EventSeverity eventDefault, uint messageId, uint categoryId)
        {
            Name = name;
            Id = categoryId;
        }

        public string Name { get; private set; }

        public uint Id { get; private set; }

        public SPDiagnosticsArea Area { get; internal set; }
    }

    public class SPDiagnosticsCategoryCollection
    {
        readonly List<SPDiagnosticsCategory> m_categories;

        internal SPDiagnosticsCategoryCollection(IEnumerable<SPDiagnosticsCategory> categories)
        {
            m_categories = categories.ToList();
        }

        public SPDiagnosticsCategory this[uint id] { get { return m_categories.First(c => c.Id == id); } }
    }

    public class SPDiagnosticsArea
    {
        public SPDiagnosticsArea(string name, uint messageId, uint id, bool hidden, IEnumerable<SPDiagnosticsCategory> categories)
        {
            Name = name;
            Categories = new SPDiagnosticsCategoryCollection(categories.Select(c => { c.Area = this; return c; }));
        }

        public string Name { get; private set; }

        public SPDiagnosticsCategoryCollection Categories { get; private set; }
    }

    public class SPDiagnosticsAreaCollection
    {
        readonly List<SPDiagnosticsArea> m_areas;

        internal SPDiagnosticsAreaCollection(IEnumerable<SPDiagnosticsArea> areas)
        {
            m_areas = areas.ToList();
        }

        public SPDiagnosticsArea this[string name] { get { return m_areas.First(a => a.Name == name); } }
    }

    public abstract class SPDiagnosticsServiceBase : SPService
    {
        static readonly object s_fileLock = new object();
        SPDiagnosticsAreaCollection m_areas;

        protected SPDiagnosticsServiceBase()
        {
        }

        protected SPDiagnosticsServiceBase(string name, SPFarm farm) : base(name, farm)
        {
        }

        /// <summary>The service registered in the farm, or an unregistered one that still writes.</summary>
        public static T GetLocal<T>() where T : SPDiagnosticsServiceBase, new()
        {
            return (SPFarm.Local == null ? null : SPFarm.Local.Services.GetValue<T>()) ?? new T();
        }

        protected abstract IEnumerable<SPDiagnosticsArea> ProvideAreas();

        public SPDiagnosticsAreaCollection Areas
        {
            get { return m_areas ?? (m_areas = new SPDiagnosticsAreaCollection(ProvideAreas())); }
        }

        /// <summary>The log file every service writes to.</summary>
        public static string LogFilePath
        {
            get { return Path.Combine(SPUtility.GetGenericSetupPath("LOGS"), "ULS.log"); }
        }

        /// <summary>
        /// This stub writes every trace to one ULS.log file, ignoring the id and without checking
        /// the category's trace level, unlike the host, which filters by that level.
        /// </summary>
        public void WriteTrace(uint id, SPDiagnosticsCategory category, TraceSeverity severity, string output, params object[] data)
        {
            Write(category, severity.ToString(), output, data);
        }

        /// <summary>
        /// Here an event only becomes a line in the same log file; the host also writes it to the
        /// Windows event log.
        /// </summary>
        public void WriteEvent(ushort id, SPDiagnosticsCategory category, EventSeverity severity, string output, params object[] data)
        {
            Write(category, severity.ToString(), output, data);
        }

        static void Write(SPDiagnosticsCategory category, string severity, string output, object[] data)
        {
            string text = data != null && data.Length > 0 ? string.Format(output, data) : output;
            string line = string.Format("{0:yyyy-MM-dd HH:mm:ss.fff}\t{1}\t{2}\t{3}\t{4}", DateTime.Now,
                category.Area != null ? category.Area.Name : "", category.Name, severity, text.Replace("\r", "").Replace("\n", " "));
            lock (s_fileLock)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(LogFilePath));
                File.AppendAllText(LogFilePath, line + Environment.NewLine);
            }
        }
    }
}
