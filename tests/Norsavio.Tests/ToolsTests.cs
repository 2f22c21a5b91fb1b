/*
 * Checks the finance and tax tools on PDFs built in memory. Text is drawn with PDFsharp through
 * TestPdf or the tighter Klein layout, read back with BelegText.Seiten, and passed to each tool's
 * parser and calculator. The results are compared with values worked out by hand in the tests.
 * Each test instance has its own temp folder, which also serves as the store for learned ESt
 * sorting decisions, and Dispose removes it. The web print test awaits a PDF built from a web page
 * and reads it back the same way.
 */
using Norsavio.Core;
using Norsavio.Core.EstSort;
using PdfSharp.Drawing;
using Xunit;

namespace Norsavio.Tests;

/// <summary>The finance and tax tools: Equatex, PK-Telvimex, ESt-Belege, Infoblatt, invoice split, web print.</summary>
public class ToolsTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so learned decisions from one test never reach
    /// another.
    /// </summary>
    readonly string _dir = Directory.CreateTempSubdirectory("norsavio-tools-").FullName;

    public void Dispose()
    {
        // Errors while deleting are swallowed, so cleanup never fails a test.
        try { Directory.Delete(_dir, true); } catch { }
    }

    /// <summary>One page per entry, lines 14 pt apart in 9 pt Arial, so the wide table rows fit.</summary>
    static byte[] Klein(params string[] seiten) => TestPdf.Build(seiten.Length, (g, i) =>
    {
        var font = new XFont("Arial", 9);
        var zeilen = seiten[i].Split('\n');
        for (int z = 0; z < zeilen.Length; z++)
            g.DrawString(zeilen[z], font, XBrushes.Black, 40, 60 + 14 * z);
    });

    /// <summary>
    /// Joins the page texts with newlines, so an assertion can match a block of several lines or
    /// text on any page.
    /// </summary>
    static string Text(byte[] pdf) => string.Join("\n", BelegText.Seiten(pdf));

    // ---------- Equatex ----------

    // The second tranche's proceeds are misprinted (4'265.00 for 50 × 92.50 = 4'625.00); the
    // totals row confirms the right value.
    const string Verkauf = """
        equatex AG
        Verkaufsbestätigung
        Transaktions-ID: TX-2024-0815
        Instrument: Novartis AG Namenaktie
        Verkaufsdatum: 14.03.2024
        Verkaufte Stück: 150
        Währung: CHF
        Plan Zuteilungsdatum Stück Verkaufspreis Verkaufserträge FMV Kostengrundlage Veräußerungsgewinn
        Select 21.01.2021 100 92.50 9'250.00 80.00 8'000.00 1'250.00
        LSP 19.01.2022 50 92.50 4'265.00 78.00 3'900.00 725.00
        Summe 150 13'875.00 11'900.00 1'975.00
        Nettoerlös CHF 13'850.00
        """;

    /// <summary>
    /// 1'000 shares at CHF 3.30 give 3'300 gross; 35% withholding is 1'155, leaving 2'145 net.
    /// </summary>
    const string Dividende = """
        equatex AG
        Dividendenbestätigung
        Instrument: Novartis AG Namenaktie
        ISIN: CH0012005267
        Zahlungsdatum: 12.03.2024
        Ex-Datum: 08.03.2024
        Anzahl: 1'000
        Dividende pro Aktie: CHF 3.30
        Bruttobetrag CHF 3'300.00
        Verrechnungssteuer 35% CHF 1'155.00
        Nettobetrag CHF 2'145.00
        """;

    [Fact]
    public void EquatexSaleAndDividendGiveAnlageKapAndTheSameSaleTwiceCountsOnce()
    {
        // All three calls share these lists, so a sale or dividend met again in a later file is
        // recognised as one already taken in.
        var sales = new List<Equatex.Sale>();
        var divs = new List<Equatex.Dividende>();
        var meldungen = new List<string>();
        Equatex.Aufnehmen(Equatex.LiesPdf(Klein(Verkauf), "verkauf.pdf"), sales, divs, meldungen);
        Equatex.Aufnehmen(Equatex.LiesPdf(Klein(Dividende), "dividende.pdf"), sales, divs, meldungen);
        // The same sale once more, now inside a combined PDF with the dividend.
        Equatex.Aufnehmen(Equatex.LiesPdf(Klein(Verkauf, Dividende), "sammel.pdf"), sales, divs, meldungen);

        // Three readings give one sale and one dividend. The two messages are for the repeated
        // sale, named by its transaction ID, and the repeated dividend, whose message mentions
        // dividende.pdf.
        var s = Assert.Single(sales);
        Assert.Single(divs);
        Assert.Equal(2, meldungen.Count);
        Assert.Contains("TX-2024-0815", meldungen[0]);
        Assert.Contains("dividende.pdf", meldungen[1]);
        Assert.Equal(2024, s.Verkaufsjahr);
        Assert.Equal([2021, 2022], s.Tranchen.Select(t => t.Kaufjahr!.Value));
        // Exactly one row was corrected: tranche 2's proceeds become 4'625.00 = 50 × 92.50,
        // matching the totals row 9'250 + 4'625 = 13'875.
        Assert.Equal(1, s.KorrigierteZeilen);
        Assert.Equal(4625.0, s.Tranchen[1].Verkaufsertraege);
        Assert.Empty(s.ZeilenPruefen);

        var chf = Equatex.StandardKurseCHF();
        var usd = Equatex.StandardKurseUSD();
        // Proceeds at the 2024 rate, costs at the rates of 2021 and 2022, the 25 CHF fees at 2024.
        double gewinn = 13875 * chf[2024] - (8000 * chf[2021] + 3900 * chf[2022]) - 25 * chf[2024];
        double brutto = 3300 * chf[2024];
        var (zeilen, vollstaendig) = Equatex.AnlageKap(sales, divs, chf, usd);
        Assert.True(vollstaendig);
        var kap = zeilen.ToDictionary(z => z.Zeile, z => z.Betrag);
        Assert.Equal([19, 20, 41], kap.Keys);
        Assert.Equal(brutto + gewinn, kap[19], 2);
        Assert.Equal(gewinn, kap[20], 2);
        Assert.Equal(0.15 * brutto, kap[41], 2);
        Assert.Equal(gewinn, Equatex.GewinnZerlegung(sales, chf, usd).Gewinn, 2);
    }

    [Fact]
    public void EquatexRowWithoutConfirmingTotalIsReportedAndALossGoesToLine23()
    {
        // Without a totals row a contradictory row cannot be corrected; the loss tranche (sold
        // below its cost basis) belongs in line 23.
        var text = Verkauf.Replace("Summe 150 13'875.00 11'900.00 1'975.00\n", "")
            .Replace("Select 21.01.2021 100 92.50 9'250.00 80.00 8'000.00 1'250.00", "Select 21.01.2021 100 92.50 9'250.00 120.00 12'000.00 -2'750.00");
        // The misprinted LSP row stays as printed: with no totals row it is only listed for
        // checking, as row 2.
        var s = Equatex.LiesVerkauf(text, "v.pdf");
        Assert.Equal([2], s.ZeilenPruefen);
        Assert.Equal(0, s.KorrigierteZeilen);

        var chf = Equatex.StandardKurseCHF();
        var (zeilen, _) = Equatex.AnlageKap([s], [], chf, Equatex.StandardKurseUSD());
        Assert.Contains(zeilen, z => z.Zeile == 23 && z.Betrag > 0);

        // Without a 2021 rate the Select tranche's cost cannot be converted, so the result is
        // marked incomplete.
        chf.Remove(2021);
        Assert.False(Equatex.AnlageKap([s], [], chf, Equatex.StandardKurseUSD()).vollstaendig);
    }

    // ---------- PK-Telvimex ----------

    [Fact]
    public void TelvimexStatementGivesItsValuesAndTheAboveMandatoryPortion()
    {
        var pdf = TestPdf.Text("""
            Beitragsnachweis 2024
            Januar – Dezember 2024
            Versicherte Person Erika Muster Plan 1
            Pensionskasse Arbeitnehmer Arbeitgeber
            Rentenversicherung 1'880.00
            Kapitalsparplan 600.00 1'200.00
            Kapitalsparplan Bonus 300.00 300.00
            Zusatzvorsorge
            Rentenversicherung 900.00
            Vorsorgeplan PLUS Sparen 240.00 480.00
            Vorsorgeplan PLUS Risiko 60.00 120.00
            Davon obligatorische Beiträge
            Beiträge Alterskapital 2'000.00 2'400.00
            Risikobeitrag 150.00 150.00
            """);

        // The text comes straight from the text layer here, so no notice is returned.
        var (text, hinweis) = TelvimexBeleg.Lies(pdf, "deu");
        var (werte, name, jahr) = TelvimexBeleg.Parse(text);

        Assert.Equal("", hinweis);
        Assert.Equal("Erika Muster", name);
        Assert.Equal("2024", jahr);
        // A row with two numbers fills the employee key (_an) with the first and the employer key
        // (_ag) with the second; a row with one number fills only _an.
        Assert.Equal(1880m, werte["pk_rente_an"]);
        Assert.Equal(1200m, werte["pk_ksp_ag"]);
        Assert.Equal(300m, werte["pk_bonus_an"]);
        Assert.Equal(900m, werte["zv_rente_an"]);
        Assert.Equal(480m, werte["zv_plus_sparen_ag"]);
        Assert.Equal(2000m, werte["obl_alter_an"]);
        Assert.Equal(150m, werte["obl_risiko_an"]);

        var e = TelvimexBeleg.Berechne(werte);
        // AG: 1'880 / 4.7 × 9.2 + 1'200 (Kapitalsparplan) + 300 (Bonus) + 900 / 6 × 11.7
        // + 240 + 480 + 60 + 120, less the mandatory employer part 2'400 + 150.
        Assert.Equal(3680m, TelvimexBeleg.Runde2(e.PkRenteAg));
        // 900 / 6 × 11.7 = 1'755.
        Assert.Equal(1755m, TelvimexBeleg.Runde2(e.ZvRenteAg));
        // 3'680 + 1'200 + 300 + 1'755 + 240 + 480 + 60 + 120 = 7'835, minus 2'400 + 150 = 2'550,
        // gives 5'285.
        Assert.Equal(5285m, TelvimexBeleg.Runde2(e.Ueberobligatorium));
        Assert.Empty(e.Hinweise);
    }

    // ---------- ESt-Belege ----------

    [Fact]
    public void EstReceiptsAreSortedByTheRulesAndADecisionTakesOneOutOfReview()
    {
        var lohn = Text(TestPdf.Text("Lohnsteuerbescheinigung 2024\nArbeitslohn und Werbungskosten\nPendlerpauschale"));
        var apotheke = Text(TestPdf.Text("Apotheke am Markt GmbH\nQuittung 24,90 EUR"));
        var leer = Text(TestPdf.Text("Notiz ohne Bezug"));
        var items = new List<EstPipelineItem>
        {
            new() { Name = "lohn.pdf", SourcePath = "/b/lohn.pdf", Text = lohn },
            new() { Name = "apotheke.pdf", SourcePath = "/b/apotheke.pdf", Text = apotheke },
            new() { Name = "notiz.pdf", SourcePath = "/b/notiz.pdf", Text = leer },
        };
        // The learned store lives in this test's temp folder, so it starts empty.
        var opts = new EstPipelineOptions { Learned = new EstLearnedStore(_dir) };
        EstPipeline.Prepare(items, opts);

        // The payslip matches several wage terms and goes to "Arbeitnehmer" without review.
        Assert.Equal("Arbeitnehmer", items[0].RelativePath);
        Assert.False(items[0].NeedsReview);
        // One keyword alone is below the threshold: the pharmacy receipt and the note need a decision.
        Assert.Equal(["apotheke.pdf", "notiz.pdf"], EstPipeline.ReviewItems(items).Select(i => i.Name));
        Assert.Equal("aussergewoehnliche-belastungen", items[1].Classification.FolderId);

        // ApplyUserDecision returns the updated list. The pharmacy receipt is confirmed under its
        // folder with opts passed, which lets its sender be learned. The note goes to
        // EstFolders.Other with an empty string and no options.
        items = EstPipeline.ApplyUserDecision(items, "/b/apotheke.pdf", "Sonstige", "aussergewoehnliche-belastungen", null, opts);
        items = EstPipeline.ApplyUserDecision(items, "/b/notiz.pdf", items[2].Classification.Kind, EstFolders.Other, "");

        Assert.Empty(EstPipeline.ReviewItems(items));
        Assert.Equal("Außergewöhnliche Belastungen", items[1].RelativePath);
        Assert.Equal("Unsortiert", items[2].RelativePath);
        // The note's kind becomes "skip" once it is put in Other.
        Assert.Equal("skip", items[2].Classification.Kind);
        // The confirmed sender is remembered: its next receipt is sorted without review.
        var naechste = new List<EstPipelineItem> { new() { Name = "a2.pdf", SourcePath = "a2", Text = apotheke } };
        // A new store on the same folder reads the learned sender back, so the repeat receipt
        // needs no review.
        EstPipeline.Prepare(naechste, new EstPipelineOptions { Learned = new EstLearnedStore(_dir) });
        Assert.False(naechste[0].NeedsReview);
        Assert.Equal("aussergewoehnliche-belastungen", naechste[0].Classification.FolderId);

        // Short keywords count only as whole words: "euer", "weg" and "kur" inside everyday words
        // give no category, and a letterhead ending in "e.K." names the sender.
        var alltag = new List<EstPipelineItem> { new() { Name = "brief.pdf", SourcePath = "brief", Text = "Kurze Mitteilung wegen der Steuer" } };
        // The same options are used again; the learned pharmacy sender does not affect this
        // unrelated letter.
        EstPipeline.Prepare(alltag, opts);
        Assert.Equal(EstFolders.Other, alltag[0].Classification.FolderId);
        Assert.Equal("Apotheke am Dom e.K.", EstSortRules.ExtractSenderInternal("Apotheke am Dom e.K.\nQuittung"));
    }

    // ---------- Infoblatt ----------

    [Fact]
    public void InfoblattSheetShowsTheEnteredValuesAndTicks()
    {
        // Keys are the sheet's field ids, and the set lists the ticked boxes; a box not in the set
        // prints as "[ ]".
        var werte = new Dictionary<string, string> { ["vj"] = "2024", ["b-est-e"] = "1.234,00 €", ["sonst-text"] = "Belege folgen\nper Post" };
        var haken = new HashSet<string> { "t-est", "gg-nein" };

        var pdf = Infoblatt.Pdf(werte, haken);

        var text = Text(pdf);
        Assert.Contains("Infoblatt für Sekretariat", text);
        Assert.Contains("Veranlagungsjahr 2024", text);
        Assert.Contains("[x] ESt", text);
        Assert.Contains("[ ] KSt", text);
        Assert.Contains("ESt – Erstattung: 1.234,00 €", text);
        Assert.Contains("[x] Grenzgänger: nein", text);
        Assert.Contains("Sonstiges (Text):\nBelege folgen\nper Post", text);
        // A value that was not entered gets no line, and the unticked "ja" option of the
        // cross-border question does not appear.
        Assert.DoesNotContain("ESt – Nachzahlung", text);
        Assert.DoesNotContain("Grenzgänger: ja", text);
    }

    // ---------- Invoice split ----------

    static string Rechnung(string firma, string nr, int seite, int von, bool ende) =>
        $"{firma}\nRECHNUNG\nRechnungsnummer: {nr}\nDatum: 0{seite}.03.2024\nLeistung {nr} Position {seite}\nSeite {seite} von {von}"
        + (ende ? "\nGesamtbetrag 119,00 EUR" : "");

    [Fact]
    public void ThreeInvoicesAreCutAtTheirFirstPagesAndRebuildGivesThreePdfs()
    {
        // Six pages: RE-1001 on pages 0 and 1, B-2002 on page 2, an empty page 3, and G-3003 on
        // pages 4 and 5.
        var pdf = TestPdf.Build(6, (g, i) =>
        {
            var seiten = new[]
            {
                Rechnung("Alpha Bau GmbH", "RE-1001", 1, 2, false), Rechnung("Alpha Bau GmbH", "RE-1001", 2, 2, true),
                Rechnung("Beta Druck KG", "B-2002", 1, 1, true), "",
                Rechnung("Gamma Strom AG", "G-3003", 1, 2, false), Rechnung("Gamma Strom AG", "G-3003", 2, 2, true),
            };
            TestPdf.DrawLines(g, seiten[i]);
        });

        var r = InvoiceSplitResult.Analyze(pdf, "stapel.pdf", ocr: false);

        // The cuts are the first pages of the second and third invoices, 2 and 4, and the empty
        // page 3 is marked to skip.
        Assert.Equal([2, 4], r.Cuts.Order());
        Assert.Equal([3], r.Skip);
        var teile = r.ExtractGroups();
        Assert.Equal(3, teile.Count);
        // Page counts 2, 1 and 2: the skipped blank page belongs to no part.
        Assert.Equal([2, 1, 2], teile.Select(PdfOps.PageCount));
        Assert.Contains("RE-1001", Text(teile[0]));
        Assert.Contains("B-2002", Text(teile[1]));
        Assert.Contains("G-3003", Text(teile[2]));
        // Each file name is a two-digit running number, the sender and the invoice number.
        Assert.Equal(["01_Alpha Bau GmbH_RE-1001", "02_Beta Druck KG_B-2002", "03_Gamma Strom AG_G-3003"], r.Groups.Select(g => g.FileName));

        // A cut the user removes joins the invoices again.
        r.Cuts.Remove(4);
        // Without cut 4, Rebuild makes pages 2, 4 and 5 one part of 3 pages, since page 3 is still
        // skipped.
        r.Rebuild();
        Assert.Equal([2, 3], r.ExtractGroups().Select(PdfOps.PageCount));

        // With text recognition switched off, a scanned page is only marked; the analysis still returns.
        var scan = InvoiceSplitResult.Analyze(TestPdf.Image(), "scan.pdf", ocr: false);
        // Assert.Single also checks that the one-page image PDF gives exactly one page entry.
        Assert.True(Assert.Single(scan.Pages).OcrFailed);
    }

    // ---------- Web print ----------

    [Fact]
    public async Task TelvimexWebPrintGivesAPdfShowingTheValues()
    {
        // Needs Debian's chromium (the norsavio-print stand-in drives it headless).
        var werte = new Dictionary<string, string>
        {
            ["pk_rente_an"] = "1'880.00", ["pk_ksp_ag"] = "1'200.00", ["obl_alter_an"] = "2'000.00", ["obl_risiko_an"] = "150,00",
        };

        // obl_risiko_an is given as "150,00" with a comma; the 2'150 in the result is 2'000 + 150,
        // so the page reads that value as 150.
        var pdf = await WebPrint.Pdf(WebAssets.Verzeichnis(), "telvimex", WebPrint.JsTelvimex(werte, "Erika Muster", "2024"));

        var text = Text(pdf);
        Assert.Contains("Erika Muster", text);
        // The entered 1'880.00 appears as typed, while the computed results below use dots for
        // thousands and a comma for decimals.
        Assert.Contains("1'880.00", text);
        // Computed by the page: AG 1'880 / 4.7 × 9.2 and the result 3'680 + 1'200 − 2'150.
        Assert.Contains("3.680,00", text);
        Assert.Contains("Überobligatorium (CHF): 2.730,00", text);
    }
}
