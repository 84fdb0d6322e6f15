// Stands in for AutoCAD's palettes (Autodesk.AutoCAD.Windows) and ribbon (Autodesk.Windows).
// A palette set is a plain window with one tab for each palette; the ribbon is held, never drawn.
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Media;
using Orientation = System.Windows.Controls.Orientation;

namespace Autodesk.AutoCAD.Windows
{
    [Flags]
    public enum DockSides { Left = 1, Right = 2 }

    [Flags]
    public enum PaletteSetStyles { ShowPropertiesMenu = 1, ShowAutoHideButton = 2, ShowCloseButton = 4 }

    public class PaletteSet
    {
        private readonly Form window;
        private readonly TabControl tabs = new TabControl { Dock = DockStyle.Fill };

        public PaletteSet(string name)
        {
            window = new Form { Text = name, ShowInTaskbar = false };
            window.Controls.Add(tabs);
            // Closing a palette only hides it, as in AutoCAD.
            window.FormClosing += (sender, e) =>
            {
                e.Cancel = e.CloseReason == CloseReason.UserClosing;
                window.Hide();
            };
        }

        public System.Drawing.Size Size { get => window.Size; set => window.Size = value; }
        /// <summary>
        /// DockEnabled and Dock only store their values in this stub, whereas AutoCAD docks the
        /// palette set to the side Dock names.
        /// </summary>
        public DockSides DockEnabled { get; set; }
        public DockSides Dock { get; set; }
        /// <summary>
        /// Style is stored but never applied to the window here, unlike AutoCAD, which shows the
        /// menu and buttons it names.
        /// </summary>
        public PaletteSetStyles Style { get; set; }
        public bool Visible { get => window.Visible; set => window.Visible = value; }

        public void Add(string name, Control control)
        {
            TabPage page = new TabPage(name);
            control.Dock = DockStyle.Fill;
            page.Controls.Add(control);
            tabs.TabPages.Add(page);
        }
    }
}

namespace Autodesk.Windows
{
    public static class ComponentManager
    {
        /// <summary>
        /// The ribbon exists from the start in this stub; in AutoCAD it stays null until the ribbon
        /// has been created.
        /// </summary>
        public static RibbonControl Ribbon { get; } = new RibbonControl();
    }

    public class RibbonControl
    {
        public List<RibbonTab> Tabs { get; } = new List<RibbonTab>();
    }

    public class RibbonTab
    {
        public string Title { get; set; }
        public string Name { get; set; }
        public string Id { get; set; }
        public bool IsActive { get; set; }
        public List<RibbonPanel> Panels { get; } = new List<RibbonPanel>();
    }

    public class RibbonPanel
    {
        public RibbonPanelSource Source { get; set; }
    }

    public class RibbonPanelSource
    {
        public string Title { get; set; }
        public List<RibbonButton> Items { get; } = new List<RibbonButton>();
    }

    public enum RibbonItemSize { Standard, Large }

    public class RibbonButton
    {
        public string Text { get; set; }
        public bool ShowText { get; set; }
        public bool ShowImage { get; set; }
        public RibbonItemSize Size { get; set; }
        public Orientation Orientation { get; set; }
        public object CommandParameter { get; set; }
        public ICommand CommandHandler { get; set; }
        public ImageSource LargeImage { get; set; }
        public ImageSource Image { get; set; }
    }
}
