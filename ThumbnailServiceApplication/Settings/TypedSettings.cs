/*
 * Typed settings, each with its own text parsing and the UI control it asks for. BooleanSetting
 * turns text that bool.TryParse rejects into SettingFormatException. EnumSetting parses with
 * Enum.Parse. ExtensionsStringSetting picks its default extension list from DocumentType, which
 * must be set before the default is requested.
 */
using System;
using ThumbnailServiceCommon;
using ThumbnailServiceCommon.Settings;

namespace ThumbnailServiceApplication.Settings
{
    public class BooleanSetting : GenericSetting<bool>
    {
        protected override bool ParseValue(string value)
        {
            bool result;
            // bool.TryParse accepts "true" or "false" in any casing, with surrounding whitespace,
            // so "Yes" or "1" throws.
            if (!bool.TryParse(value, out result))
            {
                throw new SettingFormatException(this, value);
            }
            return result;
        }

        protected override bool ValidateValue(bool value)
        {
            return true;
        }

        internal override UIControlType ControlType
        {
            get
            {
                return UIControlType.CheckBox;
            }
        }
    }

    public class EnumSetting<T> : GenericSetting<T> where T : struct, IConvertible
    {
        public bool RenderAsComboBox { get; set; }

        protected override T ParseValue(string value)
        {
            try
            {
                // Enum.Parse matches member names case-sensitively and also accepts numeric text.
                // For example, "1" yields the member whose value is 1, or an unnamed value if no
                // member has it.
                return (T)Enum.Parse(typeof(T), value);
            }
            catch (FormatException)
            {
                throw new SettingFormatException(this, value);
            }
        }

        protected override bool ValidateValue(T value)
        {
            // Returns true for every value once T is an enum type, so a parsed number with no
            // named member still passes.
            return typeof(T).IsEnum;
        }

        internal override UIControlType ControlType
        {
            get
            {
                // RenderAsComboBox defaults to false, so an EnumSetting renders as radio buttons
                // unless a caller sets it.
                return RenderAsComboBox ? UIControlType.ComboBox : UIControlType.RadioButton;
            }
        }
    }

    public class ExtensionsStringSetting : StringSetting
    {
        public ThumbnailServiceCommon.ThumbnailWorker.DocumentType DocumentType { get; set; }

        /// <summary>
        /// ApplicationSettings sets DocumentType in the registration callback. A DocumentType
        /// outside the seven listed cases throws ArgumentOutOfRangeException.
        /// </summary>
        protected override string GetDefaultValue()
        {
            switch (DocumentType)
            {
                case ThumbnailServiceCommon.ThumbnailWorker.DocumentType.Image:
                    return DocumentTypeHelper.ImageDefaultExtensions;

                case ThumbnailServiceCommon.ThumbnailWorker.DocumentType.Html:
                    return DocumentTypeHelper.HTMLDefaultExtensions;

                case ThumbnailServiceCommon.ThumbnailWorker.DocumentType.RFC822:
                    return DocumentTypeHelper.RFC822DefaultExtensions;

                case ThumbnailServiceCommon.ThumbnailWorker.DocumentType.PDF:
                    return DocumentTypeHelper.PDFDefaultExtensions;

                case ThumbnailServiceCommon.ThumbnailWorker.DocumentType.OOText:
                    return DocumentTypeHelper.OOTextDefaultExtensions;

                case ThumbnailServiceCommon.ThumbnailWorker.DocumentType.OOSpreadsheet:
                    return DocumentTypeHelper.OOSpreadsheetDefaultExtensions;

                case ThumbnailServiceCommon.ThumbnailWorker.DocumentType.SimpleText:
                    return DocumentTypeHelper.SimpleTextDefaultExtensions;

                default:
                    throw new ArgumentOutOfRangeException();
            }
        }
    }
}
