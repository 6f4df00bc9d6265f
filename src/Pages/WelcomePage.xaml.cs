/*
 * Welcome page that only loads its XAML.
 */
using System.Windows.Controls;

namespace Setup.Pages
{
    public partial class WelcomePage : UserControl
    {
        public WelcomePage()
        {
            InitializeComponent();
        }
    }
}
