using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace GarmeNix.Features.Core
{
    /// <summary>
    /// One file of the manifest. Path is inside its group, with '/' separators.
    /// </summary>
    public class ManifestFileInfo
    {
        public string Path { get; set; }
        public long Size { get; set; }
        public string Sha256 { get; set; }
    }

    /// <summary>
    /// Reads the manifest from the toolbox server and downloads its groups from the assets URL,
    /// checking each file against its SHA256. The token goes with every request.
    /// </summary>
    public class DownloadEngine
    {
        private readonly string _serverUrl;
        private readonly string _assetsUrl;
        private readonly HttpClient _client = new HttpClient();

        public DownloadEngine(string serverUrl, string token, string assetsUrl)
        {
            _serverUrl = serverUrl;
            _assetsUrl = assetsUrl;
            _client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        }

        /// <summary>
        /// Group name → its files. A non-2xx reply throws with the status code in the message.
        /// </summary>
        public Dictionary<string, List<ManifestFileInfo>> FetchManifest()
        {
            using (var response = _client.GetAsync(_serverUrl + "/manifest").GetAwaiter().GetResult())
            {
                if (!response.IsSuccessStatusCode)
                    throw new HttpRequestException($"清单请求失败: {(int)response.StatusCode} {response.ReasonPhrase}");
                string json = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                var serializer = new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = int.MaxValue };
                return serializer.Deserialize<Dictionary<string, List<ManifestFileInfo>>>(json);
            }
        }

        /// <summary>
        /// Downloads the files to deployDir\group\path. A file already there with the right SHA256
        /// is kept and not fetched again, but its bytes still count in the progress. A file whose
        /// downloaded bytes do not match is deleted and the method throws.
        /// </summary>
        public async Task DownloadGroupAsync(string group, List<ManifestFileInfo> files, Action<string> status,
            Action<long, long> progress, string deployDir, CancellationToken ct)
        {
            long total = files.Sum(f => f.Size);
            long done = 0;
            foreach (var file in files)
            {
                ct.ThrowIfCancellationRequested();
                string target = Path.Combine(deployDir, group, file.Path);
                if (File.Exists(target) && HashMatches(target, file))
                {
                    done += file.Size;
                    status($"已缓存: {group}/{file.Path}");
                    progress(done, total);
                    continue;
                }

                status($"下载: {group}/{file.Path} ({file.Size} B)");
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                string url = _assetsUrl + "/" + Uri.EscapeDataString(group) + "/"
                    + string.Join("/", file.Path.Split('/').Select(Uri.EscapeDataString));
                using (var response = await _client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct))
                {
                    if (!response.IsSuccessStatusCode)
                        throw new HttpRequestException($"下载失败 {group}/{file.Path}: {(int)response.StatusCode}");
                    using (var input = await response.Content.ReadAsStreamAsync())
                    using (var output = File.Create(target))
                    {
                        var buffer = new byte[81920];
                        int read;
                        while ((read = await input.ReadAsync(buffer, 0, buffer.Length, ct)) > 0)
                        {
                            await output.WriteAsync(buffer, 0, read, ct);
                            done += read;
                            progress(done, total);
                        }
                    }
                }

                if (!HashMatches(target, file))
                {
                    File.Delete(target);
                    throw new InvalidDataException($"SHA256 校验失败: {group}/{file.Path}");
                }
            }
        }

        private static bool HashMatches(string path, ManifestFileInfo file)
        {
            using (var sha = SHA256.Create())
            using (var stream = File.OpenRead(path))
            {
                string hex = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
                return string.Equals(hex, file.Sha256, StringComparison.OrdinalIgnoreCase);
            }
        }
    }
}
