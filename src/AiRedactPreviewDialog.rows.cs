/*
 * Shows a page image in a window, draws every redaction box over it, and returns a redacted PNG
 * once the user confirms. ShowAsync decodes the image, builds the layout and calls Setup, which
 * fills _rows with one row per detection and draws the overlay. The user can switch rows on or
 * off, or drag new regions onto Overlay; each change runs UpdateCounts and RenderOverlay.
 * UpdateSendState decides whether Send is enabled. OnSend paints the enabled boxes into the image,
 * stores an AiRedactResult and closes the window.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.VisualTree;
using SkiaSharp;
using Norsavio.Core;
using Rect = Avalonia.Rect;

namespace Norsavio;

/// <summary>
/// Preview of the page image that will be sent to Mistral OCR, with every
/// redaction box drawn over it. Detected entries can be switched off; the user
/// adds further regions by dragging on the preview. The result is the redacted
/// PNG plus the manual regions.
/// </summary>
public partial class AiRedactPreviewDialog : Window
{
    private static readonly IBrush BlackBrush = new SolidColorBrush(Color.Parse("#111827"));
    private static readonly IBrush OrangeBrush = new SolidColorBrush(Color.Parse("#F59E0B"));
    private static readonly IBrush RedBrush = new SolidColorBrush(Color.Parse("#DC2626"));
    private static readonly IBrush RedFillBrush = new SolidColorBrush(Color.Parse("#33DC2626"));

    /// <summary>
    /// Every box, detected or manual, is a row here, and RenderOverlay draws these rows in order.
    /// IsEnabled on a row decides whether its box is painted into the result.
    /// </summary>
    private readonly ObservableCollection<RedactRow> _rows = new();
    /// <summary>
    /// Holds only the manually drawn boxes, kept in step with the manual rows in _rows; it becomes
    /// the manual-region list of the result.
    /// </summary>
    private readonly System.Collections.Generic.List<SKRectI> _manualBoxes = new();
    private byte[] _png = Array.Empty<byte>();
    /// <summary>
    /// Assigned in Setup before anything reads it, so the null-forgiving initializer is never
    /// observed.
    /// </summary>
    private ImageRedactionLayout _layout = null!;
    private bool _fallback;
    private bool _manualMode;
    private bool _dragActive;
    /// <summary>
    /// Numbers manual rows and only ever grows: if "[Manuell 2]" is removed, the next drawn box is
    /// still labelled 3.
    /// </summary>
    private int _manualSeq;
    private Point _dragStart;
    private Rectangle? _dragRect;
    /// <summary>
    /// Stays null on cancel, on a suppressed send, or when the window is closed another way;
    /// ShowAsync returns this value.
    /// </summary>
    private AiRedactResult? _result;

    public AiRedactPreviewDialog()
    {
        InitializeComponent(true);
        Overlay.PointerPressed += OnPreviewPressed;
        Overlay.PointerMoved += OnPreviewMoved;
        Overlay.PointerReleased += OnPreviewReleased;
        // If capture is taken away mid-drag, the preview rectangle is dropped and no box is added.
        Overlay.PointerCaptureLost += (_, _) => EndDrag(false);
    }

    internal static async Task<AiRedactResult?> ShowAsync(
        Window owner,
        byte[] png,
        System.Collections.Generic.IReadOnlyList<PdfTools.OcrWord> ocrWords,
        System.Collections.Generic.IReadOnlyList<PdfTools.OcrWord> textLayerWords,
        bool fallback,
        string? reason = null)
    {
        // An image that cannot be decoded aborts before any window is created; the using disposes
        // the bitmap once its size has been read.
        using var bitmap = SKBitmap.Decode(png)
            ?? throw new InvalidOperationException("Seitenbild konnte nicht gelesen werden.");
        var layout = ImageRedactionLayout.Build(bitmap.Width, bitmap.Height, ocrWords, textLayerWords);
        var dialog = new AiRedactPreviewDialog();
        // Normal use starts with no manual boxes; only SetupDemo passes a list in.
        dialog.Setup(png, layout, fallback, reason, null);
        await dialog.ShowDialog(owner);
        // Returns only after the modal window closes, so the value reflects OnSend or OnCancel.
        return dialog._result;
    }

    private void Setup(byte[] png, ImageRedactionLayout layout, bool fallback, string? reason,
        System.Collections.Generic.IReadOnlyList<SKRectI>? manualBoxes)
    {
        _png = png;
        _layout = layout;
        _fallback = fallback;

        PreviewImage.Source = new Bitmap(new MemoryStream(png));
        // The grid and the Overlay take the layout size, so pointer positions on the Overlay share
        // the coordinate space of the detection boxes, which are drawn at box.Left and box.Top.
        PreviewGrid.Width = layout.Width;
        PreviewGrid.Height = layout.Height;
        Overlay.Width = layout.Width;
        Overlay.Height = layout.Height;

        foreach (var detection in layout.Detections)
        {
            _rows.Add(new RedactRow
            {
                Original = detection.Original,
                Placeholder = LocalizePlaceholder(detection.Placeholder),
                Category = L.T(detection.Category),
                Box = detection.Box
            });
        }

        if (manualBoxes != null)
        {
            foreach (var box in manualBoxes)
            {
                // update is false because UpdateCounts and RenderOverlay run once at the end of
                // Setup.
                AddManualRow(box, update: false);
            }
        }

        Rows.ItemsSource = _rows;

        HeaderTitle.Text = L.T(fallback
            ? "Mit KI erkennen (Mistral OCR)"
            : "Personenbezogene Daten filtern");
        HeaderSubtitle.Text = L.T(fallback
            ? "Zuerst lokale OCR · KI nur als Fallback · Vorschau der geschwärzten Seite"
            : "Vorschau der Seite vor dem Senden an die KI");
        Title = HeaderTitle.Text;
        InfoText.Text = L.T(fallback
            ? "Die lokale Texterkennung war auf dieser Seite unsicher. Optional kann Mistral OCR die Seite erkennen – die Seite wird vorher lokal geschwärzt und nur diese Abbildung gesendet."
            : "Vor dem Senden an die KI werden die markierten Angaben lokal geschwärzt, darunter Name, IBAN, Steuer-ID, Ausweis und Kennzeichen. Zusätzliche Bereiche kannst du selbst aufziehen.");
        PreviewTitle.Text = L.T(fallback ? "Geschwärzte Seitenvorschau" : "Vorschau der Seite");
        PreviewSubtitle.Text = L.T(fallback
            ? "Nur diese Abbildung wird gesendet · bei 0 Boxen wird nichts gesendet"
            : "Geschwärzt und ersetzt · bei 0 Boxen wird nichts gesendet");
        ListTitle.Text = L.T("Erkannte Angaben");
        ManualButton.Content = L.T("▭  Bereich schwärzen");
        ManualHint.Text = L.T("Im Dokument aufziehen, um weitere Stellen zu schwärzen. Markierte Box anklicken oder in der Liste über × entfernen.");
        FooterNote.Text = L.T(fallback
            ? "Lokal geschwärzt – nur die geschwärzte Seite wird gesendet."
            : "Lokal geprüft – Originale verlassen das Gerät nicht.");
        SendButton.Content = L.T(fallback ? "Mit KI erkennen" : "Geschwärztes Bild senden");
        ReviewCheck.Content = L.T("Ich habe die geschwärzte Vorschau geprüft.");
        CancelButton.Content = L.T("Abbrechen");
        HandwritingText.Text = L.T("Unleserliche Handschrift bitte selbst prüfen. Sie wird von der lokalen Erkennung oft nicht erfasst und wäre sonst ungeschwärzt.");
        OffWarningText.Text = L.T("Achtung: Mindestens eine Stelle wird nicht geschwärzt. Originaldaten würden mitgesendet.");
        OffConfirm.Content = L.T("Ich bestätige, dass die nicht geschwärzten Stellen mitgesendet werden dürfen.");

        HandwritingHint.IsVisible = fallback;
        ModeBadge.Background = new SolidColorBrush(Color.Parse(fallback ? "#FEF3C7" : "#ECFDF5"));
        ModeBadgeText.Text = L.T(fallback ? "FALLBACK" : "LOKAL");
        ModeBadgeText.Foreground = new SolidColorBrush(Color.Parse(fallback ? "#92400E" : "#047857"));
        if (ModeBadge.Child is StackPanel badgePanel)
        {
            var dot = badgePanel.Children.OfType<Ellipse>().FirstOrDefault();
            if (dot != null)
            {
                dot.Fill = new SolidColorBrush(Color.Parse(fallback ? "#F59E0B" : "#10B981"));
            }
        }

        // The reason line stays hidden unless a non-blank reason was passed.
        if (!string.IsNullOrWhiteSpace(reason))
        {
            ReasonText.Text = L.Tf("Lokale Texterkennung unsicher: {0}. KI-OCR ist optional und nur nach deiner Bestätigung.", reason);
            ReasonText.IsVisible = true;
        }

        // Runs UpdateSendState as well, so Send starts disabled until the review checkbox is
        // ticked.
        UpdateCounts();
        RenderOverlay();
    }

    private static string LocalizePlaceholder(string placeholder)
    {
        // Splits a placeholder of the form "[label number]": "[IBAN 1]" gives group 1 "IBAN" and
        // group 2 "1", and only the label is translated. Anything not matching, such as "IBAN", is
        // returned unchanged.
        var match = System.Text.RegularExpressions.Regex.Match(placeholder, @"^\[(.+?)\s+(\d+)\]$",
            System.Text.RegularExpressions.RegexOptions.CultureInvariant);
        if (!match.Success)
        {
            return placeholder;
        }

        return $"[{L.T(match.Groups[1].Value)} {match.Groups[2].Value}]";
    }

    private void AddManualRow(SKRectI box, bool update)
    {
        // Pre-increment makes the first manual row number 1.
        int index = ++_manualSeq;
        _manualBoxes.Add(box);
        _rows.Add(new RedactRow
        {
            Original = L.T("Manuell markierter Bereich"),
            Placeholder = $"[{L.T("Manuell")} {index}]",
            Category = L.T("Manuell"),
            Box = box,
            IsManual = true
        });
        if (update)
        {
            UpdateCounts();
            RenderOverlay();
        }
    }

    /// <summary>
    /// Switching the mode off also discards a drag that is in progress.
    /// </summary>
    private void OnManualToggle(object? sender, RoutedEventArgs e)
    {
        _manualMode = !_manualMode;
        ManualButton.Background = _manualMode ? BlackBrush : new SolidColorBrush(Color.Parse("#111827"));
        ManualButton.Content = _manualMode ? L.T("■  Bereich schwärzen (aktiv)") : L.T("▭  Bereich schwärzen");
        if (!_manualMode)
        {
            EndDrag(false);
        }
    }

    private void OnPreviewPressed(object? sender, PointerPressedEventArgs e)
    {
        // Presses are ignored unless manual mode is on and the left button is down, so clicks on
        // the preview do nothing otherwise.
        if (!_manualMode || !e.GetCurrentPoint(Overlay).Properties.IsLeftButtonPressed)
        {
            return;
        }

        _dragStart = e.GetPosition(Overlay);
        _dragActive = true;
        // Hit testing is off on the preview rectangle so it never catches the pointer events that
        // resize it.
        _dragRect = new Rectangle
        {
            Fill = new SolidColorBrush(Color.Parse("#55111111")),
            Stroke = OrangeBrush,
            StrokeThickness = 2,
            IsHitTestVisible = false
        };
        Canvas.SetLeft(_dragRect, _dragStart.X);
        Canvas.SetTop(_dragRect, _dragStart.Y);
        _dragRect.Width = 1d;
        _dragRect.Height = 1d;
        Overlay.Children.Add(_dragRect);
        // Capture keeps move and release events on Overlay even when the pointer leaves it during
        // the drag.
        e.Pointer.Capture(Overlay);
        e.Handled = true;
    }

    private void OnPreviewMoved(object? sender, PointerEventArgs e)
    {
        if (!_dragActive || _dragRect == null)
        {
            return;
        }

        var point = e.GetPosition(Overlay);
        // Normalize lets the drag go in any direction; the rectangle always gets a top-left origin
        // and a positive size.
        var rect = Normalize(_dragStart, point);
        Canvas.SetLeft(_dragRect, rect.X);
        Canvas.SetTop(_dragRect, rect.Y);
        _dragRect.Width = rect.Width;
        _dragRect.Height = rect.Height;
        e.Handled = true;
    }

    private void OnPreviewReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (!_dragActive)
        {
            return;
        }

        var end = e.GetPosition(Overlay);
        var rect = Normalize(_dragStart, end);
        // The preview rectangle is removed before the size check, so a drag that is too small
        // leaves nothing behind.
        EndDrag(false);
        e.Pointer.Capture(null);
        // Regions narrower than 12 or lower than 8 units are dropped, which catches plain clicks
        // in manual mode.
        if (rect.Width < 12d || rect.Height < 8d)
        {
            return;
        }

        // Edges are rounded separately: X 10.4 with width 20.3 gives left 10 and right
        // Math.Round(30.7) = 31.
        var box = new SKRectI((int)Math.Round(rect.X), (int)Math.Round(rect.Y),
            (int)Math.Round(rect.X + rect.Width), (int)Math.Round(rect.Y + rect.Height));
        AddManualRow(box, update: true);
        e.Handled = true;
    }

    /// <summary>
    /// Clears the drag flag and takes the preview rectangle off the Overlay; no box is created
    /// here.
    /// </summary>
    private void EndDrag(bool keep)
    {
        _dragActive = false;
        if (_dragRect != null)
        {
            Overlay.Children.Remove(_dragRect);
            _dragRect = null;
        }
    }

    /// <summary>
    /// Example: a (50,40) and b (20,70) give x 20, y 40, width 30, height 30.
    /// </summary>
    private static Rect Normalize(Point a, Point b)
    {
        double x = Math.Min(a.X, b.X);
        double y = Math.Min(a.Y, b.Y);
        return new Rect(
            x: x,
            y: y,
            width: Math.Abs(b.X - a.X),
            height: Math.Abs(b.Y - a.Y));
    }

    private void OnRowChecked(object? sender, RoutedEventArgs e)
    {
        if (sender is Control control && control.DataContext is RedactRow row)
        {
            // Only a CheckBox sender changes IsEnabled, and an indeterminate state counts as off.
            // Any other sender keeps the value but still triggers a refresh.
            row.IsEnabled = control is CheckBox check
                ? check.IsChecked ?? false
                : row.IsEnabled;
        }

        UpdateCounts();
        RenderOverlay();
    }

    private void OnRemoveManual(object? sender, RoutedEventArgs e)
    {
        // Detected rows cannot be removed this way, only manual ones.
        if (sender is Control control && control.DataContext is RedactRow row && row.IsManual)
        {
            RemoveManualRow(row);
        }
    }

    private void RemoveManualRow(RedactRow row)
    {
        _rows.Remove(row);
        // SKRectI compares by value, so with two identical manual boxes the first equal entry is
        // removed.
        _manualBoxes.Remove(row.Box);
        UpdateCounts();
        RenderOverlay();
    }

    private void OnConfirmChanged(object? sender, RoutedEventArgs e)
    {
        UpdateSendState();
    }

    private void UpdateCounts()
    {
        int checkedCount = _rows.Count(r => r.IsEnabled);
        CountText.Text = _rows.Count == 0
            ? L.T("Keine Treffer")
            : L.Tf("{0} von {1} geschwärzt", checkedCount, _rows.Count);
        // The counts and the send state depend on the same IsEnabled values, so they are updated
        // together.
        UpdateSendState();
    }

    private void UpdateSendState()
    {
        int allowed = _rows.Count(r => r.IsEnabled);
        bool hasDetections = _rows.Count > 0;
        // With no rows at all this is false, so an empty list also shows the warning and needs the
        // extra confirmation.
        bool allAllowed = allowed == _rows.Count && hasDetections;
        // When no row is enabled and ImageRedactionLayout.InkRatio of the page reaches 0.001, the
        // page counts as suspicious. That state disables Send no matter which boxes are ticked.
        bool suspicious = allowed == 0 && ImageRedactionLayout.InkRatio(_png) >= 0.001;

        OffWarning.IsVisible = !allAllowed || suspicious;
        OffWarningText.Text = suspicious
            ? L.T("Keine Schwärzungsboxen bei sichtbarem Text. Die ungeschwärzte Seite wird nicht gesendet. Bitte Bereiche manuell markieren oder abbrechen.")
            : L.T("Achtung: Mindestens eine Stelle wird nicht geschwärzt. Originaldaten würden mitgesendet.");
        bool reviewed = ReviewCheck.IsChecked ?? false;
        // The second confirmation is needed only when at least one row is off or there are no
        // rows. Example: 3 rows with 2 enabled needs both ReviewCheck and OffConfirm.
        bool offConfirmed = allAllowed || (OffConfirm.IsChecked ?? false);
        SendButton.IsEnabled = reviewed && offConfirmed && !suspicious;
    }

    private void RenderOverlay()
    {
        // Redraws everything from _rows, so rectangles and their click handlers from earlier
        // passes are dropped along with any drag preview still on the Overlay.
        Overlay.Children.Clear();
        foreach (var row in _rows)
        {
            var box = row.Box;
            var rect = new Rectangle
            {
                Width = Math.Max(1, box.Width),
                Height = Math.Max(1, box.Height),
                Fill = row.IsEnabled
                    ? Brushes.Black
                    : RedFillBrush,
                Stroke = row.IsEnabled
                    ? (row.IsManual ? OrangeBrush : null)
                    : RedBrush,
                StrokeThickness = row.IsEnabled
                    ? (row.IsManual ? 2 : 0)
                    : 1.5,
                IsHitTestVisible = false
            };
            var fill = rect;
            // Only enabled manual boxes take clicks; a click removes the row and stops the press
            // from starting a new drag.
            if (row.IsManual && row.IsEnabled)
            {
                fill.IsHitTestVisible = true;
                fill.Cursor = new Cursor(StandardCursorType.Hand);
                fill.PointerPressed += (_, e) =>
                {
                    RemoveManualRow(row);
                    e.Handled = true;
                };
            }

            Canvas.SetLeft(fill, box.Left);
            Canvas.SetTop(fill, box.Top);
            Overlay.Children.Add(fill);

            // Labels appear only on enabled boxes wider than 22 and taller than 10. Font size is
            // 0.52 of the height within 8 to 13, so height 20 gives 10.4 and height 30 is capped
            // at 13.
            if (row.IsEnabled && box.Width > 22 && box.Height > 10)
            {
                var label = new TextBlock
                {
                    Text = row.Placeholder,
                    FontSize = Math.Clamp(box.Height * 0.52, 8d, 13d),
                    Foreground = Brushes.White,
                    MaxWidth = Math.Max(10, box.Width - 5),
                    TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis,
                    IsHitTestVisible = false
                };
                Canvas.SetLeft(label, box.Left + 3);
                Canvas.SetTop(label, box.Top + 1);
                Overlay.Children.Add(label);
            }
        }
    }

    private void OnSend(object? sender, RoutedEventArgs e)
    {
        // Repeats the button state check so a send cannot start while the conditions are unmet.
        if (!SendButton.IsEnabled)
        {
            return;
        }

        var boxes = _rows.Where(r => r.IsEnabled).Select(r => r.Box).ToList();
        // Checked again here: no enabled boxes on a page with ink closes the window with a null
        // result instead of sending.
        if (boxes.Count == 0 && ImageRedactionLayout.InkRatio(_png) >= 0.001)
        {
            _result = null;
            Close();
            return;
        }

        var redacted = ImageRedactionLayout.RenderRedacted(_png, boxes);
        // The result holds every current manual box, including ones switched off, plus the number
        // of boxes actually painted.
        _result = new AiRedactResult(redacted, _manualBoxes.ToList(), boxes.Count);
        Close();
    }

    private void OnCancel(object? sender, RoutedEventArgs e)
    {
        _result = null;
        Close();
    }

    /// <summary>
    /// Same as Setup but pre-ticks the review checkbox, turns on manual mode when boxes are given,
    /// and then recomputes the send state.
    /// </summary>
    internal void SetupDemo(byte[] png, ImageRedactionLayout layout, bool fallback, string? reason,
        System.Collections.Generic.IReadOnlyList<SKRectI>? manualBoxes)
    {
        Setup(png, layout, fallback, reason, manualBoxes);
        ReviewCheck.IsChecked = true;
        if (manualBoxes is { Count: > 0 })
        {
            SetManualMode(true);
        }

        UpdateSendState();
    }

    internal void ScrollListToEnd()
    {
        // Scroll the list to its end so the manual rows are visible.
        var scroller = this.GetVisualDescendants().OfType<ScrollViewer>().FirstOrDefault();
        // Uses the first ScrollViewer in visual-tree order; this does nothing if none has been
        // built yet.
        scroller?.ScrollToEnd();
    }

    internal void SetManualMode(bool on)
    {
        // Returns early if the mode is unchanged. Otherwise only the flag and the button label are
        // updated, and an active drag is left as is.
        if (_manualMode == on)
        {
            return;
        }

        _manualMode = on;
        ManualButton.Content = on ? L.T("■  Bereich schwärzen (aktiv)") : L.T("▭  Bereich schwärzen");
    }
}
