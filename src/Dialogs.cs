/*
 * Builds modal Avalonia dialogs in code: a text prompt, a multi-field form, a message box and a
 * question with a row of choice buttons. Each public method gets a fixed-width window from Make,
 * fills it with a StackPanel of content plus a right-aligned button row from Buttons, and awaits
 * ShowDialog on the owner. Results live in a local variable that a button's Click handler sets
 * just before closing the window. Closing the window any other way leaves that variable at its
 * start value of null or -1. Ask, AskWith and Confirm all route through Choose.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Norsavio;

/// <summary>Einfache Modal-Dialoge (Texteingabe, Bestätigung). Keine MessageBox-NuGet.</summary>
public static class Dialogs
{
    /// <summary>
    /// The width is fixed and the height follows the content; the window opens centred over its
    /// owner and does not show in the taskbar.
    /// </summary>
    static Window Make(string title, double w) => new()
    {
        Title = title,
        Width = w,
        SizeToContent = SizeToContent.Height,
        CanResize = false,
        WindowStartupLocation = WindowStartupLocation.CenterOwner,
        ShowInTaskbar = false,
    };

    static StackPanel Buttons(params Button[] b)
    {
        var sp = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 16, 0, 0) };
        // Every button gets the same minimum width of 90, so short labels such as "OK" still line
        // up with longer ones.
        foreach (var x in b)
        {
            x.MinWidth = 90;
            x.HorizontalContentAlignment = HorizontalAlignment.Center;   // zentriert unabhängig vom Dialogbreiten-Mindestwert
            sp.Children.Add(x);
        }
        return sp;
    }

    /// <summary>Mehrzeiliger (wenn <paramref name="multiline"/>) Texteingabe-Dialog. <paramref name="password"/> maskiert die Eingabe. null bei Abbruch.
    /// <paramref name="select"/> markiert den Vorgabetext beim Öffnen, damit Tippen ihn ersetzt.</summary>
    public static async Task<string?> Prompt(Window owner, string title, string label, string? initial = null, bool password = false, bool multiline = false, bool select = true)
    {
        var win = Make(title, 440);
        // A PasswordChar of '\0' means no masking. In multiline mode the box accepts Return as a
        // newline, wraps, and is at least 90 high.
        var tb = new TextBox { Text = initial ?? "", PasswordChar = password ? '•' : '\0', AcceptsReturn = multiline, MinHeight = multiline ? 90 : 0, TextWrapping = multiline ? Avalonia.Media.TextWrapping.Wrap : Avalonia.Media.TextWrapping.NoWrap };
        string? result = null;
        // OK is the Enter button only for single-line input, because in a multiline box Enter must
        // insert a line break instead of confirming.
        var ok = new Button { Content = "OK", IsDefault = !multiline }; ok.Classes.Add("accent");
        var cancel = new Button { Content = "Abbrechen", IsCancel = true };
        // The result is set only here, so Cancel, Escape or closing the window returns null. An
        // empty box returns "", not null.
        ok.Click += (_, _) => { result = tb.Text ?? ""; win.Close(); };
        cancel.Click += (_, _) => win.Close();
        win.Content = new StackPanel { Margin = new Thickness(20), Spacing = 8, Children =
        {
            new TextBlock { Text = label, TextWrapping = Avalonia.Media.TextWrapping.Wrap },
            tb,
            Buttons(ok, cancel),
        } };
        // Focus and selection wait for Opened so the box is already in the window when it is
        // focused; with select, typing replaces the default text.
        win.Opened += (_, _) => { tb.Focus(); if (select) tb.SelectAll(); };
        await win.ShowDialog(owner);
        return result;
    }

    /// <summary>Ein Formularfeld: Key, Anzeige-Label, Vorgabewert, (für Dropdowns) Optionen.</summary>
    public record Field(string Key, string Label, string Default = "", FieldKind Kind = FieldKind.Text, params string[] Options);

    public enum FieldKind { Text, Check, Choice }

    /// <summary>Mehrfeld-Formular mit OK/Abbrechen. Liefert ein Dictionary Key→Wert (Checkbox: "1"/"0"), null bei Abbruch.</summary>
    public static async Task<Dictionary<string, string>?> Form(Window owner, string title, string? intro, params IEnumerable<Field> fields)
    {
        var win = Make(title, 460);
        // Each key maps to a closure that reads its control's current value when OK is clicked. A
        // repeated key overwrites the earlier getter, but both controls are still shown.
        var getters = new Dictionary<string, Func<string>>();
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"), RowSpacing = 8, ColumnSpacing = 12 };
        int row = 0;
        Control? first = null;
        foreach (var f in fields)
        {
            grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            Control edit;
            switch (f.Kind)
            {
                case FieldKind.Check:
                    // A checkbox starts checked only when Default is exactly "1". It spans both
                    // columns and carries its own label. The continue skips the separate label,
                    // and it also skips the first-focus assignment, so a checkbox never gets
                    // initial focus.
                    var cb = new CheckBox { Content = f.Label, IsChecked = f.Default == "1" };
                    getters[f.Key] = () => cb.IsChecked == true ? "1" : "0";
                    Grid.SetColumnSpan(cb, 2); Grid.SetRow(cb, row++);
                    grid.Children.Add(cb);
                    continue;
                case FieldKind.Choice:
                    // If Default is not one of Options, nothing is selected and the getter yields
                    // "".
                    var co = new ComboBox { ItemsSource = f.Options, SelectedItem = f.Default, HorizontalAlignment = HorizontalAlignment.Stretch };
                    getters[f.Key] = () => co.SelectedItem as string ?? "";
                    edit = co; break;
                default:
                    var tb = new TextBox { Text = f.Default };
                    getters[f.Key] = () => tb.Text ?? "";
                    edit = tb; break;
            }
            // Only the first text or choice field is remembered; Opened focuses it.
            first ??= edit;
            var lbl = new TextBlock { Text = f.Label, VerticalAlignment = VerticalAlignment.Center, MaxWidth = 200, TextWrapping = Avalonia.Media.TextWrapping.Wrap };
            Grid.SetRow(lbl, row); Grid.SetRow(edit, row); Grid.SetColumn(edit, 1); row++;
            grid.Children.Add(lbl); grid.Children.Add(edit);
        }
        Dictionary<string, string>? result = null;
        var ok = new Button { Content = "OK", IsDefault = true }; ok.Classes.Add("accent");
        var cancel = new Button { Content = "Abbrechen", IsCancel = true };
        // All getters run at this moment, so the dictionary holds the values as they were when OK
        // was clicked.
        ok.Click += (_, _) => { result = getters.ToDictionary(k => k.Key, k => k.Value()); win.Close(); };
        cancel.Click += (_, _) => win.Close();
        var panel = new StackPanel { Margin = new Thickness(20), Spacing = 12 };
        if (!string.IsNullOrEmpty(intro))
            panel.Children.Add(new TextBlock { Text = intro, TextWrapping = Avalonia.Media.TextWrapping.Wrap, Opacity = 0.8 });
        panel.Children.Add(grid);
        panel.Children.Add(Buttons(ok, cancel));
        win.Content = panel;
        win.Opened += (_, _) => first?.Focus();
        await win.ShowDialog(owner);
        return result;
    }

    public static async Task Message(Window owner, string title, string text)
    {
        var win = Make(title, 420);
        // There is no cancel button and no result; closing the window ends the await the same way
        // OK does.
        var ok = new Button { Content = "OK", IsDefault = true }; ok.Classes.Add("accent");
        ok.Click += (_, _) => win.Close();
        win.Content = new StackPanel { Margin = new Thickness(20), Children =
        {
            new TextBlock { Text = text, TextWrapping = Avalonia.Media.TextWrapping.Wrap },
            Buttons(ok),
        } };
        await win.ShowDialog(owner);
    }

    /// <summary>Ja/Nein-Abfrage (Button-Index des Ergebnisses, Enter = erster Button).</summary>
    public static Task<int> Ask(Window owner, string title, string text, params string[] buttons) => AskWith(owner, title, text, 0, buttons);

    /// <summary>Rückgabe: Index des gewählten Buttons.
    /// <paramref name="primary"/> ist der bevorzugte Button (Enter) — gewöhnlich der unschädliche/Bestätigungs-Button, NICHT der erste.
    /// Alle balken/Limit-Dialoge müssen übergeben, welcher der "sichere" ist, sonst ist Enter versehentlich destruktiv.</summary>
    public static Task<int> AskWith(Window owner, string title, string text, int primary, params string[] buttons) =>
        Choose(owner, title, new TextBlock { Text = text, TextWrapping = Avalonia.Media.TextWrapping.Wrap }, primary, buttons);

    /// <summary>Wie <see cref="Ask"/>, aber mit beliebigem Inhalt statt Text: Index des gewählten Buttons, -1 beim Schließen.</summary>
    public static Task<int> Confirm(Window owner, string title, Control content, params string[] buttons) => Choose(owner, title, content, 0, buttons);

    static async Task<int> Choose(Window owner, string title, Control content, int primary, string[] buttons)
    {
        // With more than three buttons the window widens to 720 so the single button row fits.
        var win = Make(title, buttons.Length > 3 ? 720 : 460);
        int res = -1;
        var btns = buttons.Select((b, i) =>
        {
            // Enter triggers the primary button. Escape maps to the last button only when primary
            // is not 0. For example, with ["Löschen","Abbrechen"] and primary 1, "Abbrechen"
            // answers both Enter and Escape. Ask and Confirm pass 0, so no button handles Escape
            // there.
            var x = new Button { Content = b, IsDefault = i == primary, IsCancel = primary != 0 && i == buttons.Length - 1 };
            if (i == primary) x.Classes.Add("accent");
            // Each lambda call captures its own i, so every button reports its own index.
            x.Click += (_, _) => { res = i; win.Close(); };
            return x;
        }).ToArray();
        win.Content = new StackPanel { Margin = new Thickness(20), Children =
        {
            content,
            Buttons(btns),
        } };
        await win.ShowDialog(owner);
        // This is -1 when the window was closed without pressing a button.
        return res;
    }
}
