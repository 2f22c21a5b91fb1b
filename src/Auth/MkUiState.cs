namespace Norsavio;

/// <summary>Zustand der Konto-Einträge im Hilfe-Menü (für MainWindow.ApplyMkUi).</summary>
internal struct MkUiState
{
    public bool signed;
    public bool pro;
    public string status;
}
