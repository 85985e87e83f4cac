// Stand-in for the MaterialDesignThemes package: an icon control that draws a simple shape of its
// own for each kind, in its Foreground brush.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;

[assembly: XmlnsDefinition("http://materialdesigninxaml.net/winfx/xaml/themes", "MaterialDesignThemes.Wpf")]

namespace MaterialDesignThemes.Wpf;

/// <summary>
/// This stub defines only two kinds, while the library's PackIconKind holds a very large set of
/// icons; any kind other than StopCircle draws the microphone below.
/// </summary>
public enum PackIconKind
{
    Microphone,
    StopCircle
}

public class PackIcon : Control
{
    public static readonly DependencyProperty KindProperty = DependencyProperty.Register(
        nameof(Kind), typeof(PackIconKind), typeof(PackIcon),
        new FrameworkPropertyMetadata(PackIconKind.Microphone, FrameworkPropertyMetadataOptions.AffectsRender));

    public PackIconKind Kind
    {
        get => (PackIconKind)GetValue(KindProperty);
        set => SetValue(KindProperty, value);
    }

    protected override void OnRender(DrawingContext dc)
    {
        double width = ActualWidth, height = ActualHeight, size = Math.Min(width, height);
        var centre = new Point(width / 2, height / 2);
        var pen = new Pen(Foreground, size * 0.08);
        if (Kind == PackIconKind.StopCircle)
        {
            // A ring with a filled square inside it.
            dc.DrawEllipse(null, pen, centre, size * 0.42, size * 0.42);
            dc.DrawRectangle(Foreground, null, new Rect(centre.X - size * 0.17, centre.Y - size * 0.17, size * 0.34, size * 0.34));
            return;
        }
        // Microphone: a capsule, the U-shaped holder under it, a stem and a base.
        dc.DrawRoundedRectangle(Foreground, null, new Rect(centre.X - size * 0.14, centre.Y - size * 0.42, size * 0.28, size * 0.52), size * 0.14, size * 0.14);
        var holder = new StreamGeometry();
        using (var context = holder.Open())
        {
            context.BeginFigure(new Point(centre.X - size * 0.26, centre.Y - size * 0.06), false, false);
            context.ArcTo(new Point(centre.X + size * 0.26, centre.Y - size * 0.06), new Size(size * 0.26, size * 0.28), 0, false, SweepDirection.Counterclockwise, true, false);
        }
        holder.Freeze();
        dc.DrawGeometry(null, pen, holder);
        dc.DrawLine(pen, new Point(centre.X, centre.Y + size * 0.22), new Point(centre.X, centre.Y + size * 0.38));
        dc.DrawLine(pen, new Point(centre.X - size * 0.16, centre.Y + size * 0.38), new Point(centre.X + size * 0.16, centre.Y + size * 0.38));
    }
}
