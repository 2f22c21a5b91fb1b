/*
 * Builds the ESt-Belege tool dialog, where receipts are split, rotated, sorted and compressed
 * toward the ELSTER size limits, and lets the user settle unclear sorting cases.
 * WinOpenElsterDialog rebuilds the whole dialog body from the shared _est* fields on every call.
 * Each state change mutates those fields first and then calls it again: a relayout checkbox,
 * removing a file, a review decision or an undo. Review cards from BuildEstReviewCard pass the
 * user's choice to EstPipeline.ApplyUserDecision. UndoLastEstRun deletes the files recorded by the
 * last run, and the footer action hands control to RunEstWorkflow.
 */
using System.Diagnostics.CodeAnalysis;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Norsavio.Auth;
using Norsavio.Core;
using Norsavio.Core.EstSort;

namespace Norsavio;

public partial class MainWindow
{
    // === ELSTER limits dialog ===
    private void WinOpenElsterDialog()
    {
        // Users without Pro get the info prompt and no dialog. Estimates are refreshed before the
        // limits below are computed. The review anchor is cleared so that it can only point at a
        // section this build creates.
        if (!IsMkPro) { RequireMkProOrInfo(); return; }
        RefreshEstEstimates();
        _estReviewAnchor = null;
        // The list is seeded only when it is empty. It first uses the open document's bytes, named
        // from the path, then the suggested name, then "Beleg.pdf". Otherwise, in ShotMode, it
        // uses the loaded docs that have bytes, and it falls back to demo entries if the list is
        // still empty.
        if (_estFiles.Count == 0)
        {
            if (_bytes != null) AddEstBytes(System.IO.Path.GetFileName(_path ?? _suggested ?? "Beleg.pdf"), _path, _bytes);
            else if (ShotMode && _docs.Count > 0)
                foreach (var d in _docs.Where(d => d.Bytes != null)) AddEstBytes(d.Name, d.Path, d.Bytes!);
            if (_estFiles.Count == 0 && ShotMode) AddEstDemo();
        }
        var b = new StackPanel { Spacing = 12, Margin = new Thickness(22, 15, 22, 17) };
        // AI counts as on only while sending is allowed, as in PrepareEstItems.
        var aiAllowed = MkAiAutoEnable.AllowsSend();
        // kiAn picks the amber AI hint box and the AI variant of the dialog description.
        var kiAn = _estAi && aiAllowed;
        b.Children.Add(kiAn
            ? HintBox("wand-sparkles", L.T("Trennen, Regeln und Komprimieren laufen lokal. Die KI ist eingeschaltet: Bei Belegen, die die Regeln nicht sicher zuordnen, geht ein Textauszug an den KI-Anbieter der Kanzlei – Namen, IBAN und Nummern als Platzhalter."), "#b45309")
            : HintBox("lock", L.T("Läuft vollständig lokal auf diesem Rechner. Die Belege werden nicht hochgeladen."), "#047857"));
        // The notice of the last step (no files, open decisions, saved) is shown under the hint.
        if (_estNotice != null)
            b.Children.Add(HintBox(_estNoticeKind == "ok" ? "check" : "help", _estNotice, _estNoticeKind == "ok" ? "#047857" : "#b45309"));
        var options = new WrapPanel { Margin = new Thickness(0, 0, 0, 2) };
        // Local helper that creates a checkbox, writes each change back through set and appends
        // the box to options. With relayout the whole dialog is rebuilt after the change, so
        // dependent parts appear or change, such as the limits section for Komprimieren or the AI
        // texts for KI. The other options only store their value.
        CheckBox Check(string label, bool value, Action<bool> set, bool relayout = false)
        {
            var cb = new CheckBox { Content = label, IsChecked = value };
            cb.IsCheckedChanged += (_, _) =>
            {
                set(cb.IsChecked == true);
                if (relayout) WinOpenElsterDialog();
            };
            options.Children.Add(cb);
            return cb;
        }
        Check("Trennen", _estSplit, v => _estSplit = v);
        Check("Kopfstehende Seiten drehen", _estDrehen, v => _estDrehen = v);
        Check("Sortieren", _estSort, v => _estSort = v);
        Check("Komprimieren", _estCompress, v => _estCompress = v, relayout: true);
        // The AI box shows as checked only when _estAi and send permission both hold, and it is
        // disabled without permission. A stored _estAi of true can therefore be displayed
        // unchecked.
        var cb = Check("KI verwenden", _estAi && aiAllowed, v => _estAi = v, relayout: true);
        cb.IsEnabled = aiAllowed;
        ToolTip.SetTip(cb, aiAllowed
            ? "Unklare Belege werden zusätzlich vom KI-Anbieter der Kanzlei zugeordnet – Text vorher pseudonymisiert."
            : "KI-Versand ist nicht freigegeben (KI aus oder keine Zustimmung).");
        b.Children.Add(Txt(
            aiAllowed
                ? (_estAi
                    ? L.T("An: Belege, die die Regeln nicht sicher zuordnen, prüft zusätzlich die KI der Kanzlei – Text vorher pseudonymisiert.")
                    : L.T("Aus: es geht nichts an einen KI-Anbieter, die Zuordnung läuft rein nach Regeln."))
                : L.T("KI ist nicht freigegeben – die Zuordnung läuft rein nach Regeln."),
            10.5, muted: true));
        b.Children.Add(options);
        // The limits section exists only while compression is on.
        if (_estCompress)
        {
            b.Children.Add(Section(L.T("ELSTER-Grenzen")));
            var totalBefore = _estFiles.Sum(f => f.Size);
            var totalExpected = _estFiles.Sum(f => f.Estimate);
            // An empty file list yields 0 for the maxima, because Max on an empty sequence would
            // throw.
            var maxBefore = _estFiles.Count == 0 ? 0L : _estFiles.Max(f => f.Size);
            var maxExpected = _estFiles.Count == 0 ? 0L : _estFiles.Max(f => f.Estimate);
            var maxPageBefore = _estFiles.Count == 0 ? 0L : _estFiles.Max(f => f.MaxPage);
            // A file whose estimate equals its size keeps its MaxPage. Any other file is assumed
            // to end at most at 500_000 bytes per page, so MaxPage 800_000 with a smaller estimate
            // counts as 500_000.
            var maxPageExpected = _estFiles.Count == 0 ? 0L : _estFiles.Max(f => f.Estimate == f.Size ? f.MaxPage : Math.Min(f.MaxPage, 500_000L));
            // Once a run has produced results, the actual output sizes replace the estimates in
            // all three expected figures, and the cards label them "Ergebnis" instead of
            // "Erwartet".
            if (_estResults != null)
            {
                totalExpected = _estResults.Sum(r => r.Size);
                maxExpected = _estResults.Count == 0 ? 0L : _estResults.Max(r => r.Size);
                maxPageExpected = _estResults.Count == 0 ? 0L : _estResults.Max(r => r.After.MaxPage);
            }
            // Three cards side by side check the total against 20_000_000 bytes, the largest file
            // against 10_000_000 and the largest page against 500_000. Each card gets the before
            // value, the after value and its limit.
            var rules = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*,*"), ColumnSpacing = 9 };
            rules.Children.Add(LimitCard(L.T("Summe aller Belege"), string.Format(L.T("max. {0} gesamt"), EstBelege.FormatSize(20_000_000L)), EstBelege.FormatSize(totalBefore), EstBelege.FormatSize(totalExpected), _estResults != null ? L.T("Ergebnis") : L.T("Erwartet"), totalBefore, totalExpected, 20_000_000L, _estResults != null));
            var fileCard = LimitCard(L.T("Größte Einzeldatei"), string.Format(L.T("max. {0} je Datei"), EstBelege.FormatSize(10_000_000L)), EstBelege.FormatSize(maxBefore), EstBelege.FormatSize(maxExpected), _estResults != null ? L.T("Ergebnis") : L.T("Erwartet"), maxBefore, maxExpected, 10_000_000L, _estResults != null);
            Grid.SetColumn(fileCard, 1);
            rules.Children.Add(fileCard);
            var pageCard = LimitCard(L.T("Größte Einzelseite"), string.Format(L.T("max. {0} je Seite"), EstBelege.FormatSize(500_000L)), EstBelege.FormatSize(maxPageBefore), EstBelege.FormatSize(maxPageExpected), _estResults != null ? L.T("Ergebnis") : L.T("Erwartet"), maxPageBefore, maxPageExpected, 500_000L, _estResults != null);
            Grid.SetColumn(pageCard, 2);
            rules.Children.Add(pageCard);
            b.Children.Add(rules);
        }
        // Material-style file table with status pills
        b.Children.Add(Section(L.T("Belege")));
        // The seven columns are name, pages, current size, arrow, after size, target pill and
        // remove button.
        var table = new Grid { ColumnDefinitions = new ColumnDefinitions("*,52,76,20,76,94,30") };
        // i = -1 is the header row. Each pass adds an auto-height row, and r captures that row's
        // index for Cell.
        for (var i = -1; i < _estFiles.Count; i++)
        {
            var r = table.RowDefinitions.Count;
            table.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            void Cell(Control content, int column, Thickness? margin = null)
            {
                if (margin is { } m) content.Margin = m;
                Grid.SetRow(content, r);
                Grid.SetColumn(content, column);
                table.Children.Add(content);
            }
            // The header gets a tint stripe and odd data rows a row stripe, so the data rows
            // alternate. Each stripe is added before the row's cells so it is drawn behind them.
            if (i < 0 || i % 2 == 1)
            {
                var stripe = new Border { Classes = { i < 0 ? "pfmocktint" : "pfmockrow" } };
                Grid.SetRow(stripe, r); Grid.SetColumnSpan(stripe, 7);
                table.Children.Add(stripe);
            }
            if (i < 0)
            {
                Cell(Txt(L.T("Datei"), 10.5, muted: true), 0);
                Cell(Txt(L.T("Seiten"), 10.5, muted: true), 1);
                Cell(Txt(L.T("Aktuell"), 10.5, muted: true), 2);
                Cell(Txt("", 10.5, muted: true), 3);
                Cell(Txt(_estResults != null ? L.T("Nachher") : L.T("Erwartet"), 10.5, muted: true), 4);
                Cell(Txt(L.T("Ziel"), 10.5, muted: true), 5);
                continue;
            }
            var f = _estFiles[i];
            var nameCell = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 7 };
            // Ok == false marks a file in amber; null, meaning not yet known, stays neutral.
            nameCell.Children.Add(LIcon("file-text", 14, 1.7, f.Ok == false ? "#B45309" : "#6B7280"));
            var nameText = Txt(f.Name, 11.5);
            nameText.TextTrimming = TextTrimming.CharacterEllipsis; nameText.TextWrapping = TextWrapping.NoWrap;
            nameCell.Children.Add(nameText);
            Cell(nameCell, 0);
            Cell(Txt(f.Pages + " " + L.T("S."), 11.5, muted: true), 1);
            Cell(Txt(EstBelege.FormatSize(f.Size), 11.5, bold: f.Ok == false, color: f.Ok == false ? "#B45309" : null), 2);
            Cell(Txt("→", 12, muted: true), 3);
            Cell(Txt(EstBelege.FormatSize(f.AfterSize > 0 ? f.AfterSize : f.Estimate), 11.5, color: "#15803D"), 4);
            // A positive after-size from a finished run takes precedence over the estimate.
            var estimate = f.AfterSize > 0 ? f.AfterSize : f.Estimate;
            var known = f.Ok.HasValue;
            // EstStatus judges the file against the 10_000_000-byte per-file limit. known tells it
            // whether Ok has been set.
            var st = EstStatus(f.Size, estimate, 10_000_000L, known);
            // Whether Ok is known or not, a largest page above 500_000 bytes replaces the
            // file-level pill with "wird angepasst".
            if (!known && f.MaxPage > 500_000L && Math.Min(f.MaxPage, 500_000L) <= 500_000L)
                st = (L.T("wird angepasst"), "#FEF3C7", "#B45309");
            if (known && f.MaxPage > 500_000L)
                st = (L.T("wird angepasst"), "#FEF3C7", "#B45309");
            Cell(Pill(st.Text, st.Bg, st.Fg, 9.5), 5);
            var rm = new Button { Classes = { "pficon" }, Content = LIcon("x", 13) };
            ToolTip.SetTip(rm, L.T("Beleg entfernen"));
            // Removing a file invalidates the last run by clearing the undo list, the results and
            // the review items. The totals then fall back to estimates and the undo button
            // disappears on rebuild.
            rm.Click += (_, _) => { _estFiles.Remove(f); _estLastWritten = new(); _estResults = null; _estItems = null; WinOpenElsterDialog(); };
            Cell(rm, 6);
        }
        b.Children.Add(new Border { Classes = { "pfmockpanel" }, Child = table });
        var totalBefore2 = _estFiles.Sum(f => f.Size);
        // Same source rule as the limits section: run results if present, otherwise the estimates.
        var totalExpectedF = _estResults != null ? _estResults.Sum(r => r.Size) : _estFiles.Sum(f => f.Estimate);
        var sum = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Margin = new Thickness(2, 2, 2, 0) };
        sum.Children.Add(Txt(string.Format(L.T("{0} Belege · {1} Seiten"), _estFiles.Count, _estFiles.Sum(f => f.Pages)), 11.5, muted: true));
        var summaryText = Txt(EstBelege.FormatSize(totalBefore2) + "  →  " + EstBelege.FormatSize(totalExpectedF), 12.5, bold: true);
        summaryText.HorizontalAlignment = HorizontalAlignment.Right; Grid.SetColumn(summaryText, 1);
        sum.Children.Add(summaryText);
        b.Children.Add(sum);
        // The undo button is offered only when the last run recorded written files.
        if (_estLastWritten.Count > 0)
        {
            var un = new Button { Content = string.Format(L.T("Letzten Lauf rückgängig ({0} Dateien)"), _estLastWritten.Count), Classes = { "pfbtn" }, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 0, 0, 6) };
            un.Click += async (_, _) => await UndoLastEstRun();
            b.Children.Add(un);
        }
        var add = new Button { Content = L.T("Dateien hinzufügen …"), Classes = { "pfbtn" }, HorizontalAlignment = HorizontalAlignment.Left };
        // The returned task is discarded on purpose, so the click handler does not wait for the
        // file picker.
        add.Click += (_, _) => _ = AddEstFiles();
        b.Children.Add(add);
        b.Children.Add(Txt(L.T("Belege können auch hierher gezogen werden."), 11, muted: true));
        EnableEstDrop(b);
        var ocr = new CheckBox { Content = new TextBlock { Text = L.T("Texterkennung für gescannte Seiten (OCR, Deutsch)"), TextWrapping = TextWrapping.Wrap }, IsChecked = _estOcr, Margin = new Thickness(1, 0, 0, 0) };
        // OCR only stores its value; nothing in the dialog depends on it, so there is no rebuild.
        ocr.IsCheckedChanged += (_, _) => _estOcr = ocr.IsChecked == true;
        b.Children.Add(ocr);
        b.Children.Add(Txt(L.T("Hinweis: Die Komprimierung läuft vollständig lokal. Nichts wird hochgeladen."), 11, muted: true));
        // The review section appears only after a run has produced items. Its header is kept as
        // _estReviewAnchor so the dialog can scroll to it.
        if (_estItems != null)
        {
            var reviewSection = Section(L.T("Zu prüfen"));
            _estReviewAnchor = reviewSection;
            b.Children.Add(reviewSection);
            var items = EstPipeline.ReviewItems(_estItems);
            if (items.Count == 0)
                b.Children.Add(Txt(L.T("Keine Belege zur Prüfung."), 11.5, muted: true));
            else
                foreach (var item in items)
                    b.Children.Add(BuildEstReviewCard(item));
        }
        // Status text and progress bar are recreated on each build. The fields are reassigned so
        // that progress updates reach the controls currently shown. The bar is visible only while
        // a run is active.
        _estStatus = Txt(_estRunning ? L.T("Komprimiere …") : "", 11.5, muted: true);
        _estBar = new ProgressBar { Minimum = 0, Maximum = 1, Value = 0, IsVisible = _estRunning, Height = 6 };
        b.Children.Add(_estBar);
        b.Children.Add(_estStatus);
        // hasReview is true when items exist and none are left for review. waitingReview is true
        // when items exist and some still await a decision.
        var hasReview = _estItems != null && EstPipeline.ReviewItems(_estItems).Count == 0;
        var waitingReview = _estItems != null && !hasReview;
        // The action label follows the phase: "Starten" with no items, "Prüfen" while items still
        // need review, and "Speichern" when none are left. The review section is in the body
        // (EstScrollToReview scrolls to it), so the footer keeps its default note.
        ShowToolDialog(L.T("ESt-Belege"), kiAn ? L.T("Belege trennen, sortieren und auf die ELSTER-Grenzen bringen – Regeln lokal, unklare Fälle mit KI.") : L.T("Belege trennen, sortieren und auf die ELSTER-Grenzen bringen – alles lokal."),
            800, b, hasReview ? L.T("Speichern") : waitingReview ? L.T("Prüfen") : L.T("Starten"),
            RunEstWorkflow);
    }

    /// <summary>
    /// Appends the trimmed object name to the folder's display name, e.g. "&lt;folder&gt; /
    /// Musterstraße 5". An empty or whitespace name leaves the display name alone.
    /// </summary>
    private static string EstFolderLabel(string id, string objectName)
    {
        var label = EstFolders.DisplayName(id);
        if (!string.IsNullOrWhiteSpace(objectName))
            label += " / " + objectName.Trim();
        return label;
    }

    /// <summary>
    /// Normalizes CRLF and lone CR to LF and drops blank lines. It keeps the first maxLines trimmed
    /// lines and cuts each one at maxChars with an ellipsis. Blank input returns "", which the card
    /// treats as no preview.
    /// </summary>
    private static string EstPreview(string text, int maxLines = 3, int maxChars = 120)
    {
        if (string.IsNullOrWhiteSpace(text)) return "";
        var lines = text.Replace("\r\n", "\n").Replace('\r', '\n')
            .Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).Take(maxLines)
            .Select(l => l.Length > maxChars ? l[..maxChars] + "…" : l);
        return string.Join("\n", lines);
    }

    private Control BuildEstReviewCard(EstPipelineItem item)
    {
        var panel = new StackPanel { Spacing = 4 };
        panel.Children.Add(Txt(item.Name, 12.5, bold: true));
        var preview = EstPreview(item.Text);
        if (!string.IsNullOrEmpty(preview))
            panel.Children.Add(Txt(preview, 11, muted: true));
        // Confidence is scaled to a whole percentage, e.g. 0.874 becomes 87.
        var conf = (int)Math.Round(item.Classification.Confidence * 100);
        panel.Children.Add(Txt($"{L.T("Konfidenz")}: {conf}%  ·  {L.T("Grund")}: {item.Classification.Reason}", 11, muted: true));

        var row = new WrapPanel();
        var candidates = new List<(string Kind, string FolderId, string Label)>();
        // The classifier's own folder is tagged "Sonstige". Any other folder is "Neues Objekt"
        // when EstSorter.FixedFolderId returns null for it, and "Bestehender Ordner" otherwise.
        // The tag is localized and passed as the decision kind.
        void AddCandidate(string folderId, string objectName)
        {
            var label = EstFolderLabel(folderId, objectName);
            candidates.Add((folderId == item.Classification.FolderId ? "Sonstige" : (EstSorter.FixedFolderId(folderId) == null ? "Neues Objekt" : "Bestehender Ordner"), folderId, label));
        }
        AddCandidate(item.Classification.FolderId, item.Classification.ObjectName);
        if (item.Classification.Alternatives != null)
            foreach (var alt in item.Classification.Alternatives) AddCandidate(alt.FolderId, alt.ObjectName);
        // At most three choice buttons are shown: the classifier's pick first, then the
        // alternatives in order. Candidates with the same folder are not merged.
        foreach (var (kind, fid, label) in candidates.Take(3))
        {
            var pick = new Button { Content = label, Classes = { "pfbtn" }, Margin = new Thickness(0, 0, 8, 4) };
            pick.Click += (_, _) =>
            {
                // The decision is keyed by SourcePath. It always passes the classification's own
                // ObjectName, even when the button label shows an alternative's. The card's
                // selection entry is then dropped and the dialog is rebuilt from the updated
                // items.
                _estItems = EstPipeline.ApplyUserDecision(_estItems ?? new(), item.SourcePath, L.T(kind), fid, item.Classification.ObjectName, _estOpts);
                _estReviewAnchor = null;
                _estBelegSelected.Remove(item.Name);
                WinOpenElsterDialog();
            };
            row.Children.Add(pick);
        }
        var skip = new Button { Content = L.T("Überspringen"), Classes = { "pfbtn" }, Margin = new Thickness(0, 0, 8, 4) };
        skip.Click += (_, _) =>
        {
            // Skipping keeps the classified kind, files the item under EstFolders.Other with no
            // object name, and calls ApplyUserDecision without _estOpts.
            _estItems = EstPipeline.ApplyUserDecision(_estItems ?? new(), item.SourcePath, item.Classification.Kind, EstFolders.Other, "");
            _estReviewAnchor = null;
            _estBelegSelected.Remove(item.Name);
            WinOpenElsterDialog();
        };
        row.Children.Add(skip);
        panel.Children.Add(row);
        return new Border { Classes = { "pfmockpanel" }, Padding = new Thickness(12, 9), Margin = new Thickness(0, 0, 0, 4), Child = panel };
    }

    /// <summary>Deletes the files the last run wrote and shows the dialog again.</summary>
    private async Task UndoLastEstRun()
    {
        // The list is copied before deletion starts. Paths that no longer exist are skipped
        // without counting, and a failed delete reports its error while the loop continues.
        // Afterwards the list and results are cleared regardless, so the message counts only files
        // actually deleted.
        var dateien = _estLastWritten.ToList();
        int geloescht = 0;
        foreach (var pfad in dateien)
        {
            try { if (System.IO.File.Exists(pfad)) { System.IO.File.Delete(pfad); geloescht++; } }
            catch (Exception ex) { await Error(ex); }
        }
        _estLastWritten = new();
        _estResults = null;
        Info(string.Format(L.T("{0} Datei(en) des letzten Laufs gelöscht."), geloescht));
        WinOpenElsterDialog();
    }
}
