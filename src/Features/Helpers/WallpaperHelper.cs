using System.Runtime.InteropServices;

namespace GarmeNix.Features.Helpers
{
    public static class WallpaperHelper
    {
        private const int SPI_SETDESKWALLPAPER = 0x0014;
        private const int SPIF_UPDATEINIFILE = 0x01;
        private const int SPIF_SENDCHANGE = 0x02;

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern bool SystemParametersInfo(int uiAction, int uiParam, string pvParam, int fWinIni);

        /// <summary>
        /// Returns whether Windows took the wallpaper; false when the call itself throws.
        /// </summary>
        public static bool SetStaticWallpaper(string path)
        {
            try
            {
                return SystemParametersInfo(SPI_SETDESKWALLPAPER, 0, path, SPIF_UPDATEINIFILE | SPIF_SENDCHANGE);
            }
            catch
            {
                return false;
            }
        }
    }
}
