using System;
using System.Drawing;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace GarmeNix
{
    /// <summary>
    /// Sign-in dialog shown before the dashboard. Closing with DialogResult.OK is the only path
    /// that lets Program open MainForm; AuthToken is set before that close.
    /// </summary>
    public class LoginForm : Form
    {
        private TextBox txtPassword;
        private Button btnLogin;
        private Label lblError;
        private Label lblStatus;

        /// <summary>
        /// Counts only non-success HTTP replies; timeouts and other exceptions never increment it,
        /// so network failures do not use up attempts.
        /// </summary>
        private int loginAttempts = 0;
        private const int MAX_ATTEMPTS = 3;
        /// <summary>
        /// Static so MainForm and BeautyDeployForm can read it after this dialog closes. It stays
        /// null until a 2xx reply carrying a "token" field is parsed.
        /// </summary>
        public static string AuthToken { get; set; }
        private readonly string SERVER_URL = Environment.GetEnvironmentVariable("TOOLBOX_SERVER_URL") ?? "https://toolbox-server.example";

        public LoginForm()
        {
            InitializeUI();
        }

        private void InitializeUI()
        {
            this.Text = "norsarex - 登录";
            this.Size = new Size(420, 320);
            this.StartPosition = FormStartPosition.CenterScreen;
            this.BackColor = Color.FromArgb(32, 32, 32);
            this.ForeColor = Color.White;
            this.Font = new Font("微软雅黑", 10F);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;

            var lblTitle = new Label
            {
                Text = "norsarex",
                Font = new Font("微软雅黑", 18F, FontStyle.Bold),
                ForeColor = Color.FromArgb(0, 122, 204),
                AutoSize = true,
                Location = new Point(60, 25)
            };

            var lblPwd = new Label
            {
                Text = "请输入访问密码",
                ForeColor = Color.FromArgb(160, 160, 160),
                AutoSize = true,
                Location = new Point(140, 68)
            };

            this.txtPassword = new TextBox
            {
                Size = new Size(260, 35),
                Location = new Point(80, 100),
                UseSystemPasswordChar = true,
                Font = new Font("微软雅黑", 14F),
                BackColor = Color.FromArgb(45, 45, 48),
                ForeColor = Color.White,
                BorderStyle = BorderStyle.FixedSingle,
                TextAlign = HorizontalAlignment.Center
            };
            this.txtPassword.KeyPress += TxtPassword_KeyPress;

            this.btnLogin = new Button
            {
                Text = "登 录",
                Size = new Size(260, 45),
                Location = new Point(80, 150),
                BackColor = Color.FromArgb(0, 122, 204),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("微软雅黑", 12F, FontStyle.Bold),
                Cursor = Cursors.Hand
            };
            this.btnLogin.FlatAppearance.BorderSize = 0;
            this.btnLogin.Click += BtnLogin_Click;

            this.lblError = new Label
            {
                Text = "",
                ForeColor = Color.FromArgb(232, 17, 35),
                AutoSize = true,
                Location = new Point(120, 210),
                Font = new Font("微软雅黑", 9F)
            };

            this.lblStatus = new Label
            {
                Text = "",
                ForeColor = Color.FromArgb(46, 204, 113),
                AutoSize = true,
                Location = new Point(120, 235),
                Font = new Font("微软雅黑", 9F)
            };

            this.Controls.Add(lblTitle);
            this.Controls.Add(lblPwd);
            this.Controls.Add(txtPassword);
            this.Controls.Add(btnLogin);
            this.Controls.Add(lblError);
            this.Controls.Add(lblStatus);

            // Enter already triggers btnLogin through AcceptButton; the KeyPress handler below
            // also catches Enter while the text box has focus.
            this.AcceptButton = btnLogin;
        }

        private void TxtPassword_KeyPress(object sender, KeyPressEventArgs e)
        {
            if (e.KeyChar == (char)Keys.Enter)
            {
                // Marking the key handled stops the default beep and keeps a second Enter press
                // from reaching the box.
                e.Handled = true;
                BtnLogin_Click(sender, e);
            }
        }

        private async void BtnLogin_Click(object sender, EventArgs e)
        {
            // The check runs at the start of the next click, not right after the third failure.
            // With MAX_ATTEMPTS 3, the dialog closes on the fourth click, which sends no request.
            if (loginAttempts >= MAX_ATTEMPTS)
            {
                lblError.Text = "错误次数过多，程序退出";
                // Cancel makes Program skip MainForm, so the application ends.
                this.DialogResult = DialogResult.Cancel;
                this.Close();
                return;
            }

            btnLogin.Enabled = false;
            txtPassword.Enabled = false;
            lblStatus.Text = "正在连接服务器...";
            lblError.Text = "";
            // Pumps messages so the disabled controls and status text repaint before the request
            // starts.
            Application.DoEvents();

            try
            {
                using (var client = new HttpClient())
                {
                    // When this timeout fires, HttpClient throws TaskCanceledException, which the
                    // first catch turns into the timeout message.
                    client.Timeout = TimeSpan.FromSeconds(10);
                    var serializer = new System.Web.Script.Serialization.JavaScriptSerializer();
                    string json = serializer.Serialize(new { Password = txtPassword.Text });
                    var content = new StringContent(json, System.Text.Encoding.UTF8, "application/json");

                    var response = await client.PostAsync($"{SERVER_URL}/auth", content);
                    string responseText = await response.Content.ReadAsStringAsync();

                    if (response.IsSuccessStatusCode)
                    {
                        // A 2xx body without a "token" key throws KeyNotFoundException here. The
                        // general catch then shows it as a connection failure, with no attempt
                        // counted.
                        var result = serializer.Deserialize<System.Collections.Generic.Dictionary<string, object>>(responseText);
                        AuthToken = result["token"].ToString();
                        lblStatus.Text = "✓ 认证成功，正在进入...";
                        Application.DoEvents();
                        // Short pause so the success text is visible before the dialog closes.
                        await Task.Delay(500);
                        this.DialogResult = DialogResult.OK;
                        this.Close();
                        return;
                    }
                    else
                    {
                        loginAttempts++;
                        lblStatus.Text = "";
                        int sc = (int)response.StatusCode;
                        // Server errors (5xx) still count as an attempt but show the status code
                        // instead of the remaining count. Example: a first 503 leaves two
                        // attempts.
                        if (sc >= 500)
                        {
                            lblError.Text = "服务器错误(" + sc + ")，请稍后再试";
                        }
                        else
                        {
                            // Example: after the second wrong password, left = 3 - 2 = 1.
                            int left = MAX_ATTEMPTS - loginAttempts;
                            lblError.Text = "密码错误（剩余" + left + "次）";
                        }
                        txtPassword.Enabled = true;
                        txtPassword.SelectAll();
                        txtPassword.Focus();
                    }
                }
            }
            catch (TaskCanceledException)
            {
                lblStatus.Text = "";
                lblError.Text = "连接服务器超时，请检查网络";
            }
            catch (Exception ex)
            {
                lblStatus.Text = "";
                lblError.Text = "连接失败: " + ex.Message;
            }
            finally
            {
                // Runs on every path, including the success return; the controls are re-enabled
                // even as the form closes.
                btnLogin.Enabled = true;
                txtPassword.Enabled = true;
            }
        }
    }
}
