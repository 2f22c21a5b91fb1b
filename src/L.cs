/*
 * Translates German interface text into English at run time, when English is chosen in the
 * settings or the system UI culture is English. Init decides the language, builds three lookup
 * tables from the embedded tab-separated table, and hooks change handlers on TextBlock text,
 * window titles and native menu headers. After that, each German string assigned to those
 * properties is passed through Tr and replaced. Tr tries an exact entry first, then anchored
 * placeholder templates ordered by how much fixed text they hold, then piecewise fragment
 * replacement in Frag. T and Tf serve code that assigns strings directly. When English is off, no
 * table is built and every lookup leaves the German text unchanged.
 */
using Avalonia;
using Avalonia.Controls;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Norsavio;

/// <summary>Oberflächensprache Englisch.
/// Alle deutschen Texte im Programm bleiben der Quelltext; diese Tabelle
/// wird zur Laufzeit angewendet, wenn Englisch eingestellt ist oder die Sprache des Systems englisch ist.
/// Einträge: exakt "Deutsch" → "Englisch"; mit {0},{1}… Platzhalter werden
/// übernommen: "Seite {0} gelöscht" ↔ "Page {0} deleted".
/// Zusammengesetzte Texte werden über Textbausteine (~) stückweise ersetzt.</summary>
public static class L
{
    /// <summary>
    /// Set once Build has filled the tables. Tr checks it and returns null while it is false, so
    /// before Init, or with German selected, every lookup simply yields no translation.
    /// </summary>
    static bool _built;
    /// <summary>Auswahl aus den Einstellungen – leer oder anderer Wert = System</summary>
    public static string Setting => AppSettings.Language;
    /// <summary>
    /// Stays false until Init runs, and only Init sets it. T and Tf read it on every call, so
    /// strings fetched through them before Init are always German.
    /// </summary>
    public static bool En { get; private set; }
    /// <summary>
    /// Texts assigned before this method adds its handlers never reach the handlers, so only later
    /// assignments are filtered. The tables and handlers are set up only when English is chosen. In
    /// every other case the method returns right after setting En, leaving the tables empty.
    /// </summary>
    public static void Init()
    {
        // The raw setting value is read once here. Only the exact strings "en" and "de" force a
        // language; an empty or any other value falls through to the system culture test below.
        var ls = Setting;
        // Worked cases: setting "en" gives true whatever the culture. Setting "de" gives false.
        // Setting "" with UI culture "en-GB" gives true, and with "de-CH" gives false. The
        // invariant culture has an empty name, so it gives false. The prefix test ignores case, so
        // "EN-us" also counts as English.
        En = ls == "en" || (ls != "de" && System.Globalization.CultureInfo.CurrentUICulture.Name
            .StartsWith("en", StringComparison.OrdinalIgnoreCase));
        // German is the source text, so with En false there is nothing to build or hook. T and Tf
        // then return their argument, and no property handlers are ever added.
        if (!En) return;
        // Must come before the handlers are added. Otherwise the first texts set after
        // registration would hit Tr with _built still false and stay German.
        Build();
        // Read once and captured by the TextBlock handler. When the variable holds a path, each
        // TextBlock text that gets no translation but still looks German is appended to that file.
        // Embedded newlines are written as a backslash and "n", so each text stays on one line,
        // the same notation the table uses. Write errors are swallowed so logging cannot disturb
        // the interface.
        var log = Environment.GetEnvironmentVariable("NORSAVIO_I18N_LOG");
        // Oberflächentexte werden auch nachträglich gesetzt – dafür der Text-Filter.
        TextBlock.TextProperty.Changed.AddClassHandler<TextBlock>(
            (tb, e) =>
            {
                // Null, or a non-string new value, is left alone. Clearing a text therefore never
                // reaches Tr, which would return null for it anyway.
                if (e.NewValue is not string s) return;
                // The full displayed string is looked up, not a resource key. Text built from
                // pieces at run time (for example with numbers filled in) can only be translated
                // through the templates and fragments, not through an exact entry.
                var t = Tr(s);
                // Writing the English text fires this handler again with that English text. A
                // second replacement happens only if Tr also finds something in it. Otherwise the
                // else branch runs, and it logs only when the English text still matches the
                // German test.
                if (t != null) tb.SetCurrentValue(TextBlock.TextProperty, t);
                else if (log != null && German.IsMatch(s))
                    try { System.IO.File.AppendAllText(log, s.Replace("\n", "\\n") + "\n"); } catch { }
            });
        // Fenstertitel übersetzen
        Window.TitleProperty.Changed.AddClassHandler<Window>(
            (w, e) =>
            {
                // Window titles go through the same lookup. A title like "{0} – Norsavio" is
                // turned into English by the template, and the file name in {0} is only swapped if
                // it is itself an exact entry.
                if (e.NewValue is not string s) return;
                // Same lookup path as for TextBlock. A title built as "{0} – …" matches its
                // template, and the part in {0} stays as it is unless it has its own exact entry.
                var t = Tr(s);
                // Writing the translated title fires this handler again with the English title. It
                // is replaced again only if Tr returns something for that English string.
                if (t != null) w.SetCurrentValue(Window.TitleProperty, t);
            });
        // Einträge des nativen Menüs übersetzen
        NativeMenuItem.HeaderProperty.Changed.AddClassHandler<NativeMenuItem>(
            (m, e) =>
            {
                // Native menu headers can be null, for example on separators, and those are
                // skipped here before any lookup.
                if (e.NewValue is not string s) return;
                // Menu headers carry access-key underscores, such as "_Datei". They match only the
                // entries written with the same underscore, so "_Datei" and "Datei" are separate
                // table keys with separate results.
                var t = Tr(s);
                // Replaces the header with its English form. Writing it fires this handler once
                // more with the English header, which is replaced again only if Tr returns a
                // different non-null text for it.
                if (t != null) m.SetCurrentValue(NativeMenuItem.HeaderProperty, t);
            });
    }
    /// <summary>Zeichenkette – englisch angezeigt, sonst der deutsche Quelltext.
    /// Für Stellen, die der Text-Filter nicht erreicht (Zuweisungen aus C#).</summary>
    public static string T(string de) => En ? (Tr(de) ?? de) : de;
    /// <summary>wie T, aber mit Platzhaltern – Format-String wird übersetzt</summary>
    public static string Tf(string de, params object[] a) => string.Format(T(de), a);
    /// <summary>
    /// Parses the embedded table into the three lookup structures and then sorts the fragment and
    /// template lists. It runs at most once per process because of the _built flag. Init is its
    /// only caller, so nothing is built unless English is selected.
    /// </summary>
    static void Build()
    {
        // Guards against a second build. A second run would append every fragment and template
        // again, so each would be tried twice.
        if (_built) return;
        // Set before parsing, not after, so the guard holds even if Build is entered again. Tr can
        // already see _built as true while the tables are still being filled, but here Build runs
        // before any handler exists.
        _built = true;
        // Each entry line holds German text, a tab and the English text. Lines starting with # are
        // section notes. A leading ~ marks a fragment that is replaced inside longer texts.
        // Entries containing {0}, {1} and so on become templates. A literal backslash followed by
        // n stands for a line break. Everything else is an exact whole-string match.
        const string raw = """
# Norsavio 0.4.0 – Deutsch<TAB>Englisch. {0},{1}… = Platzhalter. ~ = Textbaustein (Teilersetzung).
# --- Menü
_Datei	_File
_Bearbeiten	_Edit
_Formular	F_orm
_Seiten	_Pages
_Werkzeuge	_Tools
_Schützen	P_rotect
_Ansicht	_View
_Hilfe	_Help
Feedback …	Feedback …
Feedback an ZalroRen	Feedback to ZalroRen
Verbesserungswunsch	Improvement request
Frage zur Benutzung	Usage question
Kontakt (optional)	Contact (optional)
Senden	Send
Meldung	Message
Was ist passiert, was fehlt, was soll besser werden?	What happened, what is missing, what should be better?
E-Mail oder Telefon (optional)	Email or phone (optional)
Wird gesendet …	Sending …
Fehler oder Verbesserungswunsch an die ZalroRen – dieselbe Sammelstelle wie beim Feedback der Web-Werkzeuge. Bitte keine Mandantendaten und keine Dokumentinhalte einfügen. Anhänge (Screenshot oder PDF) bitte vorher schwärzen, wenn Namen, Adressen oder Kontonummern darauf zu sehen sind.	Error report or improvement request to ZalroRen – same intake as the web tools' feedback. Please do not paste client data or document contents. Please redact attachments (screenshot or PDF) first if they show names, addresses or account numbers.
Screenshot anhängen …	Attach screenshot …
Anhang (Screenshot oder PDF, höchstens 5 MB)	Attachment (screenshot or PDF, 5 MB at most)
Der Anhang ist zu groß (höchstens 5 MB).	The attachment is too large (5 MB at most).
Der Anhang wurde nicht erkannt. Bitte ein Bild (PNG, JPG) oder ein PDF wählen.	The attachment was not recognised. Please choose an image (PNG, JPG) or a PDF.
Der Anhang muss ein Bild (PNG, JPG) oder ein PDF sein.	The attachment must be an image (PNG, JPG) or a PDF.
Der Anhang ist nicht mehr da. Bitte neu auswählen.	The attachment is gone. Please choose it again.
Der Anhang konnte nicht gelesen werden. Bitte neu auswählen.	The attachment could not be read. Please choose it again.
Bitte zuerst den Text der Meldung eintragen.	Please enter the message text first.
Die Meldung ist zu lang (höchstens 4000 Zeichen).	The message is too long (4000 characters at most).
Bitte eine Art der Meldung auswählen.	Please choose a type of message.
Der Feedback-Eingang ist für Norsavio noch nicht freigeschaltet. Bitte schreibe an info@zalroren.me.	Feedback intake is not enabled for Norsavio yet. Please write to info@zalroren.me.
Der Feedback-Eingang ist gerade nicht erreichbar. Bitte später erneut versuchen.	Feedback intake is currently unavailable. Please try again later.
Keine Verbindung zu zalroren.me. Bitte später erneut versuchen.	No connection to zalroren.me. Please try again later.
Das Senden hat nicht geklappt. Bitte später erneut versuchen.	Sending failed. Please try again later.
Der Feedback-Eingang hat mit Status {0} geantwortet. Bitte später erneut versuchen oder an info@zalroren.me schreiben.	Feedback intake answered with status {0}. Please try again later or write to info@zalroren.me.
Die Anmeldung ist abgelaufen. Bitte unter Hilfe → Anmelden neu anmelden.	Your sign-in has expired. Please sign in again under Help → Sign in.
Zu viele Meldungen in kurzer Zeit. Bitte später erneut versuchen.	Too many messages in a short time. Please try again later.
Danke, die Meldung ist angekommen. Eine Antwort kommt per E-Mail, wenn du eine Adresse angegeben hast.	Thank you, your message has arrived. A reply will come by email if you entered an address.
Kontakt – Antwortadresse aus deinem ZalroRen-Konto	Contact – reply address from your ZalroRen account
Danke, die Meldung ist angekommen. Eine Antwort kommt per E-Mail an die Adresse aus deinem ZalroRen-Konto.	Thank you, your message has arrived. A reply will come by email to the address of your ZalroRen account.
Equatex-Aktien ↗	Equatex shares ↗
PK-Telvimex ↗	PK-Telvimex ↗
PK-Verprobung ↗	PK reconciliation ↗
PK-Auszahlung ↗	PK payout ↗
Lohnauswertung ↗	Payroll evaluation ↗
N-AUS ↗	N-AUS (foreign income) ↗
60-Tage-Regelung ↗	60-day rule ↗
Kursvergleich ↗	Exchange rate comparison ↗
NBUV-Beitrag ↗	NBUV contribution ↗
Qualarex – Excel nach DATEV ↗	Qualarex – Excel to DATEV ↗
USt-Retoure (CH) ↗	VAT refund (CH) ↗
E-Rechnung prüfen ↗	Check e-invoice ↗
Kontenrahmen SKR03/SKR04 ↗	Chart of accounts SKR03/SKR04 ↗
_Schwärzen	_Redact
Ö_ffnen…	_Open…
_Speichern	_Save
Speichern _unter…	Save _As…
Als PDF/_A-2b speichern (Archiv)…	Save as PDF/_A-2b (Archive)…
PDF aus _Bildern erstellen…	Create PDF from _Images…
PDF aus _Office-Datei erstellen (Word, Excel, PowerPoint)…	Create PDF from _Office File (Word, Excel, PowerPoint)…
PDF aus _Office-Datei…	PDF from _Office File…
PDFs _zusammenführen…	_Merge PDFs…
_Exportieren	_Export
Als _Word-Dokument (.docx)…	As _Word Document (.docx)…
Als _Bilder (PNG/JPG)…	As _Images (PNG/JPG)…
Als _Webseite (.html)…	As _Web Page (.html)…
_Drucken…	_Print…
_Einstellungen…	Se_ttings…
_Beenden	E_xit
Datei _schließen	_Close File
_Rückgängig	_Undo
_Wiederholen	_Redo
_Suchen	_Find
Ausgewählte _Anmerkung löschen	Delete Selected _Annotation
Formular _automatisch erkennen…	_Detect Form Automatically…
Formularfeld _hinzufügen (Werkzeug)	_Add Form Field (Tool)
_Tab-Reihenfolge…	_Tab Order…
Feld _löschen…	_Delete Field…
_Formularleiste ein/aus	Show/Hide _Form Bar
_Formularleiste	_Form Bar
Nach _links drehen	Rotate _Left
Nach _rechts drehen	Rotate _Right
Seiten _löschen	_Delete Pages
_Leere Seite einfügen	Insert _Blank Page
Seiten aus _Datei einfügen…	Insert Pages from _File…
Dokument _teilen…	_Split Document…
Dokument _trennen…	_Split Document…
_Texterkennung (OCR)…	_Text Recognition (OCR)…
_Stapelverarbeitung (ganzer Ordner)…	_Batch Processing (Whole Folder)…
Mit anderer Fassung _vergleichen…	_Compare with Other Version…
_Wasserzeichen…	_Watermark…
_Kopf- und Fußzeile…	_Header and Footer…
_Bates-Nummerierung…	_Bates Numbering…
Bereiche _schwärzen (Werkzeug)	_Redact Areas (Tool)
Suchen und schwärzen…	Find and Redact…
Schwärzungen _anwenden	_Apply Redactions
Vorgemerkte Schwärzungen verwerfen	Discard Marked Redactions
Mit _Kennwort schützen…	Protect with _Password…
Kennwortschutz _entfernen	_Remove Password Protection
_Komprimieren…	_Compress…
_Vergrößern	Zoom _In
Ver_kleinern	Zoom _Out
Seiten_breite	Page _Width
_Ganze Seite	_Whole Page
Gehe zu _Seite…	_Go to Page…
_Vollbild	_Full Screen
_Miniaturen ein/aus	Show/Hide _Thumbnails
_Seitenleiste ein/aus	Show/Hide _Sidebar
Nach _Updates suchen…	Check for _Updates…
Ü_ber Norsavio	_About Norsavio
Über Norsavio	About Norsavio
Einstellungen…	Settings…
Beenden	Exit
Nach _oben	Move _Up
Nach _unten	Move _Down
An den _Anfang	Move to _Beginning
Ans _Ende	Move to _End
Notiz _bearbeiten…	_Edit Note…
Text _bearbeiten…	_Edit Text…
Schrift größer (A+)	Larger Font (A+)
Schrift kleiner (A−)	Smaller Font (A−)
_Löschen	_Delete
# --- Menüband / Werkzeugleiste
Ansehen	View
Kommentieren	Comment
Bearbeiten	Edit
Unterschreiben	Sign
Formular	Form
Seiten	Pages
Werkzeuge	Tools
Datei	File
Datei ▾	File ▾
Öffnen	Open
Öffnen (Strg+O)	Open (Ctrl+O)
Speichern	Save
Speichern (Strg+S)	Save (Ctrl+S)
Drucken	Print
Drucken (Strg+P)	Print (Ctrl+P)
Drucken (⌘P)	Print (⌘P)
Schließen	Close
Datei schließen (Strg+W)	Close File (Ctrl+W)
Verlauf	History
Rückgängig	Undo
Rückgängig (Strg+Z)	Undo (Ctrl+Z)
Wiederholen	Redo
Wiederholen (Strg+Y)	Redo (Ctrl+Y)
Ansicht	View
Seitenleiste	Sidebar
Seitenleiste ein/aus	Show/hide sidebar
Seitenleiste ein/aus (Strg+M)	Show/hide sidebar (Ctrl+M)
Seitenleiste ein/aus (⌘M)	Show/hide sidebar (⌘M)
Vollbild	Full Screen
Vollbild (F11)	Full screen (F11)
Auswahl	Select
Anmerkungen	Annotations
Markieren	Highlight
Rahmen	Box
Notiz	Note
Text	Text
Freihand	Freehand
Löschen	Delete
Ausgewählte Anmerkung löschen (Entf)	Delete selected annotation (Del)
Textgröße	Text Size
Größer	Larger
Ausgewählten Text vergrößern	Enlarge selected text
Kleiner	Smaller
Ausgewählten Text verkleinern	Shrink selected text
Text bearbeiten	Edit Text
Schwärzen	Redact
Suchen…	Find…
Verwerfen	Discard
Unterschrift	Signature
Felder	Fields
Formularfeld	Form Field
Erkennen…	Detect…
Formular automatisch erkennen…	Detect form automatically…
Feld löschen…	Delete field…
Ausfüllen	Fill In
Tab-Reihenfolge…	Tab order…
Drehen	Rotate
Links	Left
Rechts	Right
Einfügen	Insert
Leere Seite einfügen	Insert blank page
Aus Datei	From File
Seiten aus Datei einfügen…	Insert pages from file…
Entfernen	Remove
Gewählte Seiten löschen	Delete selected pages
Aufteilen & Kombinieren	Split & Combine
Trennen…	Split…
Dokument in mehrere PDFs trennen (Strg+Umschalt+T)	Split document into several PDFs (Ctrl+Shift+T)
Zusammenführen…	Merge…
PDFs zusammenführen…	Merge PDFs…
Erkennen & Vergleichen	Recognize & Compare
Texterkennung (OCR)…	Text recognition (OCR)…
Vergleichen	Compare
Mit anderer Fassung vergleichen…	Compare with other version…
Stapel	Batch
Stapelverarbeitung (ganzer Ordner)…	Batch processing (whole folder)…
Kennzeichnen	Mark
Wasserzeichen…	Watermark…
Kopf/Fuß	Header/Footer
Kopf- und Fußzeile…	Header and footer…
Bates-Nummerierung…	Bates numbering…
Schützen	Protect
Kennwort	Password
Mit Kennwort schützen…	Protect with password…
Komprimieren…	Compress…
Modus {0} (⌥⌘{1})	Mode {0} (⌥⌘{1})
Tipp: Seiten in der Seitenleiste ziehen = verschieben, Rechtsklick = Menü	Tip: drag pages in the sidebar to move them, right-click for menu
{0} – Norsavio	{0} – Norsavio
Kein Dokument	No document
Seite {0} von {1}	Page {0} of {1}
Menüband ein-/ausklappen	Expand/collapse ribbon
Suchen (Enter)	Search (Enter)
Schwärzen anwenden	Apply Redactions
Schwärzen anwenden ({0})	Apply Redactions ({0})
Vorherige Seite	Previous page
Seitenzahl eingeben und Enter drücken (Strg+G)	Enter page number and press Enter (Ctrl+G)
Nächste Seite	Next page
Breite	Width
An Seitenbreite anpassen (Strg+2)	Fit page width (Ctrl+2)
Ganze Seite	Whole Page
Ganze Seite anzeigen (Strg+0)	Show whole page (Ctrl+0)
_Fortlaufend	_Continuous
_Einzelseite	_Single Page
Fortlaufend	Continuous
Einzelseite	Single Page
Fortlaufend – durchgehend scrollen	Continuous – scroll through pages
Einzelseite – ganze Seiten blättern	Single Page – flip whole pages
Seitenbreite	Page Width
Verkleinern (Strg+−)	Zoom out (Ctrl+−)
Vergrößern (Strg++)	Zoom in (Ctrl++)
Zoom in Prozent eingeben und Enter drücken	Enter zoom in percent and press Enter
Bereit – PDF öffnen (Strg+O) oder Dateien hierher ziehen (PDF, Bilder, Word, Excel, PowerPoint).	Ready – open a PDF (Ctrl+O) or drag files here (PDF, images, Word, Excel, PowerPoint).
Linien, Kästen und Ankreuzfelder finden und daraus ausfüllbare Felder machen (offline)	Find lines, boxes and checkboxes and turn them into fillable fields (offline)
Werte übernehmen	Apply Values
Keine Datei geöffnet – PDF, Bilder oder Office-Dateien hierher ziehen	No file open – drag PDFs, images or Office files here
Seite {0} / {1}	Page {0} / {1}
/ {0}	/ {0}
Neues Dokument	New document
Kopien	Copies
Beidseitig drucken	Print double-sided
# --- Allgemein / Dialoge
Einstellungen	Settings
Abbrechen	Cancel
OK	OK
Ja	Yes
Nein	No
Fehler	Error
Hinweis	Note
Fertig	Done
Übernehmen	Apply
Schließen	Close
Starten	Start
Später	Later
Alle	All
Keine	None
Beim Start prüfen, ob Norsavio Standardprogramm für PDFs ist	Check at startup whether Norsavio is the default PDF app
Bietet beim Start an, Norsavio als Standardprogramm für PDF-Dateien festzulegen.	Offers at startup to set Norsavio as the default app for PDF files.
Systemsprache (System)	System language (System)
Standardprogramm für PDFs	Default PDF app
Beim Start immer prüfen	Always check at startup
Als Standard festlegen	Set as Default
Nicht jetzt	Not Now
Norsavio ist nicht dein Standardprogramm für PDFs. Jetzt festlegen?	Norsavio is not your default PDF app. Set it now?
Windows öffnet dafür die Einstellungen „Standard-Apps“. Dort bei „.pdf“ Norsavio auswählen.	Windows will open the "Default apps" settings. Choose Norsavio for ".pdf" there.
Leeren	Clear
Bild laden…	Load Image…
Unterschrift als Bild	Signature as image
Bilder	Images
PDF-Dokument	PDF document
Office-Dokumente	Office documents
Mit der Maus oder dem Stift unterschreiben – oder ein Bild laden:	Sign with the mouse or pen – or load an image:
Schwarz	Black
Dunkelgrau	Dark gray
Blau	Blue
Rot	Red
Grün	Green
Orange	Orange
Grau	Gray
Zentriert	Centered
Blocksatz	Justified
Fett	Bold
Kursiv	Italic
Eigene (Hex)	Custom (hex)
Schrift	Font
Größe (pt)	Size (pt)
Farbe	Color
Absatz	Paragraph
Zeilenabstand	Line spacing
Breite (pt)	Width (pt)
Text wird auf diese Breite umbrochen	Text wraps at this width
Text des Absatzes (Enter = neuer Absatz). Der Text wird in der gewählten Schrift eingebettet.	Paragraph text (Enter = new paragraph). The text is embedded in the selected font.
Sans (Arial)	Sans (Arial)
Serif (Times)	Serif (Times)
Mono (Courier)	Mono (Courier)
Links	Left
Tab-Reihenfolge – Seite {0}	Tab Order – Page {0}
▲ Nach oben	▲ Move up
▼ Nach unten	▼ Move down
Zeilenweise	By rows
Spaltenweise	By columns
In dieser Reihenfolge springt die Tab-Taste durch die Felder.	The Tab key moves through the fields in this order.
Liste	List
Ordner mit den Dateien	Folder with the files
Standard: Unterordner „Norsavio-Ergebnis“	Default: subfolder "Norsavio-Ergebnis"
Unterordner einbeziehen	Include subfolders
Wählen…	Choose…
Ordner wählen	Choose folder
Deutsch + Englisch	German + English
Englisch	English
Stark (kleinste Datei)	Strong (smallest file)
Mittel	Medium
Leicht (beste Qualität)	Light (best quality)
Begriffe, mit ; getrennt	Terms, separated by ;
Telefon	Phone
optional, für geschützte PDFs	optional, for protected PDFs
Sprache	Language
Stufe	Level
Suchbegriffe	Search terms
Muster	Patterns
Format	Format
Aktion	Action
Quellordner	Source folder
Zielordner	Target folder
Zielordner öffnen	Open Target Folder
Bitte einen vorhandenen Quellordner wählen.	Please choose an existing source folder.
Bitte Suchbegriffe oder Muster zum Schwärzen angeben.	Please enter search terms or patterns to redact.
Keine passenden Dateien im Ordner gefunden.	No matching files found in the folder.
Datei {0} von {1}: {2}	File {0} of {1}: {2}
Fertig: {0} von {1} Datei(en) erfolgreich. Ergebnisse in {2}	Done: {0} of {1} file(s) succeeded. Results in {2}
Wendet eine Aktion auf alle PDF-Dateien eines Ordners an (bei „Office in PDF“: Word, Excel, PowerPoint). Die Originale bleiben unverändert.	Applies an action to all PDF files in a folder (for "Office to PDF": Word, Excel, PowerPoint). The originals stay unchanged.
Texterkennung (OCR)	Text recognition (OCR)
In PDF/A umwandeln	Convert to PDF/A
In Word umwandeln	Convert to Word
In Bilder umwandeln	Convert to images
Office-Dateien in PDF umwandeln	Convert Office files to PDF
Schwärzen (Begriffe/Muster)	Redact (terms/patterns)
Komprimieren	Compress
Wasserzeichen	Watermark
Ordner nicht gefunden: {0}	Folder not found: {0}
umgewandelt ({0})	converted ({0})
kennwortgeschützt – übersprungen	password-protected – skipped
Texterkennung nicht verfügbar	Text recognition not available
hat schon Text – nichts zu tun	already has text – nothing to do
{0} Seite(n), {1} Wörter erkannt	{0} page(s), {1} words recognized
Word-Datei erstellt	Word file created
{0} Bild(er)	{0} image(s)
Wasserzeichen gesetzt	Watermark added
keine Fundstellen – unverändert kopiert	no matches – copied unchanged
{0} Stelle(n) geschwärzt	{0} place(s) redacted
~ Seite(n) gerastert	 page(s) rasterized
# --- Formular-Erkennung / Felder
Textfeld	Text field
Unterschriftsfeld	Signature field
Kontrollkästchen	Checkbox
Feld	Field
Kästchen	Box
Kästchen-Zeichen	Box characters
Kasten (mehrzeilig)	Box (multi-line)
Kasten	Box
Zelle mit Beschriftung	Cell with label
Zelle mit Beschriftung oben	Cell with label above
Linie	Line
Lücke nach Beschriftung	Gap after label
Datum	Date
Formular automatisch erkennen – {0} Felder gefunden	Detect Form Automatically – {0} fields found
Felder übernehmen	Add Fields
{0} Felder übernehmen	Add {0} Fields
{0} Vorschläge, {1} ausgewählt. Auf ein Feld klicken = auswählen, nochmal klicken = an/aus. Ziehen verschiebt, das Eck unten rechts ändert die Größe. Rot durchgestrichen = wird nicht angelegt.	{0} suggestions, {1} selected. Click a field = select, click again = on/off. Drag to move, the bottom-right corner resizes. Red strikethrough = will not be created.
Erkannte Felder	Detected fields
Erst ein PDF öffnen	Open a PDF first
Suche Formularfelder …	Looking for form fields …
Formular automatisch erkennen	Detect Form Automatically
Auf den Seiten wurden keine Linien, Kästen oder Ankreuzfelder gefunden, aus denen sich Felder machen lassen. Felder lassen sich mit dem Werkzeug „Formularfeld“ von Hand anlegen.	No lines, boxes or checkboxes were found on the pages that could be turned into fields. You can create fields by hand with the "Form Field" tool.
Lege Felder an …	Creating fields …
{0} Formularfelder angelegt – Rückgängig mit Strg+Z	{0} form fields created – undo with Ctrl+Z
Optionsfeld	Radio button
Listenfeld	List box
Auswahlliste (Dropdown)	Drop-down list
Optionsfelder mit gleichem Namen bilden eine Gruppe – davon ist immer genau eines gewählt. Für Listen die Einträge mit ; trennen.	Radio buttons with the same name form a group – exactly one of them is always selected. For lists, separate the entries with ;.
Art	Type
Name (bei Optionsfeld: Gruppe)	Name (radio button: group)
Einträge (Liste) bzw. Wert (Optionsfeld)	Entries (list) or value (radio button)
Vorgabe (Text/gewählter Eintrag)	Default (text/selected entry)
Hinweis (Tooltip)	Hint (tooltip)
Pflichtfeld	Required
Mehrzeilig (Textfeld)	Multi-line (text field)
Vorausgewählt (Kontrollkästchen/Optionsfeld)	Preselected (checkbox/radio button)
Gruppe	Group
Bitte Einträge angeben, z. B. „Rot; Grün; Blau“.	Please enter entries, e.g. "Red; Green; Blue".
Option	Option
{0} „{1}“ hinzugefügt – weitere Felder aufziehen oder klicken; Tab-Reihenfolge im Menü Formular	{0} "{1}" added – drag or click for more fields; tab order in the Form menu
Auf Seite {0} gibt es keine Formularfelder.	There are no form fields on page {0}.
Tab-Reihenfolge für Seite {0} gespeichert	Tab order for page {0} saved
Das Dokument hat keine Formularfelder.	The document has no form fields.
Feld „{0}“ gelöscht	Field "{0}" deleted
Das Feld braucht einen Namen.	The field needs a name.
Ein Feld „{0}“ gibt es schon.	A field "{0}" already exists.
Ein Feld „{0}“ gibt es schon (kein Optionsfeld).	A field "{0}" already exists (not a radio button).
Optionsfeld ohne Auswahlwerte: {0}	Radio button without values: {0}
Formularwerte übernommen	Form values applied
# --- Hauptfenster / Status
Es ist keine Datei geöffnet.	No file is open.
{0} geschlossen – PDF öffnen (Strg+O) oder Dateien hierher ziehen.	{0} closed – open a PDF (Ctrl+O) or drag files here.
Seite {0} nach Position {1} verschoben	Page {0} moved to position {1}
{0} Seiten nach Position {1} verschoben	{0} pages moved to position {1}
Loslassen: {0} Seiten vor Seite {1}	Release: {0} pages before page {1}
Loslassen: {0} Seiten hinter Seite {1}	Release: {0} pages after page {1}
Loslassen: Seite {0} vor Seite {1}	Release: page {0} before page {1}
Loslassen: Seite {0} hinter Seite {1}	Release: page {0} after page {1}
Beispiel	Sample
Text, der auf die Seite soll:	Text to place on the page:
Text der Notiz:	Note text:
Schriftgröße	Font size
Schriftgröße (pt)	Font size (pt)
Notiz bearbeiten	Edit Note
Leerer Text – zum Löschen Entf drücken.	Empty text – press Del to delete.
Text geändert	Text changed
Notiz geändert	Note changed
Erst mit „Auswahl“ einen Text auf der Seite anklicken.	First click a text on the page with "Select".
Textgröße {0} pt	Text size {0} pt
Doppelklick: Text bearbeiten\nRechtsklick: Menü	Double-click: edit text\nRight-click: menu
{0} ausgewählt – Doppelklick zum Bearbeiten, Rechtsklick für Menü (Verschieben mit „Auswahl“)	{0} selected – double-click to edit, right-click for menu (move with "Select")
Text ausgewählt – Doppelklick zum Bearbeiten, Rechtsklick für Menü (Verschieben mit „Auswahl“)	Text selected – double-click to edit, right-click for menu (move with "Select")
Loslassen zum Öffnen …	Release to open …
PDFs abgelegt	PDFs dropped
{0} PDF-Datei(en): an das geöffnete Dokument anhängen oder die erste öffnen?	{0} PDF file(s): append to the open document or open the first one?
Anhängen	Append
{0} PDFs zusammengeführt – noch nicht gespeichert	{0} PDFs merged – not saved yet
{0} Datei(en) angehängt	{0} file(s) appended
PDF aus {0} Bild(ern) erstellt – mit Speichern sichern	PDF created from {0} image(s) – use Save to keep it
Dateityp wird nicht unterstützt.	File type is not supported.
Ungespeicherte Änderungen	Unsaved Changes
Das aktuelle Dokument hat ungespeicherte Änderungen. Vorher speichern?	The current document has unsaved changes. Save first?
Änderungen vor dem Schließen speichern?	Save changes before closing?
Bitte warten, es läuft noch eine Aufgabe …	Please wait, a task is still running …
{0} ausgewählt – ziehen zum Verschieben, Entf zum Löschen	{0} selected – drag to move, Del to delete
~, Doppelklick zum Bearbeiten, Rechtsklick für Menü	, double-click to edit, right-click for menu
~ ausgewählt – ziehen zum Verschieben, Entf zum Löschen	 selected – drag to move, Del to delete
Markierung	Highlight
Kreis	Circle
Freihandzeichnung	Freehand drawing
Stempel	Stamp
Unterstreichung	Underline
Durchstreichung	Strikethrough
Anmerkung	Annotation
{0} verschoben	{0} moved
{0} gelöscht	{0} deleted
Erst mit „Auswahl“ eine Anmerkung anklicken.	First click an annotation with "Select".
Es sind keine Bereiche vorgemerkt. Mit dem Werkzeug „Schwärzen“ Bereiche aufziehen oder „Suchen und schwärzen“ verwenden.	No areas are marked. Drag areas with the "Redact" tool or use "Find and Redact".
{0} Bereich(e) auf {1} Seite(n) werden endgültig entfernt – Text, Bilder und Anmerkungen darunter sind danach nicht mehr im Dokument enthalten. Fortfahren?	{0} area(s) on {1} page(s) will be removed permanently – text, images and annotations underneath will no longer be in the document. Continue?
Endgültig schwärzen	Redact Permanently
Schwärze …	Redacting …
{0} Bereich(e) geschwärzt	{0} area(s) redacted
~ Seite(n) dafür als Bild mit Textebene neu aufgebaut	 page(s) rebuilt as image with text layer
~. Speichern nicht vergessen.	. Don't forget to save.
~ Bereich(e) geschwärzt	 area(s) redacted
Vorgemerkte Schwärzungen verworfen	Marked redactions discarded
Alle Fundstellen werden zum Schwärzen vorgemerkt. Du kannst sie prüfen, bevor du „Schwärzen anwenden“ wählst.	All matches will be marked for redaction. You can review them before choosing "Apply Redactions".
Suchbegriff (leer lassen, wenn nur Muster)	Search term (leave empty for patterns only)
Alle E-Mail-Adressen	All email addresses
Alle IBANs	All IBANs
Alle Telefonnummern	All phone numbers
Suche Fundstellen …	Searching for matches …
Nichts gefunden	Nothing found
{0} Fundstelle(n) vorgemerkt – prüfen, dann „Schwärzen anwenden“	{0} match(es) marked – review, then "Apply Redactions"
Die Texterkennung ist auf diesem System nicht verfügbar. Unter Windows ist sie eingebaut, auf dem Mac über Apple Vision; unter Linux wird Tesseract benötigt.	Text recognition is not available on this system. It is built in on Windows and on Mac via Apple Vision; Linux requires Tesseract.
Erkennt Text in gescannten Seiten und legt ihn unsichtbar über das Bild – das PDF wird durchsuchbar und Text lässt sich kopieren.	Recognizes text in scanned pages and places it invisibly over the image – the PDF becomes searchable and text can be copied.
Auch Seiten, die schon Text enthalten	Also pages that already contain text
Texterkennung läuft …	Text recognition running …
Texterkennung: Seite {0} von {1} …	Text recognition: page {0} of {1} …
Alle Seiten enthalten schon Text – nichts zu tun. (Option „Auch Seiten mit Text“ wählen, um sie trotzdem zu erkennen.)	All pages already contain text – nothing to do. (Choose "Also pages with text" to recognize them anyway.)
Texterkennung fertig: {0} Seite(n), {1} Wörter – das Dokument ist jetzt durchsuchbar	Text recognition done: {0} page(s), {1} words – the document is now searchable
Die Texterkennung wurde nicht gefunden. Unter Windows und macOS ist sie eingebaut; unter Linux wird Tesseract benötigt.	Text recognition was not found. It is built in on Windows and macOS; Linux requires Tesseract.
~Texterkennung fehlgeschlagen: 	Text recognition failed: 
Erst das ältere Dokument öffnen, dann hier die neuere Fassung wählen.	Open the older document first, then choose the newer version here.
Neuere Fassung zum Vergleich wählen	Choose newer version to compare
Geschützte PDF	Protected PDF
Kennwort der Vergleichsdatei:	Password of the comparison file:
Aktuelles Dokument	Current document
Vergleiche …	Comparing …
Vergleich: keine Unterschiede	Comparison: no differences
Vergleich: {0} Seite(n) geändert, {1} Wörter entfernt (rot), {2} hinzugefügt (grün), {3} optisch geänderte Bereiche (Rahmen)	Comparison: {0} page(s) changed, {1} words removed (red), {2} added (green), {3} visually changed areas (boxes)
Deckkraft (%)	Opacity (%)
Ausrichtung	Alignment
Diagonal	Diagonal
Waagerecht	Horizontal
Seiten (leer = alle, z. B. 1-3, 5)	Pages (empty = all, e.g. 1-3, 5)
Wasserzeichen eingefügt	Watermark added
Platzhalter: {seite}, {seiten}, {datum}, {datei}	Placeholders: {seite} (page), {seiten} (pages), {datum} (date), {datei} (file)
Kopfzeile links	Header left
Kopfzeile Mitte	Header center
Kopfzeile rechts	Header right
Fußzeile links	Footer left
Fußzeile Mitte	Footer center
Fußzeile rechts	Footer right
Kopf-/Fußzeilen eingefügt	Headers/footers added
Fortlaufende Kennzeichnung jeder Seite, z. B. für Akten und Beweismittel.	Sequential numbering of every page, e.g. for files and evidence.
Präfix	Prefix
Startnummer	Start number
Stellen	Digits
Suffix	Suffix
Position	Position
Unten rechts	Bottom right
Unten Mitte	Bottom center
Unten links	Bottom left
Oben rechts	Top right
Oben links	Top left
Bates-Nummern {0} bis {1} eingefügt	Bates numbers {0} to {1} added
Webseite	Web page
Word-Dokument	Word document
Als {0} speichern	Save as {0}
Wandle in {0} um …	Converting to {0} …
Gespeichert als {0}: {1}	Saved as {0}: {1}
Als Bilder speichern	Save as Images
Jede Seite wird eine eigene Bilddatei.	Each page becomes a separate image file.
Auflösung	Resolution
Zielordner für die Bilder	Target folder for the images
Erzeuge Bilder …	Creating images …
{0} Bild(er) gespeichert in {1}	{0} image(s) saved in {1}
Office-Datei wählen	Choose Office file
Wandle {0} in PDF um …	Converting {0} to PDF …
{0} umgewandelt ({1})	{0} converted ({1})
~ – für originalgetreue Umwandlung Microsoft Office oder LibreOffice installieren	 – install Microsoft Office or LibreOffice for a faithful conversion
~ – mit Speichern sichern	 – use Save to keep it
eingebaut (vereinfacht)	built-in (simplified)
Als PDF/A-2b speichern (Archiv)	Save as PDF/A-2b (Archive)
Erzeuge PDF/A-2b …	Creating PDF/A-2b …
PDF/A-2b gespeichert: {0}	PDF/A-2b saved: {0}
PDF/A erlaubt keinen Kennwortschutz – die Archivdatei wurde ohne Kennwort gespeichert.	PDF/A does not allow password protection – the archive file was saved without a password.
Drucke …	Printing …
Drucken …	Print …
Druckt den Beitragsnachweis in der Ansicht des Web-Werkzeugs	Prints the contribution statement in the view of the web tool
Druckt die Auswertung in der Ansicht des Web-Werkzeugs	Prints the evaluation in the view of the web tool
Erzeuge Druckansicht …	Creating print view …
Die Druckansicht aus der Web-Vorlage gibt es bisher nur auf dem Mac.	The print view from the web template is available on the Mac only.
Design	Design
Hell	Light
Dunkel	Dark
Wie das System	Match the system
Wie das System (System)	Match the system (System)
Klick schaltet weiter: System, Hell, Dunkel	click to switch: system, light, dark
{0} Seite(n) an „{1}“ gesendet	{0} page(s) sent to "{1}"
Drucken ist unter Windows, macOS und Linux verfügbar.	Printing is available on Windows, macOS and Linux.
Der Druckauftrag konnte nicht gestartet werden.	The print job could not be started.
~Druckauftrag fehlgeschlagen: 	Print job failed: 
Es ist kein Drucker eingerichtet. Bitte in den Systemeinstellungen unter „Drucker & Scanner“ einen Drucker hinzufügen.	No printer is set up. Please add a printer in System Settings under "Printers & Scanners".
Es ist kein Drucker eingerichtet. Bitte in den Druckereinstellungen des Systems einen Drucker hinzufügen.	No printer is set up. Please add a printer in your system's printer settings.
Hier ist kein bearbeitbarer Text. Tipp: Gescannte Seiten erst mit Texterkennung (OCR) umwandeln – das Bild selbst bleibt aber ein Bild.	There is no editable text here. Tip: convert scanned pages with text recognition (OCR) first – the image itself stays an image, though.
Der Absatz wurde inzwischen verändert.	The paragraph has been changed in the meantime.
Text geändert (Rückgängig mit Strg+Z)	Text changed (undo with Ctrl+Z)
Text bearbeiten: auf einen Absatz klicken – Text, Schrift, Größe, Farbe und Ausrichtung ändern.	Edit text: click a paragraph – change text, font, size, color and alignment.
Mit Kennwort schützen	Protect with Password
Kennwort zum Öffnen (AES-256). Wird beim nächsten Speichern angewendet:	Password to open (AES-256). Applied on the next save:
„{0}“ ist kennwortgeschützt. Kennwort:	"{0}" is password-protected. Password:
Falsches Kennwort	Wrong Password
Das Kennwort stimmt nicht.	The password is incorrect.
{0} – {1} Seiten	{0} – {1} pages
~ – kennwortgeschützt	 – password-protected
~ (kennwortgeschützt)	 (password-protected)
Vollbild – mit Esc oder F11 beenden	Full screen – press Esc or F11 to exit
Markieren: Bereich mit der Maus aufziehen.	Highlight: drag an area with the mouse.
Rahmen: Rechteck aufziehen.	Box: drag a rectangle.
Notiz: auf die Stelle klicken.	Note: click the spot.
Text: auf die Stelle klicken.	Text: click the spot.
Freihand: mit gedrückter Maustaste zeichnen.	Freehand: draw while holding the mouse button.
Unterschreiben: auf die Stelle klicken, an der die Unterschrift oben links beginnen soll.	Sign: click where the top left of the signature should start.
Schwärzen: Bereiche aufziehen, dann „Schwärzungen anwenden“ (Schützen-Menü oder Knopf).	Redact: drag areas, then "Apply Redactions" (Protect menu or button).
Formularfeld: Rechteck aufziehen oder klicken, dann Art und Namen wählen.	Form field: drag a rectangle or click, then choose type and name.
Auswahl: Anmerkung anklicken, um sie zu verschieben (ziehen) oder zu löschen (Entf).	Select: click an annotation to move it (drag) or delete it (Del).
Notiz hinzugefügt	Note added
Text hinzugefügt – Doppelklick zum Bearbeiten, Rechtsklick für Menü, mit „Auswahl“ verschieben	Text added – double-click to edit, right-click for menu, move with "Select"
Unterschrift in das Unterschriftsfeld eingesetzt	Signature placed in the signature field
Unterschrift eingefügt (Rückgängig mit Strg+Z; neue Unterschrift: Werkzeug erneut wählen)	Signature added (undo with Ctrl+Z; new signature: choose the tool again)
Markierung hinzugefügt	Highlight added
Markierung über {0} Zeilen hinzugefügt	Highlight added across {0} lines
{0} Bereich(e) zum Schwärzen vorgemerkt – „Schwärzungen anwenden“ entfernt die Inhalte endgültig.	{0} area(s) marked for redaction – "Apply Redactions" removes the content permanently.
Rahmen hinzugefügt	Box added
Freihandzeichnung hinzugefügt	Freehand drawing added
Suche gelöscht	Search cleared
„{0}“ nicht gefunden	"{0}" not found
„{0}“: Treffer {1} von {2} (Seite {3}) – Enter = weiter, Umschalt+Enter = zurück	"{0}": match {1} of {2} (page {3}) – Enter = next, Shift+Enter = back
PDF öffnen	Open PDF
Gespeichert: {0}	Saved: {0}
Rückgängig gemacht	Undone
Wiederholt	Redone
{0} Seite(n) gedreht	{0} page(s) rotated
Nicht möglich	Not Possible
Es muss mindestens eine Seite übrig bleiben.	At least one page must remain.
{0} Seite(n) gelöscht	{0} page(s) deleted
Leere Seite eingefügt	Blank page inserted
Seiten einfügen aus …	Insert pages from …
{0} Datei(en) eingefügt	{0} file(s) inserted
Zielordner für die Teile	Target folder for the parts
{0} Teile gespeichert in {1}	{0} parts saved in {1}
PDFs zum Zusammenführen wählen (Reihenfolge = Auswahl)	Choose PDFs to merge (order = selection)
{0} Dateien zusammengeführt – noch nicht gespeichert	{0} files merged – not saved yet
Bilder wählen	Choose images
Kennwort bestätigen	Confirm Password
Kennwort wiederholen:	Repeat password:
Die Kennwörter stimmen nicht überein.	The passwords do not match.
Kennwortschutz aktiv – jetzt speichern	Password protection active – save now
Kennwortschutz wird beim Speichern entfernt	Password protection will be removed on save
Wie stark soll komprimiert werden?	How strongly should it be compressed?
Stark (Bildschirm)	Strong (screen)
Mittel (Druck)	Medium (print)
Keine weitere Verkleinerung möglich	No further reduction possible
Komprimiert: {0} KB → {1} KB (−{2} %)	Compressed: {0} KB → {1} KB (−{2} %)
ENTWURF	DRAFT
# --- Dokument trennen
Dokument trennen	Split Document
z. B. 1-3, 4, 5-{0}	e.g. 1-3, 4, 5-{0}
Zwischen zwei Seiten auf die Schere klicken, um einen Schnitt zu setzen oder zu entfernen.	Click the scissors between two pages to add or remove a cut.
Dokument {0}	Document {0}
{0} – Teil {1}	{0} – Part {1}
Seiten {0}–{1}	Pages {0}–{1}
Seite {0}	Page {0}
Kein Schnitt gesetzt	No cut set
In {0} Dokumente teilen	Split into {0} Documents
Schnitt entfernen	Remove cut
Nach Seite {0} schneiden	Cut after page {0}
Jede Seite einzeln	Every Page Separately
Alle Schnitte entfernen	Remove All Cuts
~Bereiche ungültig: 	Invalid ranges: 
Erweitert: Seitenbereiche eingeben	Advanced: enter page ranges
Namen der Teildokumente	Names of the parts
Name = Dateiname. Leer = automatisch.	Name = file name. Empty = automatic.
# --- Updates / Über
Suche nach Updates …	Checking for updates …
Update-Prüfung fehlgeschlagen	Update Check Failed
~Der Update-Server ist nicht erreichbar. Bitte Internetverbindung prüfen und später erneut versuchen.	The update server cannot be reached. Please check your internet connection and try again later.
Norsavio {0} ist aktuell.	Norsavio {0} is up to date.
Norsavio ist aktuell	Norsavio Is Up to Date
Du hast die neueste Version ({0}).	You have the latest version ({0}).
Neue Version {0} verfügbar	New version {0} available
Neue Version verfügbar	New Version Available
Testupdate: kein Installationsort	Test update: no install location
Version {0}	Version {0}
PDF-Programm von ZalroRen · zalroren.me	PDF app by ZalroRen · zalroren.me
Enthält: Lucide-Icons (ISC) · HEIC: libheif & libde265 (LGPL-3.0, github.com/strukturag)	Includes: Lucide icons (ISC) · HEIC: libheif & libde265 (LGPL-3.0, github.com/strukturag)
~Jetzt herunterladen und installieren? Norsavio wird dafür kurz beendet und startet danach neu.	Download and install now? Norsavio will close briefly and then restart.
Version {0} ist verfügbar (installiert: {1}).	Version {0} is available (installed: {1}).
~ ist verfügbar (installiert: 	 is available (installed: 
Herunterladen und installieren	Download and Install
Update nicht möglich	Update Not Possible
Norsavio kann sich an diesem Ort nicht selbst aktualisieren (kein Schreibrecht). Bitte die neue Version von zalroren.me laden.	Norsavio cannot update itself in this location (no write permission). Please download the new version from zalroren.me.
Updates lassen sich nur in eine mit dem Norsavio-Setup installierte Version einspielen. Bitte das Setup von zalroren.me verwenden.	Updates can only be installed into a version installed with the Norsavio setup. Please use the setup from zalroren.me.
Lade Update …	Downloading update …
Update fehlgeschlagen	Update Failed
~Das Update konnte nicht geladen werden.	The update could not be downloaded.
~Update geprüft und geladen: 	Update verified and downloaded: 
Update abgebrochen	Update canceled
Manifest ungültig	Invalid manifest
Keine neuere Version.	No newer version.
Dieses Update setzt mindestens Version {0} voraus – bitte das Setup von zalroren.me verwenden.	This update requires at least version {0} – please use the setup from zalroren.me.
Paketgröße stimmt nicht.	Package size does not match.
Prüfsumme stimmt nicht.	Checksum does not match.
Signatur ungültig – Update verworfen.	Invalid signature – update discarded.
Unzulässiger Pfad im Paket.	Invalid path in package.
Paket enthält keine Norsavio.app.	Package does not contain Norsavio.app.
Paket enthält kein Norsavio.exe.	Package does not contain Norsavio.exe.
Paket enthält kein Norsavio.	Package does not contain Norsavio.
Keine Norsavio-Installation gefunden.	No Norsavio installation found.
Paket wurde verändert – Update abgebrochen.	Package was modified – update canceled.
~Das Update konnte nicht installiert werden. Der bisherige Stand bleibt erhalten.	The update could not be installed. The previous version is kept.
# --- Kern-Fehlermeldungen
HEIC wird auf diesem System nicht unterstützt.	HEIC is not supported on this system.
HEIC-Bild nicht lesbar: {0}	HEIC image not readable: {0}
HEIC-Unterstützung fehlt (libheif.dll nicht gefunden) – bitte Norsavio neu installieren.	HEIC support missing (libheif.dll not found) – please reinstall Norsavio.
HEIC-Unterstützung fehlt (libheif nicht gefunden). Bitte das Paket libheif1 installieren oder NORSAVIO_HEIF_SO setzen.	HEIC support missing (libheif not found). Please install the libheif1 package or set NORSAVIO_HEIF_SO.
Für {0}-Dateien wird Microsoft Office oder LibreOffice benötigt.	Microsoft Office or LibreOffice is required for {0} files.
~Umwandlung nicht möglich. 	Conversion not possible. 
Zeitüberschreitung bei der Umwandlung.	Conversion timed out.
~Keine PDF erzeugt. 	No PDF created. 
Speichern fehlgeschlagen.	Saving failed.
Bild nicht lesbar.	Image not readable.
Bild konnte nicht eingesetzt werden.	Image could not be inserted.
Bild nicht lesbar: {0}	Image not readable: {0}
PDF konnte nicht geladen werden (Fehler {0}).	PDF could not be loaded (error {0}).
Entschlüsseln fehlgeschlagen.	Decryption failed.
Kennwort erforderlich.	Password required.
Schrift konnte nicht geladen werden.	Font could not be loaded.
Hinweis: PDF/A-Kennung konnte nicht gesetzt werden	Note: PDF/A identifier could not be set
Anmerkungen/Formularfelder auf {0} Seite(n) fest eingebrannt	Annotations/form fields flattened on {0} page(s)
{0} Seite(n) mit nicht eingebetteten Schriften als Bild mit Textebene neu aufgebaut	{0} page(s) with non-embedded fonts rebuilt as image with text layer
JavaScript entfernt	JavaScript removed
Eingebettete Dateien entfernt	Embedded files removed
Keine Unterschiede gefunden.	No differences found.
Suchen	Search
_Ablage	_File
_Erstellen	_Create
E_xportieren	E_xport
_Kennzeichnen	_Mark
_Modus	_Mode
_Fenster	_Window
Fenster	Window
Texterkennung	Text Recognition
Formularleiste	Form Bar
Leere Seite	Blank Page
Seiten löschen	Delete Pages
Dokument teilen	Split Document
Als Word-Dokument (.docx)…	As Word Document (.docx)…
Als Bilder (PNG/JPG)…	As Images (PNG/JPG)…
Als Webseite (.html)…	As Web Page (.html)…
PDF ansehen und bearbeiten	View and edit PDFs
# --- 0.4.6 Druckfenster
Drucken – {0}	Print – {0}
Drucker	Printer
Seiten	Pages
Kopien	Copies
Ausrichtung	Orientation
Automatisch	Automatic
Hochformat	Portrait
Querformat	Landscape
Alle Seiten (1–{0})	All pages (1–{0})
Alle Seiten (1)	All pages (1)
Aktuelle Seite ({0})	Current page ({0})
Seitenbereich …	Page range …
z. B. 1-3, 5	e.g. 1-3, 5
Bitte Seiten wie „1-3, 5“ angeben.	Please enter pages like "1-3, 5".
Druckereinstellungen …	Printer settings …
Dieser Drucker kann nicht beidseitig drucken.	This printer cannot print double-sided.
{0} · Hochformat · {1} %	{0} · Portrait · {1} %
{0} · Querformat · {1} %	{0} · Landscape · {1} %
Es ist kein Drucker eingerichtet. Bitte in den Windows-Einstellungen unter „Bluetooth und Geräte › Drucker und Scanner“ einen Drucker hinzufügen.	No printer is set up. Please add a printer in Windows Settings under "Bluetooth & devices › Printers & scanners".
# --- 0.5.6 Druckvorschau Blätter / Systemdialog (macOS)
Blatt {0} von {1}	Sheet {0} of {1}
Vorderseite (Seite {0})	Front side (page {0})
Rückseite (Seite {0})	Back side (page {0})
Rückseite (leer)	Back side (blank)
Systemdialog …	System dialog …
Vorschau nicht möglich: {0}	Preview not possible: {0}
Ungerade Seiten	Odd pages
Gerade Seiten	Even pages
Graustufen	Grayscale
Seiten pro Blatt	Pages per sheet
Skalierung	Scaling
An Seite anpassen	Fit to page
Originalgröße	Actual size
Prozent	Percent
Der macOS-Druckdialog konnte nicht geöffnet werden.	The macOS print dialog could not be opened.
Der macOS-Druckdialog konnte nicht geöffnet werden: {0}	The macOS print dialog could not be opened: {0}
Die temporäre PDF-Datei für den Systemdialog konnte nicht geschrieben werden: {0}	The temporary PDF file for the system dialog could not be written: {0}
# --- 0.4.6 Update-Dialog
Norsavio – Update	Norsavio – Update
Neue Version verfügbar	New version available
Norsavio {0} ist da. Installiert ist {1}.	Norsavio {0} is available. Installed: {1}.
Geprüft beim Start · heute, {0}	Checked at startup · today, {0}
Geprüft · heute, {0}	Checked · today, {0}
Aktualisieren	Update
Später	Later
Norsavio wird dafür kurz beendet und startet danach neu. Ungespeicherte Änderungen werden vorher abgefragt.	Norsavio will close briefly and restart. You will be asked about unsaved changes first.
Neue Version {0} verfügbar	New version {0} available
# --- 0.5.0 Dokument-Tabs (Mac-Build, gilt auch für Windows)
Tab schließen	Close Tab
Nächster Tab	Next Tab
Vorheriger Tab	Previous Tab
Alle geöffneten Dokumente	All open documents
Öffnen (⌘O)	Open (⌘O)
Schließen (⌘W)	Close (⌘W)
Schließen (Strg+W)	Close (Ctrl+W)
Alle speichern	Save All
Nicht speichern	Don't Save
Jede in eigenem Tab öffnen	Open each in its own tab
Zu einem PDF zusammenführen	Merge into one PDF
Mehrere PDFs abgelegt	Several PDFs dropped
{0} PDF-Dateien abgelegt. Wie sollen sie geöffnet werden?	{0} PDF files dropped. How should they be opened?
„{0}“ hat Änderungen, die noch nicht gespeichert sind. Vor dem Schließen des Tabs speichern?	“{0}” has unsaved changes. Save before closing the tab?
„{0}“ hat Änderungen, die noch nicht gespeichert sind. Vor dem Schließen speichern?	“{0}” has unsaved changes. Save before closing?
{0} Dokumente haben Änderungen, die noch nicht gespeichert sind:	{0} documents have unsaved changes:
… und {0} weitere	… and {0} more
{0} (noch nicht gespeichert)	{0} (not saved yet)
{0} geschlossen – PDF öffnen (⌘O) oder Dateien hierher ziehen.	{0} closed – open a PDF (⌘O) or drag files here.
{0} geschlossen	{0} closed
# --- Vorder-/Rückseiten
_Vorder- und Rückseiten zusammenführen…	Merge _front and back pages…
Vorder- und Rückseiten	Front and back pages
Vorder- und Rückseiten zusammenführen …	Merge front and back pages…
Zwei PDFs eines Scanners ohne Duplex: zuerst die Vorderseiten (1, 3, 5 …), dann die Rückseiten. Das Ergebnis wechselt Vorder- und Rückseite.	Two PDFs from a scanner without duplex: first the front pages (1, 3, 5 …), then the back pages. The result alternates front and back.
Schritt 1 · Vorderseiten	Step 1 · Front pages
Die PDF mit den Vorderseiten – Seite 1, 3, 5 …	The PDF with the front pages – page 1, 3, 5 …
Vorderseiten-PDF wählen …	Choose front-page PDF…
Vorderseiten-PDF wählen	Choose front-page PDF
Schritt 2 · Rückseiten	Step 2 · Back pages
Die PDF mit den Rückseiten – vom Scanner meist in umgekehrter Reihenfolge.	The PDF with the back pages – usually in reverse order from the scanner.
Rückseiten-PDF wählen …	Choose back-page PDF…
Rückseiten-PDF wählen	Choose back-page PDF
Rückseiten in umgekehrter Reihenfolge	Back pages in reverse order
Unterschiedliche Seitenzahl: die überzähligen Seiten werden am Ende angehängt.	Different page counts: leftover pages are appended at the end.
Überzählige Seiten wurden am Ende angehängt.	Leftover pages were appended at the end.
Vorder- und Rückseiten zusammengeführt – noch nicht gespeichert.	Front and back pages merged – not saved yet.
Vorder- und Rückseiten zusammengeführt – noch nicht gespeichert. Überzählige Seiten wurden am Ende angehängt.	Front and back pages merged – not saved yet. Leftover pages were appended at the end.
Vorder- und Rückseiten zusammengeführt ({0} Seiten).	Front and back pages merged ({0} pages).
Vorder- und Rückseiten zusammengeführt ({0} Seiten). Überzählige Seiten wurden am Ende angehängt.	Front and back pages merged ({0} pages). Leftover pages were appended at the end.
Mehrere PDF-Dateien zu einem Dokument zusammenführen – oder Vorder- und Rückseiten eines Scanners ohne Duplex verschränken.	Merge several PDFs into one document – or interleave front and back pages from a scanner without duplex.
Scans	Scans
Weitere Optionen	More options
Schließen	Close
Abbrechen	Cancel
Alles bleibt lokal auf diesem Rechner – nichts wird hochgeladen.	Everything stays local on this computer – nothing is uploaded.
Läuft vollständig lokal auf diesem Rechner. Die Belege werden nicht hochgeladen.	Runs entirely locally on this computer. The documents are not uploaded.
ELSTER-Grenzen	ELSTER limits
Summe aller Belege	Total of all documents
max. {0} gesamt	max. {0} total
Größte Einzeldatei	Largest single file
max. {0} je Datei	max. {0} per file
Größte Einzelseite	Largest single page
max. {0} je Seite	max. {0} per page
Ergebnis	Result
Erwartet	Expected
Belege	Documents
Datei	File
Seiten	Pages
Aktuell	Current
Nachher	After
Ziel	Target
im Ziel	within limit
wird angepasst	will be adjusted
über Ziel	over limit
Beleg entfernen	Remove document
{0} Belege · {1} Seiten	{0} documents · {1} pages
Dateien hinzufügen …	Add files…
Trennen, Regeln und Komprimieren laufen lokal. Die KI ist eingeschaltet: Bei Belegen, die die Regeln nicht sicher zuordnen, geht ein Textauszug an den KI-Anbieter der Kanzlei – Namen, IBAN und Nummern als Platzhalter.	Splitting, rules and compression run locally. AI is on: for documents the rules cannot assign with certainty, a text excerpt goes to the firm's AI provider – names, IBAN and numbers as placeholders.
An: Belege, die die Regeln nicht sicher zuordnen, prüft zusätzlich die KI der Kanzlei – Text vorher pseudonymisiert.	On: documents the rules cannot assign with certainty are also assessed by the firm's AI – text pseudonymised beforehand.
Aus: es geht nichts an einen KI-Anbieter, die Zuordnung läuft rein nach Regeln.	Off: nothing goes to an AI provider, the assignment is based on rules only.
KI ist nicht freigegeben – die Zuordnung läuft rein nach Regeln.	AI is not approved – the assignment is based on rules only.
Unklare Belege werden zusätzlich vom KI-Anbieter der Kanzlei zugeordnet – Text vorher pseudonymisiert.	Unclear documents are also assigned by the firm's AI provider – text pseudonymised beforehand.
KI-Versand ist nicht freigegeben (KI aus oder keine Zustimmung).	AI sending is not approved (AI off or no consent).
Belege können auch hierher gezogen werden.	You can also drag documents into this window.
Belege trennen, sortieren und auf die ELSTER-Grenzen bringen – Regeln lokal, unklare Fälle mit KI.	Split, sort and bring documents within the ELSTER limits – rules locally, unclear cases with AI.
Kopfstehende Seiten drehen	Rotate upside-down pages
KI verwenden	Use AI
Regeln, Trennen und Komprimieren laufen lokal – nur Textauszüge für die KI verlassen den Rechner.	Rules, splitting and compression run locally – only text excerpts for the AI leave this computer.
Letzten Lauf rückgängig ({0} Dateien)	Undo last run ({0} files)
{0} Beleg(e) brauchen eine Entscheidung – bitte unten den Ordner wählen oder überspringen.	{0} document(s) need a decision – choose the folder below or skip them.
Prüfen	Review
Texterkennung für gescannte Seiten (OCR, Deutsch)	Text recognition for scanned pages (OCR, German)
Hinweis: Die Komprimierung läuft vollständig lokal. Nichts wird hochgeladen.	Note: compression runs entirely locally. Nothing is uploaded.
Komprimiere …	Compressing…
ESt-Belege	ESt documents
Belege trennen, sortieren und auf die ELSTER-Grenzen bringen – alles lokal.	Split, sort and bring documents within the ELSTER limits – all locally.
Komprimieren	Compress
ESt-Belege wählen	Choose tax documents
Bitte zuerst mindestens einen Beleg hinzufügen.	Please add at least one document first.
Screenshot-Modus: Es wird nichts gespeichert.	Screenshot mode: nothing is saved.
Zielordner für die komprimierten Belege	Target folder for the compressed documents
{0} konnte nicht gelesen werden.	{0} could not be read.
{0} Beleg(e) gespeichert in {1}	{0} document(s) saved in {1}
Abgebrochen.	Cancelled.
Komprimierung abgebrochen.	Compression cancelled.
Jede Seite wird gelesen. Gescannte Seiten ohne Textebene werden per Texterkennung (OCR) erkannt. Die Datei bleibt lokal.	Every page is read. Scanned pages without a text layer are recognised by OCR. The file stays local.
Der Rechnungsstapel wird gelesen …	Reading the invoice stack…
Rechnungen trennen	Split invoices
Rechnungsstapel aus dem Scanner automatisch in einzelne Rechnungen teilen.	Automatically split a scanned invoice stack into individual invoices.
Trennen und speichern	Split and save
{0} Seiten · {1} Leerseite(n) · {2}	{0} pages · {1} blank page(s) · {2}
1 Rechnung erkannt	1 invoice detected
{0} Rechnungen erkannt	{0} invoices detected
✂ gesetzt	✂ set
gelb = prüfen	yellow = check
Seiten & Trennungen	Pages & splits
S.	p.
einbeziehen	include
Leerseite – kann einbezogen oder weggelassen werden	Blank page – can be included or omitted
Klicken zeigt die Seite unten groß	Click to show the page enlarged below
Unsicherer Vorschlag – gelb, bitte ansehen	Uncertain suggestion – yellow, please check
Trennung hier setzen oder aufheben	Set or remove a split here
Seite {0} · große Vorschau	Page {0} · large preview
Leerseite – wird als Trennblatt erkannt und standardmäßig weggelassen.	Blank page – detected as a separator and omitted by default.
Absender: 	Sender: 
Rechnungsnummer: 	Invoice number: 
Textebene: fehlt – per OCR erkannt	Text layer: missing – recognised by OCR
Textebene: vorhanden	Text layer: present
Trennung vor dieser Seite: 	Split before this page: 
bitte ansehen	please check
mögliche neue Rechnung – bitte ansehen	possible new invoice – please check
Tipp: Klick auf eine Seite zeigt sie hier groß. ✂ zwischen zwei Seiten setzt oder hebt die Trennung auf.	Tip: click a page to show it enlarged here. ✂ between two pages sets or removes the split.
{0} unsichere Stelle(n)	{0} uncertain spot(s)
{0} Leerseite(n) werden weggelassen	{0} blank page(s) will be omitted
Rechnungsanalyse abgebrochen.	Invoice analysis cancelled.
Zielordner für die Rechnungen	Target folder for the invoices
Keine Rechnung erkannt.	No invoice detected.
{0} Rechnung(en) gespeichert in {1}	{0} invoice(s) saved in {1}
Vorderseiten-PDF	Front pages PDF
Seite 1, 3, 5 … in der richtigen Reihenfolge	Page 1, 3, 5 … in the correct order
Rückseiten-PDF	Back pages PDF
Gerade Seiten (2, 4, 6 …) – oft in umgekehrter Reihenfolge eingezogen	Even pages (2, 4, 6 …) – often fed in reverse order
Vorschau	Preview
Ergebnis: Vorderseite → Rückseite → Vorderseite …  ·  {0} Seiten	Result: front → back → front …  ·  {0} pages
Die beiden PDFs bleiben lokal auf diesem Rechner.	Both PDFs stay local on this computer.
Duplex-Scan	Duplex scan
Vorder- und Rückseiten zusammenführen – für Scanner ohne Duplex.	Merge front and back pages – for scanners without duplex.
Zusammenführen	Merge
Screenshot-Modus: Beispieldateien – es wird nichts zusammengeführt.	Screenshot mode: sample files – nothing is merged.
Noch keine Datei gewählt	No file selected yet
PDF hier ablegen oder auswählen	Drop a PDF here or choose one
Datei wählen …	Choose file…
Nur die Vorderseiten bzw. nur die Rückseiten wählen.	Choose only the front pages or only the back pages.
Analysiere {0} …	Analysing {0}…
Texterkennung nicht verfügbar – Seiten ohne Textebene bleiben unverändert.	Text recognition not available – pages without a text layer remain unchanged.
Texterkennung läuft …	Text recognition running…
Texterkennung: Seite {0} von {1} …	Text recognition: page {0} of {1}…
OCR-Textebene ergänzt	OCR text layer added
OCR fehlgeschlagen: {0}	OCR failed: {0}
Komprimiere {0} (Stufe {1}: {2}) …	Compressing {0} (stage {1}: {2})…
Komprimierung fehlgeschlagen: {0}	Compression failed: {0}
Bilder auf {0} dpi	Images at {0} dpi
Rastere {0} ({1} dpi) …	Rasterising {0} ({1} dpi)…
Rastern fehlgeschlagen: {0}	Rasterising failed: {0}
gerastert	rasterised
unverändert	unchanged
Gesamtgrenze: {0} wird weiter komprimiert …	Total limit: {0} is compressed further…
Seite {0} von {1} gelesen …	Page {0} of {1} read…
Die lokale Texterkennung konnte nicht geladen werden. Unter Windows und macOS ist sie eingebaut; unter Linux wird Tesseract benötigt.	Local text recognition could not be loaded. It is built in on Windows and macOS; Linux requires Tesseract.
Leerseite davor	Blank page before
„Seite 1 von {0}“	“Page 1 of {0}”
„Seite {0} von {1}“	“Page {0} of {1}”
gleiche Rechnungsnummer	same invoice number
neue Rechnungsnummer {0}	new invoice number {0}
Rechnungsnummer {0}	invoice number {0}
Überschrift „Rechnung“	heading “Invoice”
Seite davor endet mit Summe	previous page ends with a total
Seite davor ist nicht die letzte	previous page is not the last
anderer Absender (USt-Id/IBAN)	different sender (VAT ID/IBAN)
anderer Briefkopf	different letterhead
Texterkennung fehlgeschlagen	text recognition failed
Rechnung	Invoice
Duplex-Scan …	Duplex scan…
Rechnungen trennen …	Split invoices…
ESt-Belege …	ESt documents…
Rechnungen trennen…	Split invoices…
Duplex-Scan…	Duplex scan…
ESt-Belege…	ESt documents…
Rechnungsstapel in einzelne Rechnungen teilen…	Split an invoice stack into individual invoices…
Vorder- und Rückseiten zusammenführen…	Merge front and back pages…
über {0}	over {0}
1 Leerseite	1 blank page
{0} Leerseiten	{0} blank pages
{0} Seiten · {1} · {2}	{0} pages · {1} · {2}
1 unsichere Stelle	1 uncertain spot
{0} unsichere Stellen	{0} uncertain spots
1 Leerseite wird weggelassen	1 blank page will be omitted
{0} Leerseiten werden weggelassen	{0} blank pages will be omitted
Fertig: 	Done: 
Bilder auf {0}	Images at {0}
Eine Stapel-PDF mit mehreren Rechnungen wählen. Die Datei bleibt lokal.	Choose a stack PDF containing several invoices. The file stays local.
Stapel-PDF wählen …	Choose stack PDF…
Andere Stapel-PDF wählen …	Choose another stack PDF…
Nr. 	No. 
Erkannte Angaben	Recognised details
Personenbezogene Daten filtern	Filter personal data
Vorschau der Seite vor dem Senden an die KI	Page preview before sending to the AI
Die lokale Texterkennung war auf dieser Seite unsicher. Optional kann Mistral OCR die Seite erkennen – die Seite wird vorher lokal geschwärzt und nur diese Abbildung gesendet.	Local text recognition was uncertain on this page. Optionally Mistral OCR can recognise the page – it is redacted locally first and only this image is sent.
Vor dem Senden an die KI werden die markierten Angaben lokal geschwärzt. Beträge und das Geschlecht bleiben sichtbar. Zusätzliche Bereiche kannst du selbst aufziehen.	Before sending to the AI, the marked details are redacted locally. Amounts and gender remain visible. You can draw additional areas yourself.
Mit KI erkennen (Mistral OCR)	Recognise with AI (Mistral OCR)
Zuerst lokale OCR · KI nur als Fallback · Vorschau der geschwärzten Seite	Local OCR first · AI only as fallback · Preview of the redacted page
Geschwärzte Seitenvorschau	Redacted page preview
Nur diese Abbildung wird gesendet · Beträge und Geschlecht bleiben	Only this image is sent · Amounts and gender remain
Vorschau der Seite	Page preview
Geschwärzt und ersetzt · Beträge und Geschlecht bleiben sichtbar	Redacted and replaced · Amounts and gender remain visible
▭  Bereich schwärzen	▭  Redact area
■  Bereich schwärzen (aktiv)	■  Redact area (active)
Im Dokument aufziehen, um weitere Stellen zu schwärzen. Markierte Box anklicken oder in der Liste über × entfernen.	Drag on the document to redact further areas. Click a marked box or remove it from the list via ×.
Lokal geschwärzt – nur die geschwärzte Seite wird gesendet.	Redacted locally – only the redacted page is sent.
Lokal geprüft – Originale verlassen das Gerät nicht.	Checked locally – originals never leave the device.
Mit KI erkennen	Recognise with AI
Geschwärztes Bild senden	Send redacted image
Ich habe die geschwärzte Vorschau geprüft.	I have checked the redacted preview.
FALLBACK	FALLBACK
LOKAL	LOCAL
Lokale Texterkennung unsicher: {0}. KI-OCR ist optional und nur nach deiner Bestätigung.	Local text recognition uncertain: {0}. AI OCR is optional and only after your confirmation.
Manuell markierter Bereich	Manually marked area
Manuell	Manual
Keine Treffer	No matches
{0} von {1} geschwärzt	{0} of {1} redacted
Unleserliche Handschrift bitte selbst prüfen. Sie wird von der lokalen Erkennung oft nicht erfasst und wäre sonst ungeschwärzt.	Please check illegible handwriting yourself. It is often not captured by local recognition and would otherwise remain unredacted.
Achtung: Mindestens eine Stelle wird nicht geschwärzt. Originaldaten würden mitgesendet.	Warning: at least one item is not redacted. Original data would be sent.
Ich bestätige, dass die nicht geschwärzten Stellen mitgesendet werden dürfen.	I confirm that the non-redacted items may be sent.
KI-Texterkennung: Seite {0} …	AI text recognition: page {0} …
Die eingebaute Windows-Texterkennung ist nicht verfügbar. Bitte installiere die Windows-Sprachkomponente „Texterkennung“ oder Tesseract.	The built-in Windows text recognition is not available. Please install the Windows “Text recognition” language component or Tesseract.
Die Texterkennung ist auf diesem System nicht verfügbar. Unter Linux wird Tesseract benötigt; unter Windows und macOS ist sie eingebaut.	Text recognition is not available on this system. Linux requires Tesseract; on Windows and macOS it is built in.
Die Apple-Vision-Texterkennung ist nicht verfügbar (Hilfsprogramm norsavio-vision fehlt).	Apple Vision text recognition is not available (helper norsavio-vision is missing).
Windows PowerShell konnte nicht gestartet werden.	Windows PowerShell could not be started.
Die Windows-Texterkennung hat zu lange gedauert.	Windows text recognition took too long.
Die Windows-Texterkennung ist fehlgeschlagen.	Windows text recognition failed.
Die Apple-Vision-Texterkennung hat zu lange gedauert.	Apple Vision text recognition took too long.
Person	Person
IBAN	IBAN
E-Mail	Email
Adresse	Address
Firma	Company
AHV	AHV
Geburtsdatum	Date of birth
Steuer-ID	Tax ID
USt-ID	VAT ID
Kontonummer	Account number
Versicherungsnr.	Insurance no.
Personalnr.	Personnel no.
Kundennummer	Customer number
Der Mistral-API-Schlüssel fehlt. Bitte trage ihn in den Einstellungen unter „KI-Funktionen“ ein.	The Mistral API key is missing. Please enter it in Settings under “AI features”.
Das geschwärzte Seitenbild ist leer.	The redacted page image is empty.
Die KI-Texterkennung hat zu lange gedauert. Bitte versuche es erneut.	AI text recognition took too long. Please try again.
Mistral AI ist nicht erreichbar. Bitte prüfe die Internetverbindung.	Mistral AI cannot be reached. Please check your internet connection.
Mistral AI hat keine OCR-Seite geliefert.	Mistral AI did not return an OCR page.
Mistral AI hat keine Texterkennung geliefert.	Mistral AI did not return any text recognition.
Die Antwort von Mistral AI konnte nicht gelesen werden.	The response from Mistral AI could not be read.
Trennen	Split
Sortieren	Sort
Starten	Start
Zu prüfen	To review
Konfidenz	Confidence
Grund	Reason
Überspringen	Skip
Keine Belege zur Prüfung.	No documents to review.
Bitte alle Belege prüfen (Ordner wählen oder überspringen).	Please review every document (choose a folder or skip).
Bitte mindestens eine Option wählen (Trennen, Sortieren oder Komprimieren).	Please choose at least one option (split, sort or compress).
Objekte (eine Adresse pro Zeile)	Objects (one address per line)
Schwelle (0.50 – 0.95)	Threshold (0.50 – 0.95)
Fertig. Belege gespeichert.	Done. Documents saved.
Zielordner für die Belege	Target folder for the documents
Deutsch	German
PK-Telvimex	PK-Telvimex
PK-Telvimex …	PK-Telvimex …
Überobligatorium nach dem AVR-Formular (Berechnung ab 2019).	Above-mandatory portion per the AVR form (calculation from 2019).
Rechnet vollständig lokal – der Beitragsnachweis verlässt das Gerät nicht.	Calculated entirely on this computer – the contribution statement never leaves the device.
Kein Beitragsnachweis ausgewählt	No contribution statement selected
Beitragsnachweis wählen …	Choose contribution statement …
Beitragsnachweis	Contribution statement
PDF-Datei	PDF file
Versicherte Person	Insured person
Name	Name
Jahr	Year
Pensionskasse	Pension fund
Zusatzvorsorge	Supplementary pension
Davon obligatorische Beiträge	Of which mandatory contributions
Arbeitnehmer	Employee
Arbeitgeber	Employer
Rentenversicherung	Retirement insurance
Kapitalsparplan	Capital savings plan
Kapitalsparplan Bonus	Capital savings plan bonus
Freiwilliges Sparen	Voluntary savings
Vorsorgeplan PLUS Sparen	Vorsorgeplan PLUS savings
Vorsorgeplan PLUS Risiko	Vorsorgeplan PLUS risk
Beiträge Alterskapital	Contributions to retirement capital
Risikobeitrag	Risk contribution
Überobligatorium	Above-mandatory portion
Erkannten Belegtext anzeigen	Show recognised document text
Zurücksetzen	Reset
Werte kopieren	Copy values
Wird gelesen …	Reading …
Es konnten keine Beträge erkannt werden – bitte manuell eintragen.	No amounts could be recognised – please enter them manually.
{0} Beträge erkannt – bitte gegen den Beleg prüfen.	{0} amounts recognised – please check them against the document.
Datei konnte nicht gelesen werden: {0}	The file could not be read: {0}
Abgebrochen.	Cancelled.
Werte in die Zwischenablage kopiert.	Values copied to the clipboard.
Kopieren nicht möglich – bitte die Werte von Hand übernehmen.	Copying is not possible – please take the values over by hand.
Equatex-Aktien	Equatex shares
Equatex-Aktien …	Equatex shares …
Veräußerungsgewinne und Dividenden für die Anlage KAP – nach der Logik des Web-Werkzeugs, lokal gerechnet.	Capital gains and dividends for the German annex KAP – following the web tool's logic, calculated locally.
Rechnet vollständig lokal – die Belege verlassen das Gerät nicht.	Calculated entirely on this computer – the documents never leave the device.
Keine Belege ausgewählt	No documents selected
{0} Verkaufs-, {1} Dividendenbestätigungen	{0} sale confirmations, {1} dividend confirmations
{0} Verkaufs- und {1} Dividendenbestätigungen ausgewertet.	{0} sale confirmations and {1} dividend confirmations evaluated.
Belege wählen …	Choose documents …
Wechselkurse	Exchange rates
CHF: EUR je CHF (N-Gre)	CHF: EUR per CHF (N-Gre)
USD: USD je EUR (EZB-Jahresdurchschnitt)	USD: USD per EUR (ECB annual average)
Verkaufs- und Dividendenbestätigungen	Sale and dividend confirmations
Belege (PDF, ZIP)	Documents (PDF, ZIP)
Ohne Jahr	Without year
Anlage KAP	Annex KAP
Dividenden	Dividends
Summe	Total
Datum	Date
Kaufjahr	Purchase year
Stück	Units
Erlös EUR	Proceeds EUR
AK EUR	Cost EUR
Gewinn EUR	Gain EUR
AK CHF	Cost CHF
Titel	Security
Brutto CHF	Gross CHF
Steuer CHF	Tax CHF
Netto CHF	Net CHF
Brutto EUR	Gross EUR
anrechenbar	creditable
Gewinn aus Aktienveräußerungen	Gain from share sales
kein Verkaufsdatum lesbar – bitte das Kaufjahr in der Tabelle eintragen.	no sale date readable – please enter the purchase year in the table.
Zeile {0} der Detailtabelle ist widersprüchlich – bitte gegen den Beleg prüfen.	Line {0} of the detail table is inconsistent – please check it against the document.
{0} Zeile(n) gegen die Belegsummen berichtigt.	{0} line(s) corrected against the document totals.
Für einzelne Tranchen fehlt der Jahreskurs – die Beträge sind unvollständig.	For some tranches the annual rate is missing – the amounts are incomplete.
Bitte die Verkaufs- und Dividendenbestätigungen von Equatex oder Computershare wählen – einzelne PDFs, eine Sammel-PDF oder ein ZIP.	Please choose the sale and dividend confirmations from Equatex or Computershare – single PDFs, one combined PDF or a ZIP.
Belege werden gelesen …	Reading documents …
Belege konnten nicht gelesen werden: {0}	The documents could not be read: {0}
ZIP nicht lesbar ({0}).	ZIP not readable ({0}).
Texterkennung nicht möglich ({0}).	Text recognition not possible ({0}).
Beleg {0}/{1}	document {0}/{1}
dieselbe Dividende wie in {0} – übersprungen.	the same dividend as in {0} – skipped.
derselbe Verkauf wie in einem anderen Beleg (Transaktion {0}) – übersprungen.	the same sale as in another document (transaction {0}) – skipped.
Neuanlage	reinvestment
Zeile {0}: {1}	Line {0}: {1}
Ausländische Kapitalerträge	Foreign capital income
In den Zeilen 18 und 19 enthaltene Gewinne aus Aktienveräußerungen	Gains from share sales included in lines 18 and 19
In den Zeilen 18 und 19 enthaltene Verluste aus der Veräußerung von Aktien	Losses from share sales included in lines 18 and 19
Anrechenbare noch nicht angerechnete ausländische Steuern	Creditable foreign taxes not yet offset
Keine Tranchen in der Detailtabelle gefunden.	No tranches found in the detail table.
Die Tranchen ergeben {0} Stück, der Beleg nennt {1}.	The tranches add up to {0} units, the document states {1}.
Die Veräußerungsgewinne der Tranchen ergeben {0}, die Belegsumme ist {1}.	The gains of the tranches add up to {0}, the document total is {1}.
Kein Zahlungsdatum lesbar.	No payment date readable.
Kein Bruttobetrag lesbar.	No gross amount readable.
Stück × Dividende je Stück ergibt {0}, der Beleg nennt brutto {1}.	Units × dividend per unit give {0}, the document states {1} gross.
Brutto − Steuer − Gebühren ergibt {0}, der Beleg nennt netto {1}.	Gross − tax − fees give {0}, the document states {1} net.
Dividenden brutto {0} + Veräußerungsgewinne {1} − Veräußerungsverluste {2}	Gross dividends {0} + gains on sales {1} − losses on sales {2}
{0} Verkauf/Verkäufe, {1} Tranche(n)	{0} sale(s), {1} tranche(s)
Tranchen mit Verlust	Tranches with a loss
Quellensteuer bis 15 % der Bruttodividende aus {0} Beleg(en)	Withholding tax up to 15 % of the gross dividend from {0} document(s)
{0} Datei(en) des letzten Laufs gelöscht.	{0} file(s) of the last run deleted.
Infoblatt für Sekretariat	Information sheet for the secretariat
Infoblatt für Sekretariat …	Information sheet for the secretariat …
Angaben fürs Sekretariat erfassen und das Blatt als PDF drucken.	Record the details for the secretariat and print the sheet as a PDF.
Alles bleibt lokal – das Blatt wird auf diesem Rechner erzeugt.	Everything stays local – the sheet is created on this computer.
Blatt als PDF …	Sheet as PDF …
Infoblatt speichern	Save information sheet
PDF-Dokument	PDF document
Grenzgänger	Cross-border commuter
Versandweg	Delivery method
digitale Belege	digital documents
D-Erklärung	D-declaration
Erstattung / Nachzahlung	Refund / back payment
Getrennte Veranlagung	Separate assessment
Feststellungserklärung	Assessment declaration
ESt-Erstattung / ESt-Nachzahlung	Income tax refund / back payment
Neuer Wechselkurs 2025	New exchange rate 2025
Überobligatorium	Above-mandatory portion
Vorsorgeaufwendungen	Pension expenses
Pauschale Spende	Flat-rate donation
Außergewöhnliche Belastung	Extraordinary burden
Haushaltsnahe Dienstleistungen	Household services
Stundung	Deferral
Abgabe der Steuererklärung	Filing the tax return
5. Vorauszahlung	5th advance payment
Anpassung der Vorauszahlungen	Adjustment of advance payments
USt-Nachzahlung	VAT back payment
Rückerstattung Quellensteuer	Refund of withholding tax
Freistellungsauftrag	Exemption order
Freibetrag Telvimex Connect	Telvimex Connect allowance
Sonstiges	Other
Ordner abholen	Collect folder
Selbstkontrolle	Self-check
Veranlagungsjahr	Assessment year
PDF/A-2b (Archiv)	PDF/A-2b (archive)
""";
        // Later lines with the same German key overwrite earlier ones in _exact, so the last entry
        // in the table wins for exact texts. Template patterns, by contrast, are all kept, and the
        // most specific one that matches is used (see the sort below).
        foreach (var line in raw.Split('\n'))
        {
            // Skips blank lines and section headings. A heading must have # as its very first
            // character; a # later in a line is ordinary text.
            if (line.Length == 0 || line[0] == '#') continue;
            // Splits on the tab between the German and English columns. Any further tab-separated
            // columns are ignored, because only p[0] and p[1] are read.
            var p = line.Split('\t');
            // A line without a tab has no English side and is dropped silently. A line with a tab
            // but an empty English side is kept and maps to an empty string.
            if (p.Length < 2) continue;
            // Turns the two-character sequence backslash-n into a real line break on both sides. A
            // multi-line label such as "…bearbeiten\nRechtsklick: Menü" then matches the actual
            // two-line text shown in the interface.
            var de = p[0].Replace("\\n", "\n"); var en = p[1].Replace("\\n", "\n");
            // Fragment keys lose their ~ and are kept with their exact spacing and punctuation.
            // For example, "~ Seite(n) gerastert" is stored as " Seite(n) gerastert" with a
            // leading space. Fragments are tested first, so a fragment containing {0} is never
            // made a template.
            if (de.StartsWith("~")) _frag.Add((de[1..], en));
            else if (System.Text.RegularExpressions.Regex.IsMatch(de, @"\{\d\}"))
            {
                // Builds an anchored regex from the German text. Worked case: "Seite {0} von {1}"
                // is escaped to "Seite\ \{0}\ von\ \{1}". The "\{" is then turned back into "{" so
                // the digit rule can find "{0}". Each "{n}" becomes a lazy named group, giving
                // "^Seite\ (?<g0>.+?)\ von\ (?<g1>.+?)$". Only single-digit placeholders are
                // recognised, and every placeholder must match at least one character.
                var pat = "^" + System.Text.RegularExpressions.Regex.Replace(
                    System.Text.RegularExpressions.Regex.Escape(de).Replace(@"\{", "{"),
                    @"\{(\d)\}", m => "(?<g" + m.Groups[1].Value + ">.+?)") + "$";
                // Singleline lets a placeholder value span line breaks. CultureInvariant keeps
                // matching independent of the current culture. The English side is stored
                // unchanged as the template whose {n} markers are filled in later.
                _pat.Add((new System.Text.RegularExpressions.Regex(pat,
                    System.Text.RegularExpressions.RegexOptions.Singleline |
                    System.Text.RegularExpressions.RegexOptions.CultureInvariant), en));
            }
            else _exact[de] = en;
        }
        // Longest fragments first, so a long fragment is replaced as a whole before a shorter one
        // that may occur inside it could split it up. OrderByDescending is stable, so fragments of
        // equal length keep their table order.
        _frag = _frag.OrderByDescending(f => f.Item1.Length).ToList();
        // Templates with more fixed text go first, so "{0} Seite(n) gelöscht" is tried before
        // "{0} gelöscht". The sort is stable: equally long templates keep their table order.
        _pat = _pat.OrderByDescending(p => Regex.Unescape(Regex.Replace(p.rx.ToString(), @"\(\?<g\d>\.\+\?\)", "")).Length).ToList();
    }
    /// <summary>
    /// Returns the English text for a complete interface string, or null when nothing applies, so
    /// callers can tell "no translation" from "translated to the same text". Lookup order: exact
    /// entry, then templates (skipped above 600 characters), then fragments. Frag is always the
    /// last resort, so a text matching no whole entry can still be partly translated.
    /// </summary>
    static string? Tr(string s)
    {
        // Empty input and an unbuilt table both yield null. T then falls back to the German
        // argument, and the handlers leave the property as it is.
        if (string.IsNullOrEmpty(s) || !_built) return null;
        // An exact hit wins over everything else. For a string like "Seite 3 von 10" there is no
        // exact key, so the lookup goes on to the templates.
        if (_exact.TryGetValue(s, out var e)) return e;
        // sehr lange Texte nicht mit Platzhaltern abgleichen
        if (s.Length > 600) return Frag(s);
        // Templates are tried with the most fixed text first. Because the pattern is anchored at
        // both ends, only a template that matches the whole text is used. The first one that fits
        // wins.
        foreach (var (rx, tpl) in _pat)
        {
            // Matches the whole string against one anchored pattern. Worked case: "Seite 3 von 10"
            // against "^Seite\ (?<g0>.+?)\ von\ (?<g1>.+?)$" gives g0 = "3" and g1 = "10".
            var m = rx.Match(s);
            // The first template that succeeds ends the search. Because the list is ordered by
            // fixed text length, a more specific template is reached before a shorter one that
            // could also fit.
            if (m.Success)
            {
                // Fills each {n} of the English template with the value captured by group gn.
                // Worked case: "Page {0} of {1}" with g0 = "3" and g1 = "10" becomes "Page 3 of
                // 10". Placeholders may appear in a different order in English, because each is
                // looked up by its number.
                var res = System.Text.RegularExpressions.Regex.Replace(tpl, @"\{(\d)\}", x => {
                    // Reads the capture by the number written in the English placeholder, not by
                    // position. The same value can therefore be used more than once or moved
                    // elsewhere in the sentence.
                    var v = m.Groups["g" + x.Groups[1].Value].Value;
                    // A captured value is translated only when it is itself an exact table key.
                    // Worked case: "{0} geschlossen" with {0} = "Neues Dokument" gives "New
                    // document closed", while a file name is copied unchanged.
                    return _exact.TryGetValue(v, out var ev) ? ev : v; });
                // Captured values that were not exact keys may still carry German pieces. Frag
                // gets one more pass over the filled result, and the result is used as it stands
                // when Frag finds nothing to change.
                return Frag(res) ?? res;
            }
        }
        // No exact entry and no template fit. Frag may still replace known fragments inside the
        // text, or whole lines of a multi-line text, and it returns null when nothing changed.
        return Frag(s);
    }
    // Sicherheitsnetz: deutsche Textstücke innerhalb eines Textes ersetzen
    // (längste zuerst; nur wenn der Text Deutsch oder einen Gedankenstrich enthält).
    static string? Frag(string s)
    {
        // Cheap gate before the fragment loop. Only text with an umlaut, ß, one of the listed
        // German words, or a spaced dash is scanned. Worked case: "Page 3 of 10" fails every test
        // and returns null at once.
        if (!German.IsMatch(s) && !s.Contains(" – ")) return null;
        // Works on a copy so the final comparison with s can tell whether any replacement
        // happened.
        var r = s;
        foreach (var (de, en) in _frag)
            if (r.Contains(de)) r = r.Replace(de, en);
        // mehrzeilige Texte: Zeilen, die als Ganzes in der Tabelle stehen, ersetzen
        if (r.Contains('\n'))
            r = string.Join("\n", r.Split('\n').Select(x => _exact.TryGetValue(x, out var a) ? a : x));
        // Null when the text is unchanged, so callers do not rewrite a property with the same
        // value. A changed text is returned even if only some of it became English.
        return r != s ? r : null;
    }
    /// <summary>
    /// Whole German string to English string. Filled only by Build; where a German key appears more
    /// than once in the table, the later line overwrites the earlier one.
    /// </summary>
    static Dictionary<string, string> _exact = new();
    /// <summary>
    /// Anchored templates paired with their English format text. Build reassigns this list once,
    /// sorted by fixed text length, and Tr reads it in that order.
    /// </summary>
    static List<(Regex rx, string tpl)> _pat = new();
    /// <summary>
    /// German pieces, without their ~, paired with English pieces. Build reassigns the list longest
    /// key first, and Frag replaces them in that order.
    /// </summary>
    static List<(string de, string en)> _frag = new();
    /// <summary>
    /// Heuristic German test used by Frag and the untranslated-text log. It matches any umlaut or
    /// ß, or one of the listed words as a whole word. The test is case-sensitive, so "Seite 3"
    /// matches while "seite 3" and "Die" match only through the other alternatives.
    /// </summary>
    static readonly Regex German = new(@"[äöüÄÖÜß]|\b(der|die|das|und|nicht|Seite|Datei|mit|zum|auf|ein|eine|ist|wird)\b");
}
