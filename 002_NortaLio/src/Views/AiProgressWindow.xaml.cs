/*
 * Shows a wait window whose text is set by the caller, and cycles a four-frame dot indicator every
 * 450 ms once the window has loaded. The user cannot close it, and only `CloseWindow` lifts that
 * block.
 */
using System;
using System.Windows;
using System.Windows.Threading;

namespace NortaLio.Views;

public partial class AiProgressWindow : Window
{
    private static readonly string[] Frames = ["⏳  ●  ○  ○", "⏳  ○  ●  ○", "⏳  ○  ○  ●", "⏳  ○  ●  ○"];
    private readonly DispatcherTimer _timer;
    private int _tick;
    private bool _allowClose;

    /// <summary>Várakozó ablak; felirata és leírása hívónként cserélhető.</summary>
    public AiProgressWindow(
        string windowTitle = "AI művelet",
        string headerText = "🤖 AI művelet folyamatban...",
        string subtitleText = "Kérem, várjon amíg a rendszer elvégzi a feldolgozást.",
        string descriptionText = "Az AI válasz generálása folyamatban van.",
        string hintText = "Ez a lépés akár 1 percig is tarthat – kérem, várjon.")
    {
        InitializeComponent();
        Title = windowTitle;
        TxtHeader.Text = headerText;
        TxtSubtitle.Text = subtitleText;
        TxtDescription.Text = descriptionText;
        TxtHint.Text = hintText;

        _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(450) };
        // `_tick` grows without bound, and the modulo picks the frame, so tick 5 shows frame 1.
        _timer.Tick += (_, _) => TxtDots.Text = Frames[_tick++ % Frames.Length];
        Loaded += (_, _) => _timer.Start();
        // Cancels every close, including from the title bar, until `_allowClose` is set.
        Closing += (_, e) => { if (!_allowClose) e.Cancel = true; };
    }

    /// <summary>Csak a program zárhatja be – a felhasználó nem zárhatja idő előtt.</summary>
    public void CloseWindow()
    {
        // The flag must be set before `Close()`, or the `Closing` handler would cancel the close.
        _allowClose = true;
        _timer.Stop();
        Close();
    }
}
