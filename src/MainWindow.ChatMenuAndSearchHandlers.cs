/*
 * Wires the AI chat panel's buttons, input box, resize grip and host size to sending, closing,
 * settings and width updates, and handles the focus and text events of the title-bar search box,
 * which expand or collapse the search and rebuild its results. Menu helpers strip "_" from headers
 * so that menu items can be found by prefix or flattened into search entries that raise the item's
 * Click event. Static tables hold the AI tool keys and their German descriptions, the modes and
 * tabs, the tool-to-mode map, brushes and extension lists. Parameterless Run and Open wrappers
 * call existing click handlers with a null sender, so that code without a real click can start
 * those actions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using Norsavio.Auth;

namespace Norsavio
{
    public partial class MainWindow : Window
    {
        private void AiChatToggle_Click(object a, RoutedEventArgs b) { ToggleAiChat(); }
        private void AiChatClose_Click(object a, RoutedEventArgs b) { if (_aiChatPanel != null) _aiChatPanel.IsVisible = false; UpdateAiUi(); }
        private void AiChatSettings_Click(object a, RoutedEventArgs b) { SettingsDialog.Show(this, false, MkSession.IsPro); }
        private void AiSetupLink_Click(object a, RoutedEventArgs b) { SettingsDialog.Show(this, false, MkSession.IsPro); }
        private void AiChatInput_KeyDown(object a, KeyEventArgs e)
        {
            // Only plain Enter sends. Shift+Enter returns before Handled is set, so the key stays
            // with the text box.
            if (e.Key != Key.Enter || e.KeyModifiers.HasFlag(KeyModifiers.Shift)) return;
            // Marked handled before the busy check, so Enter is consumed even while a reply is
            // pending.
            e.Handled = true;
            // While busy, the typed message stays in the box and nothing is sent.
            if (_aiChatBusy) return;
            string m = (_aiChatInput.Text ?? "").Trim();
            if (m.Length == 0) return;
            // The box is cleared before the fire-and-forget send starts, and the returned task is
            // discarded without being awaited.
            _aiChatInput.Text = "";
            _ = SendAiChatAsync(m);
        }
        private void AiChatSend_Click(object a, RoutedEventArgs b)
        {
            // Same flow as the Enter path, but it tolerates a missing input box by treating it as
            // empty text.
            if (_aiChatBusy) return;
            string m = (_aiChatInput?.Text ?? "").Trim();
            if (m.Length == 0) return;
            if (_aiChatInput != null) _aiChatInput.Text = "";
            _ = SendAiChatAsync(m);
        }
        private void AiChatGrip_CaptureLost(object a, PointerCaptureLostEventArgs b) { EndAiChatResize(); }
        /// <summary>
        /// The width is only reapplied while the panel is shown; a hidden panel ignores host
        /// resizes.
        /// </summary>
        private void AiChatHost_SizeChanged(object a, SizeChangedEventArgs b) { if (_aiChatPanel?.IsVisible == true) ApplyAiChatWidth(); }

        /// <summary>
        /// Depth-first search that tests each item before its children and returns the first match,
        /// or null. This StartsWith call uses the default culture-sensitive comparison, unlike the
        /// ordinal one in FindTopMenu.
        /// </summary>
        static MenuItem FindMenuByHeader(IEnumerable<object> items, string headerStart)
        {
            foreach (object o in items)
            {
                if (!(o is MenuItem mi)) continue;
                if (MenuHeaderText(mi).StartsWith(headerStart)) return mi;
                MenuItem sub = FindMenuByHeader(mi.Items, headerStart);
                if (sub != null) return sub;
            }
            return null;
        }

        object CreateTabMenuItem(string m, int i)
        {
            var mi = new MenuItem { Header = m };
            // Shortcut index counts up from Ctrl+Alt+1, so i = 0 gives Ctrl+Alt+1 and i = 3 gives
            // Ctrl+Alt+4.
            mi.InputGesture = new KeyGesture(Key.D1 + i, KeyModifiers.Control | KeyModifiers.Alt);
            // The second argument is true only for entries in Modes, so "Werkzeuge", a tab but not
            // a mode, passes false.
            mi.Click += (_, _) => SetMode(m, Modes.Contains(m));
            return mi;
        }

        /// <summary>
        /// Each AI-callable tool has a key and a German description of its arguments; page numbers
        /// in those descriptions are 1-based.
        /// </summary>
        static readonly (string key, string description)[] AiTools = new[]
        {
            ("rotate", "Dreht Seiten um 90, 180 oder 270 Grad. pages: [1,3] (1-basiert) oder all: true für alle Seiten; degrees: 90|180|270; direction: \"right\"|\"left\" (Standard: right). „Um 180 Grad“ / „auf den Kopf“ = degrees 180."),
            ("rotate_right", "Nur 90° nach rechts drehen. pages: [1,3] (1-basiert). Für 180°/270° stattdessen rotate mit degrees verwenden."),
            ("rotate_left", "Nur 90° nach links drehen. pages: [1,3] (1-basiert). Für 180°/270° stattdessen rotate mit degrees verwenden."),
            ("redact_iban", "Alle IBANs im Dokument suchen und nur zum Schwärzen vormerken (nicht anwenden)"),
            ("redact_search", "Dialog „Suchen und schwärzen“ öffnen. Optional term: Suchbegriff"),
            ("redact_tool", "Schwärzen-Werkzeug zum Aufziehen von Bereichen aktivieren"),
            ("apply_redact", "Vorgemerkte Schwärzungen anwenden"),
            ("clear_redact", "Vorgemerkte Schwärzungen verwerfen"),
            ("compress", "Komprimieren-Dialog öffnen"),
            ("ocr", "Texterkennung (OCR) öffnen"),
            ("compare", "Mit einer anderen Fassung vergleichen"),
            ("split", "Dokument teilen"),
            ("merge", "Zusammenführen-Seite öffnen"),
            ("organize_pages", "Seiten organisieren (drehen, einfügen, löschen)"),
            ("watermark", "Wasserzeichen-Dialog öffnen"),
            ("headerfooter", "Kopf- und Fußzeile öffnen"),
            ("bates", "Bates-Nummerierung öffnen"),
            ("protect", "Mit Kennwort schützen"),
            ("detect_form", "Formular automatisch erkennen"),
            ("form_field", "Formularfeld-Werkzeug aktivieren"),
            ("from_office", "PDF aus Office-Datei erstellen"),
            ("from_images", "PDF aus Bildern erstellen"),
            ("export", "Exportieren-Seite öffnen"),
            ("pdfa", "Als PDF/A-2b speichern"),
            ("edit_text", "Text bearbeiten aktivieren"),
            ("annotate_highlight", "Markieren-Werkzeug aktivieren"),
            ("annotate_rect", "Rahmen-Werkzeug aktivieren"),
            ("annotate_note", "Notiz-Werkzeug aktivieren"),
            ("annotate_text", "Text-Werkzeug aktivieren"),
            ("annotate_ink", "Freihand-Werkzeug aktivieren"),
            ("annotate_sign", "Unterschreiben-Werkzeug aktivieren"),
        };

        /// <summary>
        /// Ordinal, case-sensitive set of the tool keys for exact membership checks; it is built
        /// from AiTools, so the two stay in step.
        /// </summary>
        static readonly HashSet<string> AiToolKeys = new(AiTools.Select(t => t.key), StringComparer.Ordinal);

        /// <summary>
        /// Modes are the first three tabs; "Werkzeuge" appears only in Tabs.
        /// </summary>
        static readonly string[] Modes = { "Bearbeiten", "Kommentieren", "Formular" };
        // Obere Reiter
        static readonly string[] Tabs = { "Bearbeiten", "Kommentieren", "Formular", "Werkzeuge" };
        static readonly Dictionary<string, string> ModeIcon = new() {
            ["Kommentieren"] = "message-square", ["Bearbeiten"] = "pencil",
            ["Formular"] = "clipboard-list", ["Werkzeuge"] = "settings" };
        /// <summary>
        /// Maps a tool name to the tab it belongs to. edit and redact go to "Bearbeiten", field
        /// goes to "Formular", and all others go to "Kommentieren".
        /// </summary>
        static readonly Dictionary<string, string> ToolMode = new() {
            ["select"] = "Kommentieren", ["highlight"] = "Kommentieren", ["rect"] = "Kommentieren",
            ["note"] = "Kommentieren", ["text"] = "Kommentieren", ["ink"] = "Kommentieren",
            ["edit"] = "Bearbeiten", ["redact"] = "Bearbeiten", ["sign"] = "Kommentieren",
            ["field"] = "Formular" };
        private void PageSingle_Click(object a, RoutedEventArgs b) { SetPageLayout(false, true); }
        private void PageCont_Click(object a, RoutedEventArgs b) { SetPageLayout(true, true); }
        private void NextTab_Click(object a, RoutedEventArgs b) { CycleTab(+1); }
        private void PrevTab_Click(object a, RoutedEventArgs b) { CycleTab(-1); }
        /// <summary>
        /// The handler fires for every property change, so only IsChecked changes trigger a tool
        /// sync.
        /// </summary>
        private void ToolButton_PropertyChanged(object a, AvaloniaPropertyChangedEventArgs e) { if (e.Property == ToggleButton.IsCheckedProperty) SyncTools(); }
        // Avalonia-Slider-Farbschlüssel
        static readonly string[] MkSliderKeys =
        {
            "SliderTrackValueFill", "SliderTrackValueFillPointerOver", "SliderTrackValueFillPressed",
            "SliderThumbBackground", "SliderThumbBackgroundPointerOver", "SliderThumbBackgroundPressed",
            "SliderTrackValueFillDisabled"
        };

        // halbtransparenter schwarzer Rand je Seite
        static readonly IBrush PageEdge = new SolidColorBrush(Color.FromArgb(150, 0, 0, 0));
        // Seitenfuge: Trennlinie
        static readonly IBrush SepLine = new SolidColorBrush(Color.FromArgb(170, 90, 92, 100));
        static readonly string[] TextColors = { "Rot", "Schwarz", "Blau", "Grün" };
        /// <summary>
        /// Ascending values from 6 to 72.
        /// </summary>
        static readonly double[] Steps = { 6, 8, 9, 10, 11, 12, 14, 16, 18, 20, 24, 28, 36, 48, 72 };
        static readonly string[] ImgExt = { ".jpg", ".jpeg", ".png", ".bmp", ".gif", ".webp", ".tif", ".tiff" };
        static readonly IBrush HitBrush = new SolidColorBrush(Color.FromArgb(90, 255, 200, 0));
        static readonly IBrush HitCurBrush = new SolidColorBrush(Color.FromArgb(130, 255, 120, 0));
        static readonly IBrush RedactBrush = new SolidColorBrush(Color.FromArgb(80, 0, 0, 0));
        static readonly TimeSpan UrgentRepeat = TimeSpan.FromHours(4);
        static readonly IBrush EditBrush = new SolidColorBrush(Color.FromArgb(0x1C, 0, 0x78, 0xD7));
        static readonly IBrush EditStroke = new SolidColorBrush(Color.FromRgb(0, 0x78, 0xD7));
        /// <summary>
        /// Null when the environment variable is not set.
        /// </summary>
        static readonly string TabLogFile = Environment.GetEnvironmentVariable("NORSAVIO_TABLOG");
        static readonly IBrush PdfRed = new SolidColorBrush(Color.FromRgb(0xC0, 0x39, 0x2B));  // Norsavio-Rot
        static readonly IBrush TextSelBrush = new SolidColorBrush(Color.FromArgb(0x46, 0, 0x78, 0xD7));
        /// <summary>
        /// Unlike ImgExt, these have no leading dot and include heic and heif.
        /// </summary>
        static readonly string[] EstBildEndungen = { "jpg", "jpeg", "png", "heic", "heif", "tif", "tiff", "bmp", "webp" };

        /// <summary>
        /// For k = "S": "⌘S" on mac, otherwise "Strg+S".
        /// </summary>
        static string ShortcutText(string k, bool mac) => mac ? "⌘" + k : "Strg+" + k;

        void UpdateHeaderInfo()
        {
            if (_hdrTitle == null) return;
            string ti = Title ?? "";
            // The suffix must come after at least one character. For "Vertrag.pdf – Norsavio" the
            // header shows "Vertrag.pdf"; a bare "Norsavio" title or a missing suffix shows
            // "Norsavio".
            int i = ti.LastIndexOf(" – Norsavio");
            _hdrTitle.Text = i > 0 ? ti.Substring(0, i) : "Norsavio";
            // Strips the slash from the page-count label, so "/ 12" becomes "12".
            string tot = (PageCountText.Text ?? "").Replace("/", "").Trim();
            // With a document loaded this reads, for example, "Seite 3 von 12"; a null _bytes
            // means no document is open.
            _hdrSub.Text = _bytes == null ? "Kein Dokument" : "Seite " + PageBox.Text + " von " + tot;
        }

        void SearchHost_SizeChanged(object a, SizeChangedEventArgs b) { WinUpdateSearchLayout(); }
        void TitleBar_LayoutChanged(object a, EventArgs b) { WinUpdateSearchLayout(); WinUpdateTitleBarPadding(); }

        /// <summary>
        /// Underscores are removed so that access-key markers don't break text matching; a
        /// non-string header yields an empty string.
        /// </summary>
        internal static string MenuHeaderText(MenuItem m) => (m.Header as string ?? "").Replace("_", "");
        /// <summary>
        /// Ordinal prefix match on the cleaned header; the first matching top-level item wins, or
        /// null if none matches.
        /// </summary>
        static MenuItem FindTopMenu(string n, IEnumerable<MenuItem> tops) => tops.FirstOrDefault(m => MenuHeaderText(m).StartsWith(n, StringComparison.Ordinal));

        void SearchIcon_Click(object a, RoutedEventArgs b) { _searchDocMode = false; WinFocusSearch(true); }  // Lupe → NUR die Menüaktionen

        void Theme_Click(object a, RoutedEventArgs b) { WinCycleTheme(); }

        void OpenSettings() { Settings_Click(null, new RoutedEventArgs()); }                          // Einstellungsdialog

        void MinimizeWindow()                                                                             // minimieren
        {
            WindowState = WindowState.Minimized;
        }

        void SearchBox_TextChanged(object a, TextChangedEventArgs b)
        {
            // _searchSuppress lets code change the text without rebuilding the results.
            if (!_searchSuppress) WinRebuildSearch(false);
        }

        void SearchBox_GotFocus(object a, FocusChangedEventArgs b)
        {
            _winSearchExpanded = true;
            WinUpdateSearchLayout();
            // Focusing a box that still holds text refreshes the results at once instead of
            // waiting for the next edit.
            if (!string.IsNullOrWhiteSpace(SearchBox.Text)) WinRebuildSearch(false);
        }

        void SearchBox_LostFocus(object a, FocusChangedEventArgs b)
        {
            // A box that still has text stays expanded, and its popup stays as it was.
            if (!string.IsNullOrWhiteSpace(SearchBox.Text)) return;                  // Text steht noch dort
            _winSearchExpanded = false;
            if (_searchPopup != null) _searchPopup.IsOpen = false;
            // Posted at Background priority, so the collapse layout runs after the current focus
            // change has been processed.
            Dispatcher.UIThread.Post(WinUpdateSearchLayout, DispatcherPriority.Background);
        }

        void ThemeVariant_Changed(object a, EventArgs b)
        {
            UpdateThemeIcon();
            WinTextColorDots();
        }

        /// <summary>
        /// Flattens the menu tree into search entries. Only leaf items become entries; parents are
        /// only recursed into, and empty or "-" headers are skipped.
        /// </summary>
        static void CollectMenuEntries(IEnumerable<object> items, List<WinSearchEntry> res)
        {
            foreach (object o in items)
            {
                if (!(o is MenuItem mi)) continue;
                if (mi.Items.Count > 0) { CollectMenuEntries(mi.Items, res); continue; }
                string ti = MenuHeaderText(mi);
                if (ti.Length == 0 || ti == "-") continue;
                // The gesture text, if any, is shown as the entry's shortcut; items without a
                // gesture get an empty string.
                string sc = mi.InputGesture?.ToString() ?? "";
                MenuItem m = mi;
                // Running the entry raises the item's Click routed event, so it triggers the same
                // handlers as a real menu click.
                res.Add(new WinSearchEntry("menu", ti, sc, "#6b7280", false,
                    () => ((Interactive)m).RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent))));
            }
        }

        /// <summary>
        /// Returns to the view of the currently selected tab.
        /// </summary>
        void WinBack_Click(object a, RoutedEventArgs b) { WinShowTab(_winTab); }
        void WinFilter_TextChanged(object a, TextChangedEventArgs b)
        {
            if (_winPageKind != "list") return;                                                   // filtert NUR die Liste
            BuildWinToolContent(null);
        }
        void SideTools_Click(object a, RoutedEventArgs b) { WinPickSide("tools"); }
        void SideThumbs_Click(object a, RoutedEventArgs b) { WinPickSide("thumbs"); }
        /// <summary>
        /// The tool is activated before its side page opens; the Open wrappers below follow the
        /// same order.
        /// </summary>
        void OpenTextEdit() { ActivateTool(TEdit); WinOpenTextPage(); }
        void OpenSign() { ActivateTool(TSign); WinOpenSignPage(); }
        void OpenFormField() { ActivateTool(TField); WinOpenFieldPage(); }
        /// <summary>
        /// These wrappers pass a null sender and fresh event args, so the called handlers must not
        /// depend on the sender.
        /// </summary>
        void RunSplit() { Split_Click(null, new RoutedEventArgs()); }
        void RunCompress() { Compress_Click(null, new RoutedEventArgs()); }
        void RunOcr() { Ocr_Click(null, new RoutedEventArgs()); }
        void OpenRedact() { ActivateTool(TRedact); WinOpenRedactPage(); }
        void RunCompare() { Compare_Click(null, new RoutedEventArgs()); }
        void RunWatermark() { Watermark_Click(null, new RoutedEventArgs()); }
        void RunHeaderFooter() { HeaderFooter_Click(null, new RoutedEventArgs()); }
        void RunProtect() { Protect_Click(null, new RoutedEventArgs()); }
        void RunDetectForm() { DetectForm_Click(null, new RoutedEventArgs()); }
        void RunFromOffice() { FromOffice_Click(null, new RoutedEventArgs()); }
        void RunFromImages() { FromImages_Click(null, new RoutedEventArgs()); }

        /// <summary>
        /// Builds a search entry with the same false flag that menu entries use, so both kinds
        /// behave the same in the result list.
        /// </summary>
        static WinSearchEntry SearchEntry(string icon, string title, string page, string color, Action run)
            => new(icon, title, page, color, false, run);
        void RunRotateLeft() { RotL_Click(null, new RoutedEventArgs()); }
        void RunRotateRight() { RotR_Click(null, new RoutedEventArgs()); }
        void RunInsertBlank() { InsBlank_Click(null, new RoutedEventArgs()); }
        void RunInsertFile() { InsFile_Click(null, new RoutedEventArgs()); }
        void RunDelete() { Del_Click(null, new RoutedEventArgs()); }
        void ShowThumbs() { WinPickSide("thumbs"); }
        void RunMerge() { MergeFiles_Click(null, new RoutedEventArgs()); }
        /// <summary>
        /// Calls the same handler as RunFromOffice; RunCreateFromImages likewise matches
        /// RunFromImages.
        /// </summary>
        void RunCreateFromOffice() { FromOffice_Click(null, new RoutedEventArgs()); }
        void RunCreateFromImages() { FromImages_Click(null, new RoutedEventArgs()); }
        void RunSavePdfA() { SavePdfA_Click(null, new RoutedEventArgs()); }
        void RunExportWord() { ExportWord_Click(null, new RoutedEventArgs()); }
        void RunExportImages() { ExportImages_Click(null, new RoutedEventArgs()); }
        void RunExportHtml() { ExportHtml_Click(null, new RoutedEventArgs()); }
        /// <summary>
        /// Calls the same PDF/A save handler as RunSavePdfA.
        /// </summary>
        void RunExportPdfA() { SavePdfA_Click(null, new RoutedEventArgs()); }
        void ActivateRedactTool() { ActivateTool(TRedact); }
    }
}
