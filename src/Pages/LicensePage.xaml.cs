/*
 * Exposes the checkbox as IsAccepted and raises AcceptChanged with its state on each change. An
 * unset checkbox counts as false.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace Setup.Pages
{
    public partial class LicensePage : UserControl
    {
        public event Action<bool> AcceptChanged;

        public bool IsAccepted => ChkAccept.IsChecked == true;

        public LicensePage()
        {
            InitializeComponent();
        }

        private void ChkAccept_Changed(object sender, RoutedEventArgs e)
        {
            AcceptChanged?.Invoke(ChkAccept.IsChecked == true);
        }
    }
}
