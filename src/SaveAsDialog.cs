/*
 * Shows a modal "Save As" dialog that asks for a file name and whether to save as PDF/A. It
 * returns the trimmed name and the checkbox state, or null if the dialog is closed without a valid
 * OK. Only emptiness is checked, and no extension is added to the name.
 */
using Avalonia.Controls;

namespace Norsavio;

public static class SaveAsDialog
{
    public static async Task<(string Name, bool PdfA)?> Show(Window owner, string suggested)
    {
        var name = new TextBox { Text = suggested };
        // This read-only field is display only and is not part of the result.
        var type = new TextBox { Text = "PDF-Dokument", IsReadOnly = true };
        var pdfa = new CheckBox { Content = "Als PDF/A speichern" };
        var pdfaHint = new TextBlock
        {
            Text = "PDF/A-2b, für die Langzeitarchivierung", FontSize = 12, Opacity = 0.65,
            TextWrapping = Avalonia.Media.TextWrapping.Wrap, Margin = new Avalonia.Thickness(24, 0, 0, 0)
        };
        var form = Ui.Grid2();
        Ui.Row(form, "Dateiname", name);
        Ui.Row(form, "Dateityp", type);

        (string Name, bool PdfA)? result = null;
        var ok = new Button { Content = "Speichern", IsDefault = true }; ok.Classes.Add("accent");
        var cancel = new Button { Content = "Abbrechen", IsCancel = true };
        var win = Ui.Win("Speichern unter", 480);
        ok.Click += (_, _) =>
        {
            var val = (name.Text ?? "").Trim();
            // A blank or whitespace-only name, for example "  " trimmed to "", keeps the dialog
            // open and refocuses the field.
            if (val.Length == 0) { name.Focus(); return; }
            // IsChecked is nullable, so comparing with true maps an indeterminate null to false.
            result = (val, pdfa.IsChecked == true);
            win.Close();
        };
        cancel.Click += (_, _) => win.Close();
        win.Content = new StackPanel
        {
            Margin = new Avalonia.Thickness(20), Spacing = 12,
            Children =
            {
                new TextBlock
                    { Text = "Das Dokument als PDF-Datei speichern.", Opacity = 0.75, TextWrapping = Avalonia.Media.TextWrapping.Wrap },
                form,
                new StackPanel { Spacing = 4, Children = { pdfa, pdfaHint } },
                Ui.Buttons(ok, cancel)
            }
        };
        // Selecting the whole suggested name on open means typing replaces it rather than
        // appending to it.
        win.Opened += (_, _) => { name.Focus(); name.SelectAll(); };
        await win.ShowDialog(owner);
        return result;
    }
}
