using System;
using System.Threading;
using System.IO;
using System.Text.Json;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.Platform.Storage;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Data;
using Avalonia.Media;
using Avalonia.Layout;
using Avalonia.Media.Imaging;
using Avalonia.VisualTree;
using Avalonia.Styling;

namespace Norsavio.Core;

/// <summary>
/// Diagnose (nur Windows): schreibt nach %LocalAppData%\Norsavio\hang.log.
/// Zwei Arten von Spuren:
///
/// • Schritt(e): vom UI-Thread aus protokolliert, welcher Schritt gerade
///   läuft.
/// • Hänger: ein eigener Hintergrund-Thread passt auf, ob ein Avalonia-
///   DispatcherTimer noch tickt – also ob das Fenster reagiert.
///   Steht der Takt länger als 5 s, wird das protokolliert, danach etwa
///   alle 15 s erneut, und sobald er wieder antwortet ebenso.
/// </summary>
public static class HangTrace
{
	// Schritte werden auf Windows immer mitgeschrieben (nur eine Zeile je
	// Schritt – kaum messbarer Aufwand), damit immer eine Spur da ist.
	public static void Step(string s)
	{
		// Only Windows builds keep this diagnostic log; other platforms return before touching any
		// state.
		if (!OperatingSystem.IsWindows()) return;

		// These two fields are what the hang detector thread reports as the last step and how long
		// ago it started.
		_last = s;
		_lastAt = Environment.TickCount64;
		Write("Schritt: " + s);
	}

	/// <summary>
	/// This holds the last heartbeat time in milliseconds. It starts at load time so the detector
	/// never sees an age measured from zero.
	/// </summary>
	private static long _beat = Environment.TickCount64;

	private static string _last = "-";

	private static long _lastAt = Environment.TickCount64;

	/// <summary>
	/// This is set to 1 by the first Start call so that later calls return without adding a second
	/// timer or thread.
	/// </summary>
	private static int _started;

	// Write wird vom UI-Thread (Step) *und* vom Hang-Detektor-Thread
	// aufgerufen. Der Lock hält beide auseinander, damit die Rotation
	// keine Datei löscht, in die gerade geschrieben wird.
	private static readonly object _gate = new();

	private static string LogFile => Path.Combine(
		Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
		"Norsavio", "hang.log");

	private static void Write(string s)
	{
		try
		{
			lock (_gate)
			{
				var log = LogFile;
				Directory.CreateDirectory(Path.GetDirectoryName(log)!);

				// simple log rotation - avoid super large log files
				try
				{
					// Once the file passes about 200 KB it is deleted, and the next line begins a
					// new file.
					if (File.Exists(log) && new FileInfo(log).Length > 200_000)
						File.Delete(log);
				}
				catch { /* rotation is best effort */ }

				File.AppendAllText(log, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + s + "\n");
			}
		}
		catch { /* on best effort */ }
	}

	/// <summary>
	/// Starts the heartbeat: a DispatcherTimer on the UI thread stores
	/// a timestamp every 500 ms (Environment.TickCount64).
	/// A background thread checks its age once per second:
	/// - older than 5 s  -> the UI is reported as not responding
	/// - still stuck     -> reported again about every 15 s
	/// - below 2 s again -> the UI is reported as responding again
	/// </summary>
	public static void Start()
	{
		if (!OperatingSystem.IsWindows()) return;
		// Interlocked.Exchange means only one caller ever sees 0, even if Start runs on two
		// threads at once.
		if (Interlocked.Exchange(ref _started, 1) == 1) return;

		// The timer runs on the UI dispatcher, so its ticks stop while the UI thread is blocked.
		// That stalled heartbeat is what the detector measures.
		var beat = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
		beat.Tick += (_, _) => Interlocked.Exchange(ref _beat, Environment.TickCount64);
		beat.Start();

		new Thread(() =>
		{
			bool reported = false;
			while (true)
			{
				Thread.Sleep(1000);
				var dt = Environment.TickCount64 - Interlocked.Read(ref _beat);
				// The 5 s threshold to report and the 2 s threshold to recover are far apart, so a
				// heartbeat near one limit does not flip the state each second.
				if (!reported && dt > 5000)
				{
					reported = true;
					Write($"UI antwortet seit {dt / 1000} s nicht. Letzter Schritt: {_last} (vor {(Environment.TickCount64 - _lastAt) / 1000} s)");
				}
				else if (reported && dt < 2000)
				{
					reported = false;
					Write($"UI antwortet wieder.");
				}
				else if (reported && dt > 5000 && dt % 15000 < 1000) Write($"UI antwortet weiter nicht (seit {dt / 1000} s). Letzter Schritt: {_last}");
			}
		})
		{
			// As a background thread, the endless loop does not keep the process alive on exit.
			IsBackground = true,
			Name = "HangTrace"
		}.Start();
	}
}
