/*
 * Describes editor commands and the contexts passed when they are queried or run. An action's
 * GetState handlers set Enabled on a GetStateContext, and its Click handlers get a ClickContext;
 * both carry the ObjectsInFocus that EditorAPI builds. Actions are registered in EditorActions,
 * whose list order is the order the document menu shows them in. ContextMenuSupport flags choose
 * which context menus list an action.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

namespace RenneTor.Editor
{
    /// <summary>
    /// A command of the editor, shown on the quick access toolbar and in context menus.
    /// </summary>
    public class EditorAction
    {
        public class GetStateContext
        {
            public ObjectsInFocus ObjectsInFocus { get; }
            /// <summary>
            /// False until a handler sets it.
            /// </summary>
            public bool Enabled { get; set; }

            public GetStateContext(ObjectsInFocus objectsInFocus)
            {
                ObjectsInFocus = objectsInFocus;
            }
        }

        public class ClickContext
        {
            public ObjectsInFocus ObjectsInFocus { get; }

            public ClickContext(ObjectsInFocus objectsInFocus)
            {
                ObjectsInFocus = objectsInFocus;
            }
        }

        public string Name { get; set; } = "";
        public string Description { get; set; } = "";
        public Image ImageSmall { get; set; }
        public Image ImageBig { get; set; }
        public bool QatSupport { get; set; }
        public (string, string) RibbonText { get; set; }
        public string ContextMenuText { get; set; }
        /// <summary>
        /// Flags combine: General | Document, value 3, puts the action in document menus, since
        /// HasFlag(Document) needs only that bit.
        /// </summary>
        public EditorContextMenuWinForms.MenuTypeEnum ContextMenuSupport { get; set; }

        public event Action<GetStateContext> GetState;
        public event Action<ClickContext> Click;

        /// <summary>
        /// EditorAPI calls these and raises its global events after them.
        /// </summary>
        internal void PerformGetState(GetStateContext context) => GetState?.Invoke(context);
        internal void PerformClick(ClickContext context) => Click?.Invoke(context);
    }

    /// <summary>
    /// The active document window and its selected objects.
    /// </summary>
    public class ObjectsInFocus
    {
        public Component_Scene_DocumentWindow DocumentWindow { get; }
        public object[] Objects { get; }

        public ObjectsInFocus(Component_Scene_DocumentWindow documentWindow, object[] objects)
        {
            DocumentWindow = documentWindow;
            Objects = objects;
        }
    }

    /// <summary>
    /// Every registered action, in the order of registration.
    /// </summary>
    public static class EditorActions
    {
        public static List<EditorAction> Actions { get; } = new List<EditorAction>();

        /// <summary>
        /// Duplicates are not checked, so registering an action twice lists it twice.
        /// </summary>
        public static void Register(EditorAction action)
        {
            Actions.Add(action);
        }
    }

    public static class EditorContextMenuWinForms
    {
        /// <summary>
        /// Bit values, so an action can support several menus at once.
        /// </summary>
        [Flags]
        public enum MenuTypeEnum
        {
            None = 0,
            General = 1,
            Document = 2,
        }
    }
}
