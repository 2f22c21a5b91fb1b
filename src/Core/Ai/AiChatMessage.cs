namespace Norsavio.Core.Ai;

/// <summary>Eine Nachricht im Chat-Verlauf: Rolle ("system", "user", "assistant") und Text.</summary>
public sealed record AiChatMessage(string Role, string Content);
