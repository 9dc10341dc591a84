// Stands in for WPF-UI's FluentWindow, which no registry here serves.
using System.Windows;
using System.Windows.Shell;

namespace Wpf.Ui.Controls;

/// <summary>
/// A window whose content may reach into the title bar: it then gets a <see cref="WindowChrome"/>
/// with no system caption, so the app draws its own title bar and buttons.
/// </summary>
public class FluentWindow : Window
{
    public static readonly DependencyProperty ExtendsContentIntoTitleBarProperty = DependencyProperty.Register(
        nameof(ExtendsContentIntoTitleBar), typeof(bool), typeof(FluentWindow),
        new PropertyMetadata(false, (d, e) => { if ((bool)e.NewValue) ((FluentWindow)d).SetWindowChrome(); }));

    public bool ExtendsContentIntoTitleBar
    {
        get => (bool)GetValue(ExtendsContentIntoTitleBarProperty);
        set => SetValue(ExtendsContentIntoTitleBarProperty, value);
    }

    /// <summary>Attaches the chrome; a window may enlarge its borders after this runs.</summary>
    protected virtual void SetWindowChrome()
    {
        WindowChrome.SetWindowChrome(this, new WindowChrome
        {
            CaptionHeight = 0,
            ResizeBorderThickness = new Thickness(1),
            GlassFrameThickness = new Thickness(0),
            UseAeroCaptionButtons = false,
        });
    }
}
