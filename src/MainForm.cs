using System;
using System.Drawing;
using System.Windows.Forms;
using GarmeNix.Features;
using GarmeNix.Modules.SysOptimize;
using GarmeNix.Modules.NewMachine;
using GarmeNix.Modules.SystemToolbox;
using GarmeNix.Modules.Reinstall;

namespace GarmeNix
{
    /// <summary>
    /// Dashboard with five cards, each opening a module. Module windows are modal except the
    /// beautify window.
    /// </summary>
    public class MainForm : Form
    {
        private StatusStrip statusStrip;
        private ToolStripStatusLabel statusLabel;
        private string appDir = AppDomain.CurrentDomain.BaseDirectory;

        public MainForm()
        {
            InitializeUI();
        }

        private void InitializeUI()
        {
            this.Text = "norsarex v1.0";
            this.Size = new Size(900, 650);
            this.StartPosition = FormStartPosition.CenterScreen;
            this.BackColor = Color.FromArgb(32, 32, 32);
            this.ForeColor = Color.White;
            this.Font = new Font("微软雅黑", 9F);
            this.MinimumSize = new Size(800, 600);

            var headerPanel = new Panel { Dock = DockStyle.Top, Height = 70, BackColor = Color.FromArgb(45, 45, 48) };
            var titleLabel = new Label { Text = "norsarex", Font = new Font("微软雅黑", 18F, FontStyle.Bold), ForeColor = Color.FromArgb(0, 122, 204), AutoSize = true, Location = new Point(30, 18) };
            var versionLabel = new Label { Text = "v1.0", ForeColor = Color.FromArgb(120, 120, 120), AutoSize = true, Location = new Point(280, 28) };
            // Shows only the first 8 characters of the token. A token shorter than 8 characters,
            // or a null one, shows a plain label so Substring cannot throw.
            string idText = (LoginForm.AuthToken != null && LoginForm.AuthToken.Length >= 8)
                ? "已认证: " + LoginForm.AuthToken.Substring(0,8)+"..."
                : "已认证";
            var authLabel = new Label { Text = idText, ForeColor = Color.FromArgb(46, 204, 113), AutoSize = true, Location = new Point(600, 28), TextAlign = ContentAlignment.MiddleRight };
            headerPanel.Controls.Add(titleLabel);
            headerPanel.Controls.Add(versionLabel);
            headerPanel.Controls.Add(authLabel);

            var cardPanel = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = Color.FromArgb(32, 32, 32), Padding = new Padding(30, 20, 30, 20), WrapContents = true };

            cardPanel.Controls.Add(CreateCard("美化部署", "Nexus启动栏\nRainmeter雨滴\n动态壁纸", Color.FromArgb(155, 89, 182), OpenBeautyDeploy));
            cardPanel.Controls.Add(CreateCard("新机开荒", "硬件检测\n常用软件\n系统设置", Color.FromArgb(46, 204, 113), OpenNewMachine));
            cardPanel.Controls.Add(CreateCard("系统工具箱", "系统激活\nDefender开关\n电源高性能", Color.FromArgb(52, 152, 219), OpenSystemToolbox));
            cardPanel.Controls.Add(CreateCard("重装系统", "一键重装\n常用软件重装\n系统备份", Color.FromArgb(230, 126, 34), OpenReinstall));
            cardPanel.Controls.Add(CreateCard("关于", "版本信息\n使用帮助\n工作室", Color.FromArgb(149, 165, 166), ShowAbout));

            statusStrip = new StatusStrip { BackColor = Color.FromArgb(20, 20, 20), ForeColor = Color.FromArgb(180, 180, 180) };
            statusLabel = new ToolStripStatusLabel { Text = "就绪", ForeColor = Color.FromArgb(180, 180, 180) };
            statusStrip.Items.Add(statusLabel);

            // Add order matters for docking: the Fill panel is added first so the Top header and
            // bottom status strip are laid out before it takes the space that remains.
            this.Controls.Add(cardPanel);
            this.Controls.Add(headerPanel);
            this.Controls.Add(statusStrip);
        }

        /// <summary>
        /// Returns a clickable card. The same action is wired to every child because clicks on a
        /// child control do not bubble up to the parent panel.
        /// </summary>
        private Panel CreateCard(string title, string desc, Color accentColor, Action onClick)
        {
            var card = new Panel { Size = new Size(240, 140), Margin = new Padding(12), BackColor = Color.FromArgb(45, 45, 48), BorderStyle = BorderStyle.FixedSingle, Cursor = Cursors.Hand };
            var accentBar = new Panel { Dock = DockStyle.Top, Height = 4, BackColor = accentColor };
            var titleLabel = new Label { Text = title, Font = new Font("微软雅黑", 14F, FontStyle.Bold), ForeColor = Color.White, AutoSize = true, Location = new Point(20, 20) };
            var descLabel = new Label { Text = desc, ForeColor = Color.FromArgb(160, 160, 160), AutoSize = true, Location = new Point(20, 60), Font = new Font("微软雅黑", 9F) };
            card.Controls.Add(accentBar);
            card.Controls.Add(titleLabel);
            card.Controls.Add(descLabel);
            card.Click += (s,e) => onClick();
            titleLabel.Click += (s,e) => onClick();
            descLabel.Click += (s,e) => onClick();
            accentBar.Click += (s,e) => onClick();
            // Hover colour is set only on the card itself, so moving over a child label raises
            // MouseLeave and removes the highlight.
            card.MouseEnter += (s,e) => { card.BackColor = Color.FromArgb(55, 55, 60); };
            card.MouseLeave += (s,e) => { card.BackColor = Color.FromArgb(45, 45, 48); };
            return card;
        }

        /// <summary>
        /// No card is wired to this method.
        /// </summary>
        private void OpenSystemOptimize()
        {
            SetStatus("打开系统优化模块...");
            try
            {
                SysOptimizeEntry.Run();
                SetStatus("✓ 系统优化模块已关闭");
            }
            catch (Exception ex)
            {
                MessageBox.Show("系统优化模块启动失败: " + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                SetStatus("✗ 系统优化模块启动失败");
            }
        }

        private BeautyDeployForm _beautyForm;

        /// <summary>
        /// Non-modal window kept in a field so a second click reuses it instead of opening a
        /// duplicate.
        /// </summary>
        private void OpenBeautyDeploy()
        {
            SetStatus("打开美化部署模块...");
            // 防止重复打开：如果窗口已存在且未关闭，将其带到前台
            if (_beautyForm != null && !_beautyForm.IsDisposed)
            {
                _beautyForm.Activate();
                return;
            }
            _beautyForm = new BeautyDeployForm(LoginForm.AuthToken, Environment.GetEnvironmentVariable("TOOLBOX_SERVER_URL") ?? "https://toolbox-server.example");
            // Clearing the field on close lets the next click create a new window.
            _beautyForm.FormClosed += (s, e) =>
            {
                _beautyForm = null;
                SetStatus("美化部署已退出");
            };
            _beautyForm.Show();
        }

        private void OpenNewMachine()
        {
            SetStatus("打开新机开荒模块...");
            try
            {
                // Run shows a modal dialog, so the "closed" status below is set only after the
                // user closes the module. Exceptions raised inside it land in this catch as well.
                NewMachineEntry.Run();
                SetStatus("✓ 新机开荒模块已关闭");
            }
            catch (Exception ex)
            {
                MessageBox.Show("新机开荒模块启动失败: " + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                SetStatus("✗ 新机开荒模块启动失败");
            }
        }



        private void OpenSystemToolbox()
        {
            SetStatus("打开系统工具箱模块...");
            try
            {
                SystemToolboxEntry.Run();
                SetStatus("✓ 系统工具箱模块已关闭");
            }
            catch (Exception ex)
            {
                MessageBox.Show("系统工具箱模块启动失败: " + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                SetStatus("✗ 系统工具箱模块启动失败");
            }
        }

        private void OpenReinstall()
        {
            SetStatus("打开重装系统模块...");
            try
            {
                ReinstallEntry.Run();
                SetStatus("✓ 重装系统模块已关闭");
            }
            catch (Exception ex)
            {
                MessageBox.Show("重装系统模块启动失败: " + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                SetStatus("✗ 重装系统模块启动失败");
            }
        }

        private void PlaceholderFeature()
        {
            MessageBox.Show("该模块正在开发中，敬请期待", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        private void ShowAbout()
        {
            MessageBox.Show("norsarex v1.0\n\n专为远程运维打造的工具箱\n\n功能模块：\n• 美化部署\n• 系统优化\n• 新机开荒\n• 远程工具\n• 应用管理\n\n© 2026 rendador", "关于", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// The DoEvents call repaints the status at once, even when a modal dialog follows straight
        /// after.
        /// </summary>
        private void SetStatus(string msg)
        {
            if (statusLabel != null)
            {
                statusLabel.Text = "[" + DateTime.Now.ToString("HH:mm:ss") + "] " + msg;
            }
            Application.DoEvents();
        }
    }
}
