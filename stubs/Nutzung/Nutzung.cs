// Stand-in for Norsavio's usage statistics (an analytics service, not rebuilt here): it keeps the
// once-a-day bookkeeping in AppSettings ("gestartet", "Dokument geöffnet") and sends nothing.
namespace Norsavio.Core;

public static class Nutzung
{
    public static void Start()
    {
        if (AppSettings.NutzungStatistik && AppSettings.NutzungTag != Heute) AppSettings.NutzungTag = Heute;
    }

    public static void Dokument()
    {
        if (AppSettings.NutzungStatistik && AppSettings.NutzungDokTag != Heute) AppSettings.NutzungDokTag = Heute;
    }

    static string Heute => DateTime.Now.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
}
