/*
 * Starts the application picked with the final page's radio buttons, looking for its executable in
 * the configured install folder.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace Setup.Pages
{
    public partial class CompletePage : UserControl
    {
        public CompletePage()
        {
            InitializeComponent();
        }

        public void LaunchSelectedApp()
        {
            // Stays null when no radio button is checked, so nothing is launched.
            string exe = null;
            if (RdBistro.IsChecked == true) exe = "BistroPOS.exe";
            else if (RdPresto.IsChecked == true) exe = "PrestoPOS.exe";
            else if (RdDelivero.IsChecked == true) exe = "Delivero.exe";

            if (exe != null)
            {
                var path = Path.Combine(App.Config.InstallPath, exe);
                // A missing executable is skipped without any message.
                if (File.Exists(path))
                {
                    try
                    {
                        // Runs through the shell with the install folder as working directory; a
                        // start failure is swallowed, so MainWindow still closes the wizard right
                        // after.
                        Process.Start(new ProcessStartInfo
                        {
                            FileName = path,
                            WorkingDirectory = App.Config.InstallPath,
                            UseShellExecute = true
                        });
                    }
                    catch { }
                }
            }
        }
    }
}
