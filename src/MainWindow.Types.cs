using System;
using System.Collections.Generic;
using System.IO;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Norsavio.Core;
using SkiaSharp;
using Rect = Norsavio.Core.Rect;

namespace Norsavio;

/// <summary>Hauptfenster.</summary>
public partial class MainWindow : Window
{
    /// <summary>Eine einfache Dokumenten-Aktion, die der Programm-Chat auslösen darf.</summary>
    private sealed record AiAction(string Tool, List<int> Pages, string Label,
        int Degrees = 90, string? Direction = null, bool AllPages = false, string? Term = null);

    /// <summary>Antwort des Programm-Chats: reiner Text oder ein Aktionsvorschlag.</summary>
    private sealed record AiChatAnswer(string Reply, AiAction? Action, bool NeedsDocumentText);

    /// <summary>Chat-Kontext zum aktiven Dokument: der Dokumenttext, sonst ein Abbruch- oder Sperrgrund.</summary>
    private sealed record ChatDocumentContext(string? Context, bool Cancelled = false, bool Blocked = false);

    /// <summary>Gliederung aus Intro und Stichpunkten.</summary>
    internal sealed record AiSummary(string Intro, List<string> Points);

    /// <summary>Ein Eintrag im App-Menü.</summary>
    private sealed record WinTool(string Icon, string Name, string Color, string Key, Action Run, bool More = false);

    /// <summary>Treffer der Win-Suche (Icon, Titel, Hinweis).</summary>
    private sealed record WinSearchEntry(string Icon, string Title, string Hint, string Color,
        bool KeepText, Action Run);

    /// <summary>
    /// Per-page view state; the image, the overlay and the page size in points are kept together so
    /// a page can be redrawn or hit-tested without looking anything up again.
    /// </summary>
    private sealed class PageView
    {
        public int Index;
        public Grid Root = null!;
        public Image Img = null!;
        public Canvas Overlay = null!;
        public double PtW, PtH;
        /// <summary>
        /// A value of -1 means the page has never been rendered, so the first comparison against
        /// any real zoom or scale always counts as changed.
        /// </summary>
        public double RenderedZoom = -1;
        public double RenderedScale = -1;
    }

    /// <summary>Zustand eines geöffneten Dokuments (jedes Tab hat seinen eigenen).</summary>
    private sealed class DocState
    {
        public byte[] Bytes = null!;
        public string? Path;
        /// <summary>
        /// Each undo and redo step holds a full copy of the document bytes rather than a diff, so
        /// memory grows with document size times history depth.
        /// </summary>
        public List<byte[]> Undo = new();
        public List<byte[]> Redo = new();
        public bool Dirty;
        public string? ProtectPw;
        public string? Suggested;
        public Vector Offset;
        public int Page;
        public bool HasView;
        public string? SearchTag;
        public string? SearchText;
        public List<(int page, Rect r)> PendingRedact = new();
        public Dictionary<string, string>? FormValues;
        public bool FormPaneVisible;
        public double Zoom = 1.0;
        public string ZoomMode = "seite";
        /// <summary>
        /// Search hits grouped per page index; HitIdx starts at -1 so that no hit is selected until
        /// the user first moves through the results.
        /// </summary>
        public List<(int index, List<Rect> rects)> Hits2 = new();
        public int HitIdx = -1;
        public bool AiHintDismissed;
        public string? Status;
        /// <summary>Seiten, die für dieses Dokument gerendert wurden (Index → Zoom); der Screenshot-Modus nimmt die erste.</summary>
        public Dictionary<int, double> Rendered = new();
        /// <summary>
        /// The tab title prefers the saved path, then the suggested file name, and only falls back
        /// to "Neues Dokument" when neither is set.
        /// </summary>
        public string Name => Path != null ? System.IO.Path.GetFileName(Path)
            : (Suggested != null ? System.IO.Path.GetFileName(Suggested) : "Neues Dokument");
    }

    private sealed class EstUiFile
    {
        public string Name = "", Path = null!;
        public byte[] Bytes = null!;
        public long Size, MaxPage, Estimate, AfterSize, AfterMaxPage;
        public int Pages;
        public long[] PageSizes = Array.Empty<long>();
        /// <summary>
        /// Null means this file has not been checked yet; true or false holds the result once it
        /// has.
        /// </summary>
        public bool? Ok;
    }
}
