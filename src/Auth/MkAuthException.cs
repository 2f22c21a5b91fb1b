namespace Norsavio.Auth;

/// <summary>Fehler bei Anmeldung oder Sitzung. Message ist deutscher Text für den Benutzer;
/// Code ist ein kurzer Fehlercode (siehe KiFehlerLog.IsLoggableCode), Status der HTTP-Status (0 = keiner).</summary>
public class MkAuthException : Exception
{
    public string? Code { get; }
    public int Status { get; }

    public MkAuthException(string message, string? code = null, int status = 0, Exception? inner = null)
        : base(message, inner)
    {
        Code = code;
        Status = status;
    }
}

/// <summary>Der Konto-Server hat mit einem Fehler geantwortet (HTTP-Status und Fehlercode des Servers).</summary>
public class MkServiceResponseException : MkAuthException
{
    public MkServiceResponseException(string message, string? code, int status, Exception? inner = null)
        : base(message, code, status, inner) { }
}
