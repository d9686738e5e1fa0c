using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using GarmeNix.Features.Config;
using GarmeNix.Features.Core;
using GarmeNix.Features.Helpers;
using Microsoft.Win32;
using Xunit;

/// <summary>
/// The installers' fixed Windows paths are single names in the working directory under Mono, so
/// each test runs in its own temporary working directory.
/// </summary>
public class InstallerTests : IDisposable
{
    private readonly string _oldDir = Environment.CurrentDirectory;
    private const string RunKey = @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Run";

    public InstallerTests() => Environment.CurrentDirectory = Ui.TempDir();

    public void Dispose() => Environment.CurrentDirectory = _oldDir;

    /// <summary>Runs an installer on a pool thread, as BeautyDeployForm does.</summary>
    private static bool Install(InstallerBase installer) => Task.Run(() => installer.InstallAsync()).Result;

    [Fact]
    public void Deploy_with_all_three_installed_succeeds_and_gathers_desktop_files()
    {
        foreach (var exe in new[] { @"D:\桌面美化\Winstep\Nexus.exe", @"D:\桌面美化\Rainmeter\Rainmeter.exe", @"D:\桌面美化\LiveWallpaper\LiveWallpaper3.exe" })
            File.WriteAllText(exe, "");
        string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "桌面美化");
        File.Copy("/bin/sleep", "Rainmeter");
        var rainmeter = Process.Start(Path.GetFullPath("Rainmeter"), "60");
        using (var server = new Server())
        {
            server.Add("通用/捷熊桌面美化使用说明.txt", "说明");
            var (form, _) = DeployTests.Window(server, Ui.SignIn("pw"));
            string log = DeployTests.Deploy(form);
            Assert.Contains("部署结束：3/3 成功", log);
            Assert.Equal("部署完成", Ui.Field<Button>(form, "_btnStart").Text);
            Assert.All(Ui.Field<Label[]>(form, "_statusLabels"), l => Assert.Equal("● ✓ 完成", l.Text));
            Assert.True(File.Exists(Path.Combine(folder, "Rainmeter 雨滴.url")));
            Assert.Equal("说明", File.ReadAllText(Path.Combine(folder, "捷熊桌面美化使用说明.txt")));
            form.Close();
        }
        rainmeter.Kill();
        Directory.Delete(folder, true);
    }

    [Fact]
    public void Taskbar_button_writes_the_four_explorer_values()
    {
        using (var server = new Server())
        {
            var (form, _) = DeployTests.Window(server, null);
            Ui.Click(Ui.Field<Button>(form, "_btnTaskbar"));
            string key = @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\";
            Assert.Equal(1, Registry.GetValue(key + @"Explorer\Advanced", "TaskbarAl", null));
            Assert.Equal(0, Registry.GetValue(key + @"Explorer\Advanced", "ShowTaskViewButton", null));
            Assert.Equal(0, Registry.GetValue(key + "Search", "SearchboxTaskbarMode", null));
            Assert.Equal(1, Registry.GetValue(key + @"Themes\Personalize", "EnableTransparency", null));
            Ui.Pump(() => true);
            Assert.Contains("✓ 任务栏美化完成（重启 Explorer 生效）", Ui.Field<TextBox>(form, "_txtLog").Text);
            form.Close();
        }
    }

    [Fact]
    public void Toggle_ends_a_running_Nexus_and_the_button_follows()
    {
        File.Copy("/bin/sleep", "Nexus");
        var nexus = Process.Start(Path.GetFullPath("Nexus"), "30");
        try
        {
            using (var server = new Server())
            {
                var (form, _) = DeployTests.Window(server, null);
                var toggle = Ui.Field<Button>(form, "_btnToggleBeauty");
                Assert.Equal("关闭美化", toggle.Text);
                Ui.Click(toggle);
                Assert.True(nexus.WaitForExit(5000));
                Assert.Equal("开启美化", toggle.Text);
                form.Close();
            }
        }
        finally
        {
            if (!nexus.HasExited) nexus.Kill();
        }
    }

    [Fact]
    public void Nexus_installed_missing_installer_and_timeout_branches()
    {
        var log = new StringBuilder();
        var config = new AppConfig();
        string baseDir = Ui.TempDir();
        var installer = new NexusInstaller(config, baseDir, m => log.AppendLine(m));

        Assert.False(Install(installer));
        Assert.Contains("[Nexus] 安装包不存在", log.ToString());

        Directory.CreateDirectory(Path.Combine(baseDir, "01_Nexus"));
        File.WriteAllText(Path.Combine(baseDir, "01_Nexus", "Nexus.exe"), "#!/bin/sh\nsleep 10\n");
        Ui.Sh($"chmod +x '{baseDir}/01_Nexus/Nexus.exe'");
        config.Nexus.InstallTimeout = 1;
        Assert.False(Install(installer));
        Assert.Contains("[Nexus] 安装超时", log.ToString());

        File.WriteAllText(@"D:\桌面美化\Winstep\Nexus.exe", "");
        Assert.True(Install(installer));
        Assert.Contains("[Nexus] 检测到 Nexus 已安装，跳过安装流程", log.ToString());
    }

    [Fact]
    public void Rainmeter_fresh_install_unpacks_over_old_files_rewrites_ini_and_writes_run_key()
    {
        string baseDir = Ui.TempDir(), zip = Path.Combine(baseDir, "02_Rainmeter", "rainmeter_portable.zip");
        Directory.CreateDirectory(Path.GetDirectoryName(zip));
        using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
        {
            foreach (var name in new[] { "Rainmeter.exe", "Skins/old.txt" })
                using (var writer = new StreamWriter(archive.CreateEntry(name).Open())) writer.Write("new");
        }
        Directory.CreateDirectory(@"D:\桌面美化\Rainmeter/Skins");
        File.WriteAllText(@"D:\桌面美化\Rainmeter/Skins/old.txt", "old old");

        string ini = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Rainmeter", "Rainmeter.ini");
        Directory.CreateDirectory(Path.GetDirectoryName(ini));
        var utf16 = new UnicodeEncoding(false, true);
        File.WriteAllLines(ini, new[] { "[Rainmeter]", "Language=1033", "[Other\\Clock]", "Active=1", "[简约桌面\\Visualizer]", "Active=0", "WindowX=5" }, utf16);

        // Once the install has begun, a link lets its first fixed path meet the unpacked exe.
        Assert.False(Install(new RainmeterInstaller(new AppConfig(), baseDir, m =>
        {
            if (m.Contains("解压 Rainmeter 便携版"))
                Ui.Sh(@"ln -s 'D:\桌面美化\Rainmeter/Rainmeter.exe' 'D:\桌面美化\Rainmeter\Rainmeter.exe'");
        })));

        Assert.Equal("new", File.ReadAllText(@"D:\桌面美化\Rainmeter/Skins/old.txt"));
        Assert.Equal(new byte[] { 0xFF, 0xFE }, File.ReadAllBytes(ini).Take(2));
        string text = File.ReadAllText(ini, utf16).Replace(Environment.NewLine, "\r\n");
        var (w, h) = ResolutionHelper.GetPhysicalResolution();
        int x = (int)(w * 0.2051 / ResolutionHelper.GetScalingFactor());
        Assert.Contains("[Rainmeter]\r\nLanguage=2052", text);
        Assert.Contains("[Other\\Clock]\r\nActive=0", text);
        Assert.Contains($"[简约桌面\\Visualizer]\r\nActive=1\r\nWindowX={x}", text);
        Assert.Contains("[简约桌面\\倒影时间]", text);
        Assert.Contains("[简约桌面\\Real'sToy]", text);
        Assert.Equal("\"D:\\桌面美化\\Rainmeter\\Rainmeter.exe\"", Registry.GetValue(RunKey, "Rainmeter", null));
        File.Delete(ini);
    }

    [Fact]
    public void Wallpaper_fresh_install_merges_both_settings_files_then_counts_as_installed()
    {
        string baseDir = Ui.TempDir(), setup = Path.Combine(baseDir, "03_壁纸", "LiveWallpaper.exe");
        Directory.CreateDirectory(Path.GetDirectoryName(setup));
        File.WriteAllText(setup, "#!/bin/sh\ntouch 'D:\\桌面美化\\LiveWallpaper\\LiveWallpaper3.exe'\n");
        Ui.Sh($"chmod +x '{setup}'");
        string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        string user = Path.Combine(local, "LiveWallpaper", "Config", "userSetting.json");
        string general = Path.Combine(local, "LiveWallpaper3", "Client.Apps.Configs.General.json");
        Directory.CreateDirectory(Path.GetDirectoryName(user));
        Directory.CreateDirectory(Path.GetDirectoryName(general));
        File.WriteAllText(user, "{\"General\":{\"Theme\":\"dark\"},\"Other\":1}");
        File.WriteAllText(general, "{\"currentLan\":\"en\",\"autoStart\":false}");

        var log = new StringBuilder();
        var installer = new WallpaperInstaller(new AppConfig(), baseDir, m => log.AppendLine(m));
        // Under Mono the run stops at the user32 window lookup, after both files are written.
        Assert.Throws<AggregateException>(() => Install(installer));

        string merged = File.ReadAllText(user).Replace(" ", "").Replace("\n", "");
        Assert.Contains("\"Theme\":\"dark\",\"StartWithSystem\":true", merged);
        Assert.Contains("\"Other\":1", merged);
        // No "D:\" folder here, so no D drive: the save folder goes to the first ready drive.
        Assert.Contains("\"WallpaperSaveDir\":\"/LiveWallpaper\"", merged);
        merged = File.ReadAllText(general).Replace(" ", "").Replace("\n", "");
        Assert.Equal("{\"autoStart\":true,\"hideWindow\":true,\"currentLan\":\"en\"}", merged);

        Assert.True(Install(installer));
        Assert.Contains("[巨应壁纸] 检测到 巨应壁纸 已安装，跳过安装流程", log.ToString());
        File.Delete(user);
        File.Delete(general);
        Directory.Delete("/LiveWallpaper", true);
    }
}
