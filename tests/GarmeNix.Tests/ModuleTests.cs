using System;
using System.Linq;
using System.Windows.Forms;
using GarmeNix.Modules.NewMachine;
using GarmeNix.Modules.SystemToolbox;
using Microsoft.Win32;
using Xunit;

public class ModuleTests
{
    private static Control Card(Form form, string title) => Ui.All(form).First(c => c.Text.StartsWith(title + "\n"));

    /// <summary>Clicks and waits until the log shows text holding what is expected.</summary>
    private static string ClickAndWait(Control button, Func<string> log, string expected)
    {
        Ui.Click(button);
        Ui.Pump(() => log().Contains(expected));
        return log();
    }

    /// <summary>Runs with PATH holding the command stand-ins, or nothing when they must be missing.</summary>
    private static void WithPath(bool stubs, Action run)
    {
        string old = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("PATH", stubs ? Ui.StubsBin() + ":" + old : "/nonexistent");
        try { run(); }
        finally { Environment.SetEnvironmentVariable("PATH", old); }
    }

    [Fact]
    public void New_machine_opens_on_hardware_cards_and_navigation_switches_pages()
    {
        using (var form = new NewMachineForm())
        {
            form.Show();
            Assert.Contains("核心数: " + Environment.ProcessorCount, Card(form, "CPU").Text);
            Assert.EndsWith(" GB", Card(form, "内存").Text);
            Assert.Contains("可用", Card(form, "硬盘").Text);
            Ui.Click(Ui.Named(form, "常用软件"));
            Assert.NotNull(Card(form, "7-Zip"));
            Ui.Click(Ui.Named(form, "系统设置"));
            Assert.NotNull(Card(form, "显示隐藏文件"));
        }
    }

    [Fact]
    public void Software_card_runs_winget_with_its_id_and_reports_a_missing_winget()
    {
        using (var form = new NewMachineForm())
        {
            form.Show();
            Ui.Click(Ui.Named(form, "常用软件"));
            var log = Ui.Field<Label>(form, "_lblLog");
            WithPath(true, () => Assert.Contains("退出码 0: winget install --id 7zip.7zip -e --silent",
                ClickAndWait(Card(form, "7-Zip"), () => log.Text, "退出码")));
            WithPath(false, () => ClickAndWait(Card(form, "7-Zip"), () => log.Text, "✗ 7-Zip 安装失败"));
        }
    }

    [Fact]
    public void Settings_cards_write_their_values_to_HKCU()
    {
        string explorer = @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Explorer\";
        using (var form = new NewMachineForm())
        {
            form.Show();
            Ui.Click(Ui.Named(form, "系统设置"));
            Ui.Click(Card(form, "显示文件扩展名"));
            Ui.Click(Card(form, "显示隐藏文件"));
            Ui.Click(Card(form, "桌面显示此电脑"));
            Assert.Equal(0, Registry.GetValue(explorer + "Advanced", "HideFileExt", null));
            Assert.Equal(1, Registry.GetValue(explorer + "Advanced", "Hidden", null));
            Assert.Equal(0, Registry.GetValue(explorer + @"HideDesktopIcons\NewStartPanel", "{20D04FE0-3AEA-1069-A2D8-08002B30309D}", null));
            Assert.Contains("重启 Explorer 后生效", Ui.Field<Label>(form, "_lblLog").Text);
        }
    }

    [Fact]
    public void Activation_runs_slmgr_through_cscript()
    {
        using (var form = new SystemToolboxForm())
        {
            form.Show();
            var log = Ui.Field<TextBox>(form, "_txtLog");
            WithPath(true, () => Assert.Matches(@"\] cscript //Nologo \S*slmgr.vbs /ato",
                ClickAndWait(Ui.Named(form, "系统激活"), () => log.Text, "系统激活 结束，退出码 0")));
        }
    }

    [Fact]
    public void Defender_button_turns_realtime_protection_off_and_on()
    {
        string key = @"HKEY_LOCAL_MACHINE\SOFTWARE\Policies\Microsoft\Windows Defender\Real-Time Protection";
        Registry.SetValue(key, "DisableRealtimeMonitoring", 0);
        using (var form = new SystemToolboxForm())
        {
            form.Show();
            var button = Ui.Field<Button>(form, "_btnDefender");
            Assert.EndsWith("已开启", button.Text);
            Ui.Click(button);
            Assert.Equal(1, Registry.GetValue(key, "DisableRealtimeMonitoring", null));
            Assert.EndsWith("已关闭", button.Text);
            Ui.Click(button);
            Assert.Equal(0, Registry.GetValue(key, "DisableRealtimeMonitoring", null));
            Assert.EndsWith("已开启", button.Text);
        }
    }

    [Fact]
    public void Power_plan_runs_powercfg_and_reports_a_missing_powercfg()
    {
        using (var form = new SystemToolboxForm())
        {
            form.Show();
            var log = Ui.Field<TextBox>(form, "_txtLog");
            var button = Ui.Named(form, "电源高性能");
            WithPath(true, () => Assert.Contains("] powercfg /setactive 8c5e7fda-e8bf-4a96-9a85-20a6e0a39ae5",
                ClickAndWait(button, () => log.Text, "电源高性能 结束，退出码 0")));
            WithPath(false, () => ClickAndWait(button, () => log.Text, "✗ 电源高性能 失败"));
        }
    }
}
