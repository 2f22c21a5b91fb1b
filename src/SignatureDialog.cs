/*
 * Opens a modal window where the user either draws a signature with pointer strokes on a 500×180
 * canvas or picks a PNG/JPG file, and returns PNG bytes, or null if the window closes without
 * confirming. The pointer handlers give each stroke its own polyline and set a flag once the
 * pointer moves. The load button replaces the canvas content with a preview and keeps the file
 * bytes. On confirm a loaded file wins and goes through ToPng; otherwise the canvas is rendered at
 * double resolution on a transparent background and trimmed by Crop.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Norsavio;

/// <summary>Unterschrift per Maus/Stift zeichnen ODER ein Bild (PNG/JPG) laden – beides wird als
/// PNG-Unterschrift zurückgegeben.</summary>
public static class SignatureDialog
{
    /// <summary>Geladenes Bild (PNG/JPG) als PNG neu kodieren.</summary>
    private static byte[] ToPng(byte[] img)
    {
        using var bmp = SKBitmap.Decode(img);
        return bmp.Encode(SKEncodedImageFormat.Png, 100).ToArray();
    }

    /// <summary>Beschnitt: zieht den transparenten Rand weg, bis auf einen schmalen Abstand um die Signatur.</summary>
    private static byte[] Crop(byte[] png)
    {
        using var bmp = SKBitmap.Decode(png);
        // Bounds start inverted, with min at the size and max at zero, so the first pixel with
        // alpha above 10 sets all four; faint edge pixels below that threshold are ignored.
        int minX = bmp.Width, minY = bmp.Height, maxX = 0, maxY = 0;
        for (int y = 0; y < bmp.Height; y++)
            for (int x = 0; x < bmp.Width; x++)
                if (bmp.GetPixel(x, y).Alpha > 10) { if (x < minX) minX = x; if (y < minY) minY = y; if (x > maxX) maxX = x; if (y > maxY) maxY = y; }
        // Still-inverted bounds mean no pixel qualified, and a mark spanning a single column or
        // row also lands here; the input comes back unchanged.
        if (maxX <= minX || maxY <= minY) return png;
        const int pad = 6;
        // With pad 6, marks spanning x 200..700 become 194..706, clamped into 0..Width-1.
        minX = Math.Max(0, minX - pad); minY = Math.Max(0, minY - pad);
        maxX = Math.Min(bmp.Width - 1, maxX + pad); maxY = Math.Min(bmp.Height - 1, maxY + pad);
        using var sub = new SKBitmap();
        bmp.ExtractSubset(sub, new SKRectI(minX, minY, maxX, maxY));
        return sub.Encode(SKEncodedImageFormat.Png, 100).ToArray();
    }

    /// <summary>
    /// The result stays null if the window is cancelled or closed; confirming with nothing drawn or
    /// loaded keeps the window open.
    /// </summary>
    public static async Task<byte[]?> Show(Window owner)
    {
        var win = new Window { Title = "Unterschrift", Width = 560, SizeToContent = SizeToContent.Height, CanResize = false, WindowStartupLocation = WindowStartupLocation.CenterOwner, ShowInTaskbar = false };
        var pts = new List<Point>();
        var canvas = new Canvas { Width = 500, Height = 180, Background = Brushes.Transparent };
        var pad = new Border { Child = canvas, Background = Brushes.White, CornerRadius = new CornerRadius(6), BorderBrush = Brushes.Gray, BorderThickness = new Thickness(1), ClipToBounds = true };
        var line = new Line { StartPoint = new Point(30, 140), EndPoint = new Point(470, 140), Stroke = Brushes.LightGray, StrokeThickness = 1 };
        canvas.Children.Add(line);
        Polyline? cur = null;
        bool any = false;
        byte[]? loaded = null;       // geladenes Signaturbild (PNG/JPG)
        Image? preview = null;       // dessen Vorschau im Pad

        canvas.PointerPressed += (_, e) =>
        {
            // Each press starts a fresh point list and polyline, so separate strokes are not
            // joined to each other.
            pts = new List<Point> { e.GetPosition(canvas) };
            cur = new Polyline { Stroke = new SolidColorBrush(Color.FromRgb(15, 35, 110)), StrokeThickness = 2.6, StrokeLineCap = PenLineCap.Round, StrokeJoin = PenLineJoin.Round, Points = new List<Point>(pts) };
            canvas.Children.Add(cur);
            // Capture keeps move events coming to the canvas while the pointer strays outside it
            // during a stroke.
            e.Pointer.Capture(canvas);
        };
        canvas.PointerMoved += (_, e) =>
        {
            // Moves after release, or with no stroke started, are ignored.
            if (cur == null) return;
            pts.Add(e.GetPosition(canvas));
            // A fresh copy is assigned instead of mutating pts, so the Points property gets a new
            // value on every move.
            cur.Points = new List<Point>(pts);
            // Set only on movement, so a bare click leaves any false and confirm ignores it.
            any = true;
        };
        canvas.PointerReleased += (_, _) => cur = null;

        byte[]? result = null;

        var clear = new Button { Content = "Leeren" };
        // Removes all strokes and any preview, then restores the baseline; clearing loaded lets
        // confirm fall back to drawing.
        clear.Click += (_, _) => { canvas.Children.Clear(); canvas.Children.Add(line); any = false; loaded = null; preview = null; };

        var load = new Button { Content = "Bild laden…" };
        load.Click += async (_, _) =>
        {
            var files = await win.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = L.T("Signatur-Bild wählen"),
                FileTypeFilter = new[] { new FilePickerFileType(L.T("Bilder")) { Patterns = new[] { "*.png", "*.jpg", "*.jpeg" } } }
            });
            // Having no selection, or a file without a local path, ends the handler.
            var path = files.FirstOrDefault()?.TryGetLocalPath();
            if (path == null) return;
            byte[] bytes; Bitmap bmp;
            // A file that can't be read or decoded is reported; the pad keeps what it shows.
            try { bytes = await File.ReadAllBytesAsync(path); bmp = new Bitmap(new MemoryStream(bytes)); }
            catch (Exception ex) { await Dialogs.Message(win, "Unterschrift", ex.Message); return; }
            // The raw file bytes are kept for ToPng on confirm; the decoded bitmap only feeds the
            // preview.
            loaded = bytes;
            // This also removes the baseline and any strokes while the image is shown.
            canvas.Children.Clear();
            preview = new Image { Source = bmp, Width = 500, Height = 180, Stretch = Avalonia.Media.Stretch.Uniform };
            canvas.Children.Add(preview);
        };

        var ok = new Button { Content = "Übernehmen", Classes = { "accent" }, IsDefault = true };
        ok.Click += (_, _) =>
        {
            // A loaded image takes precedence over anything drawn.
            if (loaded != null) { result = ToPng(loaded); win.Close(); return; }
            // With neither an image nor a moved stroke, the window stays open.
            if (!any) return;
            line.IsVisible = false;      // die Linie nicht mit aufnehmen
            pad.Background = Brushes.Transparent;
            // At 192 DPI, twice the 96 DPI unit base, the 500×180 canvas maps to 1000×360 pixels.
            var bmp = new RenderTargetBitmap(new PixelSize(1000, 360), new Vector(192, 192));
            bmp.Render(canvas);
            using var s = new MemoryStream();
            bmp.Save(s);
            // Crop can find the strokes by alpha only because the background was made transparent
            // and the baseline hidden just before rendering.
            result = Crop(s.ToArray());
            win.Close();
        };
        var cancel = new Button { Content = "Abbrechen", IsCancel = true };
        cancel.Click += (_, _) => win.Close();

        var bottom = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 14, 0, 0) };
        bottom.Children.Add(clear);
        bottom.Children.Add(load);
        bottom.Children.Add(ok);
        bottom.Children.Add(cancel);

        win.Content = new StackPanel
        {
            Margin = new Thickness(20), Spacing = 8,
            Children = { new TextBlock { Text = "Mit der Maus oder dem Stift unterschreiben – oder ein Bild laden:" }, pad, bottom }
        };

        // Waits until the window closes; result is null unless confirm filled it.
        await win.ShowDialog(owner);
        return result;
    }
}
