using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using GarmeNix;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Drives the real forms: clicks, control lookups and the message pump.</summary>
static class Ui
{
    public static void Click(Control control)
    {
        // Async handlers resume on this thread while Pump runs.
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        // OnClick is protected, so reflection raises the Click event directly, with no mouse input
        // or focus needed.
        typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(control, new object[] { EventArgs.Empty });
    }

    public static void Pump(Func<bool> done, int seconds = 60)
    {
        var until = DateTime.Now.AddSeconds(seconds);
        // DoEvents runs queued messages, including async continuations posted to the context set
        // in Click; the sleep keeps the wait from spinning.
        while (!done() && DateTime.Now < until) { Application.DoEvents(); Thread.Sleep(10); }
        Application.DoEvents();
        // Fails the test if the condition is still false once the deadline has passed.
        Assert.True(done(), "timed out");
    }

    public static IEnumerable<Control> All(Control root) =>
        root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));

    /// <summary>
    /// Search is depth-first with parents before children; First throws when nothing matches.
    /// </summary>
    public static Control Named(Control root, string text) => All(root).First(c => c.Text == text);

    public static T Field<T>(object owner, string name) =>
        (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);

    public static string TempDir()
    {
        string dir = Path.Combine(Path.GetTempPath(), "gnx-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public static void Sh(string command) => Process.Start("/bin/sh", $"-c \"{command}\"").WaitForExit();

    public static string StubsBin()
    {
        var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
        while (!Directory.Exists(Path.Combine(dir.FullName, "stubs", "bin"))) dir = dir.Parent;
        return Path.Combine(dir.FullName, "stubs", "bin");
    }

    /// <summary>Signs in through LoginForm as Program does and returns the token.</summary>
    public static string SignIn(string password)
    {
        using (var login = new LoginForm())
        {
            login.Show();
            Field<TextBox>(login, "txtPassword").Text = password;
            Click(Field<Button>(login, "btnLogin"));
            // Stops on either a dialog result or an error text, so a rejected password returns at
            // once instead of waiting for the timeout.
            Pump(() => login.DialogResult != DialogResult.None || Field<Label>(login, "lblError").Text != "");
            return LoginForm.AuthToken;
        }
    }
}

/// <summary>The stand-in toolbox server on a free loopback port, serving a temporary assets folder.</summary>
sealed class Server : IDisposable
{
    public readonly string Assets = Ui.TempDir();
    public readonly string Url;
    private readonly ToolboxServer _server;

    public Server(int port = 0)
    {
        if (port == 0) port = Ui.FreePort();
        Url = "http://127.0.0.1:" + port;
        // These variables are process-wide, which is why the assembly turns off parallel test
        // runs.
        Environment.SetEnvironmentVariable("TOOLBOX_SERVER_URL", Url);
        Environment.SetEnvironmentVariable("DEPLOY_ASSETS_URL", Url);
        _server = new ToolboxServer(port, "pw", Assets);
    }

    public string Add(string relative, string content)
    {
        string path = Path.Combine(Assets, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, content);
        return path;
    }

    public void Dispose() => _server.Dispose();
}
