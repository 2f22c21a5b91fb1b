/*
 * Event handlers behind the main window's dialogs: invoice-split page selection, page inclusion
 * and cut toggles, duplex scan options and merging, the About box, a busy indicator, update checks
 * and an interactive sign-in with a time limit. The invoice handlers follow one pattern: change
 * the InvoiceSplitResult's Skip, Cuts or Unsure sets, call Rebuild, then reopen the split dialog
 * so it redraws from the new state. Window fields such as _invSelected, _duplexReverse, _update
 * and _checking carry state between these handlers and the dialogs they redraw.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using PdfSharp.Pdf;

namespace Norsavio;

public partial class MainWindow : Window
{
    async void PasszImg(int idx, object? sender, PointerPressedEventArgs e)
    {
        // Marking the press handled stops it from reaching parent controls; the selection is
        // stored before the dialog redraws so the redraw can show it, and the page preview loads
        // afterwards.
        e.Handled = true;
        _invSelected = idx;
        WinOpenInvoiceSplitDialog();
        await ZeigeInvSeite(idx);
    }
    void PasszBox(ToggleButton cb, Norsavio.Core.InvoiceSplitResult inv, int idx, object? sender, RoutedEventArgs e)
    {
        bool wantedPass = cb.IsChecked.GetValueOrDefault();
        // Skip holds excluded page indices, so a checked box means "included"; when the box
        // already matches (e.g. box checked and index 3 not in Skip) nothing is rebuilt.
        if (wantedPass == !inv.Skip.Contains(idx)) return;
        if (wantedPass) inv.Skip.Remove(idx);
        else            inv.Skip.Add(idx);
        inv.Rebuild();
        WinOpenInvoiceSplitDialog();
    }
    void WinCutClicked(Norsavio.Core.InvoiceSplitResult inv, int cutAt, object? sender, RoutedEventArgs e)
    {
        // Clicking a cut position toggles it, and removing it from Unsure turns a manual decision
        // into a settled one before the rebuild.
        if (inv.Cuts.Contains(cutAt)) inv.Cuts.Remove(cutAt);
        else                              inv.Cuts.Add(cutAt);
        inv.Unsure.Remove(cutAt);
        inv.Rebuild();
        WinOpenInvoiceSplitDialog();
    }
    void DuploReverseToggled(ToggleButton rev, object? sender, RoutedEventArgs e)
    {
        bool on = rev.IsChecked.GetValueOrDefault();
        // Ignores toggles that don't change the stored flag; the duplex page redraw is queued on
        // the UI thread instead of running inside this handler.
        if (on == _duplexReverse) return;
        _duplexReverse = on;
        Dispatcher.UIThread.Post(() => WinOpenDuplexPage());
    }
    async Task WinDuploMergeClicked()
    {
        // In screenshot mode, if either duplex file is missing, only a notice is shown and nothing
        // is merged.
        if (ShotMode && (_duplexFront == null || _duplexBack == null))
        { Info(L.T("Screenshot-Modus: Beispieldateien – es wird nichts zusammengeführt.")); return; }
        await Task.CompletedTask;
        MergeDuplexRun();
    }
    void WinDuploPickClicked(bool front, object? sender, RoutedEventArgs e) => PickDuplexFile(front);
    async void WinOpenAboutDialog()
    {
        // Modal, non-resizable window centered on its owner, 340 wide, with its height fitted to
        // the content.
        var win = new Window { Title = "Über Norsavio", Width = 340, SizeToContent = SizeToContent.Height, CanResize = false, WindowStartupLocation = WindowStartupLocation.CenterOwner, ShowInTaskbar = false };
        // Being both default and cancel, the OK button responds to Enter as well as Escape.
        var ok  = new Button  { Content = "OK", IsDefault = true, IsCancel = true, HorizontalAlignment = HorizontalAlignment.Center, MinWidth = 90, HorizontalContentAlignment = HorizontalAlignment.Center };
        ok.Click += (_, _) => win.Close();
        win.Content = new StackPanel { Margin = new Thickness(24), Spacing = 6, Children = {
            new Border { Child = Logo(72), HorizontalAlignment = HorizontalAlignment.Center },
            new TextBlock { Text = "Norsavio", FontSize = 20, FontWeight = FontWeight.SemiBold, HorizontalAlignment = HorizontalAlignment.Center },
            new TextBlock { Text = $"Version {AppInfo.DisplayVersion}", Opacity = 0.7, HorizontalAlignment = HorizontalAlignment.Center },
            new TextBlock { Text = "PDF-Programm von ZalroRen · zalroren.me", Opacity = 0.7, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 12) },
            new TextBlock { Text = "Enthält: Lucide-Icons (ISC) · HEIC: libheif & libde265 (LGPL-3.0, github.com/strukturag)", FontSize = 11, Opacity = 0.55, TextWrapping = TextWrapping.Wrap, MaxWidth = 340, TextAlignment = TextAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 12) },
            ok }};
        await win.ShowDialog(this);
    }
    async Task ShowEstBusy(string text)
    {
        // Each control is null-checked, so this works even when only part of the tool panel
        // exists.
        if (_estStatus != null) _estStatus.Text = text;
        if (_estBar != null) { _estBar.IsVisible = true; _estBar.IsIndeterminate = true; }
        if (_toolPrimary != null) { _toolPrimary.IsEnabled = false; _toolPrimary.Content = L.T("Läuft …"); }
        // Awaiting an empty action at Render priority yields until the UI has had a chance to draw
        // the busy state before the caller's work starts.
        await Dispatcher.UIThread.InvokeAsync(() => { }, DispatcherPriority.Render);
    }
    async void CheckForUpdate(bool manual)
    {
        // Re-entry guard: a second check while one is running returns at once; the finally block
        // clears it on every exit path.
        if (_checking) return;
        _checking = true;
        string current = AppInfo.DisplayVersion;
        try
        {
            if (manual) Info("Suche nach Updates …");
            Updater.Info? u;
            try { u = await Updater.CheckAsync(FeedArg); _update = u; _checkedAt = DateTime.Now; }
            catch (Exception ex)
            {
                _update = null;
                if (manual)
                {
                    Info("Update-Prüfung fehlgeschlagen");
                    // JSON or invalid-data errors mean the server answered with bad content; any
                    // other exception is reported as the server being unreachable.
                    bool connectionFailure = ex is not System.Text.Json.JsonException && ex is not System.IO.InvalidDataException;
                    await Dialogs.Message(this, "Update-Prüfung fehlgeschlagen",
                        (connectionFailure
                            ? "Der Update-Server ist nicht erreichbar. Bitte Internetverbindung prüfen und später erneut versuchen."
                            : "Der Update-Server ist erreichbar, hat aber eine unerwartete Antwort geliefert. Bitte später erneut versuchen – ich prüfe die Update-Datei.")
                        + "\n\n" + ex.Message);
                }
                return;
            }
            // A null result means no newer version exists; automatic checks stay silent.
            if (u == null)
            {
                if (manual)
                {
                    Info($"Norsavio {current} ist aktuell.");
                    await Dialogs.Message(this, "Norsavio ist aktuell", $"Du hast die neueste Version ({current}).");
                }
                return;
            }
            // The update button only appears when a newer version was found.
            UpdateBtn.Content = $"Neue Version {u.Version} verfügbar";
            UpdateBtn.IsVisible = true;
        }
        finally { _checking = false; }
        // Runs after the finally block, so _checking is already cleared; it is reached only when
        // an update exists, and only manual checks open the offer.
        if (manual) await OfferUpdate(false);
    }
    async Task DoMkSignIn()
    {
        // This token is handed to the wait window and to the sign-in, so either one can cancel it.
        using var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromMinutes(3));
        cts.Token.Register(() => cts.Cancel());
        Window? waitDialog = null;
        bool timedOut = false;
        try
        {
            waitDialog = OpenMkLoginWaitWindow(cts);
            // A separate 3-minute delay races the sign-in; if the delay wins, the token is
            // cancelled and the sign-in is awaited so its cancellation is absorbed before the
            // timeout message.
            var timeout = Task.Delay(TimeSpan.FromMinutes(3));
            var signIn = Norsavio.Auth.MkSession.SignInAsync(null, cts.Token);
            Task first = await Task.WhenAny(signIn, timeout);
            if (first == timeout && !signIn.IsCompleted)
            {
                timedOut = true;
                cts.Cancel();
                try { await signIn; } catch (OperationCanceledException) { }
                await Dialogs.Message(this, "Anmeldung",
                    "Die Anmeldung hat zu lange gedauert (3 Minuten). Der lokale Rückkanal wurde geschlossen. Bitte erneut versuchen.");
                return;
            }

            await signIn;
            Info("Bei ZalroRen angemeldet.");
        }
        catch (OperationCanceledException) { if (!timedOut) Info("Anmeldung abgebrochen."); }
        catch (Norsavio.Auth.MkAuthException ex) { await Dialogs.Message(this, "Anmeldung", ex.Message); }
        catch (Exception ex) { await Dialogs.Message(this, "Anmeldung", $"Die Anmeldung ist fehlgeschlagen. ({ex.GetType().Name})"); }
        finally { try { waitDialog?.Close(); } catch { } }
    }
}
