/*
 * Silently installs the wallpaper program and copies static images into a wallpaper folder,
 * setting one of them at random as the desktop background. It then enables start with Windows
 * through two JSON settings files and a Run registry key, and minimizes the program window.
 * InstallAsync launches the program before any settings are written; the 8 s wait and the polling
 * in ConfigureUserSettingJson give it time to create its files. FindWallpaperExe and
 * FindWallpaperDir do the lookups, and FormatJson indents the serializer's single-line output
 * before each file is saved. Once the exe has been found, no later step returns false.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using GarmeNix.Features.Config;
using GarmeNix.Features.Helpers;

namespace GarmeNix.Features.Core
{
    /// <summary>
    /// 巨应壁纸安装器（C#重构版）
    /// </summary>
    public class WallpaperInstaller : InstallerBase
    {
        public WallpaperInstaller(AppConfig config, string baseDir, Action<string> log) 
            : base(config, baseDir, log) { }

        public override string Name => "巨应壁纸";

        /// <summary>
        /// The wide-character entry point lets the Chinese window title pass unchanged.
        /// </summary>
        [DllImport("user32.dll", EntryPoint = "FindWindowW", CharSet = CharSet.Unicode)]
        private static extern IntPtr FindWindowW(string lpClassName, string lpWindowName);

        [DllImport("user32.dll")]
        private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        /// <summary>
        /// An exe at any candidate path counts as installed. The method then returns true without
        /// launching or configuring anything.
        /// </summary>
        public override async Task<bool> InstallAsync()
        {
            var cfg = Config.Wallpaper;
            
            // 检测是否已安装
            string existingExe = FindWallpaperExe(cfg.ExeCandidates);
            if (existingExe != null)
            {
                LogMsg("检测到 巨应壁纸 已安装，跳过安装流程");
                return true;
            }
            
            string installerPath = ResolvePath(Path.Combine(cfg.Dir, cfg.Installer));
            string staticSrcDir = ResolvePath(Path.Combine(cfg.Dir, cfg.StaticDir));

            if (!File.Exists(installerPath))
            {
                LogMsg("安装包不存在");
                return false;
            }

            // 1. 静默安装
            LogMsg("开始静默安装...");
            var psi = new System.Diagnostics.ProcessStartInfo
            {
                FileName = installerPath,
                Arguments = $"/VERYSILENT /NORESTART /SP- /SUPPRESSMSGBOXES /DIR=\"{(cfg.InstallDir ?? "").Replace("\"", "")}\"",
                UseShellExecute = false,
                CreateNoWindow = true,
            };

            using (var proc = System.Diagnostics.Process.Start(psi))
            {
                // Process.Start can return null, which is treated as a failed install.
                if (proc == null)
                {
                    LogMsg("无法启动安装程序");
                    return false;
                }

                LogMsg("等待壁纸安装完成...");
                // With 180 s the wait is 180000 ms. On timeout the installer is killed, any kill
                // error is ignored, and the install fails.
                if (!proc.WaitForExit(cfg.InstallTimeout * 1000))
                {
                    try { proc.Kill(); } catch { }
                    LogMsg("安装超时");
                    return false;
                }

                // The exit code is only logged; success is judged by finding the exe afterwards.
                LogMsg($"安装完成，返回码: {proc.ExitCode}");
            }

            await Task.Delay(3000);

            // 2. 查找壁纸exe
            string exePath = FindWallpaperExe(cfg.ExeCandidates);
            if (exePath == null)
            {
                LogMsg("未找到壁纸exe");
                return false;
            }

            LogMsg($"壁纸程序: {exePath}");

            // 3. 先启动壁纸程序（以便创建配置文件）
            LogMsg("启动巨应壁纸...");
            try
            {
                // A start failure is logged and the remaining steps still run.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = exePath,
                    UseShellExecute = true,
                });
            }
            catch (Exception ex)
            {
                LogMsg($"启动壁纸失败: {ex.Message}");
            }

            // Eight seconds for the program to start and create its configuration files before
            // they are edited.
            await Task.Delay(8000);

            // 4. 自动检测壁纸保存目录（D盘根目录 → 其他盘根目录 → 创建）
            string tempDir = FindWallpaperDir(cfg.SaveDirName);
            if (tempDir == null)
            {
                LogMsg("未找到壁纸目录，在D盘创建...");
                // Used only when no drive has a folder named SaveDirName. This hard-coded name
                // ignores SaveDirName; without a D drive it goes to the first ready drive.
                tempDir = Directory.Exists(@"D:\") ? @"D:\LiveWallpaper" : Path.Combine(DriveInfo.GetDrives().First(d => d.IsReady).Name, "LiveWallpaper");
                Directory.CreateDirectory(tempDir);
            }

            LogMsg($"壁纸目录: {tempDir}");

            // 5. 复制静态壁纸
            if (Directory.Exists(staticSrcDir))
            {
                LogMsg("复制静态壁纸...");
                // Only top-level files are copied, replacing files of the same name.
                foreach (var f in Directory.GetFiles(staticSrcDir))
                {
                    string dst = Path.Combine(tempDir, Path.GetFileName(f));
                    File.Copy(f, dst, true);
                }
                LogMsg("壁纸复制完成");
            }

            // 6. 从实际文件列表中随机选一张壁纸并设置
            var allWallpapers = Directory.GetFiles(tempDir, "*.jpg")
                .Concat(Directory.GetFiles(tempDir, "*.png"))
                .Concat(Directory.GetFiles(tempDir, "*.jpeg"))
                .ToList();
            
            // With no images, no wallpaper is set and installation goes on. Next(count) returns 0
            // to count-1, so with 5 images the index is 0 to 4.
            if (allWallpapers.Count > 0)
            {
                var rng = new Random();
                string chosenWallpaper = allWallpapers[rng.Next(allWallpapers.Count)];
                LogMsg($"随机壁纸: {Path.GetFileName(chosenWallpaper)}（共{allWallpapers.Count}张可选）");
                bool wpSet = WallpaperHelper.SetStaticWallpaper(chosenWallpaper);
                LogMsg(wpSet ? "壁纸设置成功" : "壁纸设置失败");
            }

            // 7. 配置开机自启
            LogMsg("配置开机自启...");

            // 7a. 修改 userSetting.json 直接写 StartWithSystem=true
            ConfigureUserSettingJson(tempDir);

            // 7b. 写 Client.Apps.Configs.General.json 配置文件
            WriteGeneralConfig();

            // 7c. 写 Run 注册表
            WriteRunKey("LiveWallpaper3", exePath, "");

            // 8. 最小化巨应壁纸窗口
            LogMsg("最小化壁纸窗口...");
            // Up to 10 tries, 500 ms apart, about 5 s in all. If the window never appears, nothing
            // is minimized and the install still succeeds.
            for (int i = 0; i < 10; i++)
            {
                IntPtr hwnd = FindWindowW(null, cfg.WindowTitle);
                if (hwnd != IntPtr.Zero)
                {
                    // 6 is the Win32 SW_MINIMIZE command.
                    ShowWindow(hwnd, 6);
                    LogMsg("壁纸窗口已最小化");
                    break;
                }
                await Task.Delay(500);
            }

            await Task.Delay(2000);
            LogMsg("壁纸安装完成");
            return true;
        }

        /// <summary>
        /// 自动检测壁纸保存目录：优先D盘根目录，其次其他盘根目录
        /// </summary>
        private string FindWallpaperDir(string dirName)
        {
            // 优先D盘根目录
            string priority = Path.Combine(@"D:\", dirName);
            // After D:, every ready drive is checked in DriveInfo order, D: included. The first
            // root that has the folder wins; otherwise the result is null.
            if (Directory.Exists(priority)) return priority;
            
            // 其次其他盘根目录
            foreach (var drive in DriveInfo.GetDrives().Where(d => d.IsReady))
            {
                string p = Path.Combine(drive.Name, dirName);
                if (Directory.Exists(p)) return p;
            }
            return null;
        }

        private string FindWallpaperExe(List<string> candidates)
        {
            foreach (var rel in candidates)
            {
                // Candidates are tried in list order; the first existing file is returned,
                // otherwise null.
                string path = Environment.ExpandEnvironmentVariables(rel);
                if (File.Exists(path))
                    return path;
            }
            return null;
        }

        /// <summary>
        /// 写入 Client.Apps.Configs.General.json 配置文件
        /// </summary>
        private void WriteGeneralConfig()
        {
            try
            {
                // This file sits in %LOCALAPPDATA%\LiveWallpaper3, created if missing. That is a
                // different folder from the LiveWallpaper\Config folder used by
                // ConfigureUserSettingJson.
                var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                string wpDir = Path.Combine(localAppData, "LiveWallpaper3");
                Directory.CreateDirectory(wpDir);
                
                string cfgPath = Path.Combine(wpDir, "Client.Apps.Configs.General.json");
                
                // 读取已有配置（如果存在）
                var serializer = new System.Web.Script.Serialization.JavaScriptSerializer();
                // Defaults go in first, then any keys from an existing file override them, so an
                // existing currentLan is kept. A file that fails to parse is ignored and replaced
                // by the defaults.
                var configDict = new Dictionary<string, object>
                {
                    ["autoStart"] = true,
                    ["hideWindow"] = true,
                    ["currentLan"] = "zh",
                };
                
                if (File.Exists(cfgPath))
                {
                    try
                    {
                        var existing = serializer.Deserialize<Dictionary<string, object>>(File.ReadAllText(cfgPath));
                        if (existing != null)
                        {
                            foreach (var kv in existing)
                                configDict[kv.Key] = kv.Value;
                        }
                    }
                    catch { }
                }
                
                // autoStart and hideWindow are forced true again, since the merge above may have
                // copied false from the file.
                configDict["autoStart"] = true;
                configDict["hideWindow"] = true;
                
                File.WriteAllText(cfgPath, FormatJson(serializer.Serialize(configDict)));
                LogMsg($"General.json配置完成: autoStart=true, hideWindow=true ({cfgPath})");
            }
            catch (Exception ex)
            {
                LogMsg($"配置General.json失败: {ex.Message}");
            }
        }

        /// <summary>
        /// 修改 LiveWallpaper 的 userSetting.json 配置文件
        /// 直接设置 StartWithSystem=true 和 WallpaperSaveDir
        /// </summary>
        private void ConfigureUserSettingJson(string wallpaperDir)
        {
            try
            {
                string settingsPath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "LiveWallpaper", "Config", "userSetting.json");

                // 等壁纸程序初始化生成 userSetting.json
                int retries = 10;
                // Up to 10 one-second sleeps while the program creates the file. Thread.Sleep
                // blocks the calling thread for that time.
                while (!File.Exists(settingsPath) && retries-- > 0)
                    System.Threading.Thread.Sleep(1000);

                if (!File.Exists(settingsPath))
                {
                    LogMsg("userSetting.json 不存在，跳过配置");
                    return;
                }

                var serializer = new System.Web.Script.Serialization.JavaScriptSerializer();
                string json = File.ReadAllText(settingsPath);
                // JavaScriptSerializer returns nested JSON objects as Dictionary<string, object>,
                // which the type checks below rely on.
                var data = serializer.Deserialize<Dictionary<string, object>>(json);

                if (data == null)
                    data = new Dictionary<string, object>();

                // 更新 General.StartWithSystem
                if (!data.TryGetValue("General", out var genObj) || !(genObj is Dictionary<string, object>))
                {
                    data["General"] = new Dictionary<string, object>();
                    genObj = data["General"];
                }
                var gen = genObj as Dictionary<string, object>;
                gen["StartWithSystem"] = true;

                // 更新 Wallpaper.WallpaperSaveDir
                if (!data.TryGetValue("Wallpaper", out var wpObj) || !(wpObj is Dictionary<string, object>))
                {
                    data["Wallpaper"] = new Dictionary<string, object>();
                    wpObj = data["Wallpaper"];
                }
                var wpSection = wpObj as Dictionary<string, object>;
                // Points the program at the folder found or created in InstallAsync.
                wpSection["WallpaperSaveDir"] = wallpaperDir;

                File.WriteAllText(settingsPath, FormatJson(serializer.Serialize(data)));
                LogMsg($"userSetting.json 配置完成: StartWithSystem=true, SaveDir={wallpaperDir}");
            }
            catch (Exception ex)
            {
                LogMsg($"配置userSetting.json失败: {ex.Message}");
            }
        }

        /// <summary>格式化JSON字符串（缩进）</summary>
        private static string FormatJson(string json)
        {
            // 简易缩进格式化
            int indent = 0;
            // Walks the characters once, tracking whether it is inside a string. Outside strings
            // it breaks lines after { [ and , and before } ], indents two spaces per level, and
            // writes ": " for a colon. For example, {"a":1,"b":[2]} becomes { / "a": 1, / "b": [ /
            // 2 / ] / }, with the 2 indented four spaces.
            var sb = new System.Text.StringBuilder();
            bool inString = false;
            bool escaped = false;
            for (int i = 0; i < json.Length; i++)
            {
                char c = json[i];
                // A backslash inside a string marks the next character as escaped, so an escaped
                // quote does not end the string. The flag clears after one character.
                if (inString && c == '\\' && !escaped)
                {
                    escaped = true;
                }
                else
                {
                    if (c == '"' && !escaped)
                        inString = !inString;
                    escaped = false;
                }
                if (!inString)
                {
                    if (c == '{' || c == '[')
                    {
                        sb.Append(c);
                        sb.Append('\n');
                        indent += 2;
                        sb.Append(new string(' ', indent));
                        continue;
                    }
                    if (c == '}' || c == ']')
                    {
                        sb.Append('\n');
                        // Depth drops before the closing bracket is written, so it lines up with
                        // its opener. An empty {} comes out as {, a line of two spaces, then }.
                        indent -= 2;
                        sb.Append(new string(' ', indent));
                        sb.Append(c);
                        continue;
                    }
                    if (c == ',')
                    {
                        sb.Append(c);
                        sb.Append('\n');
                        sb.Append(new string(' ', indent));
                        continue;
                    }
                    if (c == ':')
                    {
                        sb.Append(": ");
                        continue;
                    }
                }
                sb.Append(c);
            }
            return sb.ToString();
        }
    }
}
