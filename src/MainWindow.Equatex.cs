using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;

namespace Norsavio;

public partial class MainWindow
{
    private void WinOpenEquatexDialog()
    {
        if (!IsMkPro) { RequireMkProOrInfo(); return; }

        var body = new StackPanel { Spacing = 9 };
        body.Margin = new Avalonia.Thickness(22, 14, 22, 16);

        body.Children.Add(HintBox("lock", L.T("Rechnet vollständig lokal – die Belege verlassen das Gerät nicht."), "#047857"));

        var auswahl = new Border { Classes = { "pfmockrow" }, CornerRadius = new Avalonia.CornerRadius(10), Padding = new Avalonia.Thickness(13, 11) };
        var auswGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 12 };
        var listCol = new StackPanel { Spacing = 2, VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center };
        listCol.Children.Add(Txt(_eqSales.Count + _eqDivs.Count == 0
            ? L.T("Keine Belege ausgewählt")
            : string.Format(L.T("{0} Verkaufs-, {1} Dividendenbestätigungen"), _eqSales.Count, _eqDivs.Count), 13, bold: true));
        var status = Txt(_eqStatus, 11.5, secondary: true);
        status.IsVisible = _eqStatus.Length > 0;
        if (_eqFehler) status.Foreground = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse("#B91C1C"));
        listCol.Children.Add(status);
        auswGrid.Children.Add(listCol);

        var picks = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 6 };
        var aktivBtn = new Button { Content = L.T("Aktives Dokument"), Classes = { "pfbtn" } };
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

        foreach (var m in _eqMeldungen) body.Children.Add(EqHinweis(m, "#B45309"));
        var kursCHF = _eqKurseCHF;
        var kursUSD = _eqKurseUSD;
        foreach (var s in _eqSales)
            foreach (var p in s.Pruefung)
                body.Children.Add(EqHinweis($"{s.Datei}: {p}", "#B91C1C"));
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
        foreach (var jahr in jahre)
        {
            var jSales = _eqSales.Where(s => (s.Verkaufsjahr ?? 0) == jahr).ToList();
            var jDivs = _eqDivs.Where(d => (d.Zahlungsjahr ?? 0) == jahr).ToList();
            body.Children.Add(Section(jahr == 0 ? L.T("Ohne Jahr") : jahr.ToString()));
            if (jSales.Count > 0) body.Children.Add(EqVerkaufTabelle(jSales, kursCHF, kursUSD));
            if (jDivs.Count > 0) body.Children.Add(EqDividendenTabelle(jDivs, kursCHF, kursUSD));
        }

        if (_eqSales.Count > 0 || _eqDivs.Count > 0)
        {
            body.Children.Add(Section(L.T("Anlage KAP")));
            var card = new Border { Classes = { "pfmockcard" }, CornerRadius = new Avalonia.CornerRadius(10), Padding = new Avalonia.Thickness(13, 11) };
            var kapCol = new StackPanel { Spacing = 6 };
            var (zeilen, kapVollstaendig) = Core.Equatex.AnlageKap(_eqSales, _eqDivs, kursCHF, kursUSD);
            foreach (var z in zeilen)
            {
                var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 10 };
                var txtCol = new StackPanel { Spacing = 1 };
                txtCol.Children.Add(Txt(string.Format(L.T("Zeile {0}: {1}"), z.Zeile, L.T(z.Text)), 12.5));
                txtCol.Children.Add(Txt(z.Herkunft, 10.5, secondary: true));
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

        if (_eqSales.Count == 0 && _eqDivs.Count == 0)
            body.Children.Add(Txt(L.T("Bitte die Verkaufs- und Dividendenbestätigungen von Equatex oder Computershare wählen – einzelne PDFs, eine Sammel-PDF oder ein ZIP."), 12));

        ShowToolDialog(L.T("Equatex-Aktien"), L.T("Veräußerungsgewinne und Dividenden für die Anlage KAP – nach der Logik des Web-Werkzeugs, lokal gerechnet."), 860,
            body, L.T("Werte kopieren"), EqKopieren, () => EqFuss(kursCHF, kursUSD));
    }

    private Control EqFuss(Dictionary<int, double> kursCHF, Dictionary<int, double> kursUSD)
    {
        var row = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 10 };
        row.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
        var summe = new StackPanel { Spacing = 0 };
        summe.Children.Add(Txt(L.T("Gewinn aus Aktienveräußerungen"), 10.5, secondary: true));
        var z = Core.Equatex.GewinnZerlegung(_eqSales, kursCHF, kursUSD);
        summe.Children.Add(Txt("EUR " + Core.Equatex.Fmt(z.Gewinn), 17, bold: true));
        row.Children.Add(summe);
        var reset = new Button { Content = L.T("Zurücksetzen"), Classes = { "pfbtn" } };
        reset.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
        reset.Click += (_, _) =>
        {
            _eqSales.Clear(); _eqDivs.Clear(); _eqMeldungen.Clear();
            _eqKurseCHF = Core.Equatex.StandardKurseCHF();
            _eqKurseUSD = Core.Equatex.StandardKurseUSD();
            _eqStatus = ""; _eqFehler = false;
            WinOpenEquatexDialog();
        };
        row.Children.Add(reset);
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

    private static Border EqHinweis(string text, string farbe)
    {
        return new Border
        {
            Background = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse(farbe + "1A")),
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
        StackPanel Block(string titel, Dictionary<int, double> kurse)
        {
            var col = new StackPanel { Spacing = 4 };
            col.Children.Add(Txt(titel, 11.5, secondary: true));
            var grid = new WrapPanel { ItemWidth = 132, ItemHeight = 46 };
            foreach (var jahr in kurse.Keys.OrderByDescending(k => k).ToList())
            {
                var feld = new StackPanel { Spacing = 1, Margin = new Avalonia.Thickness(0, 0, 6, 4) };
                feld.Children.Add(Txt(jahr.ToString(), 10.5, secondary: true));
                var box = new TextBox { Classes = { "pfinput" } };
                box.Text = kurse[jahr].ToString("0.0000", CultureInfo.GetCultureInfo("de-DE"));
                box.Width = 118;
                var tb = box;
                var j = jahr;
                box.LostFocus += (_, _) =>
                {
                    if (double.TryParse((tb.Text ?? "").Replace(",", "."),
                                        NumberStyles.Float, CultureInfo.InvariantCulture, out var v)
                        && v > 0)
                    {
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
        a.Children.Add(Block(L.T("CHF: EUR je CHF (N-Gre)"), _eqKurseCHF));
        a.Children.Add(Block(L.T(""), _eqKurseUSD));
        return a;
    }
}
