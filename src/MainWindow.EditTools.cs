/*
 * Opens the batch window with no preset input, and opens the settings dialog, then applies the AI
 * settings again after it closes.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using System;
using Core = Norsavio.Core;
namespace Norsavio;

public partial class MainWindow
{
    async void Batch_Click(object? s, RoutedEventArgs e) => await BatchWindow.Show(this, null, false);

    // ---- Einstellungen ----

    async void Settings_Click(object? s, RoutedEventArgs e)
    {
        await SettingsDialog.Show(this, false, Auth.MkSession.IsPro);
        ApplyAiSettings();
    }
}
