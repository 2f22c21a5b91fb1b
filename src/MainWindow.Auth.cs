/*
 * Reports the account state through three optional menu entries and turns a refused sign-in into a
 * logged error plus a message box that adds the service's status and code.
 */
using Avalonia.Controls;
using Norsavio.Auth;

namespace Norsavio;

public partial class MainWindow
{
    private void SetMkState(MenuItem? statusItem, MenuItem? login, MenuItem? logout, bool pro, bool signed, string status)
    {
        var s = new MkUiState { pro = pro, signed = signed, status = status };
        ApplyMkUi(statusItem, login, logout, ref s);
    }

    /// <summary>Abgelehnte Anmeldung: Text des Dienstes, dazu Status und Code der Antwort.</summary>
    private void ShowMkLoginFailure(MkServiceResponseException ex)
    {
        KiFehlerLog.Write(ex);
        // Only a non-zero status and a non-empty code are joined; for example status 401 with code
        // "x" gives "(Antwort des Anmeldedienstes: 401 · x)".
        var detail = ex.Status > 0 || !string.IsNullOrEmpty(ex.Code)
            ? "\n\n(Antwort des Anmeldedienstes: " + string.Join(" · ", new[] { ex.Status > 0 ? ex.Status.ToString() : null, ex.Code }.Where(x => !string.IsNullOrEmpty(x))) + ")"
            : "";
        // The dialog task is discarded, so the method returns without waiting for the box to
        // close.
        _ = Dialogs.Message(this, "Anmeldung fehlgeschlagen", ex.Message + detail);
    }
}
