/*
 * Sets up the main window. The constructor first seeds every per-window collection and default,
 * then builds the XAML tree. It then wires viewer scrolling, thumbnail pointer handling, wheel
 * zoom and page stepping, and the keyboard, and runs the chain of Init calls. Window placement
 * restores the saved position and size, tracks the normal-state geometry while the user moves or
 * resizes the window, and writes it back on close. Closing is held back by a dirty-document
 * confirmation, and Opened handles the demo argument, file arguments and screenshot modes. The
 * Infoblatt dialog is built from the Core form definition; its entries live in _ibWerte and
 * _ibHaken across openings and become a PDF on demand.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;

namespace Norsavio;

public partial class MainWindow
{
    public MainWindow()
    {
        // All collections and defaults are assigned before InitializeComponent and the handler
        // wiring below, so no later Init call or event handler finds them null.
        _aiChatPreferredWidth = 420;
        _aiHistory = new List<(string, string)>();
        _aiPrivacyMap = new Dictionary<string, string>(StringComparer.Ordinal);
        _mode = DefaultMode;
        _modeBtns = new Dictionary<string, ToggleButton>();
        _ctxRows = new Dictionary<string, Control>();
        _toolLinks = new List<(ToggleButton, ToggleButton)>();
        _winSideMode = "tools";
        _lastSideTab = "thumbs";
        _winTab = "Alle Werkzeuge";
        _winPageKind = "list";
        _searchHits = new List<WinSearchEntry>();
        _duplexReverse = true;
        _teAlign = new List<ToggleButton>();
        _teFields = new List<Control>();
        _teDots = new List<(Button, uint)>();
        _exportFmt = "PNG";
        _exportDpi = "150 dpi";
        _winToolFilter = "";
        _telvimexText = "";
        _telvimexHinweis = "";
        _telvimexStatus = "";
        _telvimexWerte = new Dictionary<string, string>();
        _telvimexEin = new Dictionary<string, TextBox>();
        _telvimexAus = new Dictionary<string, TextBlock>();
        _eqSales = new List<Norsavio.Core.Equatex.Sale>();
        _eqDivs = new List<Norsavio.Core.Equatex.Dividende>();
        _eqMeldungen = new List<string>();
        _eqKurseCHF = Norsavio.Core.Equatex.StandardKurseCHF();
        _eqKurseUSD = Norsavio.Core.Equatex.StandardKurseUSD();
        _eqStatus = "";
        _ibWerte = new Dictionary<string, string>();
        _ibHaken = new HashSet<string>();
        _undo = new List<byte[]>();
        _redo = new List<byte[]>();
        _zoom = 1;
        _tool = "select";
        _pages = new List<PageView>();
        _hits = new List<(int, int)>();
        // -1 lies outside every valid list index, as do _dragFrom and _textSelPage below.
        _hitIdx = -1;
        _lastScale = 1;
        _zoomMode = "seite";
        _thumbsOn = true;
        _fitMode = "seite";
        _wheelThr = WheelThrTrackpad;
        _thumbImgs = new List<Image>();
        _dragFrom = -1;
        _fields = new List<Norsavio.Core.FormFieldInfo>();
        _fieldGetters = new Dictionary<string, Func<string>>();
        _dragSel = new List<int>();
        _lastTextSize = 12;
        _lastTextColor = "Rot";
        _hits2 = new List<(int, List<Norsavio.Core.Rect>)>();
        _pendingRedact = new List<(int, Norsavio.Core.Rect)>();
        _annotCache = new Dictionary<int, List<Norsavio.Core.AnnotInfo>>();
        _urgentShown = new Dictionary<string, DateTime>();
        _blockCache = new Dictionary<int, List<Norsavio.Core.PdfTextBlock>>();
        _lastFieldKind = "Textfeld";
        _docs = new List<DocState>();
        _textSelLines = new List<Norsavio.Core.SelLine>();
        _textSelText = "";
        _textSelPage = -1;
        _estFiles = new List<EstUiFile>();
        _estOcr = true;
        _toolPrimaryText = "";
        _estNoticeKind = "warn";
        _estSplit = true;
        _estSort = true;
        _estCompress = true;
        _estDrehen = true;
        _estLastWritten = new List<string>();
        _estAi = AppSettings.EstAi;
        _invBitmaps = new Dictionary<int, Bitmap>();
        InitializeComponent();
        // Every scroll re-runs RenderVisible, so pages that scroll into view get drawn.
        Viewer.ScrollChanged += (_, _) => RenderVisible();
        InitDragDrop();
        Thumbs.SelectionChanged += (_, _) =>
        {
            // The viewer only jumps for a single selection; selecting several thumbnails, or a
            // selection change made while _suppressThumbNav is set, leaves the scroll position
            // alone.
            if (Thumbs.SelectedIndex >= 0 && !_suppressThumbNav && Thumbs.SelectedItems?.Count == 1)
                ScrollToPage(Thumbs.SelectedIndex);
        };
        // Tunnel routing lets the thumbnail handlers see presses, moves and releases on their way
        // down, before the ListBox items can mark them handled.
        Thumbs.AddHandler(InputElement.PointerPressedEvent, Thumb_Pressed, RoutingStrategies.Tunnel);
        Thumbs.AddHandler(InputElement.PointerReleasedEvent, Thumb_Released, RoutingStrategies.Tunnel);
        Thumbs.AddHandler(InputElement.PointerMovedEvent, Thumb_Moved, RoutingStrategies.Tunnel);
        InitThumbMenu();
        // Registered as tunnel on the viewer so this handler decides before the ScrollViewer
        // consumes the wheel.
        Viewer.AddHandler(InputElement.PointerWheelChangedEvent, (_, e) =>
        {
            // Ctrl or Cmd zooms by 1.1 per notch: 1.0 becomes 1.1, then 1.21, and one notch down
            // from 1.1 returns to 1.0. Handled stops the viewer from also scrolling.
            if (e.KeyModifiers.HasFlag(KeyModifiers.Control) || e.KeyModifiers.HasFlag(KeyModifiers.Meta))
            {
                UserZoom();
                SetZoom(_zoom * (e.Delta.Y > 0 ? 1.1 : 1 / 1.1));
                e.Handled = true;
                return;
            }
            // In single-page mode a vertical wheel step turns pages instead of scrolling; purely
            // horizontal deltas, or an empty document, fall through to normal scrolling.
            if (_singlePage && _pages.Count > 0 && e.Delta.Y != 0)
            {
                WheelPageStep(e.Delta.Y);
                e.Handled = true;
            }
        }, RoutingStrategies.Tunnel);
        KeyDown += OnKey;
        InitStatusBar();
        InitWindowPlacement();
        InitChrome();
        InitMkUi();
        if (OperatingSystem.IsMacOS()) MacSetup();
        InitViewPrefs();
        InitPageLayoutUi();
        InitTabs();
        InitScaleTracking();
        Norsavio.Core.Nutzung.Start();
        // The handler is async, so e.Cancel must be set before the first await, because the window
        // reads it as soon as the handler yields. After confirmation _closeOk is set and Close()
        // re-enters this handler, which then returns at once and lets the close proceed.
        Closing += async (s, e) =>
        {
            if (_closeOk) return;
            // The current document's state is saved before the dirty check, so the check covers
            // the active tab as well.
            SaveCurLight();
            if (!_docs.Any(d => d.Dirty)) return;
            e.Cancel = true;
            if (await ConfirmDiscardAll())
            {
                _closeOk = true;
                Close();
            }
        };
        Opened += async (_, _) =>
        {
            // Element 0 is the program path, which is why file arguments below skip it.
            var args = Environment.GetCommandLineArgs();
            // The demo target is accepted both as a following argument
            // ("--demo-ki-redact-screenshot out") and in the joined form
            // ("--demo-ki-redact-screenshot=out"); the joined form is only tried when the first
            // gave nothing.
            var idx = Array.IndexOf(args, "--demo-ki-redact-screenshot");
            var demoZiel = idx >= 0 && idx + 1 < args.Length ? args[idx + 1] : null;
            demoZiel ??= args.FirstOrDefault(a => a.StartsWith("--demo-ki-redact-screenshot=", StringComparison.Ordinal))
                ?.Substring("--demo-ki-redact-screenshot=".Length);
            if (!string.IsNullOrWhiteSpace(demoZiel))
            {
                // Demo mode runs the redaction screenshots and closes the window without opening
                // any files.
                await DemoRedactScreenshots.RunAsync(this, demoZiel);
                Close();
                return;
            }
            // Every argument not starting with "--" counts as a file; paths that do not exist are
            // skipped silently, and the rest open one after another in command-line order.
            var dateien = args.Skip(1).Where(a => !a.StartsWith("--")).ToArray();
            foreach (var datei in dateien.Where(File.Exists)) await OpenAny(datei);
            // Screenshot handling runs only after all file arguments have opened.
            await ScreenshotMode();
            await ScreenshotArgs();
        };
    }

    private void InitWindowPlacement()
    {
        // Any argument starting with --screenshot turns placement off entirely: nothing is
        // restored, tracked or saved, so screenshots get the default size.
        if (Environment.GetCommandLineArgs().Any(a => a.StartsWith("--screenshot"))) return;
        _placementOn = true;
        // The XAML size is the normal size until a valid saved setting replaces it.
        _normW = Width;
        _normH = Height;
        var maximiert = false;
        // Expected format is "x;y;w;h;max", with integer x and y, invariant-culture doubles for w
        // and h, and "1" for maximized, e.g. "100;80;1280.5;900;1". Any other field count or
        // unparsable number keeps the defaults and does not maximize.
        var teile = (AppSettings.WindowPlacement ?? "").Split(';');
        if (teile.Length == 5 && int.TryParse(teile[0], out var x) && int.TryParse(teile[1], out var y)
            && double.TryParse(teile[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var w)
            && double.TryParse(teile[3], NumberStyles.Float, CultureInfo.InvariantCulture, out var h))
        {
            Width = _normW = Math.Max(MinWidth, w);
            Height = _normH = Math.Max(MinHeight, h);
            maximiert = teile[4] == "1";
            // Size is shrunk to the screens before the visibility test, so an oversized saved
            // window is judged at the size it will really get.
            ClampSizeToScreen();
            var pos = new PixelPoint(x, y);
            // The saved position is used only when PlacementVisible accepts it; otherwise the
            // window centers but keeps the restored size.
            if (PlacementVisible(pos, _normW, _normH))
            {
                WindowStartupLocation = WindowStartupLocation.Manual;
                Position = _normPos = pos;
                _placedFromSettings = true;
            }
            else WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }
        // _maxLock stops the tracking handlers below from overwriting the saved normal bounds with
        // maximized geometry.
        if (maximiert)
        {
            WindowState = WindowState.Maximized;
            _maxLock = true;
        }
        PropertyChanged += (_, e) =>
        {
            // On the first un-maximize of a visible window the lock is released. The normal
            // geometry is read later at Background priority, after pending higher-priority work,
            // so Position and Bounds already show the restored window.
            if (e.Property == WindowStateProperty && WindowState == WindowState.Normal && _maxLock && IsVisible)
            {
                _maxLock = false;
                Dispatcher.UIThread.Post(() =>
                {
                    _normPos = Position;
                    _normW = Bounds.Width;
                    _normH = Bounds.Height;
                }, DispatcherPriority.Background);
            }
        };
        PositionChanged += (_, _) =>
        {
            // Only normal, unlocked states update the remembered position; maximized or minimized
            // moves are ignored.
            if (WindowState == WindowState.Normal && !_maxLock) _normPos = Position;
        };
        SizeChanged += (_, e) =>
        {
            if (WindowState == WindowState.Normal && !_maxLock)
            {
                _normW = e.NewSize.Width;
                _normH = e.NewSize.Height;
            }
        };
        // Covers a window placed by the system, such as a centered one, which may never raise
        // PositionChanged before the user moves it.
        Opened += (_, _) =>
        {
            if (WindowState == WindowState.Normal && !_maxLock) _normPos = Position;
        };
        Closed += (_, _) => SaveWindowPlacement();
    }

    private void ClampSizeToScreen()
    {
        try
        {
            var screens = Screens?.All;
            if (screens == null || screens.Count == 0) return;
            double maxW = 0, maxH = 0;
            foreach (var screen in screens)
            {
                // WorkingArea is in device pixels; dividing by Scaling gives the same units as
                // Width, e.g. 2880 px at scaling 2 → 1440. The width and height maxima may come
                // from different screens.
                maxW = Math.Max(maxW, screen.WorkingArea.Width / screen.Scaling);
                maxH = Math.Max(maxH, screen.WorkingArea.Height / screen.Scaling);
            }
            // The size is only ever shrunk, never enlarged, and never below MinWidth or MinHeight.
            if (maxW > 0 && _normW > maxW) Width = _normW = Math.Max(MinWidth, maxW);
            if (maxH > 0 && _normH > maxH) Height = _normH = Math.Max(MinHeight, maxH);
        }
        catch { }
    }

    // ----- Infoblatt für Sekretariat -----
    private void WinOpenInfoblattDialog()
    {
        // Without Pro only RequireMkProOrInfo runs and no dialog opens.
        if (!IsMkPro)
        {
            RequireMkProOrInfo();
            return;
        }
        // Defaults load once per window. A Haken item with Standard "1" starts ticked, and any
        // other kind with a non-null Standard seeds _ibWerte, so later openings show the user's
        // edits instead of the defaults.
        if (!_ibGeladen)
        {
            foreach (var it in Norsavio.Core.Infoblatt.Formular)
            {
                if (it.Art == Norsavio.Core.Infoblatt.Art.Haken)
                {
                    if (it.Standard == "1") _ibHaken.Add(it.Id);
                }
                else if (it.Standard != null) _ibWerte[it.Id] = it.Standard;
            }
            _ibGeladen = true;
        }
        var panel = new StackPanel { Spacing = 10, Margin = new Thickness(22, 14, 22, 16) };
        panel.Children.Add(HintBox("lock", L.T("Alles bleibt lokal – das Blatt wird auf diesem Rechner erzeugt."), "#047857"));
        // One card per group, with items in Formular order filtered by Gruppe.
        foreach (var g in Norsavio.Core.Infoblatt.Gruppen)
        {
            panel.Children.Add(Section(g));
            var section = new Border { Classes = { "pfmockcard" }, CornerRadius = new CornerRadius(10), Padding = new Thickness(12, 10) };
            var box = new StackPanel { Spacing = 5 };
            foreach (var p in Norsavio.Core.Infoblatt.Formular.Where(x => x.Gruppe == g))
            {
                switch (p.Art)
                {
                    case Norsavio.Core.Infoblatt.Art.Haken:
                        {
                            var pos = p; var cb = new CheckBox { Content = new TextBlock { Text = L.T(pos.Text), TextWrapping = TextWrapping.Wrap, FontSize = 12 }, IsChecked = _ibHaken.Contains(pos.Id) };
                            // A ticked box adds the item's Id to _ibHaken and an unticked one
                            // removes it, so the set holds exactly the ticked Ids.
                            var id = pos.Id; cb.IsCheckedChanged += (s, e) => { if (cb.IsChecked == true) _ibHaken.Add(id); else _ibHaken.Remove(id); };
                            box.Children.Add(cb);
                        }
                        break;
                    case Norsavio.Core.Infoblatt.Art.Grenzgaenger:
                        {
                            var pos = p;
                            // Only the "gg-ja" entry builds the ja/nein row, so the pair appears
                            // once no matter how many Grenzgaenger items the form has.
                            if (pos.Id != "gg-ja") break;
                            var rowGg = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 14 };
                            rowGg.Children.Add(Txt(L.T("Grenzgänger") + "?", 12));
                            var rbJa = new RadioButton { Content = new TextBlock { Text = L.T("ja"), FontSize = 12 }, GroupName = "ib-grenzgaenger", IsChecked = _ibHaken.Contains("gg-ja") };
                            var rbNein = new RadioButton { Content = new TextBlock { Text = L.T("nein"), FontSize = 12 }, GroupName = "ib-grenzgaenger", IsChecked = _ibHaken.Contains("gg-nein") };
                            // Choosing one answer adds its Id and removes the other, keeping at
                            // most one of gg-ja and gg-nein in _ibHaken; the handlers ignore
                            // unchecking.
                            rbJa.IsCheckedChanged += (s, e) => { if (rbJa.IsChecked == true) { _ibHaken.Add("gg-ja"); _ibHaken.Remove("gg-nein"); } };
                            rbNein.IsCheckedChanged += (s, e) => { if (rbNein.IsChecked == true) { _ibHaken.Add("gg-nein"); _ibHaken.Remove("gg-ja"); } };
                            rowGg.Children.Add(rbJa); rowGg.Children.Add(rbNein);
                            box.Children.Add(rowGg);
                        }
                        break;
                    case Norsavio.Core.Infoblatt.Art.Auswahl:
                        {
                            var pos = p;
                            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("240,*"), ColumnSpacing = 8 };
                            grid.Children.Add(Txt(L.T(pos.Text), 12));
                            var cbx = new ComboBox { Classes = { "pfinput" }, ItemsSource = (pos.Optionen ?? Array.Empty<string>()).Select(o => L.T(o)).ToList() };
                            // The list shows translated options, but the stored value is the
                            // untranslated option, found again through Array.IndexOf; an unknown
                            // or missing value gives -1, meaning no selection.
                            cbx.SelectedIndex = _ibWerte.TryGetValue(pos.Id, out var cur) && pos.Optionen != null ? Array.IndexOf(pos.Optionen, cur) : -1;
                            cbx.HorizontalAlignment = HorizontalAlignment.Left; cbx.MinWidth = 160;
                            // The index maps straight back into Optionen because ItemsSource was
                            // built from that array in the same order.
                            var id = pos.Id; cbx.SelectionChanged += (s, e) => { if (cbx.SelectedIndex >= 0 && pos.Optionen != null) _ibWerte[id] = pos.Optionen[cbx.SelectedIndex]; };
                            Grid.SetColumn(cbx, 1); grid.Children.Add(cbx);
                            box.Children.Add(grid);
                        }
                        break;
                    case Norsavio.Core.Infoblatt.Art.Bereich:
                        {
                            var pos = p;
                            box.Children.Add(Txt(L.T(pos.Text), 12));
                            // Bereich items get a multi-line box under their label instead of the
                            // two-column row.
                            var tb = new TextBox { Classes = { "pfinput" }, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 64,
                                Text = _ibWerte.TryGetValue(pos.Id, out var cur) ? cur : "" };
                            // Every edit writes through at once; a null Text is stored as "".
                            var id = pos.Id; tb.TextChanged += (s, e) => _ibWerte[id] = tb.Text ?? "";
                            box.Children.Add(tb);
                        }
                        break;
                    default:
                        {
                            var pos = p;
                            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("240,*"), ColumnSpacing = 8 };
                            grid.Children.Add(Txt(L.T(pos.Text), 12));
                            var tb = new TextBox { Classes = { "pfinput" }, Text = _ibWerte.TryGetValue(pos.Id, out var cur) ? cur : "", Width = 150,
                                HorizontalAlignment = HorizontalAlignment.Left };
                            var id = pos.Id; tb.TextChanged += (s, e) => _ibWerte[id] = tb.Text ?? "";
                            Grid.SetColumn(tb, 1); grid.Children.Add(tb);
                            box.Children.Add(grid);
                        }
                        break;
                }
            }
            section.Child = box;
            panel.Children.Add(section);
        }
        // The primary button runs IbAlsPdf, and InfoblattResetBar supplies the dialog's reset bar.
        ShowToolDialog(L.T("Infoblatt für Sekretariat"), L.T("Angaben fürs Sekretariat erfassen und das Blatt als PDF drucken."), 820, panel, L.T("Blatt als PDF …"), IbAlsPdf, InfoblattResetBar);
    }

    private async System.Threading.Tasks.Task IbAlsPdf()
    {
        // The suggested file name uses the trimmed "vj" value; a missing or blank value gives
        // "Infoblatt Sekretariat ohne Jahr.pdf".
        var jahrM = _ibWerte.TryGetValue("vj", out var gt) && gt.Trim().Length > 0 ? gt.Trim() : "";
        var vorNamen = "Infoblatt Sekretariat " + (jahrM.Length > 0 ? jahrM : "ohne Jahr") + ".pdf";
        var ziel = await PickSaveAs(L.T("Infoblatt speichern"), vorNamen, "pdf", L.T("PDF-Dokument"));
        // Null means the save dialog was cancelled, so nothing is written.
        if (ziel == null) return;
        try
        {
            // Any failure while building, writing or opening goes to Error. Because
            // CloseToolDialog follows the write, a failed write leaves the dialog and its entries
            // open.
            var pdf = Norsavio.Core.Infoblatt.Pdf(_ibWerte, _ibHaken);
            await File.WriteAllBytesAsync(ziel, pdf);
            CloseToolDialog();
            await OpenAny(ziel);
        }
        catch (Exception ex) { await Error(ex); }
    }
}
