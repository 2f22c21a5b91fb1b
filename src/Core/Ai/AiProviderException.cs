using System;

namespace Norsavio.Core.Ai;

/// <summary>Fehler eines KI-Anbieters mit einer Meldung, die so angezeigt werden kann; Code und HTTP-Status fürs Fehler-Log.</summary>
public sealed class AiProviderException : Exception
{
    public AiProviderException(string message, string? code = null, int status = 0, Exception? inner = null)
        : base(message, inner)
    {
        Code = code;
        Status = status;
    }

    public string? Code { get; }
    public int Status { get; }
}
