using System.Collections.Generic;
using System.Linq;

namespace RenneTor.Editor
{
    /// <summary>
    /// The state of an open document.
    /// </summary>
    public class DocumentInstance
    {
        public UndoSystem UndoSystem { get; } = new UndoSystem();
        public bool Modified { get; set; }
    }

    public class UndoSystem
    {
        public abstract class Action
        {
            protected internal abstract void DoUndo();
            protected internal abstract void DoRedo();
        }

        readonly Stack<Action> undoActions = new Stack<Action>();
        readonly Stack<Action> redoActions = new Stack<Action>();

        /// <summary>
        /// Records an action that was done; it can then be undone in one step.
        /// </summary>
        public void CommitAction(Action action)
        {
            undoActions.Push(action);
            redoActions.Clear();
        }

        public void Undo()
        {
            if (undoActions.Count == 0)
                return;
            var action = undoActions.Pop();
            action.DoUndo();
            redoActions.Push(action);
        }

        public void Redo()
        {
            if (redoActions.Count == 0)
                return;
            var action = redoActions.Pop();
            action.DoRedo();
            undoActions.Push(action);
        }
    }

    /// <summary>
    /// Creation (or deletion) of components that is already done: undo removes created components,
    /// redo puts them back where they were.
    /// </summary>
    public class UndoActionComponentCreateDelete : UndoSystem.Action
    {
        readonly List<(Component component, Component parent, int index)> components;
        readonly bool create;

        public UndoActionComponentCreateDelete(DocumentInstance document, List<Component> components, bool create)
        {
            this.components = components.Select(c => (c, c.Parent, c.Parent.Components.IndexOf(c))).ToList();
            this.create = create;
        }

        protected internal override void DoUndo() => SetCreated(!create);

        protected internal override void DoRedo() => SetCreated(create);

        void SetCreated(bool created)
        {
            // Removed last to first and put back first to last, so each index is right again.
            if (created)
            {
                foreach (var (component, parent, index) in components)
                    parent.AddComponent(component, index);
            }
            else
            {
                for (int n = components.Count - 1; n >= 0; n--)
                    components[n].component.RemoveFromParent();
            }
        }
    }
}
