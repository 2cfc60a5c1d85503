using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace LanreZa.Manager;

/// <summary>A small line icon drawn in the inherited foreground, scaled from a 16×16 outline.</summary>
public abstract class VectorIcon(string outline) : FrameworkElement
{
    private readonly Geometry _outline = Geometry.Parse(outline);

    public static readonly DependencyProperty ForegroundProperty = TextElement.ForegroundProperty.AddOwner(
        typeof(VectorIcon), new FrameworkPropertyMetadata(Brushes.Gray,
            FrameworkPropertyMetadataOptions.Inherits | FrameworkPropertyMetadataOptions.AffectsRender));

    public Brush Foreground
    {
        get => (Brush)GetValue(ForegroundProperty);
        set => SetValue(ForegroundProperty, value);
    }

    protected override void OnRender(DrawingContext dc)
    {
        dc.PushTransform(new ScaleTransform(ActualWidth / 16, ActualHeight / 16));
        dc.DrawGeometry(null, new Pen(Foreground, 1.6) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round }, _outline);
        dc.Pop();
    }
}

public sealed class ShieldIcon() : VectorIcon("M8,1 L14,3.5 L14,8 C14,11.5 11.5,14 8,15 C4.5,14 2,11.5 2,8 L2,3.5 Z");

public sealed class UnlockIcon() : VectorIcon("M3,7 L13,7 L13,15 L3,15 Z M5,7 L5,4.5 C5,1.5 10.5,1.5 11,4");

public sealed class WhitelistIcon() : VectorIcon("M2,8.5 L6,12.5 L14,3.5");

public sealed class ExportIcon() : VectorIcon("M8,1.5 L8,10 M4.5,6.5 L8,10 L11.5,6.5 M2,11 L2,14.5 L14,14.5 L14,11");

public sealed class RefreshIcon() : VectorIcon("M13.5,8 A5.5,5.5 0 1 1 11.5,3.8 M12,1 L12,4.5 L8.5,4.5");
