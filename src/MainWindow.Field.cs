/*
 * Keeps several open PDFs as tabs by copying the window's live fields into a DocState and back.
 * SaveCur writes the active tab's document, editing, view, search and form state into its
 * DocState. Restore loads a DocState into the fields and shows it again, so every switch must call
 * SaveCur before Restore. BeginNewTab, CloseTab and DropFailedTab add or remove entries in _docs
 * and choose the tab that becomes active, falling back to ClearView when no tab remains. Closing
 * and quitting ask about unsaved changes and save through the active tab. ExternalOpen waits until
 * the window is idle before it opens handed-over files.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Threading;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Core = Norsavio.Core;

namespace Norsavio;

public partial class MainWindow
{
    // ---- Dokumenttabs (mehrere PDFs nebeneinander) ----

    static long UndoCap => long.TryParse(Environment.GetEnvironmentVariable("NORSAVIO_UNDO_MB"), out long mb) && mb > 0 ? mb * 1024 * 1024 : 512L * 1024 * 1024;

    void SaveCur()
    {
        var d = _cur;
        if (d == null) return;
        d.Bytes = _bytes; d.Path = _path; d.ProtectPw = _protectPw; d.Suggested = _suggested; d.Dirty = _dirty;
        d.Undo = _undo; d.Redo = _redo; d.PendingRedact = _pendingRedact; d.Zoom = _zoom; d.ZoomMode = _zoomMode;
        // The page is only read while pages are laid out; otherwise the last stored page is kept.
        d.Offset = Viewer.Offset; d.Page = _pages.Count > 0 ? CurrentPage() : d.Page; d.HasView = true;
        d.Hits2 = _hits2; d.HitIdx = _hitIdx; d.SearchTag = SearchBox.Tag as string; d.SearchText = SearchBox.Text;
        // Form values are captured by calling each getter now, keyed by field name; null when the
        // document shows no fields.
        d.FormValues = _fieldGetters.Count > 0 ? _fieldGetters.ToDictionary(k => k.Key, k => k.Value()) : null;
        d.FormPaneVisible = FormPane.IsVisible;
        d.Status = Status.Text;
    }
    void Restore(DocState d)
    {
        _cur = d; _bytes = d.Bytes; _path = d.Path; _protectPw = d.ProtectPw; _suggested = d.Suggested; _dirty = d.Dirty;
        _undo = d.Undo; _redo = d.Redo; _pendingRedact = d.PendingRedact;
        _hits2 = d.Hits2; _hitIdx = d.HitIdx; SearchBox.Text = d.SearchText ?? ""; SearchBox.Tag = d.SearchTag;
        _zoom = d.Zoom; _zoomMode = d.ZoomMode;
        // Drag selection and tooltip state refer to the previous tab's pages and would be wrong
        // here.
        _dragFrom = -1; _dragSel = [];
        _tipPage = null;
        // A state without bytes shows the empty view instead; ClearView also sets _cur to null.
        if (d.Bytes == null) { ClearView(); return; }
        // The second argument is true only for a tab that has never been shown.
        Load(d.Bytes, !d.HasView);
        // Form values are put back after Load, which rebuilds the fields.
        LoadForm(d.FormValues);
        if (d.HasView)
        {
            // The form pane returns only if it was open and the reloaded document still has
            // fields.
            FormPane.IsVisible = d.FormPaneVisible && _fields.Count > 0; var off = d.Offset; int page = d.Page;
            // so wie beim frischen Laden: nach dem Layout an die gemerkte Stelle scrollen
            Dispatcher.UIThread.Post(() => { if (_singlePage && _pages.Count > 0) ScrollToPage(Math.Clamp(page, 0, _pages.Count - 1)); else { Viewer.Offset = off; RenderVisible(); } }, DispatcherPriority.Background);
        }
        UpdateRedactButton(); UpdateTitle();
        // Without a stored status line, falls back to the name and page count, for example "Brief
        // – 3 Seiten".
        Info(d.Status ?? $"{d.Name} – {_eng?.PageCount} Seiten");   // auch die gemerkte Statuszeile (z. B. „Suche: …“) wiederherstellen wenn vorhanden
        ResetAiConversation();                         // der Chat gilt immer nur für ein Dokument
    }
    void BeginNewTab()
    {
        SaveCur();
        // The new tab inherits the current zoom, but its zoom mode comes from _fitMode rather than
        // _zoomMode.
        var d = new DocState { Zoom = _zoom, ZoomMode = _fitMode };
        _docs.Add(d); _cur = d; ResetAiConversation();                   // jedes Dokument hat seinen eigenen Verlauf
        // Editing and search state start from the new DocState's own initial values instead of the
        // previous tab's.
        _undo = d.Undo; _redo = d.Redo; _pendingRedact = d.PendingRedact;
        _hits2 = d.Hits2; _hitIdx = -1; SearchBox.Tag = null; SearchBox.Text = "";
        _path = null; _protectPw = null; _suggested = null; _dirty = false;
        _dragFrom = -1; _dragSel = [];
        _tipPage = null;
        UpdateRedactButton();
    }
    /// <summary>
    /// Removes a tab whose load failed; if it was active, returns to back when still open,
    /// otherwise to the last tab, otherwise to the empty view.
    /// </summary>
    void DropFailedTab(DocState d, DocState? back)
    {
        _docs.Remove(d);
        if (ReferenceEquals(_cur, d))
        {
            _cur = null;
            if (back != null && _docs.Contains(back)) Restore(back);
            else if (_docs.Count > 0) Restore(_docs[^1]);
            else ClearView();
        }
        RefreshTabs();
    }
    void SwitchTo(DocState d)
    {
        // Re-selecting the active tab or a tab no longer in _docs does nothing; while _busy is set
        // the switch is refused with a message.
        if (ReferenceEquals(d, _cur) || !_docs.Contains(d)) return;
        if (_busy) { Info("Bitte warten, es läuft noch eine Aufgabe …"); return; }
        // SaveCur must run before Restore, because Restore overwrites the live fields that hold
        // the active tab's unsaved state.
        SaveCur(); Restore(d); TrimUndo();   // ältere Stände anderer Tabs zuschneiden, sobald ein Tab aktiv wird
    }
    void CycleTab(int dir)
    {
        if (_docs.Count < 2 || _cur == null) return;
        // Adding Count before the modulo keeps backward cycling non-negative: with 3 tabs at index
        // 0 and dir -1, (0 - 1 + 3) % 3 = 2 wraps to the last tab.
        int i = _docs.IndexOf(_cur); SwitchTo(_docs[(i + dir + _docs.Count) % _docs.Count]);
    }
    void ClearView()
    {
        _cur = null;
        _eng?.Dispose(); _eng = null; _bytes = null; UpdateStartPane(); _path = null; _protectPw = null; _dirty = false; _suggested = null;
        _undo = []; _redo = []; _pendingRedact = []; _hits2 = []; _hitIdx = -1; _annotCache.Clear(); _selAnnot = null;
        _blockCache.Clear(); _hoverBlock = null; _tipPage = null;
        SearchBox.Tag = null; SearchBox.Text = "";
        // _suppressThumbNav is set around clearing the thumbnails so that the resulting selection
        // change does not trigger page navigation.
        Pages.Children.Clear(); _pages.Clear(); _suppressThumbNav = true; Thumbs.Items.Clear(); _suppressThumbNav = false; FormFields.Children.Clear(); _fieldGetters.Clear(); _fields.Clear(); FormPane.IsVisible = false; StartPane.IsVisible = true; ResetAiConversation();
        UpdateRedactButton(); Title = "Norsavio"; UpdatePageUi(); RefreshTabs(); UpdateAiUi();
    }
    /// <summary>
    /// The active tab's stacks come from the live fields and are flagged true. The cap is
    /// NORSAVIO_UNDO_MB in megabytes if positive, else 512 MB; "256" gives 268435456 bytes.
    /// </summary>
    void TrimUndo() => Core.UndoBudget.Trim(_docs.Select(d => ReferenceEquals(d, _cur) ? new Core.UndoBudget.Doc(_undo, _redo, true) : new Core.UndoBudget.Doc(d.Undo, d.Redo, false)).ToList(), UndoCap);
    async Task<bool> CloseTab(DocState d)
    {
        if (!_docs.Contains(d)) return false;
        if (_busy) { Info("Bitte warten, es läuft noch eine Aufgabe …"); return false; }   // wie beim Tab-Wechsel: kein Schließen mitten im Speichern
        SaveCur();                       // sichert den Live-Stand des aktuellen Tabs
        if (d.Dirty)
        {
            if (!ReferenceEquals(d, _cur)) SwitchTo(d);              // das PDF muss offen sein, um speichern zu können
            int r = await UnsavedDialog.AskTab(this, d.Name); // Name, damit bei mehreren offenen Tabs klar ist, welcher gemeint ist
            if (r < 0) return false;
            // Result below zero cancels, 0 saves the now active document and records the saved
            // state, and any other result closes without saving.
            if (r == 0) { if (!await SaveAsync(_path)) return false; SaveCur(); }
        }
        string name = d.Name; int i = _docs.IndexOf(d);
        _docs.Remove(d);
        if (ReferenceEquals(d, _cur))
        {
            _cur = null;
            // The tab that moved into the closed slot becomes active, or the new last one: closing
            // index 2 of 3 leaves 2 tabs, and Math.Min(2, 1) picks index 1.
            if (_docs.Count > 0) Restore(_docs[Math.Min(i, _docs.Count - 1)]);
            else ClearView();
        }
        // Clearing the closed state's bytes and stacks releases that memory even while something
        // still holds d.
        d.Bytes = null; d.Undo = []; d.Redo = [];   // Byte-Kopie und Rückgängig-Stände freigeben
        RefreshTabs();
        Info(_docs.Count == 0 ? (MacLayout ? name + " geschlossen – PDF öffnen (⌘O) oder Dateien hierher ziehen." : name + " geschlossen – PDF öffnen (Strg+O) oder Dateien hierher ziehen.") : name + " geschlossen");
        return true;
    }
    /// <summary>Vor „Alle schließen / Beenden“: einmal fragen, alle geänderten Dokumente am Stück sichern lassen.</summary>
    async Task<bool> ConfirmDiscardAll()
    {
        SaveCur();
        // Dirty states without bytes are skipped, since there is nothing to save.
        var dirty = _docs.Where(d => d.Dirty && d.Bytes != null).ToList();
        if (dirty.Count == 0) return true;
        int r = await UnsavedDialog.AskAll(this, dirty.Select(d => d.Name).ToList());
        if (r < 0) return false;
        if (r == 1) return true;                       // alles verwerfen
        // Each dirty document is made active in turn and saved; the first failed save stops the
        // loop and returns false, leaving the rest unsaved.
        foreach (var d in dirty) { SwitchTo(d); if (!await SaveAsync(_path)) return false; SaveCur(); }
        return true;
    }
    // Wenn die Übergabe während eines laufenden Vorgangs, eines offenen Dateidialogs oder
    // eines anderen Fensters eintrifft, wird gewartet – bis zu 5 Minuten (600 × 500 ms) –
    // und danach werden die übergebenen Dateien geöffnet.
    public async Task ExternalOpen(string[] files)
    {
        BringToFront();
        for (int k = 0; k < 600 && (_busy || _pickerOpen > 0 || OwnedWindows.Count > 0); k++)
            await Task.Delay(500);
        // Paths that do not exist are skipped.
        foreach (var f in files.Where(File.Exists)) await OpenAny(f);
    }
    void BringToFront()
    {
        try
        {
            // Uses the state recorded in InitTabs before minimizing, or Normal if that recorded
            // state is itself Minimized.
            if (WindowState == WindowState.Minimized) WindowState = _lastShownState == WindowState.Minimized ? WindowState.Normal : _lastShownState;
            if (!IsVisible) Show();
            Activate();
            // Setting Topmost and clearing it again raises the window above others without keeping
            // it on top; any exception while raising is ignored so the files are still opened.
            Topmost = true; Topmost = false;
        }
        catch { }
    }
    async Task OpenAny(string f)
    {
        // Only the .pdf extension, in any letter case, goes to OpenFile; every other file is
        // passed to OpenDropped as a one-element array.
        if (f.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)) await OpenFile(f);
        else await OpenDropped([f]);
    }
}
