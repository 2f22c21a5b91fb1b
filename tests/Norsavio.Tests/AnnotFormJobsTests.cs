/*
 * Each test writes a PDF into the instance's temp folder, opens it in a MainWindow and works the
 * window as a user would. It reaches window members by name through Get and Call, and sends
 * headless mouse and key input at page points converted by At. Dialogs are awaited, filled and
 * confirmed by button caption. Since several edits are written after a dialog closes, the tests
 * poll with Until before checking the window's bytes through Annots, FormBuilder, PdfEngine or
 * PdfOps. Being in the MkSession collection, these tests run one after another with the
 * collection's other tests, not in parallel with them.
 */
using Avalonia;
using System.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Norsavio.Core;
using Xunit;
using static Norsavio.Tests.MainWindowTests;
using Rect = Norsavio.Core.Rect;

namespace Norsavio.Tests;

/// <summary>
/// Annotations, text editing and forms: the jobs run through the window's own tools (mouse on the
/// page, its dialogs and side panel) on documents the tests write, and the result is read back from
/// the window's document bytes.
/// </summary>
[Collection("MkSession")]
public sealed class AnnotFormJobsTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for every test, so each test writes into its own folder.
    /// </summary>
    readonly string _dir = Directory.CreateTempSubdirectory("norsavio-af-").FullName;

    /// <summary>
    /// Errors while deleting are ignored, so cleanup alone never fails a test.
    /// </summary>
    public void Dispose() { try { Directory.Delete(_dir, true); } catch { } }

    string Pdf(string name, byte[] bytes)
    {
        var p = Path.Combine(_dir, name);
        File.WriteAllBytes(p, bytes);
        return p;
    }

    static IList Pages(MainWindow mw) => Get<IList>(mw, "_pages");
    static byte[] Bytes(MainWindow mw) => Get<byte[]>(mw, "_bytes");
    /// <summary>
    /// Only page 0 is listed, read from the current bytes, so each call sees the last edit; the
    /// tests expect the list in the order the annotations were added.
    /// </summary>
    static List<AnnotInfo> AnnotsOnPage(MainWindow mw) => Annots.List(Bytes(mw), 0);

    // A point in page space (pt, y up) as a point in the window, through the page's overlay. The
    // window is laid out and rendered first, since the mouse hits what was last rendered.
    static Point At(MainWindow mw, double x, double y)
    {
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();
        AvaloniaHeadlessPlatform.ForceRenderTimerTick();
        var pv = Pages(mw)[0]!;
        var root = Get<Grid>(pv, "Root");
        // The page point is scaled to the Root grid's current width and height, so the result
        // follows the page's present size.
        var (dx, dy) = Get<PdfEngine>(mw, "_eng").PageToDevice(0, root.Width, root.Height, x, y);
        // The device point is taken in overlay coordinates and translated into window coordinates,
        // where the input is raised.
        return Get<Canvas>(pv, "Overlay").TranslatePoint(new Point(dx, dy), mw)!.Value;
    }

    static void Drag(MainWindow mw, (double X, double Y) a, (double X, double Y) b)
    {
        // Both ends are converted before any input is sent, so they rest on the same layout.
        var p = At(mw, a.X, a.Y);
        var q = At(mw, b.X, b.Y);
        mw.MouseMove(p);
        mw.MouseDown(p, MouseButton.Left);
        // The midpoint adds a second move with the button held, so the pointer travels across the
        // page before release.
        mw.MouseMove(new Point((p.X + q.X) / 2, (p.Y + q.Y) / 2), RawInputModifiers.LeftMouseButton);
        mw.MouseMove(q, RawInputModifiers.LeftMouseButton);
        mw.MouseUp(q, MouseButton.Left);
    }

    static void Click(MainWindow mw, double x, double y)
    {
        var p = At(mw, x, y);
        mw.MouseMove(p);
        mw.MouseDown(p, MouseButton.Left);
        mw.MouseUp(p, MouseButton.Left);
    }

    /// <summary>
    /// The tool is switched by calling ActivateTool with the named button, not by clicking that
    /// button.
    /// </summary>
    static void Tool(MainWindow mw, string field) => Call(mw, "ActivateTool", Get<ToggleButton>(mw, field));

    // Clicks the dialog's button whose caption ends with the text ("OK", "3 Felder übernehmen").
    static void Press(Window w, string caption) =>
        Find<Button>(w, b => (b.Content as string)?.EndsWith(caption) == true).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    // Draws a stroke on the signature dialog's pad.
    static void Sign(Window dlg)
    {
        var pad = Find<Canvas>(dlg);
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();
        AvaloniaHeadlessPlatform.ForceRenderTimerTick();
        Point P(double x, double y) => pad.TranslatePoint(new Point(x, y), dlg)!.Value;
        dlg.MouseDown(P(40, 120), MouseButton.Left);
        // Ten moves zig-zag across the pad: x goes 80, 120, … 440 and y is 60 when i is odd and
        // 120 when it is even, e.g. i=1 gives (80, 60) and i=2 gives (120, 120).
        for (int i = 1; i <= 10; i++)
            dlg.MouseMove(P(40 + i * 40, 120 - 60 * (i % 2)), RawInputModifiers.LeftMouseButton);
        dlg.MouseUp(P(440, 60), MouseButton.Left);
        Press(dlg, "Übernehmen");
    }

    // Page space boxes of the pictures on the first page.
    static List<Rect> Pictures(MainWindow mw)
    {
        using var e = new PdfEngine(Bytes(mw));
        // A fresh engine reads the current bytes, and the engine is disposed before the list is
        // returned.
        return e.Images(0, 10).Select(i => i.Box).ToList();
    }

    [Fact]
    public Task Kommentieren_HighlightRectangleAndInkAreDrawnWithTheMouse() => Ui(async () =>
    {
        var mw = await Open(Pdf("k.pdf", TestPdf.Text("Hallo Welt\nZweite Zeile")));
        // Ansicht > Modus > Kommentieren: the window layout opens the side page with its tools.
        Call(mw, "SetMode", "Kommentieren", true);
        // Entering the mode selects the highlight tool without a further click.
        Assert.Equal("highlight", Get<string>(mw, "_tool"));

        // A drag across the first line marks that line's words only.
        Drag(mw, (TestPdf.X - 5, TestPdf.Baseline + 16), (TestPdf.X + 150, TestPdf.Baseline - 2));
        var hl = Assert.Single(AnnotsOnPage(mw));
        Assert.Equal("Highlight", hl.Subtype);
        using (var e = new PdfEngine(Bytes(mw)))
        {
            var welt = e.Words(0).Single(w => w.Text == "Welt");
            // The mark must reach from the text's left edge to the end of "Welt" and cover that
            // word's full height.
            Assert.True(hl.Rect.L <= TestPdf.X && hl.Rect.R >= welt.R && hl.Rect.B <= welt.B && hl.Rect.T >= welt.T);
            Assert.True(hl.Rect.B > TestPdf.Baseline - TestPdf.LineGap, "the second line stays unmarked");
        }

        Tool(mw, "TRect");
        // The drag runs from top left to bottom right in page space (y up); the rectangle is
        // stored with L 100, B 400, R 250 and T 500.
        Drag(mw, (100, 500), (250, 400));
        // The square is expected second, after the highlight.
        var sq = AnnotsOnPage(mw)[1];
        Assert.Equal("Square", sq.Subtype);
        Assert.Equal(100, sq.Rect.L, 0); Assert.Equal(400, sq.Rect.B, 0);
        Assert.Equal(250, sq.Rect.R, 0); Assert.Equal(500, sq.Rect.T, 0);

        Tool(mw, "TInk");
        Drag(mw, (300, 300), (400, 250));
        var ink = AnnotsOnPage(mw)[2];
        Assert.Equal("Ink", ink.Subtype);
        // The ink box may reach up to 5 pt past the stroke's end points at x 300 and 400.
        Assert.InRange(ink.Rect.L, 295, 300); Assert.InRange(ink.Rect.R, 400, 405);
        Close(mw);
    });

    [Fact]
    public Task NoteAndTextBox_FromTheirDialogs_TextGrowsAndIsEditedFromTheContextMenu() => Ui(async () =>
    {
        var mw = await Open(Pdf("n.pdf", TestPdf.Text("Hallo")));
        Tool(mw, "TNote");
        Click(mw, 300, 600);
        var dlg = await Dialog(mw);
        Find<TextBox>(dlg).Text = "Kaution prüfen";
        Press(dlg, "OK");
        // The note is written only after the dialog's task goes on, so the count is polled.
        await Until(() => AnnotsOnPage(mw).Count == 1);
        var note = AnnotsOnPage(mw)[0];
        Assert.Equal(("Text", "Kaution prüfen"), (note.Subtype, note.Contents));
        // The note's top left sits at the click point (300, 600).
        Assert.Equal(300, note.Rect.L, 0); Assert.Equal(600, note.Rect.T, 0);

        Tool(mw, "TText");
        Click(mw, 100, 300);
        dlg = await Dialog(mw);
        Find<TextBox>(dlg).Text = "Bitte zahlen";
        Press(dlg, "OK");
        await Until(() => AnnotsOnPage(mw).Count == 2);
        var box = AnnotsOnPage(mw)[1];
        Assert.Equal(("FreeText", "Bitte zahlen"), (box.Subtype, box.Contents));
        // A new text box starts at size 12.
        Assert.Equal(12, Annots.GetText(Bytes(mw), 0, box.Index).Size);

        // Selected with „Auswahl“, „Text größer“ takes the next size; the box keeps its top left.
        Tool(mw, "TSelect");
        // The point (110, 295) lies inside the box whose top left is (100, 300), so the click
        // selects it.
        Click(mw, 110, 295);
        Call(mw, "TextBigger_Click", null, new RoutedEventArgs());
        // From 12 the next size is 14.
        Assert.Equal(14, Annots.GetText(Bytes(mw), 0, box.Index).Size);
        var grown = AnnotsOnPage(mw)[1];
        Assert.Equal((100, 300), (Math.Round(grown.Rect.L), Math.Round(grown.Rect.T)));
        Assert.True(grown.Rect.R > box.Rect.R);

        // Right click, „Text bearbeiten…“: the dialog shows the text and writes the new one.
        var p = At(mw, 110, 295);
        mw.MouseDown(p, MouseButton.Right);
        mw.MouseUp(p, MouseButton.Right);
        // The menu belongs to the page's overlay; the item is matched by the start of its header,
        // including the access key underscore.
        var menu = Get<Canvas>(Pages(mw)[0]!, "Overlay").ContextMenu!;
        menu.Items.OfType<MenuItem>().First(m => ((string)m.Header!).StartsWith("Text _bearbeiten")).RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        // The item's click is raised directly, so the menu is closed by hand.
        menu.Close();
        dlg = await Dialog(mw);
        var tb = Find<TextBox>(dlg);
        Assert.Equal("Bitte zahlen", tb.Text);
        tb.Text = "Bitte bis Mai zahlen";
        Press(dlg, "OK");
        await Until(() => AnnotsOnPage(mw)[1].Contents == "Bitte bis Mai zahlen");
        // Editing the text keeps the size 14 set before.
        Assert.Equal(14, Annots.GetText(Bytes(mw), 0, box.Index).Size);
        Close(mw);
    });

    [Fact]
    public Task Select_DragMovesTheAnnotation_DeleteRemovesIt() => Ui(async () =>
    {
        var b = TestPdf.Text("Hallo");
        // One stroke through (100,200), (150,260) and (200,200); the tests expect its box to reach
        // 2 pt past the points, so L is 98 and B is 198.
        b = PdfOps.AddInk(b, 0, [[(100, 200), (150, 260), (200, 200)]], (.1, .25, .85));
        b = PdfOps.AddNote(b, 0, 300, 600, "Notiz");
        var mw = await Open(Pdf("s.pdf", b));
        Tool(mw, "TSelect");

        // The ink is dragged 50 pt right and 100 pt up; its strokes go along.
        Drag(mw, (150, 258), (200, 358));
        var ink = AnnotsOnPage(mw)[0];
        Assert.Equal("Ink", ink.Subtype);
        Assert.Equal(98 + 50, ink.Rect.L, 0.5);
        Assert.Equal(198 + 100, ink.Rect.B, 0.5);
        using (var d = PdfSharp.Pdf.IO.PdfReader.Open(new MemoryStream(Bytes(mw)), PdfSharp.Pdf.IO.PdfDocumentOpenMode.Import))
        {
            // The first /Annots entry is the ink, since it was added before the note.
            var inkDict = (PdfSharp.Pdf.PdfDictionary)((PdfSharp.Pdf.Advanced.PdfReference)d.Pages[0].Elements.GetArray("/Annots")!.Elements[0]).Value;
            var stroke = (PdfSharp.Pdf.PdfArray)inkDict.Elements.GetArray("/InkList")!.Elements[0];
            // Every point moves by the drag: (100,200) becomes (150,300), (150,260) becomes
            // (200,360) and (200,200) becomes (250,300).
            Assert.Equal([150, 300, 200, 360, 250, 300], Enumerable.Range(0, stroke.Elements.Count).Select(i => Math.Round(stroke.Elements.GetReal(i))));
        }

        // The note is selected by a click and deleted with the Delete key; the ink stays.
        Click(mw, 310, 590);
        mw.KeyPress(Key.Delete, RawInputModifiers.None, PhysicalKey.Delete, null);
        Assert.Equal("Ink", Assert.Single(AnnotsOnPage(mw)).Subtype);
        Assert.Equal("Notiz gelöscht", mw.Status.Text);
        Close(mw);
    });

    [Fact]
    public Task Signature_PlacedAtTheClick_AndAgainIntoASignatureField() => Ui(async () =>
    {
        // The box is given as left, bottom, right, top: 200 pt wide and 50 pt high.
        var field = new Rect(300, 100, 500, 150);
        var b = FormBuilder.Add(TestPdf.Text("Vertrag"), new FieldSpec(FieldKind.Signature, "Unterschrift", 0, field));
        var mw = await Open(Pdf("u.pdf", b));

        Tool(mw, "TSign");
        Click(mw, 100, 400);
        Sign(await Dialog(mw));
        await Until(() => Pictures(mw).Count == 1);
        var free = Pictures(mw)[0];
        // The free signature's top left is the click point (100, 400).
        Assert.Equal(100, free.L, 0); Assert.Equal(400, free.T, 0);

        // Choosing the tool again asks for a new signature; a click into the field fits it there.
        Tool(mw, "TSign");
        // (400, 125) is the centre of the signature field.
        Click(mw, 400, 125);
        Sign(await Dialog(mw));
        await Until(() => Pictures(mw).Count == 2);
        // The new picture is the one whose box differs from the first.
        var inField = Pictures(mw).Single(r => r != free);
        Assert.True(inField.L >= field.L && inField.R <= field.R && inField.B >= field.B && inField.T <= field.T);
        Assert.Equal("Unterschrift in das Unterschriftsfeld eingesetzt", mw.Status.Text);

        // It shows through the field: the page drawn with its widgets is dark in the field.
        using var e = new PdfEngine(Bytes(mw));
        // The page is drawn at 595 by 842 pixels, so the test counts one pixel per point.
        const int w = 595, h = 842;
        var px = e.Render(0, w, h);
        int dark = 0;
        // Rows run top down while page y runs up, so the field spans rows h−T to h−B; with T 150
        // and B 100 that is rows 692 to 741, and only the first byte of each 4-byte pixel is
        // tested.
        for (int y = (int)(h - field.T); y < h - field.B; y++)
            for (int x = (int)field.L; x < field.R; x++)
                if (px[(y * w + x) * 4] < 128) dark++;
        Assert.True(dark > 50, $"{dark} dark pixels in the field");
        Close(mw);
    });

    [Fact]
    public Task EditText_BoldAndCentredFromThePanel_CancelKeepsTheParagraph() => Ui(async () =>
    {
        var mw = await Open(Pdf("t.pdf", TestPdf.Text("Der Mieter zahlt die Kaution\nbis Mai.")));
        PdfTextBlock old;
        // The two lines of text must form a single block.
        using (var e = new PdfEngine(Bytes(mw))) old = Assert.Single(e.TextBlocks(0));
        // The text page is opened, left and opened again (Ansicht > Modus).
        Call(mw, "SetMode", "Bearbeiten", true);
        Call(mw, "SetMode", "Kommentieren", true);
        Call(mw, "SetMode", "Bearbeiten", true);
        Assert.Equal("edit", Get<string>(mw, "_tool"));
        // Push raises the button's Click event directly.
        void Push(Button b) => b.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

        // A click chooses the paragraph; „Abbrechen“ drops the changed size and the choice.
        var before = Bytes(mw);
        Click(mw, TestPdf.X + 20, TestPdf.Baseline + 5);
        // The chosen block has the same objects as the block read before any edit.
        Assert.Equal(old.Objects, Get<(int, PdfTextBlock)?>(mw, "_selBlock")!.Value.Item2.Objects);
        Get<NumericUpDown>(mw, "_teSize").Value = 30;
        Push(Get<Button>(mw, "_teCancel"));
        Assert.Null(Get<(int, PdfTextBlock)?>(mw, "_selBlock"));
        // Same checks reference identity: Cancel must leave the very array the window held, not an
        // equal copy.
        Assert.Same(before, Bytes(mw));

        // Bold, centred, „Übernehmen“: the same words, bold, each line centred in the paragraph's
        // width. (The click lands elsewhere in the paragraph so it is not a double click.)
        Click(mw, TestPdf.X + 150, TestPdf.Baseline + 5);
        Get<ToggleButton>(mw, "_teBold").IsChecked = true;
        // The alignment buttons are indexed by TextAlign value.
        Push(Get<List<ToggleButton>>(mw, "_teAlign")[(int)TextAlign.Center]);
        Push(Get<Button>(mw, "_teApply"));
        using var r = new PdfEngine(Bytes(mw));
        var blk = Assert.Single(r.TextBlocks(0));
        Assert.Equal(old.Text, blk.Text);
        Assert.True(blk.Bold);
        // The centre is the left edge plus half the rounded width; for a box from 72 to 301 the
        // width 229 gives a centre of 186.5.
        var mid = old.Box.L + Math.Round(old.Box.R - old.Box.L) / 2;
        var lines = PdfEngine.GroupLines(r.Words(0));
        Assert.Equal(2, lines.Count);
        // Each line's centre must lie within 2 pt of the old paragraph's centre.
        Assert.All(lines, l => Assert.InRange((l.L + l.R) / 2, mid - 2, mid + 2));
        Close(mw);
    });

    // Fills the field tool's dialog: kind and name, then OK.
    static async Task NewField(MainWindow mw, string kind, string name)
    {
        var dlg = await Dialog(mw);
        // The kind is chosen by its caption string, so the combo box items are expected to be
        // those captions.
        Find<ComboBox>(dlg).SelectedItem = kind;
        Find<TextBox>(dlg).Text = name;
        Press(dlg, "OK");
        // The field is written after the dialog closes, so its name is polled for.
        await Until(() => FormBuilder.FieldNames(Bytes(mw)).Contains(name));
    }

    [Fact]
    public Task FieldTool_AddsFields_TheFormBarFillsThem_AndTheSavedFileHasTheValues() => Ui(async () =>
    {
        var mw = await Open(Pdf("f.pdf", TestPdf.Text("Antrag")));
        Call(mw, "SetMode", "Formular", true);
        Assert.Equal("field", Get<string>(mw, "_tool"));

        // This drag gives the Name box L 100, B 700, R 300, T 720, as asserted below.
        Drag(mw, (100, 720), (300, 700));
        await NewField(mw, "Textfeld", "Name");
        // A click gives a check box of the default size, hanging from the click point.
        Click(mw, 100, 600);
        await NewField(mw, "Kontrollkästchen", "Einverstanden");
        Drag(mw, (100, 670), (300, 650));
        await NewField(mw, "Textfeld", "Ort");
        var boxes = FormBuilder.Widgets(Bytes(mw), 0).ToDictionary(w => w.Name, w => (w.Kind, w.Box));
        Assert.Equal(("Tx", new Rect(100, 700, 300, 720)), (boxes["Name"].Kind, Round(boxes["Name"].Box)));
        // The check box is 14 pt square and hangs below the click: from (100, 586) to (114, 600).
        Assert.Equal(("Btn", new Rect(100, 586, 114, 600)), (boxes["Einverstanden"].Kind, Round(boxes["Einverstanden"].Box)));

        // The form bar shows the fields; „Werte übernehmen“ writes what was entered.
        Call(mw, "ToggleForm_Click", null, new RoutedEventArgs());
        Assert.True(mw.FormPane.IsVisible);
        var texts = mw.FormFields.Children.OfType<TextBox>().ToList();
        // The two text boxes come in creation order, Name then Ort, which is why texts[0] and
        // texts[1] are matched to those names in the saved values.
        Assert.Equal(2, texts.Count);
        texts[0].Text = "Erika Muster";
        texts[1].Text = "Köln";
        mw.FormFields.Children.OfType<CheckBox>().Single().IsChecked = true;
        Call(mw, "ApplyForm_Click", null, new RoutedEventArgs());
        Assert.Equal("Formularwerte übernommen", mw.Status.Text);

        var target = Path.Combine(_dir, "ausgefuellt.pdf");
        // SaveAsync is called by name; its Task<bool> must give true.
        Assert.True(await (Task<bool>)Call(mw, "SaveAsync", target)!);
        var values = PdfOps.ReadForm(File.ReadAllBytes(target)).ToDictionary(f => f.Name, f => (f.Kind, f.Value));
        Assert.Equal(("text", "Erika Muster"), values["Name"]);
        // A checked box is read back as "1".
        Assert.Equal(("check", "1"), values["Einverstanden"]);
        Assert.Equal(("text", "Köln"), values["Ort"]);
        Close(mw);
    });

    /// <summary>
    /// Rounding each edge lets mouse-drawn boxes be compared with whole-point rectangles.
    /// </summary>
    static Rect Round(Rect r) => new(Math.Round(r.L), Math.Round(r.B), Math.Round(r.R), Math.Round(r.T));

    [Fact]
    public Task TabOrderByRows_ThenDeleteAField() => Ui(async () =>
    {
        var b = TestPdf.Text("Antrag");
        b = FormBuilder.Add(b, new FieldSpec(FieldKind.Check, "Einverstanden", 0, new Rect(100, 586, 114, 600)));
        b = FormBuilder.Add(b, new FieldSpec(FieldKind.Text, "Name", 0, new Rect(100, 700, 300, 720)));
        // Added in the order Einverstanden, Name, Ort; sorted by rows top down (T 720, 670, 600),
        // the order is Name, Ort, Einverstanden.
        b = FormBuilder.Add(b, new FieldSpec(FieldKind.Text, "Ort", 0, new Rect(100, 650, 300, 670)));
        var mw = await Open(Pdf("o.pdf", b));

        Call(mw, "TabOrder_Click", null, new RoutedEventArgs());
        var dlg = await Dialog(mw);
        Press(dlg, "Zeilenweise");
        Press(dlg, "OK");
        await Until(() => FormBuilder.Widgets(Bytes(mw), 0)[0].Name == "Name");
        Assert.Equal(["Name", "Ort", "Einverstanden"], FormBuilder.Widgets(Bytes(mw), 0).Select(w => w.Name));

        Call(mw, "DeleteField_Click", null, new RoutedEventArgs());
        dlg = await Dialog(mw);
        Find<ComboBox>(dlg).SelectedItem = "Ort";
        Press(dlg, "OK");
        await Until(() => !FormBuilder.FieldNames(Bytes(mw)).Contains("Ort"));
        Assert.Equal(["Name", "Einverstanden"], FormBuilder.Widgets(Bytes(mw), 0).Select(w => w.Name));
        // Names are sorted before comparison, so their stored order does not matter.
        Assert.Equal(["Einverstanden", "Name"], FormBuilder.FieldNames(Bytes(mw)).Order());
        Close(mw);
    });

    [Fact]
    public Task FormDetect_TheKeptAndRenamedSuggestionsBecomeFields() => Ui(async () =>
    {
        // Three candidates are drawn: a label with a line, a small square with a label, and a
        // label followed by underscores.
        var pdf = TestPdf.Build(1, (g, _) =>
        {
            var f = new PdfSharp.Drawing.XFont("Arial", 12);
            g.DrawString("Name:", f, PdfSharp.Drawing.XBrushes.Black, 72, 100);
            g.DrawLine(PdfSharp.Drawing.XPens.Black, 120, 102, 320, 102);
            g.DrawRectangle(PdfSharp.Drawing.XPens.Black, 72, 290, 10, 10);
            g.DrawString("Einverstanden", f, PdfSharp.Drawing.XBrushes.Black, 88, 300);
            g.DrawString("Ort: ____________", f, PdfSharp.Drawing.XBrushes.Black, 72, 400);
        });
        var mw = await Open(Pdf("d.pdf", pdf));

        // The detection is started without awaiting it, because it waits on the dialog filled
        // below.
        var run = (Task)Call(mw, "DetectForm", false, -1, -1)!;
        var dlg = await Dialog(mw);
        // Each suggestion row is a DockPanel holding one TextBox with the proposed name and a
        // CheckBox that keeps or drops it.
        var rows = dlg.GetLogicalDescendants().OfType<DockPanel>().Where(r => r.Children.OfType<TextBox>().Any()).ToList();
        TextBox Named(string n) => rows.Select(r => r.Children.OfType<TextBox>().Single()).Single(t => t.Text == n);
        ((DockPanel)Named("Ort").Parent!).Children.OfType<CheckBox>().Single().IsChecked = false;
        Named("Name").Text = "Vorname";
        // The caption counts the kept suggestions: three found, Ort unticked, so 2.
        Press(dlg, "2 Felder übernehmen");
        await run;

        var made = FormBuilder.Widgets(Bytes(mw), 0).ToDictionary(w => w.Name, w => w.Kind);
        // Only the renamed text field and the check box exist; the dropped Ort suggestion became
        // no field.
        Assert.Equal(new Dictionary<string, string> { ["Vorname"] = "Tx", ["Einverstanden"] = "Btn" }, made);
        Assert.True(mw.FormPane.IsVisible);
        Close(mw);
    });
}
