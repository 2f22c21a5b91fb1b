using System;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
namespace Norsavio;

public static class AppInfo
{
	public static string DisplayVersion {
		get {
			Assembly a = typeof(AppInfo).Assembly;
			string? inf = a.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
			// Build metadata after '+' is cut off, e.g. "1.4.2+abc123" shows as "1.4.2".
			if (!string.IsNullOrWhiteSpace(inf)) { int i = inf.IndexOf('+'); return (i > 0 ? inf.Substring(0, i) : inf).Trim(); }
			Version? v = a.GetName().Version;
			if (v == null) return "0.0";
			// Without a build number only major.minor is shown, e.g. "3.1".
			return v.Build < 0 ? v.Major + "." + v.Minor : v.ToString();
		}
	}

	/// <summary>Version für den Update-Vergleich und die Update-Meldungen, wie <see cref="Updater.Current"/>.</summary>
	public static string Version => Updater.Current.ToString();

	public static string Platform =>
		OperatingSystem.IsWindows() ? "Windows" : OperatingSystem.IsMacOS() ? "macOS" : OperatingSystem.IsLinux() ? "Linux" : RuntimeInformation.OSDescription;

	public static string Arch => RuntimeInformation.ProcessArchitecture.ToString().ToLowerInvariant();

	public static string Runtime => RuntimeInformation.FrameworkDescription;

	/// <summary>Git-Stand des Builds: das, was DisplayVersion hinter dem '+' abschneidet; null ohne Angabe.</summary>
	public static string? HeadHash {
		get {
			string? inf = typeof(AppInfo).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
			int i = inf?.IndexOf('+') ?? -1;
			return i > 0 && i + 1 < inf!.Length ? inf.Substring(i + 1) : null;
		}
	}

	/// <summary>Der PDF-Kern (Norsavio.Core) ist in dieses Programm eingebaut und trägt seine Version.</summary>
	public static string? CoreVersion => typeof(Norsavio.Core.UpdatePackage).Assembly.GetName().Version?.ToString();

	/// <summary>Version des PDFium-Pakets, beim Bauen eingetragen (Norsavio.csproj).</summary>
	public static string? Pdfium => Meta("Pdfium");

	public static string? OxVersion => LibVersion(typeof(DocumentFormat.OpenXml.OpenXmlElement).Assembly);

	public static string? AvaloniaVersion => LibVersion(typeof(Avalonia.Application).Assembly);

	/// <summary>Datum des Builds (JJJJ-MM-TT), beim Bauen eingetragen.</summary>
	public static string? BuildDate => Meta("BuildDate");

	/// <summary>Offizielle Ausgaben tragen beim Bauen ihren Kanal ein; ohne ihn ist es ein eigener Build.</summary>
	public static bool IsUnofficial => string.IsNullOrEmpty(Meta("Channel"));

	static string? Meta(string key) =>
		typeof(AppInfo).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().FirstOrDefault(m => m.Key == key)?.Value;

	static string? LibVersion(Assembly a) {
		string? inf = a.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
		if (string.IsNullOrWhiteSpace(inf)) return a.GetName().Version?.ToString();
		int i = inf.IndexOf('+');
		return i > 0 ? inf.Substring(0, i) : inf;
	}
}
