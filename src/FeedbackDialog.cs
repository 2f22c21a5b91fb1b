/*
 * Builds and shows a modal feedback window with a category, a message, an optional contact and an
 * optional image or PDF attachment, then reports whether sending succeeded. The event closures
 * share local state: the attachment path, which only the picker and remove handlers change, and
 * the sent flag, which only the send handler sets. Sending disables every input and awaits the
 * sender. It then either closes the window or re-enables the inputs and shows the returned text.
 * The caller gets true only after a successful send; cancel, Escape or closing the window yields
 * false.
 */
using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Norsavio.Core;

namespace Norsavio;

// Meldungsfenster aus der Desktop-App: Fehler, Wunsch, Frage.
public static class FeedbackDialog
{
    /// <summary>
    /// Completes only after the modal window has closed, so the result reflects the final state.
    /// </summary>
    public static async Task<bool> Show(Window owner, string? kontaktVorbelegung = null)
    {
        var win = new Window { Title = L.T("Feedback an ZalroRen"), Width = 520, SizeToContent = SizeToContent.Height, CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner, ShowInTaskbar = false };

        var art = new ComboBox { ItemsSource = new[] { L.T("Fehler"), L.T("Verbesserungswunsch"), L.T("Frage zur Benutzung") }, SelectedIndex = 0, HorizontalAlignment = HorizontalAlignment.Stretch };
        var text = new TextBox { AcceptsReturn = true, MinHeight = 150, MaxHeight = 320, TextWrapping = TextWrapping.Wrap, PlaceholderText = L.T("Was ist passiert, was fehlt, was soll besser werden?") };
        var kontakt = new TextBox { PlaceholderText = L.T("E-Mail oder Telefon (optional)") };
        if (!string.IsNullOrWhiteSpace(kontaktVorbelegung))
            kontakt.Text = kontaktVorbelegung.Trim();
        // Uses the same whitespace test as the prefill above, so the heading says the address came
        // from the account only when a contact was actually filled in.
        var kontaktTitelText = !string.IsNullOrWhiteSpace(kontaktVorbelegung)
            ? L.T("Kontakt – Antwortadresse aus deinem ZalroRen-Konto")
            : L.T("Kontakt (optional)");
        var status = new TextBlock { TextWrapping = TextWrapping.Wrap, Opacity = .85, IsVisible = false };

        // Null means no attachment; the value is handed to the sender unchanged.
        string? anhangPfad = null;
        var anhangName = new TextBlock { Text = "", Opacity = .8, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
        var anhangWaehlen = new Button { Content = L.T("Screenshot anhängen …"), MinWidth = 160 };
        var anhangWeg = new Button { Content = L.T("Entfernen"), IsVisible = false };
        var anhangZeile = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { anhangWaehlen, anhangWeg, anhangName } };
        anhangWaehlen.Click += async (_, _) =>
        {
            // Any exception from the picker or from reading the file size shows a retry message
            // rather than escaping the async event handler.
            try
            {
                var files = await win.StorageProvider.OpenFilePickerAsync(new Avalonia.Platform.Storage.FilePickerOpenOptions
                {
                    Title = L.T("Screenshot anhängen …"), AllowMultiple = false,
                    FileTypeFilter = new[] { new Avalonia.Platform.Storage.FilePickerFileType("Bild oder PDF") { Patterns = new[] { "*.png", "*.jpg", "*.jpeg", "*.pdf" } } },
                });
                // A cancelled picker returns no files, and a file without a local path gives null;
                // both leave the current attachment and status untouched.
                var datei = files.Count > 0 ? files[0] : null;
                var pfad = datei?.TryGetLocalPath();
                if (pfad != null)
                {
                    var info = new System.IO.FileInfo(pfad);
                    // 5242880 bytes is 5 × 1024 × 1024, the limit named in the heading. A file
                    // that is too large is rejected before assignment, so an earlier attachment
                    // stays selected.
                    if (info.Length > 5242880L) { status.IsVisible = true; status.Text = L.T("Der Anhang ist zu groß (höchstens 5 MB)."); return; }
                    anhangPfad = pfad;
                    anhangName.Text = info.Name;
                    anhangWeg.IsVisible = true;
                    status.IsVisible = false;
                }
            }
            catch { status.IsVisible = true; status.Text = L.T("Der Anhang konnte nicht gelesen werden. Bitte neu auswählen."); }
        };
        // Only clears the selection; any status message stays visible.
        anhangWeg.Click += (_, _) => { anhangPfad = null; anhangName.Text = ""; anhangWeg.IsVisible = false; };

        var senden = new Button { Content = L.T("Senden"), IsDefault = true, MinWidth = 100 };
        senden.Classes.Add("accent");
        var abbrechen = new Button { Content = L.T("Abbrechen"), IsCancel = true, MinWidth = 100 };
        var gesendet = false;

        senden.Click += async (_, _) =>
        {
            // Index 1 maps to "wunsch" and 2 to "frage"; index 0 and any other value fall back to
            // "fehler".
            var sendeArt = art.SelectedIndex switch { 1 => "wunsch", 2 => "frage", _ => "fehler" };
            // Locks all inputs, including cancel, so the message cannot be edited or sent twice
            // while the request runs.
            senden.IsEnabled = abbrechen.IsEnabled = text.IsEnabled = kontakt.IsEnabled = art.IsEnabled = anhangWaehlen.IsEnabled = anhangWeg.IsEnabled = false;
            status.IsVisible = true; status.Text = L.T("Wird gesendet …");
            var fehler = await Feedback.SendenAsync(sendeArt, text.Text, kontakt.Text, anhangPfad);
            // A null result counts as success; any other string is shown as the error text.
            if (fehler == null)
            {
                gesendet = true;
                win.Close();
            }
            else
            {
                status.Text = fehler;
                // Re-enables the inputs for a retry and leaves the attachment and entered text as
                // they were.
                senden.IsEnabled = abbrechen.IsEnabled = text.IsEnabled = kontakt.IsEnabled = art.IsEnabled = anhangWaehlen.IsEnabled = anhangWeg.IsEnabled = true;
                win.Title = L.T("Feedback an ZalroRen");
            }
        };
        abbrechen.Click += (_, _) => win.Close();

        var navZeile = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 6, 0, 0), Children = { senden, abbrechen } };
        win.Content = new StackPanel
        {
            Margin = new Thickness(20),
            Spacing = 8,
            Children =
            {
                new TextBlock { Text = L.T("Fehler oder Verbesserungswunsch an die ZalroRen – dieselbe Sammelstelle wie beim Feedback der Web-Werkzeuge. Bitte keine Mandantendaten und keine Dokumentinhalte einfügen. Anhänge (Screenshot oder PDF) bitte vorher schwärzen, wenn Namen, Adressen oder Kontonummern darauf zu sehen sind."), TextWrapping = TextWrapping.Wrap, Opacity = .8 },
                new TextBlock { Text = L.T("Art"), Margin = new Thickness(0, 6, 0, 0) },
                art,
                new TextBlock { Text = L.T("Meldung"), Margin = new Thickness(0, 6, 0, 0) },
                text,
                new TextBlock { Text = kontaktTitelText, Margin = new Thickness(0, 6, 0, 0) },
                kontakt,
                new TextBlock { Text = L.T("Anhang (Screenshot oder PDF, höchstens 5 MB)"), Margin = new Thickness(0, 6, 0, 0) },
                anhangZeile,
                status,
                navZeile,
            },
        };
        // Puts the cursor in the message box as soon as the window appears.
        win.Opened += (_, _) => text.Focus();

        await win.ShowDialog(owner);
        return gesendet;
    }
}
