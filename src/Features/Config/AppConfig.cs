/*
 * Default settings for the Nexus, Rainmeter and wallpaper installers, one section object per tool.
 * Every property has an initializer, so a newly constructed AppConfig is complete without a
 * loading step. The installers read their own section through Config. They join a section's Dir
 * with a file name and pass the result to ResolvePath. The absolute D:, C: and %LOCALAPPDATA%
 * paths are used as written.
 */
using System.Collections.Generic;

namespace GarmeNix.Features.Config
{
    public class AppConfig
    {
        public NexusSection Nexus { get; set; } = new NexusSection();
        public RainmeterSection Rainmeter { get; set; } = new RainmeterSection();
        public WallpaperSection Wallpaper { get; set; } = new WallpaperSection();
    }

    public class NexusSection
    {
        public string Dir { get; set; } = "01_Nexus";
        public string Installer { get; set; } = "Nexus.exe";
        public string RegFile { get; set; } = "nexus_config.reg";
        public string ThemesZip { get; set; } = "nexus_themes.zip";
        public string ThemesDest { get; set; } = @"D:\桌面美化\Themes";
        public List<string> InstallPaths { get; set; } = new List<string>
        {
            @"D:\桌面美化\Winstep\Nexus.exe",
            @"C:\Program Files (x86)\Winstep\Nexus.exe",
            @"C:\Program Files\Winstep\Nexus.exe",
        };
        public int InstallTimeout { get; set; } = 180;
        public string TargetDir { get; set; } = @"D:\桌面美化\Winstep";
    }

    /// <summary>
    /// Rainmeter皮肤坐标（占屏幕宽高的比例）
    /// </summary>
    public class SkinPosition
    {
        /// <summary>
        /// Fraction of the screen width. RainmeterInstaller multiplies it by the physical pixel
        /// width and divides by the display scaling to get WindowX. YRatio is handled the same way
        /// with the height.
        /// </summary>
        public double XRatio { get; set; }
        public double YRatio { get; set; }

        public SkinPosition() { }
        public SkinPosition(double x, double y) { XRatio = x; YRatio = y; }
    }

    /// <summary>
    /// SkinPositions keys contain a backslash, which is how RainmeterInstaller tells skin sections
    /// apart from other ini sections. Keys are matched against ini section names without regard to
    /// case.
    /// </summary>
    public class RainmeterSection
    {
        public string Dir { get; set; } = "02_Rainmeter";
        public string PortableZip { get; set; } = "rainmeter_portable.zip";
        public string SkinsZip { get; set; } = "rainmeter_skins.zip";
        public int InstallTimeout { get; set; } = 120;
        public string InstallDir { get; set; } = @"D:\桌面美化\Rainmeter";

        /// <summary>
        /// 各皮肤的窗口坐标；未列出的皮肤将被关闭
        /// 格式: 简约桌面\皮肤名 → (XRatio, YRatio)
        /// </summary>
        public Dictionary<string, SkinPosition> SkinPositions { get; set; } = new Dictionary<string, SkinPosition>
        {
            ["简约桌面\\Visualizer"]         = new SkinPosition(0.2051, 0.5208),
            ["简约桌面\\倒影时间"]           = new SkinPosition(0.3047, 0.5486),
            ["简约桌面\\Real'sToy"]          = new SkinPosition(0.4711, 0.3854),
        };
    }

    public class WallpaperSection
    {
        public string Dir { get; set; } = "03_壁纸";
        public string Installer { get; set; } = "LiveWallpaper.exe";
        public string StaticDir { get; set; } = "静态壁纸";
        /// <summary>
        /// Seconds: WallpaperInstaller multiplies the value by 1000 for WaitForExit, so 180 allows
        /// three minutes.
        /// </summary>
        public int InstallTimeout { get; set; } = 180;
        /// <summary>
        /// Folder name looked for at the root of D: first, then at the root of every ready drive.
        /// </summary>
        public string SaveDirName { get; set; } = "LiveWallpaper";
        /// <summary>
        /// Passed to FindWindowW as the window name, so it must equal the window title exactly.
        /// </summary>
        public string WindowTitle { get; set; } = "巨应壁纸3-测试版";
        public string InstallDir { get; set; } = @"D:\桌面美化\LiveWallpaper";
        /// <summary>
        /// Tried in order after environment variables such as %LOCALAPPDATA% are expanded. The
        /// first file that exists is used, both to detect an existing install and to find the
        /// program after installing.
        /// </summary>
        public List<string> ExeCandidates { get; set; } = new List<string>
        {
            @"D:\桌面美化\LiveWallpaper\LiveWallpaper3.exe",
            @"D:\桌面美化\LiveWallpaper\LiveWallpaper.exe",
            @"%LOCALAPPDATA%\Programs\LiveWallpaper3\LiveWallpaper3.exe",
            @"%LOCALAPPDATA%\Programs\LiveWallpaper\LiveWallpaper.exe",
            @"C:\Program Files\LiveWallpaper3\LiveWallpaper3.exe",
            @"C:\Program Files (x86)\LiveWallpaper3\LiveWallpaper3.exe",
        };
    }
}
