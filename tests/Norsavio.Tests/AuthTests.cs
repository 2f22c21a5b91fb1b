/*
 * Exercises the sign-in session, Pro status, the AI consent rules, service URLs, the update feed
 * and feedback sending, partly through the headless main window. The session lives in static
 * state, in a settings folder and in the NORSAVIO_AUTH_URL variable. For that reason every test
 * starts signed out, with no test grant and an empty settings folder, and ends signed out with the
 * variable cleared. MkStandIn.GrantForTest acts as a paid account until a given moment, and
 * without a grant sign-in is refused. The feedback tests host the endpoints that MapFeedback adds
 * on a loopback port and point the auth base URL at them. TestSettingsFolder redirects the user
 * data folder for the whole run before any test reads it.
 */
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Norsavio.Auth;
using Norsavio.Core;
using Norsavio.Server;
using Xunit;

namespace Norsavio.Tests;

/// <summary>Tests that touch the static session, the settings folder or NORSAVIO_AUTH_URL share this
/// collection, which runs alone.</summary>
[CollectionDefinition("MkSession", DisableParallelization = true)]
public sealed class MkSessionCollection { }

/// <summary>
/// Every test here changes the static session and the process environment, so the tests run in the
/// serial collection; two at once would see each other's sign-ins.
/// </summary>
[Collection("MkSession")]
public sealed class AuthTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so this constructor is the per-test reset. A
    /// constructor cannot await, so it blocks on SignOutAsync with Wait.
    /// </summary>
    public AuthTests()
    {
        MkSession.SignOutAsync().Wait();
        MkStandIn.RevokeForTest();
        // Deletes files an earlier test left behind, such as sitzung.json. The folder itself must
        // already exist, because Directory.GetFiles throws on a missing folder.
        foreach (var f in Directory.GetFiles(MkAiAutoEnable.SettingsDir())) File.Delete(f);
    }

    public void Dispose()
    {
        MkSession.SignOutAsync().Wait();
        MkStandIn.RevokeForTest();
        // With the variable cleared, later code falls back to the built-in default base URL.
        Environment.SetEnvironmentVariable("NORSAVIO_AUTH_URL", null);
    }

    /// <summary>
    /// Grants the test account until now plus left, then signs in. The grant must come first, since
    /// without one sign-in is refused. A negative left gives an account that is signed in but
    /// already expired.
    /// </summary>
    static Task SignInPaid(TimeSpan left)
    {
        MkStandIn.GrantForTest(DateTimeOffset.UtcNow + left);
        return MkSession.SignInAsync(new MkAuthService());
    }

    [Fact]
    public async Task StandIn_RefusesSignIn_AndStaysSignedOut()
    {
        var ex = await Assert.ThrowsAsync<MkServiceResponseException>(() => MkSession.SignInAsync(null));
        Assert.Contains("Anmeldung", ex.Message);
        Assert.Equal(403, ex.Status);
        Assert.False(MkSession.IsSignedIn);
        Assert.False(MkSession.IsPro);
        await Assert.ThrowsAsync<MkAuthException>(() => MkSession.GetAccessTokenAsync());
        Assert.False(File.Exists(Path.Combine(MkAiAutoEnable.SettingsDir(), "sitzung.json")));
    }

    [Fact]
    public async Task Pro_OnlyForUnexpiredPaidSession()
    {
        // A 30-day grant makes the session Pro and writes sitzung.json to the settings folder.
        await SignInPaid(TimeSpan.FromDays(30));
        Assert.True(MkSession.IsSignedIn);
        Assert.True(MkSession.IsPro);
        Assert.True(File.Exists(Path.Combine(MkAiAutoEnable.SettingsDir(), "sitzung.json")));

        // Signing in again replaces the session. One that expired a minute ago stays signed in but
        // loses Pro, so Pro follows the expiry and not the signed-in state.
        await SignInPaid(TimeSpan.FromMinutes(-1));
        Assert.True(MkSession.IsSignedIn);
        Assert.False(MkSession.IsPro);

        await SignInPaid(TimeSpan.FromDays(30));
        // Sign-out removes both Pro and the stored file.
        await MkSession.SignOutAsync();
        Assert.False(MkSession.IsPro);
        Assert.False(File.Exists(Path.Combine(MkAiAutoEnable.SettingsDir(), "sitzung.json")));
    }

    [Fact]
    public async Task StoredSession_IsNotPro_UntilTheServiceConfirmsIt()
    {
        await SignInPaid(TimeSpan.FromDays(30));
        MkStandIn.RevokeForTest();

        // As at the next start: the stored file alone gives no Pro, and the service that no
        // longer knows the session ends it.
        MkSession.Initialize();
        Assert.False(MkSession.IsPro);
        // The service check ends the session in the background after Initialize. Polling up to 50
        // × 100 ms gives it about five seconds before the assertions run.
        for (int i = 0; i < 50 && MkSession.IsSignedIn; i++) await Task.Delay(100);
        Assert.False(MkSession.IsSignedIn);
        Assert.False(File.Exists(Path.Combine(MkAiAutoEnable.SettingsDir(), "sitzung.json")));
    }

    [Fact]
    public async Task AllowsSend_NeedsPro_AndConsent()
    {
        // AI is on and the user's choice is remembered as on, yet sending stays off while signed
        // out, because AllowsSend also needs Pro.
        AppSettings.AiEnabled = true;
        MkAiAutoEnable.RememberUserChoice(true);
        Assert.False(MkAiAutoEnable.AllowsSend());

        await SignInPaid(TimeSpan.FromDays(30));
        Assert.True(MkAiAutoEnable.AllowsSend());

        // Sign-out takes the right to send away again.
        await MkSession.SignOutAsync();
        Assert.False(MkAiAutoEnable.AllowsSend());
    }

    [Fact]
    public async Task ProSignIn_AsksForConsentOnce_ThenSwitchesToTheKanzleiGateway()
    {
        // A user who already set a provider and an own API key signs in. Until consent is given,
        // neither sending nor a connection test with the gateway provider is allowed.
        AppSettings.AiProviderId = "mistral";
        AppSettings.SetAiApiKey("mistral", "eigener-schluessel");
        await SignInPaid(TimeSpan.FromDays(30));
        Assert.False(MkAiAutoEnable.AllowsSend());
        Assert.False(MkAiAutoEnable.AllowsConnectionTest("gtools-kanzlei"));
        // The consent prompt is pending once after sign-in. TakePendingConsentPrompt clears it, so
        // the second call returns false and the prompt is shown only once.
        Assert.True(MkAiAutoEnable.TakePendingConsentPrompt());
        Assert.False(MkAiAutoEnable.TakePendingConsentPrompt());

        MkAiAutoEnable.RecordConsent(true);
        // Consent followed by EnableAfterConsent switches AI on and replaces the earlier provider
        // with the gateway id.
        MkAiAutoEnable.EnableAfterConsent();
        Assert.True(AppSettings.AiEnabled);
        Assert.Equal("gtools-kanzlei", AppSettings.AiProviderId);
        Assert.True(MkAiAutoEnable.AllowsSend());
        // Taking the switch notice does not clear it; only RecordProviderSwitchNotice does, and
        // after that the notice reports false.
        Assert.True(MkAiAutoEnable.TakePendingProviderSwitchNotice());
        MkAiAutoEnable.RecordProviderSwitchNotice();
        Assert.False(MkAiAutoEnable.TakePendingProviderSwitchNotice());
    }

    [Fact]
    public async Task ExplicitOff_IsNeverOverriddenBySignIn()
    {
        // Consent is recorded, but the user chose off. A paid sign-in must leave AI off and raise
        // no prompt.
        MkAiAutoEnable.RecordConsent(true);
        MkAiAutoEnable.RememberUserChoice(false);
        await SignInPaid(TimeSpan.FromDays(30));
        Assert.False(AppSettings.AiEnabled);
        Assert.False(MkAiAutoEnable.TakePendingConsentPrompt());
    }

    /// <summary>
    /// Trailing slashes on the base and a leading slash on the path collapse into one slash, and
    /// the query after ? passes through unchanged. The third case has a double trailing slash and a
    /// path with no leading slash.
    /// </summary>
    [Theory]
    [InlineData("https://zalroren.me", "/auth/feedback.php?action=senden", "https://zalroren.me/auth/feedback.php?action=senden")]
    [InlineData("https://zalroren.me/", "/auth/feedback.php?action=senden", "https://zalroren.me/auth/feedback.php?action=senden")]
    [InlineData("http://127.0.0.1:5080/basis//", "werkzeuge/x?a=1&b=2", "http://127.0.0.1:5080/basis/werkzeuge/x?a=1&b=2")]
    public void Combine_JoinsWithOneSlash_AndKeepsTheQuery(string b, string p, string expected) =>
        Assert.Equal(expected, MkConfig.Combine(b, p));

    [Fact]
    public void AuthBaseUrl_FromEnvironment_ElseZalroren()
    {
        // The base URL is not fixed at first use. With the variable unset the built-in default
        // applies, and after it is set Feedback.Url is built on the new base, with the feedback
        // path appended.
        Environment.SetEnvironmentVariable("NORSAVIO_AUTH_URL", null);
        Assert.Equal("https://zalroren.me", MkConfig.AuthBaseUrl);
        Environment.SetEnvironmentVariable("NORSAVIO_AUTH_URL", "http://127.0.0.1:9");
        Assert.Equal("http://127.0.0.1:9/auth/feedback.php?action=senden", Feedback.Url);
    }

    // ---- The jobs in the window (headless, see MainWindowTests) ----

    static string Texts(Window w) => string.Join("\n", w.GetLogicalDescendants().OfType<TextBlock>().Select(t => t.Text));

    /// <summary>The dialog with this title that the window opened, once it is there.</summary>
    static async Task<Window> Dialog(MainWindow mw, string title)
    {
        // Waits until the window owns a dialog with this title, then takes the last one listed
        // with that title.
        await MainWindowTests.Until(() => mw.OwnedWindows.Any(w => w.Title == title));
        return mw.OwnedWindows.Last(w => w.Title == title);
    }

    /// <summary>
    /// Raises the item's Click routed event directly, which runs its handler without any pointer
    /// input in the headless session.
    /// </summary>
    static void Click(MenuItem item) => item.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));

    [Fact]
    public Task HelpMenu_SignInRefused_ThenPaidSignIn_ShowsStatusAndAbmelden() => MainWindowTests.Ui(async () =>
    {
        var mw = new MainWindow();
        mw.Show();
        var login = MainWindowTests.Get<MenuItem>(mw, "_helpLoginItem");
        var logout = MainWindowTests.Get<MenuItem>(mw, "_helpLogoutItem");
        var status = MainWindowTests.Get<MenuItem>(mw, "_helpStatusItem");
        var feedback = MainWindowTests.Get<MenuItem>(mw, "_helpFeedbackItem");
        // At start the user is signed out: only Anmelden is visible, while Abmelden, the status
        // line and Feedback stay hidden until a sign-in.
        Assert.Equal((true, false, false, false), (login.IsVisible, logout.IsVisible, status.IsVisible, feedback.IsVisible));

        // Hilfe → Anmelden: the service refuses; the window says so and stays signed out.
        Click(login);
        // No grant exists yet, so the click ends in the refusal dialog. Texts joins the dialog's
        // text blocks with newlines, which is why the expected text spans the blank lines and the
        // service's 403 answer.
        var failure = await Dialog(mw, "Anmeldung fehlgeschlagen");
        Assert.Contains("Norsavio bleibt ohne Konto und ohne Pro.\n\n(Antwort des Anmeldedienstes: 403 · access_denied)", Texts(failure));
        failure.Close();
        Assert.False(MkSession.IsSignedIn);
        Assert.Equal((true, false), (login.IsVisible, logout.IsVisible));

        // With the test's paid account: status line, Abmelden and Feedback; Abmelden undoes it.
        var until = DateTimeOffset.UtcNow.AddDays(30);
        // Granting before the second click lets the same menu item succeed. Waiting on the
        // Abmelden item's visibility gives the async sign-in time to finish.
        MkStandIn.GrantForTest(until);
        Click(login);
        await MainWindowTests.Until(() => logout.IsVisible);
        // The header shows the grant's expiry as a local date in dd.MM.yyyy, so the test formats
        // the same moment the same way.
        Assert.Equal($"Angemeldet als Testkonto (bis {until.ToLocalTime():dd.MM.yyyy})", status.Header);
        Assert.Equal((false, true, true), (login.IsVisible, status.IsVisible, feedback.IsVisible));
        Assert.Equal("Angemeldet als Testkonto.", mw.Status.Text);

        // Abmelden signs out and puts the menu back into its start state. The wait on Anmelden
        // covers the async sign-out.
        Click(logout);
        await MainWindowTests.Until(() => login.IsVisible);
        Assert.False(MkSession.IsSignedIn);
        Assert.Equal((false, false, false), (logout.IsVisible, status.IsVisible, feedback.IsVisible));
        Assert.Equal("Von G-Tools abgemeldet.", mw.Status.Text);
        MainWindowTests.Close(mw);
    });

    [Fact]
    public Task WithoutPro_ProToolsAndSettingsShowTheSignInNotice_AndNoAiButton() => MainWindowTests.Ui(async () =>
    {
        // AI switched on and agreed to, as far as a user can without Pro.
        AppSettings.AiEnabled = true;
        // AiEnabled and consent are both set, yet without Pro the AI chat button stays hidden.
        MkAiAutoEnable.RecordConsent(true);
        var mw = new MainWindow();
        mw.Show();
        Assert.False(MainWindowTests.Get<Button>(mw, "_aiChatBtn").IsVisible);

        // Each Pro tool handler, called by name, must open only the Pro notice, the single owned
        // window, and not its own dialog. Waiting for the owned-window count to drop to zero
        // before the next handler keeps that Single check exact.
        foreach (var tool in new[] { "WinOpenElsterDialog", "WinOpenInvoiceSplitDialog", "WinOpenTelvimexDialog", "WinOpenEquatexDialog", "WinOpenInfoblattDialog" })
        {
            MainWindowTests.Call(mw, tool);
            var notice = await Dialog(mw, "Norsavio Pro");
            Assert.Contains("steht nach der Anmeldung mit dem MK-Account zur Verfügung", Texts(notice));
            Assert.Single(mw.OwnedWindows);
            notice.Close();
            await MainWindowTests.Until(() => mw.OwnedWindows.Count == 0);
        }

        // Settings: the AI section is the sign-in hint alone.
        MainWindowTests.Call(mw, "Settings_Click", null, new RoutedEventArgs());
        var settings = await Dialog(mw, "Einstellungen");
        var text = Texts(settings);
        // Texts puts a newline between text blocks, so the heading and the hint match as one
        // string. The missing Anbieter line shows that the provider controls are absent.
        Assert.Contains("KI-Funktionen\nKI-Funktionen, eigene API-Schlüssel und die Steuer-Werkzeuge der Kanzlei stehen nach der Anmeldung", text);
        Assert.DoesNotContain("Anbieter\n", text);
        settings.Close();
        MainWindowTests.Close(mw);
    });

    [Fact]
    public async Task UpdateFeed_OffersTheNewerVersion_RefusesItsPackage_ElseUpToDate()
    {
        // The feed is a folder holding a manifest and a package zip. A fresh GUID in the package
        // name keeps leftovers from earlier runs in the shared temp download folder out of the
        // file-existence check.
        var dir = Directory.CreateTempSubdirectory("norsavio-feed-").FullName;
        var name = "norsavio-" + Guid.NewGuid().ToString("N") + ".zip";
        var ms = new MemoryStream();
        // leaveOpen true keeps the MemoryStream usable after the archive is disposed. Disposing
        // the archive writes the zip's central directory, so ToArray must come after the using
        // block.
        using (var z = new ZipArchive(ms, ZipArchiveMode.Create, true))
            using (var w = new StreamWriter(z.CreateEntry("Norsavio.dll").Open())) w.Write("neu");
        var zip = ms.ToArray();
        File.WriteAllBytes(Path.Combine(dir, name), zip);
        var feed = Path.Combine(dir, "norsavio.json");
        // Signed by no key this program knows: 64 random bytes.
        void Manifest(string version) => File.WriteAllText(feed, JsonSerializer.Serialize(new
        {
            version, minVersion = "0.1", notes = "Neu",
            packages = new[] { new { arch = UpdatePackage.Arch, file = name, size = zip.Length, sha256 = UpdatePackage.Sha256(zip),
                signature = Convert.ToBase64String(System.Security.Cryptography.RandomNumberGenerator.GetBytes(64)) } },
        }));
        try
        {
            // Arch, size and SHA-256 match the package, so the random signature is the one thing
            // that fails. CheckAsync still offers 2.0.0, and DownloadAsync must reject the package
            // with InvalidDataException and leave no file in the download folder.
            Manifest("2.0.0");
            var u = await Updater.CheckAsync(feed);
            Assert.Equal("2.0.0", u!.Version);
            var ex = await Assert.ThrowsAsync<InvalidDataException>(() => Updater.DownloadAsync(u));
            Assert.Equal("Signatur ungültig – Update verworfen.", ex.Message);
            Assert.False(File.Exists(Path.Combine(Path.GetTempPath(), "norsavio-update", name)));

            // A manifest that names the running version is not newer, so CheckAsync returns null.
            Manifest(Updater.Current.ToString());
            Assert.Null(await Updater.CheckAsync(feed));
        }
        finally { Directory.Delete(dir, true); }
    }

    // ---- Feedback against stubs/Server, hosted in-process on a free loopback port ----

    sealed class Intake : IAsyncDisposable
    {
        /// <summary>
        /// Each intake gets its own temp store. Every message it receives becomes one subdirectory
        /// there, and Messages lists those subdirectories.
        /// </summary>
        public readonly string Store = Directory.CreateTempSubdirectory("norsavio-feedback-").FullName;
        WebApplication _app = null!;
        public string BaseUrl = "";

        public static async Task<Intake> StartAsync()
        {
            var i = new Intake();
            var builder = WebApplication.CreateBuilder();
            // Port 0 lets the OS pick a free loopback port. The real address is known only after
            // StartAsync, so BaseUrl is read from Urls at that point.
            builder.WebHost.UseUrls("http://127.0.0.1:0");
            i._app = builder.Build();
            i._app.MapFeedback(i.Store);
            await i._app.StartAsync();
            i.BaseUrl = i._app.Urls.First();
            return i;
        }

        public string[] Messages => Directory.GetDirectories(Store);

        /// <summary>
        /// Stops and disposes the host first, then deletes the store together with everything it
        /// received.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            await _app.StopAsync();
            await _app.DisposeAsync();
            Directory.Delete(Store, true);
        }
    }

    [Fact]
    public async Task Feedback_DeliversMessage_AndAttachment()
    {
        // await using disposes the intake when the test ends, even on failure. The paid sign-in is
        // why mitAnmeldung is true in the stored messages.
        await using var intake = await Intake.StartAsync();
        Environment.SetEnvironmentVariable("NORSAVIO_AUTH_URL", intake.BaseUrl);
        await SignInPaid(TimeSpan.FromDays(30));

        // SendenAsync returns null on success and an error text otherwise. The surrounding spaces
        // are trimmed before sending, as the stored text shows.
        Assert.Null(await Feedback.SendenAsync(Feedback.ArtFrage, "  Wie drucke ich doppelseitig?  ", "ich@example.org"));
        // The attachment is written next to the store folder, not inside it, and the finally block
        // removes it even if sending throws.
        var pdf = Path.Combine(intake.Store, "..", Path.GetRandomFileName() + ".pdf");
        var bytes = TestPdf.Text("Fehlerbild");
        File.WriteAllBytes(pdf, bytes);
        try { Assert.Null(await Feedback.SendenAsync(Feedback.ArtFehler, "Absturz beim Speichern", "", pdf)); }
        finally { File.Delete(pdf); }

        // Directory order is not fixed, so the two messages are sorted by whether anhang is null.
        // Index 0 is then the question without an attachment and index 1 the error report.
        var stored = intake.Messages.Select(d => (Dir: d, Json: JsonDocument.Parse(File.ReadAllText(Path.Combine(d, "meldung.json"))).RootElement))
            .OrderBy(m => m.Json.GetProperty("anhang").ValueKind == JsonValueKind.Null ? 0 : 1).ToArray();
        Assert.Equal(2, stored.Length);
        // Both messages carry the same fixed tool, page, platform and app fields.
        foreach (var (_, j) in stored)
        {
            var f = j.GetProperty("felder");
            Assert.Equal("Norsavio", f.GetProperty("tool").GetString());
            Assert.Equal("norsavio-desktop", f.GetProperty("seite").GetString());
            Assert.Equal(Feedback.Plattform, f.GetProperty("plattform").GetString());
            Assert.Equal("norsavio", j.GetProperty("app").GetString());
            Assert.True(j.GetProperty("mitAnmeldung").GetBoolean());
        }
        Assert.Equal("Wie drucke ich doppelseitig?", stored[0].Json.GetProperty("felder").GetProperty("text").GetString());
        Assert.Equal("ich@example.org", stored[0].Json.GetProperty("felder").GetProperty("kontakt").GetString());
        Assert.Equal("fehler", stored[1].Json.GetProperty("felder").GetProperty("art").GetString());
        // The stored anhang.pdf must match the sent bytes exactly.
        Assert.Equal(bytes, File.ReadAllBytes(Path.Combine(stored[1].Dir, "anhang.pdf")));
    }

    [Fact]
    public async Task Feedback_EmptyOrOversized_IsRefusedBeforeSending()
    {
        await using var intake = await Intake.StartAsync();
        Environment.SetEnvironmentVariable("NORSAVIO_AUTH_URL", intake.BaseUrl);

        // Whitespace-only text is refused with a message. A file one byte over MaxAnhangBytes is
        // refused as well, and the empty Messages check proves that neither reached the intake.
        Assert.Equal("Bitte zuerst den Text der Meldung eintragen.", await Feedback.SendenAsync(Feedback.ArtFehler, " \n ", ""));
        var big = Path.Combine(intake.Store, "..", Path.GetRandomFileName() + ".png");
        File.WriteAllBytes(big, new byte[Feedback.MaxAnhangBytes + 1]);
        try { Assert.Equal("Der Anhang ist zu groß (höchstens 5 MB).", await Feedback.SendenAsync(Feedback.ArtFehler, "Text", "", big)); }
        finally { File.Delete(big); }
        Assert.Empty(intake.Messages);
    }

    /// <summary>
    /// An unknown message kind, and a base path under which no intake is mapped, each return a
    /// fixed user message. Nothing is stored in either case.
    /// </summary>
    [Theory]
    [InlineData("quatsch", "", "Bitte eine Art der Meldung auswählen.")]
    [InlineData("fehler", "/kein-eingang", "Der Feedback-Eingang ist für Norsavio noch nicht freigeschaltet. Bitte schreibe an info@zalroren.me.")]
    public async Task Feedback_MapsTheIntakesErrors(string art, string basePath, string expected)
    {
        await using var intake = await Intake.StartAsync();
        Environment.SetEnvironmentVariable("NORSAVIO_AUTH_URL", intake.BaseUrl + basePath);
        Assert.Equal(expected, await Feedback.SendenAsync(art, "Text", ""));
        Assert.Empty(intake.Messages);
    }

    [Fact]
    public async Task Feedback_WithoutIntake_SaysNoConnection()
    {
        int port;
        // Binding a listener to port 0 finds a free port, and disposing it leaves nothing
        // listening there. The send therefore cannot connect, and SendenAsync returns the
        // no-connection text as its result.
        using (var l = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0)) { l.Start(); port = ((System.Net.IPEndPoint)l.LocalEndpoint).Port; }
        Environment.SetEnvironmentVariable("NORSAVIO_AUTH_URL", $"http://127.0.0.1:{port}");
        Assert.Equal("Keine Verbindung zu zalroren.me. Bitte später erneut versuchen.", await Feedback.SendenAsync(Feedback.ArtFrage, "Text", ""));
    }
}

/// <summary>Points the per-user settings folder (LocalApplicationData = XDG_DATA_HOME on Linux) at a
/// temporary folder for the whole test run, so no test writes into the real user's settings.</summary>
static class TestSettingsFolder
{
    /// <summary>
    /// A module initializer runs when the test assembly loads, before any test in it reads the data
    /// folder.
    /// </summary>
    [ModuleInitializer]
    internal static void Init()
    {
        // The process id in the folder name keeps concurrent test processes apart. Any error in
        // the cleanup at exit is ignored.
        var dir = Path.Combine(Path.GetTempPath(), "norsavio-tests-" + Environment.ProcessId);
        Directory.CreateDirectory(Path.Combine(dir, "Norsavio"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", dir);
        AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { Directory.Delete(dir, true); } catch { } };
    }
}
