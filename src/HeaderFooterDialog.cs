/*
 * Shows a modal two-tab dialog, one tab for six header/footer text slots plus a font size and one
 * for Bates numbering settings. On OK it returns the entries of whichever tab is selected at that
 * moment. The result is assigned only in the OK handler, so Cancel or closing the window yields
 * null. All values come back as raw strings, with no parsing or checks, and placeholders such as
 * {seite} are passed through unexpanded.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;

namespace Norsavio;

public static class HeaderFooterDialog
{
    public static async Task<(bool IsBates, Dictionary<string, string>? Data)?> Show(Window owner, bool batesTab = false)
    {
        // The six slots map to the result keys tl, tc, tr, bl, bc and br (top/bottom by left,
        // centre, right), each prefilled with its default text.
        var tl = new TextBox { Text = "" };
        var tc = new TextBox { Text = "" };
        var tr = new TextBox { Text = "{datum}" };
        var bl = new TextBox { Text = "{datei}" };
        var bc = new TextBox { Text = "" };
        var br = new TextBox { Text = "Seite {seite} von {seiten}" };
        // The font size stays text, so an entry like "abc" is returned unchanged under "size"; any
        // numeric check must happen in the caller.
        var hfSize = new TextBox { Text = "9", Width = 90, HorizontalAlignment = HorizontalAlignment.Left };
        var hf = new StackPanel { Margin = new Avalonia.Thickness(16), Spacing = 10 };
        hf.Children.Add(new TextBlock
            { Text = "Platzhalter: {seite}, {seiten}, {datum}, {datei}", Opacity = 0.75, TextWrapping = Avalonia.Media.TextWrapping.Wrap });
        var hfGrid = Ui.Grid2();
        Ui.Row(hfGrid, "Kopfzeile links", tl);
        Ui.Row(hfGrid, "Kopfzeile Mitte", tc);
        Ui.Row(hfGrid, "Kopfzeile rechts", tr);
        Ui.Row(hfGrid, "Fußzeile links", bl);
        Ui.Row(hfGrid, "Fußzeile Mitte", bc);
        Ui.Row(hfGrid, "Fußzeile rechts", br);
        Ui.Row(hfGrid, "Schriftgröße (pt)", hfSize);
        hf.Children.Add(hfGrid);

        var prefix = new TextBox { Text = "AKTE-" };
        var start = new TextBox { Text = "1" };
        var digits = new TextBox { Text = "6" };
        var suffix = new TextBox { Text = "" };
        // The chosen label is returned verbatim as "pos", so callers must match these exact German
        // strings.
        var pos = new ComboBox
        {
            ItemsSource = new[] { "Unten rechts", "Unten Mitte", "Unten links", "Oben rechts", "Oben links" },
            SelectedItem = "Unten rechts",
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        var bates = new StackPanel { Margin = new Avalonia.Thickness(16), Spacing = 10 };
        bates.Children.Add(new TextBlock
            { Text = "Fortlaufende Kennzeichnung jeder Seite, z. B. für Akten und Beweismittel.", Opacity = 0.75, TextWrapping = Avalonia.Media.TextWrapping.Wrap });
        var batesGrid = Ui.Grid2();
        Ui.Row(batesGrid, "Präfix", prefix);
        Ui.Row(batesGrid, "Startnummer", start);
        Ui.Row(batesGrid, "Stellen", digits);
        Ui.Row(batesGrid, "Suffix", suffix);
        Ui.Row(batesGrid, "Position", pos);
        bates.Children.Add(batesGrid);

        var tabs = new TabControl { MinHeight = 300 };
        tabs.Items.Add(new TabItem { Header = "Kopf-/Fußzeile", Content = hf });
        tabs.Items.Add(new TabItem { Header = "Bates-Nummerierung", Content = bates });
        // batesTab only picks the tab shown first; the user may switch before pressing OK.
        tabs.SelectedIndex = batesTab ? 1 : 0;

        (bool IsBates, Dictionary<string, string>? Data)? result = null;
        var ok = new Button { Content = "OK", IsDefault = true }; ok.Classes.Add("accent");
        var cancel = new Button { Content = "Abbrechen", IsCancel = true };
        var win = Ui.Win("Kopf- und Fußzeile", 540);
        ok.Click += (_, _) =>
        {
            // The tab selected when OK is pressed decides the result, and the other tab's entries
            // are discarded: index 1 gives IsBates true with prefix/start/digits/suffix/pos,
            // anything else gives false with tl..br and size.
            if (tabs.SelectedIndex == 1)
                result = (true, new Dictionary<string, string>
                {
                    ["prefix"] = prefix.Text ?? "", ["start"] = start.Text ?? "",
                    ["digits"] = digits.Text ?? "", ["suffix"] = suffix.Text ?? "",
                    ["pos"] = pos.SelectedItem as string ?? "Unten rechts"
                });
            else
                result = (false, new Dictionary<string, string>
                {
                    ["tl"] = tl.Text ?? "", ["tc"] = tc.Text ?? "", ["tr"] = tr.Text ?? "",
                    ["bl"] = bl.Text ?? "", ["bc"] = bc.Text ?? "", ["br"] = br.Text ?? "",
                    ["size"] = hfSize.Text ?? ""
                });
            // Closing after the assignment lets the awaited ShowDialog below return with the
            // result already set.
            win.Close();
        };
        cancel.Click += (_, _) => win.Close();
        win.Content = new StackPanel
        {
            Margin = new Avalonia.Thickness(20), Spacing = 12,
            Children = { tabs, Ui.Buttons(ok, cancel) }
        };
        // Execution resumes here once the window closes; result is still null unless OK ran.
        await win.ShowDialog(owner);
        return result;
    }
}
