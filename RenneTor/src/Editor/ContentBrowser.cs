/*
 * Builds the item tree of the Resources window and lets a type item be dragged out into a scene.
 * UpdateData collects every metadata type carrying AddToResourcesWindowAttribute and sorts them by
 * SortOrder. It splits each backslash path into folder items and a final type item, lets
 * UpdateDataEvent handlers add to the roots, then rebuilds the TreeView nodes with each node's Tag
 * holding its item. A right click asks ShowContextMenuEvent handlers for menu entries and shows
 * them as a ContextMenuStrip. A left-button move over a draggable node starts a copy drag under
 * the format named by Item's full type name.
 */
using ComponentFactory.Krypton.Toolkit;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace RenneTor.Editor
{
    /// <summary>
    /// A tree of items: in Resources mode the types marked [AddToResourcesWindow], and whatever the
    /// UpdateDataEvent handlers add.
    /// </summary>
    public class ContentBrowser : Control
    {
        public enum ModeEnum
        {
            Resources,
        }

        /// <summary>
        /// A node's data: children become sub-nodes, and expandAtStartup makes AddNodes expand the
        /// node.
        /// </summary>
        public abstract class Item
        {
            public string text;
            public object Tag;
            public List<Item> children = new List<Item>();
            public string imageKey;
            public bool expandAtStartup;

            /// <summary>
            /// Only items that return true start a drag; folders keep this false answer.
            /// </summary>
            public virtual bool CanDoDragDrop()
            {
                return false;
            }
        }

        /// <summary>
        /// Static, so its handlers see every browser; they may add to or change the root list
        /// before the nodes are built.
        /// </summary>
        public static event Action<ContentBrowser, IList<Item>> UpdateDataEvent;
        public event Action<ContentBrowser, Item, List<KryptonContextMenuItemBase>> ShowContextMenuEvent;

        public ModeEnum Mode { get; set; }
        public TreeView TreeView { get; } = new TreeView { Dock = DockStyle.Fill };

        public ContentBrowser()
        {
            Controls.Add(TreeView);
            TreeView.NodeMouseClick += (s, e) =>
            {
                if (e.Button == MouseButtons.Right)
                {
                    // The node is selected first so that it shows as the menu's target; a menu
                    // with no entries is not shown.
                    TreeView.SelectedNode = e.Node;
                    var menu = CreateContextMenu((Item)e.Node.Tag);
                    if (menu.Items.Count != 0)
                        menu.Show(TreeView, e.Location);
                }
            };
            // Mono's TreeView raises no ItemDrag, so the drag starts from a move with the left button down.
            TreeView.MouseMove += (s, e) =>
            {
                // DoDragDrop does not return until the drop ends or is cancelled.
                if (e.Button == MouseButtons.Left && TreeView.GetNodeAt(e.Location)?.Tag is Item item && item.CanDoDragDrop())
                    TreeView.DoDragDrop(new DataObject(typeof(Item).FullName, item), DragDropEffects.Copy);
            };
        }

        public void UpdateData()
        {
            var roots = new List<Item>();
            if (Mode == ModeEnum.Resources)
            {
                // Each type is paired with its attribute, and types without one are dropped.
                // OrderBy is stable, so equal SortOrder values keep the metadata order.
                var types = MetadataManager.Types.Select(t => (type: t, attribute: t.Type.GetCustomAttribute<AddToResourcesWindowAttribute>()));
                foreach (var (type, attribute) in types.Where(t => t.attribute != null).OrderBy(t => t.attribute.SortOrder))
                {
                    // All parts but the last are folders. For Objects\Lights\Spot, the folders
                    // Objects and Lights are found or created and Spot becomes the type item; a
                    // path with no backslash puts the item at the root with a null parent.
                    var path = attribute.Path.Split('\\');
                    Item parent = null;
                    var items = roots;
                    foreach (var folderName in path.Take(path.Length - 1))
                    {
                        // A folder with the same text at this level is reused; a type item of that
                        // name is never taken as a folder.
                        var folder = items.FirstOrDefault(i => i.text == folderName && !(i is ContentBrowserItem_Type));
                        if (folder == null)
                        {
                            folder = new ContentBrowserItem_Virtual(this, parent, folderName) { imageKey = "Folder", expandAtStartup = true };
                            items.Add(folder);
                        }
                        parent = folder;
                        items = folder.children;
                    }
                    items.Add(new ContentBrowserItem_Type(this, parent, path.Last(), type));
                }
            }
            // Runs after the attribute types are placed, so handlers can add roots or add children
            // to the folders built above.
            UpdateDataEvent?.Invoke(this, roots);

            // BeginUpdate holds repainting until the rebuild ends; the old nodes are cleared
            // first, so calling UpdateData again replaces the whole tree.
            TreeView.BeginUpdate();
            TreeView.Nodes.Clear();
            AddNodes(TreeView.Nodes, roots);
            TreeView.EndUpdate();
        }

        /// <summary>
        /// Adds each item and then, recursively, its children; a node is expanded only after its
        /// children exist.
        /// </summary>
        static void AddNodes(TreeNodeCollection nodes, IList<Item> items)
        {
            foreach (var item in items)
            {
                var node = nodes.Add(item.text);
                node.Tag = item;
                AddNodes(node.Nodes, item.children);
                if (item.expandAtStartup)
                    node.Expand();
            }
        }

        /// <summary>
        /// The item's context menu, of the items that the ShowContextMenuEvent handlers add.
        /// </summary>
        public ContextMenuStrip CreateContextMenu(Item item)
        {
            // Only KryptonContextMenuItem entries become menu items, and other entry kinds are
            // skipped. Enabled is copied once, and a click forwards to the source entry's
            // PerformClick.
            var items = new List<KryptonContextMenuItemBase>();
            ShowContextMenuEvent?.Invoke(this, item, items);
            var menu = new ContextMenuStrip();
            foreach (var menuItem in items.OfType<KryptonContextMenuItem>())
                menu.Items.Add(new ToolStripMenuItem(menuItem.Text, menuItem.Image, (s, e) => menuItem.PerformClick()) { Enabled = menuItem.Enabled });
            return menu;
        }
    }

    public class ContentBrowserItem_Virtual : ContentBrowser.Item
    {
        public ContentBrowserItem_Virtual(ContentBrowser owner, ContentBrowser.Item parent, string text)
        {
            this.text = text;
        }
    }

    /// <summary>
    /// A type of the Resources window; dragging it into a scene creates an object of the type.
    /// </summary>
    public class ContentBrowserItem_Type : ContentBrowserItem_Virtual
    {
        public Metadata.TypeInfo type;

        public ContentBrowserItem_Type(ContentBrowser owner, ContentBrowser.Item parent, string text, Metadata.TypeInfo type)
            : base(owner, parent, text)
        {
            this.type = type;
        }

        public override bool CanDoDragDrop()
        {
            return true;
        }
    }

    /// <summary>
    /// The window that lists the resources and the local storage.
    /// </summary>
    public class ResourcesWindow : Control
    {
        public ContentBrowser ContentBrowser1 { get; } = new ContentBrowser { Dock = DockStyle.Fill, Mode = ContentBrowser.ModeEnum.Resources };

        public ResourcesWindow()
        {
            Controls.Add(ContentBrowser1);
            // The tree is built once here; types added to metadata later appear only after another
            // UpdateData call.
            ContentBrowser1.UpdateData();
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class AddToResourcesWindowAttribute : Attribute
    {
        /// <summary>
        /// Backslash-separated folder names, ending with the item's text.
        /// </summary>
        public string Path { get; }
        /// <summary>
        /// Lower values are listed first.
        /// </summary>
        public double SortOrder { get; }

        public AddToResourcesWindowAttribute(string path, double sortOrder = 0)
        {
            Path = path;
            SortOrder = sortOrder;
        }
    }
}
