/*
 * Builds in-window tool dialogs on the overlay layer, along with the small text, pill and
 * section-label factories they use, a folder picker, and a chooser for size-estimate status pills.
 * ShowToolDialog clears the layer and sizes a card from the current window and viewer bounds. It
 * then assembles a header, a scrollable body and a footer with cancel and primary buttons. The
 * scroll viewer and primary button go into fields shared with the rest of the class. Both the
 * close and cancel buttons end the dialog through CloseToolDialog.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Norsavio.Core;

namespace Norsavio;

public partial class MainWindow
{
    private void ShowToolDialog(string title, string subtitle, double requestedWidth, Control body, string primaryText, Func<Task> primary, Func<Control?>? footerExtra = null)
    {
        // If EnsureToolLayer still leaves no layer, the method returns and no dialog is shown.
        EnsureToolLayer();
        if (_toolLayer is null) return;
        // Clearing first replaces any dialog already open, so the layer holds one card at a time.
        _toolLayer.Children.Clear();
        _toolLayer.IsVisible = true;

        // Bounds stays zero until the first layout pass, so the set Width and Height serve as
        // fallbacks.
        var windowWidth = Bounds.Width > 0 ? Bounds.Width : Width;
        // An unmeasured viewer is estimated as window width minus 230, never below 360.
        var viewerWidth = ViewerHost.Bounds.Width > 0 ? ViewerHost.Bounds.Width : Math.Max(360, windowWidth - 230);
        // For example, a requested width of 720 with a 600-wide viewer gives min(720, max(360,
        // 552)) = 552; a 300-wide viewer still yields 360.
        var width = Math.Min(requestedWidth, Math.Max(360, viewerWidth - 48));
        var windowHeight = Bounds.Height > 0 ? Bounds.Height : Height;
        // The body may grow to the window height minus 310, with a floor of 260: an 800-high
        // window gives 490 and a 500-high window gives 260.
        var scrollMax = Math.Max(260, windowHeight - 310);

        var header = new StackPanel { Spacing = 3, VerticalAlignment = VerticalAlignment.Center };
        header.Children.Add(Txt(title, 19, bold: true));
        header.Children.Add(Txt(subtitle, 12.5, muted: true));
        var closeButton = new Button { Classes = { "pficon" }, Content = LIcon("x", 16) };
        ToolTip.SetTip(closeButton, L.T("Schließen"));
        closeButton.Click += (_, _) => CloseToolDialog();
        var headerGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 12 };
        Grid.SetColumn(closeButton, 1);
        headerGrid.Children.Add(header);
        headerGrid.Children.Add(closeButton);
        var headerBorder = new Border { Classes = { "pfmocksplit" }, Padding = new Thickness(22, 17, 16, 12), BorderThickness = new Thickness(0, 0, 0, 1), Child = headerGrid };

        _toolScroll = new ScrollViewer
        {
            Content = body,
            MaxHeight = scrollMax,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        };

        var cancelButton = new Button { Content = L.T("Abbrechen"), Classes = { "pfbtn" } };
        cancelButton.Click += (_, _) => CloseToolDialog();
        var primaryButton = new Button { Content = L.T(primaryText), Classes = { "pfbtn", "pri" }, MinWidth = 150 };
        _toolPrimary = primaryButton;
        _toolPrimaryText = L.T(primaryText);
        StelleKontrastSicher(primaryButton);
        primaryButton.Click += async (_, _) =>
        {
            // Cancellation is swallowed silently, and any other exception is reported through
            // Error, so nothing escapes the async event handler.
            try { await primary(); }
            catch (OperationCanceledException) { }
            catch (Exception ex) { await Error(ex); }
        };
        var actions = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Spacing = 8 };
        actions.Children.Add(cancelButton);
        actions.Children.Add(primaryButton);
        // footerExtra runs once per dialog; if it is absent or returns null, the default note
        // about everything staying local is shown.
        var footer = footerExtra?.Invoke() ?? Txt(L.T("Alles bleibt lokal auf diesem Rechner – nichts wird hochgeladen."), 11.5, muted: true);
        var footerGrid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 16 };
        Grid.SetColumn(actions, 1);
        footerGrid.Children.Add(footer);
        footerGrid.Children.Add(actions);
        var footerBorder = new Border { Classes = { "pfmocksplit" }, Padding = new Thickness(22, 12, 22, 15), BorderThickness = new Thickness(0, 1, 0, 0), Child = footerGrid };
        var cardLayout = new DockPanel { LastChildFill = true };
        DockPanel.SetDock(headerBorder, Dock.Top);
        DockPanel.SetDock(footerBorder, Dock.Bottom);
        cardLayout.Children.Add(headerBorder);
        cardLayout.Children.Add(footerBorder);
        // The scroll viewer is added last so that LastChildFill gives it the space between the
        // docked header and footer.
        cardLayout.Children.Add(_toolScroll);

        var card = new Border
        {
            Classes = { "pfmockcard" },
            Width = width,
            MaxHeight = Math.Max(420, windowHeight - 90),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(18),
            Child = cardLayout
        };
        _toolLayer.Children.Add(card);
    }

    /// <summary>
    /// An explicit color string overrides the theme; otherwise the muted flag picks between the two
    /// text style classes. Color.Parse throws on a string it cannot read.
    /// </summary>
    private static TextBlock Txt(string text, double size = 12.5, bool bold = false, bool muted = false, string? color = null)
    {
        var block = new TextBlock { Text = text, FontSize = size, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
        if (bold) block.FontWeight = FontWeight.SemiBold;
        if (color is not null) block.Foreground = new SolidColorBrush(Color.Parse(color));
        else block.Classes.Add(muted ? "pfmute" : "pftext");
        return block;
    }

    /// <summary>
    /// Builds a rounded badge whose background and text colors are parsed from the given strings on
    /// every call.
    /// </summary>
    private static Border Pill(string text, string bg, string fg, double size = 10.5) => new()
    {
        Background = new SolidColorBrush(Color.Parse(bg)),
        CornerRadius = new CornerRadius(20),
        Padding = new Thickness(7, 2),
        VerticalAlignment = VerticalAlignment.Center,
        Child = new TextBlock { Text = text, FontSize = size, Foreground = new SolidColorBrush(Color.Parse(fg)), FontWeight = FontWeight.SemiBold }
    };

    private static TextBlock Section(string text) => new()
    {
        Text = text.ToUpperInvariant(),
        FontSize = 10.5,
        FontWeight = FontWeight.SemiBold,
        LetterSpacing = 0.6,
        Margin = new Thickness(1, 2, 1, 1),
        Classes = { "pfmute" }
    };

    private async Task<string?> PickFolder(string title)
    {
        var result = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions { Title = L.T(title) });
        // Only the first chosen folder is used. The result is null when the picker is cancelled or
        // the folder has no local path.
        return result.FirstOrDefault()?.TryGetLocalPath();
    }

    private static string OverText(long limit) => string.Format(L.T("über {0}"), EstBelege.FormatSize(limit));
    /// <summary>
    /// When after is true, only expected is compared with the limit. Otherwise a current size
    /// within the limit counts as in target. If it is not, expected decides between "wird
    /// angepasst" and the over-limit text. For example, now 12, expected 8 and limit 10 with after
    /// false gives "wird angepasst".
    /// </summary>
    private static (string Text, string Bg, string Fg) EstStatus(long now, long expected, long limit, bool after)
    {
        if (after) return expected <= limit ? (L.T("im Ziel"), "#DCFCE7", "#15803D")
                                           : (OverText(limit), "#FEF3C7", "#B45309");
        if (now <= limit) return (L.T("im Ziel"), "#DCFCE7", "#15803D");
        return expected <= limit ? (L.T("wird angepasst"), "#FEF3C7", "#B45309")
                                : (OverText(limit), "#FEF3C7", "#B45309");
    }
}
