using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia.Controls;

namespace Norsavio;

/// <summary>Rückfragen vor dem Schließen geänderter Dokumente und beim Ablegen mehrerer PDFs.</summary>
public static class UnsavedDialog
{
    /// <summary>Ein geändertes Dokument: 0 = speichern, 1 = verwerfen, -1 = abbrechen.</summary>
    public static async Task<int> AskTab(Window owner, string name)
    {
        int r = await Dialogs.Ask(owner, "Ungespeicherte Änderungen",
            $"„{name}“ wurde geändert. Änderungen speichern?", "Speichern", "Nicht speichern", "Abbrechen");
        return r is 0 or 1 ? r : -1;
    }

    /// <summary>Alle geänderten Dokumente auf einmal: 0 = alle speichern, 1 = alle verwerfen, -1 = abbrechen.</summary>
    public static async Task<int> AskAll(Window owner, List<string> names)
    {
        int r = names.Count == 1
            ? await Dialogs.Ask(owner, "Ungespeicherte Änderungen",
                $"„{names[0]}“ wurde geändert. Änderungen speichern?", "Speichern", "Nicht speichern", "Abbrechen")
            : await Dialogs.Ask(owner, "Ungespeicherte Änderungen",
                $"{names.Count} Dokumente wurden geändert:\n• " + string.Join("\n• ", names) + "\n\nÄnderungen speichern?",
                "Alle speichern", "Alle verwerfen", "Abbrechen");
        return r is 0 or 1 ? r : -1;
    }

    /// <summary>Mehrere PDFs abgelegt: 0 = jedes in einem eigenen Tab, 1 = zu einem neuen Dokument zusammenführen,
    /// -1 = abbrechen.</summary>
    public static async Task<int> AskDrop(Window owner, int count)
    {
        int r = await Dialogs.Ask(owner, "PDFs öffnen",
            $"{count} PDF-Dateien abgelegt. Wie sollen sie geöffnet werden?",
            "Jede in eigenem Tab", "Zu einem Dokument zusammenführen", "Abbrechen");
        return r is 0 or 1 ? r : -1;
    }
}
