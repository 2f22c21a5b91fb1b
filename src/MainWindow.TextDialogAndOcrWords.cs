/*
 * Provides three independent helpers for the main window. ShowTextDialog builds a modal Avalonia
 * window for entering text, optionally with font-size and colour pickers, and returns the entered
 * values or null. WinBuildCommands lazily yields search-palette entries, each binding an icon,
 * label, group and colour to an existing click handler or tool action. AiOcrWords turns one AI OCR
 * page result into pixel word boxes clipped to the image. It uses the page's positioned blocks
 * when they exist, and otherwise lays out markdown lines on an evenly spaced grid.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Norsavio;

public partial class MainWindow : Window
{
    /// <summary>
    /// Returns (text, size, colour) when OK is pressed. Cancel, or closing the window any other
    /// way, leaves the result null. When withStyle is false the pickers are hidden, but OK still
    /// returns their initial selections.
    /// </summary>
    private async Task<(string text, double size, string color)?> ShowTextDialog(string title, string text, double size, string color, bool withStyle = true)
    {
        var win = new Window {
            Title = title, Width = 540, SizeToContent = SizeToContent.Height,
            CanResize = false, WindowStartupLocation = WindowStartupLocation.CenterOwner, ShowInTaskbar = false
        };

        var tb = new TextBox
        {
            Text = text,
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            MinHeight = 90,
            MaxHeight = 220
        };

        var sz = new ComboBox { ItemsSource = new[] { "8", "9", "10", "11", "12", "14", "16", "18", "20", "24", "28", "36", "48", "72" }, SelectedItem = null, MinWidth = 90 };
        // Rounding uses the default to-even midpoint rule, so 12.5 becomes "12" and 13.5 becomes
        // "14".
        var cur = Math.Round(size).ToString(System.Globalization.CultureInfo.InvariantCulture);
        // A size missing from the preset list is inserted and the list is re-sorted numerically,
        // so the combo box can still select it. For example, 13.4 becomes "13", which lands
        // between "12" and "14".
        if (sz.ItemsSource is string[] sa && !Array.Exists(sa, s => s == cur))
            sz.ItemsSource = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.OrderBy(System.Linq.Enumerable.Append(sa, cur), s => double.Parse(s, System.Globalization.CultureInfo.InvariantCulture)));
        sz.SelectedItem = cur;
        var co = new ComboBox { ItemsSource = TextColors, SelectedItem = color, MinWidth = 110 };
        var prev = new TextBlock { Text = "Beispiel", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0) };

        void SyncPrev()
        {
            // If parsing fails, TryParse leaves s at 0, which the next line turns into the 12 pt
            // fallback.
            double.TryParse(sz.SelectedItem as string, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var s);
            if (s <= 0) s = 12;
            prev.FontSize = s;
            // Black is used when no colour is selected or Helpers.HexBrush yields no brush.
            prev.Foreground = co.SelectedItem is string h && Helpers.HexBrush(h) is { } b ? b : TBrushes.Black;
        }
        sz.SelectionChanged += (_, _) => SyncPrev();
        co.SelectionChanged += (_, _) => SyncPrev();
        SyncPrev();

        (string text, double size, string color)? res = null;
        var ok = new Button { Content = "OK", IsDefault = true, Classes = { "accent" } };
        var cancel = new Button { Content = "Abbrechen", IsCancel = true };
        // Uses the same parsing and 12 pt fallback as the preview. A null text becomes an empty
        // string, and a missing colour becomes #000000.
        ok.Click += (_, _) => { double.TryParse(sz.SelectedItem as string, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var s); res = (tb.Text ?? "", s <= 0 ? 12 : s, (co.SelectedItem as string) ?? "#000000"); win.Close(); };
        cancel.Click += (_, _) => { res = null; win.Close(); };

        var panel = new StackPanel { Margin = new Thickness(20), Spacing = 10 };
        panel.Children.Add(new TextBlock { Text = withStyle ? "Text, der auf die Seite soll:" : "Text der Notiz:" });
        panel.Children.Add(tb);
        if (withStyle)
        {
            panel.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { new TextBlock { Text = "Schriftgröße", VerticalAlignment = VerticalAlignment.Center }, sz, new TextBlock { Text = "Farbe", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0) }, co, prev } });
        }
        panel.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right, Children = { cancel, ok } });
        win.Content = panel;
        // Focus is posted through the dispatcher once the window has opened. The dictation bridge
        // call is fire-and-forget, and the caret is placed at the end of any preset text.
        win.Opened += (_, _) => _ = tb.Dispatcher.InvokeAsync(() =>
        {
            _ = DictationBridge.SetFocusAsync();
            tb.Focus();
            tb.CaretIndex = (tb.Text ?? "").Length;
        });

        // In this mode the dialog is shown without awaiting. The method returns null after 1200 ms
        // and leaves the window open.
        if (_shotTextDialog)
        {
            _ = win.ShowDialog(this);
            await Task.Delay(1200);
            return null;
        }
        // Blocks until the window closes. Only the OK handler ever sets res to a value.
        await win.ShowDialog(this);

        return res;
    }

    /// <summary>
    /// Entries are produced only when the sequence is enumerated. Handlers are invoked with a null
    /// sender and fresh event args. Two entries in different groups both run SavePdfA_Click.
    /// </summary>
    private IEnumerable<WinSearchEntry> WinBuildCommands()
    {
        yield return SearchEntry("rotate-ccw", "Nach links drehen", "Seiten organisieren", "#059669", () => RotL_Click(null, new()));
        yield return SearchEntry("rotate-cw", "Nach rechts drehen", "Seiten organisieren", "#059669", () => RotR_Click(null, new()));
        yield return SearchEntry("file-plus", "Leere Seite einfügen", "Seiten organisieren", "#0891b2", () => InsBlank_Click(null, new()));
        yield return SearchEntry("file-input", "Seiten aus Datei einfügen …", "Seiten organisieren", "#0891b2", () => InsFile_Click(null, new()));
        yield return SearchEntry("trash-2", "Seiten löschen", "Seiten organisieren", "#dc2626", () => Del_Click(null, new()));
        yield return SearchEntry("files", "Miniaturen anzeigen", "Seiten organisieren", "#059669", () => WinPickSide("thumbs"));
        yield return SearchEntry("combine", "PDFs zusammenführen …", "Zusammenführen", "#0891b2", () => MergeFiles_Click(null, new()));
        yield return SearchEntry("files", "Vorder- und Rückseiten zusammenführen …", "Zusammenführen", "#0891b2", WinOpenDuplexPage);
        yield return SearchEntry("file-plus", "PDF aus Office-Datei erstellen …", "PDF erstellen", "#ea580c", () => FromOffice_Click(null, new()));
        yield return SearchEntry("image", "PDF aus Bildern erstellen …", "PDF erstellen", "#ea580c", () => FromImages_Click(null, new()));
        yield return SearchEntry("archive", "Als PDF/A-2b speichern …", "PDF erstellen", "#65a30d", () => SavePdfA_Click(null, new()));
        yield return SearchEntry("file-text", "Word-Dokument (.docx)", "Exportieren", "#2563eb", () => ExportWord_Click(null, new()));
        yield return SearchEntry("image", "Bilder (PNG oder JPG)", "Exportieren", "#ea580c", () => ExportImages_Click(null, new()));
        yield return SearchEntry("globe", "Webseite (.html)", "Exportieren", "#0891b2", () => ExportHtml_Click(null, new()));
        yield return SearchEntry("archive", "PDF/A-2b (Langzeitarchiv)", "Exportieren", "#65a30d", () => SavePdfA_Click(null, new()));
        yield return SearchEntry("eye-off", "Bereiche schwärzen (Werkzeug)", "Schwärzen", "#dc2626", () => ActivateTool(TRedact));
        yield return SearchEntry("text-search", "Suchen und schwärzen …", "Schwärzen", "#dc2626", () => RedactSearch_Click(null, new()));
        yield return SearchEntry("check", "Schwärzungen anwenden", "Schwärzen", "#dc2626", () => ApplyRedact_Click(null, new()));
        yield return SearchEntry("x", "Vorgemerkte Schwärzungen verwerfen", "Schwärzen", "#6b7280", () => ClearRedact_Click(null, new()));
        yield return SearchEntry("trash-2", "Feld löschen …", "Formular vorbereiten", "#6b7280", () => DeleteField_Click(null, new()));
        yield return SearchEntry("list-ordered", "Tab-Reihenfolge …", "Formular vorbereiten", "#6b7280", () => TabOrder_Click(null, new()));
        // After toggling the form bar, this entry also refreshes the window rail.
        yield return SearchEntry("panel-right", "Formularleiste ein/aus", "Formular vorbereiten", "#6b7280", () => { ToggleForm_Click(null, new()); UpdateWinRail(); });
        yield return SearchEntry("message-square-x", "Ausgewählte Anmerkung löschen", "Unterschreiben", "#6b7280", () => DeleteAnnot_Click(null, new()));
        yield return SearchEntry("a-arrow-up", "Text größer", "Unterschreiben", "#6b7280", () => TextBigger_Click(null, new()));
        yield return SearchEntry("a-arrow-down", "Text kleiner", "Unterschreiben", "#6b7280", () => TextSmaller_Click(null, new()));
    }
}

internal static class AiOcrWords
{
    /// <summary>
    /// Coordinates come from the largest block extent across X+W and Y+H. Up to 1.01 they are
    /// treated as fractions of the image, up to 1000.5 as a 0–1000 grid, and above that as pixels.
    /// For example, with width 2000 and a maximum of 1000, fx = 2, so a block at X = 250 maps to
    /// pixel 500.
    /// </summary>
    public static List<Norsavio.Core.PdfTools.OcrWord> ToWords(Norsavio.Core.Ai.AiOcrPage page, int width, int height)
    {
        var words = new List<Norsavio.Core.PdfTools.OcrWord>();
        if (page.Blocks.Count > 0)
        {
            double max = page.Blocks.Max(b => Math.Max(b.X + b.W, b.Y + b.H));
            double fx = max <= 1.01 ? width : max <= 1000.5 ? width / 1000.0 : 1.0;
            double fy = max <= 1.01 ? height : max <= 1000.5 ? height / 1000.0 : 1.0;
            foreach (var block in page.Blocks)
            {
                double x = block.X * fx;
                double y = block.Y * fy;
                double w = block.W * fx;
                double h = block.H * fy;
                AddWords(words, block.Text, x, y, w, h, width, height);
            }
        }
        // The markdown fallback also runs when blocks exist but none produced a word, for example
        // when every block was empty or clipped away.
        if (words.Count == 0 && !string.IsNullOrWhiteSpace(page.Markdown))
        {
            var lines = page.Markdown.Replace("\r", "").Split('\n')
                .Select(CleanMarkdownLine)
                .Where(l => l.Length > 0)
                .ToList();
            if (lines.Count > 0)
            {
                double line_h = Math.Max(8.0, height * 0.032);
                double top = height * 0.06;
                for (int i = 0; i < lines.Count && i < 60; i++)
                {
                    double y = top + i * (line_h * 1.35);
                    if (y + line_h > height) break;
                    AddWords(words, lines[i], width * 0.05, y, width * 0.9, line_h, width, height);
                }
            }
        }
        return words;
    }

    /// <summary>
    /// Strips leading heading, quote and bullet markers, bold and code markers, and outer table
    /// pipes. Inner pipes become spaces and whitespace collapses to single spaces. For example, "##
    /// **Total** | 5 |" becomes "Total 5".
    /// </summary>
    private static string CleanMarkdownLine(string line)
    {
        var s = Regex.Replace(line.Trim(), "^[#>*\\-\\s]+", "");
        s = s.Replace("**", "").Replace("__", "").Replace("`", "");
        s = Regex.Replace(s, "^\\|+|\\|+$", "");
        return Regex.Replace(s.Replace("|", " "), "\\s+", " ").Trim();
    }
    /// <summary>
    /// Splits the text on whitespace and gives each word a slice of the box width proportional to
    /// its character count. All words share the box's y and height. For example, "ab cdef" in a
    /// width of 60 gives slices of 20 and 40.
    /// </summary>
    private static void AddWords(List<Norsavio.Core.PdfTools.OcrWord> target, string text, double x, double y, double w, double h, int width, int height)
    {
        var words = Regex.Split(text.Trim(), "\\s+").Where(p => p.Length > 0).ToList();
        if (words.Count == 0) return;
        int chars = words.Sum(p => p.Length);
        if (chars <= 0) return;
        double cursor = x;
        foreach (var part in words)
        {
            double share = (double)part.Length / chars;
            double part_w = w * share;
            // Boxes are rounded to whole pixels before clipping.
            int word_x = (int)Math.Round(cursor), word_y = (int)Math.Round(y), OCR_w = (int)Math.Round(part_w), word_h = (int)Math.Round(h);
            if (OCR_w > 0 && word_h > 0)
            {
                // Boxes that stick out on any side are trimmed to the image bounds. A word whose
                // clipped width or height drops to zero or below is skipped, and every added word
                // gets a fixed confidence of 100.
                if (word_x < 0) { OCR_w += word_x; word_x = 0; }
                if (word_y < 0) { word_h += word_y; word_y = 0; }
                if (word_x + OCR_w > width) OCR_w = width - word_x;
                if (word_y + word_h > height) word_h = height - word_y;
                if (OCR_w > 0 && word_h > 0) target.Add(new Norsavio.Core.PdfTools.OcrWord(part, word_x, word_y, OCR_w, word_h, 100));
                cursor += part_w;
            }
        }
    }
}
