using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace GarmeNix.Features.Helpers
{
    /// <summary>
    /// Places files on the desktop and gathers them into one desktop folder.
    /// </summary>
    public static class ShortcutHelper
    {
        private const string BeautyFolderName = "桌面美化";
        private static readonly List<string> _placed = new List<string>();

        [DllImport("shell32.dll")]
        private static extern void SHChangeNotify(int wEventId, int uFlags, IntPtr dwItem1, IntPtr dwItem2);

        private static string Desktop => Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);

        /// <summary>
        /// Writes an Internet shortcut (.url) to the target's file URL, with the target as its
        /// icon; it needs no COM. A .url cannot carry arguments, so args is not written.
        /// </summary>
        public static void CreateDesktopShortcut(string target, string name, string args)
        {
            Directory.CreateDirectory(Desktop);
            string path = Path.Combine(Desktop, name + ".url");
            File.WriteAllLines(path, new[]
            {
                "[InternetShortcut]",
                "URL=file:///" + target.Replace('\\', '/'),
                "IconFile=" + target,
                "IconIndex=0"
            });
            _placed.Add(path);
        }

        public static void CopyToDesktop(string source, string fileName)
        {
            Directory.CreateDirectory(Desktop);
            string path = Path.Combine(Desktop, fileName);
            File.Copy(source, path, true);
            _placed.Add(path);
        }

        /// <summary>
        /// Moves what CreateDesktopShortcut and CopyToDesktop placed into the desktop folder
        /// 桌面美化, replacing files of the same name there.
        /// </summary>
        public static void OrganizeBeautyFolder()
        {
            string folder = Path.Combine(Desktop, BeautyFolderName);
            Directory.CreateDirectory(folder);
            foreach (var path in _placed)
            {
                string dest = Path.Combine(folder, Path.GetFileName(path));
                if (File.Exists(dest)) File.Delete(dest);
                File.Move(path, dest);
            }
            _placed.Clear();
        }

        /// <summary>
        /// SHCNE_ASSOCCHANGED with SHCNF_IDLIST makes the shell redraw the desktop.
        /// </summary>
        public static void RefreshDesktop()
        {
            SHChangeNotify(0x08000000, 0x0000, IntPtr.Zero, IntPtr.Zero);
        }
    }
}
