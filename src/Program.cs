/*
 * Launches the Windows Forms app: picks a mods folder, opens a catalog client rooted at the
 * executable's folder, and runs the main window with both, showing any escaping exception in an
 * error box.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace HzTools
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            try
            {
                string modsDir = Environment.GetEnvironmentVariable("HZTOOLS_MODS_DIR");
                // An unset or empty variable falls back to a per-user local app data folder.
                if (string.IsNullOrEmpty(modsDir))
                {
                    modsDir = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                        "OBLERO Tools", "Mods");
                }

                // The catalog is disposed only after Run returns, when the main window closes.
                using (var catalog = new CatalogClient(AppDomain.CurrentDomain.BaseDirectory))
                {
                    Application.Run(new MainWindow(catalog, modsDir));
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "OBLERO Tools", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
