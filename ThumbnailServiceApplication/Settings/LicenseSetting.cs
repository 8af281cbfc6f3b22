/*
 * Keeps the license keys as a setting whose value is a LicenseInfo, edited as text with one key
 * per line. ParseValue splits entered text into keys and builds a new LicenseInfo that keeps the
 * current installation time. GetStringValue turns the keys back into text and, while doing so,
 * refreshes two status labels shown beside the control: red for warnings and black for detail.
 */
using System;
using System.Linq;
using System.Web.UI;

namespace ThumbnailServiceApplication.Settings
{
    using global::ThumbnailServiceApplication.Licensing;
    using System.Web.UI.WebControls;
    using System.Drawing;
    using System.Text;

    public class LicenseSetting : GenericSetting<LicenseInfo>
    {
        private readonly Label m_lblBlack = new Label();
        private readonly Label m_lblRed = new Label { ForeColor = Color.Red };

        public LicenseSetting()
        {
            IsValueSerialized = true;
            AdditionalControls.Add(m_lblRed);
            AdditionalControls.Add(m_lblBlack);
        }

        /// <summary>
        /// Splits on whitespace, ';', ',' and '.', so "AAA-1; BBB.CCC" gives AAA-1, BBB and CCC.
        /// Value must already be set, because its InstallationTime is carried over.
        /// </summary>
        protected override LicenseInfo ParseValue(string value)
        {
            var delims = new[] { ' ', '\n', '\t', '\r', ';', ',', '.' };
            var keys = value.Split(delims, StringSplitOptions.RemoveEmptyEntries);
            return new LicenseInfo(keys, Value.InstallationTime);
        }

        protected override bool ValidateValue(LicenseInfo value)
        {
            return (value != null);
        }

        protected override LicenseInfo GetDefaultValue()
        {
            return new LicenseInfo();
        }

        /// <summary>
        /// Updating the labels here ties their text to each rendering of the value. The keys come
        /// back one per line, which ParseValue splits again on '\r' and '\n'.
        /// </summary>
        public override string GetStringValue()
        {
            UpdateLabels();

            var info = Value;
            if (info == null) return string.Empty;

            var sb = new StringBuilder();
            foreach (var key in info.Keys)
            {
                sb.AppendLine(key);
            }
            return sb.ToString();
        }

        private void UpdateLabels()
        {
            var info = Value;
            if (info == null) return;

            // Trial, unlicensed and violating states fill the labels with warnings, and a valid
            // Server license shows its server count. Any other combination leaves the labels as
            // they were.
            if (info.Violation || info.Type == LicenseType.None || info.Type == LicenseType.Trial)
            {
                switch (info.Type)
                {
                    case LicenseType.None:
                    case LicenseType.Trial:
                        // A TrialDaysLeft of 0 shows the expired text with the service name; any
                        // other count is shown as days left.
                        m_lblRed.Text =
                            (info.TrialDaysLeft == 0)
                                ? string.Format(Consts.GetLocalizedString("LicenseSetting_TrialExpired"),
                                                Consts.ServiceTypeName)
                                : string.Format(Consts.GetLocalizedString("LicenseSetting_TrialDaysLeft"),
                                                info.TrialDaysLeft);
                        m_lblBlack.Text = string.Format(Consts.GetLocalizedString("LicenseSetting_YouNeedLicenseForNServer"), info.Count, info.DeployedServersCount);
                        break;

                    case LicenseType.Server:
                        m_lblRed.Text = string.Empty;
                        m_lblBlack.Text = string.Format(Consts.GetLocalizedString("LicenseSetting_ServerNotValid"),
                                                        info.Count, info.DeployedServersCount);
                        break;

                    case LicenseType.Multiple:
                        m_lblRed.Text = Consts.GetLocalizedString("LicenseSetting_MultipleLicenses");
                        m_lblBlack.Text = string.Format(Consts.GetLocalizedString("LicenseSetting_NotLicensed"),
                                                        Consts.ServiceTypeName);
                        break;
                }
            }
            else
                switch (info.Type)
                {
                    case LicenseType.Server:
                        m_lblRed.Text = string.Empty;
                        m_lblBlack.Text = string.Format(Consts.GetLocalizedString("LicenseSetting_ServerValid"), info.Count);
                        break;
                }
        }
    }
}
