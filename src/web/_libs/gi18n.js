// Oberflächentexte der Web-Werkzeuge: deutsch als Quelltext; gi18n(text) liefert den Text der
// eingestellten Sprache (?lang=en), soweit die Tabelle ihn kennt.
var GI18N_EN = {
  "Berechnung Überobligatorium ab 2019": "Calculation of the above-mandatory portion from 2019",
  "Arbeitnehmer": "Employee", "Arbeitgeber": "Employer", "Überobligatorium": "Above-mandatory portion",
  "Summe": "Total", "Dividenden": "Dividends", "Anlage KAP": "Annex KAP"
};
var gi18nLang = (new URLSearchParams(location.search).get("lang") || document.documentElement.lang || "de").slice(0, 2);
function gi18n(text) { return gi18nLang === "en" && GI18N_EN[text] ? GI18N_EN[text] : text; }
document.addEventListener("DOMContentLoaded", function () {
  document.querySelectorAll("[data-i18n]").forEach(function (e) { e.textContent = gi18n(e.textContent.trim()); });
});
