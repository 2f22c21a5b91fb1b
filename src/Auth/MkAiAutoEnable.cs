using System.IO;

namespace Norsavio.Auth;

/// <summary>Einstellungsordner, KI-Freigabe für Pro-Konten und die Zustimmung zum KI-Versand.</summary>
public static class MkAiAutoEnable
{
    /// <summary>Benutzerbezogener Einstellungsordner (LocalApplicationData/Norsavio). Wirft nie.</summary>
    public static string SettingsDir()
    {
        try
        {
            var root = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            if (string.IsNullOrEmpty(root)) root = Path.GetTempPath();
            return Path.Combine(root, "Norsavio");
        }
        catch { return Path.Combine(Path.GetTempPath(), "Norsavio"); }
    }
}
