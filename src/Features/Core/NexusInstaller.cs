using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using GarmeNix.Features.Config;
using GarmeNix.Features.Helpers;

namespace GarmeNix.Features.Core
{
    /// <summary>
    /// Winstep Nexus 安装器
    /// </summary>
    public class NexusInstaller : InstallerBase
    {
        public NexusInstaller(AppConfig config, string baseDir, Action<string> log)
            : base(config, baseDir, log) { }

        public override string Name => "Nexus";

        /// <summary>
        /// An install found at one of InstallPaths is only started. A fresh install runs the
        /// downloaded installer silently, imports the reg file, unpacks the themes, writes the Run
        /// key and starts Nexus; it returns true only if Nexus is running at the end.
        /// </summary>
        public override async Task<bool> InstallAsync()
        {
            var cfg = Config.Nexus;

            // 检测是否已安装
            string existingExe = FindNexusExe();
            if (existingExe != null)
            {
                LogMsg("检测到 Nexus 已安装，跳过安装流程");
                if (!ProcessHelper.IsProcessRunning("Nexus"))
                {
                    LogMsg("启动已安装的 Nexus...");
                    LaunchNexus(existingExe);
                }
                return true;
            }

            string installerPath = ResolvePath(Path.Combine(cfg.Dir, cfg.Installer));
            if (!File.Exists(installerPath))
            {
                LogMsg($"安装包不存在: {installerPath}");
                return false;
            }

            // 1. 静默安装
            LogMsg("开始静默安装...");
            var psi = new ProcessStartInfo
            {
                FileName = installerPath,
                Arguments = $"/VERYSILENT /NORESTART /SP- /SUPPRESSMSGBOXES /DIR=\"{(cfg.TargetDir ?? "").Replace("\"", "")}\"",
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            try
            {
                using (var proc = Process.Start(psi))
                {
                    LogMsg("等待 Nexus 安装完成...");
                    if (!proc.WaitForExit(cfg.InstallTimeout * 1000))
                    {
                        try { proc.Kill(); } catch { }
                        LogMsg("安装超时");
                        return false;
                    }
                    LogMsg($"安装完成，返回码: {proc.ExitCode}");
                }
            }
            catch (Exception ex)
            {
                LogMsg($"无法启动安装程序: {ex.Message}");
                return false;
            }

            // 2. 查找 Nexus.exe
            string nexusExe = FindNexusExe();
            if (nexusExe == null)
            {
                LogMsg("未找到Nexus.exe");
                return false;
            }
            LogMsg($"程序路径: {nexusExe}");

            // 3. 导入注册表配置
            string regFile = ResolvePath(Path.Combine(cfg.Dir, cfg.RegFile));
            if (File.Exists(regFile))
            {
                LogMsg("导入注册表配置...");
                try
                {
                    var (exitCode, output) = ProcessHelper.RunCommand("reg", $"import \"{regFile}\"");
                    LogMsg($"reg import 返回码: {exitCode} {output}");
                }
                catch (Exception ex)
                {
                    LogMsg($"导入注册表失败: {ex.Message}");
                }
            }

            // 4. 解压主题
            string themesZip = ResolvePath(Path.Combine(cfg.Dir, cfg.ThemesZip));
            if (File.Exists(themesZip))
            {
                LogMsg($"解压主题到 {cfg.ThemesDest} ...");
                ExtractZip(themesZip, cfg.ThemesDest);
            }

            // 5. 开机自启
            LogMsg("写注册表开机自启...");
            WriteRunKey("Nexus", nexusExe, "");

            // 6. 启动
            LogMsg("启动Nexus...");
            LaunchNexus(nexusExe);
            await Task.Delay(3000);

            bool isRunning = ProcessHelper.IsProcessRunning("Nexus");
            LogMsg(isRunning ? "健康检查通过：Nexus正在运行" : "健康检查警告");
            return isRunning;
        }

        private void LaunchNexus(string exe)
        {
            try
            {
                Process.Start(new ProcessStartInfo { FileName = exe, WorkingDirectory = Path.GetDirectoryName(exe), UseShellExecute = false });
            }
            catch (Exception ex)
            {
                LogMsg($"启动Nexus失败: {ex.Message}");
            }
        }

        /// <summary>
        /// The first existing path of InstallPaths wins.
        /// </summary>
        private string FindNexusExe()
        {
            return Config.Nexus.InstallPaths.FirstOrDefault(File.Exists);
        }
    }
}
