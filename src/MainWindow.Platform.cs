/*
 * Handles password protection, compression and the account entries of the help menu. Protection
 * only records _protectPw and marks the document dirty; SaveAsync applies it when writing.
 * Compression runs PdfOps on the current bytes and commits only a smaller result. InitMkUi
 * subscribes to session changes and adds sign-in, sign-out and feedback entries; RefreshMkUi
 * reapplies menu state, settings, tool content and design after every change.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Norsavio.Core;

namespace Norsavio;

public partial class MainWindow
{
    // ---------------- Schutz & Export ----------------

    private async void Protect_Click(object? s, RoutedEventArgs e)
    {
        if (_bytes is null) return;
        // A cancelled prompt becomes "" through ??, and an empty password aborts below.
        string pw = await Dialogs.Prompt(this, "Mit Kennwort schützen",
            "Kennwort zum Öffnen (AES-256). Wird beim nächsten Speichern angewendet:", null, password: true)
            ?? "";
        if (pw.Length == 0) return;
        // The second entry must match exactly; cancelling it gives null, which counts as a
        // mismatch.
        if (await Dialogs.Prompt(this, "Kennwort bestätigen", "Kennwort wiederholen:", null, password: true) != pw)
        { await Dialogs.Message(this, "Kennwort", "Die Kennwörter stimmen nicht überein."); return; }
        // Nothing is encrypted here; the password waits for the next save.
        _protectPw = pw;
        _dirty = true; UpdateTitle();
        Info("Kennwortschutz aktiv – jetzt speichern");
        WinRefreshToolsIfVisible();
    }
    private void Unprotect_Click(object? s, RoutedEventArgs e)
    {
        // Without a pending password this does nothing, so the document is not marked dirty.
        if (_protectPw is not null)
        { _protectPw = null; _dirty = true; UpdateTitle(); Info("Kennwortschutz wird beim Speichern entfernt"); WinRefreshToolsIfVisible(); }
    }

    private async void Compress_Click(object? s, RoutedEventArgs e)
    {
        if (_bytes is null) return;
        int level;
        var env = Environment.GetEnvironmentVariable("NORSAVIO_COMPRESS");
        // NORSAVIO_COMPRESS set to 0, 1 or 2 skips the dialog; any other value asks.
        if (env is "0" or "1" or "2") level = int.Parse(env!);
        else level = await Dialogs.AskWith(this, "Komprimieren", "Wie stark soll komprimiert werden?", 1,
            "Leicht (beste Qualität)", "Mittel (Druck)", "Stark (Bildschirm)", "Abbrechen");
        // Only buttons 0–2 compress; the fourth button or any other result cancels.
        if (level is < 0 or > 2) return;
        try
        {
            long before = _bytes.Length;
            var (q, dpi) = PdfOps.CompressLevel(level);
            var nb = PdfOps.Compress(_bytes, q, dpi);
            // A result that is not smaller is discarded, so the undo history stays untouched.
            if (nb.Length >= before) { Info("Keine weitere Verkleinerung möglich"); return; }
            // The figures use truncating integer math. For 2,000,000 bytes becoming 1,500,000, the
            // message reads 1953 KB → 1464 KB (−25 %).
            Commit(nb, $"Komprimiert: {before / 1024} KB → {nb.Length / 1024} KB (−{100 - nb.Length * 100 / before} %)", CurrentPage());
        }
        catch (Exception ex) { await Error(ex); }
    }

    // ---------------- Konto & Hilfe-Menü ----------------

    private static bool IsMkPro => Norsavio.Auth.MkSession.IsPro;

    private static bool IsTaxToolName(string name)
    {
        if (string.IsNullOrEmpty(name)) return false;
        // A case-sensitive substring match against two fixed names; null or empty input returns
        // false.
        return name.Contains("Rechnungen trennen", StringComparison.Ordinal) || name.Contains("ESt-Belege", StringComparison.Ordinal);
    }

    private void InitMkUi()
    {
        // Posting to the UI thread lets the session raise Changed from any thread.
        Norsavio.Auth.MkSession.Changed += () => Avalonia.Threading.Dispatcher.UIThread.Post(RefreshMkUi);
        HookHelpMenu();
        RefreshMkUi();
    }

    private void HookHelpMenu()
    {
        try
        {
            var help = this.FindControl<MenuItem>("HelpMenu");
            // Without a control named HelpMenu, no entries are added. Any exception in this method
            // is swallowed.
            if (help is null) return;
            _helpStatusItem = new MenuItem { Header = "", IsEnabled = false, IsVisible = false };
            _helpLoginItem = new MenuItem { Header = "Anmelden" };
            _helpLoginItem.Click += (_, _) => MkSignInFromUi();
            _helpLogoutItem = new MenuItem { Header = "Abmelden" };
            _helpLogoutItem.Click += (_, _) => MkSignOutFromUi();
            // The five entries go in at fixed positions 0–4, ahead of the menu's existing items.
            help.Items.Insert(0, _helpStatusItem);
            help.Items.Insert(1, _helpLoginItem);
            help.Items.Insert(2, _helpLogoutItem);
            _helpFeedbackSep = new Separator();
            help.Items.Insert(3, _helpFeedbackSep);
            _helpFeedbackItem = new MenuItem { Header = "Feedback …" };
            _helpFeedbackItem.Click += (_, _) => _ = FeedbackFromUi();
            help.Items.Insert(4, _helpFeedbackItem);
        }
        catch { }
    }

    private void AttachWinHelpMkItems(MenuFlyout helpFlyout)
    {
        // Builds the same five entries for the Windows flyout in separate fields, then applies the
        // current state to them right away.
        _mkStatusItem = new MenuItem { Header = "", IsEnabled = false, IsVisible = false };
        _mkLoginItem = new MenuItem { Header = "Anmelden" };
        _mkLoginItem.Click += (_, _) => MkSignInFromUi();
        _mkLogoutItem = new MenuItem { Header = "Abmelden" };
        _mkLogoutItem.Click += (_, _) => MkSignOutFromUi();
        helpFlyout.Items.Insert(0, _mkStatusItem);
        helpFlyout.Items.Insert(1, _mkLoginItem);
        helpFlyout.Items.Insert(2, _mkLogoutItem);
        _winHelpFeedbackSep = new Separator();
        helpFlyout.Items.Insert(3, _winHelpFeedbackSep);
        _winHelpFeedbackItem = new MenuItem { Header = "Feedback …" };
        _winHelpFeedbackItem.Click += (_, _) => _ = FeedbackFromUi();
        helpFlyout.Items.Insert(4, _winHelpFeedbackItem);
        UpdateMkMenuState();
    }

    private async Task FeedbackFromUi()
    {
        // Feedback is only available in a pro session; otherwise the call returns silently.
        if (!IsMkPro) return;
        var mail = Norsavio.Auth.MkSession.AccountEmail;
        if (await FeedbackDialog.Show(this, mail))
            await Dialogs.Message(this, L.T("Feedback"), L.T("Danke, die Meldung ist angekommen. Eine Antwort kommt per E-Mail an die Adresse aus deinem ZalroRen-Konto."));
    }

    private void RefreshMkUi()
    {
        UpdateMkMenuState();
        ApplyAiSettings();
        // Errors from rebuilding the tool content are swallowed, so the design, notice and consent
        // steps still run.
        try { BuildWinToolContent(null); } catch { }
        ApplyMkDesign();
        ShowProviderSwitchNoticeIfNeeded();
        PromptAiConsentIfNeeded();
    }
}
