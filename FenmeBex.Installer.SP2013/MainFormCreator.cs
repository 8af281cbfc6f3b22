/*
 * Builds a fixed-size, centred dialog for SharePoint 2013. It shows one label, filled from an
 * SPVersion read when the form is created, and a Close button.
 */
namespace FenmeBex.Installer.SP2013
{
    using System.Drawing;
    using System.Windows.Forms;
    using FenmeBex.Installer.Core;

    /// <summary>
    /// Creates the installer's main form for SharePoint 2013: the detected product and a Close
    /// button.
    /// </summary>
    public class MainFormCreator : IAppFormCreator
    {
        public Form CreateMainForm()
        {
            var version = new SPVersion();
            var form = new Form
            {
                Text = "Installer for SharePoint 2013",
                ClientSize = new Size(420, 160),
                FormBorderStyle = FormBorderStyle.FixedDialog,
                StartPosition = FormStartPosition.CenterScreen
            };
            form.Controls.Add(new Label
            {
                Text = string.Format("Installed: SharePoint 2013 {0} ({1}).", version.Edition, version.Version),
                Location = new Point(16, 24),
                AutoSize = true
            });
            var close = new Button { Text = "Close", Location = new Point(320, 112), DialogResult = DialogResult.Cancel };
            close.Click += (s, e) => form.Close();
            form.Controls.Add(close);
            // As CancelButton, the button is also pressed by Escape, so both Escape and a click
            // close the form.
            form.CancelButton = close;
            return form;
        }
    }
}
