using System;
using Microsoft.Win32;

namespace GarmeNix.Features.Helpers
{
    /// <summary>
    /// Explorer settings under HKCU; they take effect when Explorer restarts.
    /// </summary>
    public static class TaskbarHelper
    {
        private const string CurrentVersionKey = @"HKEY_CURRENT_USER\Software\Microsoft\Windows\CurrentVersion";

        public static void Beautify(Action<string> log)
        {
            SetDword(@"\Explorer\Advanced", "TaskbarAl", 1, "任务栏图标居中", log);
            SetDword(@"\Explorer\Advanced", "ShowTaskViewButton", 0, "隐藏任务视图按钮", log);
            SetDword(@"\Search", "SearchboxTaskbarMode", 0, "隐藏搜索框", log);
            SetDword(@"\Themes\Personalize", "EnableTransparency", 1, "开启透明效果", log);
        }

        private static void SetDword(string subKey, string name, int value, string what, Action<string> log)
        {
            Registry.SetValue(CurrentVersionKey + subKey, name, value, RegistryValueKind.DWord);
            log($"✓ {what}（{name}={value}）");
        }
    }
}
