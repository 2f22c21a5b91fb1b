/*
 * Builds and manages the main window's AI chat side panel: a toolbar button toggles the panel, and
 * whether the button and panel may show depends on whether AI use is currently allowed.
 * ToggleAiChat flips the panel's visibility, then UpdateAiUi brings the button and the _aiChatOpen
 * flag in line with it. On opening, the stored width is applied, the input gets focus and the chat
 * is scrolled. Fields hold the panel controls, drag-resize values, the conversation history and a
 * case-insensitive string map.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Rendering.Composition;
using Avalonia.Styling;
using Avalonia.Threading;
using Norsavio.Core;

namespace Norsavio;

public partial class MainWindow : Window
{
    private Border _aiChatPanel = null!;
    private ScrollViewer _aiChatScroll = null!;
    private StackPanel _aiChatMessages = null!;
    private TextBox _aiChatInput = null!;
    private TextBlock _aiChatStatus = null!;
    private bool _aiChatOpen;
    private bool _aiChatBusy;
    private double _aiChatPreferredWidth = 380d;
    private double _aiChatDragStartX;
    private double _aiChatDragStartWidth;
    private bool _aiChatDragging;
    private readonly List<(string Role, string Content)> _aiHistory = new();
    private readonly Dictionary<string, string> _aiPrivacyMap = new(StringComparer.OrdinalIgnoreCase);
    private byte[]? _aiChatContextBytes;
    private string _aiChatFilteredContext = "";

    /// <summary>
    /// True when the environment variable NORSAVIO_AI_UI equals "1" or any command-line argument
    /// names one of the listed AI dialogs. It is re-evaluated on every access.
    /// </summary>
    private static bool AiTestUi =>
        Environment.GetEnvironmentVariable("NORSAVIO_AI_UI") == "1" ||
        Environment.GetCommandLineArgs().Any(a => a is "--dialog=aisummary" or "--dialog=aichat" or "--dialog=aifilter" or "--dialog=kimenu");
    /// <summary>
    /// In that test mode, availability depends only on the session's Pro flag. Otherwise it depends
    /// on whether the auto-enable setting allows sending.
    /// </summary>
    private bool AiUiOn => AiTestUi ? Auth.MkSession.IsPro : Auth.MkAiAutoEnable.AllowsSend();
    private bool HasAiKey => Core.Ai.AiProviders.Current.IsConfigured;
    /// <summary>
    /// Chooses the text by the current provider: a sign-in hint when the catalog classes its id as
    /// kanzlei, a dedicated message for id "mistral", and otherwise a generic message that inserts
    /// the provider's DisplayName.
    /// </summary>
    private static string MissingAiKeyMessage()
    {
        var p = Core.Ai.AiProviders.Current;
        return Core.Ai.AiCatalog.IsKanzlei(p.Id)
            ? "Bitte zuerst bei ZalroRen anmelden. Die Anmeldung findest du unter Hilfe → Anmelden."
            : p.Id == "mistral"
                ? "Der Mistral-API-Schlüssel fehlt. Bitte trage ihn in den Einstellungen unter „KI-Funktionen“ ein."
                : "Der API-Schlüssel für " + p.DisplayName + " fehlt. Bitte trage ihn in den Einstellungen unter „KI-Funktionen“ ein.";
    }
    /// <summary>
    /// Each tuple becomes an AiChatMessage with the same role and content, collected into a new
    /// list.
    /// </summary>
    private static List<Core.Ai.AiChatMessage> ToAiMessages(IEnumerable<(string Role, string Content)> messages) =>
        messages.Select(m => new Core.Ai.AiChatMessage(m.Role, m.Content)).ToList();

    /// <summary>
    /// The class "pfki" lets styles target this button, and each click toggles the chat panel.
    /// </summary>
    private Button BuildAiChatButton()
    {
        var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5, VerticalAlignment = VerticalAlignment.Center };
        content.Children.Add(new TextBlock { Text = "✨", FontSize = 13d, VerticalAlignment = VerticalAlignment.Center });
        content.Children.Add(new TextBlock { Text = I18n.S("AiBtn"), FontSize = 12.5d, FontWeight = FontWeight.SemiBold,
            Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Center });
        var b = new Button { Content = content, Height = 28d, MinHeight = 0d, Padding = new Thickness(10d, 0d, 10d, 2d),
            CornerRadius = new CornerRadius(8d), Background = new SolidColorBrush(Color.Parse(TB.A4Accent)),
            Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Center };
        b.Classes.Add("pfki");
        ToolTip.SetTip(b, I18n.S("AiChatOpen"));
        b.Click += (_, _) => ToggleAiChat();
        return b;
    }

    /// <summary>
    /// Checks in priority order: the selection in whichever TextBox has focus, then the SearchBox
    /// selection if it is focused, then the text of the selected block. Empty or whitespace-only
    /// text is skipped at each step. It returns null when nothing matches or any step throws.
    /// </summary>
    private string? SelectedDocumentText()
    {
        try
        {
            if (FocusManager?.GetFocusedElement() is TextBox textBox && !string.IsNullOrWhiteSpace(textBox.SelectedText))
                return textBox.SelectedText;
            if (SearchBox.IsFocused && !string.IsNullOrWhiteSpace(SearchBox.SelectedText))
                return SearchBox.SelectedText;
            var selected = _selBlock;
            if (selected is { } block && !string.IsNullOrWhiteSpace(block.Item2.Text))
                return block.Item2.Text;
        }
        catch { }
        return null;
    }
    /// <summary>
    /// These brushes are chosen by WinDark and newly allocated on every access, so controls built
    /// after a theme switch get the matching colours.
    /// </summary>
    private static IBrush AiBgBrush => WinDark ? new SolidColorBrush(Color.Parse("#1C1D20")) : Brushes.White;
    private static IBrush AiTextBrush => WinDark ? new SolidColorBrush(Color.Parse("#E5E7EB")) : new SolidColorBrush(Color.Parse("#1F2937"));
    private static IBrush AiMuteBrush => WinDark ? new SolidColorBrush(Color.Parse("#9CA3AF")) : new SolidColorBrush(Color.Parse("#6B7280"));
    private static IBrush AiLineBrush => WinDark ? new SolidColorBrush(Color.Parse("#2C2E33")) : new SolidColorBrush(Color.Parse("#E5E7EB"));
    private static IBrush AiHoverBrush => WinDark ? new SolidColorBrush(Color.Parse("#2A2C31")) : new SolidColorBrush(Color.Parse("#F3F4F6"));
    /// <summary>
    /// When AI is disallowed, the panel is hidden and the open flag cleared before the button is
    /// updated.
    /// </summary>
    private void ApplyAiSettings() { if (!AiUiOn && _aiChatPanel != null) { _aiChatPanel.IsVisible = false; _aiChatOpen = false; } UpdateAiUi(); }
    private void UpdateAiUi()
    {
        bool on = AiUiOn;
        if (_aiChatBtn != null) _aiChatBtn.IsVisible = on;
        if (!on && _aiChatPanel != null) _aiChatPanel.IsVisible = false;
        // The flag mirrors the panel's visibility and stays false while the panel has not been
        // built.
        _aiChatOpen = _aiChatPanel?.IsVisible == true;
    }
    private void ToggleAiChat()
    {
        // Does nothing while AI is off or before the panel exists.
        if (!AiUiOn || _aiChatPanel == null) return;
        _aiChatPanel.IsVisible = !_aiChatPanel.IsVisible;
        UpdateAiUi();
        if (_aiChatPanel.IsVisible)
        {
            ApplyAiChatWidth();
            _aiChatInput?.Focus();
            ScrollAiChat();
        }
    }

}
