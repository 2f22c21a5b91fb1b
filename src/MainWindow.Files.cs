/*
 * Handles the header buttons of the main window: open, save, save as, exit, undo/redo and zoom.
 * Saving goes through SaveAsync, where a null path means "save as": it asks for a target, using a
 * native picker on Windows and otherwise a dialog followed by the save picker. It then either
 * hands off to the PDF/A writer or writes the current bytes through a temporary file,
 * password-protected if one is pending. Undo and Redo move whole byte arrays between the _undo and
 * _redo stacks and reload at the current page.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Norsavio.Core;

namespace Norsavio;

public partial class MainWindow
{
    private async Task<string?> PickSave(string title, string name)
    {
        // The counter goes up before the await and comes down in finally, so it is restored when
        // the picker throws or is cancelled.
        _pickerOpen++;
        try
        {
            var f = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                Title = L.T(title), SuggestedFileName = name, DefaultExtension = "pdf",
                FileTypeChoices = new[] { PdfType }, ShowOverwritePrompt = true,
            });
            // A cancelled picker, or a chosen item without a local path, gives null, which every
            // caller here treats as cancel.
            return f?.TryGetLocalPath();
        }
        finally { _pickerOpen--; }
    }

    // ---------------- Header actions ----------------

    private async void Open_Click(object? s, RoutedEventArgs e)
    {
        foreach (var p in await PickFiles("PDF öffnen", true, PdfType)) await OpenFile(p);
    }
    /// <summary>
    /// While no file has a path yet, _path is null and this behaves like Save As.
    /// </summary>
    private async void Save_Click(object? s, RoutedEventArgs e) => await SaveAsync(_path);
    private async void SaveAs_Click(object? s, RoutedEventArgs e) => await SaveAsync(null);

    private async Task<bool> SaveAsync(string? path)
    {
        if (_bytes is null) return false;
        var pdfA = false;
        if (path is null)
        {
            // The suggested name is the current file's name, then the name in _suggested, then a
            // fixed default.
            string b = _path != null ? System.IO.Path.GetFileName(_path) : (_suggested != null ? System.IO.Path.GetFileName(_suggested) : "Dokument.pdf");
            if (OperatingSystem.IsWindows())
            {
                HangTrace.Step("Speichern unter: Dateiauswahl offen");
                (path, pdfA) = await PickSavePdfOrPdfA(b);
                HangTrace.Step("Speichern unter: Dateiauswahl zurück" + (path == null ? " (abgebrochen)" : ""));
                if (path is null) return false;
            }
            else
            {
                var r = await SaveAsDialog.Show(this, b);
                if (r is null) return false;
                (path, pdfA) = (r.Value.Name, r.Value.PdfA);
                // The picker's result replaces the name from the dialog, while the PdfA choice
                // from the dialog is kept.
                path = await PickSave("Speichern unter", r.Value.Name);
                if (path is null) return false;
            }
        }
        if (pdfA) return await SavePdfAFile(path, setAsCurrent: true);
        try
        {
            // Only the written copy is encrypted; _bytes stays plain, so editing continues on the
            // unprotected document.
            var outBytes = _protectPw is null ? _bytes : PdfOps.Protect(_bytes, _protectPw, null);
            var tmp = path + ".norsavio-tmp";
            HangTrace.Step("Speichern: schreibe Datei");
            await File.WriteAllBytesAsync(tmp, outBytes);
            // The move overwrites the target only after the full write succeeded, so a failed
            // write leaves an existing file unchanged.
            File.Move(tmp, path, true);
            HangTrace.Step("Speichern: Datei geschrieben");
            // On an exception these fields stay as they were, and the catch reports the error and
            // returns false.
            _path = path; _dirty = false; UpdateTitle();
            HangTrace.Step("Speichern: Titel/Tabs aktualisiert");
            Info("Gespeichert: " + path + (_protectPw != null ? " (kennwortgeschützt)" : ""));
            HangTrace.Step("Speichern: fertig");
            return true;
        }
        catch (Exception ex) { await Error(ex); return false; }
    }

    private void Exit_Click(object? s, RoutedEventArgs e) => Close();
    private void Undo_Click(object? s, RoutedEventArgs e)
    {
        if (_undo.Count == 0 || _bytes is null) return;
        // The bytes being replaced go onto the redo stack, so Redo restores exactly this state.
        _redo.Add(_bytes);
        var p = _undo[^1]; _undo.RemoveAt(_undo.Count - 1);
        _dirty = true;
        Load(p, resetZoom: false, keepPage: CurrentPage());
        LoadForm(null);
        Info("Rückgängig gemacht");
    }
    private void Redo_Click(object? s, RoutedEventArgs e)
    {
        if (_redo.Count == 0 || _bytes is null) return;
        _undo.Add(_bytes);
        var p = _redo[^1]; _redo.RemoveAt(_redo.Count - 1);
        _dirty = true;
        Load(p, resetZoom: false, keepPage: CurrentPage());
        LoadForm(null);
        Info("Wiederholt");
    }
    /// <summary>
    /// The factor 1.2 is symmetric: 1.0 becomes 1.2 on zoom in and 1.0 again on zoom out.
    /// </summary>
    private void ZoomIn_Click(object? s, RoutedEventArgs e)  { UserZoom(); SetZoom(_zoom * 1.2); }
    private void ZoomOut_Click(object? s, RoutedEventArgs e) { UserZoom(); SetZoom(_zoom / 1.2); }
    private void FitWidth_Click(object? s, RoutedEventArgs e) { UserZoom(); FitWidth(); }
}
