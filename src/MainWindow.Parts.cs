/*
 * Saves the window's content area as a PNG file.
 */
using System;
using System.IO;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media.Imaging;

namespace Norsavio;

public partial class MainWindow
{
    /// <summary>Bild des Fensters (Inhaltsbereich, 96 dpi) als dir/name.png.</summary>
    private void Shot(string dir, string name)
    {
        // Rounded, and at least 1 pixel each way, so a collapsed window still yields a valid
        // bitmap; at 96 dpi one pixel is one device-independent unit.
        var size = new PixelSize(Math.Max(1, (int)Math.Round(ClientSize.Width)), Math.Max(1, (int)Math.Round(ClientSize.Height)));
        using var bmp = new RenderTargetBitmap(size, new Vector(96, 96));
        bmp.Render(this);
        bmp.Save(Path.Combine(dir, name + ".png"));
    }
}
