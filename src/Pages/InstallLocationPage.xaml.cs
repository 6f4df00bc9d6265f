/*
 * Shows the install path, filled in from App.Config, and lets the user change it with a folder
 * browser after answering a recommendation prompt. SelectedPath reads the textbox directly, so
 * text typed by hand also counts.
 */
using System.Windows;
using System.Windows.Controls;
using Setup.Windows;

namespace Setup.Pages
{
    public partial class InstallLocationPage : UserControl
    {
        public string SelectedPath => TxtPath.Text;

        public InstallLocationPage()
        {
            InitializeComponent();
            TxtPath.Text = App.Config.InstallPath;
        }

        private void BtnBrowse_Click(object sender, RoutedEventArgs e)
        {
            var recommendation = SetupMessageBox.Show(
                Window.GetWindow(this),
                $"Recomandam sa pastrati locatia implicita de instalare:\n\n" +
                $"{TxtPath.Text}\n\n" +
                $"Schimbarea locatiei poate cauza probleme cu actualizarile viitoare.\n\n" +
                $"Doriti sa alegeti un alt folder?",
                "Recomandare",
                SetupMessageButtons.YesNo,
                SetupMessageIcon.Info);

            // Any answer other than Yes, including closing the prompt, leaves the path as it is.
            if (recommendation != SetupMessageResult.Yes) return;

            // The browser opens on the current path.
            var dialog = new System.Windows.Forms.FolderBrowserDialog
            {
                Description = "Alegeti folderul de instalare",
                SelectedPath = TxtPath.Text,
                ShowNewFolderButton = true
            };
            // If the dialog is cancelled, the existing text is kept.
            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                TxtPath.Text = dialog.SelectedPath;
            }
        }
    }
}
