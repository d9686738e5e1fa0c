using System.Drawing;
using System.Windows.Forms;

namespace GarmeNix.Modules.Reinstall
{
    /// <summary>
    /// Opens the reinstall window modally; Run returns only after the user closes it.
    /// </summary>
    public static class ReinstallEntry
    {
        public static void Run()
        {
            // A form shown with ShowDialog is not disposed on close, so it is wrapped in using.
            using (var form = new ReinstallForm())
                form.ShowDialog();
        }
    }
}

namespace GarmeNix.Modules.Reinstall
{
    /// <summary>
    /// Reinstall window with a left navigation bar and a right content area. Both pages show
    /// placeholder text only.
    /// </summary>
    public class ReinstallForm : Form
    {
        // 导航栏
        private Panel _navPanel;
        private Label _lblTitle;
        private Label _lblVersion;
        private Label _navItem1;
        private Label _navItem2;

        // 内容区
        private Panel _contentPanel;

        // 配色
        private readonly Color _navBg = Color.FromArgb(21, 101, 192);
        private readonly Color _contentBg = Color.FromArgb(227, 242, 253);
        private readonly Color _cardBg = Color.White;
        private readonly Color _primary = Color.FromArgb(33, 150, 243);
        private readonly Color _warning = Color.FromArgb(255, 152, 0);
        private readonly Color _textDark = Color.FromArgb(38, 50, 56);
        private readonly Color _textLight = Color.White;

        public ReinstallForm()
        {
            InitializeUI();
        }

        private void InitializeUI()
        {
            this.Text = "重装系统 - norsarex";
            this.Size = new Size(900, 600);
            this.FormBorderStyle = FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.BackColor = _contentBg;
            this.Font = new Font("微软雅黑", 9F);

            // ===== 左侧导航栏 =====
            _navPanel = new Panel();
            // Navigation bar (200 wide) and content panel (700 wide, placed at x = 200) together
            // fill the 900-pixel width set for the form.
            _navPanel.Size = new Size(200, 600);
            _navPanel.Location = new Point(0, 0);
            _navPanel.BackColor = _navBg;
            this.Controls.Add(_navPanel);

            _lblTitle = new Label();
            _lblTitle.Text = "重装系统";
            _lblTitle.Font = new Font("微软雅黑", 14F, FontStyle.Bold);
            _lblTitle.ForeColor = _textLight;
            _lblTitle.Location = new Point(20, 20);
            _lblTitle.AutoSize = true;
            _navPanel.Controls.Add(_lblTitle);

            _navItem1 = new Label();
            _navItem1.Text = "  一键重装";
            _navItem1.Font = new Font("微软雅黑", 10F);
            _navItem1.ForeColor = _textLight;
            // Lighter blue marks the selected item; page 1 starts selected, matching the ShowPage1
            // call at the end of setup.
            _navItem1.BackColor = Color.FromArgb(30, 136, 229);
            _navItem1.Size = new Size(200, 45);
            _navItem1.Location = new Point(0, 80);
            _navItem1.TextAlign = ContentAlignment.MiddleLeft;
            _navItem1.Cursor = Cursors.Hand;
            _navItem1.Click += (s, e) => SelectNav(1);
            _navPanel.Controls.Add(_navItem1);

            _navItem2 = new Label();
            _navItem2.Text = "  重装常用软件";
            _navItem2.Font = new Font("微软雅黑", 10F);
            _navItem2.ForeColor = _textLight;
            _navItem2.BackColor = _navBg;
            _navItem2.Size = new Size(200, 45);
            _navItem2.Location = new Point(0, 125);
            _navItem2.TextAlign = ContentAlignment.MiddleLeft;
            _navItem2.Cursor = Cursors.Hand;
            _navItem2.Click += (s, e) => SelectNav(2);
            _navPanel.Controls.Add(_navItem2);

            _lblVersion = new Label();
            _lblVersion.Text = "v1.0.0";
            _lblVersion.Font = new Font("微软雅黑", 8F);
            _lblVersion.ForeColor = Color.FromArgb(187, 222, 251);
            _lblVersion.Location = new Point(10, 560);
            _lblVersion.AutoSize = true;
            _navPanel.Controls.Add(_lblVersion);

            // ===== 右侧内容区 =====
            _contentPanel = new Panel();
            _contentPanel.Size = new Size(700, 600);
            _contentPanel.Location = new Point(200, 0);
            _contentPanel.BackColor = _contentBg;
            this.Controls.Add(_contentPanel);

            // 默认显示第一个页面
            ShowPage1();
        }

        /// <summary>
        /// Any index other than 1 selects page 2. The highlight colours here must match the ones
        /// set in InitializeUI.
        /// </summary>
        private void SelectNav(int index)
        {
            if (index == 1)
            {
                _navItem1.BackColor = Color.FromArgb(30, 136, 229);
                _navItem2.BackColor = _navBg;
                ShowPage1();
            }
            else
            {
                _navItem1.BackColor = _navBg;
                _navItem2.BackColor = Color.FromArgb(30, 136, 229);
                ShowPage2();
            }
        }

        private void ShowPage1()
        {
            // Disposing a control also removes it, so the old page's controls are released.
            while (_contentPanel.Controls.Count > 0) _contentPanel.Controls[0].Dispose();

            var lblTitle = new Label();
            lblTitle.Text = "一键重装";
            lblTitle.Font = new Font("微软雅黑", 16F, FontStyle.Bold);
            lblTitle.ForeColor = _textDark;
            lblTitle.Location = new Point(30, 20);
            lblTitle.AutoSize = true;
            _contentPanel.Controls.Add(lblTitle);

            // 占位卡片
            var cardPanel = new Panel();
            cardPanel.Size = new Size(640, 400);
            cardPanel.Location = new Point(30, 70);
            cardPanel.BackColor = _cardBg;
            cardPanel.BorderStyle = BorderStyle.FixedSingle;
            _contentPanel.Controls.Add(cardPanel);

            var lblPlaceholder = new Label();
            lblPlaceholder.Text = "全新系统安装\n自动驱动安装\n自动软件部署\n\n（功能开发中）";
            lblPlaceholder.Font = new Font("微软雅黑", 12F);
            lblPlaceholder.ForeColor = Color.FromArgb(117, 117, 117);
            lblPlaceholder.Location = new Point(30, 30);
            lblPlaceholder.Size = new Size(580, 340);
            cardPanel.Controls.Add(lblPlaceholder);
        }

        private void ShowPage2()
        {
            while (_contentPanel.Controls.Count > 0) _contentPanel.Controls[0].Dispose();

            var lblTitle = new Label();
            lblTitle.Text = "重装常用软件";
            lblTitle.Font = new Font("微软雅黑", 16F, FontStyle.Bold);
            lblTitle.ForeColor = _textDark;
            lblTitle.Location = new Point(30, 20);
            lblTitle.AutoSize = true;
            _contentPanel.Controls.Add(lblTitle);

            // 占位卡片
            var cardPanel = new Panel();
            cardPanel.Size = new Size(640, 400);
            cardPanel.Location = new Point(30, 70);
            cardPanel.BackColor = _cardBg;
            cardPanel.BorderStyle = BorderStyle.FixedSingle;
            _contentPanel.Controls.Add(cardPanel);

            var lblPlaceholder = new Label();
            lblPlaceholder.Text = "常用软件一键安装\n办公/娱乐/工具\n自动配置优化\n\n（功能开发中）";
            lblPlaceholder.Font = new Font("微软雅黑", 12F);
            lblPlaceholder.ForeColor = Color.FromArgb(117, 117, 117);
            lblPlaceholder.Location = new Point(30, 30);
            lblPlaceholder.Size = new Size(580, 340);
            cardPanel.Controls.Add(lblPlaceholder);
        }
    }
}
