using System.Collections.ObjectModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Norsavio.Core;

namespace Norsavio;

/// <summary>
/// Stapelverarbeitung: wendet eine Aktion auf alle PDFs eines Ordners an.
/// Eigenes Fenster, Start in einem Hintergrund-Thread (Task.Run), UI bleibt bedienbar,
/// Fortschritt per IProgress. Ergebnisse = Kopien in den Zielordner; Protokoll daneben.
/// </summary>
public static class BatchWindow
{
    /// <summary>
    /// Builds the batch dialog and returns only after it is closed. With autoRun set, the start
    /// handler fires once by itself as soon as the window has opened, using the folder passed in
    /// dir.
    /// </summary>
    public static async Task Show(Window owner, string? dir = null, bool autoRun = false)
    {
        var win = Ui.Win("Stapelverarbeitung", 640);
        // The action combo lists the titles in the same order as this array, so op.SelectedIndex
        // indexes ops directly.
        var ops = Enum.GetValues<BatchOp>();
        var op = new ComboBox { ItemsSource = ops.Select(Core.Batch.Title).ToArray(), SelectedIndex = 0,
            HorizontalAlignment = HorizontalAlignment.Left };
        var src = new TextBox { Text = dir ?? "", Watermark = "Ordner mit den Dateien" };
        var dst = new TextBox { Watermark = "Standard: Unterordner „Norsavio-Ergebnis“" };
        var rec = new CheckBox { Content = "Unterordner einbeziehen" };
        var lang = new ComboBox { ItemsSource = new[] { "Deutsch + Englisch", "Deutsch", "Englisch" }, SelectedIndex = 0 };
        var level = new ComboBox { ItemsSource = new[] { "Stark (kleinste Datei)", "Mittel", "Leicht (beste Qualität)" }, SelectedIndex = 1 };
        var wm = new TextBox { Text = L.T("ENTWURF") };
        var terms = new TextBox { Watermark = "Begriffe, mit ; getrennt" };
        CheckBox em = new CheckBox { Content = "E-Mail" }, iban = new CheckBox { Content = "IBAN" }, tel = new CheckBox { Content = "Telefon" };
        var fmt = new ComboBox { ItemsSource = new[] { "png", "jpg" }, SelectedIndex = 0 };
        var pw = new TextBox { PasswordChar = '•', Watermark = "optional, für geschützte PDFs" };
        var opts = Ui.Grid2();
        var pat = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12, Children = { em, iban, tel } };

        // Empties the options grid and refills it with the controls for the chosen action.
        // Math.Max turns an index of -1 (no selection) into the first action. The password row is
        // added for every action except OfficeToPdf.
        void Rebuild()
        {
            opts.Children.Clear();
            opts.RowDefinitions.Clear();
            switch (ops[Math.Max(0, op.SelectedIndex)])
            {
                case BatchOp.Ocr: Ui.Row(opts, "Sprache", lang); break;
                case BatchOp.Compress: Ui.Row(opts, "Stufe", level); break;
                case BatchOp.Watermark: Ui.Row(opts, "Text", wm); break;
                case BatchOp.Redact:
                    Ui.Row(opts, "Suchbegriffe", terms);
                    Ui.Row(opts, "Muster", pat); break;
                case BatchOp.ToImages: Ui.Row(opts, "Format", fmt); break;
            }
            if (ops[Math.Max(0, op.SelectedIndex)] != BatchOp.OfficeToPdf) Ui.Row(opts, "Kennwort", pw);
        }
        op.SelectionChanged += (_, _) => Rebuild();
        // Fills the grid once for the default selection, before any SelectionChanged event has
        // fired.
        Rebuild();

        // Puts a folder-picker button to the right of the text box. The button is added first so
        // that the text box, as the last child, takes the remaining width. If the picker is
        // cancelled, the existing text stays.
        DockPanel Picked(TextBox t)
        {
            var btn = new Button { Content = "Wählen…", [DockPanel.DockProperty] = Dock.Right, Margin = new Thickness(6, 0, 0, 0) };
            btn.Click += async (_, _) =>
            {
                var r = await win.StorageProvider.OpenFolderPickerAsync(new() { Title = L.T("Ordner wählen") });
                if (r.Count > 0) t.Text = r[0].TryGetLocalPath();
            };
            var p = new DockPanel(); p.Children.Add(btn); p.Children.Add(t); return p;
        }

        var form = Ui.Grid2();
        Ui.Row(form, "Aktion", op);
        Ui.Row(form, "Quellordner", Picked(src));
        Ui.Row(form, "", rec);
        Ui.Row(form, "Zielordner", Picked(dst));

        var bar = new ProgressBar { Minimum = 0, Maximum = 1, Height = 6, IsVisible = false };
        var log = new ObservableCollection<string>();
        var list = new ListBox { ItemsSource = log, Height = 170, FontSize = 12, IsVisible = false };
        var state = new TextBlock { FontSize = 12, Opacity = 0.75, TextWrapping = TextWrapping.Wrap };
        var run = new Button { Content = "Starten", Classes = { "accent" } };
        var open = new Button { Content = "Zielordner öffnen", IsVisible = false };
        var close = new Button { Content = "Schließen", IsCancel = true };
        // Also marks whether a run is in progress: it is non-null from start until the finally
        // block, and the run button reads it to decide between starting and cancelling.
        CancellationTokenSource? cts = null;
        string outDir = "";

        // Closing the window cancels a running batch before the window goes away.
        close.Click += (_, _) => { cts?.Cancel(); win.Close(); };
        open.Click += (_, _) =>
        {
            // UseShellExecute hands the folder path to the operating system to open. Any failure
            // is ignored.
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(outDir) { UseShellExecute = true }); }
            catch { }
        };
        run.Click += async (_, _) =>
        {
            // While a run is active, the same button acts as "Abbrechen". It only signals
            // cancellation, and the finally block of the running click restores the button.
            if (cts != null) { cts.Cancel(); return; }
            var dir = src.Text?.Trim() ?? "";
            if (!Directory.Exists(dir)) { state.Text = "Bitte einen vorhandenen Quellordner wählen."; return; }
            // An empty target field means a "Norsavio-Ergebnis" subfolder inside the source
            // folder.
            outDir = string.IsNullOrWhiteSpace(dst.Text) ? Path.Combine(dir, "Norsavio-Ergebnis") : dst.Text.Trim();
            // All options are filled in, whatever the action, including those for hidden controls.
            // Language index 0 gives "deu+eng", 1 gives "deu" and 2 gives "eng". The level index
            // is reversed: "Stark" (0) passes 2 to CompressLevel, "Mittel" (1) passes 1 and
            // "Leicht" (2) passes 0.
            var o = new BatchOptions(ops[op.SelectedIndex], dir, outDir, rec.IsChecked == true, "",
                lang.SelectedIndex switch { 1 => "deu", 2 => "eng", _ => "deu+eng" },
                PdfOps.CompressLevel(2 - level.SelectedIndex).Item1, PdfOps.CompressLevel(2 - level.SelectedIndex).Item2,
                wm.Text ?? "ENTWURF", terms.Text ?? "",
                em.IsChecked == true, iban.IsChecked == true, tel.IsChecked == true,
                (fmt.SelectedItem as string) ?? "png", pw.Text ?? "", false);
            // Redaction needs at least one non-blank term or one pattern checkbox.
            if (o.Op == BatchOp.Redact && o.RedactTerms.Trim().Length == 0 && !o.RedactEmail && !o.RedactIban && !o.RedactPhone)
            { state.Text = "Bitte Suchbegriffe oder Muster zum Schwärzen angeben."; return; }
            List<string> files;
            // Errors while listing the input files are shown as the status text, and no run
            // starts.
            try { files = Core.Batch.Inputs(o); } catch (Exception ex) { state.Text = ex.Message; return; }
            if (files.Count == 0) { state.Text = "Keine passenden Dateien im Ordner gefunden."; return; }
            log.Clear(); bar.IsVisible = list.IsVisible = true; open.IsVisible = false;
            bar.Value = 0;
            cts = new CancellationTokenSource();
            run.Content = "Abbrechen";
            // Because the Progress is created on the UI thread, its callback runs there, so the
            // controls can be updated safely. For example, done=2 and total=5 sets the bar to 0.4
            // and shows "Datei 3 von 5". An empty file name shows "Fertig", and total 0 fills the
            // bar.
            var prog = new Progress<(int done, int total, string cur)>(x =>
            {
                bar.Value = x.total == 0 ? 1 : x.done / (double)x.total;
                state.Text = x.cur.Length > 0 ? $"Datei {x.done + 1} von {x.total}: {x.cur}" : "Fertig";
            });
            try
            {
                // The token is taken here so the background work never reads cts, which the
                // finally block sets back to null.
                var token = cts.Token;
                var results = await Task.Run(() => Core.Batch.Run(o, prog, token));
                // Each result is listed with a tick or a cross and its path relative to the source
                // folder.
                foreach (var r in results) log.Add($"{(r.Ok ? "✓" : "✗")} {Path.GetRelativePath(dir, r.Input)} – {r.Message}");
                // The report is written into the target folder. A failed write is ignored and does
                // not change the success message.
                try { File.WriteAllText(Path.Combine(outDir, "Norsavio-Protokoll.txt"), Core.Batch.Report(o, results)); } catch { }
                state.Text = $"Fertig: {results.Count(r => r.Ok)} von {results.Count} Datei(en) erfolgreich. Ergebnisse in {outDir}";
                open.IsVisible = true;
            }
            catch (OperationCanceledException) { state.Text = "Abgebrochen."; }
            catch (Exception ex) { state.Text = ex.Message; }
            finally { cts = null; run.Content = "Starten"; bar.Value = 1; }
        };

        win.Content = new StackPanel { Margin = new Thickness(20), Spacing = 12, Children =
        {
            new TextBlock { Text = "Wendet eine Aktion auf alle PDF-Dateien eines Ordners an (bei „Office in PDF“: Word, Excel, PowerPoint). " +
                "Die Originale bleiben unverändert.", Opacity = 0.75, TextWrapping = TextWrapping.Wrap },
            form,
            new Separator(),
            opts, bar, state, list, Ui.Buttons(open, run, close)
        } };

        // Posting at Background priority after Opened lets the window finish showing first. The
        // raised Click goes through the same handler as a real click, including its checks.
        if (autoRun) win.Opened += (_, _) => Dispatcher.UIThread.Post(
            () => run.RaiseEvent(new RoutedEventArgs(Button.ClickEvent)), DispatcherPriority.Background);
        await win.ShowDialog(owner);
    }
}
