using System.Collections.Generic;

namespace Norsavio;

/// <summary>Oberflächentexte über einen Schlüssel, deutsch oder englisch wie <see cref="L.En"/>.</summary>
public static class I18n
{
    static readonly Dictionary<string, (string De, string En)> Texts = new()
    {
        ["AiBtn"] = ("KI", "AI"),
        ["AiChatOpen"] = ("KI-Chat öffnen", "Open AI chat"),
    };

    /// <summary>Text zum Schlüssel; ein unbekannter Schlüssel wird selbst gezeigt.</summary>
    public static string S(string key) => Texts.TryGetValue(key, out var t) ? (L.En ? t.En : t.De) : key;
}
