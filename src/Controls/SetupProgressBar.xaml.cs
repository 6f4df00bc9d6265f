/*
 * Draws an animated fill whose width is Value read as a percentage of the control's current width.
 * Both a change to Value and a resize of the control call UpdateWidth, so the fill stays
 * proportional.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace Setup.Controls
{
    public partial class SetupProgressBar : UserControl
    {
        public static readonly DependencyProperty ValueProperty =
            DependencyProperty.Register(nameof(Value), typeof(double), typeof(SetupProgressBar),
                new PropertyMetadata(0.0, OnValueChanged));

        public double Value
        {
            get => (double)GetValue(ValueProperty);
            set => SetValue(ValueProperty, value);
        }

        public SetupProgressBar()
        {
            InitializeComponent();
            SizeChanged += (s, e) => UpdateWidth();
        }

        private static void OnValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((SetupProgressBar)d).UpdateWidth();
        }

        private void UpdateWidth()
        {
            // Example: with a width of 400 and a Value of 50, the target is 200. A Value of 150 is
            // capped at 1.0, giving 400.
            double targetWidth = ActualWidth * Math.Min(Value / 100.0, 1.0);

            // The animation has no From value, so it starts from the fill's current animated width
            // and a new update carries on smoothly.
            var anim = new DoubleAnimation(targetWidth, TimeSpan.FromMilliseconds(300))
            {
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
            };
            FillBar.BeginAnimation(WidthProperty, anim);
        }
    }
}
