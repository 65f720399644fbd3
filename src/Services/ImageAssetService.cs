using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace TSentinelVault.Services;

/// <summary>Turns stored base64 images into WPF images and files into stored thumbnails.</summary>
public static class ImageAssetService
{
    public static ImageSource? FromBase64(string? base64)
        => string.IsNullOrWhiteSpace(base64) ? null : FromBytes(Convert.FromBase64String(base64));

    public static ImageSource? FromBytes(byte[] bytes)
    {
        try
        {
            var image = new BitmapImage();
            image.BeginInit();
            // OnLoad decodes now, so the stream can go and the frozen image can be shared.
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.StreamSource = new MemoryStream(bytes);
            image.EndInit();
            image.Freeze();
            return image;
        }
        // Bytes that are not an image (an ad feed's error page, a damaged index entry) show no
        // image instead of failing the window.
        catch { return null; }
    }

    public static string CreateThumbnailBase64(string path, int maxSize)
    {
        BitmapSource source;
        try { source = BitmapFrame.Create(new Uri(Path.GetFullPath(path)), BitmapCreateOptions.None, BitmapCacheOption.OnLoad); }
        catch (Exception ex) { throw new InvalidDataException("ไม่สามารถอ่านไฟล์ภาพนี้ได้", ex); }
        // Only shrinks: a small picture is stored at its own size.
        var scale = Math.Min(1.0, maxSize / (double)Math.Max(source.PixelWidth, source.PixelHeight));
        if (scale < 1.0) source = new TransformedBitmap(source, new ScaleTransform(scale, scale));
        return ToBase64Jpeg(source);
    }

    /// <summary>JPEG keeps the thumbnails small, since they live inside the encrypted index.</summary>
    internal static string ToBase64Jpeg(BitmapSource source)
    {
        var encoder = new JpegBitmapEncoder { QualityLevel = 85 };
        encoder.Frames.Add(BitmapFrame.Create(source));
        using var output = new MemoryStream();
        encoder.Save(output);
        return Convert.ToBase64String(output.ToArray());
    }
}
