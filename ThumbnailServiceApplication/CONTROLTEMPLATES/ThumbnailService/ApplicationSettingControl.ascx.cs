/*
 * Builds the input UI for one service-application setting and reads the user's entry back as a
 * string. OnInit instantiates the optional template and wires the custom validator to test Value
 * through Setting.IsValidValueString. OnLoad creates a text box, a radio group, a check box or a
 * drop-down list to match Setting.ControlType, seeds it from the setting only on the first
 * request, and appends it and any Setting.AdditionalControls to m_settingControls. Value turns
 * those controls back into a string, which Update passes to Setting.SetFromStringValue, and
 * OnPreRender copies the current error text to the validator. If Setting is null at load, no
 * controls are built, and Value and Update then have nothing to read.
 */
using System;
using System.Collections.Generic;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using ThumbnailServiceCommon.Settings;
using ThumbnailServiceApplication.Settings;

namespace ThumbnailServiceApplication.CONTROLTEMPLATES.ThumbnailService
{
    /// <summary>
    ///     Service application setting control.
    /// </summary>
    /// <remarks>
    ///     This control generates necessary UI controls to manage one service setting of particular service application.
    /// </remarks>
    public class ApplicationSettingControl : UserControl
    {
        /// <summary>
        /// The authoring control CSS class.
        /// </summary>
        private const string AuthoringControlCssClass = "ms-authoringcontrols";

        /// <summary>
        /// The maximum text box length text box length.
        /// </summary>
        private const int MaxTextBoxLengthDefault = 4096;

        /// <summary>
        /// The maximum text box length text box length for integers.
        /// </summary>
        private const int MaxTextBoxLengthInteger = 15;

        /// <summary>
        /// The ms input CSS class.
        /// </summary>
        private const string MsInputCssClass = "ms-input";

        /// <summary>
        /// The width of the multi line textbox column.
        /// </summary>
        private const int WideMultiLineTextboxColumnCount = 40;

        /// <summary>
        /// The width of the textbox column.
        /// </summary>
        private const int WideTextboxColumnCount = 35;

        /// <summary>
        /// The comboBox width percentation.
        /// </summary>
        private const int ComboBoxWidthPercentation = 65;

        #region Controls

        /// <summary>
        ///     Input Form Control.
        /// </summary>
        protected UserControl m_inputFormControl;

        /// <summary>
        ///     Label.
        /// </summary>
        protected HtmlGenericControl m_label;

        /// <summary>
        ///     Placeholder control.
        /// </summary>
        protected PlaceHolder m_placeholderControl;

        /// <summary>
        ///     Custom validator.
        /// </summary>
        protected InputFormCustomValidator m_customValidator;

        /// <summary>
        ///     Validator placeholder.
        /// </summary>
        protected PlaceHolder m_placeholderValidator;

        /// <summary>
        ///     Placeholder of additional controls.
        /// </summary>
        protected PlaceHolder m_placeholderAdditionalControls;

        #endregion

        /// <summary>
        ///     Inner setting controls.
        /// </summary>
        private readonly List<Control> m_settingControls = new List<Control>();

        /// <summary>
        ///     Creates the control.
        /// </summary>
        protected ApplicationSettingControl()
        {
        }

        #region Properties

        /// <summary>
        ///     Setting.
        /// </summary>
        internal SettingBase Setting { get; set; }

        /// <summary>
        ///     Template controls.
        /// </summary>
        [TemplateContainer(typeof(UserControl))]
        [TemplateInstance(TemplateInstance.Single)]
        protected ITemplate Template_Control { get; set; }

        /// <summary>
        ///     Gets an error message.
        /// </summary>
        internal string ErrorMessage
        {
            get
            {
                // Setting-specific error text takes precedence; otherwise the resource format
                // string is filled with LabelText as its first argument.
                if (Setting != null && !string.IsNullOrEmpty(Setting.ErrorText)) return Setting.ErrorText;
                return string.Format(EmbeddedResources.HarepointThumbnailServiceResources.ApplicationControl_ValidationError, LabelText);
            }
        }

        /// <summary>
        ///     Gets the text field value.
        /// </summary>
        private string Value
        {
            get
            {
                var result = string.Empty;

                // Index 0 of m_settingControls is the control OnLoad created for the setting,
                // because AddControl appends in creation order and additional controls come after
                // it.
                switch (Setting.ControlType)
                {
                    case UIControlType.TextBox:
                        {
                            var textBoxControl = m_settingControls[0] as InputFormTextBox;
                            if (textBoxControl == null) return string.Empty;
                            return textBoxControl.Text;
                        }
                    case UIControlType.RadioButton:
                        {
                            // Radio buttons were added in Enum.GetValues order, and Enum.GetNames
                            // returns names in the same order, so the position of the checked
                            // button is the position of its name. For example, with members Small
                            // and Large and the second button checked, i is 1 and the result is
                            // "Large".
                            var enumType = SettingBase.GetSettingEnumType(Setting.GetType());
                            var names = Enum.GetNames(enumType);
                            var i = 0;
                            foreach (System.Web.UI.WebControls.RadioButton ctrl in m_settingControls)
                            {
                                if (ctrl.Checked)
                                {
                                    result = names.GetValue(i) as string;
                                    break;
                                }
                                i++;
                            }
                            // When no button is checked the loop runs to the end and i equals the
                            // name count, which triggers the exception; a checked button breaks
                            // out with i below the count.
                            if (i >= names.GetLength(0))
                            {
                                throw new InvalidOperationException("Expecting at least one radio button checked");
                            }
                            break;
                        }
                    case UIControlType.CheckBox:
                        {
                            // A missing or unchecked box yields "False"; the result is always
                            // bool.TrueString or bool.FalseString, so the setting can parse it.
                            var checkBoxControl = m_settingControls[0] as CheckBox;
                            if (checkBoxControl == null || !checkBoxControl.Checked)
                            {
                                return bool.FalseString;
                            }
                            return bool.TrueString;
                        }
                    case UIControlType.ComboBox:
                        {
                            var dropDownControl = m_settingControls[0] as DropDownList;
                            if (dropDownControl == null || dropDownControl.SelectedItem == null) return string.Empty;
                            // Returns the item value, which OnLoad sets to the enum member name,
                            // not the displayed text.
                            return dropDownControl.SelectedItem.Value;
                        }
                    default:
                        throw new InvalidOperationException("Unsupported setting type");
                }

                // Only the RadioButton case falls through to here; every other case returns or
                // throws.
                return result;
            }
        }

        #endregion

        #region Methods

        /// <summary>
        ///     Adds new control to the inner placeholder control.
        /// </summary>
        /// <param name="control">Control to add.</param>
        private void AddControl(Control control)
        {
            // The list position matters: Value reads index 0, or walks the whole list for radio
            // buttons.
            m_settingControls.Add(control);
            m_placeholderControl.Controls.Add(control);
            // Each control gets its own line break so the controls stack vertically; the literal
            // goes only into the placeholder, not into m_settingControls.
            m_placeholderControl.Controls.Add(new LiteralControl("<br>"));
        }

        /// <summary>
        ///     Adds a new validator to the inner validators placeholder control.
        /// </summary>
        /// <param name="validator">Validator to add.</param>
        /// <param name="controlToValidate">Control to validate.</param>
        private void AddValidator(BaseValidator validator, Control controlToValidate)
        {
            // The validator refers to its target by server ID and is kept in its own placeholder,
            // apart from the setting controls.
            validator.ControlToValidate = controlToValidate.ID;
            m_placeholderValidator.Controls.Add(validator);
        }

        /// <summary>
        ///     Forces invalid value.
        /// </summary>
        internal void ForceInvalid()
        {
            // Marks the custom validator failed even if the value passed, so the page shows its
            // message; the message text itself is set later in OnPreRender.
            m_customValidator.IsValid = false;
        }

        /// <summary>
        ///     OnInit event handler.
        /// </summary>
        /// <param name="e">Argument.</param>
        protected override void OnInit(EventArgs e)
        {
            // The template is instantiated during Init so its controls exist before view state and
            // posted data are loaded.
            base.OnInit(e);
            if (Template_Control != null)
            {
                Template_Control.InstantiateIn(m_placeholderAdditionalControls);
            }
            m_customValidator.Display = ValidatorDisplay.Dynamic;
            m_customValidator.BreakAfter = true;
            m_customValidator.BreakBefore = false;
            // The handler reads Value when validation runs, after OnLoad has built the controls,
            // so it checks the value the user posted.
            m_customValidator.ServerValidate += (s, a) => { a.IsValid = Setting.IsValidValueString(Value); };
        }

        /// <summary>
        ///     OnLoad event handler.
        /// </summary>
        /// <param name="e">Argument.</param>
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);

            // Without a Setting nothing is built, including additional controls.
            if (Setting == null) return;

            switch (Setting.ControlType)
            {
                case UIControlType.TextBox:
                    {
                        // Columns is 35 for single-line or password mode and 40 for multi-line;
                        // Rows only affects multi-line mode.
                        var textBox = new InputFormTextBox
                        {
                            CssClass = MsInputCssClass,
                            TextMode = TextMode,
                            Rows = Rows,
                            Columns = TextMode != TextBoxMode.MultiLine ? WideTextboxColumnCount : WideMultiLineTextboxColumnCount
                        };

                        // Integer settings are capped at 15 characters; every other setting gets
                        // 4096.
                        if (Setting is NumericSetting<int>)
                        {
                            textBox.MaxLength = MaxTextBoxLengthInteger;
                        }
                        else
                        {
                            textBox.MaxLength = MaxTextBoxLengthDefault;
                        }

                        // Controls added during Load still receive their posted values, so the
                        // setting's value is written only on the first request; writing it on a
                        // postback would overwrite what the user typed.
                        if (!Page.IsPostBack) textBox.Text = SPEncode.NoEncode(Setting.GetStringValue());
                        AddControl(textBox);

                        // Points the label at the text box's client ID so that clicking the label
                        // focuses the box; the other control types get no label link.
                        m_label.Attributes.Add("for", textBox.ClientID);

                        // Only text boxes get a required-field validator; the other control types
                        // always produce some value.
                        if (Required)
                        {
                            var requiredFieldValidator = new InputFormRequiredFieldValidator
                            {
                                BreakAfter = true,
                                BreakBefore = false,
                                FriendlyNameOfControlToValidate = LabelText
                            };

                            AddValidator(requiredFieldValidator, textBox);
                        }

                        break;
                    }
                case UIControlType.RadioButton:
                    {
                        var enumType = SettingBase.GetSettingEnumType(Setting.GetType());
                        // A setting with no enum type returns from OnLoad here, so its additional
                        // controls are not added either.
                        if (enumType == null) return;
                        var values = Enum.GetValues(enumType);
                        foreach (var value in values)
                        {
                            // A fixed ID keeps the posted value equal to the rendered one on Mono, which
                            // otherwise reads a postback against the unique ID.
                            var radioButton = new System.Web.UI.WebControls.RadioButton
                            {
                                ID = value.ToString(),
                                CssClass = AuthoringControlCssClass,
                                GroupName = enumType.GUID.ToString()
                            };

                            // Compares the boxed current value with each enum member, so exactly
                            // the button for the stored value starts checked.
                            if (!Page.IsPostBack) radioButton.Checked = Setting.ValueAsObject.Equals(value);
                            // The member's UI attribute supplies the caption and tooltip; without
                            // one the member name is shown.
                            var uiAttr = SettingUIControlAttribute.GetAttribute(value as Enum);
                            if (uiAttr != null)
                            {
                                radioButton.Text = SPHttpUtility.NoEncode(uiAttr.ControlText);
                                radioButton.ToolTip = SPHttpUtility.NoEncode(uiAttr.ToolTip);
                            }
                            else
                            {
                                radioButton.Text = value.ToString();
                            }
                            AddControl(radioButton);
                        }

                        break;
                    }
                case UIControlType.CheckBox:
                    {
                        var checkBox = new CheckBox
                        {
                            CssClass = AuthoringControlCssClass,
                        };
                        SettingUIControlAttribute uiAttr;
                        // A check box has one caption, taken from the attribute on the setting
                        // itself rather than on an enum member.
                        if (Setting.TryGetAttribute<SettingUIControlAttribute>(out uiAttr))
                        {
                            checkBox.Text = SPHttpUtility.NoEncode(uiAttr.ControlText);
                            checkBox.ToolTip = SPHttpUtility.NoEncode(uiAttr.ToolTip);
                        }

                        // Only BooleanSetting seeds the box; any other setting type starts
                        // unchecked.
                        if (!Page.IsPostBack && Setting is BooleanSetting)
                        {
                            checkBox.Checked = ((BooleanSetting)Setting).Value;
                        }

                        AddControl(checkBox);
                        break;
                    }
                case UIControlType.ComboBox:
                    {
                        var enumType = SettingBase.GetSettingEnumType(Setting.GetType());
                        // As with radio buttons, a setting with no enum type stops here, skipping
                        // its additional controls.
                        if (enumType == null) return;
                        var dropDownControl = new DropDownList
                        {
                            CssClass = AuthoringControlCssClass,
                            Width = Unit.Percentage(ComboBoxWidthPercentation),
                        };

                        var values = Enum.GetValues(enumType);
                        foreach (var value in values)
                        {
                            var uiAttr = SettingUIControlAttribute.GetAttribute(value as Enum);
                            // The text is the friendly caption and the value is the member name,
                            // so Value returns a name the setting can parse.
                            dropDownControl.Items.Add(new ListItem(uiAttr != null
                                ? SPHttpUtility.NoEncode(uiAttr.ControlText)
                                : value.ToString(), value.ToString()));

                            if (!Page.IsPostBack && Setting.ValueAsObject.Equals(value))
                            {
                                // The item just added is the last one, so this selects it; a match
                                // on the third member gives index 2.
                                dropDownControl.SelectedIndex = dropDownControl.Items.Count - 1;
                            }
                        }

                        AddControl(dropDownControl);

                        break;
                    }
                default:
                    break;
            }

            // Additional controls go after the primary control(s), so index 0 remains the
            // setting's own control.
            foreach (var ctrl in Setting.AdditionalControls)
            {
                AddControl(ctrl);
            }
        }

        /// <summary>
        ///     On pre render event handler.
        /// </summary>
        /// <param name="e">Argument.</param>
        protected override void OnPreRender(EventArgs e)
        {
            base.OnPreRender(e);
            // Set this late so that error text assigned to the setting during validation or event
            // handling is the text that renders.
            m_customValidator.ErrorMessage = ErrorMessage;
        }

        /// <summary>
        ///     Updates setting value.
        /// </summary>
        internal void Update()
        {
            // Value throws for an unsupported control type or a radio group with nothing checked,
            // so call this after the controls are built and validation has passed.
            Setting.SetFromStringValue(Value);
        }

        #endregion

        #region Public members

        /// <summary>
        ///     Gets or sets a value indicating whether field is required.
        /// </summary>
        public bool Required { get; set; }

        /// <summary>
        ///     Gets or sets a value of the description.
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        ///     Gets or sets a value of the example text.
        /// </summary>
        public string ExampleText { get; set; }

        /// <summary>
        ///     Gets or sets a value of the label text.
        /// </summary>
        public string LabelText { get; set; }

        /// <summary>
        ///     Gets inner controls.
        /// </summary>
        internal List<Control> InnerControls
        {
            // Returns the live list itself, so callers see later additions and their own changes
            // affect Value.
            get { return m_settingControls; }
        }

        /// <summary>
        ///     Gets or sets count of rows.
        /// </summary>
        public virtual int Rows
        {
            get
            {
                var stored = ViewState["Rows"];
                // Stored in view state so the value survives postbacks; unset means 0.
                return stored != null ? (int) stored : 0;
            }
            set
            {
                // Negative row counts are rejected before anything is stored.
                if (value < 0) throw new ArgumentOutOfRangeException("value");
                ViewState["Rows"] = value;
            }
        }

        /// <summary>
        ///     Gets or sets a value of the text mode.
        /// </summary>
        public virtual TextBoxMode TextMode
        {
            get
            {
                var stored = ViewState["Mode"];
                // Defaults to single-line when the value was never set.
                return stored != null ? (TextBoxMode) stored : TextBoxMode.SingleLine;
            }
            set
            {
                // The range check runs from SingleLine to Password, the first and last TextBoxMode
                // members, so integers cast to the enum outside that range are rejected.
                if (value < TextBoxMode.SingleLine || value > TextBoxMode.Password) throw new ArgumentOutOfRangeException("value");
                ViewState["Mode"] = value;
            }
        }
        #endregion

    }
}
