/*
 * Fits an image inside a size limit and re-encodes it as JPEG in memory. The width and height from
 * the sizing step feed the encoding step.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

/// <summary>
/// 圖檔處理
/// </summary>
public static class FileManager
{
    /// <summary>放得進 nMaxSide 的寬高，保持比例，不放大</summary>
    public static void GetImgWidthHeight(ref Image image, int nMaxSide, ref int nWidth, ref int nHeight)
    {
        // 4000x3000 with nMaxSide 800 gives scale 0.2 and 800x600. 400x300 gives min(1, 2) = 1 and
        // stays 400x300.
        double dScale = Math.Min(1.0, (double)nMaxSide / Math.Max(image.Width, image.Height));
        // Max(1, ...) keeps a thin side from rounding to 0: 1000x1 with a limit of 100 gives
        // 100x1.
        nWidth = Math.Max(1, (int)Math.Round(image.Width * dScale));
        nHeight = Math.Max(1, (int)Math.Round(image.Height * dScale));
    }

    /// <summary>縮成 nWidth x nHeight 的 JPEG (品質 nQuality)</summary>
    public static MemoryStream compressImage(ref Image image, int nWidth, int nHeight, long nQuality)
    {
        MemoryStream ms = new MemoryStream();
        using (Bitmap bitmap = new Bitmap(nWidth, nHeight))
        {
            using (Graphics g = Graphics.FromImage(bitmap))
            {
                // White shows through any transparent area, since JPEG keeps no alpha.
                g.Clear(Color.White);
                g.DrawImage(image, 0, 0, nWidth, nHeight);
            }
            ImageCodecInfo jpeg = Array.Find(ImageCodecInfo.GetImageEncoders(), codec => codec.FormatID == ImageFormat.Jpeg.Guid);
            EncoderParameters aParams = new EncoderParameters(1);
            aParams.Param[0] = new EncoderParameter(Encoder.Quality, nQuality);
            bitmap.Save(ms, jpeg, aParams);
        }
        // The stream is returned without seeking back to its start.
        return ms;
    }
}
