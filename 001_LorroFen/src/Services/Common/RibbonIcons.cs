/*
 * Loads ribbon button images from pack resources named as base name plus pixel size plus ".png".
 * The size is chosen for the screen scale, which is read from GDI once when the class is
 * initialised. Small and Large differ only in logical size (16 or 32) and candidate sizes, and
 * SetIcon assigns both to a button. When a larger bitmap is used, WithDpi restamps its DPI so WPF
 * still draws it at the logical size.
 */
using System;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Autodesk.Revit.UI;

namespace LorroFen.Services.Common
{
    /// <summary>Картинки для лент и панелей.</summary>
    public static class RibbonIcons
    {
        private const string Root = "pack://application:,,,/LorroFen;component/Resources/Icons/LorroFen";
        private static readonly int[] SmallSizes = { 16, 20, 24, 32 };
        private static readonly int[] LargeSizes = { 32, 40, 48, 64 };

        // Масштаб экрана узнаём через GDI и подбираем картинку, нарисованную под этот масштаб.
        private const int LogPixelsX = 88;
        /// <summary>
        /// Read once for the class, so a DPI change later in the session is not picked up.
        /// </summary>
        private static readonly double Scale = ReadScale();

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern IntPtr GetDC(IntPtr hWnd);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern int ReleaseDC(IntPtr hWnd, IntPtr hdc);

        [System.Runtime.InteropServices.DllImport("gdi32.dll")]
        private static extern int GetDeviceCaps(IntPtr hdc, int index);

        public static ImageSource Small(string name)
        {
            return Load(name, 16, SmallSizes);
        }

        public static ImageSource Large(string name)
        {
            return Load(name, 32, LargeSizes);
        }

        /// <summary>Подставляет обе картинки кнопке ленты, подобранные под масштаб экрана.</summary>
        public static T SetIcon<T>(this T button, string name) where T : RibbonButton
        {
            button.Image = Small(name);
            button.LargeImage = Large(name);
            return button;
        }

        private static ImageSource Load(string name, int logical, int[] sizes)
        {
            var target = (int)Math.Round(logical * Scale);
            foreach (var size in sizes)
            {
                // Picks the first size at or above the target, or the last size if none is large
                // enough. At scale 1.5, Small's target is 24 and the 24 px file is used. At scale
                // 3, Small's target is 48, so 32 is used.
                if (size >= target || size == sizes[sizes.Length - 1])
                {
                    try
                    {
                        var image = new BitmapImage(new Uri($"{Root}{name}{size}.png"));
                        // DPI is 96 × size / logical: a 24 px image for a 16 logical size gets 144
                        // DPI and is drawn 16 units wide.
                        return size == logical ? image : WithDpi(image, 96d * size / logical);
                    }
                    catch
                    {
                        // A failed load does not try another size; the code falls through to the
                        // logical-size file.
                        break;
                    }
                }
            }

            // не нашли подходящий размер — отдаём обычный
            return new BitmapImage(new Uri($"{Root}{name}{logical}.png"));
        }

        /// <summary>Подписывает картинку таким DPI, чтобы она занимала логический размер кнопки.</summary>
        private static BitmapSource WithDpi(BitmapSource source, double dpi)
        {
            // Converting to Bgra32 fixes four bytes per pixel, which makes the stride exactly
            // width × 4.
            var converted = new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0);
            var stride = converted.PixelWidth * 4;
            var pixels = new byte[stride * converted.PixelHeight];
            converted.CopyPixels(pixels, stride, 0);

            var result = BitmapSource.Create(converted.PixelWidth, converted.PixelHeight, dpi, dpi,
                PixelFormats.Bgra32, null, pixels, stride);
            // Freezing makes the bitmap read-only so it can be shared across threads.
            result.Freeze();
            return result;
        }

        private static double ReadScale()
        {
            // Масштаб экрана: горизонтальный DPI, делённый на 96.
            try
            {
                var dc = GetDC(IntPtr.Zero);
                try
                {
                    var dpi = GetDeviceCaps(dc, LogPixelsX);
                    // For example, 120 DPI gives a scale of 1.25; a non-positive reading falls
                    // back to 1.
                    return dpi > 0 ? dpi / 96d : 1d;
                }
                finally
                {
                    ReleaseDC(IntPtr.Zero, dc);
                }
            }
            catch
            {
                return 1d;
            }
        }
    }
}
