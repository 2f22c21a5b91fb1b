using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace Norsavio;

/// <summary>Texteingabe mit eigener OK-Beschriftung und einem optionalen Zusatzbereich unter dem Textfeld.</summary>
public static class DialogWin
{
    /// <summary>Eingegebener Text, null bei Abbruch. <paramref name="extra"/> steht zwischen Textfeld und Knöpfen;
    /// der Aufrufer liest seine Einstellungen nach dem Schließen selbst aus.</summary>
    public static async Task<string?> Ask(Window owner, string title, string prompt, string initial = "", string okText = "OK",
        bool multiline = false, Control? extra = null)
    {
        var win = Ui.Win(title, 480);
        var tb = new TextBox { Text = initial, AcceptsReturn = multiline, MinHeight = multiline ? 90 : 0,
            TextWrapping = multiline ? TextWrapping.Wrap : TextWrapping.NoWrap };
        string? result = null;
        // Multiline: Enter makes a line break, so OK must be clicked.
        var ok = new Button { Content = okText, IsDefault = !multiline }; ok.Classes.Add("accent");
        var cancel = new Button { Content = "Abbrechen", IsCancel = true };
        ok.Click += (_, _) => { result = tb.Text ?? ""; win.Close(); };
        cancel.Click += (_, _) => win.Close();
        var panel = new StackPanel { Margin = new Thickness(20), Spacing = 8 };
        panel.Children.Add(new TextBlock { Text = prompt, TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(tb);
        if (extra != null) panel.Children.Add(extra);
        panel.Children.Add(Ui.Buttons(ok, cancel));
        win.Content = panel;
        win.Opened += (_, _) => { tb.Focus(); tb.SelectAll(); };
        await win.ShowDialog(owner);
        return result;
    }
}
