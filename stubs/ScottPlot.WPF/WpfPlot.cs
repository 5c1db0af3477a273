// Stand-in for ScottPlot.WPF's WpfPlot: renders its ScottPlot.Plot to a PNG and shows it in an Image.
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ScottPlot.WPF;

public class WpfPlot : Control
{
    private readonly System.Windows.Controls.Image image = new() { Stretch = Stretch.Fill };

    static WpfPlot()
    {
        // A transparent background makes the whole area hit-testable, so mouse events arrive everywhere.
        BackgroundProperty.OverrideMetadata(typeof(WpfPlot), new FrameworkPropertyMetadata(Brushes.Transparent));
        FocusableProperty.OverrideMetadata(typeof(WpfPlot), new FrameworkPropertyMetadata(false));
    }

    public WpfPlot()
    {
        AddVisualChild(image);
        SizeChanged += (_, _) => Refresh();
    }

    public Plot Plot { get; } = new();

    /// <summary>Renders the plot at the control's size (one pixel per device-independent unit).</summary>
    public void Refresh()
    {
        int width = (int)Math.Round(ActualWidth), height = (int)Math.Round(ActualHeight);
        if (width < 1 || height < 1)
        {
            image.Source = null;
            return;
        }
        byte[] png = Plot.GetImageBytes(width, height, ImageFormat.Png);
        var bitmap = new BitmapImage();
        bitmap.BeginInit();
        bitmap.CacheOption = BitmapCacheOption.OnLoad;
        bitmap.StreamSource = new MemoryStream(png);
        bitmap.EndInit();
        bitmap.Freeze();
        image.Source = bitmap;
    }

    protected override int VisualChildrenCount => 1;

    protected override Visual GetVisualChild(int index) => index == 0 ? image : throw new ArgumentOutOfRangeException(nameof(index));

    protected override Size MeasureOverride(Size constraint)
    {
        image.Measure(constraint);
        return new Size(0, 0);
    }

    protected override Size ArrangeOverride(Size arrangeBounds)
    {
        image.Arrange(new Rect(arrangeBounds));
        return arrangeBounds;
    }

    protected override void OnRender(DrawingContext drawingContext) =>
        drawingContext.DrawRectangle(Background, null, new Rect(RenderSize));
}
