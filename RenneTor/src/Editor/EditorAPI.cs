/*
 * Static entry points that connect the main form, its document windows and the editor actions.
 * Actions learn what they act on through ObjectsInFocus, built from the main form's active
 * document window and a copy of its selection. GetEditorActionState and EditorActionClick run an
 * action's own handlers first and the global events after them, and a click then refreshes the
 * main form. OpenNewScene needs MainForm to be set.
 */
using System;
using System.Linq;
using System.Windows.Forms;

namespace RenneTor.Editor
{
    public static class EditorAPI
    {
        public delegate void GetObjectToCreateByContentBrowserItemDelegate(ContentBrowser.Item item, ref Metadata.TypeInfo objectType, ref string referenceToObject, ref object anyData);

        public static event Action<EditorAction.GetStateContext> EditorActionGetStateEvent;
        public static event Action<EditorAction.ClickContext> EditorActionClickEvent;
        public static event GetObjectToCreateByContentBrowserItemDelegate GetObjectToCreateByContentBrowserItemEvent;

        public static EditorForm MainForm { get; internal set; }

        /// <summary>
        /// Searches only the main form's direct child controls; returns null when there is no main
        /// form or no such window.
        /// </summary>
        public static T FindWindow<T>() where T : Control
        {
            return MainForm?.Controls.OfType<T>().FirstOrDefault();
        }

        /// <summary>
        /// Opens a new empty scene as a tab of the main window and makes it the active document.
        /// </summary>
        public static Component_Scene_DocumentWindow OpenNewScene(string name)
        {
            // The tab is selected before UpdateState so that the refreshed state includes the new
            // scene.
            var window = new Component_Scene_DocumentWindow { Dock = DockStyle.Fill };
            var page = new TabPage(name);
            page.Controls.Add(window);
            MainForm.Documents.TabPages.Add(page);
            MainForm.Documents.SelectedTab = page;
            MainForm.UpdateState();
            return window;
        }

        static ObjectsInFocus GetObjectsInFocus()
        {
            var window = MainForm?.ActiveDocumentWindow;
            // With no active window the focus has a null window and an empty array; the selection
            // is copied, so later selection changes do not alter it.
            return new ObjectsInFocus(window, window?.SelectedObjects.ToArray() ?? new object[0]);
        }

        public static EditorAction.GetStateContext GetEditorActionState(EditorAction action)
        {
            // Enabled starts false, so an action with no GetState handler stays disabled. Global
            // handlers run after the action's own and can override its answer.
            var context = new EditorAction.GetStateContext(GetObjectsInFocus());
            action.PerformGetState(context);
            EditorActionGetStateEvent?.Invoke(context);
            return context;
        }

        /// <summary>
        /// Runs the action on the objects in focus, as the toolbar and the context menus do.
        /// </summary>
        public static void EditorActionClick(EditorAction action)
        {
            // The state is checked again, as a menu or toolbar may show an outdated one.
            if (!GetEditorActionState(action).Enabled)
                return;
            var context = new EditorAction.ClickContext(GetObjectsInFocus());
            action.PerformClick(context);
            EditorActionClickEvent?.Invoke(context);
            MainForm?.UpdateState();
        }

        /// <summary>
        /// Handlers run in turn, each seeing the values the earlier ones left.
        /// </summary>
        internal static void GetObjectToCreateByContentBrowserItem(ContentBrowser.Item item, ref Metadata.TypeInfo objectType, ref string referenceToObject, ref object anyData)
        {
            GetObjectToCreateByContentBrowserItemEvent?.Invoke(item, ref objectType, ref referenceToObject, ref anyData);
        }
    }
}
