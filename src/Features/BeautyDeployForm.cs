/*
 * Runs a window that downloads grouped files listed by a server, installs three desktop components
 * at the same time, and lets the user start or stop their processes. The deploy button drives
 * StartDeployAsync, which fetches the file list, filters it into groups, downloads each group
 * under the chosen drive and sub-path, then runs three installers on worker threads. Installer and
 * download callbacks report back through Log, SetProgress and SetChannelStatus, which pass their
 * updates to the UI thread. The _running and _cancelRequested flags are shared between the button
 * handler, the deploy loop and OnFormClosing. A two-second timer keeps the toggle button in step
 * with whether the dock process is running.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using GarmeNix.Features.Config;
using GarmeNix.Features.Core;

namespace GarmeNix.Features
{
    public class BeautyDeployForm : Form
    {
        /// <summary>
        /// Passed with _serverUrl to DownloadEngine when a deploy starts, and not read anywhere
        /// else here.
        /// </summary>
        private readonly string _token;
        private readonly string _serverUrl;
        /// <summary>
        /// Three status labels, one per card. Index 0, 1 and 2 match the installer array order and
        /// the compNames array in StartDeployAsync.
        /// </summary>
        private Label[] _statusLabels;
        private CheckBox _chkWallpaper;
        private ProgressBar _progressBar;
        private Label _progressText;
        private TextBox _txtLog;
        private Button _btnStart, _btnClearCache, _btnToggleBeauty, _btnTaskbar;
        private ComboBox _cmbDrive;
        private TextBox _txtSubPath;
        private Label _lblPathPreview;

        /// <summary>
        /// True from the start of StartDeployAsync until its finally block. While set, the start
        /// button acts as a cancel button and the form refuses to close.
        /// </summary>
        private bool _running = false;
        /// <summary>
        /// Set by the start button during a run. StartDeployAsync reads it before each group
        /// download and once after the loop, so a group that is already downloading is not stopped
        /// by it.
        /// </summary>
        private bool _cancelRequested = false;
        private string _baseDir;
        /// <summary>
        /// Byte count at the last speed sample. Reset to 0 before the first group, together with
        /// _lastSpeedTime, so the first speed reading measures from the start of the download.
        /// </summary>
        private long _lastDownloaded = 0;
        private DateTime _lastSpeedTime;
        private System.Windows.Forms.Timer _statusTimer;

        public BeautyDeployForm(string token, string serverUrl)
        {
            _token = token;
            _serverUrl = serverUrl;
            InitializeUI();
        }

        private void InitializeUI()
        {
            this.Text = "美化部署 - 捷熊工作室工具箱";
            this.Size = new Size(760, 600);
            this.StartPosition = FormStartPosition.CenterParent;
            this.BackColor = Color.FromArgb(32, 32, 32);
            this.ForeColor = Color.White;
            this.Font = new Font("微软雅黑", 9f);
            this.MinimumSize = new Size(720, 540);

            // 顶部标题栏
            var titlePanel = new Panel
            {
                Dock = DockStyle.Top,
                Height = 64,
                BackColor = Color.FromArgb(45, 45, 48)
            };
            var lblTitle = new Label
            {
                Text = "美化部署",
                Font = new Font("微软雅黑", 16f, FontStyle.Bold),
                ForeColor = Color.FromArgb(0, 122, 204),
                AutoSize = true,
                Location = new Point(24, 20)
            };
            titlePanel.Controls.Add(lblTitle);

            // 下载位置设置行
            var pathPanel = new Panel
            {
                Dock = DockStyle.Top,
                Height = 36,
                BackColor = Color.FromArgb(32, 32, 32),
                Padding = new Padding(24, 6, 24, 6)
            };
            var lblPath = new Label
            {
                Text = "存储位置:",
                AutoSize = true,
                Location = new Point(24, 8),
                ForeColor = Color.FromArgb(180, 180, 180)
            };
            _cmbDrive = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Location = new Point(90, 5),
                Size = new Size(60, 24),
                BackColor = Color.FromArgb(45, 45, 48),
                ForeColor = Color.White
            };
            // Lists only ready drives and keeps the letter plus a colon, so "C:\" becomes "C:".
            // The path code adds the backslash back when it builds paths.
            foreach (var d in DriveInfo.GetDrives().Where(d => d.IsReady).Select(d => d.Name[0] + ":"))
            {
                _cmbDrive.Items.Add(d);
            }
            // Selecting index 0 requires at least one ready drive in the list. Doing it here also
            // sets the drive before UpdatePathPreview first runs.
            _cmbDrive.SelectedIndex = 0;
            _txtSubPath = new TextBox
            {
                Text = @"RenroRo\Deploy",
                Location = new Point(160, 5),
                Size = new Size(200, 24),
                BackColor = Color.FromArgb(45, 45, 48),
                ForeColor = Color.White
            };
            _lblPathPreview = new Label
            {
                AutoSize = true,
                Location = new Point(370, 8),
                ForeColor = Color.FromArgb(120, 120, 120)
            };
            pathPanel.Controls.Add(lblPath);
            pathPanel.Controls.Add(_cmbDrive);
            pathPanel.Controls.Add(_txtSubPath);
            pathPanel.Controls.Add(_lblPathPreview);
            _cmbDrive.SelectedIndexChanged += (s, e) => UpdatePathPreview();
            _txtSubPath.TextChanged += (s, e) => UpdatePathPreview();
            // Called once by hand, because the event handlers above were attached after the
            // combo's selection was already set and so did not fire for it.
            UpdatePathPreview();

            // 三个组件卡片
            var cardsPanel = new Panel
            {
                Dock = DockStyle.Top,
                Height = 132,
                Padding = new Padding(16, 12, 16, 8)
            };

            // Each row holds the card title, the description and an "r,g,b" accent colour string.
            // The accent panel below splits that string on commas, so "0,122,204" becomes
            // Color.FromArgb(0, 122, 204).
            string[][] comps = { 
                new string[] {"Nexus 启动栏", "经典 Mac 风格底部 Dock", "0,122,204"}, 
                new string[] {"Rainmeter 雨滴", "时钟/可视化/桌面小组件", "155,89,182"}, 
                new string[] {"巨应壁纸", "动态壁纸 + 静态壁纸设置", "46,204,113"}
            };
            _statusLabels = new Label[3];
            // Cards are 228 px wide and step 240 px apart, which places them at x = 16, 256 and
            // 496 with a 12 px gap between them.
            int x = 16;
            for (int i = 0; i < comps.Length; i++)
            {
                var card = new Panel { Size = new Size(228, 120), Location = new Point(x, 12), BackColor = Color.FromArgb(45, 45, 48), BorderStyle = BorderStyle.FixedSingle };
                var accent = new Panel 
                { 
                    Dock = DockStyle.Top, 
                    Height = 4, 
                    BackColor = Color.FromArgb(Convert.ToInt32(comps[i][2].Split(',')[0]), 
                                            Convert.ToInt32(comps[i][2].Split(',')[1]), 
                                            Convert.ToInt32(comps[i][2].Split(',')[2])) 
                };
                var lblName = new Label { Text = comps[i][0], Font = new Font("微软雅黑", 12f, FontStyle.Bold), ForeColor = Color.White, AutoSize = true, Location = new Point(14, 14) };
                var lblDesc = new Label { Text = comps[i][1], ForeColor = Color.FromArgb(160, 160, 160), AutoSize = true, Location = new Point(14, 44), Font = new Font("微软雅黑", 8.5f) };
                var lblStatus = new Label { Text = "● 待部署", ForeColor = Color.FromArgb(150, 150, 150), AutoSize = true, Location = new Point(14, 74), Font = new Font("微软雅黑", 9f, FontStyle.Bold) };
                _statusLabels[i] = lblStatus;
                card.Controls.Add(accent);
                card.Controls.Add(lblName);
                card.Controls.Add(lblDesc);
                card.Controls.Add(lblStatus);

                // Only the third card, the wallpaper one, gets the opt-in checkbox.
                // StartDeployAsync reads it to drop or trim the wallpaper group.
                if (i == 2)
                {
                    _chkWallpaper = new CheckBox { Text = "安装巨应壁纸", AutoSize = true, Location = new Point(14, 94), ForeColor = Color.White, Checked = true, BackColor = Color.FromArgb(46, 204, 113) };
                    _chkWallpaper.CheckedChanged += (s, e) => 
                    { 
                        _chkWallpaper.BackColor = _chkWallpaper.Checked 
                            ? Color.FromArgb(46, 204, 113) 
                            : Color.FromArgb(70, 70, 74); 
                    };
                    card.Controls.Add(_chkWallpaper);
                }
                cardsPanel.Controls.Add(card);
                x += 240;
            }

            // 进度区
            var progressPanel = new Panel { Dock = DockStyle.Top, Height = 56, Padding = new Padding(20, 6, 20, 6) };
            // Maximum is 1000, so SetProgress works in permille, and one step is a tenth of a
            // percent.
            _progressBar = new ProgressBar { Dock = DockStyle.Top, Height = 22, Style = ProgressBarStyle.Continuous, Maximum = 1000 };
            _progressText = new Label { Text = "等待开始", ForeColor = Color.FromArgb(180, 180, 180), Dock = DockStyle.Bottom, Height = 24, TextAlign = ContentAlignment.MiddleLeft };
            progressPanel.Controls.Add(_progressBar);
            progressPanel.Controls.Add(_progressText);

            // 日志区
            _txtLog = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, BackColor = Color.FromArgb(24, 24, 24), ForeColor = Color.FromArgb(200, 200, 200), Font = new Font("Consolas", 9f), BorderStyle = BorderStyle.FixedSingle };

            // 底部按钮栏
            var bottomPanel = new Panel { Dock = DockStyle.Bottom, Height = 60, BackColor = Color.FromArgb(45, 45, 48) };
            _btnStart = new Button { Text = "开 始 部 署", Size = new Size(110, 36), Location = new Point(20, 12), BackColor = Color.FromArgb(0, 122, 204), ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Font = new Font("微软雅黑", 10f, FontStyle.Bold), Cursor = Cursors.Hand };
            _btnStart.FlatAppearance.BorderSize = 0;
            // One button does two jobs. During a run it only raises the cancel flag. Otherwise it
            // starts a deploy, and StartDeployAsync's own _running check blocks a second
            // concurrent start.
            _btnStart.Click += async (s, e) => 
            { 
                if (_running) 
                { 
                    _cancelRequested = true; 
                    Log("用户请求取消下载..."); 
                } 
                else
                { 
                    await StartDeployAsync(); 
                }
            };

            _btnTaskbar = new Button { Text = "美化任务栏", Size = new Size(110, 36), Location = new Point(140, 12), BackColor = Color.FromArgb(155, 89, 182), ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Font = new Font("微软雅黑", 9f), Cursor = Cursors.Hand };
            _btnTaskbar.FlatAppearance.BorderSize = 0;
            _btnTaskbar.Click += (s, e) => BeautifyTaskbar();

            _btnToggleBeauty = new Button { Text = "开启美化", Size = new Size(110, 36), Location = new Point(260, 12), BackColor = Color.FromArgb(46, 204, 113), ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Font = new Font("微软雅黑", 9f), Cursor = Cursors.Hand };
            _btnToggleBeauty.FlatAppearance.BorderSize = 0;
            _btnToggleBeauty.Click += (s, e) => ToggleBeauty();

            _btnClearCache = new Button { Text = "清理缓存", Size = new Size(110, 36), Location = new Point(380, 12), BackColor = Color.FromArgb(70, 70, 74), ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Font = new Font("微软雅黑", 9f), Cursor = Cursors.Hand };
            _btnClearCache.FlatAppearance.BorderSize = 0;
            _btnClearCache.Click += (s, e) => ClearCache();

            var btnClose = new Button { Text = "关 闭", Size = new Size(110, 36), Location = new Point(620, 12), BackColor = Color.FromArgb(70, 70, 74), ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Font = new Font("微软雅黑", 9f), Cursor = Cursors.Hand };
            btnClose.FlatAppearance.BorderSize = 0;
            btnClose.Click += (s, e) => Close();

            bottomPanel.Controls.Add(_btnStart);
            bottomPanel.Controls.Add(_btnTaskbar);
            bottomPanel.Controls.Add(_btnToggleBeauty);
            bottomPanel.Controls.Add(_btnClearCache);
            bottomPanel.Controls.Add(btnClose);

            // 组装（Dock 布局：底部先 Dock，顶部后 Dock）
            this.Controls.Add(_txtLog);       // Fill
            this.Controls.Add(progressPanel); // Top
            this.Controls.Add(cardsPanel);    // Top
            this.Controls.Add(pathPanel);     // Top
            this.Controls.Add(titlePanel);    // Top
            this.Controls.Add(bottomPanel);   // Bottom

            // In WinForms docking, controls nearest the front of the z-order are laid out last.
            // Bringing the Fill log box to the front lets it take only the space the top and
            // bottom panels leave.
            _txtLog.BringToFront();
            _progressBar.BringToFront();
            _progressText.BringToFront();

            // 初始化美化开关状态
            CheckBeautyStatus();
            
            // 启动定时器监控进程状态
            _statusTimer = new System.Windows.Forms.Timer();
            // Polls every 2 s, so the toggle button also follows the component processes when they
            // are started or killed outside this window.
            _statusTimer.Interval = 2000;
            _statusTimer.Tick += (s, e) => CheckBeautyStatus();
            _statusTimer.Start();
            // Disposing on FormClosed stops the polling once the window is gone, so
            // CheckBeautyStatus is not called on disposed controls.
            this.FormClosed += (s, e) => _statusTimer.Dispose();
        }

        private void UpdatePathPreview()
        {
            // Returns early while no drive is selected, for example while the combo is still
            // empty.
            if (_cmbDrive.SelectedItem == null) return;
            var drive = _cmbDrive.SelectedItem.ToString();
            string subPath = _txtSubPath.Text;
            // 统一预览为「<字段盘符>\+字段文本 + \美化部署」，与实际下载根目录一致
            string deployDir = drive + @"\" + subPath + @"\美化部署";
            _lblPathPreview.Text = deployDir;
        }

        private void CheckBeautyStatus()
        {
            // The toggle state depends only on whether the dock process is running. The other two
            // component processes are not checked.
            bool isRunning = Process.GetProcessesByName("Nexus").Length > 0;
            _btnToggleBeauty.Text = isRunning ? "关闭美化" : "开启美化";
            _btnToggleBeauty.BackColor = isRunning 
                ? Color.FromArgb(231, 76, 60) 
                : Color.FromArgb(46, 204, 113);
        }

        private void ToggleBeauty()
        {
            // This is the same test CheckBeautyStatus uses, so the action taken here always
            // matches the button caption shown, except for a process change within the last 2 s.
            bool isRunning = Process.GetProcessesByName("Nexus").Length > 0;
            
            try
            {
                if (isRunning)
                {
                    Log("正在关闭美化...");
                    // Switching off kills every process with each of the four names, including
                    // both wallpaper executable names. An exception from any Kill stops the
                    // remaining kills and is logged by the catch below.
                    foreach (var p in Process.GetProcessesByName("Nexus"))
                        p.Kill();
                    foreach (var p in Process.GetProcessesByName("Rainmeter"))
                        p.Kill();
                    foreach (var p in Process.GetProcessesByName("LiveWallpaper3"))
                        p.Kill();
                    foreach (var p in Process.GetProcessesByName("LiveWallpaper"))
                        p.Kill();
                    Log("✓ 美化已关闭");
                }
                else
                {
                    Log("正在开启美化...");
                    // Fixed install paths are tried first. Any path that does not exist is
                    // replaced by a registry lookup, which can return null. File.Exists(null)
                    // returns false, so a component that cannot be found is silently not started.
                    string nexusPath = @"D:\桌面美化\Winstep\Nexus.exe";
                    string rainmeterPath = @"D:\桌面美化\Rainmeter\Rainmeter.exe";
                    string wallpaperPath = @"D:\桌面美化\LiveWallpaper\LiveWallpaper3.exe";
                    
                    // 如果默认路径不存在，尝试从注册表查找
                    if (!File.Exists(nexusPath))
                        nexusPath = FindProgramFromRegistry("Nexus.exe", @"Winstep\Nexus.exe");
                    if (!File.Exists(rainmeterPath))
                        rainmeterPath = FindProgramFromRegistry("Rainmeter.exe", @"Rainmeter\Rainmeter.exe");
                    if (!File.Exists(wallpaperPath))
                        wallpaperPath = FindProgramFromRegistry("LiveWallpaper3.exe", @"LiveWallpaper\LiveWallpaper3.exe");
                    
                    if (File.Exists(nexusPath))
                        Process.Start(nexusPath);
                    if (File.Exists(rainmeterPath))
                        Process.Start(rainmeterPath);
                    if (File.Exists(wallpaperPath))
                        Process.Start(wallpaperPath);
                    Log("✓ 美化已开启");
                }
                
                // Refreshes the caption right away instead of waiting for the next timer tick.
                // Processes that were just started may not be visible yet, in which case the next
                // tick corrects the caption.
                CheckBeautyStatus();
            }
            catch (Exception ex)
            {
                Log($"错误: {ex.Message}");
            }
        }

        /// <summary>
        /// Searches the machine-wide uninstall entries in both the native and the 32-bit registry
        /// views. For each entry it first tries InstallLocation joined with subPath, then
        /// DisplayIcon with its quotes stripped, which is accepted only if the file exists and ends
        /// with exeName. It returns the first match, or null when nothing matches or any registry
        /// error occurs, because the empty catch swallows the error.
        /// </summary>
        private string FindProgramFromRegistry(string exeName, string subPath)
        {
            try
            {
                // 搜索卸载注册表（64位 + 32位）
                string[] uninstallKeys = {
                    @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",
                    @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall"
                };
                
                foreach (var baseKey in uninstallKeys)
                {
                    // A missing base key makes OpenSubKey return null, which is skipped. This
                    // matters on systems without the WOW6432Node branch.
                    using (var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(baseKey))
                    {
                        if (key == null) continue;
                        foreach (var subKeyName in key.GetSubKeyNames())
                        {
                            using (var sub = key.OpenSubKey(subKeyName))
                            {
                                if (sub == null) continue;
                                var installLocation = sub.GetValue("InstallLocation") as string;
                                if (!string.IsNullOrEmpty(installLocation))
                                {
                                    var candidate = Path.Combine(installLocation, subPath);
                                    if (File.Exists(candidate))
                                        return candidate;
                                }
                                // 也尝试 DisplayIcon（通常指向 exe）
                                var displayIcon = sub.GetValue("DisplayIcon") as string;
                                if (!string.IsNullOrEmpty(displayIcon))
                                {
                                    var iconPath = displayIcon.Trim('"');
                                    if (File.Exists(iconPath) && iconPath.EndsWith(exeName, StringComparison.OrdinalIgnoreCase))
                                        return iconPath;
                                }
                            }
                        }
                    }
                }
            }
            catch { }
            return null;
        }

		private void BeautifyTaskbar()
		{
			try
			{
				// The helper's progress messages go straight into the log. Any exception it throws
				// is reported by the catch below instead of escaping the click handler.
				Features.Helpers.TaskbarHelper.Beautify(msg => Log(msg));
				Log("✓ 任务栏美化完成（重启 Explorer 生效）");
			}
			catch (Exception ex)
			{
				Log($"错误: {ex.Message}");
			}
		}


        private void ClearCache()
        {
            // Nothing is deleted unless the user confirms with Yes.
            if (MessageBox.Show("确定清理缓存目录吗？", "确认", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            try
            {
                var drive = _cmbDrive.SelectedItem?.ToString();
                // This deletes drive\sub-path recursively, which covers the 美化部署 download root and
                // anything else stored under that sub-path. A sub-path that names no folder would leave
                // the drive root, which is never deleted.
                var path = $@"{drive}\{_txtSubPath.Text}";
                // The trim rejects sub-paths made only of spaces, slashes or dots. For example,
                // "\" or "." leaves an empty string, so nothing is deleted, while "RenroRo\Deploy"
                // on drive D deletes "D:\RenroRo\Deploy".
                if (_txtSubPath.Text.Trim(' ', '\\', '/', '.').Length > 0 && Directory.Exists(path))
                {
                    Directory.Delete(path, true);
                    Log($"✓ 缓存已清理: {path}");
                }
                else Log("缓存目录不存在");
            }
            catch (Exception ex) { Log($"清理失败: {ex.Message}"); }
        }

        // ========== 动态下载部署核心 ==========
        private async Task StartDeployAsync()
        {
            if (_running) return;
            _running = true;
            _cancelRequested = false;
            // The button stays enabled on purpose, so that the user can click it again during the
            // run to request cancellation.
            _btnStart.Enabled = true;
            _btnStart.Text = "取消下载"; 
            _btnStart.BackColor = Color.FromArgb(231, 76, 60); 
            SetProgress(0, "准备中...");
            Log("========== 开始美化部署 ==========");

            try
            {
                Log("拉取服务器清单...");
                // The third argument comes from the DEPLOY_ASSETS_URL environment variable when it
                // is set, with a built-in fallback otherwise.
                var engine = new DownloadEngine(_serverUrl, _token, Environment.GetEnvironmentVariable("DEPLOY_ASSETS_URL") ?? "https://deploy-assets.example");
                // Fetching the manifest runs on a worker thread so the window stays responsive. An
                // exception thrown there surfaces at this await and lands in the outer catch.
                var manifest = await Task.Run(() => engine.FetchManifest());

                // 按组过滤
                var groups = new Dictionary<string, List<ManifestFileInfo>>();
                // Only these four group names are taken from the manifest. Any other group in it
                // is ignored, and a missing group is logged and skipped, not treated as an error.
                foreach (var grp in new[] { "01_Nexus", "02_Rainmeter", "03_壁纸", "通用" })
                {
                    if (manifest.TryGetValue(grp, out var list))
                        groups[grp] = list.ToList();
                    else
                        Log($"清单无「{grp}」组，跳过该组件");
                }

                // 壁纸组：可选不装，或从静态壁纸中随机选 3 张
                if (!_chkWallpaper.Checked)
                {
                    groups.Remove("03_壁纸");
                    Log("已跳过壁纸组件");
                }
                else if (groups.ContainsKey("03_壁纸"))
                {
                    var all = groups["03_壁纸"];
                    // Files under the "静态壁纸/" prefix are static images. Everything else in the
                    // group is kept in full.
                    var staticWp = all.Where(f => f.Path.StartsWith("静态壁纸/")).ToList();
                    var dynWp = all.Where(f => !f.Path.StartsWith("静态壁纸/")).ToList();
                    // Trimming happens only when there are more than 3 static images. Sorting by
                    // random keys shuffles them, and the first 3 are kept, so from 10 images 3 are
                    // chosen. With 3 or fewer, all of them stay.
                    if (staticWp.Count > 3)
                    {
                        var rnd = new Random();
                        var selected = staticWp.OrderBy(x => rnd.Next()).Take(3).ToList();
                        Log($"随机选了 {selected.Count} 张壁纸（共 {staticWp.Count} 张可选）");
                        groups["03_壁纸"] = dynWp.Concat(selected).ToList();
                    }
                }

                // Counted after filtering and trimming, so the logged total matches what is
                // actually downloaded.
                int totalFiles = groups.Values.Sum(l => l.Count);
                Log($"清单已获取：{groups.Count} 个组件组，共 {totalFiles} 个文件");
                SetStatusAll("下载中...", Color.FromArgb(0, 122, 204));

                // Passed to every group download but never cancelled here. User cancellation goes
                // through _cancelRequested instead.
                var cts = new CancellationTokenSource();


                var drive = _cmbDrive.SelectedItem?.ToString();
                var subPath = _txtSubPath.Text;
                // The download root is drive + sub-path + "美化部署", e.g. "D:\RenroRo\Deploy\美化部署".
                // The installers below get this same path.
                string deployDir = Path.Combine(drive + @"\" + subPath, "美化部署");

                // 重置速度计时器
                _lastDownloaded = 0;
                _lastSpeedTime = DateTime.Now;

                // 按组下载
                foreach (var kvp in groups)
                {
                    // Checked only between groups, so a cancel takes effect once the current
                    // group's download returns.
                    if (_cancelRequested) break;
                    Log($"开始下载组「{kvp.Key}」（{kvp.Value.Count} 个文件）...");
                    await engine.DownloadGroupAsync(
                        kvp.Key, kvp.Value,
                        status => Log(status),
                        (done, total) =>
                        {
                            // 计算速度
                            var now = DateTime.Now;
                            // Speed is sampled at most every 0.5 s. For example, with 1,048,576
                            // bytes at the last sample and 3,145,728 now, 1.0 s later, the speed
                            // is 2,097,152 / 1.0 / 1024 / 1024 = 2.0 MB/s. Between samples speed
                            // stays 0, so the suffix is left out of that update.
                            double elapsed = (now - _lastSpeedTime).TotalSeconds;
                            double speed = 0;
                            if (elapsed > 0.5) // 每0.5秒更新一次
                            {
                                speed = (done - _lastDownloaded) / elapsed / 1024 / 1024; // MB/s
                                _lastDownloaded = done;
                                _lastSpeedTime = now;
                            }
                            string speedStr = speed > 0 ? $" ({speed:0.0} MB/s)" : "";
                            // Progress is converted to permille, with Math.Max guarding against a
                            // zero total. For example, 5,242,880 of 20,971,520 bytes gives 250, a
                            // quarter of the bar.
                            SetProgress((int)(done * 1000 / Math.Max(1, total)), $"下载中 {FormatSize(done)} / {FormatSize(total)}{speedStr}");
                        },
                        deployDir,
                        cts.Token);
                }

                if (_cancelRequested)
                {
                    // The return still runs the finally block, which resets the "取消下载" caption
                    // back to the start text.
                    Log("用户取消下载");
                    SetStatusAll("已取消", Color.FromArgb(230, 126, 34));
                    return;
                }

                SetStatusAll("已就绪", Color.FromArgb(46, 204, 113));
                Log("全部文件下载完成，SHA256 校验通过");
                SetProgress(1000, "下载完成，开始安装...");

                // ========== 并发安装三个组件 ==========
                var config = new AppConfig();
                // Each installer's messages go both to the log and to the card with the same
                // index, through UpdateChannelStatus. The order of this array fixes which result
                // belongs to which card.
                var installers = new InstallerBase[]
                {
                    new NexusInstaller(config, deployDir, msg => { Log(msg); UpdateChannelStatus(0, msg); }),
                    new RainmeterInstaller(config, deployDir, msg => { Log(msg); UpdateChannelStatus(1, msg); }),
                    new WallpaperInstaller(config, deployDir, msg => { Log(msg); UpdateChannelStatus(2, msg); })
                };

                Log("========== 开始并发安装三个组件 ==========");
                SetStatusAll("安装中...", Color.FromArgb(230, 126, 34));
                _progressBar.Style = ProgressBarStyle.Marquee;
                _progressText.Text = "安装中，请稍候...";

                // Each installer runs on its own thread-pool task, so the three installs overlap.
                // Task.WhenAll returns results in array order, not in the order the installs
                // finish.
                var installTasks = installers.Select(inst => Task.Run(() => inst.InstallAsync())).ToArray();
                bool[] results = await Task.WhenAll(installTasks);

                _progressBar.Style = ProgressBarStyle.Continuous;
                SetProgress(1000, "安装流程结束");

                // 汇总结果
                string[] compNames = { "Nexus 启动栏", "Rainmeter 雨滴", "巨应壁纸" };
                int successCount = 0;
                // Index i lines up with _statusLabels[i], compNames[i] and installers[i], so each
                // card shows its own component's result.
                for (int i = 0; i < results.Length; i++)
                {
                    bool ok = results[i];
                    if (ok) successCount++;
                    SetChannelStatus(i, ok ? "✓ 完成" : "✗ 失败", ok ? Color.FromArgb(46, 204, 113) : Color.FromArgb(232, 17, 35));
                    Log($"{(ok ? "✓" : "✗")} {compNames[i]}{(ok ? " 部署完成" : " 部署失败（见上方日志）")}");
                }

                Log($"========== 部署结束：{successCount}/{results.Length} 成功 ==========");

                int failed = results.Length - successCount;
                // The caption set here survives the finally block only for these two values.
                // "重试失败项" is shown when at least one installer returned false.
                _btnStart.Text = failed > 0 ? "重试失败项" : "部署完成";

                // 创建桌面快捷方式 + 整理桌面（仅当有成功时）
                if (successCount > 0)
                {
                    try
                    {
                        // The shortcut points at the same fixed path ToggleBeauty tries first, not
                        // at anything inside deployDir.
                        Helpers.ShortcutHelper.CreateDesktopShortcut(
                            @"D:\桌面美化\Rainmeter\Rainmeter.exe",
                            "Rainmeter 雨滴", "");
                        Helpers.ShortcutHelper.CopyToDesktop(
                            Path.Combine(deployDir, "通用", "捷熊桌面美化使用说明.txt"),
                            "捷熊桌面美化使用说明.txt");
                        Helpers.ShortcutHelper.OrganizeBeautyFolder();
                        Helpers.ShortcutHelper.RefreshDesktop();
                        // Updates the toggle button right away, since the installs may have
                        // started the component processes.
                        CheckBeautyStatus(); // 刷新按钮状态
                    }
                    catch (Exception ex)
                    {
                        Log($"桌面整理失败: {ex.Message}");
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure before or during the installs ends up here. The "重试" caption is one
                // of the three that the finally block leaves in place.
                Log($"错误: {ex.Message}"); _progressText.Text = "部署失败"; _btnStart.Text = "重试";
            }
            finally
            {
                _running = false;
                _btnStart.Enabled = true;
                _btnStart.BackColor = Color.FromArgb(0, 122, 204);
                // Keeps an outcome caption such as "部署完成" on the button. Any other text, such as
                // the cancel caption "取消下载", is reset to the start label.
                if (_btnStart.Text != "部署完成" && _btnStart.Text != "重试失败项" && _btnStart.Text != "重试")
                    _btnStart.Text = "开 始 部 署";
            }
        }

        /// <summary>
        /// Reads installer messages of the form "[tag] body". For "[A] 安装完成", the closing bracket
        /// is at index 2 and the body is "安装完成", so the card turns green. A body containing "失败" or
        /// "超时" turns it red, and any other message leaves the card unchanged.
        /// </summary>
        private void UpdateChannelStatus(int index, string installerMsg)
        {
            // 解析安装日志中的关键状态
            if (installerMsg.StartsWith("["))
            {
                int end = installerMsg.IndexOf(']');
                if (end > 0)
                {
                    string body = installerMsg.Substring(end + 1).Trim();
                    // The completion words are checked before the failure words, so a body that
                    // contains both counts as a completion.
                    if (body.Contains("健康检查通过") || body.Contains("安装完成") || body.Contains("壁纸安装完成"))
                    {
                        SetChannelStatus(index, $"安装中 → 完成前", Color.FromArgb(46, 204, 113));
                    }
                    else if (body.Contains("失败") || body.Contains("超时"))
                    {
                        SetChannelStatus(index, "异常", Color.FromArgb(232, 17, 35));
                    }
                }
            }
        }

        private void SetStatusAll(string text, Color color)
        {
            for (int i = 0; i < _statusLabels.Length; i++)
                SetChannelStatus(i, text, color);
        }

        private void SetChannelStatus(int index, string text, Color color)
        {
            // Indexes outside the label array are ignored, which protects against an installer
            // array longer than the card set.
            if (index < 0 || index >= _statusLabels.Length) return;
            var lbl = _statusLabels[index];
            // Once the label's handle exists, the update is posted to the UI thread, because
            // installer callbacks arrive from worker threads. Before that, during construction, it
            // is set directly.
            if (lbl.IsHandleCreated)
                lbl.BeginInvoke(new Action(() => { lbl.Text = "● " + text; lbl.ForeColor = color; }));
            else
            { lbl.Text = "● " + text; lbl.ForeColor = color; }
        }

        private void SetProgress(int permille, string text)
        {
            if (_progressBar.IsHandleCreated)
                _progressBar.BeginInvoke(new Action(() => { _progressBar.Value = Math.Max(0, Math.Min(1000, permille)); _progressText.Text = text; }));
            else
            { _progressBar.Value = Math.Max(0, Math.Min(1000, permille)); _progressText.Text = text; }
        }

        private void Log(string msg)
        {
            // Each line gets a timestamp prefix, for example "[14:05:09] 拉取服务器清单...".
            string line = $"[{DateTime.Now:HH:mm:ss}] {msg}{Environment.NewLine}";
            if (_txtLog.IsHandleCreated)
                _txtLog.BeginInvoke(new Action(() =>
                {
                    _txtLog.AppendText(line);
                    // Moving the caret to the end and scrolling keeps the newest line in view
                    // after each append.
                    _txtLog.SelectionStart = _txtLog.TextLength;
                    _txtLog.ScrollToCaret();
                }));
            else
            {
                _txtLog.AppendText(line);
                _txtLog.SelectionStart = _txtLog.TextLength;
                _txtLog.ScrollToCaret();
            }
        }

        private static string FormatSize(long bytes)
        {
            // Uses binary units with one decimal place. For example, 1,572,864 bytes gives "1.5
            // MB", 1,536 bytes gives "1.5 KB", and 512 bytes gives "512 B".
            if (bytes >= 1024 * 1024) return (bytes / 1024.0 / 1024.0).ToString("0.0") + " MB";
            if (bytes >= 1024) return (bytes / 1024.0).ToString("0.0") + " KB";
            return bytes + " B";
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Closing is blocked while a deploy runs, so the awaits in StartDeployAsync never
            // resume on a closed form. The timer is disposed only once closing is allowed.
            if (_running)
            {
                MessageBox.Show("部署正在进行中，请等待完成后再关闭。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                e.Cancel = true;
                return;
            }
            base.OnFormClosing(e);
        }
    }
}
