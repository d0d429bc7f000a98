/*
 * Shows one scene in a WinForms control and turns mouse and drag input into scene edits. Every
 * coordinate conversion goes through Viewport.CameraSettings, which UpdateViewport rebuilds from
 * the editor camera's position and the current client size, so it is refreshed before each paint,
 * click and drop. Painting walks the enabled components depth first. It draws a disc and a name
 * for each object in space, then lets the components and the output event draw their own parts. A
 * left release picks the nearest marker on the Z = 0 plane under the mouse, and a drop from the
 * Resources tree creates, places, records for undo and selects one new object. The static events
 * let other code act on clicks, creation and output before the window's defaults.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace RenneTor.Editor
{
    /// <summary>
    /// The document window of a scene: draws the scene through its 2D editor camera, selects by
    /// click, creates the objects dropped from the Resources window and raises the viewport events.
    /// </summary>
    public class Component_Scene_DocumentWindow : Control
    {
        /// <summary>
        /// The radius of the marker drawn for each object in space, in scene units.
        /// </summary>
        public const double MarkerRadius = 0.4;

        /// <summary>
        /// Handlers may set newObject to an object they created under createTo; while it stays null
        /// the window creates the object itself.
        /// </summary>
        public delegate void CreateObjectByCreationDataDelegate(Metadata.TypeInfo objectType, string referenceToObject, object anyData, Component createTo, ref Component newObject);
        public delegate void Viewport_MouseDownDelegate(Component_Scene_DocumentWindow sender, Viewport viewport, EMouseButtons button, ref bool handled);
        /// <summary>
        /// Setting skipSelectionByButtonInMouseUp stops a left release from changing the selection;
        /// setting handled stops a right release from opening the context menu.
        /// </summary>
        public delegate void Viewport_MouseUpDelegate(Component_Scene_DocumentWindow sender, Viewport viewport, EMouseButtons button, ref bool handled, ref bool skipSelectionByButtonInMouseUp);

        public static event CreateObjectByCreationDataDelegate CreateObjectByCreationDataEvent;
        /// <summary>
        /// Raised on every button press, after the window takes focus and stores the mouse position
        /// in Viewport.
        /// </summary>
        public static event Viewport_MouseDownDelegate Viewport_MouseDown_AfterTransformTool;
        public static event Viewport_MouseUpDelegate Viewport_MouseUp_AfterTransformTool;
        /// <summary>
        /// Raised at the end of each paint, after markers and component rendering, so whatever
        /// handlers draw lies on top.
        /// </summary>
        public static event Action<Component_Scene_DocumentWindow, Viewport> Viewport_UpdateBeforeOutputEvent;

        public Component_Scene Scene { get; } = new Component_Scene();
        public DocumentInstance Document { get; } = new DocumentInstance();
        public Viewport Viewport { get; } = new Viewport();
        /// <summary>
        /// Replaced as a whole by SelectObjects; painting reads it to colour markers, and EditorAPI
        /// copies it into the focus given to actions.
        /// </summary>
        public List<object> SelectedObjects { get; } = new List<object>();

        public Component_Scene_DocumentWindow()
        {
            DoubleBuffered = true;
            AllowDrop = true;
            BackColor = Color.FromArgb(45, 45, 48);
            // The editor camera starts 10 units up the Z axis, above the Z = 0 plane on which
            // dropped objects are placed.
            var camera = new Component_Camera { Transform = new Transform(new Vector3(0, 0, 10)) };
            // UpdateViewport reads the camera through this reference, so it must be set before the
            // first UpdateViewport call below.
            Scene.CameraEditor2D = ReferenceUtility.MakeThisReference(Scene, camera);
            UpdateViewport();
        }

        /// <summary>
        /// Call before any projection or ray so that both match a moved camera or a resized window.
        /// </summary>
        void UpdateViewport()
        {
            Viewport.CameraSettings = new ViewportCameraSettings(Scene.CameraEditor2D.Value.TransformV.Position, ClientSize);
        }

        /// <summary>
        /// Stores the client-space mouse point and then rebuilds the camera settings; the mouse
        /// handlers and the drop use this form.
        /// </summary>
        void UpdateViewport(Point mouse)
        {
            Viewport.MousePosition = new Vector2(mouse.X, mouse.Y);
            UpdateViewport();
        }

        /// <summary>
        /// Yields the enabled descendants of parent in depth-first pre-order, without parent
        /// itself; a disabled component hides its whole subtree, even children that are enabled.
        /// </summary>
        static IEnumerable<Component> GetEnabledComponents(Component parent)
        {
            foreach (var component in parent.Components.Where(c => c.Enabled))
            {
                yield return component;
                foreach (var child in GetEnabledComponents(component))
                    yield return child;
            }
        }

        /// <summary>
        /// Casts the screen point's ray onto the Z = 0 plane. With normal (0,0,1) and Distance 0,
        /// scale is -origin.Z / direction.Z: a ray from Z 10 with direction Z -2 gives scale 5 and
        /// a point at Z 0. A ray parallel to the plane leaves scale at 0, so the ray origin is
        /// returned.
        /// </summary>
        Vector3 GetPointOnSceneByScreenCoordinates(Vector2 screen)
        {
            var ray = Viewport.CameraSettings.GetRayByScreenCoordinates(screen);
            Plane.FromPointAndNormal(Vector3.Zero, new Vector3(0, 0, 1)).Intersects(ray, out var scale);
            return ray.GetPointOnRay(scale);
        }

        /// <summary>
        /// The object whose marker is under the mouse, or null.
        /// </summary>
        public Component GetMouseOverObjectToSelectByClick()
        {
            // Distances are measured in 3D from the point on Z = 0. With objects 0.3 and 0.1 away,
            // both qualify and the one at 0.1 wins. When none is within 0.4, FirstOrDefault yields
            // the default tuple, whose obj is null.
            var point = GetPointOnSceneByScreenCoordinates(Viewport.MousePosition);
            return GetEnabledComponents(Scene).OfType<Component_ObjectInSpace>()
                .Select(obj => (obj, distance: (obj.TransformV.Position - point).Length()))
                .Where(o => o.distance <= MarkerRadius).OrderBy(o => o.distance).FirstOrDefault().obj;
        }

        /// <summary>
        /// Clears before copying, so the argument must not be SelectedObjects itself, which would
        /// leave the selection empty; callers pass a new list. The main form state is refreshed so
        /// that actions see the new selection.
        /// </summary>
        public void SelectObjects(IList<object> objects)
        {
            SelectedObjects.Clear();
            SelectedObjects.AddRange(objects);
            EditorAPI.MainForm?.UpdateState();
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // The client size may have changed since the last mouse event, so the camera settings
            // are rebuilt before projecting.
            UpdateViewport();
            // A new renderer is made for each paint, since the Graphics object is valid only
            // during this event; components draw through it in OnRender.
            Viewport.Simple3DRenderer = new Simple3DRenderer(e.Graphics, Viewport.CameraSettings);
            // Marker radius in pixels is 0.4 units times PixelsPerUnit; with 50 pixels per unit it
            // is 20 pixels.
            var radius = (float)(MarkerRadius * ViewportCameraSettings.PixelsPerUnit);
            foreach (var obj in GetEnabledComponents(Scene).OfType<Component_ObjectInSpace>())
            {
                var center = Viewport.CameraSettings.ProjectToScreenCoordinates(obj.TransformV.Position);
                // Selected objects are drawn orange and the rest steel blue; the name is written
                // below the disc.
                var brush = SelectedObjects.Contains(obj) ? Brushes.Orange : Brushes.SteelBlue;
                e.Graphics.FillEllipse(brush, center.X - radius, center.Y - radius, radius * 2, radius * 2);
                e.Graphics.DrawString(obj.Name, Font, Brushes.White, center.X - radius, center.Y + radius);
            }
            // Components render after all the markers, so their drawing covers them.
            foreach (var component in GetEnabledComponents(Scene))
                component.OnRender(Viewport);
            Viewport_UpdateBeforeOutputEvent?.Invoke(this, Viewport);
        }

        static EMouseButtons ToEMouseButtons(MouseButtons button)
        {
            // Any button other than Right or Middle, including None, maps to Left.
            return button == MouseButtons.Right ? EMouseButtons.Right : button == MouseButtons.Middle ? EMouseButtons.Middle : EMouseButtons.Left;
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            // Taking focus on press sends later key input to this window.
            Focus();
            UpdateViewport(e.Location);
            var handled = false;
            Viewport_MouseDown_AfterTransformTool?.Invoke(this, Viewport, ToEMouseButtons(e.Button), ref handled);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            UpdateViewport(e.Location);
            // Repaints on every move so that hover drawing done by components or output handlers
            // follows the mouse.
            Invalidate();
        }

        /// <summary>
        /// After the handlers, a left release selects the object under the mouse (Ctrl adds or
        /// removes it) unless a handler skipped that, and a right release opens the context menu.
        /// </summary>
        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            UpdateViewport(e.Location);
            bool handled = false, skipSelectionByButtonInMouseUp = false;
            Viewport_MouseUp_AfterTransformTool?.Invoke(this, Viewport, ToEMouseButtons(e.Button), ref handled, ref skipSelectionByButtonInMouseUp);
            // A right release opens the menu only when no handler set handled; a middle release
            // neither selects nor opens a menu.
            if (e.Button == MouseButtons.Right && !handled)
                ShowContextMenu(e.Location);
            else if (e.Button == MouseButtons.Left && !skipSelectionByButtonInMouseUp)
            {
                // With Ctrl held, the current selection is copied and the clicked object is
                // toggled; without it the list starts empty, so a click on empty space clears the
                // selection.
                var objects = (ModifierKeys & Keys.Control) != 0 ? SelectedObjects.ToList() : new List<object>();
                var obj = GetMouseOverObjectToSelectByClick();
                // Remove returns false when the object was not selected, and only then is it
                // added, so a Ctrl-click on a selected object deselects it.
                if (obj != null && !objects.Remove(obj))
                    objects.Add(obj);
                SelectObjects(objects);
            }
            Invalidate();
        }

        /// <summary>
        /// Lists each registered action whose ContextMenuSupport includes the Document flag, in
        /// registration order. Each item's enabled state is taken when the menu opens, and a click
        /// goes through EditorActionClick, which checks the state again.
        /// </summary>
        void ShowContextMenu(Point location)
        {
            var menu = new ContextMenuStrip();
            foreach (var action in EditorActions.Actions.Where(a => a.ContextMenuSupport.HasFlag(EditorContextMenuWinForms.MenuTypeEnum.Document)))
            {
                // ContextMenuText takes precedence; Name is used when it is null.
                var item = new ToolStripMenuItem(action.ContextMenuText ?? action.Name, action.ImageSmall, (s, e) => EditorAPI.EditorActionClick(action));
                item.Enabled = EditorAPI.GetEditorActionState(action).Enabled;
                menu.Items.Add(item);
            }
            menu.Show(this, location);
        }

        protected override void OnDragEnter(DragEventArgs e)
        {
            base.OnDragEnter(e);
            // GetDataPresent with a Type looks for a format named by the type's full name, the
            // format ContentBrowser uses when it starts a drag; any other data is refused.
            e.Effect = e.Data.GetDataPresent(typeof(ContentBrowser.Item)) ? DragDropEffects.Copy : DragDropEffects.None;
        }

        protected override void OnDragDrop(DragEventArgs e)
        {
            base.OnDragDrop(e);
            if (e.Data.GetData(typeof(ContentBrowser.Item)) is ContentBrowser.Item item)
                CreateObjectByDrop(item, PointToClient(new Point(e.X, e.Y)));
        }

        /// <summary>
        /// Creates the object for a Resources item dropped at the point: the handlers may create it,
        /// else the window does. The object lies on the Z = 0 plane under the point, as one undo step.
        /// </summary>
        public Component CreateObjectByDrop(ContentBrowser.Item item, Point point)
        {
            // Only type items carry a type. For other items objectType starts null, and a
            // GetObjectToCreateByContentBrowserItemEvent handler must supply one, or nothing is
            // created and null is returned.
            var objectType = (item as ContentBrowserItem_Type)?.type;
            string referenceToObject = null;
            object anyData = null;
            EditorAPI.GetObjectToCreateByContentBrowserItem(item, ref objectType, ref referenceToObject, ref anyData);
            if (objectType == null)
                return null;

            Component newObject = null;
            // Handlers run in subscription order, and each sees newObject as the one before left
            // it.
            CreateObjectByCreationDataEvent?.Invoke(objectType, referenceToObject, anyData, Scene, ref newObject);
            if (newObject == null)
                newObject = Scene.CreateComponent(objectType, -1, false);
            // Moves the mouse position to the drop point so that the placement ray starts there
            // and not at the last mouse move.
            UpdateViewport(point);
            if (newObject is Component_ObjectInSpace objectInSpace)
                objectInSpace.Transform = new Transform(GetPointOnSceneByScreenCoordinates(Viewport.MousePosition));
            // The object is enabled only after it has been placed.
            newObject.Enabled = true;

            // Committed after creation and placement, so that undoing it removes the finished
            // object in one step.
            Document.UndoSystem.CommitAction(new UndoActionComponentCreateDelete(Document, new List<Component> { newObject }, true));
            Document.Modified = true;
            SelectObjects(new object[] { newObject });
            return newObject;
        }
    }
}
