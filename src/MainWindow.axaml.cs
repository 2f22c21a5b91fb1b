/*
 * Drives the parts of the main window that react to the account and AI state, page reordering in
 * the thumbnail list, and editing of note and free-text annotations, plus a screenshot mode used
 * without a visible dialog. Account changes flow from MkSession and MkAiAutoEnable into
 * ApplyMkDesign, ApplyAiSettings and UpdateMkMenuState, which restyle accents, logo, icons and
 * menu entries. Page and annotation edits read the current PDF from _bytes, produce new bytes
 * through PdfOps or Annots, and hand them to Commit together with a status label. Afterwards the
 * code restores the selection (Thumbs.SelectedItems or _selAnnot) and redraws overlays, so the
 * order matters: commit first, then reselect.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Norsavio;
using Norsavio.Core;
using Avalonia.Input;
using Avalonia.Layout;
using Norsavio.Auth;
using Rect = Avalonia.Rect;

namespace Norsavio;

public partial class MainWindow : Window
{
    /// <summary>
    /// Zeigt (einmalig pro Wechsel auf die Kanzlei-KI) einen freundlichen Hinweis, dass die Anfragen jetzt
    /// über das Gateway der Kanzlei laufen und ein zuvor eigener Schlüssel nicht mehr verwendet wird.
    /// </summary>
    private void ShowProviderSwitchNoticeIfNeeded()
    {
        if (IsScreenshotMode()) return;       // screenshot doctors must never be covered by a dialog
        // The pending flag is consumed before the dialog opens, so if Info throws, the catch
        // swallows it and RecordProviderSwitchNotice is skipped.
        if (!Norsavio.Auth.MkAiAutoEnable.TakePendingProviderSwitchNotice()) return;   // not pending: do nothing
        try
        {
            Info("Chat-Anfragen gehen jetzt an das Gateway der Kanzlei („G-Tools (Kanzlei)“). Ein zuvor gespeicherter eigener Schlüssel wird dafür nicht mehr verwendet.");
            Norsavio.Auth.MkAiAutoEnable.RecordProviderSwitchNotice();
        }
        catch { }
    }

    /// <summary>Pro/Free-Design anwenden: Akzentfarben, Logo im TitleBar und Fenstersymbole</summary>
    private void ApplyMkDesign()
    {
        // The Pro class and the accent colours are reapplied on every call. The logo, title bar
        // and icons below are rebuilt only when the Pro state differs from the last one stored in
        // _mkDesignApplied.
        var pro = Norsavio.Auth.MkSession.IsPro;
        MkDesign.SetProClass(this, pro);
        ApplyMkAccents(pro);
        if (_mkDesignApplied == pro) return;
        _mkDesignApplied = pro;

        if (_winRow1LogoHost != null)
        {
            // Clearing before adding keeps repeated Pro/Free switches from stacking several logos
            // in the host.
            _winRow1LogoHost.Children.Clear();
            _winRow1LogoHost.Children.Add(Logo(20));
        }
        if (_winTopStripeHost != null)
            _winTopStripeHost.Children.Clear();

        // The 40-unit title bar hint is set only when the window draws its own title bar (custom
        // Windows or macOS style).
        if (_winCustomTitlebar || _macTitlebar)
            ExtendClientAreaTitleBarHeightHint = 40;

        MkDesign.ApplyWindowIcons(pro);
    }

    private void ApplyMkAccents(bool pro)
    {
        // The chat button is dark navy in Pro and violet in Free.
        if (_aiChatBtn != null)
            _aiChatBtn.Background = new SolidColorBrush(Avalonia.Media.Color.Parse(pro ? "#1e2a50" : "#7C3AED"));
        // Without a zoom slider, only the chat button is restyled.
        if (ZoomSlider == null) return;
        if (pro)
        {
            ZoomSlider.Foreground = MkDesign.MkBlueBrush;
            // Avalonia: Slider::HorizontalDecreaseTrack / FilledTrackPointerOver nutzen dynamisch SliderTrackValueFill(*) —
            // nur ResourceKey-Override am Slider ohne diese Keys greift nicht für die Pfeilseite.
            var r = ZoomSlider.Resources;
            r["SliderTrackValueFill"] = MkDesign.MkBlueBrush;
            r["SliderTrackValueFillPointerOver"] = MkDesign.MkBlueLightBrush;
            r["SliderTrackValueFillPressed"] = MkDesign.MkBluePressedBrush;
            r["SliderThumbBackground"] = MkDesign.MkBlueBrush;
            r["SliderThumbBackgroundPointerOver"] = MkDesign.MkBlueLightBrush;
            r["SliderThumbBackgroundPressed"] = MkDesign.MkBluePressedBrush;
        }
        else
        {
            // Free mode drops the local Foreground and every key in MkSliderKeys from the slider's
            // own resources, so the lookups fall back to the theme defaults.
            ZoomSlider.ClearValue(Avalonia.Controls.Primitives.TemplatedControl.ForegroundProperty);
            var r = ZoomSlider.Resources;
            foreach (var k in MkSliderKeys) r.Remove(k);
        }
    }

    /// <summary>
    /// The notice, the consent prompt and the sign-in all return early when this is true, so no
    /// modal window can block an automated capture.
    /// </summary>
    private static bool IsScreenshotMode() =>
        // StartsWith, not Any(==): every screenshot flag here is a value-carrying prefix.
        Array.Exists(Environment.GetCommandLineArgs(), a => a.StartsWith("--screenshot", StringComparison.Ordinal));

    private async Task PromptAiConsentIfNeeded()
    {
        if (IsScreenshotMode()) return;
        // _aiConsentPromptOpen guards against a second prompt while the first is still awaiting
        // the dialog; the finally block clears it even if the dialog throws.
        if (_aiConsentPromptOpen) return;
        // Taking the pending prompt consumes it, so a later call returns here unless something
        // marks it pending again.
        if (!Norsavio.Auth.MkAiAutoEnable.TakePendingConsentPrompt()) return;
        _aiConsentPromptOpen = true;
        try
        {
            var pick = await Dialogs.Ask(this, "KI-Funktionen",
                Norsavio.Auth.MkAiAutoEnable.BuildConsentText(),
                "KI einschalten", "Ablehnen");
            // Button 0 ("KI einschalten") records consent and enables AI, and any other
            // non-negative answer records a refusal. A negative result records nothing, so the
            // decision stays open.
            if (pick >= 0)
            {
                Norsavio.Auth.MkAiAutoEnable.RecordConsent(pick == 0);
                if (pick == 0)
                    Norsavio.Auth.MkAiAutoEnable.EnableAfterConsent();
            }
            // Settings, the editor tool bar and the design are refreshed whatever the answer was,
            // because consent can switch features between Free and Pro.
            ApplyAiSettings();
            // Editor-Tool-Leiste: KI-Pfad/Chat-Buttons je nach Free/Pro neu aufbauen
            try { BuildWinToolContent(null); } catch { }
            ApplyMkDesign();
        }
        catch { }
        finally { _aiConsentPromptOpen = false; }
    }

    /// <summary>Status-Zeile und Anmelden/Abmelden-Buttons zum tatsächlichen Zustand setzen</summary>
    private void UpdateMkMenuState()
    {
        bool pro = Norsavio.Auth.MkSession.IsPro, signed = Norsavio.Auth.MkSession.IsSignedIn;
        string name = Norsavio.Auth.MkSession.DisplayName;
        DateTimeOffset? exp = Norsavio.Auth.MkSession.EntitlementExpiresAt;
        // Signed in with a name and an expiry, this gives "Angemeldet als Name (bis 31.12.2025)".
        // Pro without a sign-in gives the test-unlock text. Signed in with a blank name gives an
        // empty status.
        string status = signed && !string.IsNullOrWhiteSpace(name)
            ? $"Angemeldet als {name}" + (exp is { } d ? $" (bis {d.ToLocalTime():dd.MM.yyyy})" : "")
            : (pro && !signed ? "Testfreischaltung aktiv" : "");

        // The same state goes to both the main menu entries and the help menu entries, so the two
        // never disagree.
        SetMkState(_mkStatusItem, _mkLoginItem, _mkLogoutItem, pro, signed, status);
        // …und dieselben Einträge im Hilfe-Menü
        SetMkState(_helpStatusItem, _helpLoginItem, _helpLogoutItem, pro, signed, status);

        // MK-Feedback: nur für MK-Pro-Abonnenten sichtbar
        if (_helpFeedbackItem != null) _helpFeedbackItem.IsVisible = pro;
        // The feedback items and their separators follow the Pro flag, not the sign-in flag.
        if (_winHelpFeedbackItem != null) _winHelpFeedbackItem.IsVisible = pro;
        if (_helpFeedbackSep != null) _helpFeedbackSep.IsVisible = pro;
        if (_winHelpFeedbackSep != null) _winHelpFeedbackSep.IsVisible = pro;
    }

    private async Task MkSignInFromUi()
    {
        if (IsScreenshotMode()) return;
        // The same token source is used by the sign-in call and by the wait window's cancel
        // button, and it cancels on its own after 3 minutes.
        using var cts = new CancellationTokenSource(TimeSpan.FromMinutes(3));
        Window? waitWin = null;
        try
        {
            waitWin = OpenMkLoginWaitWindow(cts);
            // The configuration is reloaded on each sign-in, so switching SSO on or off takes
            // effect without a restart. It chooses between the SSO provider (with interactive
            // login allowed) and the plain MK service.
            var cfg = AppConfig.Load();
            await MkSession.SignInAsync(cfg.SsoEnabled
                ? new SsoMkAuthProvider(allowInteractive: true)
                : new MkAuthService(), cts.Token);
            // The wait window is closed only after a successful sign-in; the error branches close
            // it on their own.
            if (waitWin != null) waitWin.Close();
            var name = MkSession.DisplayName;
            var exp = MkSession.EntitlementExpiresAt;
            // Without a display name, the message shows the entitlement expiry in local time, or
            // "—" when there is none.
            Info(string.IsNullOrWhiteSpace(name)
                ? "Angemeldet. Norsavio Pro ist bis " + (exp?.LocalDateTime.ToString("dd.MM.yyyy HH:mm") ?? "—") + " verfügbar."
                : $"Angemeldet als {name}.");
        }
        catch (MkServiceResponseException ex)
        {
            try { if (waitWin != null) waitWin.Close(); } catch { }
            // Service errors get their own failure display; any other exception goes to the
            // general error handler.
            ShowMkLoginFailure(ex);
        }
        catch (OperationCanceledException)
        {
            // Benutzer hat Abbrechen geklickt oder 3-Minuten-Timeout — Fenster ist schon geschlossen
        }
        catch (Exception ex)
        {
            try { if (waitWin != null) waitWin.Close(); } catch { }
            Error(ex);
        }
    }

    /// <summary>Kleiner „Wartet auf Anmeldung im Browser…“-Dialog mit Abbrechen.</summary>
    private Window OpenMkLoginWaitWindow(CancellationTokenSource cts)
    {
        var cancelBtn = new Button { Content = "Abbrechen", MinWidth = 120, HorizontalAlignment = HorizontalAlignment.Right };
        // The window is opened with Show, not ShowDialog, so the caller's await on the sign-in
        // keeps running while the window is visible.
        var w = new Window
        {
            Title = "Anmeldung",
            Width = 440,
            SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            CanResize = false,
            Content = new StackPanel
            {
                Margin = new Thickness(20, 16, 20, 16), Spacing = 12,
                Children = {
                    new TextBlock { Text = "Bitte die Anmeldung im Browser abschließen. Norsavio wartet höchstens 3 Minuten auf die Rückkehr.", TextWrapping = TextWrapping.Wrap },
                    cancelBtn
                }
            }
        };
        // Cancel triggers the shared token first, which makes the awaited sign-in throw
        // OperationCanceledException, and then closes the window. Both steps swallow their own
        // errors.
        cancelBtn.Click += (_, _) =>
        {
            try { cts.Cancel(); } catch { }
            try { w.Close(); } catch { }
        };
        w.Show(this);
        return w;
    }

    private async Task MkSignOutFromUi()
    {
        // Sign-out failures are swallowed, so the confirmation message is shown even when the
        // sign-out call failed.
        try { await MkSession.SignOutAsync(); } catch { }
        Info("Von G-Tools abgemeldet.");
    }

    private void RequireMkProOrInfo() =>
        Norsavio.Dialogs.Message(this, "Norsavio Pro",
            "Dieses Werkzeug steht nach der Anmeldung mit dem MK-Account zur Verfügung. Die Anmeldung findest du unter Hilfe → Anmelden.");

    static Control PageLabel(int i, int n)
    {
        // A 2-unit rounded line drawn in SepLine, used on both sides of the page label.
        static Avalonia.Controls.Shapes.Rectangle Rule() => new()
        {
            Height = 2,
            Fill = SepLine,
            VerticalAlignment = VerticalAlignment.Center,
            RadiusX = 1,
            RadiusY = 1
        };
        // i is zero-based and n is the page count, so i = 2, n = 5 reads "Seite 3 / 5".
        var label = new TextBlock
        {
            Text = $"Seite {i + 1} / {n}",
            FontSize = 11.5,
            FontWeight = FontWeight.SemiBold,
            Opacity = 0.75,
            Margin = new Thickness(12, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        // The last page gets a plain centred label with smaller margins and no rules.
        if (i == n - 1)
        {
            label.HorizontalAlignment = HorizontalAlignment.Center;
            label.Margin = new Thickness(0, 12, 0, 8);
            label.IsHitTestVisible = false;
            return label;
        }
        // The middle Auto column holds the label, and the two star columns split the remaining
        // width between the rules. rule1 keeps the default column 0. Hit testing is off so clicks
        // pass through to the pages.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,*"), Margin = new Thickness(0, 16, 0, 18), IsHitTestVisible = false };
        var rule1 = Rule();
        var rule2 = Rule();
        Grid.SetColumn(label, 1);
        Grid.SetColumn(rule2, 2);
        grid.Children.Add(rule1);
        grid.Children.Add(label);
        grid.Children.Add(rule2);
        return grid;
    }

    /// <summary>Schließt das aktuelle Dokument.</summary>
    private async void CloseDoc_Click(object s, RoutedEventArgs e)
    {
        // Both the tab and its bytes must exist; otherwise only a hint is shown.
        if (_cur == null || _bytes == null) { Info("Es ist keine Datei geöffnet."); return; }
        await CloseTab(_cur);
    }

    private void Thumb_Moved(object s, PointerEventArgs e)
    {
        // A drag is active only while _dragFrom is not negative and the left button is still held.
        if (_dragFrom < 0 || !e.GetCurrentPoint(Thumbs).Properties.IsLeftButtonPressed) return;
        var to = ThumbIndexAt(e.GetPosition(Thumbs));
        // The old marker is removed on every move, so at most one drop line is visible.
        ClearDropLine();
        if (to < 0 || to == _dragFrom) return;
        if (Thumbs.ContainerFromIndex(to) is not ListBoxItem item) return;
        // Dragging toward a lower index puts the line above the target item; otherwise it goes
        // below.
        ShowDropLine(item, to < _dragFrom);
        // For example, dragging page index 4 onto index 1 shows "Seite 5 vor Seite 2". When the
        // dragged page is part of a multi-selection, the text shows the selection count instead.
        Info($"Loslassen: {(_dragSel.Contains(_dragFrom) && _dragSel.Count > 1 ? $"{_dragSel.Count} Seiten" : $"Seite {_dragFrom + 1}")} {(to < _dragFrom ? "vor" : "hinter")} Seite {to + 1}");
    }

    private void ShowDropLine(ListBoxItem c, bool above)
    {
        // The line can be shown only when the item's content (or its entry in Items) is a
        // StackPanel; otherwise nothing is drawn.
        if ((c.Content ?? Thumbs.Items[Thumbs.IndexFromContainer(c)]) is not StackPanel panel) return;
        var line = new Border
        {
            Height = 4,
            CornerRadius = new CornerRadius(2),
            Background = new SolidColorBrush(Avalonia.Media.Color.FromRgb(0, 120, 215)),
            Margin = new Thickness(-14, 0),
            IsHitTestVisible = false
        };
        // Insert at index 0 to place the line above the thumbnail, or append to place it below.
        if (above) panel.Children.Insert(0, line);
        else panel.Children.Add(line);
        // Keeping the reference lets ClearDropLine remove exactly this border later.
        _dropMark = line;
    }

    private void ScrollThumbIntoView(int i)
    {
        if (i >= 0 && i < Thumbs.ItemCount) Thumbs.ScrollIntoView(i);
    }

    private void ClearDropLine()
    {
        // The marker is removed only if it is still attached to a StackPanel; the reference is
        // cleared either way.
        if (_dropMark is Border b && b.Parent is StackPanel p) p.Children.Remove(b);
        _dropMark = null;
    }

    /// <summary>Verschiebt die 0-basierten Seiten (Strg+Klick) geschlossen an eine Zielposition.</summary>
    private void MovePagesTo(List<int> pages, int target)
    {
        if (_bytes == null || pages.Count == 0) return;
        // Duplicates are dropped and the pages sorted, so the moved block keeps its original
        // relative order.
        var sel = pages.Distinct().OrderBy(i => i).ToList();
        int n = _pages.Count;
        // at is the insertion index in the list of unselected pages. Below 0 means the start, and
        // n or above means the end (n − count). A target inside the selection aborts. Otherwise at
        // is the target's index among the unselected pages, plus 1 when the target lies after the
        // first selected page. Example: n = 5, pages [1], target 3 gives unselected [0,2,3,4] and
        // at = 2 + 1 = 3, so the order becomes [0,2,3,1,4].
        int at = target < 0 ? 0
            : target >= n ? n - sel.Count
            : sel.Contains(target) ? -1
            : Enumerable.Range(0, n).Where(i => !sel.Contains(i)).ToList().IndexOf(target) + (target > sel[0] ? 1 : 0);
        if (at < 0) return;   // Ziel liegt inmitten der Auswahl
        var order = Enumerable.Range(0, n).Where(i => !sel.Contains(i)).ToList();
        // Clamping keeps InsertRange in bounds, because target − 1 or + 1 from the menu can fall
        // outside the list.
        order.InsertRange(Math.Clamp(at, 0, order.Count), sel);
        // An unchanged order creates no commit and no undo step.
        if (order.SequenceEqual(Enumerable.Range(0, n))) return;
        var label = sel.Count == 1 ? $"Seite {sel[0] + 1} nach Position {at + 1} verschoben" : $"{sel.Count} Seiten nach Position {at + 1} verschoben";
        Commit(PdfOps.Reorder(_bytes, order), label, at);
        // Die verschobene Auswahl im Vorschaubild wiederfinden
        _suppressThumbNav = true;
        for (int k = 0; k < sel.Count; k++)
            if (at + k < Thumbs.ItemCount) Thumbs.SelectedItems.Add(Thumbs.Items[at + k]);
        _suppressThumbNav = false;
    }

    private void InitThumbMenu()
    {
        var cm = new ContextMenu();
        // Local helper that adds a menu item running the given action on click.
        void Item(string txt, Action a) { var mi = new MenuItem { Header = txt }; mi.Click += (_, _) => a(); cm.Items.Add(mi); }
        // Up and down aim one position before or after the current page. MovePagesTo clamps or
        // aborts these targets.
        Item("Nach _oben", () => MovePagesTo(SelectedPagesRaw(), CurrentPage() - 1));
        Item("Nach _unten", () => MovePagesTo(SelectedPagesRaw(), CurrentPage() + 1));
        Item("An den _Anfang", () => MovePagesTo(SelectedPagesRaw(), 0));
        // Passing _pages.Count lands in MovePagesTo's "target >= n" branch, which places the block
        // at the end.
        Item("Ans _Ende", () => MovePagesTo(SelectedPagesRaw(), _pages.Count));
        cm.Items.Add(new Separator());
        Item("Nach _links drehen", () => Drehen(-90));
        Item("Nach _rechts drehen", () => Drehen(90));
        cm.Items.Add(new Separator());
        Item("Seiten _löschen", () => Del_Click(null, new()));

        // As a tunnelling handler it runs before the ListBox handles the press, so a right-click
        // first selects the thumbnail under the pointer and the menu acts on that page.
        Thumbs.AddHandler(InputElement.PointerPressedEvent, (_, ev) =>
        {
            // Vor dem Rechtsklick aktuelle Seite markieren → Seitenzahl stimmt im Menü
            if (ev.GetCurrentPoint(Thumbs).Properties.IsRightButtonPressed)
            {
                int idx = ThumbIndexAt(ev.GetPosition(Thumbs));
                if (idx >= 0 && idx < Thumbs.ItemCount && Thumbs.SelectedItem != Thumbs.Items[idx])
                    Thumbs.SelectedItem = Thumbs.Items[idx];
            }
        }, RoutingStrategies.Tunnel);
        Thumbs.ContextMenu = cm;
    }

    /// <summary>Ausgewählte Vorschaubilder (0-basiert) – für Löschen/Drehen/Extrahieren</summary>
    private List<int> SelectedPagesRaw()
    {
        // The indices come back in selection order, not sorted, and may repeat; MovePagesTo
        // removes repeats and sorts.
        var sel = new List<int>();
        if (Thumbs.SelectedItems != null)
            foreach (var si in Thumbs.SelectedItems)
                sel.Add(Thumbs.Items.IndexOf(si));
        return sel;
    }

    // Feste Palette der Textfarben (unbekannte Namen ergeben Rot)
    private static (double r, double g, double b) TextRgb(string c) => c switch
    {
        "Schwarz" => (0, 0, 0),
        "Blau" => (0.1, 0.33, 0.75),
        "Grün" => (0.1, 0.5, 0.2),
        _ => (0.75, 0, 0)
    };

    /// <summary>Palette aus der Lesefarbe eines bestehenden Textes (nächstliegender Ton)</summary>
    private static string TextColorName((double r, double g, double b) c) =>
        TextColors.OrderBy(n => { var (r, g, b) = TextRgb(n); return Math.Abs(r - c.r) + Math.Abs(g - c.g) + Math.Abs(b - c.b); }).First();

    /// <summary>Dialog zum Anlegen/Bearbeiten einer Notiz bzw. eines Textzusatzes.
    /// Gibt null bei Abbruch, sonst (Text, Schriftgröße, Farbe).</summary>
    private async Task<(string text, double size, string color)?> TextDialog(string title, string text, double size, string color, bool withStyle = true)
    {
        // The preview font is clamped to 8–32 pt only for display; the size returned is the
        // original value.
        var tb = new TextBox
        {
            Text = text, Width = 380,
            MinHeight = withStyle ? 140 : 90,
            AcceptsReturn = true, TextWrapping = TextWrapping.Wrap,
            FontSize = withStyle ? Math.Min(Math.Max(size, 8), 32) : 11
        };
        var cmb = new ComboBox { ItemsSource = TextColors, SelectedItem = color, Width = 140 };
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        row.Children.Add(new TextBlock { Text = "Farbe:", VerticalAlignment = VerticalAlignment.Center });
        row.Children.Add(cmb);
        if (withStyle) row.Children.Add(new TextBlock { Text = $"    Schriftgröße: {size:0.#} pt", VerticalAlignment = VerticalAlignment.Center, Opacity = .7 });
        var panel = new StackPanel { Spacing = 10 };
        panel.Children.Add(row);
        panel.Children.Add(tb);
        var r = await Dialogs.Confirm(this, title, panel, "OK", "Abbrechen");
        // Any answer other than 0 ("OK") counts as a cancel.
        if (r != 0) return null;
        // A null text becomes empty, and without a combo selection the incoming colour is kept.
        return (tb.Text ?? "", size, (string?)cmb.SelectedItem ?? color);
    }

    /// <summary>Bestehende Notiz bzw. Textzusatz bearbeiten.</summary>
    private async Task EditAnnotText(int page, AnnotInfo a)
    {
        if (_bytes == null) return;
        try
        {
            var (text, size, col) = Annots.GetText(_bytes, page, a.Index);
            // Only FreeText gets the size and colour controls; other annotations are edited as
            // plain notes.
            bool ft = a.Subtype == "FreeText";
            var r = await ShowTextDialog(ft ? "Text bearbeiten" : "Notiz bearbeiten", text, size, TextColorName(col), withStyle: ft);
            // _bytes is checked again because the document may have been closed while the dialog
            // was open.
            if (r is null || _bytes == null) return;
            if (string.IsNullOrWhiteSpace(r.Value.text)) { Info("Leerer Text – zum Löschen Entf drücken."); return; }
            // For notes, the original colour col is written back, so a colour picked in the dialog
            // is not applied to them.
            ApplyText(page, a.Index, r.Value.text, r.Value.size, ft ? TextRgb(r.Value.color) : col,
                ft ? "Text geändert" : "Notiz geändert");
        }
        catch (Exception ex) { await Error(ex); }
    }

    /// <summary>Geänderten Text in das Dokument schreiben</summary>
    private void ApplyText(int page, int idx, string text, double size, (double r, double g, double b) col, string msg)
    {
        // Needs a loaded document; the caller ensures _bytes is not null.
        var nb = Annots.SetText(_bytes!, page, idx, text, size, col);
        Commit(nb, msg);
        // Die ausgewählte Annotation bleibt die (möglicherweise verschobene) gleiche
        var n = AnnotsOf(page).FirstOrDefault(x => x.Index == idx);
        if (n != null && page < _pages.Count) { _selAnnot = (page, n); DrawOverlay(_pages[page]); }
    }

    private void TextBigger_Click(object? s, RoutedEventArgs e) => StepText(+1);
    private void TextSmaller_Click(object? s, RoutedEventArgs e) => StepText(-1);

    /// <summary>Schriftgröße des ausgewählten Textes auf die nächste Stufe ändern.</summary>
    private void StepText(int dir)
    {
        // Only a selected FreeText annotation in a loaded document can be resized.
        if (_selAnnot is not (var page, var a) || a.Subtype != "FreeText" || _bytes == null)
        { Info("Erst mit „Auswahl“ einen Text auf der Seite anklicken."); return; }
        try
        {
            var (text, size, col) = Annots.GetText(_bytes, page, a.Index);
            // The 0.01 tolerance makes a size that already equals a step move to the neighbouring
            // step. With Steps in ascending order, a size of 12 and steps 10, 12, 14, bigger gives
            // 14 and smaller gives 10. Past the ends, the result falls back to 96 or 4.
            double ns = dir > 0 ? Steps.FirstOrDefault(x => x > size + 0.01, 96)
                                : Steps.LastOrDefault(x => x < size - 0.01, 4);
            ApplyText(page, a.Index, text, ns, col, $"Textgröße {ns:0.#} pt");
        }
        catch (Exception ex) { Error(ex); }
    }

    /// <summary>Screenshot-Modus: speichert die erste gerenderte Seite mit einer Titelzeile
    /// (Titel, Seitenzahl, Änderungsstand) unter dem Pfad aus --screenshot.</summary>
    private async Task SaveScreenshot(Func<string, string> Arg)
    {
        // Uses the lowest page index that has been rendered, or 0 when there is no tab or nothing
        // has been rendered yet.
        var raster = _cur?.Rendered.Keys.OrderBy(x => x).FirstOrDefault() ?? 0;
        // Without that page, nothing is written.
        if (_pages.Count > raster)
        {
            var file = System.IO.Path.GetFullPath(Arg("--screenshot"));
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(file) ?? ".");
            var pageImage = _pages[raster].Img;
            var w = Math.Max(1, (int)pageImage.Bounds.Width);
            var fullH = Math.Max(1, (int)pageImage.Bounds.Height);
            try
            {
                // The 22-pixel band above the page holds a 20-pixel title bar, leaving a 2-pixel
                // gap before the page image.
                const int bufH = 22;
                using var img = new RenderTargetBitmap(new PixelSize(w, fullH));
                img.Render(pageImage);
                using var dst = new RenderTargetBitmap(new PixelSize(w, fullH + bufH));
                using (var cx = dst.CreateDrawingContext())
                {
                    // Fenstertitel oben einzeichnen
                    var ber = string.IsNullOrWhiteSpace(Title) ? "(leer)" : Title;
                    // The title line combines the window title (or "(leer)"), the page count and
                    // the dirty state of the current tab.
                    var label = $"{ber}  ·  {_pages.Count} Seiten  ·  {(_cur?.Dirty is true ? "geändert" : "unverändert")}";
                    var ft = new Typeface("Segoe UI");
                    var layout = new Avalonia.Media.TextFormatting.TextLayout(label, ft, 13, Brushes.White);
                    cx.DrawRectangle(new SolidColorBrush(Avalonia.Media.Color.FromRgb(0x18, 0x2c, 0x4f)), null, new Rect(0, 0, w, 20));
                    layout.Draw(cx, new Point(8, 4));
                    cx.DrawImage(img, new Rect(0, bufH, w, fullH));
                }
                dst.Save(file);
            }
            catch
            {
                // Fallback: nur Seite aufnehmen
                using var only = new RenderTargetBitmap(new PixelSize(w, fullH));
                // If any step of the composed capture fails, only the page itself is rendered and
                // saved to the same path.
                only.Render(pageImage);
                only.Save(file);
            }
            Console.WriteLine($"Screenshot (Seite {raster + 1}): {Arg("--screenshot")}");
            return;
        }
    }

    // ---------- Anmerkungen: Inhalt ermitteln & auswählen ----------

    /// <summary>Klickpunkt (PDF-Punkte, oben links) auf die oberste auswählbare Anmerkung abbilden</summary>
    private AnnotInfo? HitAnnot(PageView pv, Point p, bool textOnly)
    {
        if (_bytes == null || _eng == null) return null;
        var (px, py) = ToPdf(pv, p);
        // The 4-unit screen tolerance is divided by the zoom, with the zoom floored at 0.2, so it
        // is never more than 20 PDF points. At zoom 2 it is 2 points.
        double tol = 4 / Math.Max(.2, _zoom);
        // LastOrDefault returns the last matching annotation in the list. The box test expects
        // Rect.B ≤ Rect.T, widened on every side by the tolerance.
        return AnnotsOf(pv.Index).LastOrDefault(a =>
            (!textOnly || a.Subtype is "FreeText" or "Text") &&
            a.Rect.L - tol <= px && px <= a.Rect.R + tol && a.Rect.B - tol <= py && py <= a.Rect.T + tol);
    }

    private void SelectAnnot(PageView pv, AnnotInfo a)
    {
        int? old = _selAnnot?.Item1;
        _selAnnot = (pv.Index, a);
        // When the selection moves to another page, the old page's overlay is redrawn too, so its
        // highlight disappears.
        if (old is { } o && o != pv.Index && o < _pages.Count) DrawOverlay(_pages[o]);
        DrawOverlay(pv);
    }

    /// <summary>Klick mit der Maus: Annotation auswählen / bei Doppelklick bearbeiten.
    /// Liegt der Klick außerhalb einer Annotation, erst dann den Textmarkierer starten.</summary>
    private bool AnnotPressed(PageView pv, Point p, PointerPressedEventArgs e)
    {
        var pt = e.GetCurrentPoint(pv.Overlay).Properties;
        // The return value tells the caller whether the press was consumed; only when false does
        // the text marker start.
        if (pt.IsRightButtonPressed)
        {
            // Rechtsklick: auch die oben liegende Notiz treffen
            var hit = HitAnnot(pv, p, false);
            // A right-click on empty space opens the text-copy menu instead of an annotation menu.
            if (hit == null) { OpenTextCopyMenu(pv); e.Handled = true; return true; }
            SelectAnnot(pv, hit);
            OpenAnnotMenu(pv, hit);
            e.Handled = true;
            return true;
        }
        // With the "select" tool, or without the left button, the press is left to the caller.
        if (_tool == "select" || !pt.IsLeftButtonPressed) return false;
        // Left-clicks hit only FreeText and Text annotations.
        var a = HitAnnot(pv, p, true);
        if (a == null) return false;
        SelectAnnot(pv, a);
        // A double click starts the edit without awaiting it, so the press handler returns at
        // once.
        if (e.ClickCount >= 2) _ = EditAnnotText(pv.Index, a);
        else Info(AnnotName(a.Subtype) + " ausgewählt – Doppelklick zum Bearbeiten, Rechtsklick für Menü (Verschieben mit „Auswahl“)");
        e.Handled = true;
        return true;
    }
}
