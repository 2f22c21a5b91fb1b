/*
 * These tests check that AI requests carry only pseudonymised or blackened data, running the
 * server's AI endpoints in-process on a free loopback port and reading back what it recorded
 * through /ai/received. InitializeAsync signs out, forgets the test account, clears stored
 * consent, starts the server and empties its record, so each test begins locked and with nothing
 * received. Window tests go through MainWindowTests.Ui and UnlockAi, which pass the Pro check only
 * after MkStandIn grants a paid account. The remaining tests call Pseudonymizer,
 * PrivacyNormalizer, AiOcrWords, AiProviders and AiCatalog directly. The shared "MkSession"
 * collection keeps xUnit from running these tests alongside others that touch the same static
 * session.
 */
using System.Net.Http.Json;
using System.Text.Json;
using KiFilter;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Norsavio.Auth;
using Norsavio.Core;
using Norsavio.Core.Ai;
using Norsavio.Server;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using SkiaSharp;
using Xunit;

namespace Norsavio.Tests;

/// <summary>AI jobs behind the Pro check, against the AI endpoints of stubs/Server run in-process.</summary>
[Collection("MkSession")]
public sealed class AiTests : IAsyncLifetime
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets its own server on its own
    /// port.
    /// </summary>
    WebApplication _server = null!;
    string _url = "";
    readonly HttpClient _http = new();

    public async Task InitializeAsync()
    {
        await MkSession.SignOutAsync();
        MkStandIn.RevokeForTest();
        // The folder is created first because Directory.GetFiles throws when it does not exist;
        // deleting its files drops any consent recorded by an earlier test.
        Directory.CreateDirectory(MkAiAutoEnable.SettingsDir());
        foreach (var f in Directory.GetFiles(MkAiAutoEnable.SettingsDir())) File.Delete(f);
        var builder = WebApplication.CreateBuilder();
        // Port 0 lets the operating system pick a free port, and Urls.First() reads the address
        // that was actually bound once StartAsync has returned.
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        _server = builder.Build();
        _server.MapAi();
        await _server.StartAsync();
        _url = _server.Urls.First();
        // Emptying the record here is what lets each test use Assert.Single and Assert.Empty to
        // count only its own requests.
        await _http.DeleteAsync(_url + "/ai/received");
    }

    public async Task DisposeAsync()
    {
        await _server.DisposeAsync();
        await MkSession.SignOutAsync();
        MkStandIn.RevokeForTest();
        // The gateway test points NORSAVIO_AUTH_URL at this server, which is gone after disposal,
        // so the variable is cleared for later tests.
        Environment.SetEnvironmentVariable("NORSAVIO_AUTH_URL", null);
    }

    /// <summary>
    /// Web defaults match the server's camelCase JSON to the Received record without regard to
    /// case.
    /// </summary>
    async Task<List<AiEndpoints.Received>> Received() =>
        (await _http.GetFromJsonAsync<List<AiEndpoints.Received>>(_url + "/ai/received", new JsonSerializerOptions(JsonSerializerDefaults.Web)))!;

    /// <summary>
    /// Parses the recorded body as a chat request and returns the content of the last entry in its
    /// messages array, which is the turn sent last.
    /// </summary>
    static string LastUserContent(AiEndpoints.Received r) =>
        JsonDocument.Parse(r.Body).RootElement.GetProperty("messages").EnumerateArray().Last().GetProperty("content").GetString()!;

    /// <summary>AI on with consent; Pro only through the sign-in stand-in's test-only paid account.</summary>
    static async Task UnlockAi()
    {
        AppSettings.AiEnabled = true;
        MkAiAutoEnable.RecordConsent(true);
        // This assert proves that AI enabled with consent is still blocked without Pro; only the
        // grant and the sign-in below make AllowsSend true.
        Assert.False(MkAiAutoEnable.AllowsSend());
        // Thirty days keeps the grant valid for the whole test run.
        MkStandIn.GrantForTest(DateTimeOffset.UtcNow.AddDays(30));
        await MkSession.SignInAsync(new MkAuthService());
        Assert.True(MkAiAutoEnable.AllowsSend());
    }

    /// <summary>A headless main window with the document opened; the caller closes it.</summary>
    static Task<MainWindow> OpenWindow(string name, byte[] pdf)
    {
        // A fresh temp subdirectory per call keeps repeated or parallel tests that use the same
        // file name from overwriting each other's file.
        var path = Path.Combine(Directory.CreateTempSubdirectory("norsavio-ai-").FullName, name);
        File.WriteAllBytes(path, pdf);
        return MainWindowTests.Open(path);
    }

    [Fact]
    public Task Chat_QuestionAndDocumentReachServerPseudonymised_AndReplyIsShownRestored() => MainWindowTests.Ui(async () =>
    {
        await UnlockAi();
        AppSettings.AiFilterEnabled = false;
        AppSettings.AiProviderId = "openai-compat";
        // Pointing the openai-compat base URL at "/v1" on the local server makes the client post
        // to /v1/chat/completions, the path asserted below.
        AppSettings.SetAiBaseUrl("openai-compat", _url + "/v1");
        AppSettings.SetAiModel("openai-compat", "stand-in");
        var mw = await OpenWindow("Mietvertrag.pdf", TestPdf.Text("Mieter: Herr Max Mustermann\nIBAN DE89 3704 0044 0532 0130 00\nMiete 850,00 EUR"));

        // A question about the content: the document text goes along, filtered.
        var question = "Was steht über Herrn Max Mustermann im Vertrag?";
        // SendAiChatAsync is private, so it is called by name through MainWindowTests.Call and
        // cast to Task so the test can await the whole send.
        await (Task)MainWindowTests.Call(mw, "SendAiChatAsync", question)!;

        var got = Assert.Single(await Received());
        Assert.Equal("/v1/chat/completions", got.Path);
        Assert.DoesNotContain("Mustermann", got.Body);
        Assert.DoesNotContain("3704", got.Body);
        Assert.Contains("Miete 850,00 EUR", got.Body);
        // The title word stays and only the name becomes "[Person 1]", while the IBAN becomes
        // "[IBAN 1]" and the rent line passes unchanged.
        Assert.Equal("Was steht über Herrn [Person 1] im Vertrag?", LastUserContent(got));
        Assert.Contains("[IBAN 1]", got.Body);
        // The stand-in answers with the question it received; the window shows it restored.
        var bubbles = MainWindowTests.Get<StackPanel>(mw, "_aiChatMessages").Children.OfType<Border>()
            .Select(b => ((TextBlock)((StackPanel)b.Child!).Children[0]).Text).ToList();
        // Two bubbles, the user's question and the reply; because the reply's placeholders are
        // mapped back, both read exactly as the original question.
        Assert.Equal(new[] { question, question }, bubbles);

        // A message the filter can't clean is stopped, and it does not travel with the next one.
        await (Task)MainWindowTests.Call(mw, "SendAiChatAsync", "Herr Max Mustermann bittet: Max  Mustermann zurückrufen")!;
        // The count is still one, so the second message never reached the server.
        Assert.Single(await Received());
        await (Task)MainWindowTests.Call(mw, "SendAiChatAsync", "Und die Miete?")!;
        // Checks the newest request, the one for "Und die Miete?", so a refused message cannot
        // reach the server later as part of the chat history.
        Assert.DoesNotContain("Mustermann", (await Received()).Last().Body);
        MainWindowTests.Close(mw);
    });

    [Fact]
    public Task Summary_ThroughKanzleiGateway_SendsOnlyFilteredTextWithSessionToken() => MainWindowTests.Ui(async () =>
    {
        await UnlockAi();
        AppSettings.AiFilterEnabled = false;
        AppSettings.AiProviderId = AiCatalog.KanzleiId;
        // The gateway provider takes its address from NORSAVIO_AUTH_URL rather than from a
        // per-provider base URL.
        Environment.SetEnvironmentVariable("NORSAVIO_AUTH_URL", _url);
        var mw = await OpenWindow("Mietvertrag.pdf", TestPdf.Text("Mieterin: Frau Helene Brandt\nLindenstraße 8, 14469 Potsdam\nMiete 850,00 EUR"));

        MainWindowTests.Call(mw, "AiSummary_Click", null, new RoutedEventArgs());
        Window? dialog = null;
        // Polls until the summary dialog is open and shows at least one SelectableTextBlock, that
        // is, until the answer has arrived and been laid out.
        await MainWindowTests.Until(() => (dialog = mw.OwnedWindows.FirstOrDefault(w => w.Title == "KI-Zusammenfassung")) != null
            && dialog.GetLogicalDescendants().OfType<SelectableTextBlock>().Any());

        var got = Assert.Single(await Received());
        Assert.Equal("/ki/v1/chat/completions", got.Path);
        // The gateway must authenticate with the signed-in session's access token, not with a
        // provider key.
        Assert.Equal("Bearer " + await MkSession.GetAccessTokenAsync(), got.Authorization);
        Assert.DoesNotContain("Brandt", got.Body);
        Assert.DoesNotContain("Lindenstr", got.Body);
        Assert.Contains("Miete 850,00 EUR", got.Body);
        // The stand-in answers with the request's last turn; the dialog shows it read as a summary.
        Assert.Equal(LastUserContent(got).Split('\n')[0], dialog!.GetLogicalDescendants().OfType<SelectableTextBlock>().First().Text);
        dialog.Close();
        MainWindowTests.Close(mw);
    });

    [Fact]
    public async Task Anthropic_SendsSystemApart_JoinsUserTurns_AndReadsTextParts()
    {
        // The arguments are provider id, key, base URL and model.
        var claude = AiProviders.Create("anthropic", "key-1", _url, "stand-in");
        var answer = await claude.CompleteAsync(new[]
        {
            new AiChatMessage("system", "Regeln"),
            new AiChatMessage("user", "erste Frage"),
            new AiChatMessage("user", "zweite Frage"),
        });
        var got = Assert.Single(await Received());
        var body = JsonDocument.Parse(got.Body).RootElement;
        Assert.Equal("/v1/messages", got.Path);
        Assert.Equal("key-1", got.ApiKey);
        Assert.Equal("Regeln", body.GetProperty("system").GetString());
        // The system text moves into the separate "system" field and both user turns end up in a
        // single message; the reply shows them joined with a blank line.
        Assert.Equal(1, body.GetProperty("messages").GetArrayLength());
        Assert.Equal("erste Frage\n\nzweite Frage", answer);
    }

    [Fact]
    public async Task ProviderFailures_BecomeGermanAiProviderExceptions()
    {
        int port;
        // Binding port 0 finds a free port, and disposing the listener leaves nothing listening
        // there, so the connection is refused and reported with the "network" code.
        using (var l = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0)) { l.Start(); port = ((System.Net.IPEndPoint)l.LocalEndpoint).Port; }
        var offline = AiProviders.Create("mistral", "key", $"http://127.0.0.1:{port}", null);
        var ex = await Assert.ThrowsAsync<AiProviderException>(() => offline.CompleteAsync(new[] { new AiChatMessage("user", "x") }));
        Assert.Equal("Mistral AI ist nicht erreichbar. Bitte prüfe die Internetverbindung.", ex.Message);
        Assert.Equal("network", ex.Code);

        var noKey = AiProviders.Create("anthropic", "", _url, null);
        // An empty key leaves the anthropic client unconfigured, and CompleteAsync throws before
        // any request is made.
        Assert.False(noKey.IsConfigured);
        await Assert.ThrowsAsync<AiProviderException>(() => noKey.CompleteAsync(new[] { new AiChatMessage("user", "x") }));
        // The openai-compat client still sends without a key, so this 404 comes from the server
        // and is carried on the exception's Status.
        var wrongPath = AiProviders.Create("openai-compat", "", _url + "/nichts", "m");
        ex = await Assert.ThrowsAsync<AiProviderException>(() => wrongPath.CompleteAsync(new[] { new AiChatMessage("user", "x") }));
        Assert.Equal(404, ex.Status);
        // Nothing was sent without a key, and the unknown path was never recorded.
        Assert.Empty(await Received());
    }

    [Fact]
    public async Task AiOcr_SendsOnlyTheRedactedPage_AndReadsTheMarkdown()
    {
        // A page with a name and an amount; the local layout finds the name, the preview blackens it.
        using var bmp = new SKBitmap(900, 200);
        using (var c = new SKCanvas(bmp))
        using (var font = new SKFont(SKTypeface.Default, 40))
        using (var paint = new SKPaint { Color = SKColors.Black, IsAntialias = true })
        {
            c.Clear(SKColors.White);
            c.DrawText("Herr Max Mustermann", 20, 70, font, paint);
            c.DrawText("Summe 1234 EUR", 20, 150, font, paint);
        }
        byte[] png;
        using (var img = SKImage.FromBitmap(bmp)) using (var data = img.Encode(SKEncodedImageFormat.Png, 100)) png = data.ToArray();
        // "Max" starts at 120 and "Mustermann" spans 210 to 440, which is why the detection box
        // below must cover at least 120 to 440.
        var words = new List<PdfTools.OcrWord>
        {
            new("Herr", 20, 35, 90, 45, 95), new("Max", 120, 35, 80, 45, 95), new("Mustermann", 210, 35, 230, 45, 95),
            new("Summe", 20, 115, 130, 45, 95), new("1234", 160, 115, 90, 45, 95), new("EUR", 260, 115, 80, 45, 95),
        };
        var layout = ImageRedactionLayout.Build(900, 200, words);
        // Only the name line is flagged; the amount line yields no detection.
        var detection = Assert.Single(layout.Detections);
        Assert.Equal("Person", detection.Category);
        Assert.True(detection.Box.Left <= 120 && detection.Box.Right >= 440);
        var boxes = layout.Detections.Select(d => d.Box).ToList();
        var result = new AiRedactResult(ImageRedactionLayout.RenderRedacted(png, boxes), new List<SKRectI>(), boxes.Count);

        var mistral = AiProviders.Create("mistral", "key", _url, null);
        Assert.True(mistral.SupportsOcr);
        // Only the blackened PNG goes to OCR, so the name cannot come back in the Markdown.
        var page = await mistral.OcrAsync(result.RedactedPng);

        Assert.Contains("Summe", page.Markdown);
        Assert.DoesNotContain("Mustermann", page.Markdown);
        var got = Assert.Single(await Received());
        Assert.Equal("/v1/ocr", got.Path);
        Assert.Equal("Bearer key", got.Authorization);
        // As the window's OCR takes the answer: Markdown without blocks becomes lines of word boxes on the page.
        var aiWords = AiOcrWords.ToWords(page, 900, 200);
        Assert.Contains(aiWords, w => w.Text == "1234");
        Assert.DoesNotContain(aiWords, w => w.Text.Contains("Mustermann"));
        // Every word box must stay inside the 900 by 200 page.
        Assert.All(aiWords, w => Assert.True(w.L >= 0 && w.T >= 0 && w.L + w.W <= 900 && w.T + w.H <= 200));
    }

    [Theory]
    [InlineData(0.55, 0.5, 0.35, 0.04)]    // fractions of the page
    [InlineData(550, 500, 350, 40)]        // 0–1000 grid
    [InlineData(1100, 500, 700, 40)]       // pixels
    public void AiOcrWords_PlaceBlocksInEachUnit_SplitByLetters(double x, double y, double w, double h)
    {
        // The Markdown "ignoriert" plays no part in the expected words, because the block's own
        // text and position are used.
        var page = new AiOcrPage("ignoriert", new[] { new AiOcrBlock("Summe 1234 EUR", x, y, w, h) });
        // On a 2000 by 1000 page each row gives x 1100, y 500, width 700 and height 40: 0.55×2000,
        // 550/1000×2000, or pixels as given. The width is split by letters, not spaces: 12 letters
        // make 58.33 each, so 5, 4 and 3 letters give 292, 233 and 175, starting at 1100, 1392 and
        // 1625.
        var words = AiOcrWords.ToWords(page, 2000, 1000);
        Assert.Equal(new PdfTools.OcrWord[] { new("Summe", 1100, 500, 292, 40, 100), new("1234", 1392, 500, 233, 40, 100), new("EUR", 1625, 500, 175, 40, 100) }, words);
    }

    [Fact]
    public void AiFilterResult_ReplacesEveryDetailAndMapsBack()
    {
        var text = "DE89 3704 0044 0532 0130 00\nDr. Helene Brandt\nkanzlei@beispielkanzlei.example\n+49 30 555 010 20\nMusterweg 14, 10117 Berlin\nNordlicht Handels GmbH\nUSt-IdNr.: DE123456789, Inhaber Jonas Beispiel\nBetrag 1.200,00 EUR";
        // Each kind of detail gets its own numbered placeholder, while titles, labels such as
        // "USt-IdNr.:" and the amount stay; mapping back must restore the input exactly.
        var result = AiFilterDialog.ApplyAutomatically(text);
        Assert.Equal("[IBAN 1]\nDr. [Person 1]\n[E-Mail 1]\n[Telefon 1]\n[Adresse 1]\n[Firma 1]\nUSt-IdNr.: [USt-ID 1], Inhaber [Person 2]\nBetrag 1.200,00 EUR", result.Text);
        Assert.Equal("Helene Brandt", result.PlaceholderToOriginal["[Person 1]"]);
        Assert.Equal(text, Pseudonymizer.Deanonymize(result.Text, result.PlaceholderToOriginal));
    }

    [Fact]
    public void Pseudonymizer_SameOriginalSamePlaceholder_HitsIndexTheInput()
    {
        var text = "Frau Anna Schmidt (geb. am 26.10.1983) – später schrieb Anna Schmidt erneut.";
        var r = Pseudonymizer.Pseudonymize(text);
        // The repeated name reuses "[Person 1]" instead of getting a new number.
        Assert.Equal("Frau [Person 1] (geb. am [Geburtsdatum 1]) – später schrieb [Person 1] erneut.", r.Text);
        Assert.All(r.Hits, h => Assert.Equal(h.Original, text.Substring(h.Start, h.Length)));
        // Three hits: the name, the date of birth and the name again.
        Assert.Equal(3, r.Hits.Count);
        // A lookalike spelling (Cyrillic letters) of the same name is still found.
        Assert.Equal("[Person 1] zahlt.", Pseudonymizer.Pseudonymize("Аnnа Schmidt zahlt.").Text);
    }

    [Fact]
    public void MergeIntoSession_RenumbersCollidingPlaceholders_AndReusesKnownOnes()
    {
        // Case-insensitive keys let the lookup of "[person 2]" further down find "[Person 2]".
        var session = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var first = Pseudonymizer.Pseudonymize("Herr Max Mustermann");
        Assert.Equal("Herr [Person 1]", Pseudonymizer.MergeIntoSession(session, first.PlaceholderToOriginal, first.Text));
        var second = Pseudonymizer.Pseudonymize("Frau Erika Musterfrau und Herr Max Mustermann");
        // Each call numbers from one, so the new name takes "[Person 1]" although the session
        // already holds that placeholder for another name.
        Assert.Equal("Frau [Person 1] und Herr [Person 2]", second.Text);
        var merged = Pseudonymizer.MergeIntoSession(session, second.PlaceholderToOriginal, second.Text);
        // Merging gives the new name the next free number, "[Person 2]", and reuses "[Person 1]"
        // for the name the session already knows.
        Assert.Equal("Frau [Person 2] und Herr [Person 1]", merged);
        Assert.Equal("Max Mustermann", session["[Person 1]"]);
        Assert.Equal("Erika Musterfrau", session["[person 2]"]);
        Assert.Equal("Frau Erika Musterfrau und Herr Max Mustermann", Pseudonymizer.Deanonymize(merged, session));
        // Restoring only what one request carried leaves other placeholders alone.
        Assert.Equal("[Person 2] / Max Mustermann", Pseudonymizer.Deanonymize("[Person 2] / [Person 1]", session, new[] { "[Person 1]" }));
    }

    [Fact]
    public void OutgoingHidesOriginals_CatchesLookalikeSpellings()
    {
        var r = Pseudonymizer.Pseudonymize("Herr Max Mustermann, IBAN DE89 3704 0044 0532 0130 00");
        Assert.True(AiPrivacy.OutgoingHidesOriginals(r.Text, r));
        // A word that merely contains "Max", such as "maximal", does not count as the original
        // showing.
        Assert.True(AiPrivacy.OutgoingHidesOriginals("[Person 1] ist maximal zufrieden", r));
        // Cyrillic and digit lookalikes (TR39 data), other case, other grouping of the IBAN.
        Assert.False(AiPrivacy.OutgoingHidesOriginals("Frage zu Мах Мustermann", r));
        Assert.False(AiPrivacy.OutgoingHidesOriginals("Frage zu MAX MUSTERMANN", r));
        Assert.False(AiPrivacy.OutgoingHidesOriginals("Frage zu Max Musterrnann", r));
        // The IBAN with its grouping removed and letter O written for zero is still recognised as
        // the original.
        Assert.False(AiPrivacy.OutgoingHidesOriginals("Konto DE8937040044O532O13OOO", r));
        // With nothing to hide, any text passes.
        Assert.True(AiPrivacy.OutgoingHidesOriginals("alles", new Dictionary<string, string>()));
    }

    [Fact]
    public void PrivacyNormalizer_FoldsLookalikeLettersAndForeignDigits()
    {
        // Cyrillic lookalikes fold to Latin, full-width letters to ASCII, "ü" to "u", and
        // Arabic-Indic and Devanagari digits to ASCII digits.
        Assert.Equal("Helene Brandt", PrivacyNormalizer.Fold("Неlеnе Вrаndt"));
        Assert.Equal("Max Muller", PrivacyNormalizer.Fold("Ｍａｘ Ｍüller"));
        Assert.Equal("DE89 3704", PrivacyNormalizer.Fold("DE٨٩ ३७०४"));
        Assert.True(Tr39Confusables.TryMap('@', out var a) && a == "a");
    }

    [Fact]
    public void Catalog_MigratesStoredProviders()
    {
        // The official OpenAI URL, even in other case and with a trailing slash, turns
        // openai-compat into "openai", while a local URL keeps openai-compat.
        Assert.Equal("openai", AiCatalog.Migrate("openai-compat", "https://API.openai.com/v1/"));
        Assert.Equal("openai-compat", AiCatalog.Migrate("openai-compat", "http://localhost:1234/v1"));
        Assert.Equal("gtools-kanzlei", AiCatalog.Migrate("gtools-kanzlei", null));
        // An unknown id such as a path falls back to "mistral", while "gtools-kanzlei" is kept
        // even though IsKnown reports it as unknown.
        Assert.Equal("mistral", AiCatalog.Migrate("../../etc", null));
        Assert.False(AiCatalog.IsKnown("gtools-kanzlei"));
        // ForUi lists gateway providers only when passed true.
        Assert.DoesNotContain(AiCatalog.ForUi(false), p => AiCatalog.IsKanzlei(p.Id));
        Assert.Contains(AiCatalog.ForUi(true), p => AiCatalog.IsKanzlei(p.Id));
    }
}
