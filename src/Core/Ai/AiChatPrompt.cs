/*
 * Builds the system prompt for the document chat as one string. It appends fixed German
 * instructions, the document name, the page count and the current page, a bulleted list of the
 * allowed tools and the required JSON answer format. It then adds either the filtered document
 * text or an instruction to ask for that text. The result depends only on its arguments.
 */
using System.Collections.Generic;
using System.Text;

namespace Norsavio.Core.Ai;

/// <summary>Systemanweisung für den Dokument-Chat: Rahmen des Dokuments, erlaubte Werkzeuge und Antwortformat.</summary>
public static class AiChatPrompt
{
    /// <summary>
    /// currentPage is 1-based, and 0 or less is treated as a document without pages. The tools are
    /// listed in the order given, and an empty list leaves the heading with no entries under it.
    /// </summary>
    public static string Build(string documentName, int pages, int currentPage, string? context,
        IReadOnlyList<(string key, string description)> tools)
    {
        var sb = new StringBuilder();
        sb.AppendLine("Du bist der KI-Assistent eines PDF-Editors und antwortest auf Deutsch, kurz und sachlich.");
        sb.AppendLine("Personenbezogene Angaben wurden vor dem Senden durch Platzhalter wie [Person 1] oder [IBAN 1] ersetzt. "
            + "Übernimm solche Platzhalter unverändert (mit eckigen Klammern) in deine Antwort und versuche nicht, die Originale zu erraten.");
        sb.AppendLine();
        sb.AppendLine($"Dokument: {documentName}");
        sb.AppendLine($"Seitenzahl: {pages}");
        sb.AppendLine(currentPage > 0 ? $"Aktuelle Seite: {currentPage}" : "Aktuelle Seite: keine (das Dokument hat keine Seiten)");
        sb.AppendLine();
        sb.AppendLine("Du kannst eine Aktion vorschlagen; sie wird erst nach Bestätigung durch den Nutzer ausgeführt. Verfügbare Werkzeuge:");
        // Each tuple becomes one line, for example ("rotate", "…") gives "- rotate: …".
        foreach (var (key, description) in tools)
            sb.AppendLine($"- {key}: {description}");
        sb.AppendLine();
        sb.AppendLine("Antworte ausschließlich mit einem JSON-Objekt in diesem Format:");
        // This is a regular, non-interpolated string, so the braces are literal and only the
        // quotes need escaping.
        sb.AppendLine("{\"reply\":\"Antworttext\",\"action\":{\"tool\":\"<Werkzeug>\",\"pages\":[1,3],\"all\":false,\"degrees\":90,\"direction\":\"right\",\"label\":\"…\",\"term\":\"…\"},\"needs_document_text\":false}");
        sb.AppendLine("- \"action\" nur angeben, wenn der Nutzer eine Bearbeitung wünscht, sonst weglassen. \"tool\" muss eines der Werkzeuge oben sein.");
        sb.AppendLine("- \"pages\" sind Seitennummern ab 1, als Liste oder als Text wie \"1-3,5\" oder \"alle\"; für alle Seiten \"all\":true.");
        sb.AppendLine("- \"degrees\" (90, 180, 270) und \"direction\" (\"right\"/\"left\") nur beim Drehen, \"label\" für Beschriftungen, \"term\" für Suchbegriffe.");
        sb.AppendLine();
        // A null or whitespace-only context takes the else branch, which tells the model to set
        // needs_document_text to true instead of inventing content. With text present, the model
        // is told the flag stays false.
        if (!string.IsNullOrWhiteSpace(context))
        {
            sb.AppendLine("Gefilterter Dokumenttext (Abschnitte \"--- Seite N ---\"):");
            sb.AppendLine(context);
            sb.AppendLine();
            sb.AppendLine("Beantworte Fragen zum Inhalt nur anhand dieses Textes. \"needs_document_text\" ist false.");
        }
        else
        {
            sb.AppendLine("Der Dokumenttext wurde nicht mitgesendet. Brauchst du ihn für die Antwort (Frage zum Inhalt), "
                + "setze \"needs_document_text\":true und erfinde keinen Inhalt.");
        }
        // TrimEnd drops the newline left by the last AppendLine, so the prompt ends on its final
        // sentence.
        return sb.ToString().TrimEnd();
    }
}
