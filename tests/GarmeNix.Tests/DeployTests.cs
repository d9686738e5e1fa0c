using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Windows.Forms;
using GarmeNix.Features;
using GarmeNix.Features.Core;
using Xunit;

public class DeployTests
{
    /// <summary>A deploy window whose drive list holds a temporary folder, with sub path "sub".</summary>
    internal static (BeautyDeployForm, string) Window(Server server, string token)
    {
        var form = new BeautyDeployForm(token, server.Url);
        form.Show();
        string root = Ui.TempDir();
        var drive = Ui.Field<ComboBox>(form, "_cmbDrive");
        drive.Items.Add(root);
        drive.SelectedItem = root;
        Ui.Field<TextBox>(form, "_txtSubPath").Text = "sub";
        return (form, Path.Combine(root + @"\sub", "美化部署"));
    }

    /// <summary>Clicks 开始部署 (and 取消下载 at once when asked), waits for the run, returns the log.</summary>
    internal static string Deploy(BeautyDeployForm form, bool cancel = false)
    {
        Ui.Click(Ui.Field<Button>(form, "_btnStart"));
        if (cancel) Ui.Click(Ui.Field<Button>(form, "_btnStart"));
        Ui.Pump(() => !Ui.Field<bool>(form, "_running"));
        return Ui.Field<TextBox>(form, "_txtLog").Text;
    }

    [Fact]
    public void Deploy_downloads_each_group_with_three_of_many_static_wallpapers()
    {
        using (var server = new Server())
        {
            server.Add("01_Nexus/readme.txt", "nexus");
            server.Add("02_Rainmeter/skins/a.ini", "skin");
            server.Add("03_壁纸/dynamic.mp4", "movie");
            for (int i = 0; i < 5; i++) server.Add($"03_壁纸/静态壁纸/{i}.jpg", "jpg" + i);
            server.Add("通用/捷熊桌面美化使用说明.txt", "说明");
            var (form, deployDir) = Window(server, Ui.SignIn("pw"));
            string log = Deploy(form);
            Assert.Contains("随机选了 3 张壁纸（共 5 张可选）", log);
            Assert.Contains("全部文件下载完成，SHA256 校验通过", log);
            Assert.Equal("skin", File.ReadAllText(Path.Combine(deployDir, "02_Rainmeter", "skins", "a.ini")));
            Assert.Equal("说明", File.ReadAllText(Path.Combine(deployDir, "通用", "捷熊桌面美化使用说明.txt")));
            Assert.True(File.Exists(Path.Combine(deployDir, "03_壁纸", "dynamic.mp4")));
            Assert.Equal(3, Directory.GetFiles(Path.Combine(deployDir, "03_壁纸", "静态壁纸")).Length);
            form.Close();
        }
    }

    [Fact]
    public void Unticked_wallpaper_group_is_not_downloaded()
    {
        using (var server = new Server())
        {
            server.Add("01_Nexus/readme.txt", "nexus");
            server.Add("03_壁纸/静态壁纸/0.jpg", "jpg");
            var (form, deployDir) = Window(server, Ui.SignIn("pw"));
            Ui.Field<CheckBox>(form, "_chkWallpaper").Checked = false;
            Assert.Contains("已跳过壁纸组件", Deploy(form));
            Assert.True(Directory.Exists(Path.Combine(deployDir, "01_Nexus")));
            Assert.False(Directory.Exists(Path.Combine(deployDir, "03_壁纸")));
            form.Close();
        }
    }

    [Fact]
    public void Cancel_stops_before_the_next_group_and_a_missing_group_is_logged()
    {
        using (var server = new Server())
        {
            server.Add("01_Nexus/readme.txt", "nexus");
            var (form, deployDir) = Window(server, Ui.SignIn("pw"));
            string log = Deploy(form, cancel: true);
            Assert.Contains("清单无「通用」组，跳过该组件", log);
            Assert.Contains("用户取消下载", log);
            Assert.False(Directory.Exists(deployDir));
            form.Close();
        }
    }

    [Fact]
    public void Path_preview_follows_drive_and_sub_path()
    {
        using (var server = new Server())
        {
            var (form, _) = Window(server, null);
            var preview = Ui.Field<Label>(form, "_lblPathPreview");
            string drive = Ui.Field<ComboBox>(form, "_cmbDrive").Text;
            Assert.Equal(drive + @"\sub\美化部署", preview.Text);
            Ui.Field<ComboBox>(form, "_cmbDrive").SelectedIndex = 0;
            Ui.Field<TextBox>(form, "_txtSubPath").Text = "x";
            Assert.Equal(Ui.Field<ComboBox>(form, "_cmbDrive").Text + @"\x\美化部署", preview.Text);
            form.Close();
        }
    }

    [Fact]
    public void Clear_cache_deletes_the_sub_path_after_confirmation()
    {
        using (var server = new Server())
        {
            var (form, deployDir) = Window(server, null);
            Directory.CreateDirectory(deployDir);
            var button = Ui.Field<Button>(form, "_btnClearCache");
            var confirm = new System.Windows.Forms.Timer { Interval = 200, Enabled = true };
            confirm.Tick += (s, e) =>
            {
                foreach (Form open in Application.OpenForms.Cast<Form>().Where(f => f.Modal).ToList())
                    open.DialogResult = DialogResult.Yes;
            };
            Ui.Click(button);
            Assert.False(Directory.Exists(Path.GetDirectoryName(deployDir)));
            Ui.Click(button);
            // An empty sub-path leaves the drive root ("drive\", one folder name under Mono), which stays.
            string driveRoot = Ui.Field<ComboBox>(form, "_cmbDrive").Text + @"\";
            Directory.CreateDirectory(driveRoot);
            Ui.Field<TextBox>(form, "_txtSubPath").Text = "";
            Ui.Click(button);
            Assert.True(Directory.Exists(driveRoot));
            confirm.Dispose();
            Ui.Pump(() => true);
            Assert.EndsWith("缓存目录不存在" + Environment.NewLine, Ui.Field<TextBox>(form, "_txtLog").Text);
            form.Close();
        }
    }

    private static void Download(Func<System.Threading.Tasks.Task> run) => System.Threading.Tasks.Task.Run(run).GetAwaiter().GetResult();

    [Fact]
    public void Engine_refuses_unknown_token_and_checks_every_file()
    {
        using (var server = new Server())
        {
            Assert.Contains("401", Assert.Throws<HttpRequestException>(() => new DownloadEngine(server.Url, "bad", server.Url).FetchManifest()).Message);

            string asset = server.Add("g/a/b.txt", "bytes");
            var engine = new DownloadEngine(server.Url, Ui.SignIn("pw"), server.Url);
            var files = engine.FetchManifest()["g"];
            string dir = Ui.TempDir(), target = Path.Combine(dir, "g", "a/b.txt");
            var seen = new List<long>();
            Download(() => engine.DownloadGroupAsync("g", files, s => { }, (done, total) => seen.Add(done), dir, CancellationToken.None));
            Assert.Equal("bytes", File.ReadAllText(target));

            // Cached and verified: not fetched again, yet counted.
            File.Delete(asset);
            seen.Clear();
            Download(() => engine.DownloadGroupAsync("g", files, s => { }, (done, total) => seen.Add(done), dir, CancellationToken.None));
            Assert.Equal(new long[] { 5 }, seen);

            // Bytes that do not match the manifest are deleted and stop the run.
            File.WriteAllText(asset, "other");
            File.Delete(target);
            var error = Assert.Throws<InvalidDataException>(() => Download(() => engine.DownloadGroupAsync("g", files, s => { }, (d, t) => { }, dir, CancellationToken.None)));
            Assert.Contains("g/a/b.txt", error.Message);
            Assert.False(File.Exists(target));
        }
    }
}
