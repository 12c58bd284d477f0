using System.Windows;
using System.Windows.Media;

namespace ZalreDor.App;

/// <summary>
/// The record image shown on a deck disc when a track has no cover: a black disc with grooves
/// and a plain label. Drawn once and frozen, so all decks share it.
/// </summary>
internal static class DefaultDiscCoverProvider
{
    private static readonly Lazy<ImageSource> DiscImage = new(CreateImage);

    public static ImageSource Image => DiscImage.Value;

    private static ImageSource CreateImage()
    {
        var center = new System.Windows.Point(100, 100);
        var drawing = new DrawingGroup();
        using (var context = drawing.Open())
        {
            context.DrawEllipse(new SolidColorBrush(System.Windows.Media.Color.FromRgb(16, 17, 20)), null, center, 100, 100);
            var groove = new System.Windows.Media.Pen(new SolidColorBrush(System.Windows.Media.Color.FromRgb(44, 46, 52)), 0.8);
            for (var radius = 42.0; radius < 97; radius += 5)
            {
                context.DrawEllipse(null, groove, center, radius, radius);
            }

            context.DrawEllipse(new SolidColorBrush(System.Windows.Media.Color.FromRgb(20, 119, 151)), null, center, 34, 34);
            context.DrawEllipse(System.Windows.Media.Brushes.Black, null, center, 3, 3);
        }

        var image = new DrawingImage(drawing);
        image.Freeze();
        return image;
    }
}
