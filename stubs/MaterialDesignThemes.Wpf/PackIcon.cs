// Stand-in for MaterialDesignThemes' PackIcon (the package is not served here): a control that
// draws one plain text symbol per kind in its Foreground. Only the kinds the program names exist.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;

[assembly: XmlnsDefinition("http://materialdesigninxaml.net/winfx/xaml/themes", "MaterialDesignThemes.Wpf")]

namespace MaterialDesignThemes.Wpf;

public enum PackIconKind
{
    PowerPlugOffOutline,
    AlertCircleOutline,
    AlertOutline,
    CheckCircleOutline,
}

public class PackIcon : Control
{
    public static readonly DependencyProperty KindProperty = DependencyProperty.Register(
        nameof(Kind), typeof(PackIconKind), typeof(PackIcon),
        new FrameworkPropertyMetadata(default(PackIconKind), FrameworkPropertyMetadataOptions.AffectsRender));

    public PackIconKind Kind
    {
        get => (PackIconKind)GetValue(KindProperty);
        set => SetValue(KindProperty, value);
    }

    static PackIcon()
    {
        ForegroundProperty.OverrideMetadata(typeof(PackIcon),
            new FrameworkPropertyMetadata(Brushes.Black, FrameworkPropertyMetadataOptions.AffectsRender | FrameworkPropertyMetadataOptions.Inherits));
    }

    /// <summary>
    /// The library's PackIcon draws each kind as vector path data; this stub draws a text symbol
    /// from one font instead.
    /// </summary>
    private static string Glyph(PackIconKind kind) => kind switch
    {
        PackIconKind.PowerPlugOffOutline => "⏻",
        PackIconKind.AlertCircleOutline => "⊘",
        PackIconKind.AlertOutline => "⚠",
        PackIconKind.CheckCircleOutline => "✓",
        _ => "?",
    };

    protected override Size MeasureOverride(Size constraint)
    {
        double w = double.IsNaN(Width) ? 16 : Width, h = double.IsNaN(Height) ? 16 : Height;
        return new Size(w, h);
    }

    protected override void OnRender(DrawingContext dc)
    {
        double size = System.Math.Max(1, System.Math.Min(ActualWidth, ActualHeight));
        var text = new FormattedText(Glyph(Kind), System.Globalization.CultureInfo.CurrentUICulture,
            FlowDirection.LeftToRight, new Typeface("Segoe UI Symbol"), size * 0.9, Foreground,
            VisualTreeHelper.GetDpi(this).PixelsPerDip);
        dc.DrawText(text, new Point((ActualWidth - text.Width) / 2, (ActualHeight - text.Height) / 2));
    }
}
