using System.Windows.Forms;
namespace GarmeNix.Modules.SystemToolbox {
    public static class SystemToolboxEntry {
        public static void Run() {
            // The using block disposes the modal form once it closes.
            using (SystemToolboxForm form = new SystemToolboxForm()) {
                form.ShowDialog();
            }
        }
    }
}
