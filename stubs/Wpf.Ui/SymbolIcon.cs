// Stands in for WPF-UI's icons, which no registry here serves. The icon font's glyphs are art
// this project does not have, so a symbol is drawn as a square of its font size.
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace Wpf.Ui.Controls;

/// <summary>An icon; its colour is the inherited text foreground, as text around it has.</summary>
public abstract class IconElement : FrameworkElement
{
    public static readonly DependencyProperty ForegroundProperty = TextElement.ForegroundProperty.AddOwner(
        typeof(IconElement), new FrameworkPropertyMetadata(SystemColors.ControlTextBrush,
            FrameworkPropertyMetadataOptions.Inherits | FrameworkPropertyMetadataOptions.AffectsRender));

    public Brush Foreground
    {
        get => (Brush)GetValue(ForegroundProperty);
        set => SetValue(ForegroundProperty, value);
    }
}

/// <summary>A named symbol, outlined or filled, sized by its font size.</summary>
public class SymbolIcon : IconElement
{
    public static readonly DependencyProperty SymbolProperty = DependencyProperty.Register(nameof(Symbol),
        typeof(SymbolRegular), typeof(SymbolIcon), new FrameworkPropertyMetadata(default(SymbolRegular),
            FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty FilledProperty = DependencyProperty.Register(nameof(Filled),
        typeof(bool), typeof(SymbolIcon), new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty FontSizeProperty = TextElement.FontSizeProperty.AddOwner(
        typeof(SymbolIcon), new FrameworkPropertyMetadata(16.0,
            FrameworkPropertyMetadataOptions.Inherits | FrameworkPropertyMetadataOptions.AffectsMeasure));

    public SymbolRegular Symbol
    {
        get => (SymbolRegular)GetValue(SymbolProperty);
        set => SetValue(SymbolProperty, value);
    }

    public bool Filled
    {
        get => (bool)GetValue(FilledProperty);
        set => SetValue(FilledProperty, value);
    }

    public double FontSize
    {
        get => (double)GetValue(FontSizeProperty);
        set => SetValue(FontSizeProperty, value);
    }

    protected override Size MeasureOverride(Size availableSize) => new(FontSize, FontSize);

    protected override void OnRender(DrawingContext dc)
    {
        // A square inset like a glyph in its em box: filled for a filled symbol, else outlined.
        double inset = FontSize / 8, side = FontSize - 2 * inset;
        // At the default size of 16 the square sits 2 in from each edge and is 12 wide, and an
        // outline is drawn with a pen 16/12 ≈ 1.33 wide; at sizes below 12 that pen stays 1 wide.
        var box = new Rect(inset, inset, Math.Max(0, side), Math.Max(0, side));
        dc.DrawRectangle(Filled ? Foreground : null, Filled ? null : new Pen(Foreground, Math.Max(1, FontSize / 12)), box);
    }
}

/// <summary>The symbols the launcher names.</summary>
public enum SymbolRegular
{
    /// <summary>
    /// These members take the default numbering from zero, so converting a number to SymbolRegular
    /// picks a different symbol here than in WPF-UI, whose members carry the icon font's code
    /// points.
    /// </summary>
    Add24, Alert24, AlertOn24, AlignCenterVertical24, AppFolder24, Archive24, ArrowBidirectionalLeftRight24,
    ArrowBidirectionalUpDown24, ArrowClockwise24, ArrowDownload24, ArrowLeft24, ArrowMaximize24, ArrowRedo24,
    ArrowRepeatAll24, ArrowReset20, ArrowReset24, ArrowSwap24, ArrowSync24, ArrowSyncCheckmark24, ArrowUndo24,
    ArrowUpload24, BlurOn24, BookmarkMultiple24, BoxArrowUp24, BrainCircuit24, Branch24, BroadcastActivity24, Bug24,
    CameraFlip24, Chat24, ChatBubblesQuestion24, CheckmarkCircle24, ChevronDown24, ChevronUp24, ClipboardPaste24,
    ClipboardTextLtr16, Cloud24, Code24, ColorLine24, Copy24, Cube24, CursorHover24, CursorHoverOff24, DataArea20,
    DataUsageEdit28, Delete24, DesktopPulse24, DeveloperBoard24, Dismiss24, DismissCircle24, Diversity24, Document24,
    DocumentArrowRight24, DocumentText24, DrawerArrowDownload20, ErrorCircle24, Eye20, Eye24, EyeOff24, EyeTracking24,
    FastForward24, Flash20, FlipVertical24, Folder24, FolderOpen20, FolderOpen24, GameControllerShortcut24, Gamepad24,
    Games24, Gauge24, GlassesZoom24, Globe24, History24, Hourglass24, Icons24, Image24, Image28, ImageCircle24,
    ImageLink24, ImageMultiple24, Info16, Key24, Keyboard24, KeyboardShift24, KeyboardShiftUppercase24, LayerArrowUp24,
    Link24, Location24, Maximize24, Memory24, MoreHorizontal24, MotionBlur24, MusicNote124, MusicNote224,
    NavigationUnderline24, NumberSymbol24, Open24, OpenLockerInPerson24, PackageSearch24, People24, Person16, Person24,
    PersonSquare24, Play24, PlayCircle24, PlugConnected24, PointerArrow24, PreviewLink24, Pulse24, PulseRectangle24,
    Puzzle24, RainbowCircle28, Rename24, Save24, SaveArrowRight24, SaveMultiple24, ScaleFill24, ScanRepeatSparkle24,
    Search24, Share24, ShareAndroid24, ShareScreenStop24, SlideTextSparkle24, Speaker124, Speaker224, Stack24,
    StatusCircleInfo24, Stop24, Subtract24, TabInPrivateMode24, Tabs24, Tachometer24, Tag24, Target24, TargetArrow24,
    TextDescription24, TextFont24, Timer24, TopSpeed24, Trophy24, TwoSquaresHorizontalCenter24,
    TwoSquaresHorizontalDifferent32, VideoClipMultiple24, WeatherSunny20, WindowConsole20, World24, Wrench24,
}
