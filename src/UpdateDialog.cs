using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using System;
using System.Threading.Tasks;

namespace Norsavio;

// Der Dialog beim Update: flaches Banner mit Logo, Ist-/Soll-Version und Notizen; die Notizen bleiben lesbar.
// screenshot=true zeigt den Dialog nur kurz an und kehrt zurueck, ohne auf den Nutzer zu warten: dann ist er
// in Aufnahmen zu sehen. Rueckgabe: Entscheidung.
public static class UpdateDialog
{
	/// <summary>
	/// Result of Show: Later also covers closing the dialog normally and the screenshot mode; Quit
	/// only arises in the mandatory state.
	/// </summary>
	public enum Choice { Later, Update, Quit }

	public static async Task<Choice> Show(Window owner, Updater.Info u, string installed, bool startup,
		DateTime checkedAt, bool screenshot = false)
	{
		var win = new Window { Title = "Norsavio – Update", Width = 560, SizeToContent = SizeToContent.Height,
			CanResize = false, ShowInTaskbar = false, WindowStartupLocation = WindowStartupLocation.CenterOwner };

		var hair = new SolidColorBrush(Color.FromArgb(48, 128, 128, 128));

		// Kopf: Logo links, daneben Titel, Versionen und Zeitpunkt der Pruefung.
		var logoBox = new Border { Background = Brushes.White, CornerRadius = new CornerRadius(12),
			Width = 64, Height = 64, VerticalAlignment = VerticalAlignment.Top,
			Child = MainWindow.Logo(60) };
		var txt = new StackPanel { Spacing = 3, VerticalAlignment = VerticalAlignment.Center };
		txt.Children.Add(new TextBlock { Text = "Neue Version verfügbar", FontSize = 20, FontWeight = FontWeight.SemiBold });
		txt.Children.Add(new TextBlock { Text = $"Norsavio {u.Version} ist da. Installiert ist {installed}.",
			FontSize = 13, Opacity = .8 });
		// Only today's checks get the short form; other days show the full date.
		var when = checkedAt.Date == DateTime.Today ? $"heute, {checkedAt:HH:mm}" : checkedAt.ToString("dd.MM.yyyy, HH:mm");
		txt.Children.Add(new TextBlock { Text = (startup ? "Geprüft beim Start · " : "Geprüft · ") + when,
			FontSize = 11.5, Opacity = .55 });
		var headDock = new DockPanel { Margin = new Thickness(24, 18, 24, 0) };
		DockPanel.SetDock(logoBox, Dock.Left); headDock.Children.Add(logoBox);
		txt.Margin = new Thickness(16, 0, 0, 0); headDock.Children.Add(txt);

		// Notizenfeld mit Rahmenlinie: Was ist neu, gruppiert.
		var notes = new StackPanel { Spacing = 4, Margin = new Thickness(16, 12, 16, 14) };
		int grp = 0;
		// Line breaks are normalised so CRLF notes split the same as LF; null notes give one empty
		// line and thus the fallback heading.
		foreach (string raw in (u.Notes ?? "").Replace("\r", "").Split('\n'))
		{
			string l2 = raw.Trim();
			if (l2.Length == 0) continue;
			if (l2.StartsWith("Neu in", StringComparison.OrdinalIgnoreCase) || l2.StartsWith("New in", StringComparison.OrdinalIgnoreCase))
			{
				// Only the first group is at full strength; later groups get a top gap and are
				// dimmed, as are their rows.
				grp++;
				notes.Children.Add(new TextBlock { Text = l2.TrimEnd(':'), FontSize = 14, FontWeight = FontWeight.SemiBold,
					Margin = new Thickness(0, grp > 1 ? 12 : 0, 0, 4), Opacity = grp > 1 ? .75 : 1 });
				continue;
			}
			// Dash and star count as bullets only with a following space, so "-5 %" or "*wichtig"
			// stay plain text.
			bool bullet = l2.StartsWith("•") || l2.StartsWith("- ") || l2.StartsWith("* ");
			// TrimStart removes all leading marker characters, e.g. "- * x" becomes "x".
			string body = bullet ? l2.TrimStart('•', '-', '*').Trim() : l2;
			var prow = new DockPanel { Opacity = grp > 1 ? .55 : .9 };
			if (bullet) { var dot = new TextBlock { Text = "•", FontSize = 13, Width = 16, Margin = new Thickness(2, 0, 0, 0) }; DockPanel.SetDock(dot, Dock.Left); prow.Children.Add(dot); }
			prow.Children.Add(new TextBlock { Text = body, FontSize = 13, TextWrapping = TextWrapping.Wrap });
			notes.Children.Add(prow);
		}
		// With no usable lines the field still shows a heading instead of an empty box.
		if (notes.Children.Count == 0) notes.Children.Add(new TextBlock { Text = $"Neu in {u.Version}", FontSize = 14, FontWeight = FontWeight.SemiBold });
		var feld = new Border { Margin = new Thickness(24, 18, 24, 0), CornerRadius = new CornerRadius(6), BorderThickness = new Thickness(1),
			BorderBrush = hair, Background = new SolidColorBrush(Color.FromArgb(14, 128, 128, 144)),
			Child = new ScrollViewer { MaxHeight = 230, Content = notes, HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled } };

		var foot = new TextBlock { Text = "Norsavio wird dafür kurz beendet und startet danach neu. Ungespeicherte Änderungen werden vorher abgefragt.",
			FontSize = 11.5, Opacity = .6, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(24, 14, 24, 0) };

		// go: der Nutzer hat "Aktualisieren" gewaehlt; quit: er hat im Pflicht-Zustand "Beenden" gewaehlt.
		bool go = false, quit = false;
		// Wurde "Spaeter" fuer diese Version oft genug gewaehlt, ist das Update Pflicht:
		// statt "Spaeter" gibt es nur noch "Beenden", das X-Schliessen wird abgefangen
		// (Beenden / Aktualisieren bleiben), es erscheint ein Hinweis und der Button wird rot.
		int spi = AppSettings.UpdateSpaeterMal(u.Version);
		// The counter is per version and only the non-mandatory Later button raises it, so from
		// the second postponement of the same version on, Later and closing are gone.
		bool pflicht = spi >= 2;
		// IsCancel is off in the mandatory state so Escape does not trigger Beenden.
		var späterBtn = new Button { Content = pflicht ? "Beenden" : "Später", IsCancel = !pflicht, MinWidth = 92,
			HorizontalContentAlignment = HorizontalAlignment.Center, FontSize = 12.5, Padding = new Thickness(10, 4), MinHeight = 28 };
		if (pflicht) späterBtn.Classes.Add("danger");
		// Eigene Regeln fuer die Klasse "danger": Grundzustand am Button, Maus und Klick am ContentPresenter
		// des Templates, damit die Theme-Hintergruende dieser Zustaende ueberschrieben werden.
		if (pflicht)
		{
			// Rottoene: normal #C62828, Maus #D32F2F, Klick #9B1C1C.
			var rotNormal = new SolidColorBrush(Color.Parse("#C62828"));
			var rotHover = new SolidColorBrush(Color.Parse("#D32F2F"));
			var rotPress = new SolidColorBrush(Color.Parse("#9B1C1C"));
			win.Styles.Add(new Avalonia.Styling.Style(x => x.OfType<Button>().Class("danger"))
				{ Setters = { new Setter(TemplatedControl.BackgroundProperty, rotNormal), new Setter(TemplatedControl.ForegroundProperty, Brushes.White),
					new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)) } });
			// The theme paints hover and pressed backgrounds on the template's content presenter,
			// so those states need rules there; a button-level setter alone would be covered.
			win.Styles.Add(new Avalonia.Styling.Style(x => x.OfType<Button>().Class("danger").Class(":pointerover").Template().Name("PART_ContentPresenter"))
				{ Setters = { new Setter(ContentPresenter.BackgroundProperty, rotHover), new Setter(ContentPresenter.ForegroundProperty, Brushes.White) } });
			win.Styles.Add(new Avalonia.Styling.Style(x => x.OfType<Button>().Class("danger").Class(":pressed").Template().Name("PART_ContentPresenter"))
				{ Setters = { new Setter(ContentPresenter.BackgroundProperty, rotPress), new Setter(ContentPresenter.ForegroundProperty, Brushes.White) } });
		}
		var nowBtn = new Button { Content = "Aktualisieren", IsDefault = true, MinWidth = 92,
			HorizontalContentAlignment = HorizontalAlignment.Center, FontSize = 12.5, Padding = new Thickness(10, 4), MinHeight = 28 };
		nowBtn.Classes.Add("accent");
		// Im Pflicht-Zustand das X (Closing) abfangen: Dialog bleibt offen, der Nutzer kann nur noch
		// „Aktualisieren“ oder „Beenden“ waehlen. Beenden und Aktualisieren setzen "quit" bzw. "go" vorher.
		if (pflicht) win.Closing += (s, ev) => { if (!go && !quit) ev.Cancel = true; };
		// In the mandatory state the counter is no longer raised; quit must be set before Close so
		// the Closing handler lets the window go.
		späterBtn.Click += (s, a) => { if (pflicht) quit = true; else AppSettings.UpdateSpaeterErhoehen(u.Version); win.Close(); };
		nowBtn.Click += (s, a) => { go = true; win.Close(); };

		var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, HorizontalAlignment = HorizontalAlignment.Right,
			Margin = new Thickness(24, 16, 24, 20) };
		buttons.Children.Add(späterBtn); buttons.Children.Add(nowBtn);

		// Hinweis, nur im Pflicht-Zustand sichtbar.
		var pflichtHinweis = new TextBlock { Text = $"„Später“ ist für {u.Version} 2-mal gewählt worden – bitte jetzt aktualisieren oder Norsavio beenden.",
			FontSize = 11.5, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(24, 12, 24, 0), IsVisible = pflicht };

		var rootStack = new StackPanel();
		rootStack.Children.Add(headDock);
		rootStack.Children.Add(feld);
		rootStack.Children.Add(foot);
		rootStack.Children.Add(pflichtHinweis);
		rootStack.Children.Add(buttons);
		win.Content = rootStack;
		// Focus on Aktualisieren so Enter updates right away.
		win.Opened += (s, e) => nowBtn.Focus();

		if (screenshot)
		{
			// Not awaited, so the window stays open after returning Later; no counter is raised
			// and nothing is recorded as a choice.
			win.ShowDialog(owner); // bewusst nicht abgewartet: nach kurzer Wartezeit geht es weiter
			await Task.Delay(1500);
			return Choice.Later;
		}
		await win.ShowDialog(owner);
		// quit is checked first; go and quit are never both set since each button closes the
		// window.
		return quit ? Choice.Quit : go ? Choice.Update : Choice.Later;
	}
}
