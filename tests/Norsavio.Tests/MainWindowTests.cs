/*
 * Drives the program's main window inside one shared headless Avalonia session. Each UI test runs
 * its body on the session's dispatcher through Ui. Open writes a PDF into the test's temp folder,
 * shows a new window, opens the file and waits until page 0 has a bitmap; the test then reaches
 * private fields and handlers by reflection to act and assert. Until pumps forced render ticks and
 * short delays so that posted layout and render work can finish before an assertion. Window tests
 * end with Close, which sets _closeOk before closing, and the last two tests call static program
 * code without a window.
 */
using System.Collections;
using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.LogicalTree;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Norsavio.Core;
using PdfSharp.Drawing;
using PdfSharp.Pdf.IO;
using Xunit;

namespace Norsavio.Tests;

/// <summary>Entry point of the headless Avalonia session: the program's App with Skia rendering.</summary>
public sealed class HeadlessApp
{
    /// <summary>
    /// With UseHeadlessDrawing set to false, drawing goes through the Skia renderer chosen just
    /// above rather than the headless stub.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>()
        .UseSkia()
        .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });
}

/// <summary>
/// The main window built headless, with a document opened the way the program opens files
/// (OpenFile); the jobs run through the window's own handlers.
/// </summary>
[Collection("MkSession")]
public sealed class MainWindowTests : IDisposable
{
    // Avalonia can be set up once per process, so all tests share one session.
    internal static readonly Lazy<HeadlessUnitTestSession> Session = new(() => HeadlessUnitTestSession.StartNew(typeof(HeadlessApp)));
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own norsavio-mw- folder;
    /// Dispose removes it together with its contents.
    /// </summary>
    readonly string _dir = Directory.CreateTempSubdirectory("norsavio-mw-").FullName;

    /// <summary>
    /// Errors while deleting are swallowed, so cleanup never fails a test.
    /// </summary>
    public void Dispose() { try { Directory.Delete(_dir, true); } catch { } }

    /// <summary>
    /// Session.Value starts the session on first use. The body is dispatched to the UI thread and
    /// awaited there; the returned true only gives the dispatched function a result value.
    /// </summary>
    internal static Task Ui(Func<Task> test) => Session.Value.Dispatch(async () => { await test(); return true; }, CancellationToken.None);

    /// <summary>
    /// Returns the full path inside the test's folder, so files the window opens are removed with
    /// the folder.
    /// </summary>
    string Pdf(string name, byte[] bytes)
    {
        var p = Path.Combine(_dir, name);
        File.WriteAllBytes(p, bytes);
        return p;
    }

    /// <summary>
    /// The wait ends only when the page list is non-empty and page 0's Image has a Bitmap as its
    /// source, so callers can assert on rendered content straight away.
    /// </summary>
    internal static async Task<MainWindow> Open(string path)
    {
        var mw = new MainWindow();
        mw.Show();
        await mw.OpenFile(path);
        await Until(() => Pages(mw).Count > 0 && Img(mw, 0).Source is Bitmap);
        return mw;
    }

    internal static void Close(MainWindow mw)
    {
        // _closeOk is set to true by reflection before Close is called, the same way for clean
        // windows and for windows with unsaved edits, as in the undo test.
        Set(mw, "_closeOk", true);
        mw.Close();
    }

    // Lets the dispatcher run layout and the posted render jobs until the condition holds.
    internal static async Task Until(Func<bool> ok)
    {
        // Runs at most 1000 rounds of one forced render tick plus a 20 ms delay, about 20 s of
        // waiting. The condition is checked before each round, so a condition that already holds
        // costs no tick.
        for (int i = 0; i < 1000 && !ok(); i++)
        {
            AvaloniaHeadlessPlatform.ForceRenderTimerTick();
            await Task.Delay(20);
        }
        // If the condition still fails after the last round, this assertion fails the test instead
        // of returning quietly.
        Assert.True(ok());
    }

    /// <summary>
    /// Lookups cover public and non-public instance members. A wrong name gives a
    /// NullReferenceException rather than a clear message. Get&lt;T&gt; unboxes, so T must match
    /// the field's type exactly.
    /// </summary>
    const BindingFlags Any = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;
    internal static T Get<T>(object o, string field) => (T)o.GetType().GetField(field, Any)!.GetValue(o)!;
    internal static void Set(object o, string field, object? v) => o.GetType().GetField(field, Any)!.SetValue(o, v);
    /// <summary>
    /// Arguments are passed by position, so click handlers are called with a null sender and fresh
    /// RoutedEventArgs.
    /// </summary>
    internal static object? Call(object o, string method, params object?[] args) => o.GetType().GetMethod(method, Any)!.Invoke(o, args);

    // The dialog the window opened last, once it is there.
    internal static async Task<Window> Dialog(MainWindow mw)
    {
        // Takes the last entry of OwnedWindows, the one opened most recently, once the window owns
        // at least one.
        await Until(() => mw.OwnedWindows.Count > 0);
        return mw.OwnedWindows[^1];
    }

    /// <summary>
    /// When ok is null, the first descendant of type T is returned; First throws if nothing
    /// matches.
    /// </summary>
    internal static T Find<T>(Window w, Func<T, bool>? ok = null) where T : Control =>
        w.GetLogicalDescendants().OfType<T>().First(c => ok?.Invoke(c) ?? true);
    /// <summary>
    /// _pages is read as a non-generic IList. Each element's Img, PtW and PtH are read as fields by
    /// name; PtW and PtH are the page's shown width and height in points.
    /// </summary>
    static IList Pages(MainWindow mw) => Get<IList>(mw, "_pages");
    static Image Img(MainWindow mw, int i) => Get<Image>(Pages(mw)[i]!, "Img");
    static double PtW(MainWindow mw, int i) => Get<double>(Pages(mw)[i]!, "PtW");
    static double PtH(MainWindow mw, int i) => Get<double>(Pages(mw)[i]!, "PtH");

    [Fact]
    public Task Start_WithAFile_ShowsItsPagesAndTitle() => Ui(async () =>
    {
        // Three texts give three pages, and the file name becomes part of the window title.
        var mw = await Open(Pdf("Vertrag.pdf", TestPdf.Text("Seite eins", "Seite zwei", "Seite drei")));

        Assert.Equal(3, Pages(mw).Count);
        var bmp = (Bitmap)Img(mw, 0).Source!;
        // A width above 100 pixels shows that page 0 was rendered at a usable size.
        Assert.True(bmp.PixelSize.Width > 100);
        Assert.Equal("Vertrag.pdf – Norsavio", mw.Title);
        Assert.Equal("/ 3", mw.PageCountText.Text);
        Close(mw);
    });

    [Fact]
    public Task SaveAs_ThenSave_WritesTheEditedDocument() => Ui(async () =>
    {
        var mw = await Open(Pdf("a.pdf", TestPdf.Text("Eins", "Zwei")));
        // Turning a page marks the document as edited, which shows as a bullet before the dash in
        // the title.
        Call(mw, "Drehen", 90);
        Assert.EndsWith(" • – Norsavio", mw.Title);

        // Save as: the target the picker would return.
        var target = Path.Combine(_dir, "b.pdf");
        // The reflected call returns an object, so it is cast to Task<bool> before awaiting. True
        // means the write succeeded, and the title switches to the new name.
        Assert.True(await (Task<bool>)Call(mw, "SaveAsync", target)!);
        Assert.Equal("b.pdf – Norsavio", mw.Title);
        using (var d = PdfReader.Open(target, PdfDocumentOpenMode.Import))
            Assert.Equal(90, d.Pages[0].Rotate);

        // Save: the same path again, with a further turn.
        Call(mw, "Drehen", 90);
        // Passing the current _path repeats a plain save onto b.pdf. Page 0 now holds 180 (90 +
        // 90), while page 1 keeps 0, so the turns in this run reached page 0 only.
        Assert.True(await (Task<bool>)Call(mw, "SaveAsync", Get<string>(mw, "_path"))!);
        using (var d = PdfReader.Open(target, PdfDocumentOpenMode.Import))
        {
            Assert.Equal(180, d.Pages[0].Rotate);
            Assert.Equal(0, d.Pages[1].Rotate);
        }
        // A successful save clears the dirty flag.
        Assert.False(Get<bool>(mw, "_dirty"));
        Close(mw);
    });

    [Fact]
    public Task Search_FindsHitsAndStepsThroughThem() => Ui(async () =>
    {
        // "Kaution" stands on pages 1 and 3 only, so there are two hits with a page without a hit
        // between them.
        var mw = await Open(Pdf("s.pdf", TestPdf.Text("Die Kaution ist fällig.", "Nichts hier.", "Kaution zurück")));
        mw.SearchBox.Text = "Kaution";

        // Each DoSearch(false) call steps one hit forward; the first call selects hit 0, the
        // second hit 1, and a third wraps back to 0.
        Call(mw, "DoSearch", false);
        var hits = Get<IList>(mw, "_hits2");
        Assert.Equal(2, hits.Count);
        Assert.Equal(0, Get<int>(mw, "_hitIdx"));
        Assert.StartsWith("„Kaution“: Treffer 1 von 2 (Seite 1)", mw.Status.Text);

        Call(mw, "DoSearch", false);
        Assert.StartsWith("„Kaution“: Treffer 2 von 2 (Seite 3)", mw.Status.Text);
        // Past the last hit the search wraps to the first.
        Call(mw, "DoSearch", false);
        Assert.Equal(0, Get<int>(mw, "_hitIdx"));

        // With a new term and no hit, the status is exactly the not-found message with no page
        // part.
        mw.SearchBox.Text = "Miete";
        Call(mw, "DoSearch", false);
        Assert.Equal("„Miete“ nicht gefunden", mw.Status.Text);
        Close(mw);
    });

    static string Title(object row) => (string)row.GetType().GetProperty("Title")!.GetValue(row)!;

    [Fact]
    public Task ToolSearch_ClickOnARowOpensTheToolAndTheSearchGoesOn() => Ui(async () =>
    {
        var mw = await Open(Pdf("t.pdf", TestPdf.Text("Eins")));
        var list = Get<ListBox>(mw, "_searchList");
        var popup = Get<Avalonia.Controls.Primitives.Popup>(mw, "_searchPopup");
        mw.SearchBox.Focus();
        // The text is typed into the focused box as input events, not assigned to Text, so the
        // handlers that fill and open the tool popup run as they do for a user.
        mw.KeyTextInput("Wasserz");
        // Waits until row 0 is arranged, so the row bounds used for the click below are valid.
        await Until(() => popup.IsOpen && list.ContainerFromIndex(0) is { IsArrangeValid: true });

        // The row is clicked with the pointer in the popup's own top level.
        var hits = Get<IList>(mw, "_searchHits");
        // The test does not rely on row order: it picks the first row whose Title starts with
        // "Wasserzeichen".
        int row = Enumerable.Range(0, hits.Count).First(i => Title(hits[i]!).StartsWith("Wasserzeichen"));
        var root = TopLevel.GetTopLevel(list)!;
        var item = list.ContainerFromIndex(row)!;
        // The centre of the row is translated into the popup's top level, where the move, press
        // and release are sent.
        var p = item.TranslatePoint(new Point(item.Bounds.Width / 2, item.Bounds.Height / 2), root)!.Value;
        root.MouseMove(p);
        root.MouseDown(p, Avalonia.Input.MouseButton.Left);
        root.MouseUp(p, Avalonia.Input.MouseButton.Left);

        // Choosing the row opens a dialog titled after the tool, closes the popup and empties the
        // search box.
        var dlg = await Dialog(mw);
        Assert.Equal("Wasserzeichen", dlg.Title);
        Assert.False(popup.IsOpen);
        Assert.Equal("", mw.SearchBox.Text);
        dlg.Close();

        // A new term afterwards shows fresh rows.
        mw.SearchBox.Focus();
        // The list read before the click is checked again, so this expects _searchHits to be
        // refilled in place for the new term.
        mw.KeyTextInput("rechts dreh");
        await Until(() => popup.IsOpen);
        Assert.Contains(hits.Cast<object>(), h => Title(h).Contains("rechts", StringComparison.OrdinalIgnoreCase));
        Close(mw);
    });

    [Fact]
    public Task Batch_ChoosingRedactAgainAfterAnotherActionShowsItsPatterns() => Ui(async () =>
    {
        // The window is made without a document; the Batch handler is called with a null sender.
        var mw = new MainWindow();
        mw.Show();
        Call(mw, "Batch_Click", null, new Avalonia.Interactivity.RoutedEventArgs());
        var win = await Dialog(mw);
        var op = Find<ComboBox>(win);
        // The combo index is the enum position of Redact in Enum.GetValues<BatchOp>(), which must
        // match the order of the combo's items.
        int redact = Array.IndexOf(Enum.GetValues<BatchOp>(), BatchOp.Redact);
        op.SelectedIndex = redact;
        op.SelectedIndex = 0;
        // Redact, then the option at index 0, then Redact again; afterwards a visible IBAN check
        // box must be among the dialog's controls.
        op.SelectedIndex = redact;
        Assert.Contains(win.GetLogicalDescendants().OfType<CheckBox>(), c => c.IsVisible && (string?)c.Content == "IBAN");
        win.Close();
        Close(mw);
    });

    [Fact]
    public Task UndoRedo_OfAPageRotation() => Ui(async () =>
    {
        var mw = await Open(Pdf("u.pdf", TestPdf.Text("Eins")));
        // An A4 portrait page is taller than wide. After a 90-degree turn, its shown width exceeds
        // its height.
        Assert.True(PtH(mw, 0) > PtW(mw, 0));

        Call(mw, "Drehen", 90);
        Assert.True(PtW(mw, 0) > PtH(mw, 0));

        Call(mw, "Undo_Click", null, new Avalonia.Interactivity.RoutedEventArgs());
        Assert.True(PtH(mw, 0) > PtW(mw, 0));
        Assert.Equal("Rückgängig gemacht", mw.Status.Text);

        Call(mw, "Redo_Click", null, new Avalonia.Interactivity.RoutedEventArgs());
        Assert.True(PtW(mw, 0) > PtH(mw, 0));
        // The document bytes are checked as well: page 0 read back from _bytes is wider than high,
        // so the stored page is turned and not only the view.
        using var eng = new PdfEngine(Get<byte[]>(mw, "_bytes"));
        var (w, h) = eng.PageSize(0);
        Assert.True(w > h);
        Close(mw);
    });

    [Fact]
    public void English_TextsUseTheirOwnTemplateBeforeAShorterOneThatAlsoFits()
    {
        // The table as Init builds it for English; Tr is what the text handlers call.
        typeof(L).GetMethod("Build", BindingFlags.Static | BindingFlags.NonPublic)!.Invoke(null, null);
        // Tr is fetched by reflection and called with the German text; it returns the English text
        // built from the table.
        string? Tr(string de) => (string?)typeof(L).GetMethod("Tr", BindingFlags.Static | BindingFlags.NonPublic)!.Invoke(null, [de]);
        // The numbers from the German text reappear in the English. "Seite 4 von 9" and "Seite 4 ·
        // große Vorschau" both begin with "Seite 4" but must come out through different templates.
        Assert.Equal("3 page(s) deleted", Tr("3 Seite(n) gelöscht"));
        Assert.Equal("Page 2 of 9 read…", Tr("Seite 2 von 9 gelesen …"));
        Assert.Equal("Page 4 · large preview", Tr("Seite 4 · große Vorschau"));
        Assert.Equal("Page 4 of 9", Tr("Seite 4 von 9"));
    }

    [Fact]
    public void FormDetect_FindsFieldsWithTheirLabels()
    {
        // PDFsharp draws top-down; page space is H − y.
        var pdf = TestPdf.Build(1, (g, _) =>
        {
            var f = new XFont("Arial", 12);
            // PDFsharp coordinates are top-down here. The Name line at y 102 runs from x 120 to
            // 320, just under and to the right of the label baseline at y 100.
            g.DrawString("Name:", f, XBrushes.Black, 72, 100);
            g.DrawLine(XPens.Black, 120, 102, 320, 102);
            g.DrawString("Straße:", f, XBrushes.Black, 72, 200);
            // A frame from x 130 to 330 and y 186 to 206, on the row of the Straße label.
            g.DrawRectangle(XPens.Black, 130, 186, 200, 20);
            // A 10 pt square at 72, 290 with text just to its right stands for a check box.
            g.DrawRectangle(XPens.Black, 72, 290, 10, 10);
            g.DrawString("Einverstanden", f, XBrushes.Black, 88, 300);
            // The underscores after "Ort:" form the gap after the label.
            g.DrawString("Ort: ____________", f, XBrushes.Black, 72, 400);
            // A line under text is an underline, not a field.
            g.DrawString("Wichtig", f, XBrushes.Black, 72, 500);
            g.DrawLine(XPens.Black, 72, 501, 300, 501);
        });

        var fields = FormDetect.Detect(pdf, null);

        var byName = fields.ToDictionary(x => x.Name);
        // Four fields: the underlined "Wichtig" gives none.
        Assert.Equal(4, fields.Count);
        Assert.Equal(("Linie", FieldKind.Text), (byName["Name"].Source, byName["Name"].Kind));
        Assert.Equal(("Kasten", FieldKind.Text), (byName["Straße"].Source, byName["Straße"].Kind));
        Assert.Equal(("Kästchen", FieldKind.Check), (byName["Einverstanden"].Source, byName["Einverstanden"].Kind));
        Assert.Equal("Lücke nach Beschriftung", byName["Ort"].Source);
        // The box lies inside the drawn rectangle (page space: 842 − 206 … 842 − 186).
        var box = byName["Straße"].Box;
        // The frame's bottom at 206 maps to 842 − 206 = 636 and its top at 186 to 656; the
        // detected box may lie up to 2 pt inside the frame.
        Assert.InRange(box.B, TestPdf.H - 206, TestPdf.H - 206 + 2);
        Assert.InRange(box.T, TestPdf.H - 186 - 2, TestPdf.H - 186);
    }
}
