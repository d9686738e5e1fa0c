using System.Drawing;
using System.Windows.Forms;

namespace GarmeNix.Features.Helpers
{
    public static class ResolutionHelper
    {
        /// <summary>
        /// Width and height of the primary screen in pixels.
        /// </summary>
        public static (int, int) GetPhysicalResolution()
        {
            var bounds = Screen.PrimaryScreen.Bounds;
            return (bounds.Width, bounds.Height);
        }

        /// <summary>
        /// Display scaling as a factor, e.g. 1.25 for 120 DPI.
        /// </summary>
        public static double GetScalingFactor()
        {
            using (var g = Graphics.FromHwnd(System.IntPtr.Zero))
            {
                return g.DpiX / 96.0;
            }
        }
    }
}
