/*
 * Drives the setup wizard by swapping a fixed set of page controls, created once, into PageContent
 * by index. In update mode the location page is left out, so an index maps to a different page,
 * and GetPageType does that translation. ShowPage refreshes dots and buttons, then applies
 * per-page rules, starting the install when the progress page appears. Next and Back move one
 * index at a time, while the install's completion event jumps to the last page.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Setup.Models;
using Setup.Pages;

namespace Setup.Windows
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Index of the shown page, 0 to _totalPages - 1; its page depends on _isUpdate.
        /// </summary>
        private int _currentPage;
        /// <summary>
        /// 5 for a fresh install, 4 in update mode; also sets how many dots appear.
        /// </summary>
        private int _totalPages;
        private readonly bool _isUpdate;

        // Page instances
        private WelcomePage _welcomePage;
        private LicensePage _licensePage;
        private InstallLocationPage _locationPage;
        private ProgressPage _progressPage;
        private CompletePage _completePage;

        public MainWindow()
        {
            InitializeComponent();
            TxtVersion.Text = "v" + AppVersion.VERSION + " — Brightway Labs - HoReCa";

            // Read once; every other mode, including Uninstall and Silent, gets the five-page
            // flow.
            _isUpdate = App.Config.Mode == SetupMode.Update;
            _totalPages = _isUpdate ? 4 : 5; // Update skips Location page

            InitPages();
            ShowPage(0);
        }

        private void InitPages()
        {
            _welcomePage = new WelcomePage();
            _licensePage = new LicensePage();
            _locationPage = new InstallLocationPage();
            _progressPage = new ProgressPage();
            _completePage = new CompletePage();

            // Keeps Next enabled only while the license is accepted.
            _licensePage.AcceptChanged += (accepted) =>
            {
                BtnNext.IsEnabled = accepted;
            };

            // Next is hidden during the install, so this handler moves on itself; _totalPages - 1
            // is Complete in both modes (4 or 3).
            _progressPage.InstallCompleted += () =>
            {
                // Skip to complete page
                _currentPage = _totalPages - 1;
                ShowPage(_currentPage);
            };
        }

        private void ShowPage(int index)
        {
            // UpdateDots and UpdateButtons both read _currentPage, so it is set before they run.
            _currentPage = index;
            UpdateDots();
            UpdateButtons();

            var pageType = GetPageType(index);
            switch (pageType)
            {
                case PageType.Welcome:
                    PageContent.Content = _welcomePage;
                    break;
                case PageType.License:
                    PageContent.Content = _licensePage;
                    // UpdateButtons leaves IsEnabled alone for the license page, so it is restored
                    // here from the stored acceptance, e.g. after going Back.
                    BtnNext.IsEnabled = _licensePage.IsAccepted;
                    break;
                case PageType.Location:
                    PageContent.Content = _locationPage;
                    break;
                case PageType.Progress:
                    PageContent.Content = _progressPage;
                    BtnBack.Visibility = Visibility.Collapsed;
                    BtnNext.Visibility = Visibility.Collapsed;
                    _progressPage.StartInstall();
                    break;
                case PageType.Complete:
                    PageContent.Content = _completePage;
                    BtnBack.Visibility = Visibility.Collapsed;
                    BtnNext.Content = "✅ Finalizare";
                    BtnNext.Visibility = Visibility.Visible;
                    break;
            }
        }

        /// <summary>
        /// Maps an index to its page: a fresh install goes Welcome, License, Location, Progress,
        /// Complete (0 to 4), update mode drops Location so index 2 is Progress. Any unmapped index
        /// falls back to Welcome.
        /// </summary>
        private PageType GetPageType(int index)
        {
            if (_isUpdate)
            {
                switch (index)
                {
                    case 0: return PageType.Welcome;
                    case 1: return PageType.License;
                    case 2: return PageType.Progress;
                    case 3: return PageType.Complete;
                }
            }
            else
            {
                switch (index)
                {
                    case 0: return PageType.Welcome;
                    case 1: return PageType.License;
                    case 2: return PageType.Location;
                    case 3: return PageType.Progress;
                    case 4: return PageType.Complete;
                }
            }
            return PageType.Welcome;
        }

        private void UpdateDots()
        {
            // Five dots exist in the layout; those at or past _totalPages are collapsed.
            var dots = new[] { Dot0, Dot1, Dot2, Dot3, Dot4 };
            for (int i = 0; i < dots.Length; i++)
            {
                if (i < _totalPages)
                {
                    dots[i].Visibility = Visibility.Visible;
                    // Current dot is wide and primary, earlier ones secondary, later ones subtle;
                    // e.g. update mode on index 2 shows dots 0 and 1 secondary, dot 2 at width 24,
                    // dot 3 subtle, dot 4 collapsed.
                    dots[i].Background = (i == _currentPage)
                        ? (Brush)FindResource("AccentPrimary")
                        : (i < _currentPage)
                            ? (Brush)FindResource("AccentSecondary")
                            : (Brush)FindResource("BorderSubtle");
                    dots[i].Width = (i == _currentPage) ? 24 : 8;
                    dots[i].CornerRadius = new CornerRadius(4);
                    dots[i].Height = 8;
                }
                else
                {
                    dots[i].Visibility = Visibility.Collapsed;
                }
            }
        }

        private void UpdateButtons()
        {
            var pageType = GetPageType(_currentPage);
            // Back shows from the second page on, but never once the install has started.
            BtnBack.Visibility = (_currentPage > 0 && pageType != PageType.Progress && pageType != PageType.Complete)
                ? Visibility.Visible : Visibility.Collapsed;

            if (pageType != PageType.Progress)
                BtnNext.Visibility = Visibility.Visible;
            else
                BtnNext.Visibility = Visibility.Collapsed;

            switch (pageType)
            {
                case PageType.Welcome:
                    BtnNext.Content = "Urmatorul →";
                    BtnNext.IsEnabled = true;
                    break;
                // IsEnabled stays as it is; ShowPage and the AcceptChanged handler set it from the
                // license state.
                case PageType.License:
                    BtnNext.Content = "Urmatorul →";
                    break;
                case PageType.Location:
                    BtnNext.Content = "Instaleaza →";
                    BtnNext.IsEnabled = true;
                    break;
                case PageType.Complete:
                    BtnNext.Content = "✅ Finalizare";
                    BtnNext.IsEnabled = true;
                    break;
            }
        }

        private void BtnNext_Click(object sender, RoutedEventArgs e)
        {
            var pageType = GetPageType(_currentPage);

            // The chosen folder is copied into App.Config before advancing, because the next page
            // starts the install from App.Config; in update mode this page never shows and
            // InstallPath keeps whatever it already held.
            if (pageType == PageType.Location)
            {
                App.Config.InstallPath = _locationPage.SelectedPath;
            }

            if (pageType == PageType.Complete)
            {
                // Launching before Close starts the chosen app as the wizard ends.
                _completePage.LaunchSelectedApp();
                Close();
                return;
            }

            if (_currentPage < _totalPages - 1)
                ShowPage(_currentPage + 1);
        }

        private void BtnBack_Click(object sender, RoutedEventArgs e)
        {
            if (_currentPage > 0)
                ShowPage(_currentPage - 1);
        }

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            // Closing is ignored while the progress page is shown.
            if (GetPageType(_currentPage) != PageType.Progress)
                Close();
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove moves the window with the mouse while the left button is held down.
            DragMove();
        }

        private enum PageType
        {
            Welcome,
            License,
            Location,
            Progress,
            Complete
        }
    }
}
