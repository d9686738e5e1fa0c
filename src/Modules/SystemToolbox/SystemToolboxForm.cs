using System;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using GarmeNix.Features.Helpers;
using Microsoft.Win32;

namespace GarmeNix.Modules.SystemToolbox
{
    /// <summary>
    /// System toolbox window: Windows activation with the key already installed, the Defender
    /// real-time protection policy, and the High performance power scheme. Each outcome goes to
    /// the log box.
    /// </summary>
    public class SystemToolboxForm : Form
    {
        private const string DefenderKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\Policies\Microsoft\Windows Defender\Real-Time Protection";
        private const string HighPerformanceScheme = "8c5e7fda-e8bf-4a96-9a85-20a6e0a39ae5";

        private Button _btnDefender;
        private TextBox _txtLog;

        public SystemToolboxForm()
        {
            InitializeUI();
        }

        private void InitializeUI()
        {
            this.Text = "系统工具箱 - norsarex";
            this.Size = new Size(660, 440);
            this.FormBorderStyle = FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.BackColor = Color.FromArgb(32, 32, 32);
            this.ForeColor = Color.White;
            this.Font = new Font("微软雅黑", 9F);

            var lblTitle = new Label { Text = "系统工具箱", Font = new Font("微软雅黑", 16F, FontStyle.Bold), ForeColor = Color.FromArgb(52, 152, 219), AutoSize = true, Location = new Point(24, 18) };

            var btnActivate = CreateButton("系统激活", 24);
            btnActivate.Click += (s, e) => RunAndLog("系统激活", "cscript",
                $"//Nologo \"{Path.Combine(Environment.SystemDirectory, "slmgr.vbs")}\" /ato");

            _btnDefender = CreateButton("", 224);
            _btnDefender.Click += (s, e) => ToggleDefender();

            var btnPower = CreateButton("电源高性能", 424);
            btnPower.Click += (s, e) => RunAndLog("电源高性能", "powercfg", "/setactive " + HighPerformanceScheme);

            _txtLog = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Location = new Point(24, 150), Size = new Size(596, 230), BackColor = Color.FromArgb(24, 24, 24), ForeColor = Color.FromArgb(200, 200, 200), Font = new Font("Consolas", 9f), BorderStyle = BorderStyle.FixedSingle };

            this.Controls.Add(lblTitle);
            this.Controls.Add(btnActivate);
            this.Controls.Add(_btnDefender);
            this.Controls.Add(btnPower);
            this.Controls.Add(_txtLog);

            UpdateDefenderButton();
        }

        private Button CreateButton(string text, int x)
        {
            var btn = new Button { Text = text, Size = new Size(196, 70), Location = new Point(x, 64), BackColor = Color.FromArgb(45, 45, 48), ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Font = new Font("微软雅黑", 10F), Cursor = Cursors.Hand };
            btn.FlatAppearance.BorderColor = Color.FromArgb(52, 152, 219);
            return btn;
        }

        /// <summary>
        /// Runs the command off the UI thread and logs its exit code and output; a command that
        /// cannot be started is logged as a failure.
        /// </summary>
        private async void RunAndLog(string title, string fileName, string arguments)
        {
            Log($"{title}: {fileName} {arguments}");
            try
            {
                var (exitCode, output) = await Task.Run(() => ProcessHelper.RunCommand(fileName, arguments));
                Log(output);
                Log($"{(exitCode == 0 ? "✓" : "✗")} {title} 结束，退出码 {exitCode}");
            }
            catch (Exception ex)
            {
                Log($"✗ {title} 失败: {ex.Message}");
            }
        }

        /// <summary>
        /// The policy value DisableRealtimeMonitoring: 1 = off; 0 or no value = on.
        /// </summary>
        private bool IsRealtimeProtectionOff()
        {
            return Registry.GetValue(DefenderKey, "DisableRealtimeMonitoring", null) is int value && value == 1;
        }

        private void ToggleDefender()
        {
            try
            {
                int newValue = IsRealtimeProtectionOff() ? 0 : 1;
                Registry.SetValue(DefenderKey, "DisableRealtimeMonitoring", newValue, RegistryValueKind.DWord);
                Log($"✓ Defender 实时保护已{(newValue == 1 ? "关闭" : "开启")}（DisableRealtimeMonitoring={newValue}）");
            }
            catch (Exception ex)
            {
                Log($"✗ Defender 设置失败: {ex.Message}");
            }
            UpdateDefenderButton();
        }

        private void UpdateDefenderButton()
        {
            _btnDefender.Text = "Defender开关\n当前：" + (IsRealtimeProtectionOff() ? "已关闭" : "已开启");
        }

        private void Log(string msg)
        {
            _txtLog.AppendText($"[{DateTime.Now:HH:mm:ss}] {msg}{Environment.NewLine}");
        }
    }
}
