/*
 * Builds a multi-page PDF info sheet for the secretariat from entered field values and a set of
 * checked field ids, driven by the field table Formular. Pdf walks the groups in table order,
 * turns each field into zero or more text lines according to its kind, and feeds them to the
 * private writer EinfachesPdf. The writer keeps the current page and a vertical position as shared
 * state, appends content-stream operators per page, and opens a new page when the next item would
 * cross the bottom margin. Only Fertig turns the collected pages into bytes, so every text call
 * must come before it.
 */
using System.Text;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Norsavio.Core;

/// <summary>
/// Infoblatt für das Sekretariat – als mehrseitiges PDF aus den ausgewählten Feldern;
/// PDF 1.4, Type1-Schriften Helvetica und Helvetica-Bold, WinAnsi-Zeichensatz.
/// </summary>
public static class Infoblatt
{
	/// <summary>
	/// Distinct keeps the order of first appearance, so groups print in the order they first occur
	/// in Formular.
	/// </summary>
	public static IEnumerable<string> Gruppen => Formular.Select(f => f.Gruppe).Distinct();

	/// <summary>
	/// werte maps field ids to entered text and haken holds the ids of checked boxes; a missing key
	/// counts as empty or unchecked, never as an error.
	/// </summary>
	public static byte[] Pdf(IReadOnlyDictionary<string, string> werte, IReadOnlySet<string> haken)
	{
		// A value made only of whitespace is treated like a missing one. Because "vj" is also an
		// ordinary Feld entry, a non-empty year is printed a second time under its own group.
		var vj = werte.TryGetValue("vj", out var v) && v.Trim().Length > 0 ? v.Trim() : "";
		var pdf = new EinfachesPdf();
		pdf.Titel("Infoblatt für Sekretariat");
		// The second argument selects the small 8.5-point style for this subtitle line.
		pdf.Zeile(vj.Length > 0 ? $"Veranlagungsjahr {vj}" : "Veranlagungsjahr nicht angegeben", true);
		pdf.Abstand();
		foreach (var gruppe in Gruppen)
		{
			pdf.Ueberschrift(gruppe);
			foreach (var f in Formular.Where(x => x.Gruppe == gruppe))
			{
				// The null-coalescing guard keeps a stored null value from failing at Trim and
				// turns it into an empty value, which the cases below skip.
				var wert = werte.TryGetValue(f.Id, out var w) ? (w ?? "").Trim() : "";
				var an = haken.Contains(f.Id);
				switch (f.Art)
				{
					// A checkbox always prints, so an unchecked box still shows up as "[ ] Text".
					case Art.Haken:
						pdf.Zeile((an ? "[x] " : "[ ] ") + f.Text);
						break;
					// Both Grenzgänger entries share one label. Only a checked one prints, and its
					// answer comes from the id: "gg-ja" gives "ja" and any other id gives "nein".
					// If both are checked, both lines appear.
					case Art.Grenzgaenger:
						if (an)
							pdf.Zeile("[x] " + f.Text + ": " + (f.Id == "gg-ja" ? "ja" : "nein"));
						break;
					// Selections and plain fields print "Label: value" only when the value is
					// non-empty, so blank fields leave no line at all.
					case Art.Auswahl:
						if (wert.Length > 0) pdf.Zeile($"{f.Text}: {wert}");
						break;
					// Free text goes below its label line as an indented block, one output line
					// per input line.
					case Art.Bereich:
						if (wert.Length > 0) { pdf.Zeile($"{f.Text}:"); pdf.Block(wert); }
						break;
					case Art.Feld:
						if (wert.Length > 0) pdf.Zeile($"{f.Text}: {wert}");
						break;
				}
			}
			pdf.Abstand();
		}
		// The date is formatted with the German culture, for example "Stand: 05.03.2025".
		pdf.Zeile("Stand: " + DateTime.Now.ToString("dd.MM.yyyy", CultureInfo.GetCultureInfo("de-DE")), true);
		return pdf.Fertig();
	}

	// ============================================================
	//  Das auszufüllende Formular
	// ============================================================

	/// <summary>Art eines Formularfelds.</summary>
	public enum Art { Haken, Feld, Bereich, Auswahl, Grenzgaenger }

	/// <summary>Ein Feld des Infoblatts: gehört zum Anlass <c>Gruppe</c> und hat den
	/// Feld-Namen <c>Id</c> (Schlüssel für Wert und Haken). <c>Standard</c> ist der
	/// Vorgabewert; <c>Optionen</c> bilden eine Auswahl.</summary>
	public sealed record Pos(string Gruppe, string Id, Art Art, string Text,
		string? Standard = null, string[]? Optionen = null);

	/// <summary>Die Felder des Infoblatts, nach Anlass gruppiert.</summary>
	public static readonly Pos[] Formular =
	[
		// D-Erklärung
		new("D-Erklärung", "versandweg", Art.Auswahl, "Versandweg", "", ["Papier", "Mail", "TAXO"]),
		new("D-Erklärung", "c-email", Art.Haken, "Erklärung per E-Mail an Mandant"),
		new("D-Erklärung", "c-flix", Art.Haken, "Zustimmung Flixcheck"),
		new("D-Erklärung", "c-taxo", Art.Haken, "TAXO"),
		new("D-Erklärung", "c-dig", Art.Haken, "digitale Belege", "1"),

		// Erstattung / Nachzahlung
		new("Erstattung / Nachzahlung", "vj", Art.Feld, "Veranlagungsjahr", "2025"),
		new("Erstattung / Nachzahlung", "t-est", Art.Haken, "ESt", "1"),
		new("Erstattung / Nachzahlung", "b-est-e", Art.Feld,   "ESt – Erstattung"),
		new("Erstattung / Nachzahlung", "b-est-n", Art.Feld,   "ESt – Nachzahlung"),
		new("Erstattung / Nachzahlung", "t-kst", Art.Haken, "KSt"),
		new("Erstattung / Nachzahlung", "b-kst-e", Art.Feld,   "KSt – Erstattung"),
		new("Erstattung / Nachzahlung", "b-kst-n", Art.Feld,   "KSt – Nachzahlung"),
		new("Erstattung / Nachzahlung", "t-ust", Art.Haken, "USt"),
		new("Erstattung / Nachzahlung", "b-ust-e", Art.Feld,   "USt – Erstattung"),
		new("Erstattung / Nachzahlung", "b-ust-n", Art.Feld,   "USt – Nachzahlung"),
		new("Erstattung / Nachzahlung", "t-gst", Art.Haken, "GewSt"),
		new("Erstattung / Nachzahlung", "b-gst-e", Art.Feld,   "GewSt – Erstattung"),
		new("Erstattung / Nachzahlung", "b-gst-n", Art.Feld,   "GewSt – Nachzahlung"),
		new("Erstattung / Nachzahlung", "gg-ja", Art.Grenzgaenger, "Grenzgänger", "ja"),
		new("Erstattung / Nachzahlung", "gg-nein", Art.Grenzgaenger, "Grenzgänger", "nein"),

		// Getrennte Veranlagung
		new("Getrennte Veranlagung", "c-gv", Art.Haken, "getrennte Veranlagung, da steuerlich günstiger"),
		new("Getrennte Veranlagung", "gv-h-e", Art.Feld, "Ehemann – Erstattung"),
		new("Getrennte Veranlagung", "gv-h-n", Art.Feld, "Ehemann – Nachzahlung"),
		new("Getrennte Veranlagung", "gv-f-e", Art.Feld, "Ehefrau – Erstattung"),
		new("Getrennte Veranlagung", "gv-f-n", Art.Feld, "Ehefrau – Nachzahlung"),

		// Feststellungserklärung
		new("Feststellungserklärung", "c-fe", Art.Haken, "Ergebnis aus der Feststellungserklärung"),
		new("Feststellungserklärung", "fe-count", Art.Feld, "Anzahl Beteiligte"),

		// ESt-Erstattung / ESt-Nachzahlung
		new("ESt-Erstattung / ESt-Nachzahlung", "c-est", Art.Haken, "Erstattung/Nachzahlung begründen"),
		new("ESt-Erstattung / ESt-Nachzahlung", "c-est-typ-e", Art.Haken, "Erstattung"),
		new("ESt-Erstattung / ESt-Nachzahlung", "c-est-typ-n", Art.Haken, "Nachzahlung"),
		new("ESt-Erstattung / ESt-Nachzahlung", "c-est-grund1", Art.Haken, "Grund: gestiegener Arbeitslohn"),
		new("ESt-Erstattung / ESt-Nachzahlung", "c-est-grund2", Art.Haken, "Grund: gestiegener Wechselkurs des Schweizer Franken"),
		new("ESt-Erstattung / ESt-Nachzahlung", "c-est-grund3", Art.Haken, "Grund: eigener"),
		new("ESt-Erstattung / ESt-Nachzahlung", "est-grund3-txt", Art.Feld, "Grund (eigener Text)"),
		new("ESt-Erstattung / ESt-Nachzahlung", "c-est-grund4", Art.Haken, "Grund: eigener (2)"),
		new("ESt-Erstattung / ESt-Nachzahlung", "est-grund4-txt", Art.Feld, "Grund (eigener Text 2)"),
		new("ESt-Erstattung / ESt-Nachzahlung", "c-est-mjv", Art.Haken, "Mehrjahresvergleich beigefügt"),

		// Neuer Wechselkurs 2025
		new("Neuer Wechselkurs 2025", "c-wk25", Art.Haken, "Finanzamt hat den Wechselkurs auf 100 CHF = 106,50 EUR angehoben (nur Grenzgänger)"),

		// Überobligatorium
		new("Überobligatorium", "c-ueob", Art.Haken, "ESt-Nachzahlung wegen Überobligatorium"),
		new("Überobligatorium", "ueob-betrag", Art.Feld, "Überobligatorium in CHF"),
		new("Überobligatorium", "c-ueob-ehe", Art.Haken, "getrennt für Ehemann/Ehefrau"),
		new("Überobligatorium", "ueob-h-betrag", Art.Feld, "Ehemann (€)"),
		new("Überobligatorium", "ueob-f-betrag", Art.Feld, "Ehefrau (€)"),

		// Vorsorgeaufwendungen
		new("Vorsorgeaufwendungen", "c-vsa", Art.Haken, "Auswirkung Vorsorgeaufwendungen ohne Basisabsicherung"),

		// Pauschale Spende
		new("Pauschale Spende", "c-spende", Art.Haken, "pauschale Spende berücksichtigt"),
		new("Pauschale Spende", "c-spende-ehe", Art.Haken, "je Ehegatte"),
		new("Pauschale Spende", "spende-betrag", Art.Feld, "Betrag"),

		// Außergewöhnliche Belastung
		new("Außergewöhnliche Belastung", "c-agb", Art.Haken, "Auswirkung außergewöhnliche Belastung"),
		new("Außergewöhnliche Belastung", "agb-betrag", Art.Feld, "Betrag"),
		new("Außergewöhnliche Belastung", "c-agb-ehe", Art.Haken, "getrennt für Ehemann/Ehefrau"),
		new("Außergewöhnliche Belastung", "c-agb-h", Art.Haken, "Ehemann – Grenze der Auswirkung"),
		new("Außergewöhnliche Belastung", "agb-h-betrag", Art.Feld, "Ehemann – Grenze (€)"),
		new("Außergewöhnliche Belastung", "c-agb-f", Art.Haken, "Ehefrau – Grenze der Auswirkung"),
		new("Außergewöhnliche Belastung", "agb-f-betrag", Art.Feld, "Ehefrau – Grenze (€)"),

		// Haushaltsnahe Dienstleistungen
		new("Haushaltsnahe Dienstleistungen", "c-hhd", Art.Haken, "Nebenkostenabrechnung und Handwerkerrechnungen nachreichen"),

		// Stundung
		new("Stundung", "c-stund", Art.Haken, "Antrag auf Stundung"),
		new("Stundung", "stund-y1", Art.Feld, "Jahr (1)"),
		new("Stundung", "stund-monat", Art.Feld, "Monate"),
		new("Stundung", "stund-q", Art.Feld, "Quartal"),
		new("Stundung", "stund-y2", Art.Feld, "Jahr (2)"),
		new("Stundung", "stund-betrag", Art.Feld, "Betrag"),
		new("Stundung", "c-stund-teilw", Art.Haken, "nur teilweise (in Höhe der berechneten Erstattung)"),

		// Abgabe der Steuererklärung
		new("Abgabe der Steuererklärung", "c-abg", Art.Haken, "spätere Abgabe gewünscht"),
		new("Abgabe der Steuererklärung", "abg-y1", Art.Feld, "Jahr (1)"),
		new("Abgabe der Steuererklärung", "abg-y2", Art.Feld, "Jahr (2)"),
		new("Abgabe der Steuererklärung", "abg-date", Art.Feld, "spätestens zum"),
		new("Abgabe der Steuererklärung", "abg-y3", Art.Feld, "Jahr (3)"),

		// 5. Vorauszahlung
		new("5. Vorauszahlung", "c-vz5", Art.Haken, "mögliche Festsetzung 5. Vorauszahlung"),
		new("5. Vorauszahlung", "vz5-year", Art.Feld, "Jahr"),
		new("5. Vorauszahlung", "vz5-einkommen", Art.Feld, "Einkommen"),

		// Anpassung der Vorauszahlungen
		new("Anpassung der Vorauszahlungen", "c-anp", Art.Haken, "Antrag auf Anpassung der Vorauszahlungen"),
		new("Anpassung der Vorauszahlungen", "c-anp-n", Art.Haken, "wegen Nachzahlung"),
		new("Anpassung der Vorauszahlungen", "anp-n-y1", Art.Feld, "Nachzahlung – Jahr (1)"),
		new("Anpassung der Vorauszahlungen", "anp-n-y2", Art.Feld, "Nachzahlung – Jahr (2)"),
		new("Anpassung der Vorauszahlungen", "c-anp-e", Art.Haken, "wegen Erstattung"),
		new("Anpassung der Vorauszahlungen", "anp-e-y1", Art.Feld, "Erstattung – Jahr (1)"),
		new("Anpassung der Vorauszahlungen", "anp-e-y2", Art.Feld, "Erstattung – Jahr (2)"),
		new("Anpassung der Vorauszahlungen", "anp-e-zeit", Art.Feld, "Zeitraum"),

		// USt-Nachzahlung
		new("USt-Nachzahlung", "c-ust", Art.Haken, "USt-Nachzahlung innerhalb eines Monats"),

		// Rückerstattung Quellensteuer
		new("Rückerstattung Quellensteuer", "c-qst", Art.Haken, "Rückerstattung der schweizerischen Quellensteuer"),
		new("Rückerstattung Quellensteuer", "qst-betrag", Art.Feld, "Betrag in CHF"),

		// Freistellungsauftrag
		new("Freistellungsauftrag", "c-freist", Art.Haken, "Freistellungsauftrag bei der Bank empfehlen"),

		// Freibetrag Telvimex Connect
		new("Freibetrag Telvimex Connect", "c-telvimex", Art.Haken, "Freibetrag Telvimex Connect"),

		// Sonstiges
		new("Sonstiges", "c-sonst", Art.Haken, "Sonstiges"),
		new("Sonstiges", "sonst-text", Art.Bereich, "Sonstiges (Text)"),

		// Ordner abholen
		new("Ordner abholen", "c-ord", Art.Haken, "Ordner / Unterlagen in der Kanzlei abholen"),

		// Selbstkontrolle
		new("Selbstkontrolle", "c-sk-steuerarten", Art.Haken, "Alle Steuerarten erfasst"),
	];

	// Das erzeugte PDF: Helvetica, Zeilenumbruch nach Zeichenzahl, neue Seite nach Platz.
	private sealed class EinfachesPdf
	{
		/// <summary>
		/// The page is 595 by 842 points (A4 portrait) with a 56-point margin on every side used
		/// here. Normal lines advance 14 points and small lines advance 11.
		/// </summary>
		private const double SeiteH = 842, SeiteW = 595, Rand = 56, ZeilenHoehe = 14;

		/// <summary>
		/// Each builder holds the content-stream text of one page; list order is page order in the
		/// output.
		/// </summary>
		private readonly List<StringBuilder> _seiten = [];
		private StringBuilder _aktuell;
		/// <summary>
		/// Baseline of the next item, measured from the page bottom; it starts at 842 − 56 = 786
		/// and decreases as text is added.
		/// </summary>
		private double _y;

		public EinfachesPdf() => _aktuell = NeueSeite();

		/// <summary>
		/// Registers the new page and resets _y to the top. Callers must store the returned builder
		/// in _aktuell so later text lands on this page.
		/// </summary>
		private StringBuilder NeueSeite()
		{
			var s = new StringBuilder();
			_seiten.Add(s);
			_y = SeiteH - Rand;
			return s;
		}

		private void Platz(double hoehe)
		{
			// Breaks the page when the item would end below the bottom margin. For example, with
			// _y = 68, a normal line needs 14, and 68 − 14 = 54 < 56 starts a new page. Items only
			// check their own height, so a title can still be followed by a line on the next page.
			if (_y - hoehe < Rand) _aktuell = NeueSeite();
		}

		public void Titel(string text)
		{
			Platz(28);
			// F2 is the bold font registered in Fertig, and each item is its own BT…ET text object
			// positioned absolutely at the left margin.
			_aktuell.Append($"BT /F2 17 Tf {N(Rand)} {N(_y)} Td ({Esc(text)}) Tj ET\n");
			_y -= 24;
		}

		public void Ueberschrift(string text)
		{
			Platz(22);
			_aktuell.Append($"BT /F2 11 Tf {N(Rand)} {N(_y)} Td ({Esc(text)}) Tj ET\n");
			_y -= 15;
		}

		/// <summary>
		/// Long text is wrapped by character count rather than measured width: 100 characters in
		/// the small style and 92 in the normal one. Each wrapped line checks for space separately,
		/// so a paragraph may split across pages.
		/// </summary>
		public void Zeile(string text, bool klein = false)
		{
			foreach (var zeile in Umbruch(text, klein ? 100 : 92))
			{
				Platz(ZeilenHoehe);
				_aktuell.Append(
					$"BT /F1 {N(klein ? 8.5 : 10)} Tf {N(Rand)} {N(_y)} Td ({Esc(zeile)}) Tj ET\n");
				// Small lines advance 14 − 3 = 11 points, matching their smaller font.
				_y -= klein ? ZeilenHoehe - 3 : ZeilenHoehe;
			}
		}

		/// <summary>Freitext unter einem Feld: zeilenweise eingerückt.</summary>
		public void Block(string text)
		{
			// Only '\n' splits the text. A trailing '\r' from Windows line endings stays in the
			// piece and becomes a space in Esc.
			foreach (var zeile in text.Split('\n'))
				Zeile("    " + zeile);
		}

		/// <summary>
		/// Adds vertical space without a page check; the next Platz call decides whether a break is
		/// needed.
		/// </summary>
		public void Abstand() => _y -= 7;

		private static IEnumerable<string> Umbruch(string text, int max)
		{
			// Short text is returned unchanged, so its runs of spaces are kept. Longer text is
			// rebuilt from single spaces.
			if (text.Length <= max) { yield return text; yield break; }
			var woerter = text.Split(' ');
			var aktuell = "";
			foreach (var w in woerter)
			{
				// Trim drops the leading space while the line is still empty. A word that does not
				// fit starts a new line, so a single word longer than max becomes its own overlong
				// line and is never cut.
				if ((aktuell + " " + w).Trim().Length > max)
				{
					if (aktuell.Length > 0) yield return aktuell;
					aktuell = w;
				}
				else aktuell = (aktuell + " " + w).Trim();
			}
			// Emits the last partly filled line; text made only of spaces yields nothing here.
			if (aktuell.Length > 0) yield return aktuell;
		}

		// Text für PDF-Strings (WinAnsi): Sonderzeichen auf WinAnsi abgebildet,
		// Klammern und Backslash maskiert, nicht Darstellbares wird zu '?'
		private static readonly Dictionary<char, char> WinAnsi = new()
		{
			['€'] = '\x80', ['‚'] = '\x82', ['ƒ'] = '\x83', ['„'] = '\x84', ['…'] = '\x85',
			['†'] = '\x86', ['‡'] = '\x87', ['ˆ'] = '\x88', ['‰'] = '\x89', ['Š'] = '\x8A',
			['‹'] = '\x8B', ['Œ'] = '\x8C', ['Ž'] = '\x8E', ['‘'] = '\x91', ['’'] = '\x92',
			['“'] = '\x93', ['”'] = '\x94', ['•'] = '\x95', ['–'] = '\x96', ['—'] = '\x97',
			['˜'] = '\x98', ['™'] = '\x99', ['š'] = '\x9A', ['›'] = '\x9B', ['œ'] = '\x9C',
			['ž'] = '\x9E', ['Ÿ'] = '\x9F'
		};

		private static string Esc(string s)
		{
			var b = new StringBuilder();
			foreach (var c in s)
			{
				// Characters outside Latin-1 that WinAnsi defines in the 0x80–0x9F range are
				// mapped to those codes, so Latin1 encoding later writes them as single bytes.
				var z = WinAnsi.TryGetValue(c, out var w) ? w : c;
				// Parentheses and backslash are escaped because they delimit and escape PDF
				// literal strings. Line breaks become spaces and anything still above 255 becomes
				// '?', so every character fits in one byte.
				if (z is '(' or ')' or '\\') b.Append('\\').Append(z);
				else if (z is '\n' or '\r') b.Append(' ');
				else if (z < 256) b.Append(z);
				else b.Append('?');
			}
			return b.ToString();
		}

		/// <summary>
		/// Assembles the file. kinder[i] becomes object number i + 1, so the fixed order catalog,
		/// page tree, regular font and bold font gives objects 1 to 4.
		/// </summary>
		public byte[] Fertig()
		{
			var kinder = new List<byte[]>();
			// Objekte: 1 Katalog, 2 Seiten, 3/4 Schriften, danach Paare Seite+Inhalt
			kinder.Add(Ascii("<< /Type /Catalog /Pages 2 0 R >>"));
			var n = _seiten.Count;
			var erstePage = 5;
			// Page objects take odd numbers from 5 and their content streams the following even
			// numbers. For example, two pages give Kids [5 0 R 7 0 R] with contents 6 and 8.
			var ids = string.Join(" ", Enumerable.Range(0, n).Select(i => $"{erstePage + i * 2} 0 R"));
			kinder.Add(Ascii($"<< /Type /Pages /Kids [{ids}] /Count {n} >>"));
			kinder.Add(Ascii("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>"));
			kinder.Add(Ascii("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica-Bold /Encoding /WinAnsiEncoding >>"));
			for (var i = 0; i < n; i++)
			{
				// /Length must count bytes. Because Esc leaves only characters below 256, Latin-1
				// gives one byte per character.
				var inhalt = Latin1(_seiten[i].ToString());
				kinder.Add(Ascii($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {SeiteW} {SeiteH}] " +
					$"/Resources << /Font << /F1 3 0 R /F2 4 0 R >> >> /Contents {erstePage + i * 2 + 1} 0 R >>"));
				var kopf = Ascii($"<< /Length {inhalt.Length} >>\nstream\n");
				// The 10 extra bytes hold "\nendstream", which is exactly 10 ASCII bytes.
				var teil = new byte[kopf.Length + inhalt.Length + 10];
				Buffer.BlockCopy(kopf, 0, teil, 0, kopf.Length);
				Buffer.BlockCopy(inhalt, 0, teil, kopf.Length, inhalt.Length);
				var endet = Ascii("\nendstream");
				Buffer.BlockCopy(endet, 0, teil, kopf.Length + inhalt.Length, endet.Length);
				kinder.Add(teil);
			}

			// data is a byte list, so data.Count at each step is the exact byte offset that the
			// cross-reference table needs.
			var data = new List<byte>();
			data.AddRange(Ascii("%PDF-1.4\n"));
			var offsets = new List<int>();
			for (var i = 0; i < kinder.Count; i++)
			{
				offsets.Add(data.Count);
				data.AddRange(Ascii($"{i + 1} 0 obj\n"));
				data.AddRange(kinder[i]);
				data.AddRange(Ascii("\nendobj\n"));
			}
			// Records where the xref keyword starts; the trailer's startxref must point at this
			// byte offset.
			var xref = data.Count;
			var xrefS = new StringBuilder();
			// Entry 0 is the mandatory free-list head, so the table has kinder.Count + 1 entries.
			xrefS.Append($"xref\n0 {kinder.Count + 1}\n0000000000 65535 f \n");
			// Each entry must be exactly 20 bytes: a 10-digit offset, a 5-digit generation, "n"
			// and a space plus newline.
			foreach (var o in offsets) xrefS.Append(o.ToString("D10")).Append(" 00000 n \n");
			xrefS.Append($"trailer\n<< /Size {kinder.Count + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
			data.AddRange(Ascii(xrefS.ToString()));
			return data.ToArray();
		}

		/// <summary>
		/// The invariant culture forces a dot as the decimal separator, for example 8.5 rather than
		/// "8,5", which would break the content stream under a German culture.
		/// </summary>
		private static string N(double v) => v.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
		private static byte[] Ascii(string s) => Encoding.ASCII.GetBytes(s);
		private static byte[] Latin1(string s) => Encoding.Latin1.GetBytes(s);
	}
}
