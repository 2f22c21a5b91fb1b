/*
 * Builds a dialog that takes pension contribution amounts for employee and employer, typed in or
 * read from a PDF statement, and shows the Überobligatorium that TelvimexBeleg.Berechne computes
 * from them. WinOpenTelvimexDialog creates the controls and registers each employee box in
 * _telvimexEin and each employer label in _telvimexAus. Every edit stores its raw text in
 * _telvimexWerte and calls TelvimexRecompute, which gathers all fields through TelvimexInhalt and
 * refreshes the employer column, the result and the notes. Loading a PDF runs TelvimexBeleg.Lies
 * on a worker thread, and Parse then fills _telvimexWerte and the boxes. Because the values live
 * in fields rather than in the controls, the dialog can be rebuilt, for example after a reset,
 * without losing them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using System.Threading;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Layout;
using Avalonia.Media;
using Norsavio.Core;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using SkiaSharp;


namespace Norsavio;

// ═══════════════════════════════════════════════════════════════════
//  PK-Telvimex – Beitragsnachweis → Überobligatorium (zählt im AVR 2019)
// ═══════════════════════════════════════════════════════════════════
public partial class MainWindow : Window
{
    /// <summary>
    /// Builds the whole dialog anew on each call; the file name, status, name, year, amounts and
    /// raw text come from fields, so a reopened or rebuilt dialog shows the last state. Without
    /// MkPro, RequireMkProOrInfo runs and nothing is built.
    /// </summary>
    private void WinOpenTelvimexDialog()
    {
        if (!IsMkPro) { RequireMkProOrInfo(); return; }
        // The control maps are cleared because this method rebuilds all boxes. Entries for the old
        // dialog's controls would otherwise stay in the maps. Values survive in _telvimexWerte
        // instead.
        _telvimexEin.Clear();
        _telvimexAus.Clear();

        var page = new StackPanel { Spacing = 9, Margin = new Thickness(22, 14, 22, 16) };

        page.Children.Add(HintBox("lock",
            L.T("Rechnet vollständig lokal – der Beitragsnachweis verlässt das Gerät nicht."),
            "#047857"));

        // Quelle: geöffnete PDF (Tab) oder Datei wählen
        var quelle = new Border { Classes = { "pfmockrow" }, CornerRadius = new CornerRadius(10),
            Padding = new Thickness(13, 11) };
        var qGrid = new Grid { ColumnDefinitions = new Avalonia.Controls.ColumnDefinitions("*,Auto"),
            ColumnSpacing = 12 };
        var qText = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        // The file label is kept in _telvimexDateiTb so TelvimexLadenBytes can update it while the
        // dialog is open; with no file loaded a placeholder text is shown.
        qText.Children.Add(_telvimexDateiTb = Txt(_telvimexDatei ?? L.T("Kein Beitragsnachweis ausgewählt"), 13,
            true, false));
        // The status line starts from the stored _telvimexStatus and is hidden while that string
        // is empty, so a rebuilt dialog keeps the last message.
        _telvimexStatusTb = Txt(_telvimexStatus, 11.5, false, true);
        _telvimexStatusTb.IsVisible = _telvimexStatus.Length > 0;
        qText.Children.Add(_telvimexStatusTb);
        qGrid.Children.Add(qText);
        var qRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        var active = new Avalonia.Controls.Button { Content = L.T("Aktives Dokument"), Classes = { "pfbtn" } };
        Avalonia.Controls.ToolTip.SetTip(active,
            L.T("Den gerade offenen Beitragsnachweis verwenden (bei mehreren Tabs den aktiven)"));
        // Both source buttons end in TelvimexLadenBytes: this one with the bytes of the active
        // tab, the file button by way of a picker and TelvimexLaden.
        active.Click += async (_, __) => await TelvimexAusAktivemTab();
        qRow.Children.Add(active);
        var dateiBtn = new Avalonia.Controls.Button { Content = L.T("Datei …"), Classes = { "pfbtn" } };
        dateiBtn.Click += async (_, __) => await TelvimexDateiWaehlen();
        qRow.Children.Add(dateiBtn);
        Avalonia.Controls.Grid.SetColumn(qRow, 1);
        qGrid.Children.Add(qRow);
        quelle.Child = qGrid;
        page.Children.Add(quelle);

        // Versicherte Person
        var persRow = new Grid { ColumnDefinitions = new Avalonia.Controls.ColumnDefinitions(
            "*,140,90"), ColumnSpacing = 8 };
        persRow.Children.Add(Txt(L.T("Versicherte Person"), 12.5, false, false));
        _telvimexNameBox = new Avalonia.Controls.TextBox { Classes = { "pfinput" }, Text = _telvimexName ?? "",
            PlaceholderText = L.T("Name") };
        Avalonia.Controls.Grid.SetColumn(_telvimexNameBox, 1);
        // Name and year edits only trigger a recompute; TelvimexRecompute copies the trimmed texts
        // into _telvimexName and _telvimexJahr, which copying and printing use.
        _telvimexNameBox.TextChanged += (_, __) => TelvimexRecompute();
        persRow.Children.Add(_telvimexNameBox);
        _telvimexJahrBox = new Avalonia.Controls.TextBox { Classes = { "pfinput" }, Text = _telvimexJahr ?? "",
            PlaceholderText = L.T("Jahr") };
        Avalonia.Controls.Grid.SetColumn(_telvimexJahrBox, 2);
        _telvimexJahrBox.TextChanged += (_, __) => TelvimexRecompute();
        persRow.Children.Add(_telvimexJahrBox);
        page.Children.Add(persRow);

        // Eingabetabelle: je Kasse AN / AG
        page.Children.Add(Section(L.T("Pensionskasse")));
        var tab = new Grid { ColumnDefinitions = new Avalonia.Controls.ColumnDefinitions("*,110,110"),
            ColumnSpacing = 8 };
        tab.Children.Add(new Avalonia.Controls.TextBlock()); // Kopfzelle links leer
        var hAn = Txt(L.T("Arbeitnehmer"), 10.5, false, true); hAn.TextAlignment = TextAlignment.Right;
        Avalonia.Controls.Grid.SetColumn(hAn, 1); tab.Children.Add(hAn);
        var hAg = Txt(L.T("Arbeitgeber"), 10.5, false, true); hAg.TextAlignment = TextAlignment.Right;
        Avalonia.Controls.Grid.SetColumn(hAg, 2); tab.Children.Add(hAg);
        page.Children.Add(tab);

        var kassen = new Grid { ColumnDefinitions = new Avalonia.Controls.ColumnDefinitions("*,110,110"),
            ColumnSpacing = 8, RowSpacing = 4 };
        // kRow is passed by ref so each TelvimexKasseZeile call places its row at the next index;
        // after the four calls below it is 4, matching four added RowDefinitions.
        int kRow = 0;
        // The key order has to match Felder in TelvimexBeleg: Recompute reads exactly those keys from
        // _telvimexEin, and any key missing here counts as 0.
        TelvimexKasseZeile(kassen, ref kRow, "Rentenversicherung",      "pk_rente_an", "pk_rente_ag_out");
        TelvimexKasseZeile(kassen, ref kRow, "Kapitalsparplan",         "pk_ksp_an",   "pk_ksp_ag");
        TelvimexKasseZeile(kassen, ref kRow, "Kapitalsparplan Bonus",   "pk_bonus_an", "pk_bonus_ag");
        TelvimexKasseZeile(kassen, ref kRow, "Freiwilliges Sparen",     "pk_frei_an",  "pk_frei_ag");
        page.Children.Add(kassen);

        page.Children.Add(Section(L.T("Zusatzvorsorge")));
        var zv = new Grid { ColumnDefinitions = new Avalonia.Controls.ColumnDefinitions("*,110,110"),
            ColumnSpacing = 8, RowSpacing = 4 };
        int zRow = 0;
        // Only the two Rentenversicherung rows have an output key ending in _ag_out, which
        // TelvimexRecompute fills with a computed employer amount; the other rows show the
        // employer amount held in the fields.
        TelvimexKasseZeile(zv, ref zRow, "Rentenversicherung",          "zv_rente_an", "zv_rente_ag_out");
        TelvimexKasseZeile(zv, ref zRow, "Vorsorgeplan PLUS Sparen",    "zv_plus_sparen_an", "zv_plus_sparen_ag");
        TelvimexKasseZeile(zv, ref zRow, "Vorsorgeplan PLUS Risiko",    "zv_plus_risiko_an", "zv_plus_risiko_ag");
        TelvimexKasseZeile(zv, ref zRow, "Freiwilliges Sparen",         "zv_frei_an",  "zv_frei_ag");
        page.Children.Add(zv);

        page.Children.Add(Section(L.T("Davon obligatorische Beiträge")));
        var obl = new Grid { ColumnDefinitions = new Avalonia.Controls.ColumnDefinitions("*,110,110"),
            ColumnSpacing = 8, RowSpacing = 4 };
        int oRow = 0;
        TelvimexKasseZeile(obl, ref oRow, "Beiträge Alterskapital",     "obl_alter_an", "obl_alter_ag");
        TelvimexKasseZeile(obl, ref oRow, "Risikobeitrag",              "obl_risiko_an", "obl_risiko_ag");
        page.Children.Add(obl);

        // Ergebnis + Rohtext
        _telvimexNotizen = new StackPanel { Spacing = 5 };
        page.Children.Add(_telvimexNotizen);
        // The reading hint from Lies stays hidden while it is empty.
        _telvimexHinweisTb = Txt(_telvimexHinweis, 11.5, false, true);
        _telvimexHinweisTb.IsVisible = _telvimexHinweis.Length > 0;
        page.Children.Add(_telvimexHinweisTb);

        // Shows the recognized text unwrapped inside a scroll viewer capped at 220 pixels, so long
        // lines and long statements do not stretch the dialog.
        _telvimexRohText = new Avalonia.Controls.TextBlock { Text = _telvimexText,
            FontFamily = new FontFamily("monospace"), FontSize = 10.5, TextWrapping = TextWrapping.NoWrap };
        _telvimexRoh = new Avalonia.Controls.Expander {
            Header = Txt(L.T("Erkannten Belegtext anzeigen"), 12, false, false), IsExpanded = false,
            Content = new ScrollViewer { Content = _telvimexRohText, MaxHeight = 220,
                HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto }
        };
        page.Children.Add(_telvimexRoh);

        // Fuss: Ergebnis · Zurücksetzen · Kopieren (von da an wie jedes Tool)
        var fuss = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12,
            VerticalAlignment = VerticalAlignment.Center };
        var ergStack = new StackPanel { Spacing = 0, VerticalAlignment = VerticalAlignment.Center };
        ergStack.Children.Add(Txt(L.T("Überobligatorium"), 10.5, false, true));
        // This starting text is replaced by the TelvimexRecompute call at the end of this method.
        _telvimexErgebnisTb = Txt("CHF 0,00", 17, true, false);
        ergStack.Children.Add(_telvimexErgebnisTb);
        fuss.Children.Add(ergStack);
        var reset = new Avalonia.Controls.Button { Content = L.T("Zurücksetzen"),
            Classes = { "pfbtn" }, VerticalAlignment = VerticalAlignment.Center };
        reset.Click += (_, __) => TelvimexZuruecksetzen();
        fuss.Children.Add(reset);
        // The print button is created only on macOS; DruckDialogZeigenAsync checks the platform
        // again and reports an error anywhere else.
        if (OperatingSystem.IsMacOS())
        {
            var print = new Avalonia.Controls.Button { Content = L.T("Drucken …"),
                Classes = { "pfbtn" }, VerticalAlignment = VerticalAlignment.Center };
            Avalonia.Controls.ToolTip.SetTip(print, L.T("Druckt den Beitragsnachweis in der Ansicht des Web-Werkzeugs"));
            print.Click += async (_, __) => await DruckDialogZeigenAsync("beitragsnachweis");
            fuss.Children.Add(print);
        }
        // The copy action and the footer are passed as delegates, so ShowToolDialog decides when
        // they run.
        ShowToolDialog(L.T("PK-Telvimex"),
                       L.T("Überobligatorium nach dem AVR-Formular (Berechnung ab 2019)."),
                       760, page, L.T("Werte kopieren"),
                       () => TelvimexKopieren(), () => fuss);
        // Runs once after the boxes exist so the AG column, the result and the notes reflect the
        // values restored from _telvimexWerte.
        TelvimexRecompute();
    }

    /// <summary>
    /// True when no box is registered under the key or its text is null, empty or whitespace;
    /// TelvimexRecompute then shows "–" instead of an amount.
    /// </summary>
    private static bool IstLeer(Dictionary<string, Avalonia.Controls.TextBox> d, string key) =>
        !d.TryGetValue(key, out var c) || string.IsNullOrWhiteSpace(c.Text);

    /// <summary>Eine Kassen-Zeile: Kasse links, AN/AG rechts; AN ist Texteingabe, AG ein Feld.</summary>
    private void TelvimexKasseZeile(Grid grid, ref int row, string name, string keyAn, string keyAgOut)
    {
        // Each call appends one auto-height row and uses the caller's counter as its index, so the
        // counter has to start at 0 for a fresh grid.
        grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        var lbl = Txt(L.T(name), 12.5);
        Avalonia.Controls.Grid.SetRow(lbl, row); grid.Children.Add(lbl);

        // AN – Texteingabe
        var an = new Avalonia.Controls.TextBox
        {
            Classes = { "pfinput" },
            Text = _telvimexWerte.TryGetValue(keyAn, out var v) ? v : "",
            HorizontalContentAlignment = HorizontalAlignment.Right
        };
        // Every keystroke writes the raw text into _telvimexWerte and recomputes. That dictionary
        // outlives the controls, so WinOpenTelvimexDialog can refill the boxes when it rebuilds them.
        an.TextChanged += (_, __) =>
        {
            _telvimexWerte[keyAn] = an.Text ?? "";
            TelvimexRecompute();
        };
        // On leaving the box, text that Chf reads as a nonzero amount is rewritten in Fmt form;
        // text read as zero stays exactly as typed. The new text fires TextChanged, which stores
        // the formatted form in _telvimexWerte.
        an.LostFocus += (_, __) =>
        {
            if (Norsavio.Core.TelvimexBeleg.Chf(an.Text) != 0)
                an.Text = Norsavio.Core.TelvimexBeleg.Fmt(Norsavio.Core.TelvimexBeleg.Chf(an.Text));
        };
        Avalonia.Controls.Grid.SetRow(an, row); Avalonia.Controls.Grid.SetColumn(an, 1);
        grid.Children.Add(an);
        // Registering the box under keyAn lets TelvimexInhalt read its text and TelvimexLadenBytes
        // fill it; a later call with the same key replaces the entry.
        _telvimexEin[keyAn] = an;

        // AG – wird berechnet angezeigt
        var agOut = Txt("", 12.5, false, false);
        agOut.HorizontalAlignment = HorizontalAlignment.Right;
        agOut.VerticalAlignment = VerticalAlignment.Center;
        Avalonia.Controls.Grid.SetRow(agOut, row); Avalonia.Controls.Grid.SetColumn(agOut, 2);
        grid.Children.Add(agOut);
        // The label is keyed by keyAgOut, not by keyAn; TelvimexRecompute fills it either through
        // Aus or, for keys in Felder without a box, with the amount held in inhalt.
        _telvimexAus[keyAgOut] = agOut;

        row++;
    }

    /// <summary>Rechnet alles neu und zeigt die Notizen. Bei jeder Änderung aufrufen.</summary>
    private void TelvimexRecompute()
    {
        // AG-Anzeige in den Zeilen aktualisieren
        void Aus(string ziel, string quelle, decimal wert)
        { if (_telvimexAus.TryGetValue(ziel, out var t)) t.Text = IstLeer(_telvimexEin, quelle) ? "–" : Norsavio.Core.TelvimexBeleg.Fmt(wert); }

        // Each recompute builds inhalt afresh and runs Berechne on it, keeping the result in
        // _telvimexErg; Aus shows "–" whenever the source employee box is empty, whatever Berechne
        // returned.
        var inhalt = TelvimexInhalt();
        var erg = Norsavio.Core.TelvimexBeleg.Berechne(inhalt);
        _telvimexErg = erg;
        // Only these two rows get a computed employer amount; Aus skips a target key that has no
        // registered label.
        Aus("pk_rente_ag_out", "pk_rente_an", erg.PkRenteAg);
        Aus("zv_rente_ag_out", "zv_rente_an", erg.ZvRenteAg);
        // The employer amounts read from the statement have no input box; they are shown as read.
        foreach (var f in Norsavio.Core.TelvimexBeleg.Felder)
            if (!_telvimexEin.ContainsKey(f) && _telvimexAus.TryGetValue(f, out var ag))
                ag.Text = inhalt[f] != 0 ? Norsavio.Core.TelvimexBeleg.Fmt(inhalt[f]) : "–";

        // The null checks let this method run before the result label and the notes panel have
        // been created.
        if (_telvimexErgebnisTb != null) _telvimexErgebnisTb.Text = "CHF " + Norsavio.Core.TelvimexBeleg.Fmt(erg.Ueberobligatorium);

        // Name + Jahr aus den Eingabefeldern übernehmen
        _telvimexName = _telvimexNameBox?.Text?.Trim();
        _telvimexJahr = _telvimexJahrBox?.Text?.Trim();

        if (_telvimexNotizen != null)
        {
            // The notes are rebuilt from scratch each time, so hints from an earlier result
            // disappear.
            _telvimexNotizen.Children.Clear();
            foreach (var h in erg.Hinweise)
            {
                var zeile = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 7 };
                zeile.Children.Add(Pill(L.T("Hinweis"), "#FEF3C7", "#B45309", 10));
                var txt = Txt(h, 11.5, false, true);
                txt.MaxWidth = 620;
                zeile.Children.Add(txt);
                _telvimexNotizen.Children.Add(zeile);
            }
        }
    }

    // ── Beitragsnachweis einlesen ──

    private void TelvimexStatus(string text, bool fehler = false)
    {
        // The text is stored even when no label exists yet, so the next dialog build shows it; an
        // empty text hides the label, errors are shown in red and everything else in green.
        _telvimexStatus = text;
        if (_telvimexStatusTb == null) return;
        _telvimexStatusTb.Text = text;
        _telvimexStatusTb.IsVisible = text.Length > 0;
        _telvimexStatusTb.Foreground = new global::Avalonia.Media.SolidColorBrush(
            Avalonia.Media.Color.Parse(fehler ? "#B91C1C" : "#047857"));
    }

    private async Task TelvimexDateiWaehlen()
    {
        var provider = StorageProvider;
        // Only a single *.pdf can be chosen; a cancelled picker gives an empty list and an item
        // without a local path gives null, and in both cases nothing is loaded.
        var files = await provider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = L.T("Beitragsnachweis"),
            AllowMultiple = false,
            FileTypeFilter = new[] { new FilePickerFileType(L.T("PDF-Datei")) { Patterns = new[] { "*.pdf" } } }
        });
        var pfad = files.FirstOrDefault()?.TryGetLocalPath();
        if (pfad != null) await TelvimexLaden(pfad);
    }

    private async Task TelvimexAusAktivemTab()
    {
        // AktivesDokumentAlsPdf supplies the bytes and name of the active tab; if it fails, the
        // status asks for a file instead.
        if (!AktivesDokumentAlsPdf(out var bytes, out var name))
        { TelvimexStatus(L.T("Kein Dokument offen – bitte eine Datei wählen."), fehler: true); return; }
        await TelvimexLadenBytes(bytes, name);
    }

    private async Task TelvimexLaden(string pfad)
    {
        byte[] bytes;
        // A failed read only sets an error status; the statement loaded earlier and its values
        // stay as they were.
        try { bytes = await File.ReadAllBytesAsync(pfad); }
        catch (Exception e) { TelvimexStatus(string.Format(L.T("Datei konnte nicht gelesen werden: {0}"), e.Message), fehler: true); return; }
        await TelvimexLadenBytes(bytes, Path.GetFileName(pfad));
    }

    private async Task TelvimexLadenBytes(byte[] pdfBytes, string dateiname)
    {
        try
        {
            // The new file name and the empty hint are stored before reading, so they stay in
            // place even if the read then fails.
            _telvimexPdf = pdfBytes;
            _telvimexDatei = dateiname;
            if (_telvimexDateiTb != null) _telvimexDateiTb.Text = _telvimexDatei;
            _telvimexHinweis = "";
            TelvimexStatus(L.T("Wird gelesen …"));

            // Cancelling the previous source signals any earlier read that is still running; the
            // token also goes to Task.Run, so a cancelled read ends in OperationCanceledException
            // and shows "Abgebrochen." instead of a result.
            _telvimexCts?.Cancel();
            _telvimexCts = new CancellationTokenSource();
            var ct = _telvimexCts.Token;
            // A local copy is captured for the worker thread, so a reset that sets _telvimexPdf to
            // null during the read does not change the bytes being read.
            var pdf = _telvimexPdf!;
            // Lies runs on a worker thread with the language "deu" and returns the recognized text
            // plus a hint; the code after the await updates fields and controls with them.
            var (text, hinweis) = await Task.Run(
                () => Norsavio.Core.TelvimexBeleg.Lies(pdf, "deu", ct), ct);

            _telvimexText = text; _telvimexHinweis = hinweis;
            if (_telvimexRohText != null) _telvimexRohText.Text = text;
            if (_telvimexHinweisTb != null) { _telvimexHinweisTb.Text = hinweis; _telvimexHinweisTb.IsVisible = hinweis.Length > 0; }

            // Each value is stored in Fmt form in _telvimexWerte so a rebuilt dialog shows it
            // again; keys with an input box in _telvimexEin also fill that box.
            var (werte, name, jahr) = Norsavio.Core.TelvimexBeleg.Parse(text);
            foreach (var kv in werte)
            {
                _telvimexWerte[kv.Key] = Norsavio.Core.TelvimexBeleg.Fmt(kv.Value);
                // Setting c.Text fires that box's TextChanged, which writes the same text back to
                // _telvimexWerte and recomputes once per filled box.
                if (_telvimexEin.TryGetValue(kv.Key, out var c)) c.Text = _telvimexWerte[kv.Key];
            }

            // Klarnamen + Jahr nur überschreiben, wenn das Telvimex-Blatt sie verrät
            if (!string.IsNullOrEmpty(name) && _telvimexNameBox != null) _telvimexNameBox.Text = name;
            if (!string.IsNullOrEmpty(jahr) && _telvimexJahrBox != null) _telvimexJahrBox.Text = jahr;

            // This explicit recompute also covers parsed keys that have no input box, which no
            // TextChanged handler reaches.
            TelvimexRecompute();
            // Only nonzero parsed amounts count. With none, the status becomes an error asking for
            // manual entry; with, for example, three nonzero values out of five, it reads "3
            // Beträge erkannt".
            int n = werte.Count(kv => kv.Value != 0);
            if (n == 0)
                TelvimexStatus(L.T("Es konnten keine Beträge erkannt werden – bitte manuell eintragen."), fehler: true);
            else
                TelvimexStatus(string.Format(L.T("{0} Beträge erkannt – bitte gegen den Beleg prüfen."), n));
        }
        catch (OperationCanceledException) { TelvimexStatus(L.T("Abgebrochen.")); }
        catch (Exception e) { TelvimexStatus(string.Format(L.T("Datei konnte nicht gelesen werden: {0}"), e.Message), fehler: true); }
    }

    // ── Kopieren / Zurücksetzen ──

    /// <summary>
    /// Every field in Felder gets an entry: the employee amounts from their boxes, the employer
    /// amounts as read from the statement, 0 when missing, so Berechne always sees the full key set.
    /// </summary>
    private Dictionary<string, decimal> TelvimexInhalt()
    {
        var inhalt = new Dictionary<string, decimal>();
        // A registered box takes precedence over a stored value, so for employee keys the live
        // text counts and stored strings matter only for keys without a box.
        foreach (var f in Norsavio.Core.TelvimexBeleg.Felder)
            inhalt[f] = _telvimexEin.TryGetValue(f, out var t) ? Norsavio.Core.TelvimexBeleg.Chf(t.Text)
                : _telvimexWerte.TryGetValue(f, out var w) ? Norsavio.Core.TelvimexBeleg.Chf(w) : 0m;
        return inhalt;
    }

    private async Task TelvimexKopieren()
    {
        // Copying rebuilds inhalt and the result from the current boxes instead of reusing
        // _telvimexErg, so the copied text reflects the values at the moment of the click.
        var inhalt = TelvimexInhalt();
        var erg = Norsavio.Core.TelvimexBeleg.Berechne(inhalt);
        var text = Norsavio.Core.TelvimexBeleg.AlsText(inhalt, erg, _telvimexName, _telvimexJahr);
        try
        {
            var top = TopLevel.GetTopLevel(this);
            if (top?.Clipboard != null)
            {
                await top.Clipboard.SetTextAsync(text);
                TelvimexStatus(L.T("Werte in die Zwischenablage kopiert."));
                return;
            }
            // A missing clipboard is raised as an exception so that it reaches the same catch, and
            // the same status, as a failed SetTextAsync.
            throw new InvalidOperationException("no clipboard");
        }
        catch { TelvimexStatus(L.T("Kopieren nicht möglich – bitte die Werte von Hand übernehmen."), fehler: true); }
    }

    private void TelvimexZuruecksetzen()
    {
        // _telvimexWerte has to be emptied first: clearing each box fires TextChanged, which writes
        // "" back for every key anyway, and the rebuilt dialog then starts blank.
        _telvimexWerte.Clear();
        foreach (var t in _telvimexEin.Values) t.Text = "";
        if (_telvimexNameBox != null) _telvimexNameBox.Text = "";
        if (_telvimexJahrBox != null) _telvimexJahrBox.Text = "";
        // Dropping the stored PDF, file name, text and hint makes the rebuilt dialog show the
        // placeholder file label and an empty raw text.
        _telvimexPdf = null; _telvimexDatei = null; _telvimexText = ""; _telvimexHinweis = "";
        if (_telvimexRohText != null) _telvimexRohText.Text = "";
        if (_telvimexHinweisTb != null) _telvimexHinweisTb.IsVisible = false;
        TelvimexRecompute();
        // Rebuilding clears both control maps and registers fresh boxes, which start empty because
        // _telvimexWerte holds only empty strings.
        WinOpenTelvimexDialog();
    }

    /// <summary>Druckt den Beitragsnachweis in der Ansicht des Web-Werkzeugs (Seite „telvimex“), nur auf dem Mac.</summary>
    private async Task DruckDialogZeigenAsync(string art)
    {
        // Checked here as well as when the button is created; on other platforms only an error
        // status is set.
        if (!OperatingSystem.IsMacOS()) { TelvimexStatus(L.T("Die Druckansicht aus der Web-Vorlage gibt es bisher nur auf dem Mac."), fehler: true); return; }
        TelvimexStatus(L.T("Erzeuge Druckansicht …"));
        try
        {
            // The print view is filled from the raw strings in _telvimexWerte, not from computed
            // amounts, and name and year fall back to empty strings.
            var js = WebPrint.JsTelvimex(_telvimexWerte, _telvimexName ?? "", _telvimexJahr ?? "");
            var pdf = await WebPrint.Pdf(WebAssets.Verzeichnis(), "telvimex", js);
            // The status is cleared once the PDF exists, before the system print dialog opens; any
            // failure shows its exception message as an error.
            TelvimexStatus("");
            await new PrintingMacBackend().ShowSystemDialog(pdf, art);
        }
        catch (Exception ex) { TelvimexStatus(ex.Message, fehler: true); }
    }
}
