using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using GarmeNix.Features.Helpers;
using Microsoft.Win32;

namespace GarmeNix.Modules.NewMachine
{
    /// <summary>
    /// New-machine window: a left navigation bar with three pages (硬件检测, 常用软件, 系统设置), each
    /// a row of three cards, and a log line at the bottom that shows the last result. All measures
    /// come from UiConstants.
    /// </summary>
    public class NewMachineForm : Form
    {
        private const string AdvancedKey = @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Explorer\Advanced";
        private const string NewStartPanelKey = @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Explorer\HideDesktopIcons\NewStartPanel";
        // Left edge and top of the card row inside the content area.
        private const int CardLeft = 12;
        private const int CardTop = 70;

        private Panel _contentPanel;
        private Label _lblLog;
        private Button[] _navButtons;

        // 配色
        private readonly Color _navBg = Color.FromArgb(30, 130, 76);
        private readonly Color _navSelected = Color.FromArgb(46, 204, 113);
        private readonly Color _contentBg = Color.FromArgb(32, 32, 32);
        private readonly Color _cardBg = Color.FromArgb(45, 45, 48);

        public NewMachineForm()
        {
            InitializeUI();
        }

        private void InitializeUI()
        {
            this.Text = "新机开荒 - norsarex";
            this.Size = new Size(UiConstants.WindowWidth, UiConstants.WindowHeight);
            this.FormBorderStyle = FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.BackColor = _contentBg;
            this.ForeColor = Color.White;
            this.Font = new Font("微软雅黑", 9F);

            // ===== 左侧导航栏 =====
            var navPanel = new Panel { Dock = DockStyle.Left, Width = UiConstants.NavWidth, BackColor = _navBg };
            navPanel.Controls.Add(new Label { Text = "新机开荒", Font = new Font("微软雅黑", 14F, FontStyle.Bold), AutoSize = true, Location = new Point(20, 16) });
            string[] pages = { "硬件检测", "常用软件", "系统设置" };
            _navButtons = new Button[pages.Length];
            for (int i = 0; i < pages.Length; i++)
            {
                int index = i;
                var btn = new Button
                {
                    Text = pages[i],
                    Size = new Size(UiConstants.NavBtnWidth, UiConstants.NavBtnHeight),
                    Location = new Point((UiConstants.NavWidth - UiConstants.NavBtnWidth) / 2, UiConstants.NavBtnStartY + i * UiConstants.NavBtnGapY),
                    FlatStyle = FlatStyle.Flat,
                    Font = new Font("微软雅黑", 10F),
                    Cursor = Cursors.Hand
                };
                btn.FlatAppearance.BorderSize = 0;
                btn.Click += (s, e) => SelectNav(index);
                _navButtons[i] = btn;
                navPanel.Controls.Add(btn);
            }

            // ===== 底部日志行 =====
            _lblLog = new Label { Dock = DockStyle.Bottom, Height = UiConstants.LogHeight, BackColor = Color.FromArgb(20, 20, 20), ForeColor = Color.FromArgb(180, 180, 180), TextAlign = ContentAlignment.MiddleLeft, Text = "就绪" };

            // ===== 右侧内容区 =====
            _contentPanel = new Panel { Dock = DockStyle.Fill, BackColor = _contentBg };

            // Docking runs from the last control added: the nav bar takes the full left side, the
            // log line the bottom of what is left, and the content area the rest.
            this.Controls.Add(_contentPanel);
            this.Controls.Add(_lblLog);
            this.Controls.Add(navPanel);

            SelectNav(0);
        }

        private void SelectNav(int index)
        {
            for (int i = 0; i < _navButtons.Length; i++)
                _navButtons[i].BackColor = i == index ? _navSelected : _navBg;
            if (index == 0) ShowHardwarePage();
            else if (index == 1) ShowSoftwarePage();
            else ShowSettingsPage();
        }

        /// <summary>
        /// Read from this machine each time the page opens. The CPU name is Windows' registry value
        /// and is shown as 未知 where there is none.
        /// </summary>
        private void ShowHardwarePage()
        {
            ShowPage("硬件检测");
            string cpu = Registry.GetValue(@"HKEY_LOCAL_MACHINE\HARDWARE\DESCRIPTION\System\CentralProcessor\0", "ProcessorNameString", null) as string;
            AddCard(0, "CPU", (cpu ?? "未知").Trim() + "\n核心数: " + Environment.ProcessorCount, null);
            ulong memory = new Microsoft.VisualBasic.Devices.ComputerInfo().TotalPhysicalMemory;
            AddCard(1, "内存", ToGb(memory), null);
            var drives = DriveInfo.GetDrives().Where(d => d.IsReady)
                .Select(d => $"{d.Name} {ToGb((ulong)d.TotalSize)}，可用 {ToGb((ulong)d.AvailableFreeSpace)}");
            AddCard(2, "硬盘", string.Join("\n", drives), null);
            SetLog("硬件信息已读取");
        }

        private void ShowSoftwarePage()
        {
            ShowPage("常用软件");
            string[][] apps =
            {
                new[] { "7-Zip", "7zip.7zip" },
                new[] { "Google Chrome", "Google.Chrome" },
                new[] { "微信", "Tencent.WeChat" }
            };
            for (int i = 0; i < apps.Length; i++)
            {
                string name = apps[i][0], id = apps[i][1];
                AddCard(i, name, "点击安装 (winget)", () => InstallApp(name, id));
            }
        }

        private void ShowSettingsPage()
        {
            ShowPage("系统设置");
            AddCard(0, "显示文件扩展名", "HideFileExt=0", () => ApplySetting("显示文件扩展名", AdvancedKey, "HideFileExt", 0));
            AddCard(1, "显示隐藏文件", "Hidden=1", () => ApplySetting("显示隐藏文件", AdvancedKey, "Hidden", 1));
            AddCard(2, "桌面显示此电脑", "此电脑图标", () => ApplySetting("桌面显示此电脑", NewStartPanelKey, "{20D04FE0-3AEA-1069-A2D8-08002B30309D}", 0));
        }

        private async void InstallApp(string name, string id)
        {
            SetLog($"正在安装 {name}...");
            try
            {
                var (exitCode, output) = await Task.Run(() => ProcessHelper.RunCommand("winget",
                    $"install --id {id} -e --silent --accept-package-agreements --accept-source-agreements"));
                SetLog($"{(exitCode == 0 ? "✓" : "✗")} {name} 安装结束，退出码 {exitCode}: {output.Replace(Environment.NewLine, " ")}");
            }
            catch (Exception ex)
            {
                SetLog($"✗ {name} 安装失败: {ex.Message}");
            }
        }

        private void ApplySetting(string title, string key, string name, int value)
        {
            try
            {
                Registry.SetValue(key, name, value, RegistryValueKind.DWord);
                SetLog($"✓ 已设置{title}（{name}={value}），重启 Explorer 后生效");
            }
            catch (Exception ex)
            {
                SetLog($"✗ 设置{title}失败: {ex.Message}");
            }
        }

        private void ShowPage(string title)
        {
            _contentPanel.Controls.Clear();
            _contentPanel.Controls.Add(new Label { Text = title, Font = new Font("微软雅黑", 16F, FontStyle.Bold), AutoSize = true, Location = new Point(CardLeft, 20) });
        }

        /// <summary>
        /// One card of the row, at Card1X, Card2X or Card3X. A card without an action only shows
        /// its text.
        /// </summary>
        private void AddCard(int index, string title, string body, Action onClick)
        {
            int[] cardX = { UiConstants.Card1X, UiConstants.Card2X, UiConstants.Card3X };
            var card = new Button
            {
                Text = title + "\n" + body,
                Size = new Size(UiConstants.CardWidth, UiConstants.CardHeight),
                Location = new Point(CardLeft + cardX[index], CardTop),
                BackColor = _cardBg,
                FlatStyle = FlatStyle.Flat,
                TextAlign = ContentAlignment.TopLeft,
                Cursor = onClick != null ? Cursors.Hand : Cursors.Default
            };
            if (onClick != null)
                card.Click += (s, e) => onClick();
            _contentPanel.Controls.Add(card);
        }

        private void SetLog(string msg)
        {
            _lblLog.Text = "[" + DateTime.Now.ToString("HH:mm:ss") + "] " + msg;
        }

        private static string ToGb(ulong bytes)
        {
            return (bytes / 1024.0 / 1024.0 / 1024.0).ToString("0.0") + " GB";
        }
    }
}
