/*
 * The screen washer's noise: an image filled with random pixels, grey or coloured, that Advance
 * redraws each time the view model asks for a new frame. The buffer is sized to the control on
 * first use and dropped by ReleaseBuffer.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace GallaVia.Views;

public sealed class NoiseSurface : Image
{
    private WriteableBitmap? _bitmap;
    private byte[]? _pixels;
    private readonly Random _random = new();

    public NoiseSurface() => Stretch = Stretch.Fill;

    public void Advance(bool useColor)
    {
        if (_bitmap is null || _pixels is null)
        {
            // Quarter resolution keeps each frame cheap; Stretch fills the screen with it.
            int width = Math.Max(1, (int)(ActualWidth / 4)), height = Math.Max(1, (int)(ActualHeight / 4));
            _bitmap = new WriteableBitmap(width, height, 96, 96, PixelFormats.Bgr32, null);
            _pixels = new byte[width * height * 4];
            Source = _bitmap;
        }

        _random.NextBytes(_pixels);
        if (!useColor)
        {
            for (int i = 0; i < _pixels.Length; i += 4)
                _pixels[i + 1] = _pixels[i + 2] = _pixels[i];
        }

        _bitmap.WritePixels(new Int32Rect(0, 0, _bitmap.PixelWidth, _bitmap.PixelHeight), _pixels, _bitmap.PixelWidth * 4, 0);
    }

    public void ReleaseBuffer()
    {
        Source = null;
        _bitmap = null;
        _pixels = null;
    }
}
