/*
 * Builds the invoice-split dialog in one of three states: a stack picker when no document is at
 * hand, a cancellable progress view while a stack is being analysed, and the full editor once an
 * analysed result sits in _inv. The whole dialog is rebuilt from the shared fields _inv,
 * _invSelected, _invRunning and _invAi on every call. The page, cut and blank-page handlers first
 * change that result and then call the method again to redraw it. Analysis starts through
 * AnalyzeInvoiceAsync, the optional AI pass through RunInvoiceAiAsync, and the primary button of
 * the finished view hands off to RunInvoiceSave.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Norsavio.Auth;
using Norsavio.Core;

namespace Norsavio;

public partial class MainWindow : Window
{
    // ---------------- Rechnungen trennen (Invoice split) ----------------

    /// <summary>Opens the invoice-split tool. Shows the analysed stack, the progress while it is
    /// read, or, without any document, the button that picks the stack PDF.</summary>
    private void WinOpenInvoiceSplitDialog()
    {
        // Without the Pro flag no dialog is built at all; RequireMkProOrInfo runs instead and the
        // method returns.
        if (!IsMkPro) { RequireMkProOrInfo(); return; }
        // Called before _inv and _invRunning are tested, so whatever it clears already counts when
        // the branches below choose which view to show.
        InvResetFuerAnderesDokument();
        if (_inv is null && !_invRunning)
        {
            // Screenshot mode fills in a demo result instead of analysing. The page count is at
            // least 8: an open 5-page PDF gives 8 demo pages, a 12-page PDF gives 12, and no
            // document gives 8.
            if (ShotMode)
            {
                _inv = DemoInvoice(_bytes is not null ? Math.Max(8, PdfOps.PageCount(_bytes)) : 8);
                if (_bytes is not null) _inv.Source = _bytes;
                _invSourceBytes = _bytes;
                _invSourceName = Path.GetFileName(_path ?? _suggested ?? "Scan_Rechnungsstapel_2024.pdf");
                // Preselects index 4 (the fifth page), or the last page when the demo has fewer
                // pages.
                _invSelected = Math.Min(4, _inv.Pages.Count - 1);
            }
            else if (_invSourceBytes is not null || _bytes is not null)
            {
                // No analysed stack yet: analyse the document that is open.
                _invSourceBytes ??= _bytes;
                // ??= keeps bytes and a name already chosen for a picked stack; the open document
                // is only the fallback.
                _invSourceName ??= Path.GetFileName(_path ?? _suggested ?? "Rechnungsstapel.pdf");
                // _invRunning is set before the un-awaited analysis starts, and _inv is still
                // null, so the code below falls into the progress branch during this same call.
                _invRunning = true;
                _ = AnalyzeInvoiceAsync(_invSourceName);
            }
            else
            {
                // With neither a picked stack nor an open document, only the picker is shown, and
                // the method returns early.
                var first = new StackPanel { Spacing = 12, Margin = new Thickness(4, 12, 4, 12) };
                first.Children.Add(HintBox("scan-text",
                    L.T("Eine Stapel-PDF mit mehreren Rechnungen wählen. Die Datei bleibt lokal."),
                    "#0891B2"));
                var pick = new Button { Content = L.T("Stapel-PDF wählen …") };
                pick.Classes.Add("pfbtn"); pick.Classes.Add("pri");
                pick.HorizontalAlignment = HorizontalAlignment.Left;
                pick.Click += async (_, _) => await PickInvoiceStack();
                first.Children.Add(pick);
                // The inline button and the dialog's primary action both lead to PickInvoiceStack.
                ShowToolDialog(
                    L.T("Rechnungen trennen"),
                    L.T("Rechnungsstapel aus dem Scanner automatisch in einzelne Rechnungen teilen."),
                    700, first, L.T("Stapel-PDF wählen …"), () => PickInvoiceStack());
                return;
            }
        }
        var body = new StackPanel { Spacing = 11, Margin = new Thickness(22, 14, 22, 17) };
        body.Children.Add(HintBox("scan-text",
            L.T("Jede Seite wird gelesen. Gescannte Seiten ohne Textebene werden per Texterkennung (OCR) erkannt. Die Datei bleibt lokal."),
            "#0891B2"));
        // Progress view. Its primary action returns Task.CompletedTask, so "Trennen und speichern"
        // does nothing while the stack is being read.
        if (_invRunning || _inv is null)
        {
            // A live progress indicator with a cancel button.
            var wait = new StackPanel { Spacing = 10, Margin = new Thickness(4, 16, 4, 16) };
            wait.Children.Add(Txt(L.T("Der Rechnungsstapel wird gelesen …"), 13, true, false));
            wait.Children.Add(new ProgressBar { IsIndeterminate = true, Height = 6 });
            var cancel = new Button { Content = L.T("Abbrechen") };
            cancel.Classes.Add("pfbtn");
            cancel.HorizontalAlignment = HorizontalAlignment.Left;
            cancel.Click += (_, _) =>
            {
                // Clearing _invRunning while _invSourceBytes stays set means the next opening of
                // the dialog starts a fresh analysis of the same source.
                try { _toolCts?.Cancel(); } catch { }
                CloseToolDialog();
                _invRunning = false;
            };
            wait.Children.Add(cancel);
            body.Children.Add(wait);
            ShowToolDialog(
                L.T("Rechnungen trennen"),
                L.T("Rechnungsstapel aus dem Scanner automatisch in einzelne Rechnungen teilen."),
                860, body, L.T("Trennen und speichern"), () => Task.CompletedTask);
            return;
        }

        // Summary row.
        var inv = _inv!;
        // Counts every blank page in the stack, including those the user chose to keep. This can
        // therefore differ from the Skip count shown at the bottom.
        var emptyCount = inv.Pages.Count(p => p.Leer);
        var summary = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 10 };
        var texts = new StackPanel { Spacing = 2 };
        texts.Children.Add(Txt(inv.Name + ".pdf", 13, true, false));
        // Only exactly one uses the singular wording; zero falls to the plural format, e.g. "0
        // Leerseiten".
        var emptyWord = emptyCount == 1
            ? L.T("1 Leerseite")
            : string.Format(L.T("{0} Leerseiten"), emptyCount);
        var invWord = inv.Groups.Count == 1
            ? L.T("1 Rechnung erkannt")
            : string.Format(L.T("{0} Rechnungen erkannt"), inv.Groups.Count);
        texts.Children.Add(Txt(
            string.Format(L.T("{0} Seiten · {1} · {2}"), inv.Pages.Count, emptyWord, invWord),
            11.5, false, true));
        summary.Children.Add(texts);
        var badgesBox = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
        badgesBox.Children.Add(Pill(L.T("✂ gesetzt"), "#DBEAFE", "#2563EB", 9.5));
        badgesBox.Children.Add(Pill(L.T("gelb = prüfen"), "#FEF3C7", "#B45309", 9.5));
        badgesBox.Children.Add(Pill("OCR", "#E0F2FE", "#0369A1", 9.5));
        Grid.SetColumn(badgesBox, 1);
        summary.Children.Add(badgesBox);
        body.Children.Add(summary);

        // Stack picker row.
        var pickRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        var pickOther = new Button { Content = L.T("Andere Stapel-PDF wählen …") };
        pickOther.Classes.Add("pfbtn");
        pickOther.Click += async (_, _) => await PickInvoiceStack();
        pickRow.Children.Add(pickOther);
        var rerun = new Button { Content = L.T("Erneut prüfen") };
        rerun.Classes.Add("pfbtn");
        ToolTip.SetTip(rerun, "Denselben Stapel noch einmal lesen – z. B. nach einer Korrektur an der Datei.");
        // Clears only the result and the selection, not _invSourceBytes or _invSourceName. Outside
        // screenshot mode, the re-entry therefore takes the analyse branch on the same source.
        rerun.Click += (_, _) => { _inv = null; _invSelected = 0; WinOpenInvoiceSplitDialog(); };
        pickRow.Children.Add(rerun);
        body.Children.Add(pickRow);

        // KI an unklaren Grenzen.
        var aiOk = MkAiAutoEnable.AllowsSend();
        var invAiBox = new CheckBox { Content = new TextBlock
            {
                Text = L.T("KI an unklaren Grenzen fragen"),
                TextWrapping = TextWrapping.Wrap,
            },
            IsChecked = _invAi && aiOk, IsEnabled = aiOk, Margin = new Thickness(1, 4, 0, 0) };
        ToolTip.SetTip(invAiBox, aiOk
            ? "An Grenzen, bei denen die Regeln unsicher sind, fragt Norsavio zusätzlich die KI der Kanzlei (Text pseudonymisiert)."
            : "KI-Versand ist nicht freigegeben.");
        // Toggling does not redraw. Switching on starts an AI run at once if a result exists and
        // no run is already active.
        invAiBox.IsCheckedChanged += (_, _) =>
        {
            _invAi = invAiBox.IsChecked == true;
            if (_invAi && _inv is not null && !_invAiRunning) _ = RunInvoiceAiAsync();
        };
        body.Children.Add(invAiBox);
        // AI is opted in: run once on each fresh stack.
        if (_invAi && aiOk && !_invAiRunning && !ReferenceEquals(_invAiApplied, inv))
        {
            _invAiApplied = inv;
            Dispatcher.UIThread.Post(() => _ = RunInvoiceAiAsync());
        }

        // Pages and cut marks.
        body.Children.Add(Section(L.T("Seiten & Trennungen")));
        var pages = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2, VerticalAlignment = VerticalAlignment.Top };
        // Pages and cut buttons alternate in one row, so n pages get n-1 cut buttons. The button
        // after page index i stands for a cut at i+1, i.e. before that page.
        for (var i = 0; i < inv.Pages.Count; i++)
        {
            // pi is a per-iteration copy, so each handler captures its own page index instead of
            // the shared loop variable.
            var pi = i;
            var p = inv.Pages[i];
            var col = new StackPanel { Spacing = 3, Width = 66, Cursor = new Cursor(StandardCursorType.Hand) };
            var numTxt = Txt(L.T("S.") + " " + (i + 1), 9.5, false, true);
            numTxt.HorizontalAlignment = HorizontalAlignment.Center;
            col.Children.Add(numTxt);
            var thumb = InvoicePageControl(p, pi, 62, 86, false);
            if (_invSelected == pi) thumb.BorderBrush = new SolidColorBrush(Color.Parse("#2563EB"));
            col.Children.Add(thumb);
            if (p.Ocr) col.Children.Add(Pill("OCR", "#E0F2FE", "#0369A1", 8.5));
            if (p.Leer)
            {
                // Only blank pages get this box. Checked means the page index is not in Skip.
                var keep = new CheckBox
                {
                    Content = L.T("einbeziehen"),
                    FontSize = 8.5,
                    IsChecked = !inv.Skip.Contains(pi),
                    HorizontalAlignment = HorizontalAlignment.Center,
                };
                keep.IsCheckedChanged += (_, _) =>
                {
                    var want = keep.IsChecked == true;
                    // Returns when the box already agrees with Skip, which avoids a redundant
                    // rebuild and redraw.
                    if (want == !inv.Skip.Contains(pi)) return;
                    if (want) inv.Skip.Remove(pi); else inv.Skip.Add(pi);
                    // Rebuild runs after Skip changes and before the redraw, so the redrawn dialog
                    // reads the rebuilt result.
                    inv.Rebuild();
                    WinOpenInvoiceSplitDialog();
                };
                col.Children.Add(keep);
            }
            thumb.PointerPressed += async (_, e) =>
            {
                // The selection is stored and the dialog redrawn with the new highlight before the
                // large page view is awaited.
                e.Handled = true;
                _invSelected = pi;
                WinOpenInvoiceSplitDialog();
                await ZeigeInvSeite(pi);
            };
            ToolTip.SetTip(col, p.Leer
                ? L.T("Leerseite – kann einbezogen oder weggelassen werden")
                : L.T("Klicken öffnet die Seite groß"));
            pages.Children.Add(col);

            if (i < inv.Pages.Count - 1)
            {
                var cutAt = i + 1;
                // For the button style, a set cut wins over an unsure one: set cuts get "set", and
                // only unset unsure positions get the yellow "unsure" class. The tooltip below
                // follows Unsure alone.
                var unsureCut = inv.Unsure.Contains(cutAt);
                var cut = new Button { Classes = { "pfcut" }, Content = LIcon("scissors", 13) };
                var set = inv.Cuts.Contains(cutAt);
                if (set) cut.Classes.Add("set");
                else if (unsureCut) cut.Classes.Add("unsure");
                ToolTip.SetTip(cut, unsureCut
                    ? L.T("Unsicherer Vorschlag – gelb, bitte ansehen")
                    : L.T("Trennung hier setzen oder aufheben"));
                cut.Click += (_, _) =>
                {
                    // A click toggles the cut. It also drops the position from Unsure, so either
                    // outcome clears the yellow mark.
                    if (inv.Cuts.Contains(cutAt)) inv.Cuts.Remove(cutAt); else inv.Cuts.Add(cutAt);
                    inv.Unsure.Remove(cutAt);
                    inv.Rebuild();
                    WinOpenInvoiceSplitDialog();
                };
                cut.VerticalAlignment = VerticalAlignment.Center;
                cut.Margin = new Thickness(0, 16, 0, 0);
                pages.Children.Add(cut);
            }
        }
        body.Children.Add(new ScrollViewer { Content = pages, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto, VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled });

        // Selected page preview and the boundary reason.
        var shown = inv.Pages[Math.Clamp(_invSelected, 0, inv.Pages.Count - 1)];
        var detailRow = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"), ColumnSpacing = 15, Margin = new Thickness(0, 2, 0, 0) };
        var bigPage = InvoicePageControl(shown, shown.Index, 118, 156, true);
        bigPage.Margin = new Thickness(0, 2, 0, 0);
        detailRow.Children.Add(bigPage);
        var info = new StackPanel { Spacing = 5, VerticalAlignment = VerticalAlignment.Top };
        info.Children.Add(Txt(string.Format(L.T("Seite {0} · große Vorschau"), shown.Index + 1), 13.5, true, false));
        if (shown.Leer)
        {
            info.Children.Add(Txt(L.T("Leerseite – wird als Trennblatt erkannt und standardmäßig weggelassen."),
                11.5, false, true));
        }
        else
        {
            var sender = InvoiceSplitResult.FirmName(shown.Features);
            if (!string.IsNullOrEmpty(sender)) info.Children.Add(Txt(L.T("Absender: ") + sender, 11.5, false, false));
            if (!string.IsNullOrEmpty(shown.Features.Number))
                info.Children.Add(Txt(L.T("Rechnungsnummer: ") + shown.Features.Number, 11.5, false, false));
            info.Children.Add(Txt(shown.Ocr
                ? L.T("Textebene: fehlt – per OCR erkannt")
                : L.T("Textebene: vorhanden"), 11.5, false, true));
            // Cuts, Unsure and Reasons are all keyed by the index of the page a cut precedes. The
            // reason box is amber when the cut is also unsure, otherwise cyan.
            if (inv.Cuts.Contains(shown.Index) && inv.Reasons.TryGetValue(shown.Index, out var reason) && reason.Count > 0)
            {
                var rcol = inv.Unsure.Contains(shown.Index) ? "#B45309" : "#0E7490";
                var rbg = inv.Unsure.Contains(shown.Index) ? "#FFFBEB" : "#ECFEFF";
                var rbd = inv.Unsure.Contains(shown.Index) ? "#F59E0B" : "#0891B2";
                info.Children.Add(new Border { Background = new SolidColorBrush(Color.Parse(rbg)), BorderBrush = new SolidColorBrush(Color.Parse(rbd)), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(7), Padding = new Thickness(9, 6), Child = Txt(
                    L.T("Trennung vor dieser Seite: ") + string.Join(", ", reason), 11, false, false, rcol) });
            }
            else if (inv.Unsure.Contains(shown.Index))
            {
                info.Children.Add(new Border { Background = new SolidColorBrush(Color.Parse("#FFFBEB")), BorderBrush = new SolidColorBrush(Color.Parse("#F59E0B")), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(7), Padding = new Thickness(9, 6), Child = Txt(
                    inv.Reasons.TryGetValue(shown.Index, out var ur) && ur.Count > 0
                        ? string.Join(", ", ur) + " – " + L.T("bitte ansehen")
                        : L.T("mögliche neue Rechnung – bitte ansehen"), 11, false, false, "#B45309") });
            }
            info.Children.Add(Txt(L.T("Tipp: Klick auf eine Seite zeigt sie groß. ✂ zwischen zwei Seiten setzt oder hebt die Trennung auf."),
                11, false, true));
        }
        Grid.SetColumn(info, 1);
        detailRow.Children.Add(info);
        body.Children.Add(detailRow);

        // Proposal summary.
        var proposal = new WrapPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(1, 1, 1, 0) };
        // Summary pills for the result. The last one counts Skip, i.e. only the blank pages that
        // are actually left out.
        proposal.Children.Add(Pill(
            inv.Groups.Count == 1
                ? L.T("1 Rechnung erkannt")
                : string.Format(L.T("{0} Rechnungen erkannt"), inv.Groups.Count),
            "#DCFCE7", "#15803D", 10));
        proposal.Children.Add(new Border { Width = 7 });
        proposal.Children.Add(Pill(
            inv.Unsure.Count == 1
                ? L.T("1 unsichere Stelle")
                : string.Format(L.T("{0} unsichere Stellen"), inv.Unsure.Count),
            "#FEF3C7", "#B45309", 10));
        proposal.Children.Add(new Border { Width = 7 });
        proposal.Children.Add(Pill(
            inv.Skip.Count == 1
                ? L.T("1 Leerseite wird weggelassen")
                : string.Format(L.T("{0} Leerseiten werden weggelassen"), inv.Skip.Count),
            "#E5E7EB", "#4B5563", 10));
        body.Children.Add(proposal);

        // Here the primary action is RunInvoiceSave, unlike the no-op action of the progress view.
        ShowToolDialog(
            L.T("Rechnungen trennen"),
            L.T("Rechnungsstapel aus dem Scanner automatisch in einzelne Rechnungen teilen."),
            880, body, L.T("Trennen und speichern"), () => RunInvoiceSave());

        // Screenshot aid: NORSAVIO_INV_PREVIEW (1-based page number) opens the big preview of
        // that page once the dialog is shown.
        var prev = Environment.GetEnvironmentVariable("NORSAVIO_INV_PREVIEW");
        // Non-numeric values are ignored, and numbers are clamped into range: "3" opens index 2,
        // "0" opens index 0, and "99" on a 10-page stack opens index 9.
        if (prev is not null && prev.Length > 0 && int.TryParse(prev, out var pgn))
            Dispatcher.UIThread.Post(() => _ = ZeigeInvSeite(Math.Clamp(pgn - 1, 0, inv.Pages.Count - 1)));
    }
}
