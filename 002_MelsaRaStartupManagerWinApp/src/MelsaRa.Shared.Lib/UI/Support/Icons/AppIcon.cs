using System;
using System.Windows.Media.Imaging;

namespace MelsaRa.Shared.Lib.UI.Support.Icons
{
    public static class AppIcon
    {
        /// <summary>
        /// Loads an image resource of the application by its pack URI.
        /// </summary>
        public static BitmapImage GetIcon(string packUri)
        {
            var image = new BitmapImage();
            image.BeginInit();
            image.UriSource = new Uri(packUri, UriKind.Absolute);
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.EndInit();
            image.Freeze();
            return image;
        }
    }
}
