/*
 * Attached properties that make a TextBlock count up or down to a number. Setting Value starts a
 * 650 ms eased animation of the private Current property, and each change of Current rewrites Text
 * using Format and Suffix. double.MinValue, the default of Value, means no value; it shows a dash,
 * as NaN and infinity do.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace EvvoDex.Utils
{
    public static class AnimatedCounter
    {
        private const string EmptyText = "—";

        private static readonly Duration AnimationDuration = new Duration(TimeSpan.FromMilliseconds(650));

        /// <summary>
        /// Because of this default, the first real value animates up from 0.
        /// </summary>
        public static readonly DependencyProperty ValueProperty = DependencyProperty.RegisterAttached(
            "Value", typeof(double), typeof(AnimatedCounter),
            new PropertyMetadata(double.MinValue, OnValueChanged));

        public static readonly DependencyProperty FormatProperty = DependencyProperty.RegisterAttached(
            "Format", typeof(string), typeof(AnimatedCounter),
            new PropertyMetadata("N0"));

        public static readonly DependencyProperty SuffixProperty = DependencyProperty.RegisterAttached(
            "Suffix", typeof(string), typeof(AnimatedCounter),
            new PropertyMetadata(""));

        /// <summary>
        /// Private animated value that only this class reads or writes.
        /// </summary>
        private static readonly DependencyProperty CurrentProperty = DependencyProperty.RegisterAttached(
            "Current", typeof(double), typeof(AnimatedCounter),
            new PropertyMetadata(0d, OnCurrentChanged));

        public static void SetValue(DependencyObject d, double value) => d.SetValue(ValueProperty, value);

        public static double GetValue(DependencyObject d) => (double)d.GetValue(ValueProperty);

        public static void SetFormat(DependencyObject d, string value) => d.SetValue(FormatProperty, value);

        public static string GetFormat(DependencyObject d) => (string)d.GetValue(FormatProperty);

        public static void SetSuffix(DependencyObject d, string value) => d.SetValue(SuffixProperty, value);

        public static string GetSuffix(DependencyObject d) => (string)d.GetValue(SuffixProperty);

        private static void OnValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Elements other than TextBlock are ignored.
            if (d is not TextBlock textBlock)
            {
                return;
            }

            double target = e.NewValue is double newValue ? newValue : double.NaN;
            if (double.IsNaN(target) || double.IsInfinity(target) || target == double.MinValue)
            {
                // The running animation is removed first; otherwise it would keep overriding the
                // value set on the next line.
                textBlock.BeginAnimation(CurrentProperty, null);
                textBlock.SetValue(CurrentProperty, 0d);
                textBlock.Text = EmptyText;
                return;
            }

            // When a valid value was already set, the animation starts from the number currently
            // shown, so a change mid-animation continues smoothly instead of jumping back.
            double from = e.OldValue is double oldValue && !double.IsNaN(oldValue) && oldValue != double.MinValue
                ? (double)textBlock.GetValue(CurrentProperty)
                : 0d;

            // Differences under 0.005 are applied at once, without animating.
            if (Math.Abs(target - from) < 0.005)
            {
                textBlock.BeginAnimation(CurrentProperty, null);
                textBlock.SetValue(CurrentProperty, target);
                ApplyText(textBlock, target);
                return;
            }

            // HoldEnd keeps the final number after the animation ends.
            var animation = new DoubleAnimation(from, target, AnimationDuration)
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
                FillBehavior = FillBehavior.HoldEnd
            };
            textBlock.BeginAnimation(CurrentProperty, animation);
        }

        private static void OnCurrentChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not TextBlock textBlock)
            {
                return;
            }

            double value = GetValue(textBlock);
            // Skipped while Value is unset, so resetting Current to 0 does not overwrite the dash.
            if (double.IsNaN(value) || value == double.MinValue)
            {
                return;
            }

            double current = e.NewValue is double newValue ? newValue : 0d;
            ApplyText(textBlock, current);
        }

        private static void ApplyText(TextBlock textBlock, double current)
        {
            // A null Format or Suffix falls back to N0 or empty.
            string format = GetFormat(textBlock) ?? "N0";
            string suffix = GetSuffix(textBlock) ?? "";
            // An invalid Format string falls back to the culture's default number text.
            try
            {
                textBlock.Text = current.ToString(format, CultureInfo.CurrentCulture) + suffix;
            }
            catch (FormatException)
            {
                textBlock.Text = current.ToString(CultureInfo.CurrentCulture) + suffix;
            }
        }
    }
}
