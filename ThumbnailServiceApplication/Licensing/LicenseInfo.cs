/*
 * Holds license keys and an installation time, and derives the license state from them.
 * CountLicenses runs lazily on the first read of Type, Count or Keys, or at once from the
 * two-argument constructor. It matches each key against the embedded signed .bin resources, drops
 * unmatched and duplicate keys, sums their seat counts and ORs their type flags. LicenseSummary,
 * Violation and TrialDaysLeft then compare those results with the days since InstallationTime and
 * the farm's deployed-server count. Only Keys, InstallationTime and LastCheck are serialized;
 * everything else is recomputed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Xml.Serialization;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;

namespace ThumbnailServiceApplication.Licensing
{
    /// <summary>
    /// Aggregates information about license.
    /// </summary>
    [Serializable]
    public class LicenseInfo
    {
        #region Private fields

        /// <summary>
        /// Length of the trial license period in days.
        /// </summary>
        const int TrialPeriodLength = 30;

        /// <summary>
        /// Total types of the application.
        /// </summary>
        LicenseType m_type;

        /// <summary>
        /// Total count of licenses.
        /// </summary>
        int m_count;

        /// <summary>
        /// All the parsed valid keys from location.
        /// </summary>
        string[] m_keys;

        /// <summary>
        /// Does Count already calculated or not.
        /// </summary>
        bool m_counted;
        #endregion

        #region Properties

        /// <summary>
        /// All the types of licenses.
        /// </summary>
        [XmlIgnore]
        public LicenseType Type
        {
            get
            {
                // XmlSerializer builds the object with the parameterless constructor and then sets
                // Keys, so m_counted is still false and the first read counts the deserialized
                // keys.
                if (!m_counted)
                {
                    CountLicenses();
                }

                return m_type;
            }
        }

        /// <summary>
        /// Summary of the license state.
        /// </summary>
        [XmlIgnore]
        public LicenseSummary LicenseSummary
        {
            get
            {
                switch (Type)
                {
                    case LicenseType.None:
                    case LicenseType.Trial:
                        // Each key adds another 30-day window. With Count 2 the limit is 30 × 3 =
                        // 90 days: day 90 still gives Trial and day 91 gives Violation. Days is
                        // truncated to whole days.
                        if (DateTime.Now.Subtract(InstallationTime).Days <= (TrialPeriodLength * (Count + 1)))
                            return LicenseSummary.Trial;
                        break;
                    case LicenseType.Server:
                        // For example, 3 deployed servers against Count 2 is a Violation. Any
                        // other type falls through to Violation.
                        if (DeployedServersCount <= Count)
                            return LicenseSummary.Licensed;
                        break;
                }
                return LicenseSummary.Violation;
            }
        }

        /// <summary>
        /// Count of active keys.
        /// </summary>
        [XmlIgnore]
        public int Count
        {
            get
            {
                if (!m_counted)
                {
                    CountLicenses();
                }

                return m_count;
            }
        }

        /// <summary>
        /// List of available licenses keys.
        /// </summary>
        [XmlArray]
        public string[] Keys
        {
            get
            {
                if (!m_counted)
                {
                    CountLicenses();
                }

                return m_keys;
            }
            set
            {
                m_keys = value;
            }
        }

        /// <summary>
        /// Date of first time running the application.
        /// </summary>
        [XmlAttribute]
        public DateTime InstallationTime { get; set; }

        /// <summary>
        /// Last time of license info signature check.
        /// </summary>
        [XmlAttribute]
        public DateTime LastCheck { get; set; }

        /// <summary>
        /// Indicates that the license was violated.
        /// </summary>
        [XmlIgnore]
        public bool Violation
        {
            get
            {
                switch (Type)
                {
                    case LicenseType.None:
                    case LicenseType.Trial:
                        // This is true exactly when LicenseSummary would not return Trial for
                        // these two types.
                        return DateTime.Now.Subtract(InstallationTime).Days > (TrialPeriodLength * (Count + 1));
                    case LicenseType.Server:
                        return DeployedServersCount > Count;
                    case LicenseType.Multiple:
                        // A mix of key types always counts as a violation; Limited and People
                        // reach the default and return false.
                        return true;
                    default:
                        return false;
                }
            }
        }

        /// <summary>
        /// Days left to trial expiration.
        /// </summary>
        [XmlIgnore]
        public int TrialDaysLeft
        {
            get
            {
                // Example: a Trial type with Count 1, 40 days after installation, gives 30 − 40 +
                // 30 = 20. A None type gets only the base 30 days. Negative results are clamped to
                // 0.
                int daysLeft = TrialPeriodLength - DateTime.Now.Subtract(InstallationTime).Days;
                if (Type == LicenseType.Trial)
                {
                    daysLeft += TrialPeriodLength * Count;
                }
                return daysLeft >= 0 ? daysLeft : 0;
            }
        }

        /// <summary>
        /// Checks if all trial days has left out.
        /// </summary>
        [XmlIgnore]
        public bool TrialIsExpired
        {
            get { return TrialDaysLeft <= 0; }
        }

        [XmlIgnore]
        public int DeployedServersCount
        {
            get
            {
                // Reads the farm on every call and counts the servers the solution with
                // Consts.SoultionGuid is deployed to.
                return SPFarm.Local.Solutions[Consts.SoultionGuid].DeployedServers.Count;
            }
        }

        #endregion

        #region Funcs

        /// <summary>
        /// Creates LicenseInfo instance
        /// </summary>
        public LicenseInfo()
        {
            m_type = LicenseType.None;
            m_count = 0;
            m_keys = new string[0];
            // A fresh instance treats the current moment as the installation time, which starts
            // the trial period.
            InstallationTime = DateTime.Now;
            // MinValue marks that no check has been made yet.
            LastCheck = DateTime.MinValue;
            m_counted = false;
        }

        /// <summary>
        /// Creates LicenseInfo instance
        /// </summary>
        /// <param name="keys">Array of keys.</param>
        /// <param name="installationTime">Installation time.</param>
        public LicenseInfo(string[] keys, DateTime installationTime) : this()
        {
            // this() has already run, so only the keys and the installation time really change
            // here.
            m_type = LicenseType.None;
            m_count = 0;
            m_keys = keys;
            InstallationTime = installationTime;

            // keys must not be null, because counting reads its Length. Counting also replaces
            // m_keys with the filtered list.
            CountLicenses();
        }

        /// <summary>
        /// Fills class's type and count fields.
        /// </summary>
        private void CountLicenses()
        {
            // Resetting first means a second count does not add to earlier totals.
            m_type = LicenseType.None;
            m_count = 0;

            List<string> parsedKeys = new List<string>();

            string[] types;
            // types is parallel to m_keys, and "Incorrect" means no bin contains that key.
            CheckLicenseKeys(m_keys, out types);

            for (int i = 0; i < m_keys.Length; i++)
            {
                if (types[i] != "Incorrect")
                {
                    // A duplicate key is counted once.
                    if (!parsedKeys.Contains(m_keys[i]))
                    {
                        int activeCnt;
                        // A numeric KeysType is a seat count. A key from a bin of type "5" adds 5
                        // and the People flag, while "Server" or "Trial" adds 1.
                        bool parsed = Int32.TryParse(types[i], out activeCnt);

                        // seats
                        if (!parsed)
                        {
                            activeCnt = 1;
                        }

                        m_count += activeCnt;

                        parsedKeys.Add(m_keys[i]);

                        // all license types
                        switch (types[i])
                        {
                            case "Trial":
                                m_type = m_type | LicenseType.Trial;
                                break;

                            case "Limited":
                                m_type = m_type | LicenseType.Limited;
                                break;
                                
                            case "Server":
                                m_type = m_type | LicenseType.Server;
                                break;

                            default:
                                if (parsed) // seats
                                {
                                    m_type = m_type | LicenseType.People;
                                }
                                break;
                        }
                    }
                }
            }

            // Any combined value, for example Trial with Server, collapses to Multiple and its
            // count is dropped to 0.
            if (m_type != LicenseType.None && m_type != LicenseType.Trial
                && m_type != LicenseType.Limited && m_type != LicenseType.People && m_type != LicenseType.Server)
            {
                m_type = LicenseType.Multiple;
                m_count = 0;
            }

            // Keys from now on returns only the recognised, unique keys.
            m_keys = parsedKeys.ToArray();

            m_counted = true;
        } 

        #region LicenseCheck
        private static void CheckLicenseKeys(string[] keys, out string[] types)
        {
            // Every call loads and signature-checks all bins again; bins that fail are skipped.
            var bins = Bin.GetAllBins(Assembly.GetExecutingAssembly());

            types = new string[keys.Length];
            for (int i = 0; i < keys.Length; i++)
            {
                types[i] = "Incorrect";
                int temp = i;
                foreach (var bin in bins.Where(bin => bin.ContainsKey(keys[temp])))
                {
                    // The first bin containing the key decides its type.
                    types[i] = bin.KeysType;
                    break;
                }
            }
        }

        #endregion
        #endregion

        /// <summary>
        /// Returns info string.
        /// </summary>
        public override string ToString()
        {
            // Reading Type triggers counting, which gives output such as "Server 2".
            return string.Format("{0} {1}", Type, Count);
        }
    }
}
