namespace Norsavio.Core;

/// <summary>
/// Global memory budget for the document snapshot history.
/// Each document keeps full byte[] snapshots in its Undo/Redo stacks.
/// With e. g. 30 open tabs and 40 steps, the history alone reaches gigabytes.
/// This shrinks the OLDEST steps first. It works per document front only,
/// so each Undo/Redo chain stays intact. It stops once the global total is
/// back under the cap.
/// </summary>
public static class UndoBudget
{
    /// <summary>512 MB for ALL snapshots of ALL documents.</summary>
    public const long DefaultCap = 512L * 1024 * 1024;

    public sealed record Doc(List<byte[]> Undo, List<byte[]> Redo, bool Active);

    /// <summary>
    /// The long cast keeps sums past 2 GB from overflowing int.
    /// </summary>
    private static long Bytes(Doc d) =>
        d.Undo.Sum(x => (long)x.Length) + d.Redo.Sum(x => (long)x.Length);

    public static long Size(IEnumerable<Doc> docs) => docs.Sum(Bytes);

    /// <summary>Trims up to the cap; returns the number of dropped steps.</summary>
    public static int Trim(IReadOnlyList<Doc> docs, long cap, int keepActive = 1)
    {
        // The total is computed once and then decremented, so the lists must not change from
        // elsewhere during Trim.
        long total = Size(docs);
        int dropped = 0;
        while (total > cap)
        {
            // Non-active docs first, biggest history first.
            // Only when those are empty does the active history go, then keeping keepActive steps.
            var victim =
                docs.Where(d => !d.Active && d.Undo.Count + d.Redo.Count > 0).OrderByDescending(Bytes).FirstOrDefault()
                ?? docs.Where(d => d.Active && d.Undo.Count + d.Redo.Count > keepActive).FirstOrDefault();
            // If nothing can be trimmed, the loop ends and the total may stay above cap.
            if (victim == null) break;
            // For the active document, undo steps are taken first until keepActive remain, then
            // redo steps. When the active document has no redo steps left, undo is trimmed below
            // keepActive only while undo plus redo exceed keepActive.
            if (victim.Redo.Count > 0 && (victim.Undo.Count == 0 || (victim.Active && victim.Undo.Count <= keepActive)))
            {
                // Only the redo future is left (or the active doc's
                // undo that must be preserved): drop the step next to
                // the tip.
                total -= victim.Redo[0].Length; victim.Redo.RemoveAt(0);
            }
            else
            {
                total -= victim.Undo[0].Length; victim.Undo.RemoveAt(0);
            }
            dropped++;
        }
        return dropped;
    }
}
