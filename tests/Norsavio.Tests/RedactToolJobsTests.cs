using Norsavio.Core;
using Xunit;

namespace Norsavio.Tests;

/// <summary>
/// Redaction and the stamping/compare tools, through the calls MainWindow makes for them
/// (ApplyRedact_Click, RedactSearch_Click, Watermark_Click, ShowHeaderFooterDialog, CompareWith).
/// </summary>
public class RedactToolJobsTests
{
    static string Text(byte[] b, int page)
    {
        using var e = new PdfEngine(b);
        return e.PageText(page);
    }

    [Fact]
    public void ApplyRedact_DrawnBoxAndSearchHitsLeaveTheSavedCopy_TheRestAndOtherNotesStay()
    {
        var b = TestPdf.Text("Hallo Welt\nGeheim Mustermann\nKontakt max@example.com", "Lieferung am Montag");
        // A box drawn with the tool over line 1 of page 1, and a frame annotation under it.
        double y1 = TestPdf.Baseline - TestPdf.LineGap;
        var drawn = Rect.FromPoints(TestPdf.X - 5, y1 - 6, 400, y1 + 20);
        b = PdfOps.AddRect(b, 0, drawn.L + 2, drawn.B + 2, drawn.R - 2, drawn.T - 2, (.9, .1, .1));
        b = PdfOps.AddNote(b, 0, 450, 300, "bleibt");
        var pending = new List<(int Page, Rect Box)> { (0, drawn) };
        // Search and redact: a term and the e-mail pattern, hits added to the marks.
        foreach (var d in new[] { PdfTools.FindAreas(b, "Montag"), PdfTools.FindPattern(b, @"[\w.+-]+@[\w-]+(\.[\w-]+)+") })
            foreach (var (p, rs) in d) foreach (var r in rs) pending.Add((p, r));
        Assert.Equal(3, pending.Count);

        var byPage = pending.GroupBy(x => x.Page).ToDictionary(g => g.Key, g => g.Select(x => x.Box).ToList());
        var saved = PdfTools.Redact(b, byPage, out _);

        var p1 = Text(saved, 0);
        Assert.DoesNotContain("Geheim", p1);
        Assert.DoesNotContain("Mustermann", p1);
        Assert.DoesNotContain("example", p1);
        Assert.Contains("Hallo Welt", p1);
        Assert.Contains("Kontakt", p1);
        var p2 = Text(saved, 1);
        Assert.DoesNotContain("Montag", p2);
        Assert.Contains("Lieferung am", p2);
        // The frame under the box is gone, the note elsewhere stays.
        Assert.Equal(["Text"], Annots.List(saved, 0).Select(a => a.Subtype));
    }

    [Fact]
    public void Watermark_OnlyOnTheChosenPages()
    {
        var b = TestPdf.Text("eins", "zwei", "drei");
        // "2-3" as the dialog's page field gives it, expanded as Watermark_Click does.
        var pages = PdfOps.ParseRanges("2-3", 3).SelectMany(x => Enumerable.Range(x.a, x.e - x.a + 1)).Distinct().ToList();
        var saved = PdfTools.Watermark(b, "ENTWURF", 60, "#C0392B", 0.25, -45, pages);
        Assert.DoesNotContain("ENTWURF", Text(saved, 0));
        Assert.Contains("ENTWURF", Text(saved, 1));
        Assert.Contains("ENTWURF", Text(saved, 2));
        Assert.Contains("drei", Text(saved, 2));
    }

    [Fact]
    public void HeaderFooter_PlaceholdersPerPage_FooterAtTheShownBottomOfARotatedPage()
    {
        var b = TestPdf.Build(2, (g, i) => TestPdf.DrawLines(g, i == 0 ? "eins" : "zwei"), d => d.Pages[1].Rotate = 90);
        var map = new Dictionary<StampPos, string> { [StampPos.TopLeft] = "Akte {datei}", [StampPos.TopCenter] = "", [StampPos.BottomRight] = "Seite {seite} von {seiten}" };
        var saved = PdfTools.HeaderFooter(b, map, "vertrag.pdf", 9);
        Assert.Contains("Akte vertrag.pdf", Text(saved, 0));
        Assert.Contains("Seite 1 von 2", Text(saved, 0));
        Assert.Contains("Seite 2 von 2", Text(saved, 1));
        using var e = new PdfEngine(saved);
        var (w, h) = e.PageSize(1);
        // The last glyph drawn on the page is the footer's final "2".
        var end = e.Words(1).Last();
        var (x, y) = e.PageToDevice(1, w, h, (end.L + end.R) / 2, (end.B + end.T) / 2);
        Assert.True(x > w / 2 && y > h - 40, $"footer at {x:0},{y:0} of {w:0}×{h:0}");
    }

    [Fact]
    public void Bates_NumbersEveryPageFromTheStart()
    {
        var saved = PdfTools.Bates(TestPdf.Text("a", "b", "c"), "AZ-", 7, 4, "/X", StampPos.BottomCenter, 9);
        for (int i = 0; i < 3; i++)
            Assert.Contains($"AZ-{7 + i:0000}/X", Text(saved, i));
    }

    [Fact]
    public void Compare_FindsTheChangedPageAndShowsItsWords()
    {
        var a = TestPdf.Text("Seite eins", "Preis 100 Euro\nLieferung am Montag", "Schluss");
        var b = TestPdf.Text("Seite eins", "Preis 250 Euro\nLieferung am Montag", "Schluss");
        var r = Compare.Run(a, b, "alt.pdf", "neu.pdf");
        Assert.Equal((1, 1, 1), (r.ChangedPages, r.RemovedWords, r.AddedWords));
        Assert.True(r.VisualAreas > 0);
        using var e = new PdfEngine(r.Report);
        // The summary, then one side-by-side page for page 2 only.
        Assert.Equal(2, e.PageCount);
        var sum = e.PageText(0);
        Assert.Contains("S. 2", sum);
        Assert.Contains("− 100", sum);
        Assert.Contains("+ 250", sum);
        Assert.Contains("Seite 2", e.PageText(1));
    }
}
