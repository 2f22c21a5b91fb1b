/*
 * Shows a modal, fixed-width "about" dialog that is built entirely in code from an AboutData
 * instance. The layout is a centred logo, the product name, the version and a build label, then a
 * two-column grid of labelled values, a licence credit line and an OK button. The returned task
 * completes once the dialog has been closed.
 */
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace Norsavio;

/// <summary>Angaben für „Über Norsavio“ (About_Click füllt sie aus AppInfo).</summary>
public sealed class AboutData
{
    /// <summary>
    /// Every property defaults to an empty string, so a value the caller does not fill in shows as
    /// an empty grid cell or text line instead of null.
    /// </summary>
    public string Version { get; set; } = "";
    public string Git { get; set; } = "";
    public string GitLabel { get; set; } = "";
    public string CoreVersion { get; set; } = "";
    public string Pdfium { get; set; } = "";
    public string OpenXml { get; set; } = "";
    public string Avalonia { get; set; } = "";
    public string Runtime { get; set; } = "";
    public string Platform { get; set; } = "";
    public string Date { get; set; } = "";
    public string Updates { get; set; } = "";
}

/// <summary>„Über Norsavio“: Logo, Version, Herkunft des Builds und die Versionen der Bestandteile.</summary>
public static class AboutWindow
{
    public static async Task Show(Window owner, AboutData d)
    {
        // Width is fixed at 460 while SizeToContent.Height lets the height follow the content, so
        // long values wrap onto more lines and make the window taller instead of wider.
        var win = new Window { Title = "Über Norsavio", Width = 460, SizeToContent = SizeToContent.Height, CanResize = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner, ShowInTaskbar = false };
        // IsDefault and IsCancel are both set, so Enter and Escape each click this button, and the
        // click handler closes the window.
        var ok = new Button { Content = "OK", IsDefault = true, IsCancel = true, HorizontalAlignment = HorizontalAlignment.Center,
            MinWidth = 90, HorizontalContentAlignment = HorizontalAlignment.Center };
        ok.Click += (_, _) => win.Close();

        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"), RowSpacing = 4, ColumnSpacing = 14,
            Margin = new Thickness(0, 8, 0, 0) };
        // Each call appends one Auto-height row and takes its index from the row count before
        // adding, so the first call fills row 0, the second row 1, and so on. The order of the
        // calls below is therefore the display order. The label stays in the grid's default column
        // 0, and the value is placed in column 1.
        void Row(string label, string value)
        {
            int r = grid.RowDefinitions.Count;
            grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            var l = new TextBlock { Text = label, FontSize = 12, Opacity = 0.6 };
            // A SelectableTextBlock lets the user select and copy version strings.
            var v = new SelectableTextBlock { Text = value, FontSize = 12, TextWrapping = TextWrapping.Wrap };
            Grid.SetRow(l, r); Grid.SetRow(v, r); Grid.SetColumn(v, 1);
            grid.Children.Add(l); grid.Children.Add(v);
        }
        Row("Git", d.Git);
        Row("Kern", d.CoreVersion);
        Row("PDFium", d.Pdfium);
        Row("OpenXML", d.OpenXml);
        Row("Avalonia", d.Avalonia);
        Row("Laufzeit", d.Runtime);
        Row("Plattform", d.Platform);
        Row("Erstellt", d.Date);
        Row("Updates", d.Updates);

        win.Content = new StackPanel { Margin = new Thickness(24), Spacing = 6, Children = {
            new Border { Child = MainWindow.Logo(72), HorizontalAlignment = HorizontalAlignment.Center },
            new TextBlock { Text = "Norsavio", FontSize = 20, FontWeight = FontWeight.SemiBold, HorizontalAlignment = HorizontalAlignment.Center },
            new TextBlock { Text = d.Version, Opacity = 0.7, HorizontalAlignment = HorizontalAlignment.Center },
            new TextBlock { Text = d.GitLabel, FontSize = 11.5, Opacity = 0.7, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center },
            grid,
            new TextBlock { Text = "Enthält: Lucide-Icons (ISC) · HEIC: libheif & libde265 (LGPL-3.0, github.com/strukturag)", FontSize = 11, Opacity = 0.55,
                TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 8, 0, 12) },
            ok }};
        // Awaiting ShowDialog keeps the caller suspended until the user closes the window.
        await win.ShowDialog(owner);
    }
}
