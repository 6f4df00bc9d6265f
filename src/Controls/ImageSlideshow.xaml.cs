/*
 * Cycles four slide borders with crossfades on a timer and highlights the matching indicator dot.
 * The Loaded handler collects the named slides and dots and starts a 4.5-second DispatcherTimer.
 * Each tick calls NextSlide, which fades out the old slide, fades in the next and then restyles
 * the dots. Stop halts the timer.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace Setup.Controls
{
    public partial class ImageSlideshow : UserControl
    {
        private DispatcherTimer _timer;
        /// <summary>
        /// Index of the visible slide. It starts at 0 and wraps through the modulo in NextSlide.
        /// </summary>
        private int _currentSlide;
        private readonly int _totalSlides = 4;

        private Border[] _slides;
        private Border[] _dots;

        public ImageSlideshow()
        {
            InitializeComponent();
            Loaded += OnLoaded;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // The arrays are only filled here, and the timer that reads them starts after this
            // point, so NextSlide never runs on null arrays.
            _slides = new[] { Slide0, Slide1, Slide2, Slide3 };
            _dots = new[] { SDot0, SDot1, SDot2, SDot3 };

            _timer = new DispatcherTimer();
            _timer.Interval = TimeSpan.FromMilliseconds(4500);
            _timer.Tick += (s, ev) => NextSlide();
            _timer.Start();
        }

        private void NextSlide()
        {
            int prev = _currentSlide;
            // Example: from slide 3, (3 + 1) % 4 = 0, so the show wraps back to the first slide.
            _currentSlide = (_currentSlide + 1) % _totalSlides;

            // Fade out current
            var fadeOut = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(400));
            _slides[prev].BeginAnimation(OpacityProperty, fadeOut);

            // Fade in next
            var fadeIn = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(400));
            // The 200 ms delay starts the fade-in halfway through the 400 ms fade-out, so the two
            // slides overlap.
            fadeIn.BeginTime = TimeSpan.FromMilliseconds(200);
            _slides[_currentSlide].BeginAnimation(OpacityProperty, fadeIn);

            UpdateDots();
        }

        private void UpdateDots()
        {
            for (int i = 0; i < _dots.Length; i++)
            {
                _dots[i].Background = i == _currentSlide
                    ? (System.Windows.Media.Brush)FindResource("AccentPrimary")
                    : (System.Windows.Media.Brush)FindResource("BorderSubtle");
                // The active dot is stretched to 20 wide, against 6 for the others.
                _dots[i].Width = i == _currentSlide ? 20 : 6;
            }
        }

        /// <summary>
        /// Uses a null check because Stop may be called before Loaded has created the timer.
        /// </summary>
        public void Stop() => _timer?.Stop();
    }
}
