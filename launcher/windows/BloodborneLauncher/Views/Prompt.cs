/*
 * Builds a frameless, animated modal dialog in code and offers four static entry points that
 * differ only in how they read the result: text box contents, a yes/no answer, a chosen button
 * index, or nothing. The constructor stacks a title, an optional scrollable message, one text box
 * per field and a button row. It then either lays a scrim exactly over a visible main window or
 * centers a draggable card on screen. Clicks and Escape set DialogResult, which closes the window
 * and returns from ShowDialog, after which callers read _boxes or _chosen from the closed
 * instance. When SnapshotPath is set and an owner exists, the dialog renders itself over the owner
 * to a PNG and shuts the application down.
 */
namespace BloodborneLauncher.Views;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Effects;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Wpf.Ui.Controls;

/// <summary>Frameless modal dialog; results are plain string arrays.</summary>
public sealed class Prompt : Window
{
    /// <summary>
    /// When non-null, every dialog opens without activation, and dialogs with an owner write a
    /// composite image to this path and then end the application.
    /// </summary>
    internal static string? SnapshotPath;
    /// <summary>
    /// Value is the initial text; Multiline lets Return insert newlines and keeps the box between
    /// 70 and 160 pixels tall.
    /// </summary>
    public sealed record Field(string Label, string Value = "", string Placeholder = "", bool Multiline = false);

    /// <summary>
    /// Boxes are added in field order, so Ask returns texts at the same indexes as its fields.
    /// </summary>
    private readonly List<Wpf.Ui.Controls.TextBox> _boxes = new();
    /// <summary>
    /// Stays -1 unless a choice button is clicked, so Choose returns -1 when the dialog is
    /// dismissed with Escape.
    /// </summary>
    private int _chosen = -1;

    private Prompt(string title, string message, IReadOnlyList<Field> fields,
        string ok, bool showCancel, string[]? choices = null)
    {
        // Only a loaded, non-minimized main window becomes the owner; otherwise the dialog is
        // centered on screen instead of covering a window.
        var owner = Application.Current.MainWindow is { IsLoaded: true, WindowState: not WindowState.Minimized } main ? main : null;
        Owner = owner;
        TextOptions.SetTextFormattingMode(this, TextFormattingMode.Display);
        TextOptions.SetTextHintingMode(this, TextHintingMode.Fixed);
        UseLayoutRounding = true;
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        // Transparency lets the rounded card and its shadow float with no frame; WPF accepts it
        // only because WindowStyle is already None.
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ShowInTaskbar = false;

        var stack = new StackPanel();
        stack.Children.Add(LauncherPage.Text(title, "PageTitle"));
        if (!string.IsNullOrEmpty(message))
        {
            var msg = LauncherPage.Text(message, "Muted");
            msg.FontSize = 13;
            msg.Margin = new Thickness(0, 8, 0, 4);
            msg.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "TextFillColorSecondaryBrush");
            // The 300-pixel cap keeps the buttons reachable under a long message.
            stack.Children.Add(new ScrollViewer
            {
                Content = msg,
                MaxHeight = 300,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
            });
        }
        foreach (var field in fields)
        {
            var label = LauncherPage.Text(field.Label, "StatLabel");
            label.Margin = new Thickness(0, 12, 0, 4);
            stack.Children.Add(label);
            Wpf.Ui.Controls.TextBox box;
            _boxes.Add(box = new Wpf.Ui.Controls.TextBox
            {
                Text = field.Value,
                PlaceholderText = field.Placeholder,
                PlaceholderEnabled = true,
                AcceptsReturn = field.Multiline,
                TextWrapping = field.Multiline ? TextWrapping.Wrap : TextWrapping.NoWrap,
                MinHeight = field.Multiline ? 70 : 0,
                MaxHeight = field.Multiline ? 160 : double.PositiveInfinity,
                VerticalScrollBarVisibility = field.Multiline ? ScrollBarVisibility.Auto : ScrollBarVisibility.Hidden
            });
            stack.Children.Add(box);
        }

        // A one-row UniformGrid gives every button the same width.
        var buttons = new UniformGrid { Rows = 1, Margin = new Thickness(0, 22, 0, 0), HorizontalAlignment = HorizontalAlignment.Right };
        if (choices != null)
        {
            buttons.HorizontalAlignment = HorizontalAlignment.Stretch;
            for (int i = 0; i < choices.Length; i++)
            {
                // The loop variable is copied so each click handler captures its own index rather
                // than the final value of i.
                int index = i;
                // The last choice is primary and default, so Enter picks it; with choices Skip,
                // Retry, Delete, Delete is highlighted and Enter makes Choose return 2.
                bool accent = i == choices.Length - 1;
                var button = new Wpf.Ui.Controls.Button
                {
                    Content = choices[i],
                    Margin = new Thickness(0, 0, accent ? 0 : 8, 0),
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    Appearance = accent ? ControlAppearance.Primary : ControlAppearance.Secondary,
                    IsDefault = accent
                };
                // Setting DialogResult on a modal window closes it and makes ShowDialog return
                // true.
                button.Click += (_, _) => { _chosen = index; DialogResult = true; };
                buttons.Children.Add(button);
            }
        }
        else
        {
            // Tell passes false here, leaving a single OK button.
            if (showCancel)
            {
                var cancel = new Wpf.Ui.Controls.Button { Content = "Cancel", Margin = new Thickness(0, 0, 8, 0), IsCancel = true, MinWidth = 110, HorizontalAlignment = HorizontalAlignment.Stretch };
                cancel.Click += (_, _) => DialogResult = false;
                buttons.Children.Add(cancel);
            }
            var okButton = new Wpf.Ui.Controls.Button { Content = ok, Appearance = ControlAppearance.Primary, IsDefault = true, MinWidth = 110, HorizontalAlignment = HorizontalAlignment.Stretch };
            okButton.Click += (_, _) => DialogResult = true;
            buttons.Children.Add(okButton);
        }
        stack.Children.Add(buttons);

        var card = new Border
        {
            Width = 440,
            Padding = new Thickness(24, 20, 24, 20),
            CornerRadius = new CornerRadius(16),
            BorderThickness = new Thickness(1),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Child = stack,
            Effect = new DropShadowEffect { BlurRadius = 40, ShadowDepth = 8, Direction = 270, Opacity = 0.55, Color = Colors.Black },
            RenderTransformOrigin = new Point(0.5, 0.5),
            RenderTransform = new ScaleTransform(0.96, 0.96)
        };
        card.SetResourceReference(Border.BackgroundProperty, "DialogBackgroundBrush");
        card.SetResourceReference(Border.BorderBrushProperty, "DialogStrokeBrush");
        SetResourceReference(Control.ForegroundProperty, "TextFillColorPrimaryBrush");

        if (owner != null)
        {
            // Cover the parent exactly and center the card inside.
            WindowStartupLocation = WindowStartupLocation.Manual;
            var scrim = new Border { CornerRadius = new CornerRadius(8) };
            scrim.Child = card;
            scrim.SetResourceReference(Border.BackgroundProperty, "DialogScrimBrush");
            Content = scrim;
            CoverOwner(owner);
        }
        else
        {
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            SizeToContent = SizeToContent.WidthAndHeight;
            card.Margin = new Thickness(24);
            // Dragging starts only when the press lands on the card's own surface, so clicks on
            // buttons and text boxes are left alone.
            card.MouseLeftButtonDown += (_, e) => { if (e.OriginalSource is Border or StackPanel) DragMove(); };
            Content = card;
        }
        // The window starts invisible; on load it fades in over 140 ms while the card scales from
        // 0.96 to 1.
        Opacity = 0;
        if (SnapshotPath != null)
            ShowActivated = false;
        Loaded += (_, _) =>
        {
            // Snapshots need an owner, because they render the owner's content under the dialog.
            if (SnapshotPath != null && owner != null)
                Snapshot(owner, card);
            var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
            var t = TimeSpan.FromMilliseconds(140);
            BeginAnimation(OpacityProperty, new DoubleAnimation(1, t) { EasingFunction = ease });
            var scale = (ScaleTransform)card.RenderTransform;
            scale.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation(1, t) { EasingFunction = ease });
            scale.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation(1, t) { EasingFunction = ease });
            // Selecting the first box's text means typing replaces its default value.
            if (_boxes.Count > 0) { _boxes[0].Focus(); _boxes[0].SelectAll(); }
        };
        // Escape cancels in every mode, including choice dialogs, which have no IsCancel button.
        PreviewKeyDown += (_, e) => { if (e.Key == Key.Escape) DialogResult = false; };
    }
    private void Snapshot(Window owner, Border card)
    {
        // The 500 ms delay gives the 140 ms entrance animation time to finish before rendering.
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            // Sizes are truncated to whole units and rendered at 96 DPI, so the image uses
            // device-independent dimensions.
            int w = (int)owner.ActualWidth, h = (int)owner.ActualHeight;
            var bitmap = new System.Windows.Media.Imaging.RenderTargetBitmap(w, h, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
            // The owner is drawn first, then a rectangle filled with a VisualBrush of the dialog's
            // content is stretched over the same w by h area, which composites the scrim and card
            // on top.
            bitmap.Render((Visual)owner.Content);
            var overlay = new DrawingVisual();
            using (var dc = overlay.RenderOpen())
                dc.DrawRectangle(new VisualBrush((Visual)Content), null, new Rect(0, 0, w, h));
            bitmap.Render(overlay);
            var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
            encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bitmap));
            using (var stream = File.Create(SnapshotPath!))
                encoder.Save(stream);
            // Closing the dialog first lets ShowDialog return false before the application shuts
            // down.
            DialogResult = false;
            Application.Current.Shutdown();
        };
        timer.Start();
    }

    /// <summary>Places and sizes the dialog over the owner's client area.</summary>
    private void CoverOwner(Window owner)
    {
        // PointToScreen gives device pixels; the inverse composition transform converts them to
        // the units Left and Top expect, falling back to identity without a presentation source.
        var matrix = PresentationSource.FromVisual(owner)?.CompositionTarget?.TransformFromDevice ?? Matrix.Identity;
        var point = matrix.Transform(owner.PointToScreen(new Point(0, 0)));
        Left = point.X;
        Top = point.Y;
        Width = owner.ActualWidth;
        Height = owner.ActualHeight;
    }

    /// <summary>
    /// Returns null on Cancel or Escape, otherwise one string per field.
    /// </summary>
    public static string[]? Ask(string title, string message, params Field[] fields)
    {
        var dialog = new Prompt(title, message, fields, "OK", true);
        return dialog.ShowDialog() == true ? dialog._boxes.Select(b => b.Text).ToArray() : null;
    }
    public static bool Confirm(string title, string message, string ok)
        => new Prompt(title, message, System.Array.Empty<Field>(), ok, true).ShowDialog() == true;
    public static int Choose(string title, string message, params string[] choices)
    {
        // The OK text is empty because choice buttons replace the OK button.
        var dialog = new Prompt(title, message, System.Array.Empty<Field>(), "", false, choices);
        dialog.ShowDialog();
        return dialog._chosen;
    }
    /// <summary>
    /// The result is discarded, so any way of closing simply returns.
    /// </summary>
    public static void Tell(string title, string message) => new Prompt(title, message, System.Array.Empty<Field>(), "OK", false).ShowDialog();
}
