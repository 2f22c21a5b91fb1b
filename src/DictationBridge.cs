using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;

namespace Norsavio;

/// <summary>Brücke zur Spracheingabe des Systems (Windows-Spracheingabe, macOS-Diktat, IBus unter Linux).
/// Sie schreibt über die Texteingabe von Avalonia in das Textfeld mit dem Tastaturfokus – aber nur im
/// aktiven Fenster.</summary>
public static class DictationBridge
{
    /// <summary>Sobald der anstehende Fokuswechsel verarbeitet ist, wird das Fenster aktiviert, dessen
    /// Textfeld den Fokus hat, damit die Spracheingabe dort ankommt.</summary>
    public static async Task SetFocusAsync()
    {
        await Dispatcher.UIThread.InvokeAsync(() => { }, DispatcherPriority.Input);
        if (Application.Current?.ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime life) return;
        foreach (var w in life.Windows)
            if (!w.IsActive && w.FocusManager?.GetFocusedElement() is TextBox) { w.Activate(); return; }
    }
}
