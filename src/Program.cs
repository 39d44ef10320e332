using System;
using System.Windows.Forms;

namespace EbiEbi
{
    internal static class Program
    {
        private const string MUTEX_NAME = @"Local\EbiEbi_SingleInstance_{5F8E1B2C-3D4A-4E5F-9A6B-7C8D9E0F1A2B}";

        [STAThread]
        private static void Main()
        {
            // The mutex is created already owned, and its name is scoped to the current logon
            // session by the Local prefix, so this tool runs one copy per user session.
            using (var mutex = new System.Threading.Mutex(true, MUTEX_NAME, out bool firstInstance))
            {
                if (!firstInstance)
                {
                    MessageBox.Show(
                        "EbiEbi は既に起動しています。\n既存のウィンドウをご利用ください。",
                        "EbiEbi",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information);
                    return;
                }

                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                // Themes are set up before the main form is built.
                clsTheme.Initialize();
                Application.Run(new frmMain());
                // This keeps the mutex reachable until the message loop ends, so a later launch
                // still finds it held.
                GC.KeepAlive(mutex);
            }
        }
    }
}
