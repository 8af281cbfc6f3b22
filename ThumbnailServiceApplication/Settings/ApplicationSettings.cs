/*
 * Holds the thumbnail service's settings as one registry. Each private field is a typed setting
 * object that RegisterSettings creates through GetOrRegisterSetting and stores in m_settings under
 * a SettingNames key. The constructor then runs InitAttributes, which reads the validation,
 * default and UI attributes declared on those fields by reflection and hands them to the matching
 * object. Callers read and write values through the typed accessor properties, look settings up by
 * name through the indexer or enumerate AllSettings, and take a ThumbnailSettings snapshot from
 * GetThumbnailSettings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ThumbnailServiceCommon;
using ThumbnailServiceCommon.Settings;

namespace ThumbnailServiceApplication.Settings
{
    using global::ThumbnailServiceApplication.Licensing;

    public class ApplicationSettings
    {
        #region Settings

        // THumbnails settings.

        [SettingDefaultValue(ThumbnailFormat.PNG)]
        EnumSetting<ThumbnailFormat> m_thumbFormat;

        /// <summary>
        /// Valid widths run from 10 to int.MaxValue. The two-argument IntValidation sets the
        /// irregular value to the minimum, 10, so 9 is rejected and 300 is accepted.
        /// </summary>
        [IntValidation(10, int.MaxValue)]
        [SettingDefaultValue(300)]
        NumericSetting<int> m_thumbWidth;

        [IntValidation(10, int.MaxValue)]
        [SettingDefaultValue(400)]
        NumericSetting<int> m_thumbHeight;

        [SettingDefaultValue(true)]
        [SettingUIControlAttribute("KeepAspectRatio_Desc")]
        BooleanSetting m_keepAspectRatio;

        /// <summary>
        /// The pattern accepts digit lists with spaces, commas and hyphens, such as "1, 3-5", or
        /// ALL. The stored text comes from PagesSetting.ParseValue, which maps empty text to "ALL".
        /// </summary>
        [StringValidation(Regex = @"^[\s]*(([\d][\s,-]*)+|ALL)[\s]*$")]
        [SettingDefaultValue("1")]
        PagesSetting m_pagesSetting;

        // File extensions settings.

        [StringValidation(
            NotNullOrEmpty = true,
            Regex = @"([*.]*([^.,;\s]+)[,;\s]*)+")
        ]
        ExtensionsStringSetting m_pdfExtensionsSetting;

        /// <summary>
        /// The extension pattern has no anchors, so IsMatch succeeds when any part of the value
        /// matches. "*.odt; *.ott" passes, and so does any text containing at least one character
        /// other than '.', ',', ';' or whitespace.
        /// </summary>
        [StringValidation(
            NotNullOrEmpty = true,
            Regex = @"([*.]*([^.,;\s]+)[,;\s]*)+")
        ]
        ExtensionsStringSetting m_ooTextExtensionsSetting;

        [StringValidation(
            NotNullOrEmpty = true,
            Regex = @"([*.]*([^.,;\s]+)[,;\s]*)+")
        ]
        ExtensionsStringSetting m_ooSpreadsheetExtensionsSetting;

        [StringValidation(
            NotNullOrEmpty = true,
            Regex = @"([*.]*([^.,;\s]+)[,;\s]*)+")
        ]
        ExtensionsStringSetting m_imageExtensionsSetting;

        [StringValidation(
            NotNullOrEmpty = true,
            Regex = @"([*.]*([^.,;\s]+)[,;\s]*)+")
        ]
        ExtensionsStringSetting m_htmlExtensionsSetting;

        [StringValidation(
            NotNullOrEmpty = true,
            Regex = @"([*.]*([^.,;\s]+)[,;\s]*)+")
        ]
        ExtensionsStringSetting m_rfc822ExtensionsSetting;

        [StringValidation(
            NotNullOrEmpty = true,
            Regex = @"([*.]*([^.,;\s]+)[,;\s]*)+")
        ]
        ExtensionsStringSetting m_simpleTextExtensionsSetting;

        /// <summary>
        /// This field carries no attributes, so InitAttributes passes it an empty attribute array.
        /// </summary>
        LicenseSetting m_licenseInfoSetting;

        #endregion

        /// <summary>
        /// Keyed by the SettingNames constants. GetOrRegisterSetting is the only method that adds
        /// entries, and each name maps to exactly one setting object.
        /// </summary>
        readonly Dictionary<string, SettingBase> m_settings = new Dictionary<string, SettingBase>();

        public ApplicationSettings(ThumbnailServiceApplication application)
        {
            if ((Application = application) == null)
                throw new ArgumentNullException("application");

            // RegisterSettings must run first. InitAttributes reads the field values and skips any
            // that are still null, so swapping these calls would leave every setting without its
            // attributes.
            RegisterSettings();
            InitAttributes();
        }

        public ThumbnailServiceApplication Application { get; private set; }

        public IEnumerable<SettingBase> AllSettings { get { return m_settings.Values; } }

        /// <summary>
        /// Returns null for an unknown name instead of throwing. A null name makes
        /// Dictionary.ContainsKey throw ArgumentNullException.
        /// </summary>
        public SettingBase this[string name]
        {
            get
            {
                return m_settings.ContainsKey(name) ? m_settings[name] : null;
            }
        }

        /// <summary>
        /// Each call both stores the setting in m_settings and assigns the returned object to its
        /// field, so the field and the dictionary entry are the same instance. InitAttributes
        /// relies on the field to reach that instance.
        /// </summary>
        void RegisterSettings()
        {
            // Thumbnails setting registering.

            m_thumbFormat = GetOrRegisterSetting<EnumSetting<ThumbnailFormat>>(SettingNames.ThumbnailFormat);
            m_thumbWidth = GetOrRegisterSetting<NumericSetting<int>>(SettingNames.ThumbWidth);
            m_thumbHeight = GetOrRegisterSetting<NumericSetting<int>>(SettingNames.ThumbHeight);
            m_keepAspectRatio = GetOrRegisterSetting<BooleanSetting>(SettingNames.KeepAspectRatio);
            m_pagesSetting = GetOrRegisterSetting<PagesSetting>(SettingNames.PagesString);

            // File extensions setting registering.

            m_pdfExtensionsSetting = GetOrRegisterSetting<ExtensionsStringSetting>(
                SettingNames.PDFExtensionsString,
                sett => sett.DocumentType = ThumbnailServiceCommon.ThumbnailWorker.DocumentType.PDF
            );

            // As with every extension setting, the callback sets DocumentType before the object
            // enters the dictionary. ExtensionsStringSetting.GetDefaultValue switches on that
            // value to choose its default extension list.
            m_ooTextExtensionsSetting = GetOrRegisterSetting<ExtensionsStringSetting>(
                SettingNames.OOTextExtensionsString,
                sett => sett.DocumentType = ThumbnailServiceCommon.ThumbnailWorker.DocumentType.OOText
            );

            m_ooSpreadsheetExtensionsSetting = GetOrRegisterSetting<ExtensionsStringSetting>(
                SettingNames.OOSpreadsheetExtensionsString,
                sett => sett.DocumentType = ThumbnailServiceCommon.ThumbnailWorker.DocumentType.OOSpreadsheet
            );

            m_imageExtensionsSetting = GetOrRegisterSetting<ExtensionsStringSetting>(
                SettingNames.ImageExtensionsString,
                sett => sett.DocumentType = ThumbnailServiceCommon.ThumbnailWorker.DocumentType.Image
            );

            m_htmlExtensionsSetting = GetOrRegisterSetting<ExtensionsStringSetting>(
                SettingNames.HtmlExtensionsString,
                sett => sett.DocumentType = ThumbnailServiceCommon.ThumbnailWorker.DocumentType.Html
            );

            m_rfc822ExtensionsSetting = GetOrRegisterSetting<ExtensionsStringSetting>(
                SettingNames.Rfc822ExtensionsString,
                sett => sett.DocumentType = ThumbnailServiceCommon.ThumbnailWorker.DocumentType.RFC822
            );

            m_simpleTextExtensionsSetting = GetOrRegisterSetting<ExtensionsStringSetting>(
                SettingNames.SimpleTextExtensionsString,
                sett => sett.DocumentType = ThumbnailServiceCommon.ThumbnailWorker.DocumentType.SimpleText
            );

            // Others
            m_licenseInfoSetting = GetOrRegisterSetting<LicenseSetting>(SettingNames.LicenseInfo);
        }

        void InitAttributes()
        {
            // Selects declared instance fields of any visibility whose type derives from
            // SettingBase. That covers the setting fields and excludes m_settings. IsSubclassOf is
            // false for a field typed exactly as SettingBase.
            var fields = typeof (ApplicationSettings).GetFields(
                BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Where(
                info => info.FieldType.IsSubclassOf(typeof (SettingBase)));
            foreach (var info in fields)
            {
                var field = info.GetValue(this) as SettingBase;
                if (field != null)
                {
                    // GetCustomAttributes(false) yields the attribute instances declared on the
                    // field, for example IntValidation and SettingDefaultValue for m_thumbWidth,
                    // and passes them to that setting object.
                    field.SetAttributes(info.GetCustomAttributes(false));
                }
            }
        }

        T GetOrRegisterSetting<T>(string name) where T : SettingBase, new()
        {
            return GetOrRegisterSetting<T>(name, null);
        }

        /// <summary>
        /// Creates a T only when the name is not registered yet: it sets Application and Name, then
        /// runs init, then adds the object. A later call with the same name returns the existing
        /// object and skips init.
        /// </summary>
        T GetOrRegisterSetting<T>(string name, Action<T> init) where T : SettingBase, new()
        {
            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentException("name is null or empty");
            }

            if (!m_settings.ContainsKey(name))
            {
                var newSetting = new T { Application = Application, Name = name };
                if (init != null)
                {
                    init(newSetting);
                }
                m_settings.Add(name, newSetting);
            }

            // If the name was first registered with a different setting type, this cast throws
            // InvalidCastException.
            return (T)m_settings[name];
        }

        // ThumbnailSettings conversion
        public ThumbnailSettings GetThumbnailSettings()
        {
            // Builds a fresh snapshot from the current values. Pages is re-parsed from PagesString
            // on every call, so a string that PagesCollection.Parse rejects makes this call throw.
            return new ThumbnailSettings
                       {
                           Format = ThumbnailFormat,
                           ThumbWidth = ThumbWidth,
                           ThumbHeight = ThumbHeight,
                           KeepAspectRatio = KeepAspectRatio,
                           Pages = PagesCollection.Parse(PagesString)
                       };
        }

        // settings accessors.

        #region Settings accessor properties

        public ThumbnailServiceCommon.ThumbnailFormat ThumbnailFormat
        {
            // Each accessor below forwards straight to Value on its setting field. That is the
            // same object the indexer returns under the matching SettingNames key.
            get { return m_thumbFormat.Value; }
            set { m_thumbFormat.Value = value; }
        }

        public int ThumbWidth
        {
            get { return m_thumbWidth.Value; }
            set { m_thumbWidth.Value = value; }
        }

        public int ThumbHeight
        {
            get { return m_thumbHeight.Value; }
            set { m_thumbHeight.Value = value; }
        }

        public bool KeepAspectRatio
        {
            get { return m_keepAspectRatio.Value; }
            set { m_keepAspectRatio.Value = value; }
        }

        public string PagesString
        {
            get { return m_pagesSetting.Value; }
            set { m_pagesSetting.Value = value; }
        }

        public string PDFExtensionsString
        {
            get { return m_pdfExtensionsSetting.Value; }
            set { m_pdfExtensionsSetting.Value = value; }
        }

        public string OOTextExtensionsString
        {
            get { return m_ooTextExtensionsSetting.Value; }
            set { m_ooTextExtensionsSetting.Value = value; }
        }

        public string OOSpreadsheetExtensionsString
        {
            get { return m_ooSpreadsheetExtensionsSetting.Value; }
            set { m_ooSpreadsheetExtensionsSetting.Value = value; }
        }

        public string ImageExtensionsString
        {
            get { return m_imageExtensionsSetting.Value; }
            set { m_imageExtensionsSetting.Value = value; }
        }

        public string HtmlExtensionsString
        {
            get { return m_htmlExtensionsSetting.Value; }
            set { m_htmlExtensionsSetting.Value = value; }
        }

        public string Rfc822ExtensionsString
        {
            get { return m_rfc822ExtensionsSetting.Value; }
            set { m_rfc822ExtensionsSetting.Value = value; }
        }

        public string SimpleTextExtensionsString
        {
            get { return m_simpleTextExtensionsSetting.Value; }
            set { m_simpleTextExtensionsSetting.Value = value; }
        }

        public LicenseInfo LicenseInfo
        {
            get { return m_licenseInfoSetting.Value; }
            set { m_licenseInfoSetting.Value = value; }
        }

        #endregion
    }
}
