/*
 * The screen washer's noise: an image filled with random pixels, grey or coloured, that Advance
 * redraws each time the view model asks for a new frame. The buffer follows the control's size:
 * nothing is drawn while the control has none (collapsed), and a new size gets a new buffer.
 * ReleaseBuffer drops it.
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
        // Quarter resolution keeps each frame cheap; Stretch fills the screen with it.
        int width = (int)(ActualWidth / 4), height = (int)(ActualHeight / 4);
        if (width <= 0 || height <= 0) return;
        if (_bitmap is null || _pixels is null || _bitmap.PixelWidth != width || _bitmap.PixelHeight != height)
        {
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
