/*
 * Builds the share-sale and dividend evaluation dialog on MainWindow. Confirmations come from the
 * active tab or from picked PDFs and ZIPs, are parsed by Core.Equatex off the UI thread, and are
 * shown as per-year tables, Anlage KAP lines and a footer gain. All state lives in window fields
 * shared by every method here: _eqSales, _eqDivs, _eqMeldungen, the two rate dictionaries,
 * _eqStatus, _eqFehler and _eqLaeuft. Each change (progress, rate or purchase-year edit, copy,
 * reset) ends in WinOpenEquatexDialog, which rebuilds the whole dialog from those fields instead
 * of updating controls in place. _eqLaeuft marks a read in progress; it disables the pick buttons
 * and stops edits from triggering rebuilds.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Platform.Storage;
using Norsavio.Core;

namespace Norsavio;

public partial class MainWindow
{
    /// <summary>
    /// Rebuilds every control from the current fields on each call, so any method that changes
    /// state calls it again to show the result.
    /// </summary>
    private void WinOpenEquatexDialog()
    {
        // Without MkPro only the info path runs, and no dialog state is read or changed.
        if (!IsMkPro) { RequireMkProOrInfo(); return; }

        var body = new StackPanel { Spacing = 9 };
        body.Margin = new Avalonia.Thickness(22, 14, 22, 16);

        body.Children.Add(HintBox("lock", L.T("Rechnet vollständig lokal – die Belege verlassen das Gerät nicht."), "#047857"));

        var auswahl = new Border { Classes = { "pfmockrow" }, CornerRadius = new Avalonia.CornerRadius(10), Padding = new Avalonia.Thickness(13, 11) };
        var auswGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 12 };
        var listCol = new StackPanel { Spacing = 2, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center };
        // The counts are entries already merged by Core.Equatex.Aufnehmen, not numbers of files
        // picked.
        listCol.Children.Add(Txt(_eqSales.Count + _eqDivs.Count == 0
            ? L.T("Keine Belege ausgewählt")
            : string.Format(L.T("{0} Verkaufs-, {1} Dividendenbestätigungen"), _eqSales.Count, _eqDivs.Count), 13, bold: true));
        var status = Txt(_eqStatus, 11.5, muted: true);
        // An empty status takes no space; when _eqFehler is set the same text turns red.
        status.IsVisible = _eqStatus.Length > 0;
        if (_eqFehler) status.Foreground = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#B91C1C"));
        listCol.Children.Add(status);
        auswGrid.Children.Add(listCol);

        var picks = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 6 };
        var aktivBtn = new Button { Content = L.T("Aktives Dokument"), Classes = { "pfbtn" } };
        // Both pick buttons are disabled during a read, so a second EqLesen cannot start and add
        // to the same lists at the same time.
        aktivBtn.IsEnabled = !_eqLaeuft;
        Avalonia.Controls.ToolTip.SetTip(aktivBtn,
            L.T("Den gerade offenen Beleg verwenden (bei mehreren Tabs den aktiven)"));
        aktivBtn.Click += async (_, _) => await EqAusAktivemTab();
        picks.Children.Add(aktivBtn);
        var dateienBtn = new Button { Content = L.T("Dateien …"), Classes = { "pfbtn" } };
        dateienBtn.IsEnabled = !_eqLaeuft;
        dateienBtn.Click += async (_, _) => await EqBelegeWaehlen();
        picks.Children.Add(dateienBtn);
        Grid.SetColumn(picks, 1);
        auswGrid.Children.Add(picks);
        auswahl.Child = auswGrid;
        body.Children.Add(auswahl);

        // Wechselkurse, je Jahr umstellbar.
        body.Children.Add(new Expander
        {
            Header = Txt(L.T("Wechselkurse"), 12),
            Content = EqKursPanel()
        });

        // Reader and ZIP messages are shown in amber, per-sale check findings in red, and
        // corrected rows in blue.
        foreach (var m in _eqMeldungen) body.Children.Add(EqHinweis(m, "#B45309"));
        // The same dictionary instances go to the tables, Anlage KAP and the footer lambda, so
        // in-place edits from EqKursPanel reach all of them on the next rebuild.
        var kursCHF = _eqKurseCHF;
        var kursUSD = _eqKurseUSD;
        foreach (var s in _eqSales)
            foreach (var p in s.Pruefung)
                body.Children.Add(EqHinweis($"{s.Datei}: {p}", "#B91C1C"));
        // Sales without a sale year fall into the group for year 0 below and need the purchase
        // year entered by hand.
        foreach (var s in _eqSales.Where(s => !s.Verkaufsjahr.HasValue))
            body.Children.Add(EqHinweis($"{s.Datei}: {L.T("kein Verkaufsdatum lesbar – bitte das Kaufjahr in der Tabelle eintragen.")}", "#B45309"));
        foreach (var s in _eqSales.Where(s => s.ZeilenPruefen.Count > 0))
            body.Children.Add(EqHinweis($"{s.Datei}: {string.Format(L.T("Zeile {0} der Detailtabelle ist widersprüchlich – bitte gegen den Beleg prüfen."), string.Join(", ", s.ZeilenPruefen))}", "#B45309"));
        foreach (var s in _eqSales.Where(s => s.KorrigierteZeilen > 0))
            body.Children.Add(EqHinweis($"{s.Datei}: {string.Format(L.T("{0} Zeile(n) gegen die Belegsummen berichtigt."), s.KorrigierteZeilen)}", "#0369A1"));

        // Nach Jahren; die Anlage KAP steht hinter den Jahresteilen.
        var jahre = _eqSales.Select(s => s.Verkaufsjahr ?? 0)
            .Concat(_eqDivs.Select(d => d.Zahlungsjahr ?? 0))
            .Distinct().OrderBy(j => j).ToList();
        // A missing year maps to 0 and the list is ascending, so "Ohne Jahr" comes first. Example:
        // sales in 2023 and undated, dividends in 2022 give 0, 2022, 2023.
        foreach (var jahr in jahre)
        {
            var jSales = _eqSales.Where(s => (s.Verkaufsjahr ?? 0) == jahr).ToList();
            var jDivs = _eqDivs.Where(d => (d.Zahlungsjahr ?? 0) == jahr).ToList();
            body.Children.Add(Section(jahr == 0 ? L.T("Ohne Jahr") : jahr.ToString()));
            // A year gets a sales table, a dividend table or both, depending on which lists have
            // entries for it.
            if (jSales.Count > 0) body.Children.Add(EqVerkaufTabelle(jSales, kursCHF, kursUSD));
            if (jDivs.Count > 0) body.Children.Add(EqDividendenTabelle(jDivs, kursCHF, kursUSD));
        }

        if (_eqSales.Count > 0 || _eqDivs.Count > 0)
        {
            body.Children.Add(Section(L.T("Anlage KAP")));
            var card = new Border { Classes = { "pfmockcard" }, CornerRadius = new Avalonia.CornerRadius(10), Padding = new Avalonia.Thickness(13, 11) };
            var kapCol = new StackPanel { Spacing = 6 };
            // AnlageKap computes the form lines from all years together. The flag is false when
            // amounts are incomplete, which the hint below ties to a missing yearly rate.
            var (zeilen, kapVollstaendig) = Core.Equatex.AnlageKap(_eqSales, _eqDivs, kursCHF, kursUSD);
            foreach (var z in zeilen)
            {
                var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 10 };
                var txtCol = new StackPanel { Spacing = 1 };
                // The line text from Core is passed through L.T as well, so it can be translated.
                txtCol.Children.Add(Txt(string.Format(L.T("Zeile {0}: {1}"), z.Zeile, L.T(z.Text)), 12.5));
                txtCol.Children.Add(Txt(z.Herkunft, 10.5, muted: true));
                row.Children.Add(txtCol);
                var betrag = Txt(Core.Equatex.Fmt(z.Betrag) + " EUR", 13, bold: true);
                betrag.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right;
                Grid.SetColumn(betrag, 1);
                row.Children.Add(betrag);
                kapCol.Children.Add(row);
            }
            if (!kapVollstaendig)
                kapCol.Children.Add(EqHinweis(L.T("Für einzelne Tranchen fehlt der Jahreskurs – die Beträge sind unvollständig."), "#B91C1C"));
            card.Child = kapCol;
            body.Children.Add(card);
        }

        // This instruction replaces the KAP card in the empty state, because both depend on the
        // same two counts.
        if (_eqSales.Count == 0 && _eqDivs.Count == 0)
            body.Children.Add(Txt(L.T("Bitte die Verkaufs- und Dividendenbestätigungen von Equatex oder Computershare wählen – einzelne PDFs, eine Sammel-PDF oder ein ZIP."), 12));

        // The copy button runs EqKopieren, and the footer is built by a factory that receives the
        // rates captured above.
        ShowToolDialog(L.T("Equatex-Aktien"), L.T("Veräußerungsgewinne und Dividenden für die Anlage KAP – nach der Logik des Web-Werkzeugs, lokal gerechnet."), 860,
            body, L.T("Werte kopieren"), EqKopieren, () => EqFuss(kursCHF, kursUSD));
    }

    /// <summary>
    /// The footer gain comes from GewinnZerlegung over sales only; dividends do not enter it.
    /// </summary>
    private Control EqFuss(Dictionary<int, double> kursCHF, Dictionary<int, double> kursUSD)
    {
        var row = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 10 };
        row.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
        var summe = new StackPanel { Spacing = 0 };
        summe.Children.Add(Txt(L.T("Gewinn aus Aktienveräußerungen"), 10.5, muted: true));
        var z = Core.Equatex.GewinnZerlegung(_eqSales, kursCHF, kursUSD);
        summe.Children.Add(Txt("EUR " + Core.Equatex.Fmt(z.Gewinn), 17, bold: true));
        row.Children.Add(summe);
        var reset = new Button { Content = L.T("Zurücksetzen"), Classes = { "pfbtn" } };
        reset.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
        reset.Click += (_, _) =>
        {
            // Reset clears the documents and messages and replaces both rate dictionaries with
            // fresh defaults, so hand-edited rates are lost as well.
            _eqSales.Clear(); _eqDivs.Clear(); _eqMeldungen.Clear();
            _eqKurseCHF = Core.Equatex.StandardKurseCHF();
            _eqKurseUSD = Core.Equatex.StandardKurseUSD();
            _eqStatus = ""; _eqFehler = false;
            WinOpenEquatexDialog();
        };
        row.Children.Add(reset);
        // The print button exists only on macOS, and EqDrucken checks the platform again.
        if (OperatingSystem.IsMacOS())
        {
            var dr = new Button { Content = L.T("Drucken …"), Classes = { "pfbtn" } };
            dr.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
            Avalonia.Controls.ToolTip.SetTip(dr,
                L.T("Druckt die Auswertung in der Ansicht des Web-Werkzeugs"));
            // Druckt den aktuellen Lauf in der Ansicht, mit der das Web-Werkzeug druckt.
            dr.Click += async (_, _) => await EqDrucken(kursCHF, kursUSD);
            row.Children.Add(dr);
        }
        return row;
    }

    /// <summary>
    /// Only the background is tinted and the text keeps its normal colour. farbe must be six hex
    /// digits, with or without '#', since "1A" is put in front of the rest; "#B91C1C" becomes
    /// "#1AB91C1C".
    /// </summary>
    private static Border EqHinweis(string text, string farbe)
    {
        // Avalonia reads eight hex digits as #AARRGGBB: the colour at 10 % opacity.
        return new Border
        {
            Background = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#1A" + farbe.TrimStart('#'))),
            CornerRadius = new Avalonia.CornerRadius(8),
            Padding = new Avalonia.Thickness(10, 7),
            Child = Txt(text, 11.5)
        };
    }

    /// <summary>
    /// Wechselkurse je Jahr, ein Block fuer CHF und einer fuer USD.
    /// </summary>
    private Control EqKursPanel()
    {
        // Builds one labelled box per year, newest year first. The keys are copied with ToList
        // because the LostFocus handlers write into the same dictionary.
        StackPanel Block(string titel, Dictionary<int, double> kurse)
        {
            var col = new StackPanel { Spacing = 4 };
            col.Children.Add(Txt(titel, 11.5, muted: true));
            var grid = new WrapPanel { ItemWidth = 132, ItemHeight = 46 };
            foreach (var jahr in kurse.Keys.OrderByDescending(k => k).ToList())
            {
                var feld = new StackPanel { Spacing = 1, Margin = new Avalonia.Thickness(0, 0, 6, 4) };
                feld.Children.Add(Txt(jahr.ToString(), 10.5, muted: true));
                var box = new TextBox { Classes = { "pfinput" } };
                // Rates are shown with four decimals and a German decimal comma.
                box.Text = kurse[jahr].ToString("0.0000", CultureInfo.GetCultureInfo("de-DE"));
                box.Width = 118;
                // The local copies bind each handler to its own box and year.
                var tb = box;
                var j = jahr;
                box.LostFocus += (_, _) =>
                {
                    // A comma is turned into a dot and parsed invariantly, so "1,0850" gives
                    // 1.085. Text that does not parse, or a value of zero or less, leaves the rate
                    // unchanged.
                    if (double.TryParse((tb.Text ?? "").Replace(",", "."),
                                        NumberStyles.Float, CultureInfo.InvariantCulture, out var v)
                        && v > 0)
                    {
                        // The rate is written into the shared dictionary itself, so the field
                        // dictionary changes and every later calculation uses it.
                        kurse[j] = v;
                        // Im Lauf nicht neu aufbauen.
                        if (!_eqLaeuft) WinOpenEquatexDialog();
                    }
                };
                feld.Children.Add(tb);
                grid.Children.Add(feld);
            }
            col.Children.Add(grid);
            return col;
        }

        var a = new StackPanel { Spacing = 8 };
        // As labelled, the two tables are quoted in opposite directions: EUR per CHF, but USD per
        // EUR.
        a.Children.Add(Block(L.T("CHF: EUR je CHF (N-Gre)"), _eqKurseCHF));
        a.Children.Add(Block(L.T("USD: USD je EUR (EZB-Jahresdurchschnitt)"), _eqKurseUSD));
        return a;
    }

    /// <summary>Die Anlage-KAP-Werte in die Zwischenablage.</summary>
    private async Task EqKopieren()
    {
        // Reads the current fields rather than the values captured at dialog build, so edits made
        // since then are included.
        var (zeilen, vollstaendig) = Core.Equatex.AnlageKap(_eqSales, _eqDivs, _eqKurseCHF, _eqKurseUSD);
        var sb = new System.Text.StringBuilder();
        sb.AppendLine(L.T("Anlage KAP"));
        // The tab between label and amount lets a paste into a spreadsheet split into two columns.
        foreach (var z in zeilen)
            sb.AppendLine(string.Format(L.T("Zeile {0}: {1}"), z.Zeile, L.T(z.Text)) + "\t" + Core.Equatex.Fmt(z.Betrag) + " EUR");
        sb.AppendLine(L.T("Gewinn aus Aktienveräußerungen") + "\t" + Core.Equatex.Fmt(Core.Equatex.GewinnZerlegung(_eqSales, _eqKurseCHF, _eqKurseUSD).Gewinn) + " EUR");
        if (!vollstaendig) sb.AppendLine(L.T("Für einzelne Tranchen fehlt der Jahreskurs – die Beträge sind unvollständig."));
        try
        {
            var top = TopLevel.GetTopLevel(this);
            // A missing clipboard takes the same catch path as a failed write, so the user sees
            // one message for both.
            if (top?.Clipboard == null) throw new InvalidOperationException("no clipboard");
            await top.Clipboard.SetTextAsync(sb.ToString());
            _eqStatus = L.T("Werte in die Zwischenablage kopiert."); _eqFehler = false;
        }
        catch { _eqStatus = L.T("Kopieren nicht möglich – bitte die Werte von Hand übernehmen."); _eqFehler = true; }
        // The rebuild is what shows the new status line.
        WinOpenEquatexDialog();
    }

    private async Task EqAusAktivemTab()
    {
        // When no active document can be given as PDF, an error status is shown and nothing is
        // read.
        if (!AktivesDokumentAlsPdf(out var bytes, out var name))
        {
            _eqStatus = L.T("Kein Dokument offen – bitte eine Datei wählen."); _eqFehler = true;
            WinOpenEquatexDialog();
            return;
        }
        await EqLesen(new List<(string, byte[])> { (name, bytes) });
    }

    /// <summary>Einzelne PDFs, eine Sammel-PDF oder ein ZIP mit PDFs.</summary>
    private async Task EqBelegeWaehlen()
    {
        // Multiple selection is allowed; cancelling returns an empty list, and then nothing
        // changes.
        var pfade = await PickFiles(L.T("Verkaufs- und Dividendenbestätigungen"), true,
            new FilePickerFileType(L.T("Belege (PDF, ZIP)")) { Patterns = new[] { "*.pdf", "*.zip" } });
        if (pfade.Count == 0) return;
        var belege = new List<(string, byte[])>();
        foreach (var pfad in pfade)
        {
            var name = System.IO.Path.GetFileName(pfad);
            // Any path without a .zip extension is read whole as a PDF. A read error becomes a
            // message, and the loop goes on with the next file.
            if (!pfad.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
            {
                try { belege.Add((name, await System.IO.File.ReadAllBytesAsync(pfad))); }
                catch (Exception ex) { _eqMeldungen.Add($"{name}: {ex.Message}"); }
                continue;
            }
            try
            {
                using var zip = System.IO.Compression.ZipFile.OpenRead(pfad);
                // Only entries whose path ends in .pdf are taken. Each is named "archive/entry
                // file name", so the source stays visible in hints.
                foreach (var e in zip.Entries.Where(e => e.FullName.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)))
                {
                    using var st = e.Open();
                    using var ms = new System.IO.MemoryStream();
                    await st.CopyToAsync(ms);
                    belege.Add(($"{name}/{e.Name}", ms.ToArray()));
                }
            }
            catch (Exception ex) { _eqMeldungen.Add($"{name}: {string.Format(L.T("ZIP nicht lesbar ({0})."), ex.Message)}"); }
        }
        // This runs even when the list is empty (every file failed, or a ZIP held no PDFs), and
        // EqLesen then reports failure with "–".
        await EqLesen(belege);
    }

    /// <summary>Liest die Belege nacheinander; derselbe Verkauf / dieselbe Dividende zählt einmal.</summary>
    private async Task EqLesen(List<(string Name, byte[] Pdf)> belege)
    {
        // Setting the flag first and rebuilding disables the pick buttons before the first await.
        _eqLaeuft = true; _eqFehler = false;
        _eqStatus = L.T("Belege werden gelesen …");
        WinOpenEquatexDialog();
        int verkaeufe = 0, dividenden = 0, fehler = 0;
        string? ersterFehler = null;
        try
        {
            for (int i = 0; i < belege.Count; i++)
            {
                var (name, pdf) = belege[i];
                // The dialog is rebuilt for each document so the "n/total" progress is shown.
                _eqStatus = string.Format(L.T("Beleg {0}/{1}"), i + 1, belege.Count);
                WinOpenEquatexDialog();
                try
                {
                    // Parsing runs on the thread pool. Merging into the shared lists happens after
                    // the await, in Aufnehmen, which also removes duplicates.
                    var beleg = await Task.Run(() => Core.Equatex.LiesPdf(pdf, name));
                    // These counts are taken before duplicates are removed, so the final status
                    // can report more entries than the tables show.
                    verkaeufe += beleg.Verkaeufe.Count; dividenden += beleg.Dividenden.Count;
                    Core.Equatex.Aufnehmen(beleg, _eqSales, _eqDivs, _eqMeldungen);
                }
                catch (Exception ex) { fehler++; ersterFehler ??= ex.Message; _eqMeldungen.Add($"{name}: {ex.Message}"); }
            }
        }
        finally { _eqLaeuft = false; }
        // Only a run in which no document could be read at all counts as failed.
        _eqFehler = belege.Count == 0 || fehler == belege.Count;
        // Example: three documents with one failing still give the success text with counts; three
        // out of three failing gives the error with the first message.
        _eqStatus = _eqFehler
            ? string.Format(L.T("Belege konnten nicht gelesen werden: {0}"), ersterFehler ?? "–")
            : string.Format(L.T("{0} Verkaufs- und {1} Dividendenbestätigungen ausgewertet."), verkaeufe, dividenden);
        WinOpenEquatexDialog();
    }

    /// <summary>
    /// Missing values show as a dash instead of 0, so they can be told apart from real zero
    /// amounts.
    /// </summary>
    static string EqBetrag(double? v) => v is double d ? Core.Equatex.Fmt(d) : "–";

    /// <summary>Verkäufe eines Jahres: eine Zeile je Tranche, das Kaufjahr ist änderbar.</summary>
    private Control EqVerkaufTabelle(List<Core.Equatex.Sale> sales, Dictionary<int, double> kursCHF, Dictionary<int, double> kursUSD)
    {
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("1.3*,*,*,1.2*,1.2*,1.2*,1.2*"), ColumnSpacing = 8, RowSpacing = 3 };
        (Grid grid, int row) tab = (grid, 0);
        AddRow7(new[] { L.T("Datum"), L.T("Kaufjahr"), L.T("Stück"), L.T("AK CHF"), L.T("Erlös EUR"), L.T("AK EUR"), L.T("Gewinn EUR") }, false, true, ref tab);
        double stueck = 0, akChf = 0, erloes = 0, ak = 0, gewinn = 0;
        foreach (var s in sales)
            foreach (var t in s.Tranchen)
            {
                // TrancheEur may return null parts. The row shows a dash for them, while the sums
                // below count them as 0.
                var (e, a, g) = Core.Equatex.TrancheEur(s, t, kursCHF, kursUSD);
                stueck += t.Stueck ?? 0; akChf += t.Kostengrundlage ?? 0;
                erloes += e ?? 0; ak += a ?? 0; gewinn += g ?? 0;
                // The purchase-year cell is left blank because the text box added below sits in
                // that same cell.
                AddRow7(new[] { s.Verkaufsdatum ?? "–", "", EqBetrag(t.Stueck), EqBetrag(t.Kostengrundlage), EqBetrag(e), EqBetrag(a), EqBetrag(g) }, false, false, ref tab);
                var jahrBox = new TextBox { Classes = { "pfinput" }, Text = t.Kaufjahr?.ToString() ?? "", Width = 70, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left };
                var tr = t;
                jahrBox.LostFocus += (_, _) =>
                {
                    // Only years 1901 to 2199 are accepted; anything else sets the year to null. "
                    // 2019 " gives 2019 and "abc" gives null.
                    int? neu = int.TryParse(jahrBox.Text?.Trim(), out var j) && j > 1900 && j < 2200 ? j : null;
                    // Nothing happens if the year is unchanged or a read is running, so no rebuild
                    // is wasted or started in the middle of a read.
                    if (neu == tr.Kaufjahr || _eqLaeuft) return;
                    // Sets Kaufjahr on the tranche, then rebuilds so the EUR columns, Anlage KAP
                    // and footer are calculated again.
                    tr.Kaufjahr = neu;
                    WinOpenEquatexDialog();
                };
                // AddRow7 has already moved tab.row on, so row - 1 is the row just added for this
                // tranche.
                Grid.SetRow(jahrBox, tab.row - 1); Grid.SetColumn(jahrBox, 1);
                grid.Children.Add(jahrBox);
            }
        // The sum row adds up the values shown above it, and null values count as 0.
        AddRow7(new[] { L.T("Summe"), "", Core.Equatex.Fmt(stueck), Core.Equatex.Fmt(akChf), Core.Equatex.Fmt(erloes), Core.Equatex.Fmt(ak), Core.Equatex.Fmt(gewinn) }, true, false, ref tab);
        return new Border { Classes = { "pfmockpanel" }, CornerRadius = new Avalonia.CornerRadius(10), Padding = new Avalonia.Thickness(12, 9), Child = grid };
    }

    /// <summary>Dividenden eines Jahres mit Bruttobetrag in EUR und anrechenbarer Quellensteuer.</summary>
    private Control EqDividendenTabelle(List<Core.Equatex.Dividende> divs, Dictionary<int, double> kursCHF, Dictionary<int, double> kursUSD)
    {
        var col = new StackPanel { Spacing = 4 };
        col.Children.Add(Txt(L.T("Dividenden"), 12, bold: true));
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("1.6*,*,*,*,*,*,*"), ColumnSpacing = 8, RowSpacing = 3 };
        (Grid grid, int row) tab = (grid, 0);
        AddRow7(new[] { L.T("Titel"), L.T("Datum"), L.T("Brutto CHF"), L.T("Steuer CHF"), L.T("Netto CHF"), L.T("Brutto EUR"), L.T("anrechenbar") }, false, true, ref tab);
        double brutto = 0, steuer = 0, netto = 0, bruttoEur = 0, anrechenbar = 0;
        foreach (var d in divs)
        {
            // DividendeEur gives the gross EUR amount and the creditable tax, each of which may be
            // null.
            var (b, a) = Core.Equatex.DividendeEur(d, kursCHF, kursUSD);
            brutto += d.BruttoCHF ?? 0; steuer += d.SteuerCHF ?? 0; netto += d.NettoCHF ?? 0;
            bruttoEur += b ?? 0; anrechenbar += a ?? 0;
            // The title falls back to the file name when no instrument was read; a "Neuanlage"
            // type gets a marked suffix.
            var titel = (d.Instrument ?? d.Datei) + (d.Art == "Neuanlage" ? " (" + L.T("Neuanlage") + ")" : "");
            AddRow7(new[] { titel, d.Zahlungsdatum ?? "–", EqBetrag(d.BruttoCHF), EqBetrag(d.SteuerCHF), EqBetrag(d.NettoCHF), EqBetrag(b), EqBetrag(a) }, false, false, ref tab);
        }
        AddRow7(new[] { L.T("Summe"), "", Core.Equatex.Fmt(brutto), Core.Equatex.Fmt(steuer), Core.Equatex.Fmt(netto), Core.Equatex.Fmt(bruttoEur), Core.Equatex.Fmt(anrechenbar) }, true, false, ref tab);
        col.Children.Add(grid);
        return new Border { Classes = { "pfmockpanel" }, CornerRadius = new Avalonia.CornerRadius(10), Padding = new Avalonia.Thickness(12, 9), Child = col };
    }

    /// <summary>Druckt die Auswertung in der Ansicht des Web-Werkzeugs (Seite „valdanex“).</summary>
    private async Task EqDrucken(Dictionary<int, double> kursCHF, Dictionary<int, double> kursUSD)
    {
        // The check repeats the footer's platform check, so a call from elsewhere stops with a
        // notice.
        if (!OperatingSystem.IsMacOS()) { Info(L.T("Die Druckansicht aus der Web-Vorlage gibt es bisher nur auf dem Mac.")); return; }
        Info(L.T("Erzeuge Druckansicht …"));
        try
        {
            // Uses the rates passed in from the footer, that is, the dictionaries captured when
            // the dialog was built.
            var js = WebPrint.JsEquatex(_eqSales, _eqDivs, kursCHF, kursUSD);
            // Renders the "valdanex" page from the web asset folder with the generated script into
            // a PDF, which goes to the system print dialog.
            var pdf = await WebPrint.Pdf(WebAssets.Verzeichnis(), "valdanex", js);
            await new PrintingMacBackend().ShowSystemDialog(pdf, L.T("Equatex-Aktien"));
        }
        catch (Exception ex) { await Error(ex); }
    }
}
