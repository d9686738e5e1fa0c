// Stand-in for the toolbox's server: the sign-in service and the deployment files, which do not
// exist outside the real deployment. Serves on 127.0.0.1 only:
//   POST /auth {"Password": ...}   the start password -> 200 {"token": new random 32-hex}; else 401
//   GET /manifest (Bearer token)   each top-level folder of the assets folder is a group; each file
//                                  under it {"Path", "Size", "Sha256"}; no or unknown token -> 401
//   GET /<group>/<path>            the file's bytes; 404 when absent
// Start: ToolboxServer.exe --port 5080 --password <P> --assets <DIR>
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

public class ToolboxServer : IDisposable
{
    private readonly HttpListener _listener = new HttpListener();
    private readonly string _password;
    private readonly string _assets;
    private readonly ConcurrentDictionary<string, bool> _tokens = new ConcurrentDictionary<string, bool>();
    private readonly JavaScriptSerializer _json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };

    public ToolboxServer(int port, string password, string assets)
    {
        _password = password;
        _assets = Path.GetFullPath(assets);
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        _listener.Start();
        new Thread(Serve) { IsBackground = true }.Start();
    }

    public static void Main(string[] args)
    {
        string Arg(string name) => args[Array.IndexOf(args, name) + 1];
        using (new ToolboxServer(int.Parse(Arg("--port")), Arg("--password"), Arg("--assets")))
        {
            Console.WriteLine($"ToolboxServer listening on http://127.0.0.1:{Arg("--port")}/");
            Thread.Sleep(Timeout.Infinite);
        }
    }

    public void Dispose() => _listener.Close();

    private void Serve()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = _listener.GetContext(); }
            catch (HttpListenerException) { return; }
            catch (ObjectDisposedException) { return; }
            ThreadPool.QueueUserWorkItem(_ => Handle(ctx));
        }
    }

    private void Handle(HttpListenerContext ctx)
    {
        var request = ctx.Request;
        var response = ctx.Response;
        try
        {
            string path = Uri.UnescapeDataString(request.Url.AbsolutePath);
            if (request.HttpMethod == "POST" && path == "/auth")
            {
                string body = new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd();
                var login = _json.Deserialize<Dictionary<string, object>>(body);
                if (login != null && login.TryGetValue("Password", out var given) && given as string == _password)
                {
                    string token = Guid.NewGuid().ToString("N");
                    _tokens[token] = true;
                    Send(response, 200, _json.Serialize(new { token }));
                }
                else Send(response, 401, "{}");
            }
            else if (path == "/manifest")
            {
                string auth = request.Headers["Authorization"] ?? "";
                if (!auth.StartsWith("Bearer ") || !_tokens.ContainsKey(auth.Substring(7)))
                    Send(response, 401, "{}");
                else
                    Send(response, 200, _json.Serialize(Manifest()));
            }
            else
            {
                string file = Path.Combine(_assets, path.TrimStart('/'));
                if (!File.Exists(file)) Send(response, 404, "");
                else
                {
                    response.ContentLength64 = new FileInfo(file).Length;
                    using (var input = File.OpenRead(file)) input.CopyTo(response.OutputStream);
                    response.Close();
                }
            }
        }
        catch (Exception)
        {
            // A client that went away mid-answer, or a body that is not JSON.
            response.Abort();
        }
    }

    private Dictionary<string, List<Dictionary<string, object>>> Manifest()
    {
        var groups = new Dictionary<string, List<Dictionary<string, object>>>();
        foreach (var dir in Directory.GetDirectories(_assets))
        {
            groups[Path.GetFileName(dir)] = Directory.GetFiles(dir, "*", SearchOption.AllDirectories)
                .Select(f => new Dictionary<string, object>
                {
                    ["Path"] = f.Substring(dir.Length + 1).Replace(Path.DirectorySeparatorChar, '/'),
                    ["Size"] = new FileInfo(f).Length,
                    ["Sha256"] = Sha256(f)
                }).ToList();
        }
        return groups;
    }

    private static string Sha256(string file)
    {
        using (var sha = SHA256.Create())
        using (var stream = File.OpenRead(file))
            return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
    }

    private static void Send(HttpListenerResponse response, int status, string body)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(body);
        response.StatusCode = status;
        response.ContentType = "application/json; charset=utf-8";
        response.ContentLength64 = bytes.Length;
        response.OutputStream.Write(bytes, 0, bytes.Length);
        response.Close();
    }
}
