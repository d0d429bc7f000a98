using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace RenneTor.Editor
{
    /// <summary>
    /// The editor's main window: the quick access toolbar, the Resources window on the left, the
    /// scene documents in the middle and the settings window on the right.
    /// </summary>
    public class EditorForm : Form
    {
        public ToolStrip QuickAccessToolbar { get; } = new ToolStrip();
        public TabControl Documents { get; } = new TabControl { Dock = DockStyle.Fill };
        public PropertyGrid SettingsWindow { get; } = new PropertyGrid { Dock = DockStyle.Right, Width = 300 };

        public EditorForm()
        {
            Text = "RenneTor Editor";
            ClientSize = new Size(1280, 800);
            EditorAPI.MainForm = this;

            QuickAccessToolbar.Items.Add("Undo", null, (s, e) => UndoOrRedo(true));
            QuickAccessToolbar.Items.Add("Redo", null, (s, e) => UndoOrRedo(false));
            foreach (var action in EditorActions.Actions.Where(a => a.QatSupport))
            {
                var button = new ToolStripButton(action.Name, action.ImageSmall, (s, e) => EditorAPI.EditorActionClick(action));
                button.ToolTipText = action.Description;
                button.Tag = action;
                QuickAccessToolbar.Items.Add(button);
            }

            Documents.SelectedIndexChanged += (s, e) => UpdateState();
            SettingsWindow.PropertyValueChanged += (s, e) => ActiveDocumentWindow?.Invalidate();

            // Docked in reverse order: the toolbar first, then the side windows, the documents fill the rest.
            Controls.Add(Documents);
            Controls.Add(SettingsWindow);
            Controls.Add(new ResourcesWindow { Dock = DockStyle.Left, Width = 260 });
            Controls.Add(QuickAccessToolbar);
        }

        public Component_Scene_DocumentWindow ActiveDocumentWindow => Documents.SelectedTab?.Controls[0] as Component_Scene_DocumentWindow;

        void UndoOrRedo(bool undo)
        {
            var window = ActiveDocumentWindow;
            if (window == null)
                return;
            if (undo)
                window.Document.UndoSystem.Undo();
            else
                window.Document.UndoSystem.Redo();
            window.Document.Modified = true;
            window.SelectObjects(window.SelectedObjects.Where(obj => ((Component)obj).ParentScene == window.Scene).ToList());
        }

        /// <summary>
        /// Updates the toolbar's actions and the settings window to the active document and its selection.
        /// </summary>
        public void UpdateState()
        {
            foreach (ToolStripItem item in QuickAccessToolbar.Items)
            {
                if (item.Tag is EditorAction action)
                    item.Enabled = EditorAPI.GetEditorActionState(action).Enabled;
            }
            var window = ActiveDocumentWindow;
            SettingsWindow.SelectedObjects = window?.SelectedObjects.ToArray() ?? new object[0];
            window?.Invalidate();
        }
    }
}
