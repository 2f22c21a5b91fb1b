/*
 * Reads environment variables after startup and, for each one that is set, waits a fixed delay and
 * then drives the window the way a user would. It switches tabs, opens the File flyout or menu,
 * calls the split, image, compress, about, rotate and zoom handlers, fills the tool search box and
 * opens a dialog. Each step is awaited in turn, so the delays add up. The method ends by awaiting
 * WinApplyTestPanel.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace Norsavio;

public partial class MainWindow : Window
{
    // Test hooks driven by environment variables, run once after startup.
    private async void ApplyTestEnvironment()
    {
        var env = System.Environment.GetEnvironmentVariable("NORSAVIO_MODE");
        if (!string.IsNullOrEmpty(env))
        {
            await Task.Delay(1500);
            // Any value other than the three listed mode names falls back to "Alle Werkzeuge"; for
            // example, NORSAVIO_MODE=xyz shows that tab.
            WinShowTab(env == "Kommentieren" || env == "Formular" || env == DefaultMode ? env : "Alle Werkzeuge");
        }
        // Open the File menubar flyout at startup (NORSAVIO_FLYOUT=1 or 2).
        if (System.Environment.GetEnvironmentVariable("NORSAVIO_FLYOUT") is "1" or "2"
            && _fileBtn != null && _fileBtn.Flyout is MenuFlyout mf)
        {
            await Task.Delay(2500); mf.ShowAt(_fileBtn);
        }
        // With value "1", the flyout above is shown and then _winFileMenu is opened 2.5 s later;
        // with "2", only the flyout is shown.
        if (System.Environment.GetEnvironmentVariable("NORSAVIO_FLYOUT") == "1") { await Task.Delay(2500); _winFileMenu?.Open(); }
        var spl = System.Environment.GetEnvironmentVariable("NORSAVIO_SPLIT");
        // Handlers are called directly with a null sender and a new RoutedEventArgs instead of
        // being raised by a control.
        if (!string.IsNullOrEmpty(spl)) { await Task.Delay(2500); Split_Click(null, new RoutedEventArgs()); }
        var imgt = System.Environment.GetEnvironmentVariable("NORSAVIO_IMAGES");
        if (!string.IsNullOrEmpty(imgt)) { await Task.Delay(1500); FromImages_Click(null, new RoutedEventArgs()); }
        var cz = System.Environment.GetEnvironmentVariable("NORSAVIO_COMPRESS");
        if (!string.IsNullOrEmpty(cz)) { await Task.Delay(2500); Compress_Click(null, new RoutedEventArgs()); }
        if (System.Environment.GetEnvironmentVariable("NORSAVIO_ABOUT") == "1") { await Task.Delay(2000); About_Click(null, new RoutedEventArgs()); }
        var search = System.Environment.GetEnvironmentVariable("NORSAVIO_SEARCH");
        if (!string.IsNullOrEmpty(search))
        {
            // The tools side and tab are selected first, and the 600 ms wait comes before
            // _winToolSuche gets its text.
            await Task.Delay(2500); WinPickSide("tools"); WinShowTab("Alle Werkzeuge"); await Task.Delay(600);
            if (_winToolSuche != null) _winToolSuche.Text = search;
        }
        var rot = System.Environment.GetEnvironmentVariable("NORSAVIO_ROTATE");
        if (!string.IsNullOrEmpty(rot))
        {
            await Task.Delay(3000);
            // Each 'l' or 'r' rotates once, 400 ms apart; other characters rotate nothing but
            // still wait, so "lxr" rotates left, pauses 800 ms, then rotates right.
            foreach (var ch in rot)
            {
                if (ch == 'l') RotL_Click(null, new RoutedEventArgs());
                else if (ch == 'r') RotR_Click(null, new RoutedEventArgs());
                await Task.Delay(400);
            }
        }
        var zt = System.Environment.GetEnvironmentVariable("NORSAVIO_ZOOMTEST");
        if (!string.IsNullOrEmpty(zt))
        {
            await Task.Delay(3000);
            // A value matching no case does nothing after the 3 s wait.
            switch (zt)
            {
                case "slider": ZoomSlider.Value = 62; break;
                case "plus": ZoomIn_Click(null, new RoutedEventArgs()); break;
                case "minus": ZoomOut_Click(null, new RoutedEventArgs()); break;
                case "box":
                    ZoomBox.Text = "150";
                    // Raises a KeyDown event with Key.Enter on ZoomBox, as a keypress would after
                    // typing 150.
                    ZoomBox.RaiseEvent(new KeyEventArgs
                        { RoutedEvent = InputElement.KeyDownEvent, Key = Key.Enter });
                    break;
                case "preset":
                    // The sender is a new MenuItem built with a header and a Tag, standing in for
                    // a preset menu entry.
                    ZoomPreset_Click(new MenuItem { Header = "150 %", Tag = "1.5" },
                        new RoutedEventArgs()); break;
                case "fitw": FitWidth_Click(null, new RoutedEventArgs()); break;
                case "fitp": FitPage_Click(null, new RoutedEventArgs()); break;
            }
        }
        if (System.Environment.GetEnvironmentVariable("NORSAVIO_TELVIMEX") == "1")
        {
            await Task.Delay(2000);
            WinOpenTelvimexDialog();
        }
        await WinApplyTestPanel();
    }
}
