/*
 * Opens a modal summary window straight away with a progress indicator, and only after it has
 * opened runs the caller's produce delegate, passing the window as the owner for any dialogs that
 * delegate shows. On success the busy panel is replaced by the intro and one bullet row per point;
 * on failure it is replaced by an error text. The Show task ends when the user closes the window.
 */
using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace Norsavio;

/// <summary>KI-Zusammenfassung: öffnet sich sofort, lässt <c>produce</c> mit sich selbst als Besitzer laufen
/// (für den Datenschutzfilter-Dialog) und zeigt danach Einleitung und Kapitelpunkte oder die Meldung des Anbieters.</summary>
internal static class AiSummaryDialog
{
    public static async Task Show(Window owner, string? fileName, int pages, Func<Window, Task<MainWindow.AiSummary>> produce)
    {
        var win = new Window { Title = "KI-Zusammenfassung", Width = 560, SizeToContent = SizeToContent.Height, CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner, ShowInTaskbar = false };
        var body = new StackPanel { Spacing = 8 };
        var busy = new StackPanel { Spacing = 8, Children = {
            new TextBlock { Text = "Zusammenfassung wird erstellt …", Opacity = 0.8 },
            new ProgressBar { IsIndeterminate = true } } };
        body.Children.Add(busy);
        var close = new Button { Content = "Schließen", IsDefault = true, IsCancel = true };
        close.Click += (_, _) => win.Close();
        // The page line uses the singular only for exactly 1, so 0 gives "0 Seiten" and 3 gives "3
        // Seiten". The ScrollViewer caps the result area at 420 px inside the height-sized window.
        win.Content = new StackPanel { Margin = new Thickness(22), Spacing = 12, Children = {
            new TextBlock { Text = fileName ?? "Dokument", FontSize = 17, FontWeight = FontWeight.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis },
            new TextBlock { Text = pages == 1 ? "1 Seite" : $"{pages} Seiten", FontSize = 12, Opacity = 0.6 },
            new ScrollViewer { MaxHeight = 420, Content = body },
            Ui.Buttons(close) } };

        // Running produce from Opened rather than before ShowDialog means the window is already
        // visible when produce starts, so it can act as an owner. The handler is async void, so
        // its exceptions must be caught inside it.
        win.Opened += async (_, _) =>
        {
            try
            {
                var s = await produce(win);
                // Clearing first removes the busy panel before the results are added.
                body.Children.Clear();
                body.Children.Add(new SelectableTextBlock { Text = s.Intro, TextWrapping = TextWrapping.Wrap });
                foreach (var p in s.Points)
                    body.Children.Add(new DockPanel { Children = {
                        new TextBlock { Text = "•", Width = 16, [DockPanel.DockProperty] = Dock.Left },
                        new SelectableTextBlock { Text = p, TextWrapping = TextWrapping.Wrap } } });
            }
            catch (Exception ex)
            {
                // Provider messages are written for the user; anything else is shown with its type.
                body.Children.Clear();
                // An AiProviderException message is shown unchanged. Any other exception is
                // prefixed with its type name, for example "…: HttpRequestException – " followed
                // by its message.
                body.Children.Add(new TextBlock { TextWrapping = TextWrapping.Wrap, Text = ex is Norsavio.Core.Ai.AiProviderException
                    ? ex.Message : "Die Zusammenfassung ist fehlgeschlagen: " + ex.GetType().Name + " – " + ex.Message });
            }
        };
        await win.ShowDialog(owner);
    }
}
