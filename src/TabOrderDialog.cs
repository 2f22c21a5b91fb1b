/*
 * Shows a modal window that lists a page's form widgets and lets the user reorder them, either one
 * step at a time or automatically by rows or columns through FormBuilder.AutoOrder. Each row shows
 * its 1-based position, computed from the collection when the row is drawn, so every manual move
 * rebuilds the collection to refresh the numbers. The method awaits the dialog and returns the
 * AnnotIndex values in their displayed order, or null unless OK was pressed.
 */
using System.Collections.ObjectModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Norsavio.Core;

namespace Norsavio;

/// <summary>
/// Die Felder einer Seite in Tab-Reihenfolge schieben, also die
/// Reihenfolge der /Annots.
/// Liefert die AnnotIndexe in der neuen Folge; null bei Abbruch.
/// </summary>
public static class TabOrderDialog
{
    public static async Task<List<int>?> Show(
        Avalonia.Controls.Window owner,
        List<WidgetInfo> widgets, int page)
    {
        var win = Ui.Win($"Tab-Reihenfolge – Seite {page + 1}", 420);
        // The collection is a copy, so moving items does not reorder the caller's widgets list.
        var items = new ObservableCollection<WidgetInfo>(widgets);

        var list = new ListBox
        {
            ItemsSource = items,
            Height = 260,
            ItemTemplate = new Avalonia.Controls.Templates.FuncDataTemplate<WidgetInfo>((w, _) =>
                new Avalonia.Controls.TextBlock
                {
                    Text = w == null ? "" : $"{items.IndexOf(w) + 1}.  {Dis(w)}",
                }),
        };

        // Move alone keeps the old row texts, so clearing and re-adding forces every row to be
        // rebuilt; the selection is set again because Clear drops it.
        void Sel(int sel)
        {
            // neu binden, damit die Nummern stimmen
            var l = items.ToList();
            items.Clear();
            foreach (var w in l) items.Add(w);
            list.SelectedIndex = sel;
        }

        var knoepfe = new StackPanel { Spacing = 6, Width = 130 };
        knoepfe.Children.Add(Knopf("▲ Nach oben", () =>
        {
            int i = list.SelectedIndex;
            // With no selection (-1) or the top row selected (0), nothing moves.
            if (i > 0) { items.Move(i, i - 1); Sel(i - 1); }
        }));
        knoepfe.Children.Add(Knopf("▼ Nach unten", () =>
        {
            int i = list.SelectedIndex;
            // With 5 items, moving down works for indexes 0 to 3; the last row (4) stays put.
            if (i >= 0 && i < items.Count - 1)
            { items.Move(i, i + 1); Sel(i + 1); }
        }));
        knoepfe.Children.Add(new Separator());
        knoepfe.Children.Add(Knopf("Zeilenweise", () =>
        {
            // AutoOrder yields annotation indexes, which are mapped back to widgets from the
            // original list; First throws if an index has no match.
            var neu = FormBuilder.AutoOrder(items.ToList(), false)
                .Select(i => widgets.First(w => w.AnnotIndex == i)).ToList();
            items.Clear(); foreach (var w in neu) items.Add(w);
        }));
        knoepfe.Children.Add(Knopf("Spaltenweise", () =>
        {
            var neu = FormBuilder.AutoOrder(items.ToList(), true)
                .Select(i => widgets.First(w => w.AnnotIndex == i)).ToList();
            items.Clear(); foreach (var w in neu) items.Add(w);
        }));

        var mitte = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            ColumnSpacing = 10,
        };
        Grid.SetColumn(knoepfe, 1);
        mitte.Children.Add(list);
        mitte.Children.Add(knoepfe);

        // Stays null when the window is closed by Abbrechen, Escape or the title bar.
        List<int>? result = null;
        var ok = new Button
        {
            Content = "OK", IsDefault = true,
            Classes = { "accent" },
        };
        var no = new Button { Content = "Abbrechen", IsCancel = true };
        ok.Click += (_, _) =>
        {
            result = items.Select(w => w.AnnotIndex).ToList();
            win.Close();
        };
        no.Click += (_, _) => win.Close();

        win.Content = new StackPanel
        {
            Margin = new Thickness(20), Spacing = 10,
            Children =
            {
                new Avalonia.Controls.TextBlock
                {
                    Text = "In dieser Reihenfolge springt die Tab-Taste durch die Felder.",
                    Opacity = 0.75, TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                },
                mitte,
                Ui.Buttons(ok, no),
            },
        };
        // Preselects the first row so the move buttons work without a click.
        if (items.Count > 0) list.SelectedIndex = 0;
        await win.ShowDialog(owner);
        return result;
    }

    /// <summary>
    /// Unknown kind codes are shown unchanged.
    /// </summary>
    private static string Kind(string k) => k switch
    {
        "Tx" => "Text", "Btn" => "Auswahl", "Ch" => "Liste",
        "Sig" => "Unterschrift", _ => k,
    };

    internal static string Dis(WidgetInfo w) => $"{w.Name}  ({Kind(w.Kind)})";

    internal static Button Knopf(string t, Action a)
    {
        var b = new Button
        {
            Content = t, HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Left,
        };
        b.Click += (_, _) => a();
        return b;
    }
}
