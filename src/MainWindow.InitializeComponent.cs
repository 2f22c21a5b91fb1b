/*
 * Builds the whole main window in code rather than in markup. InitializeComponent sets the
 * window's size and icon. It adds class-based styles ("tb", "sb", "group", "sep"), plus accent
 * overrides that apply only while the window carries class "mkpro". It then fills a root DockPanel
 * with the menu, toolbar, status bar, thumbnail pane, form pane and viewer. Each control kept in a
 * field is named and registered in one NameScope, which is attached to the window and completed
 * only after every element exists.
 */
using System;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.Immutable;
using Avalonia.Platform;
using Avalonia.Styling;
using SkiaSharp;
using PDFiumCore;
using Avalonia.Threading;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Presentation;
using DocumentFormat.OpenXml.Wordprocessing;
using Style = Avalonia.Styling.Style;
using Border = Avalonia.Controls.Border;
using Separator = Avalonia.Controls.Separator;
using TextAlignment = Avalonia.Media.TextAlignment;
using HorizontalAlignment = Avalonia.Layout.HorizontalAlignment;
using VerticalAlignment = Avalonia.Layout.VerticalAlignment;
using Orientation = Avalonia.Layout.Orientation;
using Rectangle = Avalonia.Controls.Shapes.Rectangle;
using KeyGesture = Avalonia.Input.KeyGesture;
using ContentPresenter = Avalonia.Controls.Presenters.ContentPresenter;

namespace Norsavio;

public partial class MainWindow : Window
{
    internal Menu MainMenu;
    internal MenuItem HelpMenu;
    internal Border ToolBar;
    internal TextBox SearchBox;
    /// <summary>
    /// The ten tool toggles share Tool_Click, which can tell them apart by their Tag strings;
    /// TSelect starts checked.
    /// </summary>
    internal ToggleButton TSelect;
    internal ToggleButton THighlight;
    internal ToggleButton TRect;
    internal ToggleButton TNote;
    internal ToggleButton TText;
    internal ToggleButton TInk;
    internal ToggleButton TSign;
    internal ToggleButton TRedact;
    internal ToggleButton TEdit;
    internal ToggleButton TField;
    internal Button ApplyRedactBtn;
    internal Button UpdateBtn;
    internal StackPanel ZoomBar;
    internal TextBox PageBox;
    internal TextBlock PageCountText;
    internal ToggleButton PageSingleBtn;
    internal ToggleButton PageContBtn;
    internal Button RotLBtn;
    internal Button RotRBtn;
    internal Slider ZoomSlider;
    internal TextBox ZoomBox;
    internal Button ZoomMenuBtn;
    internal TextBlock Status;
    internal Border ThumbPane;
    internal ListBox Thumbs;
    internal Border FormPane;
    internal StackPanel FormFields;
    internal DockPanel ViewerHost;
    internal ScrollViewer Viewer;
    internal StackPanel Pages;
    internal Border StartPane;
    internal Rectangle StartRahmen;
    internal Button StartOpenBtn;
    internal Button StartFolderBtn;
    internal TextBlock StartShortcut;

    /// <summary>
    /// The root DockPanel gives its last child, ViewerHost, the leftover space, so ViewerHost must
    /// be added after the docked bars; inside its layer, StartPane is added after Viewer and so
    /// draws over it.
    /// </summary>
    private void InitializeComponent()
    {
        var nameScope = new NameScope();

        T Named<T>(T element, string name) where T : StyledElement
        {
            element.Name = name;
            nameScope.Register(name, element);
            return element;
        }

        MenuItem Entry(string header, EventHandler<RoutedEventArgs> onClick, string gesture = null)
        {
            var item = new MenuItem { Header = header };
            if (gesture != null)
                item.InputGesture = KeyGesture.Parse(gesture);
            item.Click += onClick;
            return item;
        }

        MenuItem Submenu(string header, params object[] items)
        {
            var item = new MenuItem { Header = header };
            foreach (var entry in items)
                item.Items.Add(entry);
            return item;
        }

        Button Btn(string cls, object content, string tip, EventHandler<RoutedEventArgs> onClick)
        {
            var button = new Button { Content = content };
            button.Classes.Add(cls);
            if (tip != null)
                ToolTip.SetTip(button, tip);
            button.Click += onClick;
            return button;
        }

        ToggleButton Tool(string name, string content, string tag)
        {
            var toggle = Named(new ToggleButton { Content = content, Tag = tag }, name);
            toggle.Classes.Add("tb");
            toggle.Click += Tool_Click;
            return toggle;
        }

        Border Sep()
        {
            var sep = new Border();
            sep.Classes.Add("sep");
            return sep;
        }

        void BindResource(AvaloniaObject target, AvaloniaProperty property, IResourceHost host, string key)
        {
            target.Bind(property, host.GetResourceObservable(key));
        }

        Title = "Norsavio";
        Icon = new WindowIcon(AssetLoader.Open(new Uri("avares://Norsavio/Assets/norsavio.ico")));
        Width = 1280;
        Height = 860;
        MinWidth = 800;
        MinHeight = 500;

        var transparent = new ImmutableSolidColorBrush(0x00FFFFFFu);
        var accentBrush = new ImmutableSolidColorBrush(0xFF1E2A50u);
        var accentHoverBrush = new ImmutableSolidColorBrush(0xFF445FB6u);
        var white = new ImmutableSolidColorBrush(0xFFFFFFFFu);

        Styles.Add(new Style(x => Selectors.Or(x.OfType<Button>().Class("tb"), x.OfType<ToggleButton>().Class("tb")))
        {
            Setters =
            {
                new Setter(TemplatedControl.PaddingProperty, new Thickness(10, 6)),
                new Setter(Layoutable.MarginProperty, new Thickness(2, 0)),
                new Setter(TemplatedControl.BackgroundProperty, transparent),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(6)),
            }
        });
        Styles.Add(new Style(x => x.OfType<Button>().Class("sb"))
        {
            Setters =
            {
                new Setter(TemplatedControl.PaddingProperty, new Thickness(7, 1)),
                new Setter(TemplatedControl.FontSizeProperty, 12.0),
                new Setter(TemplatedControl.BackgroundProperty, transparent),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(4)),
                new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
            }
        });
        Styles.Add(new Style(x => x.OfType<ToggleButton>().Class("sb"))
        {
            Setters =
            {
                new Setter(TemplatedControl.PaddingProperty, new Thickness(6, 2)),
                new Setter(TemplatedControl.BackgroundProperty, transparent),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(4)),
                new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
            }
        });
        Styles.Add(new Style(x => x.OfType<TextBox>().Class("sb"))
        {
            Setters =
            {
                new Setter(TemplatedControl.FontSizeProperty, 12.0),
                new Setter(Layoutable.MinHeightProperty, 22.0),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(4, 1)),
                new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
                new Setter(TextBox.VerticalContentAlignmentProperty, VerticalAlignment.Center),
            }
        });
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("group"))
        {
            Setters =
            {
                new Setter(Visual.OpacityProperty, 0.55),
                new Setter(TextBlock.FontSizeProperty, 11.0),
                new Setter(Layoutable.MarginProperty, new Thickness(10, 0, 4, 0)),
                new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center),
            }
        });
        Styles.Add(new Style(x => x.OfType<Border>().Class("sep"))
        {
            Setters =
            {
                new Setter(Layoutable.WidthProperty, 1.0),
                new Setter(Layoutable.MarginProperty, new Thickness(6, 4)),
                new Setter(Border.BackgroundProperty, new DynamicResourceExtension("SystemControlForegroundBaseLowBrush")),
            }
        });
        Styles.Add(new Style(x => x.OfType<Window>().Class("mkpro").Descendant().OfType<ToggleButton>().Class("sb").Class(":checked").Template().OfType<ContentPresenter>())
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, accentBrush),
                new Setter(ContentPresenter.BorderBrushProperty, accentBrush),
                new Setter(ContentPresenter.ForegroundProperty, white),
            }
        });
        Styles.Add(new Style(x => x.OfType<Window>().Class("mkpro").Descendant().OfType<ToggleButton>().Class("sb").Class(":checked").Class(":pointerover").Template().OfType<ContentPresenter>())
        {
            Setters =
            {
                new Setter(ContentPresenter.BackgroundProperty, accentHoverBrush),
                new Setter(ContentPresenter.BorderBrushProperty, accentHoverBrush),
                new Setter(ContentPresenter.ForegroundProperty, white),
            }
        });
        Styles.Add(new Style(x => x.OfType<Window>().Class("mkpro").Descendant().OfType<Slider>().Name("ZoomSlider"))
        {
            Setters =
            {
                new Setter(TemplatedControl.ForegroundProperty, accentBrush),
            }
        });

        var root = new DockPanel();
        Content = root;

        // Hauptmenü
        MainMenu = Named(new Menu(), "MainMenu");
        DockPanel.SetDock(MainMenu, Dock.Top);
        root.Children.Add(MainMenu);
        MainMenu.Items.Add(Submenu("_Datei",
            Entry("Ö_ffnen…", Open_Click, "Ctrl+O"),
            Entry("_Speichern", Save_Click, "Ctrl+S"),
            Entry("Speichern _unter…", SaveAs_Click, "Ctrl+Shift+S"),
            Entry("Als PDF/_A-2b speichern (Archiv)…", SavePdfA_Click),
            new Separator(),
            Entry("PDF aus _Bildern erstellen…", FromImages_Click),
            Entry("PDF aus _Office-Datei erstellen (Word, Excel, PowerPoint)…", FromOffice_Click),
            Entry("PDFs _zusammenführen…", MergeFiles_Click),
            Entry("_Vorder- und Rückseiten zusammenführen…", MergeDuplex_Click),
            Submenu("_Exportieren",
                Entry("Als _Word-Dokument (.docx)…", ExportWord_Click),
                Entry("Als _Bilder (PNG/JPG)…", ExportImages_Click),
                Entry("Als _Webseite (.html)…", ExportHtml_Click)),
            new Separator(),
            Entry("_Stapelverarbeitung (ganzer Ordner)…", Batch_Click),
            new Separator(),
            Entry("_Drucken…", Print_Click, "Ctrl+P"),
            new Separator(),
            Entry("_Einstellungen…", Settings_Click),
            new Separator(),
            Entry("_Beenden", Exit_Click)));
        MainMenu.Items.Add(Submenu("_Bearbeiten",
            Entry("_Rückgängig", Undo_Click, "Ctrl+Z"),
            Entry("_Wiederholen", Redo_Click, "Ctrl+Y"),
            new Separator(),
            Entry("_Suchen", FocusSearch_Click, "Ctrl+F"),
            Entry("Ausgewählte _Anmerkung löschen", DeleteAnnot_Click, "Delete")));
        MainMenu.Items.Add(Submenu("_Formular",
            Entry("Formular _automatisch erkennen…", DetectForm_Click),
            new Separator(),
            Entry("Formularfeld _hinzufügen (Werkzeug)", FieldTool_Click),
            Entry("_Tab-Reihenfolge…", TabOrder_Click),
            Entry("Feld _löschen…", DeleteField_Click),
            new Separator(),
            Entry("_Formularleiste ein/aus", ToggleForm_Click)));
        MainMenu.Items.Add(Submenu("_Seiten",
            Entry("Nach _links drehen", RotL_Click),
            Entry("Nach _rechts drehen", RotR_Click),
            Entry("Seiten _löschen", Del_Click),
            Entry("_Leere Seite einfügen", InsBlank_Click),
            Entry("Seiten aus _Datei einfügen…", InsFile_Click),
            Entry("Dokument _teilen…", Split_Click),
            Entry("_Vorder- und Rückseiten zusammenführen…", MergeDuplex_Click)));
        MainMenu.Items.Add(Submenu("_Werkzeuge",
            Entry("_Texterkennung (OCR)…", Ocr_Click),
            Entry("Mit anderer Fassung _vergleichen…", Compare_Click),
            new Separator(),
            Entry("_Wasserzeichen…", Watermark_Click),
            Entry("_Kopf- und Fußzeile…", HeaderFooter_Click),
            Entry("_Bates-Nummerierung…", Bates_Click)));
        MainMenu.Items.Add(Submenu("_Schützen",
            Entry("Bereiche _schwärzen (Werkzeug)", RedactTool_Click),
            Entry("Suchen und schwärzen…", RedactSearch_Click),
            Entry("Schwärzungen _anwenden", ApplyRedact_Click),
            Entry("Vorgemerkte Schwärzungen verwerfen", ClearRedact_Click),
            new Separator(),
            Entry("Mit _Kennwort schützen…", Protect_Click),
            Entry("Kennwortschutz _entfernen", Unprotect_Click),
            Entry("_Komprimieren…", Compress_Click)));
        MainMenu.Items.Add(Submenu("_Ansicht",
            Entry("_Vergrößern", ZoomIn_Click, "Ctrl+OemPlus"),
            Entry("Ver_kleinern", ZoomOut_Click, "Ctrl+OemMinus"),
            Entry("Seiten_breite", FitWidth_Click, "Ctrl+D2"),
            Entry("_Ganze Seite", FitPage_Click, "Ctrl+D0"),
            Entry("Gehe zu _Seite…", GoToPage_Click, "Ctrl+G"),
            Entry("_Vollbild", FullScreen_Click, "F11"),
            Entry("_Miniaturen ein/aus", ToggleThumbs_Click, "Ctrl+M"),
            Entry("_Formularleiste", ToggleForm_Click)));
        HelpMenu = Named(Submenu("_Hilfe",
            Entry("Nach _Updates suchen…", CheckUpdates_Click),
            new Separator(),
            Entry("Ü_ber Norsavio", About_Click)), "HelpMenu");
        MainMenu.Items.Add(HelpMenu);

        // Werkzeugleiste
        ToolBar = Named(new Border
        {
            Padding = new Thickness(6, 4),
            BorderThickness = new Thickness(0, 0, 0, 1),
        }, "ToolBar");
        DockPanel.SetDock(ToolBar, Dock.Top);
        BindResource(ToolBar, Border.BorderBrushProperty, ToolBar, "SystemControlForegroundBaseLowBrush");
        root.Children.Add(ToolBar);

        var toolDock = new DockPanel();
        ToolBar.Child = toolDock;

        SearchBox = Named(new TextBox
        {
            Width = 190,
            Margin = new Thickness(8, 0, 0, 0),
            Watermark = "Suchen (Enter)",
            VerticalAlignment = VerticalAlignment.Center,
        }, "SearchBox");
        DockPanel.SetDock(SearchBox, Dock.Right);
        toolDock.Children.Add(SearchBox);

        var tools = new WrapPanel();
        toolDock.Children.Add(tools);
        tools.Children.Add(Btn("tb", "Öffnen", null, Open_Click));
        tools.Children.Add(Btn("tb", "Speichern", null, Save_Click));
        tools.Children.Add(Btn("tb", "Drucken", null, Print_Click));
        tools.Children.Add(Btn("tb", "↶", "Rückgängig", Undo_Click));
        tools.Children.Add(Sep());
        TSelect = Tool("TSelect", "Auswahl", "select");
        TSelect.IsChecked = true;
        tools.Children.Add(TSelect);
        THighlight = Tool("THighlight", "Markieren", "highlight");
        tools.Children.Add(THighlight);
        TRect = Tool("TRect", "Rahmen", "rect");
        tools.Children.Add(TRect);
        TNote = Tool("TNote", "Notiz", "note");
        tools.Children.Add(TNote);
        TText = Tool("TText", "Text", "text");
        tools.Children.Add(TText);
        TInk = Tool("TInk", "Freihand", "ink");
        tools.Children.Add(TInk);
        TSign = Tool("TSign", "Unterschreiben", "sign");
        tools.Children.Add(TSign);
        TRedact = Tool("TRedact", "Schwärzen", "redact");
        tools.Children.Add(TRedact);
        TEdit = Tool("TEdit", "Text bearbeiten", "edit");
        tools.Children.Add(TEdit);
        TField = Tool("TField", "Formularfeld", "field");
        tools.Children.Add(TField);
        ApplyRedactBtn = Named(Btn("tb", "Schwärzen anwenden", null, ApplyRedact_Click), "ApplyRedactBtn");
        ApplyRedactBtn.Classes.Add("accent");
        ApplyRedactBtn.IsVisible = false;
        tools.Children.Add(ApplyRedactBtn);
        tools.Children.Add(Sep());
        tools.Children.Add(Btn("tb", "⟲", "Nach links drehen", RotL_Click));
        tools.Children.Add(Btn("tb", "⟳", "Nach rechts drehen", RotR_Click));
        tools.Children.Add(Btn("tb", "Löschen", "Gewählte Seiten löschen", Del_Click));

        // Statusleiste
        var statusBar = new Border
        {
            Padding = new Thickness(10, 4),
            BorderThickness = new Thickness(0, 1, 0, 0),
        };
        DockPanel.SetDock(statusBar, Dock.Bottom);
        BindResource(statusBar, Border.BorderBrushProperty, statusBar, "SystemControlForegroundBaseLowBrush");
        root.Children.Add(statusBar);

        var statusDock = new DockPanel();
        statusBar.Child = statusDock;

        UpdateBtn = Named(new Button
        {
            IsVisible = false,
            Padding = new Thickness(8, 1),
            FontSize = 12,
            Margin = new Thickness(12, 0, 0, 0),
        }, "UpdateBtn");
        DockPanel.SetDock(UpdateBtn, Dock.Right);
        UpdateBtn.Classes.Add("accent");
        UpdateBtn.Click += Update_Click;
        statusDock.Children.Add(UpdateBtn);

        ZoomBar = Named(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 2,
            Margin = new Thickness(16, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
        }, "ZoomBar");
        DockPanel.SetDock(ZoomBar, Dock.Right);
        statusDock.Children.Add(ZoomBar);

        ZoomBar.Children.Add(Btn("sb", "‹", "Vorherige Seite", PrevPage_Click));
        PageBox = Named(new TextBox
        {
            Width = 44,
            TextAlignment = TextAlignment.Center,
        }, "PageBox");
        PageBox.Classes.Add("sb");
        ToolTip.SetTip(PageBox, "Seitenzahl eingeben und Enter drücken (Strg+G)");
        ZoomBar.Children.Add(PageBox);
        PageCountText = Named(new TextBlock
        {
            Text = "/ 0",
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(4, 0),
            Opacity = 0.75,
        }, "PageCountText");
        ZoomBar.Children.Add(PageCountText);
        ZoomBar.Children.Add(Btn("sb", "›", "Nächste Seite", NextPage_Click));
        ZoomBar.Children.Add(Sep());
        PageSingleBtn = Named(new ToggleButton { Tag = "einzelseite" }, "PageSingleBtn");
        PageSingleBtn.Classes.Add("sb");
        ToolTip.SetTip(PageSingleBtn, "Einzelseite – ganze Seiten blättern");
        PageSingleBtn.Click += PageLayout_Click;
        ZoomBar.Children.Add(PageSingleBtn);
        PageContBtn = Named(new ToggleButton { Tag = "fortlaufend" }, "PageContBtn");
        PageContBtn.Classes.Add("sb");
        ToolTip.SetTip(PageContBtn, "Fortlaufend – durchgehend scrollen");
        PageContBtn.Click += PageLayout_Click;
        ZoomBar.Children.Add(PageContBtn);
        ZoomBar.Children.Add(Sep());
        ZoomBar.Children.Add(Btn("sb", "An Breite", "An Fensterbreite anpassen (Strg+2)", FitWidth_Click));
        ZoomBar.Children.Add(Btn("sb", "An Seite", "Ganze Seite anzeigen (Strg+0)", FitPage_Click));
        ZoomBar.Children.Add(Sep());
        RotLBtn = Named(Btn("sb", null, "Seite nach links drehen (L)", RotL_Click), "RotLBtn");
        ZoomBar.Children.Add(RotLBtn);
        RotRBtn = Named(Btn("sb", null, "Seite nach rechts drehen (R)", RotR_Click), "RotRBtn");
        ZoomBar.Children.Add(RotRBtn);
        ZoomBar.Children.Add(Sep());
        ZoomBar.Children.Add(Btn("sb", "−", "Verkleinern (Strg+−)", ZoomOut_Click));
        ZoomSlider = Named(new Slider
        {
            Width = 130,
            Minimum = 0,
            Maximum = 100,
            Value = 50,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(2, -12, 2, -12),
        }, "ZoomSlider");
        ToolTip.SetTip(ZoomSlider, "Zoom");
        ZoomBar.Children.Add(ZoomSlider);
        ZoomBar.Children.Add(Btn("sb", "+", "Vergrößern (Strg++)", ZoomIn_Click));
        ZoomBox = Named(new TextBox
        {
            Width = 58,
            Text = "100 %",
            TextAlignment = TextAlignment.Center,
        }, "ZoomBox");
        ZoomBox.Classes.Add("sb");
        ToolTip.SetTip(ZoomBox, "Zoom in Prozent eingeben und Enter drücken");
        ZoomBar.Children.Add(ZoomBox);

        ZoomMenuBtn = Named(new Button { Content = "▾" }, "ZoomMenuBtn");
        ZoomMenuBtn.Classes.Add("sb");
        ToolTip.SetTip(ZoomMenuBtn, "Zoom-Schnellauswahl");
        var zoomFlyout = new MenuFlyout { Placement = PlacementMode.TopEdgeAlignedRight };
        foreach (var (header, factor) in new[]
        {
            ("50 %", "0.5"), ("75 %", "0.75"), ("100 %", "1"), ("125 %", "1.25"),
            ("150 %", "1.5"), ("200 %", "2"), ("400 %", "4"),
        })
        {
            var preset = new MenuItem { Header = header, Tag = factor };
            preset.Click += ZoomPreset_Click;
            zoomFlyout.Items.Add(preset);
        }
        ZoomMenuBtn.Flyout = zoomFlyout;
        ZoomBar.Children.Add(ZoomMenuBtn);

        Status = Named(new TextBlock
        {
            Text = "Bereit – PDF öffnen (Strg+O) oder Dateien hierher ziehen (PDF, Bilder, Word, Excel, PowerPoint).",
            FontSize = 12,
            Opacity = 0.75,
            TextTrimming = TextTrimming.CharacterEllipsis,
        }, "Status");
        statusDock.Children.Add(Status);

        // Miniaturen
        ThumbPane = Named(new Border
        {
            Width = 180,
            BorderThickness = new Thickness(0, 0, 1, 0),
        }, "ThumbPane");
        DockPanel.SetDock(ThumbPane, Dock.Left);
        BindResource(ThumbPane, Border.BorderBrushProperty, ThumbPane, "SystemControlForegroundBaseLowBrush");
        root.Children.Add(ThumbPane);
        Thumbs = Named(new ListBox
        {
            SelectionMode = SelectionMode.Multiple,
            Background = transparent,
        }, "Thumbs");
        ThumbPane.Child = Thumbs;

        // Formularleiste
        FormPane = Named(new Border
        {
            Width = 290,
            IsVisible = false,
            BorderThickness = new Thickness(1, 0, 0, 0),
        }, "FormPane");
        DockPanel.SetDock(FormPane, Dock.Right);
        BindResource(FormPane, Border.BorderBrushProperty, FormPane, "SystemControlForegroundBaseLowBrush");
        root.Children.Add(FormPane);

        var formDock = new DockPanel { Margin = new Thickness(12) };
        FormPane.Child = formDock;
        var formTitle = new TextBlock
        {
            Text = "Formular",
            FontSize = 16,
            FontWeight = FontWeight.SemiBold,
            Margin = new Thickness(0, 0, 0, 8),
        };
        DockPanel.SetDock(formTitle, Dock.Top);
        formDock.Children.Add(formTitle);
        var detectButton = new Button
        {
            Content = "Formular automatisch erkennen",
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 0, 0, 8),
        };
        DockPanel.SetDock(detectButton, Dock.Top);
        ToolTip.SetTip(detectButton, "Linien, Kästen und Ankreuzfelder finden und daraus ausfüllbare Felder machen (offline)");
        detectButton.Click += DetectForm_Click;
        formDock.Children.Add(detectButton);
        var applyButton = new Button
        {
            Content = "Werte übernehmen",
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 8, 0, 0),
        };
        DockPanel.SetDock(applyButton, Dock.Bottom);
        applyButton.Click += ApplyForm_Click;
        applyButton.Classes.Add("accent");
        formDock.Children.Add(applyButton);
        FormFields = Named(new StackPanel { Spacing = 6 }, "FormFields");
        formDock.Children.Add(new ScrollViewer { Content = FormFields });

        // Anzeigebereich
        ViewerHost = Named(new DockPanel(), "ViewerHost");
        BindResource(ViewerHost, Panel.BackgroundProperty, ViewerHost, "SystemControlBackgroundChromeMediumLowBrush");
        root.Children.Add(ViewerHost);

        var viewerLayer = new Panel();
        ViewerHost.Children.Add(viewerLayer);

        Viewer = Named(new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            UseLayoutRounding = true,
        }, "Viewer");
        BindResource(Viewer, TemplatedControl.BackgroundProperty, Viewer, "PfViewerBg");
        Pages = Named(new StackPanel
        {
            Spacing = 0,
            Margin = new Thickness(20),
            HorizontalAlignment = HorizontalAlignment.Center,
            UseLayoutRounding = true,
        }, "Pages");
        Viewer.Content = Pages;
        viewerLayer.Children.Add(Viewer);

        // Startbildschirm
        StartPane = Named(new Border(), "StartPane");
        BindResource(StartPane, Border.BackgroundProperty, StartPane, "PfViewerBg");
        viewerLayer.Children.Add(StartPane);

        var startGrid = new Grid
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            MaxWidth = 470,
        };
        StartPane.Child = startGrid;
        StartRahmen = Named(new Rectangle
        {
            RadiusX = 12,
            RadiusY = 12,
            Stroke = new ImmutableSolidColorBrush(0xFFB3B8BFu),
            StrokeThickness = 1.5,
            StrokeDashArray = new AvaloniaList<double> { 4, 3 },
            Fill = new ImmutableSolidColorBrush(0x55FFFFFFu),
        }, "StartRahmen");
        startGrid.Children.Add(StartRahmen);

        var startStack = new StackPanel
        {
            Margin = new Thickness(22, 20),
            Spacing = 10,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        startGrid.Children.Add(startStack);
        startStack.Children.Add(new TextBlock
        {
            Text = "Datei öffnen",
            FontSize = 19,
            FontWeight = FontWeight.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Center,
        });
        startStack.Children.Add(new TextBlock
        {
            Text = "PDF · Bilder · Word · Excel · PowerPoint",
            FontSize = 12.5,
            Opacity = 0.7,
            HorizontalAlignment = HorizontalAlignment.Center,
        });

        var startButtons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        startStack.Children.Add(startButtons);
        StartOpenBtn = Named(new Button
        {
            Content = "Datei öffnen …",
            FontSize = 13.5,
            Padding = new Thickness(20, 9),
        }, "StartOpenBtn");
        StartOpenBtn.Classes.Add("accent");
        StartOpenBtn.Click += StartOpen_Click;
        startButtons.Children.Add(StartOpenBtn);
        StartFolderBtn = Named(new Button
        {
            Content = "Ordner als Stapel …",
            FontSize = 13.5,
            Padding = new Thickness(16, 9),
        }, "StartFolderBtn");
        StartFolderBtn.Click += StartFolder_Click;
        startButtons.Children.Add(StartFolderBtn);

        StartShortcut = Named(new TextBlock
        {
            Text = "oder Dateien hierher ziehen · Strg+O",
            FontSize = 11.5,
            Opacity = 0.55,
            HorizontalAlignment = HorizontalAlignment.Center,
        }, "StartShortcut");
        startStack.Children.Add(StartShortcut);

        NameScope.SetNameScope(this, nameScope);
        nameScope.Complete();
    }
}
