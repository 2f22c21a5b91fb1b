using System;
using System.Reflection;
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
}
