/*
 * Mirrors the workspace's game output in a text box. While the page is visible, each arriving
 * batch is appended. While hidden, the page only marks itself stale, and it reloads the whole of
 * Ws.OutputLines the next time it is shown. A clear in the workspace empties the box through
 * OutputCleared. Copy takes the box's text; export prefers the session log file.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using BloodborneLauncher.Core;
using Microsoft.Win32;
using W = Wpf.Ui.Controls.SymbolRegular;

namespace BloodborneLauncher.Views;

/// <summary>
/// What run.py and the game print, as it happens, with copy, export and clear.
/// The text box only takes what arrives while the page is visible; the rest is
/// rebuilt the next time it is.
/// </summary>
public sealed class OutputPage : LauncherPage
{
    private readonly TextBox _output;
    private readonly Wpf.Ui.Controls.ToggleSwitch _follow;
    /// <summary>
    /// Lines in the box, counted from batches. Rebuild and OutputCleared reset it. Once it passes
    /// 5500, the next batch triggers a rebuild instead of an append.
    /// </summary>
    private int _lines;
    /// <summary>
    /// Set when a batch arrives while the page is hidden, so the box no longer matches the
    /// workspace's lines.
    /// </summary>
    private bool _stale;

    public OutputPage() : base("Game output", "What run.py and the game print. Copy or export it when reporting a problem.")
    {
        var bar = new Grid { Margin = new Thickness(0, 18, 0, 8) };
        bar.ColumnDefinitions.Add(new ColumnDefinition());
        bar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        _follow = new Wpf.Ui.Controls.ToggleSwitch { IsChecked = true, Content = "Follow new output", VerticalAlignment = VerticalAlignment.Center };
        bar.Children.Add(_follow);
        var buttons = Row(SmallButton("Copy", W.Copy24, (_, _) => Copy()),
                          SmallButton("Export…", W.Save24, (_, _) => Export()),
                          SmallButton("Clear", W.Delete24, (_, _) => Ws.ClearOutput()));
        Grid.SetColumn(buttons, 1);
        bar.Children.Add(buttons);
        Body.Children.Add(bar);
        SettingToggle(W.ArrowRedo24, "Show this page when the game starts", null, "switch_to_output");

        _output = new TextBox { Height = 520, Margin = new Thickness(0, 4, 0, 0) };
        _output.SetResourceReference(FrameworkElement.StyleProperty, "CodeBox");
        Body.Children.Add(_output);

        Ws.GameOutput += batch =>
        {
            // Text is only pushed into a visible box. The stale flag makes the next show reload
            // everything, so hidden batches are not lost.
            if (!IsVisible) { _stale = true; return; }
            _lines += batch.Count;
            if (_lines > 5500) { Rebuild(); return; }   // rebuild from the workspace's copy to keep the box in step
            _output.AppendText(string.Join("\n", batch) + "\n");
            if (_follow.IsChecked == true) _output.ScrollToEnd();
        };
        Ws.OutputCleared += () => { _output.Clear(); _lines = 0; };
        // Both this handler and OnShown can rebuild. Rebuild clears _stale, so whichever runs
        // second does not rebuild again.
        IsVisibleChanged += (_, _) => { if (IsVisible && _stale) Rebuild(); };
        Rebuild();
    }

    private void Rebuild()
    {
        // The trailing newline keeps the next appended batch on its own line. An empty list gives
        // empty text, not a lone newline.
        _output.Text = Ws.OutputLines.Count > 0 ? string.Join("\n", Ws.OutputLines) + "\n" : "";
        _lines = Ws.OutputLines.Count;
        _stale = false;
        if (_follow.IsChecked == true) _output.ScrollToEnd();
    }

    public override void OnShown()
    {
        if (_stale) Rebuild();
        else if (_follow.IsChecked == true) _output.ScrollToEnd();
    }

    private void Copy()
    {
        if (_output.Text.Length == 0) return;
        Clipboard.SetText(_output.Text);
        Ws.Log("Game output copied.", LogLevel.Good);
    }

    /// <summary>The session's whole log file when there is one, otherwise what the box holds.</summary>
    private void Export()
    {
        var dialog = new SaveFileDialog
        {
            Title = "Export the game output",
            FileName = $"bbport-{DateTime.Now:yyyyMMdd_HHmmss}.log",
            Filter = "Log files|*.log|Text files|*.txt|All files|*.*",
        };
        // A cancelled dialog returns false or null, and only true goes on to write.
        if (dialog.ShowDialog() != true) return;
        try
        {
            if (File.Exists(GameRunner.SessionLog))
            {
                // These share flags let the log be opened even while another handle holds it for
                // writing or deletion.
                using var source = new FileStream(GameRunner.SessionLog, FileMode.Open, FileAccess.Read,
                    FileShare.ReadWrite | FileShare.Delete);
                using var target = File.Create(dialog.FileName);
                source.CopyTo(target);
            }
            else File.WriteAllText(dialog.FileName, _output.Text);
            Ws.Log("Game output saved: " + dialog.FileName, LogLevel.Good);
        }
        catch (Exception exception) { Ws.Log("Could not save the output: " + exception.Message, LogLevel.Bad); }
    }
}
