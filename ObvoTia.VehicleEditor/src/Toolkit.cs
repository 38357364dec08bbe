/*
 * Converts a GDI+ bitmap into a frozen WPF BitmapImage by passing it through PNG bytes in memory.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Media.Imaging;

namespace ObvoTia.VehicleEditor
{
    public static class Toolkit
    {
        public static BitmapImage ToBitmapImage(this Bitmap bitmap)
        {
            using (var memory = new MemoryStream())
            {
                bitmap.Save(memory, ImageFormat.Png);
                // Rewinds to the start so decoding reads the PNG from its first byte.
                memory.Position = 0;

                var bitmapImage = new BitmapImage();
                
                bitmapImage.BeginInit();
                bitmapImage.StreamSource = memory;
                // OnLoad decodes the whole stream during EndInit, so the image stays usable after
                // the memory stream is disposed.
                bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                bitmapImage.EndInit();
                bitmapImage.Freeze();

                return bitmapImage;
            }
        }
    }
}
