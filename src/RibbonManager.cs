/*
 * Adds a panel of large buttons to the AutoCAD ribbon once the ribbon exists, and defines the
 * ICommand handlers behind those buttons, most of which queue a fixed command string on the active
 * drawing. InitAutoCADRibbonButtons only subscribes to Application.Idle. The actual build happens
 * in OnIdleInitializeRibbon, which finds or creates the tab, fills a RibbonPanelSource with
 * buttons made by CreateButton, and adds the panel to the tab. Button images come either from
 * embedded bitmaps or from image files, and their sizes are divided by the fixed factor from
 * GetDpiScale. Failures are reported through CommonFuns.Instance.ShowMessage rather than thrown.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using System;
using System.Windows.Input;
using System.IO;
using System.Reflection;
using Autodesk.Windows;
using ComponentManager = Autodesk.Windows.ComponentManager;
using RibbonButton = Autodesk.Windows.RibbonButton;
using RibbonTab = Autodesk.Windows.RibbonTab;
using RibbonControl = Autodesk.Windows.RibbonControl;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Media.Imaging;
using TestWebPlugin.Properties;

// 别名解决冲突
using DrawingIcon = System.Drawing.Icon;
using WindowsMedia = System.Windows.Media;

namespace WebView2AutoCADPlugin
{
    /// <summary>
    /// Holds no state. Each call to InitAutoCADRibbonButtons adds one more Idle subscription, and
    /// each subscription that runs adds its own panel to the tab.
    /// </summary>
    public class RibbonManager
    {
        /// <summary>
        /// Does no ribbon work itself, since the ribbon may not exist yet while the plugin loads;
        /// the Idle handler does the work on a later idle cycle.
        /// </summary>
        public void InitAutoCADRibbonButtons()
        {
            // 关键：使用Idle事件初始化Ribbon（仅执行一次）
            Application.Idle += OnIdleInitializeRibbon;
        }

        // 在Idle事件中安全初始化Ribbon（UI已就绪）
        private void OnIdleInitializeRibbon(object sender, EventArgs e)
        {
            // 功能区尚未创建时，等下一次 Idle 再试
            if (ComponentManager.Ribbon == null) return;
            // 解绑事件，确保仅执行一次
            Application.Idle -= OnIdleInitializeRibbon;

            // The handler is already unbound at this point, so an exception anywhere in this block
            // ends the attempt for good: it is shown as a message and no retry follows.
            try
            {
                RibbonControl ribbon = ComponentManager.Ribbon;
                // 获取/创建自定义Tab
                RibbonTab customTab = FindOrCreateTab(ribbon, "默认");

                // 资源路径
                string pluginDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                // Resolves to <plugin folder>\data\image. The buttons added below take embedded
                // bitmaps, so this method creates the folder but does not read from it.
                string iconDir = Path.Combine(pluginDir, "data", "image");
                if (!Directory.Exists(iconDir))
                {
                    Directory.CreateDirectory(iconDir);
                    // Shown only on a run where the folder did not exist yet.
                    CommonFuns.Instance.ShowMessage($"图标目录已创建: {iconDir}");
                }

                // 创建面板压缩选项卡面板
                RibbonPanelSource firstPanelSource = new RibbonPanelSource();
                // The buttons appear in the panel from left to right in the order they are added
                // below.
                firstPanelSource.Title = "Ai 快设计";

                // The command string becomes the button's CommandParameter. Each handler ignores
                // that parameter and sends its own hard-coded command, so changing only this
                // string does not change what runs.
                RibbonButton showBlockButton = CreateButton("图块库", "SHOWBLOCK", Resources.icon_tukuaiku, new ShowBlockHandler(), RibbonItemSize.Large);
                firstPanelSource.Items.Add(showBlockButton);

                RibbonButton showDrawButton = CreateButton("户型绘制", "SHOWDRAW", Resources.icon_huxinghzhi, new ShowDrawHandler(), RibbonItemSize.Large);
                firstPanelSource.Items.Add(showDrawButton);

                RibbonButton showLayoutButton = CreateButton("平面布局", "SHOWLAYOUT", Resources.icon_pmbuju, new ShowLayoutHandler(), RibbonItemSize.Large);
                firstPanelSource.Items.Add(showLayoutButton);

                RibbonButton showLiangFangButton = CreateButton("AI量房", "SHOWLIANGFANG", Resources.icon_ailhouse, new ShowLiangFangHandler(), RibbonItemSize.Large);
                firstPanelSource.Items.Add(showLiangFangButton);

                RibbonButton showPictureButton = CreateButton("图册", "SHOWPICTURE", Resources.icon_album, new ShowPictureHandler(), RibbonItemSize.Large);
                firstPanelSource.Items.Add(showPictureButton);

                RibbonButton testPasteButton = CreateButton("测试粘贴", "TestPaste", Resources.icon_huxinghzhi, new TestPasteClipHandler(), RibbonItemSize.Large);


                // 创建RibbonPanel（关联Source）
                RibbonPanel layoutPanel = new RibbonPanel { Source = firstPanelSource };

                // 添加面板到Tab
                customTab.Panels.Add(layoutPanel);

                CommonFuns.Instance.ShowMessage("三维家插件Ribbon加载成功");
            }
            catch (Exception ex)
            {
                CommonFuns.Instance.ShowMessage($"初始化Ribbon时出错: {ex.Message}\n{ex.StackTrace}");
            }
        }

        // 辅助方法：查找/创建自定义Tab（AutoCAD2018兼容版，替代?.语法）
        private RibbonTab FindOrCreateTab(RibbonControl ribbon, string tabName)
        {
            // 先查找已有Tab（无任何高级语法）
            foreach (RibbonTab tab in ribbon.Tabs)
            {
                // A tab matches if its Title, Name or Id equals the requested name, and the first
                // match in ribbon order wins. With "默认", an existing tab with that title is reused
                // before a new one is made.
                if (tab.Title == tabName || tab.Name == tabName || tab.Id == tabName)
                {
                    return tab;
                }
            }

            // 没找到则创建新Tab
            RibbonTab newTab = new RibbonTab
            {
                Title = tabName,
                Id = "VelvoraTab", // 自定义唯一ID，方便后续查找/更新
                Name = "VelvoraTab",
                IsActive = true // 设为默认激活Tab，确保点击按钮后可见
            };
            // The new tab's Title is the requested name, while its Id and Name are a fixed value.
            // A later lookup with the same name therefore still finds it through Title. IsActive
            // makes it the selected tab.
            ribbon.Tabs.Add(newTab);
            return newTab;
        }


        /// <summary>
        /// 获取当前系统的 DPI 缩放比例
        /// </summary>
        /// <returns>DPI 缩放比例</returns>
        private double GetDpiScale()
        {
            // Returns a fixed ratio of about 1.333 and does not read anything from the system.
            // Both CreateButton overloads and LoadImageFromFile divide their nominal pixel sizes
            // by it.
            return 3.0 / 2.25;
        }

        private RibbonButton CreateButton(string text, string command, System.Drawing.Bitmap icon, ICommand handler, RibbonItemSize size = RibbonItemSize.Standard)
        {
            // The CommandParameter gets a trailing space, the same way the handlers end their
            // command strings. Vertical orientation puts the text under the image.
            RibbonButton button = new RibbonButton
            {
                Text = text,
                ShowText = true,
                ShowImage = true,
                Size = size,
                Orientation = System.Windows.Controls.Orientation.Vertical,
                CommandParameter = command + " ",
                CommandHandler = handler
            };

            // Worked numbers: 32 / 1.333 truncates to 24 and 16 / 1.333 truncates to 12, so the
            // large image is 24×24 and the small image is 12×12 pixels.
            double dpiScale = GetDpiScale();
            // 适配DPI的尺寸（关键！）
            int largeSize = (int)(32 / dpiScale); // 大按钮标准尺寸=32
            int smallSize = (int)(16 / dpiScale); // 小按钮标准尺寸=16

            // 加载适配尺寸的图标
            button.LargeImage = icon.ToImageSource(largeSize, largeSize); // 32×32（Large尺寸角标）
            button.Image = icon.ToImageSource(smallSize, smallSize);      // 16×16（下拉/Small尺寸角标）

            return button;
        }
        // 辅助方法：创建图文按钮
        private RibbonButton CreateButton(string text, string command, string iconPath, ICommand handler, RibbonItemSize size = RibbonItemSize.Standard)
        {
            // Loads the same file twice, once at each nominal size. If a load returns null, that
            // image property keeps its default value.
            RibbonButton button = new RibbonButton
            {
                Text = text,
                ShowText = true,
                ShowImage = true,
                Size = size,
                Orientation = System.Windows.Controls.Orientation.Vertical,
                CommandParameter = command + " ",
                CommandHandler = handler
            };

            // 加载图标
            ImageSource largeImage = LoadImageFromFile(iconPath, 32, 32);
            // Because LoadImageFromFile divides by the same factor, the 32 requested here becomes
            // a 24-pixel decode and the 16 becomes 12.
            if (largeImage != null)
                button.LargeImage = largeImage;
            ImageSource smallImage = LoadImageFromFile(iconPath, 16, 16);
            if (smallImage != null)
                button.Image = smallImage;

            return button;
        }

        // 从外部文件加载图片转换为 ImageSource
        private ImageSource LoadImageFromFile(string filePath, int width = 32, int height = 32)
        {
            try
            {
                double dpiScale = GetDpiScale();
                // A missing file returns null without any message; only exceptions raised while
                // building the image are reported.
                if (File.Exists(filePath))
                {
                    BitmapImage bitmapImage = new BitmapImage();
                    bitmapImage.BeginInit();
                    bitmapImage.UriSource = new Uri(filePath, UriKind.Absolute);
                    // OnLoad reads the whole image during EndInit, so the file is not held open
                    // after this method returns.
                    bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                    bitmapImage.DecodePixelWidth = (int)(width / dpiScale);
                    bitmapImage.DecodePixelHeight = (int)(height / dpiScale);
                    bitmapImage.EndInit();
                    return bitmapImage;
                }
            }
            catch (Exception ex)
            {
                CommonFuns.Instance.ShowMessage($"加载图标失败: {ex.Message}");
            }

            return null;
        }
    }

    /// <summary>
    /// The add and remove accessors discard subscribers, so CanExecuteChanged never reaches anyone.
    /// Together with CanExecute always returning true, this keeps the button enabled at all times.
    /// </summary>
    public class ShowLayoutHandler : ICommand
    {
        public event EventHandler CanExecuteChanged
        {
            add { }
            remove { }
        }

        public bool CanExecute(object parameter) { return true; }
        public void Execute(object parameter)
        {
            try
            {
                // With no drawing open, doc is null, and the resulting exception is caught below
                // and shown as a message.
                Document doc = Application.DocumentManager.MdiActiveDocument;
                // The trailing space ends the command as Enter would. The flags activate the
                // document, do not wrap up an inactive document, and echo the command on the
                // command line.
                doc.SendStringToExecute("SHOWLAYOUT ", true, false, true);
            }
            catch (Exception ex)
            {
                CommonFuns.Instance.ShowMessage($"执行SHOWLAYOUT失败: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Same pattern as ShowLayoutHandler, but queues SHOWBLOCK.
    /// </summary>
    public class ShowBlockHandler : ICommand
    {
        public event EventHandler CanExecuteChanged
        {
            add { }
            remove { }
        }

        public bool CanExecute(object parameter) { return true; }
        public void Execute(object parameter)
        {
            try
            {
                Document doc = Application.DocumentManager.MdiActiveDocument;
                doc.SendStringToExecute("SHOWBLOCK ", true, false, true);
            }
            catch (Exception ex)
            {
                CommonFuns.Instance.ShowMessage($"执行SHOWBLOCK失败: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Same pattern as ShowLayoutHandler, but queues SHOWLIANGFANG.
    /// </summary>
    public class ShowLiangFangHandler : ICommand
    {
        public event EventHandler CanExecuteChanged
        {
            add { }
            remove { }
        }

        public bool CanExecute(object parameter) { return true; }
        public void Execute(object parameter)
        {
            try
            {
                Document doc = Application.DocumentManager.MdiActiveDocument;
                doc.SendStringToExecute("SHOWLIANGFANG ", true, false, true);
            }
            catch (Exception ex)
            {
                CommonFuns.Instance.ShowMessage($"执行SHOWLIANGFANG失败: {ex.Message}");
            }
        }
    }
    /// <summary>
    /// Same pattern as ShowLayoutHandler, but queues SHOWDRAW.
    /// </summary>
    public class ShowDrawHandler : ICommand
    {
        public event EventHandler CanExecuteChanged
        {
            add { }
            remove { }
        }

        public bool CanExecute(object parameter) { return true; }
        public void Execute(object parameter)
        {
            try
            {
                Document doc = Application.DocumentManager.MdiActiveDocument;
                doc.SendStringToExecute("SHOWDRAW ", true, false, true);
            }
            catch (Exception ex)
            {
                CommonFuns.Instance.ShowMessage($"执行SHOWDRAW失败: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Same pattern as ShowLayoutHandler, but queues SHOWPICTURE.
    /// </summary>
    public class ShowPictureHandler : ICommand
    {
        public event EventHandler CanExecuteChanged
        {
            add { }
            remove { }
        }

        public bool CanExecute(object parameter) { return true; }
        public void Execute(object parameter)
        {
            try
            {
                Document doc = Application.DocumentManager.MdiActiveDocument;
                doc.SendStringToExecute("SHOWPICTURE ", true, false, true);
            }
            catch (Exception ex)
            {
                CommonFuns.Instance.ShowMessage($"执行SHOWPICTURE失败: {ex.Message}");
            }
        }
    }

    /// <summary>
    /// Same pattern as ShowLayoutHandler, but queues SAVEBLOCK.
    /// </summary>
    public class SaveBlockHandler : ICommand
    {
        public event EventHandler CanExecuteChanged
        {
            add { }
            remove { }
        }

        public bool CanExecute(object parameter) { return true; }
        public void Execute(object parameter)
        {
            try
            {
                Document doc = Application.DocumentManager.MdiActiveDocument;
                doc.SendStringToExecute("SAVEBLOCK ", true, false, true);
            }
            catch (Exception ex)
            {
                CommonFuns.Instance.ShowMessage($"执行SAVEBLOCK失败: {ex.Message}");
            }
        }
    }

    public class TestPasteClipHandler : ICommand
    {
        public event EventHandler CanExecuteChanged
        {
            add { }
            remove { }
        }

        public bool CanExecute(object parameter) { return true; }
        public void Execute(object parameter)
        {
        }
    }
}
