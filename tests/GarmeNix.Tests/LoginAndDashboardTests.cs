using System.Net;
using System.Windows.Forms;
using GarmeNix;
using GarmeNix.Features;
using GarmeNix.Modules.Reinstall;
using Xunit;

public class LoginAndDashboardTests
{
    private static (LoginForm, Label, Label) Login(string password)
    {
        var login = new LoginForm();
        login.Show();
        Ui.Field<TextBox>(login, "txtPassword").Text = password;
        return (login, Ui.Field<Label>(login, "lblError"), Ui.Field<Label>(login, "lblStatus"));
    }

    private static void Attempt(LoginForm login, Label error, string expected)
    {
        Ui.Click(Ui.Field<Button>(login, "btnLogin"));
        Ui.Pump(() => error.Text.StartsWith(expected));
    }

    [Fact]
    public void Right_password_signs_in_with_a_new_token()
    {
        using (new Server())
        {
            var (login, _, status) = Login("pw");
            Ui.Click(Ui.Field<Button>(login, "btnLogin"));
            Ui.Pump(() => login.DialogResult == DialogResult.OK);
            Assert.Equal("✓ 认证成功，正在进入...", status.Text);
            Assert.Matches("^[0-9a-f]{32}$", LoginForm.AuthToken);
        }
    }

    [Fact]
    public void Connection_failure_is_not_counted_and_the_fourth_click_after_three_wrong_passwords_cancels()
    {
        int port = Ui.FreePort();
        System.Environment.SetEnvironmentVariable("TOOLBOX_SERVER_URL", "http://127.0.0.1:" + port);
        var (login, error, _) = Login("wrong");
        Attempt(login, error, "连接失败: ");
        using (new Server(port))
        {
            Attempt(login, error, "密码错误（剩余2次）");
            Attempt(login, error, "密码错误（剩余1次）");
            Attempt(login, error, "密码错误（剩余0次）");
            Ui.Click(Ui.Field<Button>(login, "btnLogin"));
            Assert.Equal(DialogResult.Cancel, login.DialogResult);
            Assert.True(login.IsDisposed);
        }
    }

    [Fact]
    public void Server_error_shows_its_status_code()
    {
        int port = Ui.FreePort();
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        listener.GetContextAsync().ContinueWith(t => { t.Result.Response.StatusCode = 503; t.Result.Response.Close(); });
        System.Environment.SetEnvironmentVariable("TOOLBOX_SERVER_URL", "http://127.0.0.1:" + port);
        var (login, error, _) = Login("pw");
        Attempt(login, error, "服务器错误(503)，请稍后再试");
        listener.Close();
        login.Dispose();
    }

    [Fact]
    public void Dashboard_shows_token_prefix_and_beauty_card_opens_one_window()
    {
        LoginForm.AuthToken = "0123456789abcdef";
        using (var main = new MainForm())
        {
            main.Show();
            Assert.NotNull(Ui.Named(main, "已认证: 01234567..."));
            Ui.Click(Ui.Named(main, "美化部署"));
            var beauty = Ui.Field<BeautyDeployForm>(main, "_beautyForm");
            Assert.True(beauty.Visible);
            Assert.Matches(@"^\[\d\d:\d\d:\d\d\] 打开美化部署模块...$", Ui.Field<StatusStrip>(main, "statusStrip").Items[0].Text);
            Ui.Click(Ui.Named(main, "美化部署"));
            Assert.Same(beauty, Ui.Field<BeautyDeployForm>(main, "_beautyForm"));
            beauty.Close();
        }
    }

    [Theory]
    [InlineData("abc")]
    [InlineData(null)]
    public void Dashboard_header_without_an_8_character_token_shows_plain_label(string token)
    {
        LoginForm.AuthToken = token;
        using (var main = new MainForm())
            Assert.NotNull(Ui.Named(main, "已认证"));
    }

    [Fact]
    public void Reinstall_opens_on_first_page_and_navigation_switches()
    {
        using (var form = new ReinstallForm())
        {
            form.Show();
            Assert.NotNull(Ui.Named(form, "一键重装"));
            Ui.Click(Ui.Named(form, "  重装常用软件"));
            Assert.NotNull(Ui.Named(form, "重装常用软件"));
            Ui.Click(Ui.Named(form, "  一键重装"));
            Assert.NotNull(Ui.Named(form, "一键重装"));
        }
    }
}
