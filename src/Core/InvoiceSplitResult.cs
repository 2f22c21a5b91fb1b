/*
 * Builds a split proposal for a multi-invoice PDF and keeps it as editable state. Analyze reads
 * each page once (render, ink ratio, thumbnail, lines from vector text or from recognized words)
 * and turns the lines into InvoiceFeatures. Suggest scores each page against the last non-blank
 * page to fill Cuts, Skip, Unsure and Reasons, then calls Rebuild. Rebuild is the only code that
 * derives Groups from Cuts, Skip, Unsure and CustomNames. It has to run again after any of those
 * change, because ExtractGroups and Save read only Groups and Source.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace Norsavio.Core;

// Splits a PDF holding several invoices into single invoices: every page is read (vector
// text first, local text recognition only for pages without text), its features are
// collected, and Suggest() proposes where new invoices begin and which blank pages are
// dropped. The proposal can be changed by the user; Save() writes one PDF per invoice.
//
// Everything runs locally. During text recognition a page image is written to a
// temporary file, which is deleted right after.
public sealed class InvoiceSplitResult
{
  /// <summary>
  /// Raw PDF bytes that ExtractGroups and Save cut pages from; SourcePdf reports null while this is
  /// still empty.
  /// </summary>
  public byte[] Source = [];
  public string Name = "Rechnungsstapel";
  /// <summary>
  /// Pages are added in page order, so a list position equals the page index used as the key in
  /// Cuts, Skip, Unsure, Reasons and the group page lists.
  /// </summary>
  public List<InvoicePage> Pages = new();
  // 0-basierte Seiten, an denen neue Rechnungen beginnen.
  public HashSet<int> Cuts = new();
  // Seiten, die nicht ausgegeben werden (Leerseiten).
  public HashSet<int> Skip = new();
  /// <summary>
  /// Pages where the decision is doubtful; Rebuild marks a whole group unsure if any of its pages
  /// is in here.
  /// </summary>
  public HashSet<int> Unsure = new();
  /// <summary>
  /// Localized reasons per page, filled by Suggest only for pages that got a cut or were marked
  /// unsure with a strong signal.
  /// </summary>
  public Dictionary<int, List<string>> Reasons = new();
  // Ausgabenamen je Rechnung, die der Nutzer geändert hat (Schlüssel: Startseite).
  public Dictionary<int, string> CustomNames = new();
  /// <summary>
  /// Replaced only by Rebuild, so it is stale between editing Cuts or Skip and the next Rebuild
  /// call.
  /// </summary>
  public List<InvoiceGroup> Groups { get; private set; } = new();
  /// <summary>
  /// Set once any page's text recognition has succeeded.
  /// </summary>
  public bool OcrUsed;

  public byte[]? SourcePdf => Source.Length != 0 ? Source : null;

  public sealed record Progress(int Done, int Total, string Message);

  public sealed record OcrLite(string Text, int L, int T, int W, int H);

  /// <summary>
  /// Throws OperationCanceledException via ct between pages and inside recognition, and
  /// InvalidOperationException when recognition was requested but failed on every page that needed
  /// it.
  /// </summary>
  public static InvoiceSplitResult Analyze(byte[] pdf, string name, bool ocr,
               CancellationToken ct = default, IProgress<Progress>? progress = null)
  {
    var result = new InvoiceSplitResult { Source = pdf, Name = Path.GetFileNameWithoutExtension(name) };
    using var eng = new PdfEngine(pdf);
    bool ocrReady = PdfTools.LocalOcrAvailable();
    int recognizedAttempts = 0, failures = 0;
    for (int i = 0; i < eng.PageCount; i++)
    {
      ct.ThrowIfCancellationRequested();
      var (pw, ph) = eng.PageSize(i);
      double pt = Math.Max(1, ph);
      // Small rendering for the ink ratio and the thumbnail.
      const int cw = 200;
      // Keeps the page's aspect ratio at a width of 200 px, e.g. A4 (595 x 842 pt) gives round(200
      // * 842 / 595) = 283 px high.
      int cHeight = Math.Max(1, (int)Math.Round(cw * ph / Math.Max(1, pw)));
      var bgra = eng.RenderEx(i, cw, cHeight, true, true);
      double ink = InkRatio(bgra, cw, cHeight);
      var ip = new InvoicePage { Index = i, Ink = ink, Thumbnail = PdfTools.EncodeJpeg(bgra, cw, cHeight, 72) };

      // Vector text first; only pages without text that are not blank go through the
      // local text recognition.
      var lines = LinesFromText(eng.Chars(i), pt);
      // A page counts as having text when its lines hold at least 25 characters other than spaces,
      // tabs and line breaks.
      bool haveText = string.Concat(lines.Select(l => l.Text)).Replace(" ", "").Replace("\t", "").Replace("\n", "").Replace("\r", "").Length >= 25;
      // Pages without text and with under 0.4% dark pixels are treated as empty and never go to
      // recognition.
      bool kinklessBlank = !haveText && ink < 0.004;
      ip.Ocr = !haveText && !kinklessBlank;
      if (haveText) { ip.Features = FeaturesFromLines(lines); /* there is text, trust it */ }
      else if (kinklessBlank)
        ip.Features = FeaturesFromLines([]);
      else
      {
        // Counts every page that needed recognition, even when recognition is off or unavailable,
        // so such pages also count as failures.
        recognizedAttempts++;
        // Falls back to the few vector lines the page has, so Features is set on every path.
        if (!ocr || !ocrReady) { ip.OcrFailed = true; failures++; ip.Features = FeaturesFromLines(lines); }
        else
        {
          try
          {
            // Reported before the slow step, with Done still at i, so the page counter only
            // advances after the page is finished.
            progress?.Report(new Progress(i, eng.PageCount, string.Format(L.T("Texterkennung: Seite {0} von {1} …"), i + 1, eng.PageCount)));
            // One temp file per page for the duration of the recognition, holding the
            // page image.
            string tmp = Path.Combine(Path.GetTempPath(), "norsavio-rt-" + Guid.NewGuid().ToString("N")[..8] + ".png");
            try
            {
              // Any exception except cancellation marks the page as failed and falls back to
              // vector lines; the temp file is deleted in either case.
              var (wordsArr, imgH) = RenderOcr(eng, i, tmp, ct);
              ip.Features = FeaturesFromOcr(wordsArr, imgH);
              result.OcrUsed = true;
            }
            finally { try { File.Delete(tmp); } catch { } }
          }
          catch (OperationCanceledException) { throw; }
          catch { ip.OcrFailed = true; failures++; ip.Features = FeaturesFromLines(lines); }
        }
      }
      // Blank needs both under 12 non-whitespace characters and low ink; Suggest recomputes this
      // the same way.
      ip.Leer = ip.Features.Leer && ip.Ink < 0.004;

      result.Pages.Add(ip);
      progress?.Report(new Progress(i + 1, eng.PageCount, string.Format(L.T("Seite {0} von {1} gelesen …"), i + 1, eng.PageCount)));
    }
    // Only fires when recognition was requested and nothing worked, e.g. 3 pages needing it and 3
    // failures; with one success the run goes on.
    if (ocr && recognizedAttempts > 0 && failures == recognizedAttempts)
      throw new InvalidOperationException(L.T("Die lokale Texterkennung konnte nicht geladen werden. Unter Windows und macOS ist sie eingebaut; unter Linux wird Tesseract benötigt."));
    // Fills Cuts, Skip, Unsure and Reasons and, via Rebuild, Groups, so the result can be used
    // right away.
    result.Suggest();
    return result;
  }

  // Recognition of a page: the page is rendered to a (size-limited) image and passed to the
  // local text recognition; the word positions are image pixels, and the image height is
  // returned alongside.
  private static (List<OcrLite> lines, int imageH) RenderOcr(PdfEngine eng, int page, string tmpPng, CancellationToken ct)
  {
    var (pw, ph) = eng.PageSize(page);
    const int maxW = 1700;
    const double maxScale = 3;
    // Scale is capped by both the 1700 px width and a factor of 3, e.g. A4 width 595 pt gives 1700
    // / 595 ≈ 2.86 (1700 x 2406 px), while a 400 pt page would need 4.25 and is held at 3 (1200
    // px).
    double render = Math.Min(maxScale, maxW / Math.Max(1, pw));
    int w = Math.Max(1, (int)Math.Round(pw * render));
    int h = Math.Max(1, (int)Math.Round(ph * render));
    var bgra = eng.RenderEx(page, w, h, true, true);
    File.WriteAllBytes(tmpPng, PdfTools.EncodePng(bgra, w, h));
    // Recognition runs with the "deu" language code and returns word boxes in pixels of this
    // image.
    var words = PdfTools.Recognize(tmpPng, "deu", ct).Select(x => new OcrLite(x.Text, x.L, x.T, x.W, x.H)).ToList();
    // The pixel height is returned so LinesFromOcr can turn word tops into relative heights.
    return (words, h);
  }

  // Characters of a page into lines in reading order, with the relative height from the
  // top edge (0 = top), using the same word and line grouping as elsewhere
  // (PdfEngine.GroupWords/GroupLines).
  public static List<InvoiceLine> LinesFromText(List<PdfChar> chars, double pageH)
  {
    var lines = PdfEngine.GroupLines(PdfEngine.GroupWords(chars));
    // PDF coordinates grow upward, so one minus the relative line middle gives the distance from
    // the top, e.g. B = 700, T = 710 on an 842 pt page gives 1 - 705 / 842 ≈ 0.16.
    return lines.Select(l => new InvoiceLine(Math.Clamp(1 - (l.B + l.T) / 2 / Math.Max(1, pageH), 0, 1),
        Regex.Replace(l.Text, "\\s+", " ").Trim()))
      .Where(l => l.Text.Length > 0).OrderBy(l => l.Y).ToList();
  }

  public static List<InvoiceLine> LinesFromOcr(IEnumerable<OcrLite> words, int imageH)
  {
    // Empty and zero-height words are dropped, and sorting by top then left makes each row start
    // at its uppermost word.
    var ws = words.Where(x => !string.IsNullOrWhiteSpace(x.Text) && x.H > 0)
                  .OrderBy(x => x.T).ThenBy(x => x.L).ToList();
    // cluster words to lines by their top edges (pixel distance, same scale)
    var rows = new List<(double Y, List<OcrLite> Words)>();
    foreach (var w in ws)
    {
      // The first row whose top lies within max(3, 0.7 x word height) takes the word, e.g. H = 20
      // allows 14 px; a row's Y stays the top of its first word.
      int idx = rows.FindIndex(r => Math.Abs(r.Y - w.T) < Math.Max(3, w.H * 0.7));
      if (idx < 0) rows.Add((w.T, [w]));
      else rows[idx].Words.Add(w);
    }
    // Row position is the row top plus half the average word height over the image height, e.g.
    // (300 + 10) / 2406 ≈ 0.13.
    return rows.Select(r => new InvoiceLine(
        Math.Clamp((r.Y + r.Words.Average(x => x.H) / 2) / Math.Max(1, imageH), 0, 1),
        Regex.Replace(string.Join(" ", r.Words.OrderBy(x => x.L).Select(x => x.Text)), "\\s+", " ").Trim()))
      .Where(l => l.Text.Length > 0).OrderBy(l => l.Y).ToList();
  }

  // Ink share in the inner, typesetting area of the page's preview.
  public static double InkRatio(byte[] bgra, int w, int h)
  {
    // x1 and y1 are the extents of the region, not its end, so for w = 200 x runs from 16 up to 16
    // + 168 = 184.
    int x0 = (int)Math.Round(w * 0.08), y0 = (int)Math.Round(h * 0.06);
    int x1 = Math.Max(1, (int)Math.Round(w * 0.84)), y1 = Math.Max(1, (int)Math.Round(h * 0.88));
    int ink = 0, all = 0;
    for (int y = Math.Min(y0, h - 1); y < Math.Min(y0 + y1, h); y++)
      for (int x = Math.Min(x0, w - 1); x < Math.Min(x0 + x1, w); x++)
      {
        int i = ((y * w) + x) * 4;
        // Skips pixels beyond the buffer when it is shorter than w x h x 4 bytes.
        if (i + 2 >= bgra.Length) continue;
        all++;
        // Weighted luminance from the red, green and blue bytes of BGRA; anything below 160 counts
        // as ink.
        double lum = (bgra[i + 2] * 0.30) + (bgra[i + 1] * 0.59) + (bgra[i] * 0.11);
        if (lum < 160) ink++;
      }
    // The Math.Max keeps an empty region at ratio 0 instead of dividing by zero.
    return (double)ink / Math.Max(1, all);
  }

  public static readonly Regex Nr1 = new("(?:rechnungs|rg\\.?|beleg|invoice|faktura)[\\s\\-]*(?:nr\\.?|nummer|no\\.?|number|#)\\s*[:.]?\\s*([A-Z0-9][A-Z0-9\\-\\/\\.]{1,24})", RegexOptions.IgnoreCase);
  public static readonly Regex Nr2 = new("\\brechnung\\s+(?:nr\\.?\\s*)?([A-Z]{0,4}-?\\d[\\d\\-\\/\\.]{2,20})", RegexOptions.IgnoreCase);
  public static readonly Regex Page1 = new("seite\\s*(\\d{1,3})\\s*(?:von|\\/|aus)\\s*(\\d{1,3})", RegexOptions.IgnoreCase);
  public static readonly Regex Page2 = new("page\\s*(\\d{1,3})\\s*(?:of|\\/)\\s*(\\d{1,3})", RegexOptions.IgnoreCase);
  public static readonly Regex Head = new("\\b(rechnung|invoice|quittung|gutschrift|rechnungskorrektur|stornorechnung|kassenbeleg|abrechnung)\\b", RegexOptions.IgnoreCase);
  public static readonly Regex End = new("(gesamtbetrag|rechnungsbetrag|endbetrag|zu zahlen|zahlbetrag|gesamtsumme|summe brutto|bruttobetrag|gesamt brutto|total)", RegexOptions.IgnoreCase);
  public static readonly Regex Ust = new("\\b(DE\\s?\\d{3}\\s?\\d{3}\\s?\\d{3})\\b");
  public static readonly Regex StNr = new("\\b(\\d{2,3}\\/\\d{3}\\/\\d{4,5})\\b");
  public static readonly Regex Iban = new("\\b([A-Z]{2}\\d{2}(?:\\s?[A-Z0-9]{4}){3,7}(?:\\s?[A-Z0-9]{1,4})?)\\b");
  public static readonly Regex Date1 = new("(?:rechnungsdatum|belegdatum|datum|date)\\s*[:.]?\\s*(\\d{1,2}\\.\\s?\\d{1,2}\\.\\s?\\d{2,4})", RegexOptions.IgnoreCase);
  public static readonly Regex Date2 = new("\\b(\\d{1,2}\\.\\d{1,2}\\.(?:20)?\\d{2})\\b");
  /// <summary>
  /// Matches German-style amounts with dot thousands and comma decimals, such as 1.234,56.
  /// </summary>
  public static readonly Regex AmountRx = new("(\\d{1,3}(?:\\.\\d{3})*,\\d{2})");
  public static readonly Regex CompanyRx = new("\\b(GmbH|AG|KG|OHG|UG|GbR|e\\.\\s?K\\.|e\\.\\s?Kfm\\.|mbH|SE|Ltd\\.?|Inc\\.?|e\\.\\s?V\\.|Co\\.\\s?KG|PartG)\\b", RegexOptions.IgnoreCase);
  /// <summary>
  /// Runs of four or more lower-case letters, so Words lower-cases the text first.
  /// </summary>
  static readonly Regex WordRx = new("[a-zäöüß]{4,}");
  /// <summary>
  /// Lines matching this pattern are never picked as the supplier name in FirmName.
  /// </summary>
  static readonly Regex MyCompany = new("nordhaven\\s*\\+?\\s*partner", RegexOptions.IgnoreCase);

  public static InvoiceFeatures FeaturesFromLines(List<InvoiceLine> lines)
  {
    string all = string.Join("\n", lines.Select(l => l.Text));
    // Lines above 42% of the page height form the header text and lines below 82% the footer text.
    string top = string.Join("\n", lines.Where(l => l.Y < 0.42).Select(l => l.Text));
    string bottom = string.Join("\n", lines.Where(l => l.Y > 0.82).Select(l => l.Text));
    var f = new InvoiceFeatures { Text = all, KopfText = top, Fuss = bottom,
                                  Leer = Regex.Replace(all, "\\s", "").Length < 12,
                                  Lines = lines };
    // Nr1 is tried before Nr2, each with its first match only; a capture is taken once trailing .
    // - / are cut off, it is not shaped like a date and it has a digit, e.g. "Rechnungsnr.:
    // 2024-117." gives 2024-117.
    foreach (var re in new[] { Nr1, Nr2 })
    {
      var m = re.Match(all);
      if (!m.Success) continue;
      string nr = Regex.Replace(m.Groups[1].Value, "[.\\-\\/]+$", "");
      if (Regex.IsMatch(nr, "^\\d{1,2}\\.\\d{1,2}\\.\\d{2,4}$")) continue;
      if (nr.Any(char.IsDigit)) { f.Number = nr; break; }
    }
    foreach (var re in new[] { Page1, Page2 })
    {
      var m = re.Match(all);
      if (!m.Success) continue;
      // Both groups are at most three digits, so parsing cannot fail; "Seite 2 von 3" gives (2,
      // 3), accepted only if 1 ≤ current ≤ total < 200.
      int cur = int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
      int tot = int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture);
      if (cur >= 1 && tot >= cur && tot < 200) { f.PageNumber = (cur, tot); break; }
    }
    // The invoice headline only counts in the header band, not anywhere in the body.
    f.HeadlineInvoice = Head.IsMatch(top);
    f.HasEnd = End.IsMatch(all);
    // Identifiers from the Ust, StNr and Iban patterns are stored with whitespace removed, so
    // spaced and unspaced spellings compare equal in Suggest.
    foreach (var re in new[] { Ust, StNr, Iban })
      foreach (Match m in re.Matches(all))
        f.Ids.Add(Regex.Replace(m.Groups[1].Value, "\\s", ""));
    // A labeled date is preferred; any dotted date is only the fallback.
    var dm = Date1.Match(all); if (!dm.Success) dm = Date2.Match(all);
    if (dm.Success) f.Date = Regex.Replace(dm.Groups[1].Value, "\\s", "");
    // Last amount on the last line that names a total.
    foreach (var l in lines)
    {
      // Later total lines overwrite earlier ones and the last amount of a line wins, e.g. "Summe
      // brutto 100,00 19,00 119,00" gives 119,00.
      if (!End.IsMatch(l.Text)) continue;
      var ms = AmountRx.Matches(l.Text);
      if (ms.Count > 0) f.Amount = ms[^1].Groups[1].Value;
    }
    return f;
  }

  public static InvoiceFeatures FeaturesFromOcr(IEnumerable<OcrLite> words, int imageH) =>
    FeaturesFromLines(LinesFromOcr(words, imageH));

  // Normalizes text for comparison of numbers (extraction artifacts: spaces, lower case, O/0).
  public static string Norm(string s) => Regex.Replace((s ?? "").ToUpperInvariant(), "\\s+", "")
    .Replace('O', '0').Replace('I', '1').Replace('L', '1').Replace('|', '1').TrimEnd('.', '-', '/');

  // Similar if equal after norming, or at edit distance 1.
  public static bool Similar(string a, string b)
  {
    // Missing numbers are never similar, so an empty number cannot make pages look like one
    // invoice.
    if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b)) return false;
    a = Norm(a); b = Norm(b);
    if (a == b) return true;
    // After norming, numbers shorter than five characters must match exactly.
    if (Math.Min(a.Length, b.Length) < 5) return false;
    if (Math.Abs(a.Length - b.Length) > 1) return false;
    // One pass allowing a single insertion, deletion or change, e.g. RE12345 vs RE1245: the
    // mismatch at '3' skips one character in the longer string and the rest matches, so edits = 1.
    int i = 0, j = 0, edits = 0;
    while (i < a.Length && j < b.Length)
    {
      if (a[i] == b[j]) { i++; j++; continue; }
      if (++edits > 1) return false;
      if (a.Length > b.Length) i++; else if (b.Length > a.Length) j++; else { i++; j++; }
    }
    // Characters left over at the end count as edits too.
    return edits + (a.Length - i) + (b.Length - j) <= 1;
  }

  static HashSet<string> Words(string text)
  {
    var set = new HashSet<string>(StringComparer.Ordinal);
    foreach (Match m in WordRx.Matches((text ?? "").ToLowerInvariant())) set.Add(m.Value);
    return set;
  }

  // The proposal: cuts, skips, and plausibility per page.
  public void Suggest()
  {
    var pages = Pages;
    // Words of the upper area that appear on most pages are logo/footer text and
    // don't tell which company's paper the page is on.
    var freq = new Dictionary<string, int>(StringComparer.Ordinal);
    foreach (var p in pages)
      foreach (var w in Words(p.Features.KopfText)) freq[w] = freq.GetValueOrDefault(w) + 1;
    // A word is frequent when it appears in the header of more than max(3, half the pages), e.g.
    // more than 5 of 10 pages, or on all 4 of 4.
    var frequent = new HashSet<string>(freq.Where(kv => kv.Value > Math.Max(3, pages.Count * 0.5)).Select(kv => kv.Key), StringComparer.Ordinal);
    foreach (var p in pages)
    {
      p.Features.KopfWords = new HashSet<string>(Words(p.Features.KopfText).Where(w => !frequent.Contains(w)), StringComparer.Ordinal);
      // Blank state is recomputed here so that Suggest gives the same result when called again.
      p.Leer = p.Features.Leer && p.Ink < 0.004;
    }
    var idCount = new Dictionary<string, int>(StringComparer.Ordinal);
    // An identifier on more than half the pages is dropped only when there are more than 6 pages,
    // e.g. an IBAN on 8 of 10 pages.
    foreach (var p in pages) foreach (var id in p.Features.Ids) idCount[id] = idCount.GetValueOrDefault(id) + 1;
    foreach (var p in pages)
      p.Features.Ids = new HashSet<string>(p.Features.Ids.Where(x => !(idCount[x] > pages.Count * 0.5 && pages.Count > 6)), StringComparer.Ordinal);

    // Only the proposal is reset; CustomNames survive a new Suggest.
    Cuts.Clear(); Skip.Clear(); Reasons.Clear(); Unsure.Clear();
    string? curNumber = null;
    var groupIds = new HashSet<string>(StringComparer.Ordinal);
    InvoicePage? curPage = null;
    bool blanksBefore = false;
    for (int i = 0; i < pages.Count; i++)
    {
      var p = pages[i]; var f = p.Features;
      // Blank pages never open or continue a group decision; they only count as a signal for the
      // next page.
      if (p.Leer) { Skip.Add(i); blanksBefore = true; continue; }
      if (curPage is null) // the first page of the packet opens the first invoice
      {
        // Leading blank pages get their own first group, which keeps no pages and is passed over
        // by ExtractGroups and Save.
        if (i > 0 && blanksBefore) Cuts.Add(i);
        curNumber = f.Number; groupIds = new HashSet<string>(f.Ids, StringComparer.Ordinal); curPage = p;
        blanksBefore = false;
        continue;
      }
      // A cut needs at least one strong signal and a score of at least 2.5; weak signals alone can
      // only shift the score.
      double score = 0; bool strong = false;
      var r = new List<string>();
      if (blanksBefore) { score += 3; strong = true; r.Add(L.T("Leerseite davor")); }
      // "Page 1 of N" is strong (+3); any other page number speaks for a continuation (-4).
      if (f.PageNumber is (1, _) h1) { score += 3; strong = true; r.Add(string.Format(L.T("„Seite 1 von {0}“"), h1.Total)); }
      else if (f.PageNumber is { } h) { score -= 4; r.Add(string.Format(L.T("„Seite {0} von {1}“"), h.Current, h.Total)); }
      if (!string.IsNullOrEmpty(f.Number) && !string.IsNullOrEmpty(curNumber))
      {
        if (Similar(f.Number, curNumber!)) { score -= 4; r.Add(L.T("gleiche Rechnungsnummer")); }
        else { score += 4; strong = true; r.Add(string.Format(L.T("neue Rechnungsnummer {0}"), f.Number)); }
      }
      else if (!string.IsNullOrEmpty(f.Number) && string.IsNullOrEmpty(curNumber))
      { score += 1; strong = true; r.Add(string.Format(L.T("Rechnungsnummer {0}"), f.Number)); }
      if (f.HeadlineInvoice) { score += 1.5; strong = true; r.Add(L.T("Überschrift „Rechnung“")); }
      var prev = curPage!.Features;
      // prev is the last non-blank page, which may belong to the current group or have just opened
      // it.
      if (prev.HasEnd) { score += 1.5; r.Add(L.T("Seite davor endet mit Summe")); }
      else if (prev.PageNumber is { } h2 && h2.Current < h2.Total) { score -= 3; r.Add(L.T("Seite davor ist nicht die letzte")); }
      // A sender identifier not yet seen in the group is strong (+2.5); a shared one lowers the
      // score only when the numbers don't speak for a new invoice.
      if (f.Ids.Count > 0 && groupIds.Count > 0)
      {
        if (!f.Ids.Any(x => groupIds.Contains(x))) { score += 2.5; strong = true; r.Add(L.T("anderer Absender (USt-Id/IBAN)")); }
        else if (string.IsNullOrEmpty(f.Number) || string.IsNullOrEmpty(curNumber) || Similar(f.Number, curNumber!)) score -= 1;
      }
      // A letterhead that differs from the previous page hints at a new invoice, a
      // matching one at a continuation.
      var bJaccard = Jaccard(f.KopfWords, prev.KopfWords);
      // Jaccard returns null when either header has no words, and then neither branch applies.
      if (bJaccard is < 0.15) { score += 1; r.Add(L.T("anderer Briefkopf")); }
      else if (bJaccard is > 0.5) score -= 1;
      if (p.OcrFailed) r.Add(L.T("Texterkennung fehlgeschlagen"));

      // E.g. a new number (+4) and the headline (+1.5) give 5.5, a certain cut; a blank page
      // before alone gives 3, a cut that is marked unsure because it is below 4.
      if (strong && score >= 2.5)
      {
        Cuts.Add(i); curNumber = f.Number; groupIds = new HashSet<string>(f.Ids, StringComparer.Ordinal);
        curPage = p; Reasons[i] = r; if (score < 4) Unsure.Add(i);
        blanksBefore = false;
        continue;
      }
      // A continuation adopts the first number found in the group and adds its identifiers, so
      // later pages are compared against the whole group.
      if (string.IsNullOrEmpty(curNumber) && !string.IsNullOrEmpty(f.Number)) curNumber = f.Number;
      foreach (var id in f.Ids) groupIds.Add(id);
      curPage = p;
      // Strong signals with a positive score below the cut threshold are kept as an unsure non-cut
      // with reasons.
      if (strong && score > 0) { Unsure.Add(i); Reasons[i] = r; }
      if (string.IsNullOrWhiteSpace(f.Text) && !p.Leer) Unsure.Add(i);
      blanksBefore = false;
    }
    Rebuild();
  }

  static double? Jaccard(HashSet<string> a, HashSet<string> b)
  {
    if (a.Count == 0 || b.Count == 0) return null;
    // E.g. {a, b, c} and {b, c, d} share 2 of 4 distinct words, giving 0.5.
    int inter = a.Count(b.Contains);
    return (double)inter / (a.Count + b.Count - inter);
  }

  // Rebuilds the groups from Cuts and Skip, e.g. after the user changed them.
  public void Rebuild()
  {
    var g = new List<InvoiceGroup>();
    InvoiceGroup? cur = null;
    for (int i = 0; i < Pages.Count; i++)
    {
      // Page 0 always opens a group, even when Cuts lacks 0.
      if (i == 0 || Cuts.Contains(i)) { cur = new InvoiceGroup { Start = i }; g.Add(cur); }
      cur!.Pages.Add(i);
    }
    // Groups of skipped pages only are joined to the previous group.
    for (int gi = g.Count - 1; gi > 0; gi--)
      if (g[gi].Pages.All(i => Skip.Contains(i))) { g[gi - 1].Pages.AddRange(g[gi].Pages); g.RemoveAt(gi); }
    // The first group is never merged, so a group of only skipped pages can remain at the start
    // with an empty KeptPages.
    for (var entry = 0; entry < g.Count; entry++)
    {
      var gp = g[entry];
      gp.KeptPages = gp.Pages.Where(i => !Skip.Contains(i)).ToList();
      var fs = gp.KeptPages.Select(i => Pages[i].Features).ToList();
      // Number and date come from the first kept page that has one and the amount from the last,
      // matching where these sit on multi-page invoices.
      gp.Number = fs.FirstOrDefault(m => !string.IsNullOrEmpty(m.Number))?.Number ?? "";
      gp.Date = fs.FirstOrDefault(m => !string.IsNullOrEmpty(m.Date))?.Date ?? "";
      gp.Amount = fs.LastOrDefault(m => !string.IsNullOrEmpty(m.Amount))?.Amount ?? "";
      // The supplier is taken from the first kept page only, or from empty features when nothing
      // is kept.
      gp.Company = FirmName(fs.FirstOrDefault() ?? new InvoiceFeatures());
      gp.Unsure = gp.Pages.Any(i => Unsure.Contains(i));
      // The list position becomes the counter in the default name.
      gp.FileName = FileNameFor(gp, entry);
    }
    Groups = g;
  }

  // The name of an invoice without an edited name: counter, supplier, number.
  public string FileNameFor(InvoiceGroup gp, int index)
  {
    // Edited names are keyed by start page, so they move with a group only while its start page
    // stays the same.
    if (CustomNames.TryGetValue(gp.Start, out string? cn) && !string.IsNullOrWhiteSpace(cn)) return cn!;
    // Parts are joined with underscores, e.g. the third group with company and number gives
    // 03_<company>_<number>.
    var parts = new List<string> { (index + 1).ToString("00", CultureInfo.InvariantCulture) };
    if (!string.IsNullOrEmpty(gp.Company)) parts.Add(gp.Company);
    if (!string.IsNullOrEmpty(gp.Number)) parts.Add(gp.Number);
    // When neither company nor number is known, a localized invoice word follows the counter.
    if (parts.Count == 1) parts.Add(L.T("Rechnung"));
    return string.Join("_", parts);
  }

  public static string FirmName(InvoiceFeatures m)
  {
    // Only lines in the top 35% of the page are considered.
    var upper = m.Lines.Where(l => l.Y < 0.35).ToList();
    var pick = upper.FirstOrDefault(l => CompanyRx.IsMatch(l.Text) && !MyCompany.IsMatch(l.Text) && l.Text.Length < 70)
            ?? upper.FirstOrDefault(l => Regex.IsMatch(l.Text, "[A-Za-zÄÖÜäöü]{3}") && !MyCompany.IsMatch(l.Text)
                                         && !Head.IsMatch(l.Text) && l.Text.Length < 60);
    if (pick is null) return "";
    // Keeps the text before the first separator (a middle dot, bar, bullet or comma between
    // spaces, or a run of two or more spaces).
    string n = Regex.Split(pick.Text, "\\s[·|•,]\\s|\\s{2,}")[0].Trim();
    return n.Length > 50 ? n[..50] : n;
  }

  public static string SafeFileName(string n)
  {
    // Umlauts and ß are spelled out first, because the ASCII filter below would otherwise drop
    // them.
    string s = (n ?? "").Replace("ä", "ae").Replace("ö", "oe").Replace("ü", "ue")
                        .Replace("Ä", "Ae").Replace("Ö", "Oe").Replace("Ü", "Ue").Replace("ß", "ss");
    s = KiFilter.PrivacyNormalizer.SanitizeUtf16(s);
    // FormKD splits accented letters into base letter and combining mark, and the loop drops the
    // marks, e.g. é becomes e; all other non-ASCII or control characters are dropped too.
    s = s.Normalize(System.Text.NormalizationForm.FormKD);
    var sb = new System.Text.StringBuilder();
    foreach (char c in s) if (c < '\u0300' || c > '\u036F') if (c >= ' ' && c <= '~') sb.Append(c);
    // Characters that Windows forbids in file names become a hyphen.
    s = Regex.Replace(sb.ToString(), "[\\\\\\/:*?\"<>|]+", "-");
    s = Regex.Replace(s, "\\s+", " ").Trim();
    if (s.Length > 90) s = s[..90];
    // A name that ends up empty falls back to the localized invoice word.
    return s.Length == 0 ? L.T("Rechnung") : s;
  }

  // One PDF per invoice, without the skipped pages.
  public List<byte[]> ExtractGroups()
  {
    var list = new List<byte[]>();
    foreach (var gp in Groups)
      if (gp.KeptPages.Count != 0) list.Add(PdfOps.ExtractPages(Source, gp.KeptPages));
    return list;
  }

  // Writes one PDF per invoice into the folder; existing names get a counter.
  public List<string> Save(string folder)
  {
    Directory.CreateDirectory(folder);
    var written = new List<string>();
    // Names are compared case-insensitively and checked against files already in the folder, so a
    // repeated or existing base name X is written as X_2.pdf, X_3.pdf and so on.
    var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    foreach (var gp in Groups)
    {
      if (gp.KeptPages.Count == 0) continue;
      // The index matches the counter Rebuild used, but the name is made filesystem-safe only
      // here.
      string baseName = SafeFileName(FileNameFor(gp, Groups.IndexOf(gp)));
      string file = baseName + ".pdf";
      int n = 2;
      while (!used.Add(file) || File.Exists(Path.Combine(folder, file)))
      {
        file = baseName + "_" + n + ".pdf";
        n++;
      }
      string path = Path.Combine(folder, file);
      File.WriteAllBytes(path, PdfOps.ExtractPages(Source, gp.KeptPages));
      written.Add(path);
    }
    return written;
  }
}
