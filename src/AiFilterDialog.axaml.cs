/*
 * Shows the pseudonymizer's hits for a text as checkable rows, lets the user add one extra passage
 * to mask, and returns the masked text with a placeholder-to-original map. ShowFilterAsync runs
 * the pseudonymizer, Setup fills the rows and warning state, and OnSend calls BuildResult.
 * BuildResult rebuilds the masked text from the original text using only the checked hits, so the
 * pseudonymized text itself is not reused. When the no-hits or few-hits warning is visible,
 * sending stays disabled until its confirmation box is checked.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace Norsavio;

public partial class AiFilterDialog : Window
{
    /// <summary>
    /// Stays null unless OnSend runs, so cancelling or closing the window returns null to the
    /// caller.
    /// </summary>
    AiFilterResult? _result;
    readonly List<FilterRow> _rows = new();
    /// <summary>
    /// Full pseudonymizer output; BuildResult later keeps only the hits whose placeholder row is
    /// checked.
    /// </summary>
    KiFilter.PseudonymizeResult _pseudonymized = new("", Array.Empty<KiFilter.Hit>());
    string _text = "";
    const string AdditionalPlaceholder = "[Auswahl 1]";
    public AiFilterDialog()
    {
        InitializeComponent();
    }

    internal static async Task<AiFilterResult?> ShowFilterAsync(Window owner, string text, string? selectedText = null, bool demo = false)
    {
        var pre = KiFilter.Pseudonymizer.Pseudonymize(text);
        var selection = string.IsNullOrWhiteSpace(selectedText) ? null : selectedText!.Trim();
        var dlg = new AiFilterDialog();
        dlg.Setup(text, pre, selection, demo);
        await dlg.ShowDialog(owner);
        return dlg._result;
    }

    /// <summary>
    /// Non-interactive path: every hit the pseudonymizer produced is applied, and null text counts
    /// as empty.
    /// </summary>
    public static AiFilterResult ApplyAutomatically(string text)
    {
        var pre = KiFilter.Pseudonymizer.Pseudonymize(text ?? "");
        return new AiFilterResult(pre.Text, pre.PlaceholderToOriginal);
    }

    internal static Task<AiFilterResult?> ShowDemoAsync(Window owner)
        => ShowFilterAsync(owner,
            "DE89 3704 0044 0532 0130 00\nDr. Helene Brandt\nkanzlei@beispielkanzlei.example\n+49 30 555 010 20\nMusterweg 14, 10117 Berlin\nNordlicht Handels GmbH\nUSt-IdNr.: DE123456789, Inhaber Jonas Beispiel",
            "Lindenstraße 8, 14469 Potsdam", demo: true);

    void Setup(string text, KiFilter.PseudonymizeResult pseudonymized, string? selection, bool demo)
    {
        _text = text;
        _pseudonymized = pseudonymized;
        // One row per distinct placeholder, so toggling a row includes or drops every hit that
        // shares that placeholder.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var h in pseudonymized.Hits)
            if (seen.Add(h.Placeholder))
                _rows.Add(new FilterRow(h.Original, h.Placeholder, true));
        if (demo)
        {
            // The demo starts with the VAT-ID row unchecked, or with the last row if no
            // placeholder has that prefix.
            var ust = _rows.FirstOrDefault(r => r.Placeholder.StartsWith("[USt-ID", StringComparison.Ordinal)) ?? _rows.LastOrDefault();
            if (ust is not null)
                ust.IsChecked = false;
        }

        Rows.ItemsSource = _rows;

        var hasSelection = selection is not null;
        SelectionText.Text = selection ?? "";
        SelectionPanel.IsVisible = hasSelection;
        ExtraCheck.IsChecked = hasSelection;
        ExtraBox.Text = selection ?? "";

        if (ZeroHitsWarning is not null)
        {
            // SparseHits example: 1 hit in a 300-character text gives 280 <= 300, so the warning
            // shows; 2 hits give 560 > 300, so it does not.
            var showZeroWarning = !demo && (_rows.Count == 0 || SparseHits(_rows.Count, text.Length));
            ZeroHitsWarning.IsVisible = showZeroWarning;
            if (ZeroHitsText is not null)
                ZeroHitsText.Text = _rows.Count == 0
                    ? "Keine Angaben erkannt. Wenn der Text trotzdem personenbezogene Daten enthält, würde das Original gesendet. Bitte prüfe den Text und bestätige bewusst, oder brich ab."
                    : "Es wurden nur wenige Angaben erkannt. Andere personenbezogene Daten können unerkannt bleiben. Bitte prüfe die Vorschau und bestätige bewusst, oder brich ab.";
            if (ZeroHitsConfirm is not null && _rows.Count > 0)
                ZeroHitsConfirm.Content = "Ich habe den Text geprüft und sende ihn bewusst.";
        }

        UpdateCount();
        UpdateExtraState();
        UpdateSendState();
    }

    static bool SparseHits(int hits, int textLength)
        => hits > 0 && textLength >= 80 && hits * 280 <= textLength;

    void OnZeroHitsConfirm(object? sender, RoutedEventArgs e) => UpdateSendState();

    void UpdateSendState()
    {
        if (SendButton is null)
            return;
        // UpdateSendState is re-run from the confirm checkbox and from UpdateCount, so the button
        // tracks both.
        if (ZeroHitsWarning?.IsVisible == true)
            SendButton.IsEnabled = ZeroHitsConfirm?.IsChecked == true;
        else
            SendButton.IsEnabled = true;
    }

    /// <summary>
    /// Posting defers the recount to a later dispatcher pass, after the current check event has
    /// been handled.
    /// </summary>
    void OnRowChecked(object? sender, RoutedEventArgs e)
        => Dispatcher.UIThread.Post(UpdateCount);

    void OnExtraChecked(object? sender, RoutedEventArgs e)
        => UpdateExtraState();

    void OnExtraTextChanged(object? sender, TextChangedEventArgs e)
        => UpdateExtraState();

    void UpdateCount()
    {
        if (CountText is null)
            return;
        var n = _rows.Count(r => r.IsChecked);
        CountText.Text = _rows.Count == 0 ? "Keine Angaben erkannt" : $"{n} von {_rows.Count} ausgewählt";
        UpdateSendState();
    }

    void UpdateExtraState()
    {
        if (ExtraHint is null)
            return;
        // Whitespace-only extra text counts as empty, matching the Trim in BuildResult.
        var hasAny = (ExtraBox?.Text ?? "").Trim().Length > 0;
        if (!hasAny)
            ExtraHint.Text = "Optional: Text aus dem Dokument einfügen.";
        else if (ExtraCheck?.IsChecked == true)
            ExtraHint.Text = $"Wird zusätzlich als {AdditionalPlaceholder} ersetzt.";
        else
            ExtraHint.Text = "Nicht ausgewählt – der Zusatztext bleibt sichtbar.";
    }

    AiFilterResult BuildResult()
    {
        var selectedPlaceholders = _rows.Where(r => r.IsChecked).Select(r => r.Placeholder).ToHashSet(StringComparer.Ordinal);
        // Hits are filtered by placeholder, not position, so duplicate occurrences follow their
        // single row.
        var hits = _pseudonymized.Hits.Where(h => selectedPlaceholders.Contains(h.Placeholder)).ToList();
        var placeholders = new Dictionary<string, string>(StringComparer.Ordinal);

        foreach (var r in _rows.Where(r => r.IsChecked))
            placeholders[r.Placeholder] = r.Original;

        var extra = (ExtraBox?.Text ?? "").Trim();
        if (ExtraCheck?.IsChecked == true && extra.Length > 0)
        {
            // The extra passage shares one fixed placeholder; at most one extra selection is
            // supported.
            placeholders[AdditionalPlaceholder] = extra;
            int pos = 0;
            // Every non-overlapping ordinal occurrence is added. For "ab" in "abab", matches at 0
            // and 2 are added, and pos then becomes 4, which ends the loop.
            while (pos <= _text.Length - extra.Length)
            {
                var idx = _text.IndexOf(extra, pos, StringComparison.Ordinal);
                if (idx < 0)
                    break;
                hits.Add(new KiFilter.Hit(extra, AdditionalPlaceholder, "Auswahl", idx, extra.Length));
                pos = idx + Math.Max(1, extra.Length);
            }
        }

        return new AiFilterResult(ApplyHits(_text, hits), placeholders);
    }

    static string ApplyHits(string text, IReadOnlyList<KiFilter.Hit> hits)
    {
        if (hits.Count == 0)
            return text;
        var ordered = new List<KiFilter.Hit>();
        // Sorted by start, longest first on ties, each hit is kept only if it is in range and
        // starts at or after the previous kept hit's end. For hits (0,5) and (3,4), only (0,5)
        // survives, which also settles clashes between extra and pseudonymizer hits.
        foreach (var h in hits.OrderBy(h => h.Start).ThenByDescending(h => h.Length))
            if (h.Start >= 0 && h.Length > 0 && h.End <= text.Length && (ordered.Count == 0 || h.Start >= ordered[^1].End))
                ordered.Add(h);
        if (ordered.Count == 0)
            return text;

        var sb = new StringBuilder(text.Length);
        var pos = 0;
        foreach (var h in ordered)
        {
            // Copies the unmasked gap before each hit. The ordering above guarantees that pos <=
            // Start.
            sb.Append(text, pos, h.Start - pos);
            sb.Append(h.Placeholder);
            pos = h.End;
        }
        sb.Append(text, pos, text.Length - pos);
        return sb.ToString();
    }

    void OnCancel(object? sender, RoutedEventArgs e)
    {
        _result = null;
        Close();
    }

    void OnSend(object? sender, RoutedEventArgs e)
    {
        _result = BuildResult();
        Close();
    }
}
