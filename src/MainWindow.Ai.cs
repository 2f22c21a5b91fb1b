/*
 * Builds the AI chat panel in code and keeps its width and message list in step with the user.
 * BuildAiUi adds a floating chat button over the viewer and a hidden panel docked at the right,
 * holding a header, a scrolling message list, a status line and an input row. A grip on the
 * panel's left edge drives a drag resize through _aiChatDragging, _aiChatDragStartX and
 * _aiChatDragStartWidth. ApplyAiChatWidth turns _aiChatPreferredWidth into the clamped panel
 * width, and EndAiChatResize saves the final width to AppSettings. ApplyAiChatWidth and
 * AddAiMessage return early while the controls that BuildAiUi creates are still null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace Norsavio;

// KI-Chat: Aufbau des Seitenpanels, Nachrichten, Breite und Größenänderung.
public partial class MainWindow
{
    /// <summary>
    /// Builds the chat button (floating over the viewer) and the hidden chat panel docked at the
    /// right of the viewer; both follow <see cref="AiUiOn"/>.
    /// </summary>
    private void BuildAiUi()
    {
        // The saved width may lie outside the allowed range; ApplyAiChatWidth clamps it when the
        // panel is sized.
        _aiChatPreferredWidth = AppSettings.AiChatWidth;
        _aiChatBtn = BuildAiChatButton();
        _aiChatBtn.HorizontalAlignment = HorizontalAlignment.Right;
        _aiChatBtn.VerticalAlignment = VerticalAlignment.Bottom;
        _aiChatBtn.Margin = new Thickness(0, 0, 22, 18);
        // The button goes into the last Panel child of ViewerHost; if there is none, the
        // null-conditional skips adding it.
        ViewerHost.Children.OfType<Panel>().LastOrDefault()?.Children.Add(_aiChatBtn);

        var title = new TextBlock { Text = "KI-Assistent", FontSize = 14, FontWeight = FontWeight.SemiBold,
            Foreground = AiTextBrush, VerticalAlignment = VerticalAlignment.Center };
        var settings = new Button { Content = "⚙", Padding = new Thickness(6, 2), Background = Brushes.Transparent };
        ToolTip.SetTip(settings, "Einstellungen der KI-Funktionen");
        settings.Click += AiChatSettings_Click;
        var close = new Button { Content = "✕", Padding = new Thickness(6, 2), Background = Brushes.Transparent };
        ToolTip.SetTip(close, "Chat schließen");
        close.Click += AiChatClose_Click;
        var headerButtons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2, HorizontalAlignment = HorizontalAlignment.Right };
        headerButtons.Children.Add(settings);
        headerButtons.Children.Add(close);
        var header = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Margin = new Thickness(12, 8, 8, 8) };
        header.Children.Add(title);
        Grid.SetColumn(headerButtons, 1);
        header.Children.Add(headerButtons);

        _aiChatMessages = new StackPanel { Spacing = 8, Margin = new Thickness(12, 4, 12, 8) };
        // HasAiKey is checked only here, so the setup link shows only when no provider was
        // configured at the time the panel was built.
        if (!HasAiKey)
        {
            // Without a configured provider the first line points to the settings.
            var setup = new Button { Content = "KI-Anbieter einrichten …", Padding = new Thickness(0), Background = Brushes.Transparent,
                Foreground = new SolidColorBrush(Color.Parse("#2563EB")), Cursor = new Cursor(StandardCursorType.Hand) };
            setup.Click += AiSetupLink_Click;
            _aiChatMessages.Children.Add(setup);
        }
        _aiChatScroll = new ScrollViewer { Content = _aiChatMessages };
        _aiChatStatus = new TextBlock { Text = "KI antwortet …", FontSize = 12, Foreground = AiMuteBrush,
            Margin = new Thickness(12, 0, 12, 4), IsVisible = false };
        _aiChatInput = new TextBox { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MaxHeight = 120,
            PlaceholderText = "Frage zum Dokument oder Befehl …" };
        _aiChatInput.KeyDown += AiChatInput_KeyDown;
        var send = new Button { Content = "Senden", Margin = new Thickness(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Bottom };
        send.Classes.Add("accent");
        send.Click += AiChatSend_Click;
        var inputRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Margin = new Thickness(12, 4, 12, 12) };
        inputRow.Children.Add(_aiChatInput);
        Grid.SetColumn(send, 1);
        inputRow.Children.Add(send);

        var body = new DockPanel();
        DockPanel.SetDock(header, Dock.Top);
        body.Children.Add(header);
        DockPanel.SetDock(inputRow, Dock.Bottom);
        body.Children.Add(inputRow);
        DockPanel.SetDock(_aiChatStatus, Dock.Bottom);
        body.Children.Add(_aiChatStatus);
        // The scroll viewer is added last and has no dock, so it fills the space left between the
        // header and the bottom rows. The input row was docked first, so the status line sits just
        // above it.
        body.Children.Add(_aiChatScroll);

        // The grip on the left edge widens the panel when dragged to the left.
        var grip = new Border { Width = 6, Background = Brushes.Transparent, Cursor = new Cursor(StandardCursorType.SizeWestEast) };
        grip.PointerPressed += (_, e) =>
        {
            if (!e.GetCurrentPoint(grip).Properties.IsLeftButtonPressed) return;
            _aiChatDragging = true;
            _aiChatDragStartX = e.GetPosition(this).X;
            // Before the first layout pass Bounds.Width is 0, so the drag starts from the
            // preferred width instead.
            _aiChatDragStartWidth = _aiChatPanel.Bounds.Width > 0 ? _aiChatPanel.Bounds.Width : _aiChatPreferredWidth;
            // Capturing the pointer keeps move events coming after the pointer leaves the 6-pixel
            // grip.
            e.Pointer.Capture(grip);
            e.Handled = true;
        };
        grip.PointerMoved += (_, e) =>
        {
            if (!_aiChatDragging) return;
            // For example, a drag that starts at X 800 with width 400 and moves to X 750 gives
            // 450.
            _aiChatPreferredWidth = _aiChatDragStartWidth + (_aiChatDragStartX - e.GetPosition(this).X);
            ApplyAiChatWidth();
        };
        // EndAiChatResize returns early once _aiChatDragging is false, so a second call to end the
        // same drag does nothing.
        grip.PointerReleased += (_, e) => { e.Pointer.Capture(null); EndAiChatResize(); };
        grip.PointerCaptureLost += AiChatGrip_CaptureLost;

        var layout = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };
        layout.Children.Add(grip);
        Grid.SetColumn(body, 1);
        layout.Children.Add(body);
        _aiChatPanel = new Border { Child = layout, Background = AiBgBrush, BorderBrush = AiLineBrush,
            BorderThickness = new Thickness(1, 0, 0, 0), IsVisible = false };
        DockPanel.SetDock(_aiChatPanel, Dock.Right);
        // The viewer stays the last (filling) child of the dock panel.
        ViewerHost.Children.Insert(0, _aiChatPanel);
        ViewerHost.SizeChanged += AiChatHost_SizeChanged;
        UpdateAiUi();
    }

    /// <summary>The preferred width, kept between 300 pixels and all but 240 pixels of the viewer.</summary>
    private void ApplyAiChatWidth()
    {
        if (_aiChatPanel == null) return;
        double host = ViewerHost?.Bounds.Width ?? 0;
        // With a host 1000 wide the maximum is 760. With a host 500 wide it is Max(300, 260) =
        // 300, so the panel is held at 300. Before layout the host width is 0, and only the 300
        // floor applies. The maximum is never below 300, so Math.Clamp never gets a minimum larger
        // than its maximum.
        double max = host > 0 ? Math.Max(300, host - 240) : double.PositiveInfinity;
        _aiChatPanel.Width = Math.Clamp(_aiChatPreferredWidth, 300, max);
    }

    private void EndAiChatResize()
    {
        if (!_aiChatDragging) return;
        _aiChatDragging = false;
        // This takes the width after clamping, so a drag past a limit saves the limit rather than
        // the raw pointer value. A NaN width, meaning none was set, keeps the preferred width.
        _aiChatPreferredWidth = _aiChatPanel?.Width is double w && !double.IsNaN(w) ? w : _aiChatPreferredWidth;
        // The setting holds whole pixels, e.g. 451.6 is stored as 452.
        AppSettings.AiChatWidth = (int)Math.Round(_aiChatPreferredWidth);
    }

    /// <summary>Scrolls to the newest message once the layout has measured it.</summary>
    private void ScrollAiChat() =>
        Dispatcher.UIThread.Post(() => _aiChatScroll?.ScrollToEnd(), DispatcherPriority.Background);

    /// <summary>
    /// Adds a chat bubble: the user's on the right, the assistant's on the left. A proposed action
    /// gets a button; it runs only when the user clicks it.
    /// </summary>
    private void AddAiMessage(bool fromUser, string text, AiAction? action = null)
    {
        if (_aiChatMessages == null) return;
        var stack = new StackPanel { Spacing = 6 };
        // A null text shows as an empty bubble.
        stack.Children.Add(new SelectableTextBlock { Text = text ?? "", TextWrapping = TextWrapping.Wrap, FontSize = 13,
            Foreground = fromUser ? Brushes.White : AiTextBrush });
        if (action != null)
        {
            var run = new Button { Content = string.IsNullOrWhiteSpace(action.Label) ? "Ausführen" : action.Label,
                HorizontalAlignment = HorizontalAlignment.Left };
            run.Classes.Add("accent");
            run.Click += async (_, _) =>
            {
                // One click runs the action once.
                run.IsEnabled = false;
                // The button is never enabled again, so the same bubble cannot run the action a
                // second time.
                await AiActRunAsync(action);
            };
            stack.Children.Add(run);
        }
        // The bubble width is fixed when the bubble is added: 60 less than the panel width, and
        // never below 200. A 420-wide panel gives 360. Resizing the panel later does not change
        // existing bubbles.
        _aiChatMessages.Children.Add(new Border
        {
            Child = stack,
            Padding = new Thickness(10, 7),
            CornerRadius = new CornerRadius(10),
            MaxWidth = Math.Max(200, (_aiChatPanel?.Width is double w && !double.IsNaN(w) ? w : _aiChatPreferredWidth) - 60),
            HorizontalAlignment = fromUser ? HorizontalAlignment.Right : HorizontalAlignment.Left,
            Background = fromUser ? new SolidColorBrush(Color.Parse("#7C3AED")) : AiHoverBrush,
        });
        ScrollAiChat();
    }

    /// <summary>
    /// System prompt for one-shot requests (summary): the request names the provider's
    /// placeholders rule, so originals replaced by the privacy filter come back restorable.
    /// </summary>
    private static string ProviderAwarePing(string systemPrompt) =>
        systemPrompt + " Personenbezogene Angaben sind durch Platzhalter wie [Person 1] ersetzt; übernimm sie unverändert mit eckigen Klammern.";
}
