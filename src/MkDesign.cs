/*
 * Holds the shared brand colors, brushes and ring gradient, and builds small branded controls: a
 * ring-framed logo, a status label and a two-color top stripe. It also manages window icons. The
 * default and MK icons are loaded from app assets on first use and cached in static fields. A
 * Loaded class handler gives each newly loaded Window the icon that matches the session's Pro
 * state. ApplyWindowIcons installs that handler first, then pushes a chosen icon to every open
 * desktop window. SetProClass toggles a style class on an element.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Platform;

namespace Norsavio;

/// <summary>
/// MK brand palette and helpers for the Pro look.
/// </summary>
public static class MkDesign
{
    /// <summary>
    /// Colors are parsed once, when the type is initialized; the brushes and gradient below are
    /// built from them.
    /// </summary>
    public static readonly Color MkBlue          = Color.Parse("#1e2a50");
    public static readonly Color MkBlueLight     = Color.Parse("#445fb6");
    public static readonly Color MkAccent        = Color.Parse("#fc3008");
    public static readonly Color MkBluePressed   = Color.Parse("#18223f");
    public static readonly Color MkRingTail      = Color.Parse("#8a4a72");

    /// <summary>
    /// One brush instance per color is shared by every control that uses it.
    /// </summary>
    public static readonly IBrush MkBlueBrush        = new SolidColorBrush(MkBlue);
    public static readonly IBrush MkBlueLightBrush   = new SolidColorBrush(MkBlueLight);
    public static readonly IBrush MkAccentBrush      = new SolidColorBrush(MkAccent);
    public static readonly IBrush MkBluePressedBrush = new SolidColorBrush(MkBluePressed);

    /// <summary>
    /// Relative points make the gradient run from top-left to bottom-right at any element size.
    /// Light blue is held flat from 0.55 to 0.82 before blending into the tail color.
    /// </summary>
    public static IBrush RingGradient { get; } = new LinearGradientBrush
    {
        StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
        EndPoint   = new RelativePoint(1, 1, RelativeUnit.Relative),
        GradientStops =
        {
            new GradientStop(MkBlue,      0.0),
            new GradientStop(MkBlueLight, 0.55),
            new GradientStop(MkBlueLight, 0.82),
            new GradientStop(MkRingTail,  1.0),
        }
    };

    public const string ProClass = "mkpro";

    public const string StatusText = "Angemeldet · Kanzlei";

    /// <summary>Toggles the Pro class on a styled element (window root).</summary>
    public static void SetProClass(StyledElement target, bool pro)
    {
        // The Contains check keeps the class from being added twice, so repeated calls with true
        // leave a single entry.
        if (pro)
        {
            if (!target.Classes.Contains(ProClass)) target.Classes.Add(ProClass);
        }
        else
        {
            target.Classes.Remove(ProClass);
        }
    }

    private const string DefaultIconUri = "avares://Norsavio/Assets/norsavio.ico";
    private const string MkIconUri = "avares://Norsavio/Assets/norsavio-mk.ico";
    private static WindowIcon _defaultWindowIcon;
    private static WindowIcon _mkWindowIcon;

    private static WindowIcon LoadWindowIcon(string uri)
    {
        // The asset stream is disposed when the method returns, so its bytes are first copied into
        // a memory stream that the icon can read from.
        using var stream = Avalonia.Platform.AssetLoader.Open(new Uri(uri));
        var ms = new System.IO.MemoryStream();
        stream.CopyTo(ms);
        // The copy leaves the position at the end; rewinding to 0 lets WindowIcon read the data
        // from the start.
        ms.Position = 0;
        return new WindowIcon(ms);
    }

    /// <summary>
    /// The first call loads the icon, and later calls return the same cached instance.
    /// </summary>
    public static WindowIcon DefaultWindowIcon() =>
        _defaultWindowIcon ?? (_defaultWindowIcon = LoadWindowIcon(DefaultIconUri));
    public static WindowIcon MkWindowIcon() =>
        _mkWindowIcon ?? (_mkWindowIcon = LoadWindowIcon(MkIconUri));

    /// <summary>Returns the currently active window icon based on the
    /// MK Pro session state.</summary>
    public static WindowIcon CurrentWindowIcon() =>
        Norsavio.Auth.MkSession.IsPro ? MkWindowIcon() : DefaultWindowIcon();

    /// <summary>Installs a Loaded class handler on every Window so it uses
    /// the MK icon while MK Pro is active, otherwise the default icon.</summary>
    private static bool _windowIconHandlerInstalled;

    public static void InstallWindowIconHook()
    {
        // Register once.
        if (_windowIconHandlerInstalled) return;
        // The flag is set before registering, so later calls return early and no second handler is
        // added.
        _windowIconHandlerInstalled = true;

        Avalonia.Controls.Control.LoadedEvent.AddClassHandler<Avalonia.Controls.Window>(
            (w, _) =>
            {
                // Any exception while setting the icon is swallowed, so window loading continues.
                try { w.Icon = CurrentWindowIcon(); } catch { }
            }, Avalonia.Interactivity.RoutingStrategies.Direct | Avalonia.Interactivity.RoutingStrategies.Bubble);
    }

    /// <summary>Swaps every currently open window's icon to match state.</summary>
    public static void ApplyWindowIcons(bool pro)
    {
        InstallWindowIconHook(); // idempotent
        // The icon follows the pro argument rather than the session, while windows loaded later
        // get theirs from CurrentWindowIcon.
        var icon = pro ? MkWindowIcon() : DefaultWindowIcon();
        // Windows are updated only under the classic desktop lifetime; otherwise only the hook is
        // installed.
        if (Avalonia.Application.Current?.ApplicationLifetime is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime life)
        {
            foreach (var w in life.Windows)
            {
                if (w == null) continue;
                try { w.Icon = icon; } catch { }
            }
        }
    }

    /// <summary>Branded logo: the app image inside a rounded square with a
    /// gradient ring border.</summary>
    public static Control BuildRingLogo(double size = 22)
    {
        double imgPad = 2;
        // Inner image size is the border size minus padding and three more pixels, never below 12.
        // For size 22 this gives 22 - 4 - 3 = 15; for size 10 it gives 12, which is larger than
        // the border.
        double inner = Math.Max(12, size - imgPad * 2 - 3);
        var border = new Border
        {
            Width = size,
            Height = size,
            CornerRadius = new CornerRadius(size * 0.22),
            BorderThickness = new Thickness(1.5),
            BorderBrush = RingGradient,
            Background = new SolidColorBrush(Color.Parse("#FFFFFF")),
            Padding = new Thickness(imgPad),
        };
        border.Child = new Avalonia.Controls.Image
        {
            Width = inner,
            Height = inner,
            Stretch = Avalonia.Media.Stretch.Uniform,
            Source = new Avalonia.Media.Imaging.Bitmap(AssetLoader.Open(new Uri("avares://Norsavio/Assets/norsavio.png"))),
        };
        border.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
        // Clipping keeps the image inside the rounded square.
        border.ClipToBounds = true;
        return border;
    }

    public static TextBlock BuildStatusText()
    {
        var t = new TextBlock
        {
            Text = StatusText,
            FontSize = 11,
            FontWeight = FontWeight.Normal,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
            Margin = new Thickness(8, 0, 8, 0),
        };
        t.Opacity = 0.8;
        t.Classes.Add("pfmute");
        return t;
    }

    /// <summary>Two-segment stripe (navy then accent) 3 px high.</summary>
    public static Control BuildTopStripe()
    {
        // Column "72" gives the accent a fixed 72 px at the right edge, and "*" lets navy fill the
        // rest.
        var grid = new Grid
        {
            Height = 3,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch,
            ColumnDefinitions = new ColumnDefinitions("*,72"),
        };
        grid.Children.Add(new Border { Background = MkBlueBrush, Height = 3 });
        var accent = new Border { Background = MkAccentBrush, Height = 3,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch };
        Grid.SetColumn(accent, 1);
        grid.Children.Add(accent);
        return grid;
    }
}
