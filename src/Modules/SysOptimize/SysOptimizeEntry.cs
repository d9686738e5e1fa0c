using System.Windows.Forms;

namespace GarmeNix.Modules.SysOptimize
{
    /// <summary>
    /// The system optimisation module is not written yet; Run shows the same notice as the
    /// dashboard's placeholder features.
    /// </summary>
    public static class SysOptimizeEntry
    {
        public static void Run()
        {
            MessageBox.Show("该模块正在开发中，敬请期待", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }
}
