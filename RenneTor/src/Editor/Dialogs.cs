/*
 * Small WinForms dialog helpers. SpecifyParametersForm shows an object in a PropertyGrid that
 * edits it in place, and it closes with OK only after the caller's check accepts the values.
 * EditorMessageBox asks a yes/no question, and EditorResourcesCache hands out the editor's small
 * images.
 */
using System.Drawing;
using System.Windows.Forms;

namespace RenneTor.Editor
{
    /// <summary>
    /// A dialog that edits the properties of an object; OK closes it only when the check passes.
    /// </summary>
    public class SpecifyParametersForm : Form
    {
        /// <summary>
        /// Return true to accept; on false the dialog shows error and stays open.
        /// </summary>
        public delegate bool CheckDelegate(ref string error);

        public SpecifyParametersForm(string title, object properties, CheckDelegate check)
        {
            Text = title;
            ClientSize = new Size(400, 300);
            StartPosition = FormStartPosition.CenterParent;

            var ok = new Button { Text = "OK" };
            ok.Click += delegate
            {
                var error = "";
                // Setting DialogResult closes a modal form. On failure it stays unset, so the form
                // remains open with the edits kept.
                if (check(ref error))
                    DialogResult = DialogResult.OK;
                else
                    MessageBox.Show(error, Text);
            };
            // Cancel closes through its own DialogResult without calling check.
            var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, Height = 35 };
            buttons.Controls.Add(cancel);
            // With right-to-left flow the first control added, Cancel, sits at the right edge and
            // OK sits to its left.
            buttons.Controls.Add(ok);

            // The grid is added before the button panel; WinForms docks the last-added control
            // first, so the panel takes the bottom strip and the grid fills the rest.
            Controls.Add(new PropertyGrid { Dock = DockStyle.Fill, SelectedObject = properties });
            Controls.Add(buttons);
            // Enter triggers OK, with its check, and Escape triggers Cancel.
            AcceptButton = ok;
            CancelButton = cancel;
        }
    }

    public static class EditorMessageBox
    {
        public static EDialogResult ShowQuestion(string text, EMessageBoxButtons buttons)
        {
            var result = MessageBox.Show(text, "RenneTor", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            // Anything but Yes counts as No.
            return result == DialogResult.Yes ? EDialogResult.Yes : EDialogResult.No;
        }
    }

    /// <summary>
    /// The editor's small images; blank placeholders, as no art was shipped.
    /// </summary>
    public static class EditorResourcesCache
    {
        public static Image New => Properties.Resources.Default_16;
        public static Image Edit => Properties.Resources.Default_16;
        public static Image Delete => Properties.Resources.Default_16;
    }
}
