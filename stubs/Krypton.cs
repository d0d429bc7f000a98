// Stand-in for the Krypton toolkit's context menu items (no package serves
// ComponentFactory.Krypton.Toolkit): plain items that ContentBrowser turns into a WinForms menu.
using System;
using System.Drawing;

namespace ComponentFactory.Krypton.Toolkit
{
    public abstract class KryptonContextMenuItemBase
    {
    }

    public class KryptonContextMenuItem : KryptonContextMenuItemBase
    {
        public string Text { get; set; }
        public Image Image { get; set; }
        public bool Enabled { get; set; } = true;
        public event EventHandler Click;

        public KryptonContextMenuItem(string text, Image image, EventHandler click)
        {
            Text = text;
            Image = image;
            Click = click;
        }

        public void PerformClick()
        {
            Click?.Invoke(this, EventArgs.Empty);
        }
    }
}
