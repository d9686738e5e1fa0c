/*
 * Installs Rainmeter from a portable zip, places the skins, and rewrites Rainmeter.ini so that
 * only the configured skins are active at screen-relative positions. It then registers Rainmeter
 * to start with Windows. InstallAsync drives the sequence, killing and relaunching the process
 * with fixed delays: first so Rainmeter writes its default ini and picks up the new skins before
 * UpdateRainmeterIni edits the file, then once more so the edited file is loaded. FindRainmeterExe
 * both skips installation when Rainmeter is present and locates the exe after extraction. Launch
 * and ini errors are logged, not thrown, and the result is whether a Rainmeter process is running.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using GarmeNix.Features.Config;
using GarmeNix.Features.Helpers;

namespace GarmeNix.Features.Core
{
    /// <summary>
    /// Rainmeter桌面美化安装器（C#重构版）
    /// </summary>
    public class RainmeterInstaller : InstallerBase
    {
        public RainmeterInstaller(AppConfig config, string baseDir, Action<string> log) 
            : base(config, baseDir, log) { }

        public override string Name => "Rainmeter";

        /// <summary>
        /// An early false comes only from a missing portable zip or from no exe being found after
        /// extraction. Otherwise the result is the final running check.
        /// </summary>
        public override async Task<bool> InstallAsync()
        {
            var cfg = Config.Rainmeter;
            
            // 检测是否已安装
            string existingExe = FindRainmeterExe();
            // An exe at any candidate path counts as installed, so nothing is extracted or
            // configured. The program is started only if not already running, and the result is
            // its running state after the 5 s wait.
            if (existingExe != null)
            {
                LogMsg("检测到 Rainmeter 已安装，跳过安装流程");
                if (!ProcessHelper.IsProcessRunning("Rainmeter"))
                {
                    LogMsg("启动已安装的 Rainmeter...");
                    LaunchRainmeter(existingExe);
                    await Task.Delay(5000);
                }
                return ProcessHelper.IsProcessRunning("Rainmeter");
            }
            
            string portableZip = ResolvePath(Path.Combine(cfg.Dir, cfg.PortableZip));
            string skinsZip = ResolvePath(Path.Combine(cfg.Dir, cfg.SkinsZip));

            // Only the portable zip is required. The skins zip is checked later and skipped when
            // absent.
            if (!File.Exists(portableZip))
            {
                LogMsg($"便携版压缩包不存在: {portableZip}");
                return false;
            }

            // 1. 解压便携版
            LogMsg($"解压 Rainmeter 便携版到 {cfg.InstallDir} ...");
            Directory.CreateDirectory(cfg.InstallDir);
            ExtractZip(portableZip, cfg.InstallDir);
            await Task.Delay(3000);
            
            // 查找 Rainmeter.exe
            string rainmeterExe = FindRainmeterExe();
            // The lookup uses FindRainmeterExe's fixed list, so the exe is found here only if
            // InstallDir is one of those folders.
            if (rainmeterExe == null)
            {
                LogMsg("解压失败：未找到Rainmeter.exe");
                return false;
            }
            LogMsg($"程序路径: {rainmeterExe}");

            // 2. 删除 %s 强制走标准模式
            string portableDir = Path.Combine(Path.GetDirectoryName(rainmeterExe), "%s");
            if (Directory.Exists(portableDir))
            {
                LogMsg("删除便携版 %s 目录（走标准模式）...");
                // A failed delete is logged and installation carries on.
                try { Directory.Delete(portableDir, true); } catch (Exception ex) { LogMsg($"删除 %s 失败: {ex.Message}"); }
            }

            // 3. 标准路径
            string documentsDir = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            string skinsDir = Path.Combine(documentsDir, "Rainmeter", "Skins");
            string appDataDir = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            string iniPath = Path.Combine(appDataDir, "Rainmeter", "Rainmeter.ini");

            // %APPDATA%\Rainmeter\Rainmeter.ini is preferred. The Documents copy is used only when
            // it already exists and the AppData one does not. The path is fixed before the first
            // launch.
            if (!File.Exists(iniPath))
            {
                string altIni = Path.Combine(documentsDir, "Rainmeter", "Rainmeter.ini");
                if (File.Exists(altIni)) iniPath = altIni;
            }

            LogMsg($"皮肤目录: {skinsDir}");
            LogMsg($"配置文件: {iniPath}");

            // 4. 启动 exe 自动生成默认 ini
            LogMsg("启动生成默认配置...");
            // Killing first makes the launch below a fresh instance. The 5 s wait gives it time to
            // write its default configuration.
            ProcessHelper.KillProcessByName("Rainmeter");
            await Task.Delay(1000);
            LaunchRainmeter(rainmeterExe);
            await Task.Delay(5000);

            // 5. 关闭并覆盖皮肤文件
            ProcessHelper.KillProcessByName("Rainmeter");
            await Task.Delay(1000);

            // Skins are unpacked into the Documents skins folder computed above. Without the zip,
            // Rainmeter scans only what is already there.
            if (File.Exists(skinsZip))
            {
                LogMsg("覆盖皮肤文件...");
                ExtractZip(skinsZip, skinsDir);
            }

            // 6. 启动让 Rainmeter 扫描皮肤
            LogMsg("启动扫描皮肤...");
            LaunchRainmeter(rainmeterExe);
            // Rainmeter runs for 6 s to scan the skins and is then stopped before
            // UpdateRainmeterIni rewrites the file.
            await Task.Delay(6000);
            ProcessHelper.KillProcessByName("Rainmeter");
            await Task.Delay(2000);

            // 7. 修改配置
            if (File.Exists(iniPath))
            {
                LogMsg("修改皮肤坐标配置...");
                UpdateRainmeterIni(iniPath);
            }
            else
            {
                LogMsg("警告：ini 文件不存在，跳过坐标配置");
            }

            // 8. 开机自启
            LogMsg("写注册表开机自启...");
            // Empty arguments register Rainmeter to start with no command line.
            WriteRunKey("Rainmeter", rainmeterExe, "");

            // 9. 最终启动
            LogMsg("启动Rainmeter...");
            LaunchRainmeter(rainmeterExe);
            await Task.Delay(5000);

            // A launch error that LaunchRainmeter only logged shows up here as false.
            bool isRunning = ProcessHelper.IsProcessRunning("Rainmeter");
            LogMsg(isRunning ? "健康检查通过：Rainmeter正在运行" : "健康检查警告");
            return isRunning;
        }

        /// <summary>
        /// Starts the exe from its own folder with no console window. Exceptions are logged and
        /// swallowed, so callers rely on IsProcessRunning instead.
        /// </summary>
        private void LaunchRainmeter(string exe)
        {
            try
            {
                var psi = new System.Diagnostics.ProcessStartInfo
                {
                    FileName = exe,
                    WorkingDirectory = Path.GetDirectoryName(exe),
                    UseShellExecute = false,
                    CreateNoWindow = true
                };
                System.Diagnostics.Process.Start(psi);
            }
            catch (Exception ex)
            {
                LogMsg($"启动Rainmeter失败: {ex.Message}");
            }
        }

        /// <summary>
        /// Parses the ini into case-insensitive section and key maps and edits those maps. It then
        /// writes the file again by walking the original lines, so untouched sections keep their
        /// text and order. Any exception is logged, not thrown.
        /// </summary>
        private void UpdateRainmeterIni(string iniPath)
        {
            try
            {
                // UTF-16 little-endian with a byte order mark, used both to read the file and to
                // write the result.
                var encoding = new System.Text.UnicodeEncoding(false, true);
                var lines = File.ReadAllLines(iniPath, encoding);

                var (physW, physH) = ResolutionHelper.GetPhysicalResolution();
                double scaling = ResolutionHelper.GetScalingFactor();
                LogMsg($"物理分辨率: {physW}x{physH}, 缩放: {scaling:P0}");

                // 解析 ini 内容
                var sections = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
                string currentSection = null;

                foreach (var line in lines)
                {
                    string trimmed = line.Trim();
                    // A trimmed line wrapped in brackets opens a section. A repeated section name
                    // reuses the same map, so its keys merge and the last value wins. Lines before
                    // the first header, and lines with no '=' after the first character, are not
                    // stored.
                    if (trimmed.StartsWith("[") && trimmed.EndsWith("]"))
                    {
                        currentSection = trimmed.Trim(new[] { '[', ']' });
                        if (!sections.ContainsKey(currentSection))
                            sections[currentSection] = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    }
                    else if (currentSection != null)
                    {
                        int eq = trimmed.IndexOf('=');
                        if (eq > 0)
                        {
                            string key = trimmed.Substring(0, eq).Trim();
                            string value = trimmed.Substring(eq + 1).Trim();
                            sections[currentSection][key] = value;
                        }
                    }
                }

                // 白名单皮肤
                HashSet<string> whiteList = new HashSet<string>(Config.Rainmeter.SkinPositions.Keys, StringComparer.OrdinalIgnoreCase);

                // 确保 [Rainmeter] 段存在
                if (!sections.ContainsKey("Rainmeter"))
                    sections["Rainmeter"] = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                // Language is set on every run. The [Rainmeter] section is added to the map above
                // if the file had none.
                sections["Rainmeter"]["Language"] = "2052";

                // 关闭非白名单皮肤
                foreach (var kv in sections)
                {
                    // Only names containing a backslash count as skins. Unlisted skins are
                    // switched off only where they already have an Active key; none is added.
                    if (kv.Key.Contains('\\') && !whiteList.Contains(kv.Key))
                    {
                        if (kv.Value.ContainsKey("Active"))
                            kv.Value["Active"] = "0";
                    }
                }

                // 更新白名单皮肤坐标
                foreach (var skin in Config.Rainmeter.SkinPositions)
                {
                    string skinKey = skin.Key;
                    if (!sections.ContainsKey(skinKey))
                        sections[skinKey] = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    var sec = sections[skinKey];

                    // Ratio times physical pixels, divided by scaling, truncated. At 2560x1440 and
                    // 125%, 2560*0.2051/1.25 = 420.04 gives 420, and 1440*0.5208/1.25 = 599.96
                    // gives 599.
                    int x = (int)(physW * skin.Value.XRatio / scaling);
                    int y = (int)(physH * skin.Value.YRatio / scaling);

                    // Listed skins are forced active with these window flags, overwriting whatever
                    // the file had.
                    sec["Active"] = "1";
                    sec["WindowX"] = x.ToString();
                    sec["WindowY"] = y.ToString();
                    sec["ClickThrough"] = "0";
                    sec["Draggable"] = "1";
                    sec["SnapEdges"] = "1";
                    sec["KeepOnScreen"] = "1";
                    sec["AlwaysOnTop"] = "0";
                }

                // 重建 ini：已存在的段按原顺序 + 新增的白名单皮肤
                var newLines = new List<string>();
                var writtenSections = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                currentSection = null;

                foreach (var line in lines)
                {
                    string trimmed = line.Trim();
                    if (trimmed.StartsWith("[") && trimmed.EndsWith("]"))
                    {
                        string secName = trimmed.Trim(new[] { '[', ']' });
                        currentSection = secName;
                        // The first header of a skin or [Rainmeter] section is followed by its
                        // whole merged map, written as key=value. Other sections, and a repeated
                        // header of a section already written, are copied unchanged.
                        if ((secName.Contains('\\') || secName == "Rainmeter") && sections.ContainsKey(secName) && !writtenSections.Contains(secName))
                        {
                            newLines.Add(trimmed);
                            foreach (var kv in sections[secName])
                                newLines.Add($"{kv.Key}={kv.Value}");
                            writtenSections.Add(secName);
                        }
                        else
                        {
                            newLines.Add(line);
                        }
                    }
                    else
                    {
                        // Body lines are dropped only inside a skin or [Rainmeter] section already
                        // written with its header, so comments and blank lines there are lost.
                        // Lines before any header and lines in other sections stay.
                        if (currentSection == null || (!currentSection.Contains('\\') && currentSection != "Rainmeter") || !writtenSections.Contains(currentSection))
                            newLines.Add(line);
                    }
                }

                // A file without [Rainmeter] gets the section here, with its Language.
                if (!writtenSections.Contains("Rainmeter"))
                {
                    newLines.Add("");
                    newLines.Add("[Rainmeter]");
                    newLines.Add($"Language={sections["Rainmeter"]["Language"]}");
                }

                // 添加新增的白名单皮肤段
                foreach (var skin in Config.Rainmeter.SkinPositions)
                {
                    string skinKey = skin.Key;
                    if (!writtenSections.Contains(skinKey))
                    {
                        newLines.Add("");
                        newLines.Add($"[{skinKey}]");
                        int x = (int)(physW * skin.Value.XRatio / scaling);
                        int y = (int)(physH * skin.Value.YRatio / scaling);
                        newLines.Add("Active=1");
                        newLines.Add($"WindowX={x}");
                        newLines.Add($"WindowY={y}");
                        newLines.Add("ClickThrough=0");
                        newLines.Add("Draggable=1");
                        newLines.Add("SnapEdges=1");
                        newLines.Add("KeepOnScreen=1");
                        newLines.Add("AlwaysOnTop=0");
                    }
                }

                // Replaces the whole file. A write error is caught and logged like any other.
                File.WriteAllLines(iniPath, newLines.ToArray(), encoding);
                LogMsg("Rainmeter.ini更新完成（UTF-16，含新增皮肤）");
            }
            catch (Exception ex)
            {
                LogMsg($"修改ini失败: {ex.Message}");
            }
        }

        /// <summary>
        /// Returns the first existing path from this fixed list, or null. The configured InstallDir
        /// is not consulted.
        /// </summary>
        private string FindRainmeterExe()
        {
            var candidates = new[]
            {
                @"D:\桌面美化\Rainmeter\Rainmeter.exe",
                @"D:\SeltaTec\Rainmeter\Rainmeter.exe",
                @"C:\Program Files\Rainmeter\Rainmeter.exe",
                @"C:\Program Files (x86)\Rainmeter\Rainmeter.exe",
            };
            foreach (var c in candidates)
                if (File.Exists(c)) return c;
            return null;
        }
    }
}
