/*
 * Holds no logic, only constants and instance fields set by field initialisers when a MainWindow
 * is built. Nullable references start as null, and value fields keep their defaults unless given a
 * value here. Fields marked readonly keep one collection object for the window's whole life, so
 * they can only be filled or cleared in place. The other collection fields may be swapped for a
 * new object.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Norsavio.Core;
using Norsavio.Core.EstSort;

namespace Norsavio;

// The window's state: the fields and constants the other MainWindow parts share.
public partial class MainWindow
{
    // Constants
    private const string DefaultMode = "Bearbeiten";
    /// <summary>
    /// The embedded \n puts the double-click hint and the right-click hint on separate lines.
    /// </summary>
    private const string EditTip = "Doppelklick: Text bearbeiten\nRechtsklick: Menü";

    // Wheel paging
    private const long WheelGapMs = 250;
    /// <summary>
    /// Kept as long to match the long timestamps _wheelLastMs and _wheelStepMs below; the step gap
    /// of 350 is 100 more than the general gap of 250.
    /// </summary>
    private const long WheelStepGapMs = 350;
    private const double WheelThrNotch = 1.0;
    /// <summary>
    /// The trackpad threshold is three times the notch threshold, and _wheelThr starts at this
    /// higher value of 3.0 rather than 1.0.
    /// </summary>
    private const double WheelThrTrackpad = 3.0;

    // Current document
    private byte[]? _bytes;
    private PdfEngine? _eng;
    private DocState? _cur;
    private string? _path;
    private string? _suggested;
    private bool _dirty;
    private string? _protectPw;
    /// <summary>
    /// Each undo or redo entry is a whole byte array; these lists are not readonly, so they may be
    /// replaced by a new list as well as cleared.
    /// </summary>
    private List<byte[]> _undo = new();
    private List<byte[]> _redo = new();
    private List<(int Page, Core.Rect Box)> _pendingRedact = new();
    private List<(int Page, List<Core.Rect> Rects)> _hits2 = new();
    /// <summary>
    /// -1 is no valid list index; it is the start value before any hit is picked.
    /// </summary>
    private int _hitIdx = -1;
    /// <summary>
    /// Zoom mode and fit mode both start as the same string, "seite".
    /// </summary>
    private string _zoomMode = "seite";
    private string _fitMode = "seite";
    private List<FormFieldInfo> _fields = new();
    /// <summary>
    /// Stores functions, not values, so each string is produced only when its function is called.
    /// </summary>
    private readonly Dictionary<string, Func<string>> _fieldGetters = new();
    private string _lastFieldKind = "Textfeld";
    private byte[]? _signature;
    /// <summary>
    /// The text size 12 and the colour name "Rot" are the start values until other ones are stored
    /// here.
    /// </summary>
    private double _lastTextSize = 12;
    private string _lastTextColor = "Rot";
    /// <summary>
    /// Both caches are keyed by an int and are readonly, so clearing them means removing entries or
    /// calling Clear.
    /// </summary>
    private readonly Dictionary<int, List<AnnotInfo>> _annotCache = new();
    private readonly Dictionary<int, List<PdfTextBlock>> _blockCache = new();
    /// <summary>
    /// Holds plain int pairs, unlike _hits2, which pairs a page with a whole list of rectangles.
    /// </summary>
    private readonly List<(int, int)> _hits = new();
    private bool _busy;
    private int _pickerOpen;

    // Selection, dragging, text selection
    private (int Page, AnnotInfo Info)? _selAnnot;
    private (int Page, PdfTextBlock Block)? _selBlock;
    private (int Index, PdfTextBlock Block)? _hoverBlock;
    /// <summary>
    /// Only the start point is nullable, so only it can be marked as absent; _dragNow always holds
    /// some point.
    /// </summary>
    private Point? _dragStart;
    private Point _dragNow;
    private bool _dragging;
    private PageView? _tipPage;
    private (int page, Point a, Point b)? _textDrag;
    private List<SelLine> _textSelLines = new();
    /// <summary>
    /// -1 lies outside any page index and is the start value before a text selection exists.
    /// </summary>
    private int _textSelPage = -1;
    private string _textSelText = "";

    // Thumbnails
    private List<Image> _thumbImgs = new();
    private CancellationTokenSource? _thumbCts;
    /// <summary>
    /// Thumbnails start switched on.
    /// </summary>
    private bool _thumbsOn = true;
    /// <summary>
    /// -1 lies outside any valid index and is the start value.
    /// </summary>
    private int _dragFrom = -1;
    private List<int> _dragSel = new();
    private Control? _dropMark;

    // View, layout, window placement
    private int _singlePageIndex;
    private double _singleVw, _singleVh;
    /// <summary>
    /// Starts at 1, a neutral scale factor.
    /// </summary>
    private double _lastScale = 1;
    private bool _firstLayoutScaleCheckDone;
    private bool _viewPrefsOn;
    private bool _zoomUiSync;
    private MenuItem? _pageContMenu, _pageSingleMenu;
    private WindowState _stateBeforeFull;
    private WindowState _lastShownState;
    private bool _placedFromSettings, _placementOn;

    // Wheel paging
    private double _wheelAcc;
    private int _wheelDecay;
    private long _wheelLastMs;
    private bool _wheelMomentum;
    private double _wheelPrev;
    private double _wheelRunTop;
    private long _wheelStepMs;
    private int _wheelSteps;
    private double _wheelThr = WheelThrTrackpad;

    // Modes, ribbon, header (macOS layout)
    private string _mode = DefaultMode;
    /// <summary>
    /// Mode buttons and context rows are keyed by string; _mode starts as DefaultMode,
    /// "Bearbeiten", and _tool below starts as "select".
    /// </summary>
    private readonly Dictionary<string, ToggleButton> _modeBtns = new();
    private readonly Dictionary<string, Control> _ctxRows = new();
    private Panel? _ctxHost;
    private readonly List<(ToggleButton, ToggleButton)> _toolLinks = new();
    private string _tool = "select";
    private Button? _fileBtn;
    private TextBlock? _hdrTitle, _hdrSub;

    // Document tabs
    private Border? _tabBar;
    private StackPanel? _tabStrip;
    private ScrollViewer? _tabScroll;
    private Button? _tabMore;

    // Window chrome / title rows
    private Control? _chrome;
    private Menu? _winMenu;
    private MenuItem? _winFileMenu;
    private Border? _winTitleRoot;
    private StackPanel? _winTopStripeHost;
    private Panel? _winRow1LogoHost;
    private Control? _macTrafficPad;
    private Button? _themeBtn;
    private Button? _winMaxBtn;
    private Grid? _winSearchHost;
    private bool _themeHook;
    private bool _winCustomTitlebar, _macTitlebar, _showWinButtons;
    private bool _winTitlePadQueued;
    private bool _winSearchExpanded;
    /// <summary>
    /// A nullable bool has three states; it starts as null, which is not the same as false.
    /// </summary>
    private bool? _mkDesignApplied;

    // Account and help menu entries
    private MenuItem? _helpStatusItem, _helpLoginItem, _helpLogoutItem, _helpFeedbackItem;
    private Separator? _helpFeedbackSep;
    private MenuItem? _mkStatusItem, _mkLoginItem, _mkLogoutItem, _winHelpFeedbackItem;
    private Separator? _winHelpFeedbackSep;

    // Side panel
    private Grid? _winLeft;
    private Border? _winToolPanel, _winSideHead, _winSegBar;
    private Button? _winSideBack;
    private TextBlock? _winSideTitle;
    private StackPanel? _winToolBody;
    private TextBox? _winToolSuche;
    private ToggleButton? _segTools, _segPages;
    private ToggleButton? _railTools, _railPages, _railAnnot, _railForm;
    /// <summary>
    /// The side panel starts on "tools", with "thumbs", "Alle Werkzeuge" and "list" as the other
    /// start values.
    /// </summary>
    private string _winSideMode = "tools";
    private string _lastSideTab = "thumbs";
    private string _winTab = "Alle Werkzeuge";
    private string _winPageKind = "list";
    private readonly string _winToolFilter = "";
    private bool _sideHadDoc;

    // Search box and popup
    private ListBox? _searchList;
    private Popup? _searchPopup;
    private readonly List<WinSearchEntry> _searchHits = new();
    private bool _searchSuppress;
    private bool _searchDocMode;

    // Tool dialog layer
    private Grid? _toolLayer;
    private ScrollViewer? _toolScroll;
    private Button? _toolPrimary;
    private string _toolPrimaryText = "";
    private CancellationTokenSource? _toolCts;

    // Text edit tool, export page
    private readonly List<ToggleButton> _teAlign = new();
    private Button? _teApply, _teCancel;
    private ToggleButton? _teBold, _teItalic;
    private readonly List<(Button, uint)> _teDots = new();
    private ToggleButton? _expPng, _expJpg;

    // Duplex scan
    private byte[]? _duplexFront, _duplexBack;
    private string? _duplexFrontPath, _duplexBackPath;
    private int _duplexFrontCount, _duplexBackCount;
    /// <summary>
    /// Reverse order starts on, unlike most flags here, which start false.
    /// </summary>
    private bool _duplexReverse = true;

    // ESt-Belege
    private readonly List<EstUiFile> _estFiles = new();
    private List<EstPipelineItem>? _estItems;
    private List<EstBelege.Result>? _estResults;
    private EstPipelineOptions _estOpts = new();
    private List<string> _estLastWritten = new();
    private readonly HashSet<string> _estBelegSelected = new();
    private Control? _estReviewAnchor;
    private string? _estNotice;
    private string _estNoticeKind = "warn";
    private ProgressBar? _estBar;
    private TextBlock? _estStatus;
    private bool _estRunning;
    /// <summary>
    /// Read once from AppSettings.EstAi when the window is built; a later change to that setting
    /// does not reach this field unless it is assigned again.
    /// </summary>
    private bool _estAi = AppSettings.EstAi;
    /// <summary>
    /// All five processing-step flags start on.
    /// </summary>
    private bool _estOcr = true, _estSplit = true, _estSort = true, _estCompress = true, _estDrehen = true;

    // Invoice split
    private InvoiceSplitResult? _inv;
    private bool _invAi;
    private InvoiceSplitResult? _invAiApplied;
    private bool _invAiRunning;
    private readonly Dictionary<int, Bitmap> _invBitmaps = new();
    private byte[]? _invDocBytes;
    private int _invRunId;
    private bool _invRunning;
    private int _invSelected;
    private byte[]? _invSourceBytes;
    private string? _invSourceName;

    // PK-Telvimex
    private readonly Dictionary<string, TextBlock> _telvimexAus = new();
    private readonly Dictionary<string, TextBox> _telvimexEin = new();
    private readonly Dictionary<string, string> _telvimexWerte = new();
    private CancellationTokenSource? _telvimexCts;
    private string? _telvimexDatei;
    private TextBlock? _telvimexDateiTb;
    private TelvimexBeleg.Ergebnis? _telvimexErg;
    private TextBlock? _telvimexErgebnisTb;
    private string _telvimexHinweis = "";
    private TextBlock? _telvimexHinweisTb;
    private string? _telvimexJahr, _telvimexName;
    private TextBox? _telvimexJahrBox, _telvimexNameBox;
    private StackPanel? _telvimexNotizen;
    private byte[]? _telvimexPdf;
    private Expander? _telvimexRoh;
    private TextBlock? _telvimexRohText;
    private string _telvimexStatus = "";
    private TextBlock? _telvimexStatusTb;
    private string _telvimexText = "";

    // Equatex
    private readonly List<Core.Equatex.Sale> _eqSales = new();
    private readonly List<Core.Equatex.Dividende> _eqDivs = new();
    private readonly List<string> _eqMeldungen = new();
    /// <summary>
    /// Both rate tables are filled when the window is built; they are not readonly, so either may
    /// later be replaced by another int-keyed dictionary.
    /// </summary>
    private Dictionary<int, double> _eqKurseCHF = Core.Equatex.StandardKurseCHF();
    private Dictionary<int, double> _eqKurseUSD = Core.Equatex.StandardKurseUSD();
    private string _eqStatus = "";
    private bool _eqFehler;
    private bool _eqLaeuft;

    // Infoblatt, updates, printing, AI, screenshots
    private bool _ibGeladen;
    private Updater.Info? _update;
    /// <summary>
    /// A default DateTime is DateTime.MinValue, earlier than any real time.
    /// </summary>
    private DateTime _checkedAt;
    private bool _updDialogOpen;
    private DispatcherTimer? _updTimer, _pushTimer;
    private string? _pushId;
    /// <summary>
    /// Readonly, so entries are added or removed in place and the dictionary itself is never
    /// swapped.
    /// </summary>
    private readonly Dictionary<string, DateTime> _urgentShown = new();
    private IPrintBackend? _printBackend;
    private Button? _aiChatBtn;
    private bool _aiConsentPromptOpen;
    private bool _shotTextDialog;
    private bool _pushBusy;

    /// <summary>All search hits of a document as one list of (page, box).</summary>
    private struct HlAll { public List<(int Page, Core.Rect Box)> all; }
}
