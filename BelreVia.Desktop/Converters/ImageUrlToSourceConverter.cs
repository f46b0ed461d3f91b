/*
 * Turns a bound image string into a WPF BitmapImage, or into null so that nothing is shown. A
 * base64 data URI is decoded in memory, and any other string is loaded as a relative or absolute
 * URI. Every failure, including bad base64 or an unreadable image, is written to the debug output
 * and returns null instead of breaking the binding.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Windows.Data;
using System.Windows.Media.Imaging;

namespace BelreVia.Desktop.Converters;

public class ImageUrlToSourceConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is not string imageUrl || string.IsNullOrWhiteSpace(imageUrl))
        {
            return null;
        }

        try
        {
            if (imageUrl.StartsWith("data:image/", StringComparison.OrdinalIgnoreCase))
            {
                // The header is everything before the first comma, so for
                // "data:image/png;base64,..." the header is "data:image/png;base64" and the
                // payload is everything after that comma.
                var commaIndex = imageUrl.IndexOf(',', StringComparison.Ordinal);
                if (commaIndex < 0)
                {
                    Debug.WriteLine("BelreVia product image skipped: malformed data URI.");
                    return null;
                }

                var header = imageUrl[..commaIndex];
                if (!header.Contains(";base64", StringComparison.OrdinalIgnoreCase))
                {
                    Debug.WriteLine("BelreVia product image skipped: data URI is not base64.");
                    return null;
                }

                var base64 = imageUrl[(commaIndex + 1)..].Trim();
                if (string.IsNullOrWhiteSpace(base64))
                {
                    return null;
                }

                // Invalid base64 throws here, and the catch below turns that into null.
                var bytes = System.Convert.FromBase64String(base64);
                if (bytes.Length == 0)
                {
                    return null;
                }

                using var stream = new MemoryStream(bytes);
                var dataBitmap = new BitmapImage();
                dataBitmap.BeginInit();
                // OnLoad makes EndInit read the whole stream, so the using can dispose the stream,
                // and the frozen bitmap can then be used from other threads.
                dataBitmap.CacheOption = BitmapCacheOption.OnLoad;
                dataBitmap.StreamSource = stream;
                dataBitmap.EndInit();
                dataBitmap.Freeze();
                return dataBitmap;
            }

            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.UriSource = new Uri(imageUrl, UriKind.RelativeOrAbsolute);
            bitmap.EndInit();
            // A web link is still downloading here and cannot be frozen yet; it is shown once loaded.
            if (bitmap.CanFreeze)
                bitmap.Freeze();
            return bitmap;
        }
        catch (Exception exception)
        {
            Debug.WriteLine($"BelreVia product image skipped: {exception.Message}");
            return null;
        }
    }

    /// <summary>
    /// The binding is one-way; edits never flow back to the source.
    /// </summary>
    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        return Binding.DoNothing;
    }
}
