/*
 * Shows a modal message with one of three icons and either an Ok button or a Yes/No pair,
 * returning which button closed it. Show fills a fresh dialog, blocks in ShowDialog, then reads
 * Result as set by the button handlers.
 */
using System.Windows;
using System.Windows.Controls;

namespace Setup.Windows
{
    public enum SetupMessageResult { Ok, Yes, No }
    public enum SetupMessageIcon { Info, Warning, Error }
    public enum SetupMessageButtons { Ok, YesNo }

    public partial class SetupMessageBox : Window
    {
        /// <summary>
        /// Starts as No, so a dialog closed without pressing any button reports No, even in Ok
        /// mode.
        /// </summary>
        public SetupMessageResult Result { get; private set; } = SetupMessageResult.No;

        public SetupMessageBox()
        {
            InitializeComponent();
        }

        public static SetupMessageResult Show(Window owner, string message,
            string title = "Informare",
            SetupMessageButtons buttons = SetupMessageButtons.Ok,
            SetupMessageIcon icon = SetupMessageIcon.Info)
        {
            var dlg = new SetupMessageBox();
            dlg.Owner = owner;
            dlg.TxtTitle.Text = title;
            dlg.TxtMessage.Text = message;

            // Exactly one icon is visible, the one matching the icon argument.
            dlg.IconInfo.Visibility = icon == SetupMessageIcon.Info ? Visibility.Visible : Visibility.Collapsed;
            dlg.IconWarning.Visibility = icon == SetupMessageIcon.Warning ? Visibility.Visible : Visibility.Collapsed;
            dlg.IconError.Visibility = icon == SetupMessageIcon.Error ? Visibility.Visible : Visibility.Collapsed;

            // Ok shows only BtnOk; YesNo shows Yes and No.
            if (buttons == SetupMessageButtons.Ok)
            {
                dlg.BtnYes.Visibility = Visibility.Collapsed;
                dlg.BtnNo.Visibility = Visibility.Collapsed;
                dlg.BtnOk.Visibility = Visibility.Visible;
            }
            else
            {
                dlg.BtnYes.Visibility = Visibility.Visible;
                dlg.BtnNo.Visibility = Visibility.Visible;
                dlg.BtnOk.Visibility = Visibility.Collapsed;
            }

            // Blocks until a button handler or the user closes the window.
            dlg.ShowDialog();
            return dlg.Result;
        }

        private void BtnYes_Click(object sender, RoutedEventArgs e) { Result = SetupMessageResult.Yes; Close(); }
        private void BtnNo_Click(object sender, RoutedEventArgs e) { Result = SetupMessageResult.No; Close(); }
        private void BtnOk_Click(object sender, RoutedEventArgs e) { Result = SetupMessageResult.Ok; Close(); }
    }
}
