/*
 * Turns raw image bytes into a small JPEG preview using the WPF imaging stack. Input is rejected
 * early when it is empty, above the size limit, undecodable, frameless or too large in pixels.
 * Only the first frame is used. It is scaled so its longest side fits each step of a shrinking
 * size ladder, then re-encoded until one result fits the output budget. Every failure surfaces as
 * InvalidDataException.
 */
using System;
using System.IO;
using System.Windows.Media.Imaging;

namespace CodexHud.Wpf
{
    public static class NativePreviewEncoder
    {
        private const int MaximumInputBytes = 20 * 1024 * 1024;
        private const int MaximumPixels = 40 * 1000 * 1000;
        private const int MaximumOutputBytes = 512 * 1024;

        public static byte[] Encode(byte[] source)
        {
            if (source == null || source.Length == 0) throw new InvalidDataException("图片内容为空");
            if (source.Length > MaximumInputBytes) throw new InvalidDataException("图片超过 20 MB 预览限制");
            using (var input = new MemoryStream(source, writable: false))
            {
                BitmapDecoder decoder;
                try { decoder = BitmapDecoder.Create(input, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.Default); }
                catch (Exception ex) { throw new InvalidDataException("系统不支持此图片格式", ex); }
                if (decoder.Frames.Count == 0) throw new InvalidDataException("图片没有可显示的帧");
                var firstFrame = decoder.Frames[0];
                var originalWidth = firstFrame.PixelWidth;
                var originalHeight = firstFrame.PixelHeight;
                // The long cast keeps the product from overflowing int, e.g. 50000 × 50000 = 2.5
                // billion.
                if (originalWidth < 1 || originalHeight < 1 || (long)originalWidth * originalHeight > MaximumPixels)
                    throw new InvalidDataException("图片尺寸超过预览限制");
                foreach (var limit in new[] { 1024, 768, 512 })
                {
                    // 4000×3000 at limit 1024 gives scale 0.256, so 1024×768; images already
                    // within the limit keep scale 1.0.
                    var scale = Math.Min(1.0, limit / (double)Math.Max(originalWidth, originalHeight));
                    // Max(1, …) stops very thin images collapsing to zero, e.g. 5000×1 at 1024
                    // rounds 0.2 up to 1.
                    var targetWidth = Math.Max(1, (int)Math.Round(originalWidth * scale));
                    var targetHeight = Math.Max(1, (int)Math.Round(originalHeight * scale));
                    BitmapSource resized = firstFrame;
                    if (targetWidth != originalWidth || targetHeight != originalHeight)
                        resized = new TransformedBitmap(firstFrame, new System.Windows.Media.ScaleTransform(targetWidth / (double)originalWidth, targetHeight / (double)originalHeight));
                    // Bgr32 has no alpha channel, so transparency is discarded before JPEG
                    // encoding.
                    var bgrBitmap = new FormatConvertedBitmap(resized, System.Windows.Media.PixelFormats.Bgr32, null, 0);
                    bgrBitmap.Freeze();
                    using (var output = new MemoryStream())
                    {
                        var jpeg = new JpegBitmapEncoder { QualityLevel = 82 };
                        jpeg.Frames.Add(BitmapFrame.Create(bgrBitmap));
                        jpeg.Save(output);
                        // The first size that fits is returned; smaller limits are tried only when
                        // this output is too large.
                        if (output.Length <= MaximumOutputBytes) return output.ToArray();
                    }
                }
            }
            // Reached only when even the 512-pixel version exceeds the output limit.
            throw new InvalidDataException("图片压缩后仍超过预览限制");
        }
    }
}
