/*
 * Attribute that links an enum member to resource ids for its UI label and optional tooltip.
 * GetAttribute finds it on a given enum value by reflection, and the two properties turn the ids
 * into text through StringHelper each time they are read.
 */
using System;
using System.Reflection;

namespace ThumbnailServiceCommon.Settings
{
    public class SettingUIControlAttribute : Attribute
    {
        #region Constructors

        public SettingUIControlAttribute(string controlTextId)
            : this(controlTextId, String.Empty)
        {
        }

        public SettingUIControlAttribute(string controlTextId, string toolTipId)
        {
            m_controlTextId = controlTextId;
            m_tooltipId = toolTipId;
        }

        #endregion

        #region Methods

        public static SettingUIControlAttribute GetAttribute(Enum enumValue)
        {
            // Looks up the member by its name; a value with no named member, such as an undefined
            // number, finds nothing and gives null.
            var info = enumValue.GetType().GetMember(enumValue.ToString());
            if (info.Length == 0)
            {
                return null;
            }

            var attributes = info[0].GetCustomAttributes(typeof(SettingUIControlAttribute), true);
            return attributes.Length == 0 ? null : (attributes[0] as SettingUIControlAttribute);
        }

        #endregion

        #region Properties

        public string ControlText
        {
            get
            {
                // A null or empty id gives an empty string without a lookup; a failed lookup
                // surfaces as StringHelper's InvalidOperationException.
                return !String.IsNullOrEmpty(m_controlTextId) ? StringHelper.GetString(m_controlTextId) : String.Empty;
            }
        }

        public string ToolTip
        {
            get
            {
                return !String.IsNullOrEmpty(m_tooltipId) ? StringHelper.GetString(m_tooltipId) : String.Empty;
            }
        }

        #endregion

        private readonly string m_controlTextId;
        private readonly string m_tooltipId;
    }
}
