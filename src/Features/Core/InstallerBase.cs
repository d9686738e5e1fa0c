using System;
using System.IO;
using System.IO.Compression;
using System.Threading.Tasks;
using GarmeNix.Features.Config;
using Microsoft.Win32;

namespace GarmeNix.Features.Core
{
    /// <summary>
    /// Shared base of the component installers. baseDir is the download root, which holds one
    /// folder per manifest group; the config's Dir values are those group names.
    /// </summary>
    public abstract class InstallerBase
    {
        private readonly string _baseDir;
        private readonly Action<string> _log;

        protected InstallerBase(AppConfig config, string baseDir, Action<string> log)
        {
            Config = config;
            _baseDir = baseDir;
            _log = log;
        }

        public AppConfig Config { get; }

        public abstract string Name { get; }

        public abstract Task<bool> InstallAsync();

        /// <summary>
        /// Logs "[Name] msg", the form that BeautyDeployForm.UpdateChannelStatus parses.
        /// </summary>
        protected void LogMsg(string msg)
        {
            _log?.Invoke("[" + Name + "] " + msg);
        }

        protected string ResolvePath(string relative)
        {
            return Path.Combine(_baseDir, relative);
        }

        /// <summary>
        /// Unpacks every entry under destDir, creating folders and overwriting existing files.
        /// </summary>
        protected void ExtractZip(string zip, string destDir)
        {
            using (var archive = ZipFile.OpenRead(zip))
            {
                foreach (var entry in archive.Entries)
                {
                    string target = Path.Combine(destDir, entry.FullName);
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    // Folder entries have an empty Name and only need the folder itself.
                    if (entry.Name.Length > 0)
                        entry.ExtractToFile(target, true);
                }
            }
        }

        /// <summary>
        /// HKCU\Software\Microsoft\Windows\CurrentVersion\Run\name = "exe" followed by args when
        /// there are any.
        /// </summary>
        protected void WriteRunKey(string name, string exe, string args)
        {
            string value = "\"" + exe + "\"" + (string.IsNullOrEmpty(args) ? "" : " " + args);
            Registry.SetValue(@"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion\Run", name, value);
        }
    }
}
