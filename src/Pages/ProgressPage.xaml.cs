/*
 * Runs the installation on a worker thread and mirrors its progress reports in the page's bar,
 * percentage, status and step texts. StartInstall refuses a second run, hands App.Config and a
 * Progress callback to InstallService, and on success shows the finished state, waits briefly and
 * raises InstallCompleted. Any exception ends up as a status message and an error line instead,
 * and InstallCompleted is not raised.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Media;
using Setup.Models;
using Setup.Services;

namespace Setup.Pages
{
    public partial class ProgressPage : UserControl
    {
        /// <summary>
        /// Set on the first StartInstall call and never cleared, so the install runs at most once
        /// per page instance, even after a failure.
        /// </summary>
        private bool _isRunning;
        public event Action InstallCompleted;

        public ProgressPage()
        {
            InitializeComponent();
        }

        public async void StartInstall()
        {
            if (_isRunning) return;
            _isRunning = true;

            var config = App.Config;
            // Created on the UI thread before the worker starts; each report is routed to
            // UpdateProgress.
            var progress = new Progress<InstallProgress>(UpdateProgress);

            try
            {
                await Task.Run(async () =>
                {
                    var installer = new InstallService();
                    await installer.InstallAsync(config, progress);
                });

                AddStepCompleted("Instalare finalizata cu succes!");
                TxtStatus.Text = "Instalare completa!";
                TxtStatus.Foreground = (Brush)FindResource("SuccessGreen");
                ProgressBar.Value = 100;
                TxtPercent.Text = "100%";
                Slideshow.Stop();

                // Leaves the success state on screen for 1.5 seconds before the window moves on.
                await Task.Delay(1500);
                InstallCompleted?.Invoke();
            }
            catch (Exception ex)
            {
                TxtStatus.Text = "Eroare la instalare: " + ex.Message;
                TxtStatus.Foreground = new SolidColorBrush(Color.FromRgb(0xFF, 0x6B, 0x6B));
                AddStepError(ex.Message);
            }
        }

        private void UpdateProgress(InstallProgress p)
        {
            // Dispatcher.Invoke makes the control updates run on the UI thread whichever thread
            // the report arrives on.
            Dispatcher.Invoke(() =>
            {
                ProgressBar.Value = p.Percentage;
                // F0 rounds to a whole percent, e.g. 42.6 shows as 43%.
                TxtPercent.Text = string.Format("{0:F0}%", p.Percentage);
                TxtStatus.Text = p.StepName ?? "";
                TxtDetails.Text = string.Format("Pas {0}/{1}", p.CurrentStep, p.TotalSteps);
            });
        }

        private void AddStepCompleted(string text)
        {
            var tb = new TextBlock
            {
                FontFamily = (FontFamily)FindResource("FontDMSans"),
                FontSize = 12,
                Foreground = (Brush)FindResource("SuccessGreen"),
                Margin = new System.Windows.Thickness(0, 2, 0, 0)
            };
            tb.Inlines.Add(new System.Windows.Documents.Run("✓ " + text));
            // New lines are appended at the end, so the trim below removes index 0, the oldest
            // entry.
            StepsList.Children.Add(tb);

            // Keep max 5 step entries visible
            while (StepsList.Children.Count > 5)
                StepsList.Children.RemoveAt(0);
        }

        private void AddStepError(string text)
        {
            // Unlike completed steps, error lines wrap and are never trimmed, so a long exception
            // message stays readable.
            var tb = new TextBlock
            {
                FontFamily = (FontFamily)FindResource("FontDMSans"),
                FontSize = 12,
                Foreground = new SolidColorBrush(Color.FromRgb(0xFF, 0x6B, 0x6B)),
                Margin = new System.Windows.Thickness(0, 2, 0, 0),
                TextWrapping = System.Windows.TextWrapping.Wrap
            };
            tb.Inlines.Add(new System.Windows.Documents.Run("✕ " + text));
            StepsList.Children.Add(tb);
        }
    }
}
