/*
 * Shows earned trophies as toasts, one at a time, through a static queue shared by all instances.
 * Announce queues a trophy and starts Next only when no toast is up. Next plays the chime if the
 * settings allow it, then opens a window. That window sets its Win32 styles and a topmost timer
 * once its handle exists, then places and animates itself on Loaded. When its fade-out completes,
 * it closes and calls Next again, so the queue drains one toast after another.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using BloodborneLauncher.Core;
using Wpf.Ui.Controls;

using Color = System.Windows.Media.Color;

namespace BloodborneLauncher.Views;

/// <summary>
/// The trophy notification: a small panel with a trophy key, the trophy's name
/// beside a medal in the grade's colour, and a line of text below it.
/// Toasts queue rather than stack.
///
/// The window is transparent to the mouse, never activated, and raised topmost
/// on a timer, so it floats above the game without ever taking focus from it.
/// </summary>
public sealed class TrophyToast : Window
{
  /// <summary>
  /// Set by Next while a toast is on screen and cleared only when Next finds the queue empty;
  /// Announce reads it to avoid opening a second toast alongside the first.
  /// </summary>
  static bool Showing;
  static readonly Queue<Trophy> Pending = new();
  static readonly IntPtr HWND_TOPMOST = new(-1);

  /// <summary>
  /// Transparent lets clicks pass through to the window beneath, no-activate keeps focus where it
  /// is, and tool-window keeps the toast out of the taskbar and Alt+Tab.
  /// </summary>
  const int GWL_EXSTYLE = -20, WS_EX_TRANSPARENT = 0x20, WS_EX_TOOLWINDOW = 0x80,
    WS_EX_LAYERED = 0x80000, WS_EX_NOACTIVATE = 0x08000000;
  /// <summary>
  /// The SWP flags let the timer re-assert z-order while keeping the window's position and size and
  /// without activating it.
  /// </summary>
  const uint MONITOR_DEFAULTTOPRIMARY = 1, MONITOR_DEFAULTTONEAREST = 2, SWP_NOSIZE = 1, SWP_NOMOVE = 2,
    SWP_NOACTIVATE = 0x10, SWP_SHOWWINDOW = 0x40;

  [DllImport("user32.dll")]
  static extern bool SetWindowPos(IntPtr window, IntPtr after, int x, int y, int cx, int cy, uint flags);

  [DllImport("user32.dll")]
  static extern int GetWindowLong(IntPtr window, int index);

  [DllImport("user32.dll")]
  static extern int SetWindowLong(IntPtr window, int index, int value);

  [DllImport("user32.dll")]
  static extern IntPtr MonitorFromWindow(IntPtr window, uint flags);

  [DllImport("user32.dll")]
  static extern IntPtr MonitorFromPoint(Point32 point, uint flags);

  readonly string Corner;
  readonly TranslateTransform Slide = new TranslateTransform();

  /// <summary>
  /// Any grade other than Platinum, Gold or Silver gets the final colour.
  /// </summary>
  public static Color GradeColor(Grade grade) => grade switch
  {
    Grade.Platinum => Color.FromRgb(0xB9, 0xD3, 0xEE),
    Grade.Gold => Color.FromRgb(0xE3, 0xB3, 0x41),
    Grade.Silver => Color.FromRgb(0xC4, 0xC8, 0xD0),
    _ => Color.FromRgb(0xC8, 0x84, 0x4B)
  };

  /// <summary>
  /// If a toast is already showing, this only queues; the showing toast's fade-out calls Next,
  /// which picks the trophy up later.
  /// </summary>
  public static void Announce(Trophy trophy)
  {
    Pending.Enqueue(trophy);
    if (!Showing)
      Next();
  }

  static void Next()
  {
    // Clearing Showing here is what lets the next Announce start a fresh toast.
    if (Pending.Count == 0)
    {
      Showing = false;
      return;
    }

    Showing = true;
    var trophy = Pending.Dequeue();
    // Settings are read per toast, so a change applies to trophies still queued. Chime clamps the
    // volume to 0-100 and falls back to the synthesised tone when the file name is empty or the
    // file is missing.
    var settings = Workspace.Current.Settings;
    // The chime comes first, then the toast.
    if (settings.Bool("trophy_sound"))
      Chime.Play(settings.Int("trophy_volume"), settings.Str("trophy_sound_file"));
    new TrophyToast(trophy, settings.Str("trophy_position")).Show();
  }

  TrophyToast(Trophy trophy, string corner)
  {
    Corner = corner;

    // Display formatting, fixed hinting and layout rounding keep the small text snapped to pixels.
    TextOptions.SetTextFormattingMode(this, TextFormattingMode.Display);
    TextOptions.SetTextHintingMode(this, TextHintingMode.Fixed);
    UseLayoutRounding = true;

    WindowStyle = WindowStyle.None;
    // WPF only accepts AllowsTransparency with WindowStyle None, and both must be set before Show.
    AllowsTransparency = true;
    Background = Brushes.Transparent;
    Topmost = true;
    ShowActivated = false;
    ShowInTaskbar = false;
    ResizeMode = ResizeMode.NoResize;
    // Sizing to content gives ActualWidth and ActualHeight real values by Loaded, which Place
    // needs.
    SizeToContent = SizeToContent.WidthAndHeight;
    Focusable = false;
    IsHitTestVisible = false;

    var gradeColor = GradeColor(trophy.Grade);
    var family = new FontFamily("Segoe UI");

    // The trophy key on the left of the panel.
    var key = new System.Windows.Controls.Border
    {
      Width = 46, Height = 46, CornerRadius = new CornerRadius(2),
      Background = new LinearGradientBrush(Color.FromRgb(0x5A, 0x5D, 0x62), Color.FromRgb(0x33, 0x35, 0x39), 90),
      BorderBrush = new SolidColorBrush(Color.FromArgb(0x50, 0xFF, 0xFF, 0xFF)), BorderThickness = new Thickness(1),
      Child = new SymbolIcon { Symbol = SymbolRegular.Trophy24, Filled = true, FontSize = 24, Foreground = new SolidColorBrush(Color.FromRgb(0xF2, 0xF2, 0xF2)) },
      VerticalAlignment = System.Windows.VerticalAlignment.Center
    };

    var medal = new SymbolIcon
    { Symbol = SymbolRegular.Trophy24, Filled = true, FontSize = 15, Foreground = new SolidColorBrush(gradeColor), Margin = new Thickness(0, 1, 7, 0), VerticalAlignment = System.Windows.VerticalAlignment.Center };
    var name = new System.Windows.Controls.TextBlock { Text = trophy.Name, FontFamily = family, FontSize = 17, Foreground = new SolidColorBrush(Color.FromRgb(0xF4, 0xF4, 0xF4)), TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 330, VerticalAlignment = System.Windows.VerticalAlignment.Center };
    var title = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
    title.Children.Add(medal);
    title.Children.Add(name);

    var earned = new System.Windows.Controls.TextBlock { Text = "You have earned a trophy!", FontFamily = family, FontSize = 13.5, Foreground = new SolidColorBrush(Color.FromRgb(0xC9, 0xCB, 0xCF)), Margin = new Thickness(0, 2, 0, 0) };

    var body = new System.Windows.Controls.StackPanel { Margin = new Thickness(14, 0, 0, 0), VerticalAlignment = System.Windows.VerticalAlignment.Center };
    body.Children.Add(title);
    body.Children.Add(earned);

    var row = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
    row.Children.Add(key);
    row.Children.Add(body);

    var panelBrush = new LinearGradientBrush
    {
      StartPoint = new System.Windows.Point(0, 0),
      EndPoint = new System.Windows.Point(0, 1),
      GradientStops =
      {
        new GradientStop(Color.FromArgb(0xEE, 0x4A, 0x4D, 0x52), 0.0),
        new GradientStop(Color.FromArgb(0xEE, 0x2C, 0x2E, 0x32), 0.45),
        new GradientStop(Color.FromArgb(0xF2, 0x1C, 0x1D, 0x20), 1.0)
      }
    };
    // The 18-unit margin leaves room inside the window for the drop shadow. The Slide transform is
    // what Animate moves.
    var chrome = new System.Windows.Controls.Border
    {
      Margin = new Thickness(18), Padding = new Thickness(9, 9, 26, 9), CornerRadius = new CornerRadius(3),
      Background = panelBrush, BorderBrush = new SolidColorBrush(Color.FromArgb(0x66, 0xC8, 0xCC, 0xD2)), BorderThickness = new Thickness(1),
      Effect = new DropShadowEffect { BlurRadius = 14, ShadowDepth = 2, Opacity = 0.6 },
      Child = row, MinWidth = 380,
      RenderTransform = Slide
    };

    Content = chrome;
    // Starts invisible so the window does not flash before the fade-in.
    Opacity = 0;
    // SourceInitialized is the first point at which the window handle exists; the extra styles are
    // OR-ed onto whatever is already set.
    SourceInitialized += (_, _) =>
    {
      var handle = new System.Windows.Interop.WindowInteropHelper(this).Handle;
      SetWindowLong(handle, GWL_EXSTYLE,
        GetWindowLong(handle, GWL_EXSTYLE) | WS_EX_TRANSPARENT | WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW | WS_EX_LAYERED);
      var raise = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
      raise.Tick += (_, _) => SetWindowPos(handle, HWND_TOPMOST, 0, 0, 0, 0, SWP_NOMOVE | SWP_NOSIZE | SWP_NOACTIVATE | SWP_SHOWWINDOW);
      raise.Start();
      // Stops the 200 ms raise loop so it does not outlive the window.
      Closed += (_, _) => raise.Stop();
    };

    Loaded += (_, _) =>
    {
      Place();
      Animate();
    };
  }

  Rect Area()
  {
    var window = IntPtr.Zero;
    // If several processes carry this name, the last one with a main window wins. Each Process
    // object is disposed as it is visited.
    foreach (System.Diagnostics.Process process in System.Diagnostics.Process.GetProcessesByName("bb-probe"))
    {
      if (process.MainWindowHandle != IntPtr.Zero)
        window = process.MainWindowHandle;
      process.Dispose();
    }

    // With no such window, the monitor containing point (0,0) is used, with the primary monitor as
    // the fallback.
    var monitor = window == IntPtr.Zero ? MonitorFromPoint(default, MONITOR_DEFAULTTOPRIMARY) : MonitorFromWindow(window, MONITOR_DEFAULTTONEAREST);
    var info = new WindowsMonitors.MonitorInfo { Size = Marshal.SizeOf<WindowsMonitors.MonitorInfo>() };
    // If the monitor query fails, the primary work area that WPF reports is used instead.
    if (!WindowsMonitors.GetMonitorInfo(monitor, ref info))
      return SystemParameters.WorkArea;

    // Device pixels back to DIPs.
    var source = PresentationSource.FromVisual(this);
    // These factors turn device pixels into DIPs. At 150% scaling, for example, M11 is 1/1.5, so a
    // monitor 1920 pixels wide becomes 1280 units.
    var dx = source?.CompositionTarget?.TransformFromDevice.M11 ?? 1;
    var dy = source?.CompositionTarget?.TransformFromDevice.M22 ?? 1;
    var bounds = info.Monitor;
    return new Rect(
      bounds.Left * dx, bounds.Top * dy,
      (bounds.Right - bounds.Left) * dx, (bounds.Bottom - bounds.Top) * dy);
  }

  void Place()
  {
    var area = Area();
    // Only the "right" suffix and the "bottom" prefix are checked, so any other string lands
    // top-left. For "bottom-right", Left is area.Right minus the width minus 12.
    var right = Corner.EndsWith("right");
    var bottom = Corner.StartsWith("bottom");
    Left = right ? area.Right - ActualWidth - 12 : area.Left + 12;
    Top = bottom ? area.Bottom - ActualHeight - 12 : area.Top + 12;
  }

  void Animate()
  {
    // The toast slides in from its own edge.
    var offset = Corner.EndsWith("right") ? 60 : -60;
    var ease = new CubicEase { EasingMode = EasingMode.EaseOut };

    BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(260)));
    Slide.BeginAnimation(TranslateTransform.XProperty,
      new DoubleAnimation(offset, 0, TimeSpan.FromMilliseconds(320)) { EasingFunction = ease });

    // The hold timer starts together with the fade-in, so the fade-out begins 5.5 s after Loaded.
    // Stopping it on the first tick keeps the fade from repeating.
    var hold = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5.5) };
    hold.Tick += (_, _) =>
    {
      hold.Stop();
      var fade = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(380));
      // Next runs only after the fade has finished, so two toasts never share the screen.
      fade.Completed += (_, _) =>
      {
        Close();
        Next();
      };
      BeginAnimation(OpacityProperty, fade);
    };
    hold.Start();
  }

  /// <summary>
  /// Sequential layout of two ints matches the Win32 POINT that MonitorFromPoint takes by value.
  /// </summary>
  [StructLayout(LayoutKind.Sequential)]
  struct Point32
  {
    public int X, Y;
  }
}
