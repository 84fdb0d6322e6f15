/*
 * Converts a GDI+ bitmap to a frozen WPF image by passing it through an in-memory PNG.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace WebView2AutoCADPlugin
{
    /// <summary>
    /// 位图扩展方法
    /// </summary>
    public static class BitmapExtensions
    {
        /// <summary>
        /// 将位图转换为指定尺寸的 WPF 图像源（用于 Ribbon 按钮）
        /// </summary>
        public static ImageSource ToImageSource(this Bitmap bitmap, int width, int height)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                bitmap.Save(stream, ImageFormat.Png);
                stream.Position = 0;
                BitmapImage image = new BitmapImage();
                image.BeginInit();
                image.StreamSource = stream;
                // OnLoad decodes the whole stream during EndInit, so the stream can be disposed
                // when the using block ends; Freeze then makes the image read-only and usable from
                // other threads.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.DecodePixelWidth = width;
                image.DecodePixelHeight = height;
                image.EndInit();
                image.Freeze();
                return image;
            }
        }
    }
}
