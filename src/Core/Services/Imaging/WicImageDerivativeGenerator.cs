using System;
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Brilalin.LordaZo.Core.Services.Interfaces;

namespace Brilalin.LordaZo.Core.Services.Imaging;

/// <summary>
/// Decodes an image at a bounded pixel width and re-encodes it as JPEG, or as PNG when it has
/// visible transparency.
///
/// The width bound is applied at decode (<see cref="BitmapImage.DecodePixelWidth"/>), so the full-size
/// bitmap is never kept.
/// </summary>
public class WicImageDerivativeGenerator : IImageDerivativeGenerator
{
    public ImageDerivative? TryCreate(byte[] sourceBytes, int maxWidth)
    {
        if (sourceBytes == null || sourceBytes.Length == 0) return null;

        // A factory rather than one stream lets TryCreateCore open the bytes twice, once to probe
        // and once to decode.
        return TryCreateCore(() => new MemoryStream(sourceBytes, writable: false), maxWidth);
    }

    public ImageDerivative? TryCreateFromFile(string sourcePath, int maxWidth)
    {
        // A blank or missing path returns null without attempting a read.
        if (string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath)) return null;

        try
        {
            var bytes = File.ReadAllBytes(sourcePath);

            return TryCreate(bytes, maxWidth);
        }
        catch (Exception)
        {
            return null;
        }
    }

    private static ImageDerivative? TryCreateCore(Func<Stream> openStream, int maxWidth)
    {
        try
        {
            int sourceWidth;
            bool sourceHasAlpha;

            // Read the source size without decoding pixels at all.
            using (var probe = openStream())
            {
                // DelayCreation with no caching reads only header metadata, so width and format
                // are learned without a full decode.
                var decoder = BitmapDecoder.Create(
                    probe,
                    BitmapCreateOptions.DelayCreation,
                    BitmapCacheOption.None);

                if (decoder.Frames.Count == 0) return null;

                var frame = decoder.Frames[0];
                sourceWidth = frame.PixelWidth;
                sourceHasAlpha = FormatCarriesAlpha(frame.Format);

                // A zero-size frame is rejected before a BitmapImage is built from it.
                if (sourceWidth <= 0 || frame.PixelHeight <= 0) return null;
            }

            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            // OnLoad decodes fully before EndInit returns, so disposing the stream right after is
            // allowed.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            // DecodePixelWidth alone keeps the aspect ratio; e.g. 4032×3024 decoded at 480 comes
            // out 480×360.
            if (sourceWidth > maxWidth) bitmap.DecodePixelWidth = maxWidth;
            using (var decodeStream = openStream())
            {
                bitmap.StreamSource = decodeStream;
                bitmap.EndInit();
            }
            // Freezing makes the bitmap immutable and usable off the thread that created it.
            bitmap.Freeze();

            // The pixel scan only runs when the format could carry alpha, sparing the extra pass
            // for plain RGB sources.
            var keepAlpha = sourceHasAlpha && HasVisibleTransparency(bitmap);
            BitmapEncoder encoder;
            string extension;

            if (keepAlpha)
            {
                encoder = new PngBitmapEncoder();
                extension = ".png";
                encoder.Frames.Add(BitmapFrame.Create(bitmap));
            }
            else
            {
                encoder = new JpegBitmapEncoder { QualityLevel = ImageCacheLayout.JpegQuality };
                extension = ".jpg";

                // JPEG has no alpha channel, so flatten to Bgr24 before encoding.
                var flattened = new FormatConvertedBitmap(bitmap, PixelFormats.Bgr24, null, 0);
                flattened.Freeze();
                encoder.Frames.Add(BitmapFrame.Create(flattened));
            }

            using var output = new MemoryStream();
            encoder.Save(output);

            // Width and height come from the decoded bitmap, so they report the bounded size, not
            // the source's.
            return new ImageDerivative(output.ToArray(), extension, bitmap.PixelWidth, bitmap.PixelHeight);
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// Whether the pixel format can represent transparency at all. Indexed formats are accepted as
    /// alpha-capable because their palette may carry it; the visibility scan below settles the actual
    /// pixels before the derivative picks a container.
    private static bool FormatCarriesAlpha(PixelFormat format)
        => format == PixelFormats.Bgra32
           || format == PixelFormats.Pbgra32
           || format == PixelFormats.Prgba64
           || format == PixelFormats.Rgba64
           || format == PixelFormats.Rgba128Float
           || format == PixelFormats.Prgba128Float
           || format == PixelFormats.Indexed8
           || format == PixelFormats.Indexed4
           || format == PixelFormats.Indexed2
           || format == PixelFormats.Indexed1;

    /// An alpha-capable format is not proof of transparency: an image whose alpha is 255 everywhere
    /// would otherwise stay PNG forever. Convert to BGRA32, then scan for an alpha byte below 255.
    /// Adds one pass over an already bounded bitmap; a failed read keeps the transparency-safe choice.
    private static bool HasVisibleTransparency(BitmapSource bitmap)
    {
        try
        {
            var converted = new FormatConvertedBitmap(bitmap, PixelFormats.Bgra32, null, 0);
            converted.Freeze();

            // Four bytes per pixel in Bgra32, so the alpha byte is every fourth byte starting at
            // offset 3.
            var stride = converted.PixelWidth * 4;
            var pixels = new byte[stride * converted.PixelHeight];
            converted.CopyPixels(pixels, stride, 0);

            for (var offset = 3; offset < pixels.Length; offset += 4)
                if (pixels[offset] != 255) return true;

            return false;
        }
        catch
        {
            // On a failed read, transparency is assumed so the PNG path keeps it rather than
            // flattening it.
            return true;
        }
    }
}
