/*
 * Exception with a fixed German message: cancelled, nothing was sent.
 */
namespace Norsavio;

internal sealed class AiFilterCancelledException : System.Exception
{
    public AiFilterCancelledException() : base("Abgebrochen – es wurde nichts gesendet.") { }
}
