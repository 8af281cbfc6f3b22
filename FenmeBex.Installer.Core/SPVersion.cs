/*
 * Reads the installed SharePoint from the registry once, in the SPVersion constructor, and exposes
 * the result as read-only generation, edition and version properties. The constructor tries the
 * version keys newest first and stops at the first one that has a string Version value.
 * GenerationOf maps that value's major number, and EditionOf names the products listed under that
 * same key. When no key qualifies, Generation stays Unknown, Edition stays "Unknown" and Version
 * stays null. The attribute only carries four flags, which can be set only through its
 * constructor.
 */
namespace FenmeBex.Installer.Core
{
    using System;
    using System.Linq;
    using Microsoft.Win32;

    /// <summary>
    /// Unknown comes first, so it is the enum's default value of 0.
    /// </summary>
    public enum SPGeneration
    {
        Unknown,
        SP2007,
        SP2010,
        SP2013,
        SP2016
    }

    /// <summary>
    /// Marks code whose behaviour depends on the SharePoint generation; the flags name the
    /// generations (2007, 2010, 2013, 2016) it serves.
    /// </summary>
    [AttributeUsage(AttributeTargets.All, AllowMultiple = false)]
    public sealed class SPGenerationDependentAttribute : Attribute
    {
        public SPGenerationDependentAttribute(bool sp2007, bool sp2010, bool sp2013, bool sp2016)
        {
            SP2007 = sp2007;
            SP2010 = sp2010;
            SP2013 = sp2013;
            SP2016 = sp2016;
        }

        public bool SP2007 { get; private set; }

        public bool SP2010 { get; private set; }

        public bool SP2013 { get; private set; }

        public bool SP2016 { get; private set; }
    }

    /// <summary>
    /// The installed SharePoint, read from the keys its setup writes under
    /// HKLM\SOFTWARE\Microsoft\Shared Tools\Web Server Extensions: the newest version key with a
    /// Version value gives the generation, its WSS\InstalledProducts values the edition.
    /// </summary>
    public class SPVersion
    {
        private const string ExtensionsKey = @"SOFTWARE\Microsoft\Shared Tools\Web Server Extensions";

        /// <summary>
        /// The order sets precedence: on a machine that has both 15.0 and 14.0 keys with Version
        /// values, the 15.0 key wins and the object reports SP2013.
        /// </summary>
        private static readonly string[] s_versionKeys = { "16.0", "15.0", "14.0", "12.0" };

        /// <summary>
        /// Each row pairs a product code, compared case-insensitively with the InstalledProducts
        /// values, with the edition name to report. Two rows share "Foundation" and two share
        /// "Server Enterprise".
        /// </summary>
        private static readonly string[][] s_products =
        {
            new[] { "BEED1F75-C398-4447-AEF1-E66E1F0DF91E", "Foundation" },
            new[] { "3FDFBCC8-B3E4-4482-91FA-122C6432805C", "Server Standard" },
            new[] { "D5595F62-449B-4061-B0B2-0CBAD410BB51", "Server Enterprise" },
            new[] { "9FF54EBC-8C12-47D7-854F-3865D4BE8118", "Foundation" },
            new[] { "C5D855EE-F32B-4A1C-97A8-F0A28CE02F9C", "Server" },
            new[] { "B7D84C2B-0754-49E4-B7BE-7EE321DCE0A9", "Server Enterprise" }
        };

        public SPVersion()
        {
            Generation = SPGeneration.Unknown;
            Edition = "Unknown";

            foreach (var versionKey in s_versionKeys)
            {
                // OpenSubKey gives null for an absent key, and the next line turns that into a
                // skipped key rather than an exception.
                using (var key = Registry.LocalMachine.OpenSubKey(ExtensionsKey + @"\" + versionKey))
                {
                    // The as cast makes a Version value of another registry type, such as a
                    // number, count as missing.
                    var version = key == null ? null : key.GetValue("Version") as string;
                    if (version == null)
                    {
                        continue;
                    }

                    // Text that is not a dotted version such as "15.0.4569.1000" makes this
                    // constructor throw, and nothing here catches it.
                    Version = new Version(version);
                    // For example, "14.0.7015.1000" gives major 14 and SP2010. A major other than
                    // 12, 14, 15 or 16 gives Unknown while Version is still set.
                    Generation = GenerationOf(Version.Major);
                    Edition = EditionOf(key);
                    // Returning here leaves every older key unread.
                    return;
                }
            }
        }

        public SPGeneration Generation { get; private set; }

        public string Edition { get; private set; }

        public Version Version { get; private set; }

        private static SPGeneration GenerationOf(int major)
        {
            switch (major)
            {
                case 12:
                    return SPGeneration.SP2007;
                case 14:
                    return SPGeneration.SP2010;
                case 15:
                    return SPGeneration.SP2013;
                case 16:
                    return SPGeneration.SP2016;
                default:
                    return SPGeneration.Unknown;
            }
        }

        /// <summary>
        /// Called inside the caller's using block, so the version key is still open here.
        /// </summary>
        private static string EditionOf(RegistryKey versionKey)
        {
            using (var products = versionKey.OpenSubKey(@"WSS\InstalledProducts"))
            {
                if (products == null)
                {
                    return "Unknown";
                }

                // Each value's data is turned into text and looked up in the table, and unknown
                // codes drop out. Names keep the order GetValueNames returns, so a Foundation code
                // and a Server Enterprise code give "Foundation, Server Enterprise".
                var names = products.GetValueNames()
                    .Select(name => Convert.ToString(products.GetValue(name)))
                    .Select(code => s_products.FirstOrDefault(p => string.Equals(p[0], code, StringComparison.OrdinalIgnoreCase)))
                    .Where(p => p != null)
                    .Select(p => p[1])
                    .ToArray();
                // An absent InstalledProducts key and a key with no known code both give
                // "Unknown".
                return names.Length > 0 ? string.Join(", ", names) : "Unknown";
            }
        }
    }
}
