/*
 * Shows a modal window that pages through a document one page at a time, rendering pages on demand
 * through the caller's delegate. A small local cache keeps recently rendered bitmaps, and every
 * navigation from the buttons or keys goes through one step that clamps the index and updates the
 * title, label, image and button states. The returned task completes when the window is closed.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Norsavio;
/// Blaettervorschau im Fenster (statt OS-Standardviewer): Pfeile links/rechts und
/// Blaettern mit Pfeiltasten, Schrittweite exakt eine PDF-Seite.
public static class PagePreview
{
    /// gross(i) rendert Seite i (0-basiert); nicht renderbare Seiten
    /// duerfen null zurueckgeben und bleiben im Cache als null.
    public static async Task Show(Window owner, int count, int start, Func<int, Bitmap?> gross)
    {
        // With no pages there is nothing to show, so no window opens.
        if (count <= 0) return;
        int cur = Math.Clamp(start, 0, count - 1);
        var cache = new Dictionary<int, Bitmap?>();
        Bitmap? Bild(int i)
        {
            if (cache.TryGetValue(i, out var vor)) return vor;
            Bitmap? neu = null;
            // A render exception is treated like an unrenderable page; the null is cached, so that
            // page is not retried while the window stays open.
            try { neu = gross(i); } catch { neu = null; }
            // Keeps the cache near six entries: at six stored pages, one page other than the
            // requested one is dropped, then the new one is added, giving six again.
            if (cache.Count >= 6)
                foreach (int alt in cache.Keys.Where(k => k != i).Take(cache.Count - 5).ToList())
                    cache.Remove(alt);
            cache[i] = neu;
            return neu;
        }
        string Zeile(int i) => $"Seite {i + 1} von {count}";

        var wv = new Window
        {
            Title = Zeile(cur), Width = 940, Height = 900, MinWidth = 420, MinHeight = 320,
            WindowStartupLocation = WindowStartupLocation.CenterOwner, ShowInTaskbar = false,
            Background = new SolidColorBrush(Color.Parse("#4A4D55")),
        };
        var bild = new Image { Stretch = Stretch.Uniform, Source = Bild(cur) };
        var zeile = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0),
            FontWeight = FontWeight.SemiBold, Foreground = Brushes.White, Text = Zeile(cur),
        };
        var zurueck = new Button { Content = "◀", MinWidth = 48, HorizontalContentAlignment = HorizontalAlignment.Center };
        var weiter = new Button { Content = "▶", MinWidth = 48, HorizontalContentAlignment = HorizontalAlignment.Center };
        var zu = new Button
        {
            Content = "Schließen", IsCancel = true, MinWidth = 100,
            HorizontalContentAlignment = HorizontalAlignment.Center,
        };
        void Gehe(int i)
        {
            // Clamping turns presses past the first or last page into a redisplay of the same
            // page.
            cur = Math.Clamp(i, 0, count - 1);
            wv.Title = Zeile(cur);
            zeile.Text = Zeile(cur);
            bild.Source = Bild(cur);
            zurueck.IsEnabled = cur > 0;
            weiter.IsEnabled = cur < count - 1;
        }
        zurueck.Click += (_, _) => Gehe(cur - 1);
        weiter.Click += (_, _) => Gehe(cur + 1);
        zu.Click += (_, _) => wv.Close();
        wv.KeyDown += (_, e) =>
        {
            switch (e.Key)
            {
                case Key.Left or Key.PageUp: Gehe(cur - 1); e.Handled = true; break;
                // Space advances, like Right and PageDown; marking the keys handled stops further
                // routing of the press.
                case Key.Right or Key.PageDown or Key.Space: Gehe(cur + 1); e.Handled = true; break;
                case Key.Escape: wv.Close(); e.Handled = true; break;
            }
        };
        var leiste = new DockPanel { Margin = new Thickness(10, 8) };
        DockPanel.SetDock(zurueck, Dock.Left);
        // The close button is added before the forward button, so it sits at the outer right edge
        // and forward sits left of it; the page label, added last, fills the remaining middle.
        DockPanel.SetDock(zu, Dock.Right);
        DockPanel.SetDock(weiter, Dock.Right);
        leiste.Children.Add(zurueck);
        leiste.Children.Add(zu);
        leiste.Children.Add(weiter);
        leiste.Children.Add(zeile);
        DockPanel.SetDock(leiste, Dock.Bottom);
        var kopf = new DockPanel();
        kopf.Children.Add(leiste);
        // As the last child, the scroll viewer takes all space above the bottom bar.
        kopf.Children.Add(new ScrollViewer { Content = bild, Padding = new Thickness(10) });
        wv.Content = kopf;
        // The first call sets the initial enabled state of both arrow buttons.
        Gehe(cur);
        await wv.ShowDialog(owner);
    }
}
