/*
 * Adds, orders and deletes PDF form fields through FormBuilder and places a signature image into a
 * signature field. Field edits ask the user in a dialog, build new PDF bytes from _bytes and pass
 * them to Commit with a status text and page, then reload the form palette where fields changed.
 * Exceptions from the builder are shown with Error. TrySignIntoField works on a copy and hands the
 * signed bytes out through its out parameter without changing _bytes.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using System;
using System.IO;
using System.Linq;
using Norsavio.Core;
namespace Norsavio;

public partial class MainWindow : Window
{
    /// <summary>
    /// The box is in PDF coordinates with y growing upward; clicked marks a single click, where
    /// only the box's top-left corner is used, rather than a dragged rectangle.
    /// </summary>
    async void FieldCreate(PageView pv, Rect box, bool clicked)
    {
        if (_bytes == null) return;
        // Existing names are read first so that an empty name can be made unique.
        var existing = FormBuilder.FieldNames(_bytes);
        string[] kinds = ["Textfeld", "Kontrollkästchen", "Optionsfeld", "Listenfeld", "Auswahlliste (Dropdown)", "Unterschriftsfeld"];
        var v = await Dialogs.Form(this, "Formularfeld hinzufügen", "Optionsfelder mit gleichem Namen bilden eine Gruppe – davon ist immer genau eines gewählt. Für Listen die Einträge mit ; trennen.",
            new Dialogs.Field("kind", "Art", _lastFieldKind, Dialogs.FieldKind.Choice, kinds),
            new Dialogs.Field("name", "Name (bei Optionsfeld: Gruppe)", "", Dialogs.FieldKind.Text),
            new Dialogs.Field("opts", "Einträge (Liste) bzw. Wert (Optionsfeld)", "", Dialogs.FieldKind.Text),
            new Dialogs.Field("def", "Vorgabe (Text/gewählter Eintrag)", "", Dialogs.FieldKind.Text),
            new Dialogs.Field("tip", "Hinweis (Tooltip)", "", Dialogs.FieldKind.Text),
            new Dialogs.Field("req", "Pflichtfeld", "0", Dialogs.FieldKind.Check),
            new Dialogs.Field("multi", "Mehrzeilig (Textfeld)", "0", Dialogs.FieldKind.Check),
            new Dialogs.Field("sel", "Vorausgewählt (Kontrollkästchen/Optionsfeld)", "0", Dialogs.FieldKind.Check));
        if (v == null) return;
        // The chosen kind becomes the preselected kind the next time the dialog opens.
        _lastFieldKind = v["kind"];
        var kind = v["kind"] switch { "Kontrollkästchen" => FieldKind.Check, "Optionsfeld" => FieldKind.Radio, "Listenfeld" => FieldKind.List,
            "Auswahlliste (Dropdown)" => FieldKind.Combo, "Unterschriftsfeld" => FieldKind.Signature, _ => FieldKind.Text };
        var name = v["name"].Trim();
        // An empty name takes the kind's default name; if that name is taken, the first free
        // number is appended, so with "Textfeld" existing the field becomes "Textfeld1", or
        // "Textfeld2" if that is taken too.
        if (name.Length == 0)
            name = kind switch { FieldKind.Check => "Kontrollkästchen", FieldKind.Radio => "Gruppe", FieldKind.List => "Liste", FieldKind.Combo => "Auswahl", FieldKind.Signature => "Unterschrift", _ => "Textfeld" }
                is var b1 && existing.Contains(b1) ? (Enumerable.Range(1, 9999).Select(n => b1 + n).First(n => !existing.Contains(n))) : b1;
        if (clicked)
        {
            var (w, h) = kind switch { FieldKind.Check or FieldKind.Radio => (14, 14), FieldKind.List => (150, 60), FieldKind.Signature => (200, 50), FieldKind.Text when v["multi"] == "1" => (220, 60), _ => (160, 20) };
            // The field extends right and downward from the click: a text field clicked at (100,
            // 700) gets the box (100, 680)–(260, 700).
            box = new Rect(box.L, box.T - h, box.L + w, box.T);   // ab Klickpunkt
        }
        else if (kind == FieldKind.Check || kind == FieldKind.Radio)
        {
            // A dragged checkbox or radio button is made square using the shorter side, anchored
            // at the top-left; a 30 × 20 drag becomes 20 × 20.
            var s = Math.Min(box.R - box.L, box.T - box.B);
            box = new Rect(box.L, box.T - s, box.L + s, box.T);
        }
        // Entries are split at ';', trimmed, and empty entries dropped, so "Rot; ; Blau" gives two
        // entries.
        var opts = v["opts"].Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if ((kind == FieldKind.List || kind == FieldKind.Combo) && opts.Length == 0)
        { await Dialogs.Message(this, "Formularfeld", "Bitte Einträge angeben, z. B. „Rot; Grün; Blau“."); return; }
        // Optionsfelder mit gleichem Namen bilden eine Gruppe – jedes braucht einen eigenen Export-Namen
        string onValue = kind == FieldKind.Radio
            ? opts.FirstOrDefault() ?? "Option" + (FormBuilder.Widgets(_bytes!, pv.Index).Count(w => w.Name == name) + 1)
            : "Ja";
        try
        {
            // A radio's on-value is its first entry, or "Option" plus one more than the widgets of
            // that name on this page. When preselected, a radio gets that value and a checkbox
            // "1"; otherwise the default text is used.
            var spec = new FieldSpec(kind, name, pv.Index, box, opts, v["sel"] == "1" ? (kind == FieldKind.Radio ? onValue : "1") : v["def"], v["multi"] == "1", v["req"] == "1", onValue, 0, v["tip"]);
            Commit(FormBuilder.Add(_bytes, spec), v["kind"] + " „" + name + "“ hinzugefügt – weitere Felder aufziehen oder klicken; Tab-Reihenfolge im Menü Formular", pv.Index);
            LoadForm();   // das neue Feld in der Palette anzeigen
        }
        catch (Exception ex) { await Error(ex); }
    }

    /// <summary>
    /// Checks the field-tool toggle and routes through the generic Tool_Click as if the toggle
    /// itself had been clicked.
    /// </summary>
    void FieldTool_Click(object? s, RoutedEventArgs e) { TField.IsChecked = true; Tool_Click(TField, e); }

    async void TabOrder_Click(object? s, RoutedEventArgs e)
    {
        if (_bytes == null) return;
        // Tab order is edited only for the page currently in view; page + 1 in the messages is the
        // one-based page number.
        int page = CurrentPage();
        var widgets = FormBuilder.Widgets(_bytes, page);
        if (widgets.Count == 0) { await Dialogs.Message(this, "Tab-Reihenfolge", $"Auf Seite {page + 1} gibt es keine Formularfelder."); return; }
        var order = await TabOrderDialog.Show(this, widgets, page);
        if (order == null) return;
        try { Commit(FormBuilder.SetTabOrder(_bytes, page, order), $"Tab-Reihenfolge für Seite {page + 1} gespeichert", page); }
        catch (Exception ex) { await Error(ex); }
    }

    async void DeleteField_Click(object? s, RoutedEventArgs e)
    {
        if (_bytes == null) return;
        // Names are sorted so the alphabetically first one is preselected.
        var names = FormBuilder.FieldNames(_bytes).OrderBy(x => x).ToArray();
        if (names.Length == 0) { await Dialogs.Message(this, "Feld löschen", "Das Dokument hat keine Formularfelder."); return; }
        var v = await Dialogs.Form(this, "Feld löschen", null, new Dialogs.Field("n", "Feld", names[0], Dialogs.FieldKind.Choice, names));
        if (v == null) return;
        try { Commit(FormBuilder.Remove(_bytes, v["n"]), "Feld „" + v["n"] + "“ gelöscht", CurrentPage()); LoadForm(); }
        catch (Exception ex) { await Error(ex); }
    }

    bool TrySignIntoField(PageView pv, Avalonia.Point p, byte[] sig, out byte[]? result)
    {
        result = null;
        var (x, y) = ToPdf(pv, p);
        // The point is hit-tested in PDF coordinates against the page's widgets, taking the first
        // of kind "Sig" whose box contains it.
        var w = FormBuilder.Widgets(_bytes!, pv.Index).FirstOrDefault(q => q.Kind == "Sig" && q.Box.ContainsPoint(x, y));
        if (w == null) return false;
        // The image is decoded only to read its pixel size for the aspect ratio.
        using var bmp = new Avalonia.Media.Imaging.Bitmap(new MemoryStream(sig));
        double ar = (double)bmp.PixelSize.Width / bmp.PixelSize.Height;
        double availW = w.Box.R - w.Box.L - 6, availH = w.Box.T - w.Box.B - 6;
        double w2 = Math.Min(availW, availH * ar), h2 = w2 / ar;
        // The image keeps its aspect ratio inside the box minus a 3-unit margin and is centered.
        // For a 200 × 50 box and a 400 × 100 image, the space is 194 × 44 and the ratio 4, giving
        // 176 × 44, shifted 9 units right.
        double left = w.Box.L + 3 + (availW - w2) / 2, bottom = w.Box.B + 3 + (availH - h2) / 2;
        using var eng = new PdfEngine(_bytes!);
        // The three points are the image's bottom-left, bottom-right and top-left corners on the
        // page.
        eng.InsertImage(pv.Index, sig, (left, bottom), (left + w2, bottom), (left, bottom + h2));
        result = eng.SaveCopy();
        return true;
    }
}
