/*
 * Computes a size that keeps the aspect ratio and makes the longer side equal its target; images
 * smaller than the target are scaled up.
 */
using System.Windows;

namespace SybeVo.Helper
{
    public class PictureHelper
    {
        public static Size GetResize(int pixelWidth, int pixelHeight, int targetWidth, int targetHeight)
        {
            // Landscape images scale by width, so 1000x500 with a target of 175 gives 175x87.5;
            // square images take the height branch.
            if (pixelWidth > pixelHeight)
            {
                var mag = (double)pixelWidth / targetWidth;
                return new Size(pixelWidth / mag, pixelHeight / mag);
            }
            else
            {
                var mag = (double)pixelHeight / targetHeight;
                return new Size(pixelWidth / mag, pixelHeight / mag);
            }
        }
    }

}
