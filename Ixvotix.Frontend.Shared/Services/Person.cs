using System.Globalization;

namespace Ixvotix.Frontend.Shared.Services;

public record PersonItem(
    long Id,
    string Name,
    string DisplayName,
    int MediaItems,
    PersonAvatar? Avatar = null);

public record PersonAvatar(string Thumbnail, double Left, double Top, double Width, double Height)
{
    /// Inline ``style`` that shows only this face's region of the thumbnail
    /// (``Width``/``Height`` are fractions of the image, ``Left``/``Top`` the
    /// top-left corner). The thumbnail is zoomed in on the face, and the
    /// ``background-position`` percentages are renormalised over the range
    /// left after zooming (centred when the face fills the whole image).
    public string Style
    {
        get
        {
            // Invariant culture keeps the decimal point a dot in the CSS, whatever the user's
            // locale.
            string F(double value) => value.ToString("0.###", CultureInfo.InvariantCulture);
            // A face 0.2 wide and 0.3 tall gives zoom 0.48 and a background-size of about 208.3%.
            // The clamp to 0.05..1 caps the zoom at 20x, and large faces are not zoomed at all.
            var zoom = Math.Clamp(Math.Max(Width, Height) * 1.6, 0.05, 1);
            var cx = Left + Width / 2;
            var cy = Top + Height / 2;
            var imageSize = 100.0 / zoom;
            // The face centre at 0.5 with zoom 0.48 maps to (0.5 - 0.24) / 0.52 = 50%. At zoom 1
            // the divisor would be zero, so the image is centred instead.
            var position = (double center) =>
                zoom >= 1 ? 50.0 : Math.Clamp((center - zoom / 2) / (1 - zoom), 0, 1) * 100;
            return $"background-image:url('{Thumbnail}');background-size:{F(imageSize)}% auto;"
                + $"background-position:{F(position(cx))}% {F(position(cy))}%";
        }
    }
}
