namespace KiFilter;

/// <summary>
/// Ein einzelner Treffer der Pseudonymisierung: wo im Text stand welcher
/// Originalwert unter welchem Platzhalter.
/// </summary>
public sealed record Hit(string Original, string Placeholder, string Category, int Start, int Length)
{
    /// <summary>
    /// Exclusive end offset: Start 4 with Length 3 gives End 7, the first character after the
    /// match.
    /// </summary>
    public int End => Start + Length;
}
