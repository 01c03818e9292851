/*
 * Scales an image file so that its longer side is at most 120 pixels, keeping the aspect ratio;
 * smaller images keep their size. Data that does not decode as an image gives null. Other
 * exceptions, such as a missing file, propagate to the caller.
 */
using System.Drawing;
using System.IO;

namespace ZenteVik
{
    /// <summary>
    /// Makes the thumbnail of an image file. Files that are not images give null.
    /// </summary>
    public class ThumbnailCreator
    {
        private const int ThumbnailSize = 120;

        public Bitmap GetThumbnail(string sFilePath)
        {
            try
            {
                using (FileStream oStream = File.OpenRead(sFilePath))
                using (Image oImage = Image.FromStream(oStream))
                {
                    // For 600x400, 120/600 = 0.2 gives 120x80. For 80x50 the ratio is 1.5, so the
                    // minimum keeps 1.0 and the size is unchanged.
                    double dScale = System.Math.Min(1.0, (double)ThumbnailSize / System.Math.Max(oImage.Width, oImage.Height));
                    // The new Bitmap is drawn before the stream and image are disposed, and the
                    // caller owns it. Each side is at least 1 pixel: 1000x5 scales by 0.12 to
                    // 120x0.6, which truncates to 0 and becomes 1.
                    return new Bitmap(oImage, System.Math.Max(1, (int)(oImage.Width * dScale)), System.Math.Max(1, (int)(oImage.Height * dScale)));
                }
            }
            catch (System.ArgumentException)
            {
                return null;
            }
        }
    }
}
