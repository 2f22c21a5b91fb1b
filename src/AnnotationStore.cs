using System.Collections.Generic;
using Norsavio.Core;

namespace Norsavio;

/// <summary>Die Anmerkungen eines ganzen Dokuments.</summary>
public static class AnnotationStore
{
    /// <summary>Alle Anmerkungen aller Seiten: Kind = Untertyp (z. B. "FreeText"), Text = Inhalt. Ohne Dokument leer.</summary>
    public static IEnumerable<(string Kind, string Text)> Read(PdfEngine eng, byte[]? pdf)
    {
        if (pdf == null) yield break;
        for (int page = 0; page < eng.PageCount; page++)
            foreach (var a in Annots.List(pdf, page))
                yield return (a.Subtype, a.Contents);
    }
}
