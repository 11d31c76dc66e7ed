/*
 * Loads a PNG from a manifest resource of the executing assembly; a missing resource or any
 * decoding exception yields null.
 */
using System.Reflection;
using System.Windows;
using System.Windows.Media.Imaging;

namespace Tortebex.Catalog.App
{
    // 从嵌入资源加载 PNG 图片
    public static class AppResources
    {
        public static BitmapImage LoadPng(string name)
        {
            try
            {
                var asm = Assembly.GetExecutingAssembly();
                using (var s = asm.GetManifestResourceStream(name))
                {
                    if (s == null) return null;
                    var img = new BitmapImage();
                    img.BeginInit();
                    img.StreamSource = s;
                    // OnLoad decodes the image during EndInit, so it stays usable after the using
                    // block disposes the stream.
                    img.CacheOption = BitmapCacheOption.OnLoad;
                    img.EndInit();
                    return img;
                }
            }
            catch { return null; }
        }
    }
}
