using System;
using System.Reflection;
using System.Windows.Forms;

namespace GarmeNix
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            // Registered before any form is created, so dependencies are resolvable by the time a
            // type first needs them.
            AppDomain.CurrentDomain.AssemblyResolve += OnResolveAssembly;
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            var loginForm = new LoginForm();
            if (loginForm.ShowDialog() == DialogResult.OK)
            {
                Application.Run(new MainForm());
            }
        }

        /// <summary>
        /// Loads missing assemblies from embedded resources named "GarmeNix.Lib.&lt;name&gt;.dll".
        /// Returning null lets normal resolution failure go ahead.
        /// </summary>
        private static Assembly OnResolveAssembly(object sender, ResolveEventArgs args)
        {
            string assemblyName = new AssemblyName(args.Name).Name;
            string resName = "GarmeNix.Lib." + assemblyName + ".dll";
            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resName))
            {
                if (stream == null) return null;
                byte[] data = new byte[stream.Length];
                // A single Read call is assumed to fill the whole buffer.
                stream.Read(data, 0, data.Length);
                return Assembly.Load(data);
            }
        }
    }
}
