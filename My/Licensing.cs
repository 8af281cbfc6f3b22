using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using Microsoft.SharePoint.Administration;


namespace My
{
    // Public Class Licensing
    
    internal class Licensing
    {
        #region "Variables"
        /// <summary>
        /// Trial length granted for each trial key. With no trial key, one period of this length is
        /// still allowed.
        /// </summary>
        public const int mTrialPeriodDays = 30;

        private static readonly byte[] mBinFull = new byte[] { };
        private static readonly byte[] mSignFull = new byte[] { };

        private static readonly byte[] mBinTrial = new byte[] { };
        private static readonly byte[] mSignTrial = new byte[] { };
        #endregion

        /// <summary>
        /// Gets license type
        /// </summary>
        /// <param name="key">Key to check</param>
        /// <returns>License type</returns>
        public static LicenseType GetKeyType(string key)
        {
            // Full is tested first. A key that appears in both tables is therefore treated as
            // Full.
            if (CheckLicenseKey(key, mBinFull))
            {
                return LicenseType.Full;
            }
            if (CheckLicenseKey(key, mBinTrial))
            {
                return LicenseType.Trial;
            }
            return LicenseType.None;
        }
        /// <summary>
        /// Checks whether specified licenseKey have correct form (compare with active arrays)
        /// </summary>
        /// <param name="key">Licensing key</param>
        /// <param name="fileBin">Bin array</param>
        /// <returns>True - keyforemat is correct</returns>
        public static bool CheckLicenseKey(string key, byte[] fileBin)
        {
            // The key is hashed as ASCII, so any non-ASCII character becomes '?' before hashing.
            // The table holds 16-byte MD5 digests placed one after another.
            MD5 md5Hash = new MD5CryptoServiceProvider();
            MemoryStream stream = new MemoryStream(fileBin);
            byte[] data = md5Hash.ComputeHash(System.Text.Encoding.ASCII.GetBytes(key));
            byte[] sourceData = new byte[data.Length];
            // Reads one 16-byte record at a time, and the buffer is 16 bytes because that is the
            // MD5 size. An empty table, or a partial record at the end, never matches, so the
            // result is false.
            while (stream.Read(sourceData, 0, 16) == 16)
            {
                if (data.SequenceEqual(sourceData))
                {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Checks *.bin files consictancy using *.sign files
        /// </summary>
        /// <param name="asm">Assembly contained this bins and signs</param>
        /// <param name="resourceName">File name to check</param>
        /// <returns></returns>
        private static bool CheckBin(Assembly asm, string resourceName)
        {
            // The resource name must contain ".bin". Otherwise IndexOf returns -1 and Substring
            // throws. Example: "x.bin" is checked against "x.sign".
            string signResName = resourceName.Substring(0, resourceName.IndexOf(".bin")) + ".sign";
            Stream s = asm.GetManifestResourceStream(resourceName);
            StreamReader sr = new StreamReader(asm.GetManifestResourceStream(signResName));
            string hashline = sr.ReadLine();

            byte[] hash;
            using (MD5 hashCtx = new MD5CryptoServiceProvider())
            {
                hash = hashCtx.ComputeHash(s);
            }
            // Example format: "0x0a, 0xff, …", which is lowercase two-digit hex joined by ", ".
            // The first line of the .sign file must have this exact layout.
            string hasheql = "";
            for (int i = 0; i < hash.Length; i++)
            {
                if (i != 0)
                {
                    hasheql += ", ";
                }
                hasheql += String.Format("0x{0:x2}", hash[i]);
            }
            // The comparison ignores case, so hex written in uppercase in the .sign file still
            // matches.
            if (!hashline.Equals(hasheql, StringComparison.InvariantCultureIgnoreCase))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Count of seats/licenses required for specified farm
        /// </summary>
        /// <param name="spFarm">SPFarm</param>
        /// <returns>int</returns>
        public static int RequiredLicensesCount(SPFarm spFarm)
        {
            // One seat is needed for each server the solution is deployed to.
            return spFarm.Solutions[Consts.mApplicationSolutionId].DeployedServers.Count;
        }
        /// <summary>
        /// Get valid keys from input
        /// </summary>
        /// <param name="keys">keys[]</param>
        /// <returns>string[]</returns>
        public static string[] GetRightLicenseKeys(string[] keys)
        {
            // Distinct makes a repeated key count once. Keys of type None are dropped.
            string[] resKeys = keys.Select(it => new { it, keyType = GetKeyType(it) })
                                   .Where(e => e.keyType == LicenseType.Full || e.keyType == LicenseType.Trial)
                                   .Select(e => e.it)
                                   .Distinct()
                                   .ToArray();
            return resKeys;
        }
        /// <summary>
        /// GEt full keys from input
        /// </summary>
        /// <param name="keys">keys[]</param>
        /// <returns>string[]</returns>
        public static string[] GetFullLicenseKeys(string[] keys)
        {
            // Duplicates count once, so pasting the same full key twice does not add a seat.
            string[] resKeys = keys.Select(it => new { it, keyType = GetKeyType(it) })
                                   .Where(e => e.keyType == LicenseType.Full)
                                   .Select(e => e.it)
                                   .Distinct()
                                   .ToArray();
            return resKeys;
        }
        /// <summary>
        /// Get trial kays from input
        /// </summary>
        /// <param name="keys">keys[]</param>
        /// <returns>string[]</returns>
        public static string[] GetTrialLicenseKeys(string[] keys)
        {
            string[] resKeys = keys.Select(it => new { it, keyType = GetKeyType(it) })
                                   .Where(e => e.keyType == LicenseType.Trial)
                                   .Select(e => e.it)
                                   .Distinct()
                                   .ToArray();
            return resKeys;
        }
        /// <summary>
        /// Checks whether valid full license installed 
        /// </summary>
        /// <param name="spFarm">SPfarm</param>
        /// <param name="keys">keys[]</param>
        /// <returns>bool</returns>
        public static bool IsLicensesInstalled(SPFarm spFarm, string[] keys)
        {
            // A farm needs at least one distinct full key per deployed server. Example: with 3
            // servers and 2 keys the result is false.
            return GetFullLicenseKeys(keys).Length >= RequiredLicensesCount(spFarm);
        }
        /// <summary>
        /// Checks whether trial license avaiable for farm
        /// </summary>
        /// <param name="installedTime"></param>
        /// <param name="keys"></param>
        /// <returns></returns>
        public static bool IsTrialPeriodAvailable(DateTime? installedTime, string[] keys)
        {
            return TrialPeriodRemain(installedTime, keys) > 0;
        }
        /// <summary>
        /// Trial period days remain
        /// </summary>
        /// <param name="installedTimeParam">Installation time (UTC)</param>
        /// <param name="keys">Keys</param>
        /// <returns>Trial days remain</returns>
        public static int TrialPeriodRemain(DateTime? installedTimeParam, string[] keys)
        {
            // A missing install time counts as now, which gives the whole trial period.
            DateTime installedTime = installedTimeParam ?? DateTime.Now;
            string[] trKeys = GetTrialLicenseKeys(keys);
            // Trial keys add up. Example: 2 trial keys give 60 days, and no trial key still gives
            // 30.
            int mTrialPeriod = trKeys.Length == 0 ? mTrialPeriodDays : trKeys.Length * mTrialPeriodDays;
            // Partial days are truncated. Example: installed 10.7 days ago with a 30-day trial
            // leaves 20.
            int res = mTrialPeriod - (int)(DateTime.Now - installedTime).TotalDays;
            // Negative values are clamped to 0, so an expired trial reports 0 and never a negative
            // number.
            if (res >= 0)
            {
                return res;
            }
            return 0;
        }
        /// <summary>
        /// Checks whether extension can be loaded and used (license or use period is valid)
        /// </summary>
        /// <param name="spFarm">farm</param>
        /// <param name="installedTime">Install time</param>
        /// <param name="keys">licenses</param>
        /// <returns>bool</returns>
        public static bool LicensingApplicationUnlocked(SPFarm spFarm, DateTime? installedTime, string[] keys)
        {
            // Both checks always run. The application is unlocked if either one passes.
            var keyInstalled = IsLicensesInstalled(spFarm, keys);
            var trialAvailable = IsTrialPeriodAvailable(installedTime, keys);
            return keyInstalled || trialAvailable;
        }
    }

}
