/*
 * Runs the page, password, compression, PDF/A, export and batch jobs on small generated PDFs and
 * checks each result by reading it back. Page text comes from PdfEngine, page rotation from
 * PdfSharp, Word files from the Open XML SDK and pictures from SkiaSharp. Heads reduces a PDF to
 * the first text line of each page, so page order and blank pages can be compared as plain string
 * lists. Jobs that write files use a temporary folder that belongs to one test and is removed in
 * Dispose.
 */
using System.Text;
using DocumentFormat.OpenXml.Packaging;
using Norsavio.Core;
using PdfSharp.Drawing;
using PdfSharp.Pdf.IO;
using SkiaSharp;
using Xunit;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace Norsavio.Tests;

/// <summary>
/// The page, protection, archive, export and batch jobs through the classes the window's handlers
/// call (PdfOps, PdfTools, Export, Batch), with the arguments those handlers pass.
/// </summary>
public sealed class PageJobsTests : IDisposable
{
    /// <summary>
    /// xUnit creates one instance per test, so each test gets a fresh folder. Dispose ignores any
    /// failure to delete it.
    /// </summary>
    readonly string _dir = Directory.CreateTempSubdirectory("norsavio-pages-").FullName;

    public void Dispose() { try { Directory.Delete(_dir, true); } catch { } }

    /// <summary>The first line of each page (empty for a blank page).</summary>
    static List<string> Heads(byte[] pdf)
    {
        // Takes the text before the first newline of each page. Empty page text splits to one
        // empty string, which marks an inserted blank page.
        using var e = new PdfEngine(pdf);
        return Enumerable.Range(0, e.PageCount)
            .Select(i => e.PageText(i).Split('\n', StringSplitOptions.TrimEntries)[0]).ToList();
    }

    static int[] Rotations(byte[] pdf)
    {
        // Reads each page's Rotate value through PdfSharp, independently of PdfEngine.
        using var d = PdfReader.Open(new MemoryStream(pdf), PdfDocumentOpenMode.Import);
        return d.Pages.Cast<PdfSharp.Pdf.PdfPage>().Select(p => p.Rotate).ToArray();
    }

    [Fact]
    public void RotateDeleteInsertBlankAndInsertFile_PutThePagesWhereTheWindowAsks()
    {
        var b = TestPdf.Text("A1", "A2", "A3", "A4", "A5");
        // Drehen(-90) on page 1 and Drehen(90) on page 2.
        b = PdfOps.Rotate(b, [0], -90);
        // Trace: -90 on page 1 is stored as 270 and 90 on page 2 stays 90. Deleting index 2
        // removes A3 and leaves A1 A2 A4 A5. The blank goes in at index 2, before A4, and the
        // two-page file at index 3, after the blank.
        b = PdfOps.Rotate(b, [1], 90);
        // Del_Click with page 3 selected.
        b = PdfOps.Delete(b, [2]);
        // InsBlank_Click and InsFile_Click on page 2: both go in after the current page.
        b = PdfOps.InsertBlank(b, 2);
        b = PdfOps.Insert(b, TestPdf.Text("I1", "I2"), 3);

        Assert.Equal(["A1", "A2", "", "I1", "I2", "A4", "A5"], Heads(b));
        // Only the first two pages carry a rotation; the blank and the inserted pages stay at 0,
        // and the blank page has the test page size.
        Assert.Equal([270, 90, 0, 0, 0, 0, 0], Rotations(b));
        using var e = new PdfEngine(b);
        Assert.Equal((TestPdf.W, TestPdf.H), e.PageSize(2));
    }

    [Fact]
    public void DraggingAThumbnail_ReordersThePages()
    {
        // MovePagesTo for page 2 dropped behind page 4 of five: order [0,2,3,1,4].
        var b = PdfOps.Reorder(TestPdf.Text("S1", "S2", "S3", "S4", "S5"), [0, 2, 3, 1, 4]);
        // The array lists zero-based old indices in their new order: new position 1 takes old page
        // 2 (S3) and new position 3 takes old page 1 (S2).
        Assert.Equal(["S1", "S3", "S4", "S2", "S5"], Heads(b));
    }

    [Fact]
    public void Split_WritesOnePdfPerPart()
    {
        var b = TestPdf.Text("T1", "T2", "T3", "T4", "T5");
        // The dialog's range field: "1-2, 3, 4-".
        var parts = PdfOps.Split(b, PdfOps.ParseRanges("1-2, 3, 4-", 5));

        // With 5 pages the open range 4- runs to the last page, so the three parts hold pages 1–2,
        // page 3 and pages 4–5.
        Assert.Equal(3, parts.Count);
        Assert.Equal(["T1", "T2"], Heads(parts[0]));
        Assert.Equal(["T3"], Heads(parts[1]));
        Assert.Equal(["T4", "T5"], Heads(parts[2]));
    }

    [Fact]
    public void MergeAndDuplex_PutThePagesInTheirOrder()
    {
        // MergeFiles_Click: the open document first, then the files in the order picked.
        var merged = PdfOps.Merge([TestPdf.Text("D1"), TestPdf.Text("M1", "M2"), TestPdf.Text("N1")]);
        // Merge keeps the order of its inputs, and each file keeps its own page order.
        Assert.Equal(["D1", "M1", "M2", "N1"], Heads(merged));

        // Duplex with "Rückseiten in umgekehrter Reihenfolge": the back scan comes last to first;
        // a front page without a back keeps its place at the end.
        var duplex = PdfOps.MergeDuplex(TestPdf.Text("V1", "V3", "V5"), TestPdf.Text("R4", "R2"), true);
        // The backs, scanned as R4, R2, are reversed to R2, R4 and placed after V1 and V3. With
        // two backs for three fronts, V5 ends the document.
        Assert.Equal(["V1", "R2", "V3", "R4", "V5"], Heads(duplex));
    }

    [Fact]
    public void Password_IsNeededToOpenTheSavedPdfAndRemovingItGivesAnOpenFile()
    {
        // SaveAsync with a password set: PdfOps.Protect(bytes, pw, null).
        var saved = PdfOps.Protect(TestPdf.Text("Vertraulich"), "geheim1", null);

        // The protected bytes are flagged as encrypted, and PdfEngine refuses to open them without
        // a password.
        Assert.True(PdfOps.IsEncrypted(saved));
        Assert.Throws<InvalidDataException>(() => new PdfEngine(saved));
        Assert.Contains("/V 5", Encoding.Latin1.GetString(saved));   // AES-256

        // Opening asks for the password (OpenFile decrypts); saving after "Kennwortschutz
        // entfernen" writes those bytes as they are.
        var open = PdfOps.Decrypt(saved, "geheim1");
        Assert.False(PdfOps.IsEncrypted(open));
        Assert.Equal(["Vertraulich"], Heads(open));
        // A wrong password makes Decrypt throw; any exception type is accepted here.
        Assert.ThrowsAny<Exception>(() => PdfOps.Decrypt(saved, "falsch"));
    }

    [Fact]
    public void Compress_ShrinksABigPictureToTheChosenLevel()
    {
        // A noisy 2400 × 1600 picture, which flate cannot make small.
        var rnd = new Random(7);
        // The seed 7 makes the noise the same on every run. Red is random for each pixel, while
        // green and blue are gradients from x and y.
        using var bmp = new SKBitmap(2400, 1600, SKColorType.Bgra8888, SKAlphaType.Opaque);
        for (int y = 0; y < bmp.Height; y++)
            for (int x = 0; x < bmp.Width; x++)
                bmp.SetPixel(x, y, new SKColor((byte)rnd.Next(256), (byte)(x / 10), (byte)(y / 7)));
        using var png = bmp.Encode(SKEncodedImageFormat.Png, 100);
        var b = TestPdf.Build(1, (g, _) =>
        {
            using var img = XImage.FromStream(new MemoryStream(png.ToArray()));
            // The picture is drawn at 480 × 320 points on a single page.
            g.DrawImage(img, 50, 50, 480, 320);
        });

        // Compress_Click with "Stark (Bildschirm)".
        var (maxPx, q) = PdfOps.CompressLevel(2);
        // The level's pixel limit and quality go to Compress. The result must be under a quarter
        // of the input size, and its one picture must be 1400 × 933: 2400 × 1600 scaled by
        // 1400/2400 with the aspect kept gives 1600 × 7/12 ≈ 933.3.
        var small = PdfOps.Compress(b, maxPx, q);

        Assert.True(small.Length < b.Length / 4, $"{b.Length} → {small.Length}");
        using var e = new PdfEngine(small);
        var pic = Assert.Single(e.Images(0, 8));
        Assert.Equal((1400, 933), (pic.W, pic.H));
    }

    [Fact]
    public void PdfA_MarksTheFileAsPdfA2bBurnsInTheNoteAndKeepsTheText()
    {
        // A note annotation is added first so the conversion has something to burn in. notes
        // reports that step, and afterwards page 1 has no annotation left while both pages keep
        // their text.
        var b = PdfOps.AddNote(TestPdf.Text("Archivtext", "Seite zwei"), 0, 300, 500, "Notiz");

        var a = PdfTools.ToPdfA(b, "Akte", out var notes);

        // Latin-1 maps each byte to exactly one char, so the XMP and dictionary markers can be
        // searched as text: part 2 and conformance B in the metadata, plus a GTS_PDFA1 output
        // intent.
        var raw = Encoding.Latin1.GetString(a);
        Assert.Contains("<pdfaid:part>2</pdfaid:part>", raw);
        Assert.Contains("<pdfaid:conformance>B</pdfaid:conformance>", raw);
        Assert.Contains("/GTS_PDFA1", raw);
        Assert.Contains(notes, n => n.Contains("eingebrannt"));
        Assert.False(PdfOps.IsEncrypted(a));
        using var e = new PdfEngine(a);
        Assert.Equal(0, e.AnnotCount(0));
        Assert.Equal(["Archivtext", "Seite zwei"], Heads(a));
    }

    [Fact]
    public void ExportWord_HasEachPagesTextWithAPageBreakBetween()
    {
        var path = Path.Combine(_dir, "a.docx");
        // The two lines of page 1 become one paragraph joined by a space, and exactly one page
        // break separates the pages. Empty paragraphs are filtered out before the comparison.
        Export.ToDocx(TestPdf.Text("Erste Seite\nmit Text", "Zweite Seite"), path);

        using var doc = WordprocessingDocument.Open(path, false);
        var body = doc.MainDocumentPart!.Document!.Body!;
        var paras = body.Elements<W.Paragraph>().Select(p => p.InnerText).Where(t => t.Length > 0).ToList();
        Assert.Equal(["Erste Seite mit Text", "Zweite Seite"], paras);
        Assert.Single(body.Descendants<W.Break>(), br => br.Type?.Value == W.BreakValues.Page);

        // A paragraph whose first line is indented stays one paragraph.
        var indented = Path.Combine(_dir, "b.docx");
        // Here the first line starts 24 points right of the left margin and the next line sits one
        // line gap lower. The export must still join them into one paragraph.
        Export.ToDocx(TestPdf.Build(1, (g, _) =>
        {
            var font = new XFont("Arial", TestPdf.Size);
            g.DrawString("Eingerückt beginnt", font, XBrushes.Black, TestPdf.X + 24, TestPdf.H - TestPdf.Baseline);
            g.DrawString("der Absatz hier", font, XBrushes.Black, TestPdf.X, TestPdf.H - TestPdf.Baseline + TestPdf.LineGap);
        }), indented);
        using var doc2 = WordprocessingDocument.Open(indented, false);
        Assert.Equal(["Eingerückt beginnt der Absatz hier"],
            doc2.MainDocumentPart!.Document!.Body!.Elements<W.Paragraph>().Select(p => p.InnerText).Where(t => t.Length > 0));
    }

    [Fact]
    public void ExportImages_WritesOneFilePerPageInTheFormatAndResolutionChosen()
    {
        var b = TestPdf.Text("Bild eins", "Bild zwei");

        // At 72 dpi a page renders at its size in points, 595 × 842. At 150 dpi it is 595 × 150/72
        // ≈ 1239.6 by 842 × 150/72 ≈ 1754.2, truncated to 1239 × 1754. Files are named from the
        // base name, _S and the page number.
        var png = Export.ToImages(b, _dir, "Akte", "png", 72);
        var jpg = Export.ToImages(b, _dir, "Akte", "jpg", 150);

        Assert.Equal(["Akte_S1.png", "Akte_S2.png"], png.Select(Path.GetFileName));
        Assert.Equal(["Akte_S1.jpg", "Akte_S2.jpg"], jpg.Select(Path.GetFileName));
        using (var codec = SKCodec.Create(png[1]))
            Assert.Equal((SKEncodedImageFormat.Png, 595, 842), (codec.EncodedFormat, codec.Info.Width, codec.Info.Height));
        using (var codec = SKCodec.Create(jpg[0]))
            Assert.Equal((SKEncodedImageFormat.Jpeg, 1239, 1754), (codec.EncodedFormat, codec.Info.Width, codec.Info.Height));
    }

    [Fact]
    public void ExportHtml_GivesOneBoxPerPageWithTheLinesAsText()
    {
        var path = Path.Combine(_dir, "a.html");
        // The angle brackets in the page text show that they come out as entities in the span
        // text.
        Export.ToHtml(TestPdf.Text("Kapitel <1>", "Schluss"), path, "Akte");

        var html = File.ReadAllText(path);
        Assert.Contains("<title>Akte</title>", html);
        // Each page gets a box sized in points with the id seiteN, and the output holds one PNG
        // data URI per page, two in all.
        Assert.Contains("id=\"seite1\" style=\"width:595pt;height:842pt\"", html);
        Assert.Contains("id=\"seite2\"", html);
        Assert.Contains(">Kapitel &lt;1&gt;</span>", html);
        Assert.Contains(">Schluss</span>", html);
        Assert.Equal(2, html.Split("data:image/png;base64,").Length - 1);
    }

    [Fact]
    public void Batch_SkipsAProtectedFileWithoutPasswordAndLeavesItsOwnResultsAlone()
    {
        // The source folder holds an open PDF, a protected PDF and a text file; only the two PDFs
        // appear in the results.
        var src = Directory.CreateDirectory(Path.Combine(_dir, "ein")).FullName;
        File.WriteAllBytes(Path.Combine(src, "a.pdf"), TestPdf.Text("Offen"));
        File.WriteAllBytes(Path.Combine(src, "b.pdf"), TestPdf.Protected("Geschützt", "pw"));
        File.WriteAllText(Path.Combine(src, "notiz.txt"), "kein PDF");
        // BatchWindow's default target: a subfolder of the source folder.
        var outDir = Path.Combine(src, "Norsavio-Ergebnis");
        var o = new BatchOptions(BatchOp.Watermark, src, outDir, WatermarkText: "ENTWURF");

        // Without a password the protected file gives Ok false with the skip message, and the open
        // file gets a watermarked copy named with _wasserzeichen.
        var first = Batch.Run(o);
        Assert.Equal([true, false], first.Select(r => r.Ok));
        Assert.Equal("kennwortgeschützt – übersprungen", first[1].Message);
        using (var e = new PdfEngine(File.ReadAllBytes(Path.Combine(outDir, "a_wasserzeichen.pdf"))))
        {
            Assert.Contains("Offen", e.PageText(0));
            // The watermark is matched with all whitespace stripped from the page text, so breaks
            // or spaces inside the extracted word do not matter.
            Assert.Contains("ENTWURF", string.Concat(e.PageText(0).Where(c => !char.IsWhiteSpace(c))));
        }

        // With the password; the first run's results in the target are not inputs again.
        var second = Batch.Run(o with { Password = "pw" });
        Assert.Equal(2, second.Count);
        Assert.All(second, r => Assert.True(r.Ok, r.Message));
        // a_wasserzeichen.pdf already exists from the first run, so the new output gets the suffix
        // (2) and does not overwrite it. The protected file's output is written unencrypted.
        Assert.Equal(Path.Combine(outDir, "a_wasserzeichen (2).pdf"), second[0].Output);
        Assert.False(PdfOps.IsEncrypted(File.ReadAllBytes(second[1].Output!)));
    }
}
