// The pseudo-class states are 017's enum; the UI held a copy with the same members.
global using PseudoStates = JalleDor.Css.Selectors.PseudoStates;
using System.Runtime.CompilerServices;
using JalleDor.Foundation;
using JalleDor.Graphics;
using JalleDor.Layout;
using JalleDor.Scene;
using JalleDor.Text;
using ImgLib = JalleDor.Imaging;
namespace JalleDor.UI;

public enum FocusOrigin : byte
{
    Programmatic,
    Keyboard,
    Pointer
}

public enum PanAxis : byte
{
    Both,
    X,
    Y
}
public enum SwipeDirection : byte
{
    Left,
    Right,
    Up,
    Down
}
public enum EdgeSwipeEdge : byte
{
    Left,
    Right,
    Top,
    Bottom
}
public enum GesturePhase : byte
{
    Started,
    Changed,
    Ended,
    Cancelled
}

public enum GestureState : byte
{
    Possible,
    Began,
    Changed,
    Ended,
    Cancelled,
    Failed
}
public enum LongPressPhase : byte
{
    Started,
    Moved,
    Ended,
    Cancelled
}

public enum DiagnosticSeverity : byte
{
    Info,
    Warning,
    Error
}
#if DUPLICATE_DECLARATION // Left out: PseudoStates is 017's JalleDor.Css.Selectors.PseudoStates (global using above).
[Flags]
public enum PseudoStates
{
    None = 0,
    Hover = 1 << 0,           // :hover
    Active = 1 << 1,          // :active
    Focus = 1 << 2,           // :focus
    FocusVisible = 1 << 3,    // :focus-visible (focus from keyboard only)
    FocusWithin = 1 << 4,     // :focus-within
    Disabled = 1 << 5,        // :disabled
    Checked = 1 << 6,         // :checked
    PlaceholderShown = 1 << 7, // :placeholder-shown
}
#endif

/// <summary>
/// Byte-backed. The six flags use bits 0 to 5, so All is 63, and at most two more flags fit.
/// </summary>
[Flags]
public enum ElementDirtyFlags : byte
{
    None = 0,
    Style = 1 << 0,
    Layout = 1 << 1,
    Paint = 1 << 2,
    Semantics = 1 << 3,
    Overlay = 1 << 4,
    Children = 1 << 5,
    All = Style | Layout | Paint | Semantics | Overlay | Children
}

internal static class DirtyMasks
{
    /// <summary>
    /// SelfPaint is Repaint without Children, so it marks only the element's own paint and overlay.
    /// </summary>
    public const ElementDirtyFlags Repaint = ElementDirtyFlags.Paint | ElementDirtyFlags.Overlay | ElementDirtyFlags.Children;
    public const ElementDirtyFlags SelfPaint = ElementDirtyFlags.Paint | ElementDirtyFlags.Overlay;
}

internal enum CellStatus : byte
{
    Clean,
    Unverified,
    Check,
    Dirty
}

internal enum FiberKind : byte
{
    Root,
    Element,
    Text,
    Component,
    Fragment,
    Portal
}

internal enum EventKind : byte
{
    Click,
    PointerDown,
    PointerUp,
    PointerMove,
    PointerEnter,
    PointerLeave,
    PointerCancel,
    KeyDown,
    KeyUp,
    Focus,
    Blur,
    FocusIn,
    FocusOut,
    Input,
    Change,
    Submit,
    Tap,
    Pan,
    LongPress,
    DoubleTap,
    Swipe,
    Pinch,
    Rotate,
    EdgeSwipe,
    ClickCapture,
    PointerDownCapture,
    PointerUpCapture,
    PointerMoveCapture,
    KeyDownCapture,
    KeyUpCapture,
    Scroll,
    Wheel,
    DragEnter,
    DragOver,
    DragLeave,
    Drop,
    AnimationStart,
    AnimationIteration,
    AnimationEnd,
    AnimationCancel,
    TransitionRun,
    TransitionStart,
    TransitionEnd,
    TransitionCancel,
    /// <summary>
    /// Count must stay last. It equals the number of kinds before it (44) only while new kinds are
    /// inserted above it. Values are implicit, so any insertion shifts every later value.
    /// </summary>
    Count
}

public enum EventPhase : byte
{
    None,
    Capturing,
    AtTarget,
    Bubbling
}

/// <summary>
/// Ordered Default &lt; Toast &lt; Tooltip. The gaps of 1000 leave room for levels in between.
/// </summary>
public static class OverlayZOrder
{
    public const int Default = 0;
    public const int Toast = 1000;
    public const int Tooltip = 2000;
}
public enum QueryStatus : byte
{
    Pending,
    Success,
    Error
}

public enum MutationStatus : byte
{
    Idle,
    Pending,
    Success,
    Error,
}

public enum ScrollSource : byte
{
    Wheel,
    Touch,
    Keyboard,
    Scrollbar,
    Programmatic,
}

/// <summary>
/// default(OverscrollBehavior) is Auto, not None, while default(OverscrollMode) is None. The same
/// name means a different value in the two enums.
/// </summary>
public enum OverscrollBehavior : byte
{
    Auto,
    Contain,
    None,
}

public enum OverscrollMode : byte
{
    None,
    Bounce,
    Stretch,
    Glow,
}

public enum ScrollAlignment : byte
{
    Nearest,
    Start,
    Center,
    End,
}

/// <summary>
/// default(ScrollbarWidth) is Auto. None here is a named member with value 2.
/// </summary>
public enum ScrollbarWidth : byte
{
    Auto,
    Thin,
    None,
}

public enum ScrollEasing : byte
{
    EaseOut,
    EaseInOut,
    Linear,
}
internal interface IImageUser
{
    void OnContentChanged(bool layout);
}

public enum ImageLoadState : byte
{
    Loading,
    Ready,
    Failed
}
internal interface IComputedCell
{
    void OnBecameObserved();
    void OnBecameUnobserved();
}

internal interface IQueryPollingParticipant
{
    void OnVisibilityChanged();
    void OnClientDisposed();
}

internal interface ITextMaskPainter
{
    void PaintTextMask(DrawingContext dc, RenderBox box, float dx, float dy);
}

internal interface IWindowHostProvider
{
    UIHost CreateHost(Window window);
}

/// <summary>
/// AccessibilityNode.Role is a string, not this enum. default(Role) is None.
/// </summary>
public enum Role : byte
{
    None,
    Generic,
    Button,
    Link,
    Text,
    Image,
    TextBox,
    CheckBox,
    Radio,
    Switch,
    Slider,
    ProgressBar,
    ComboBox,
    ListBox,
    Option,
    List,
    ListItem,
    Tree,
    TreeItem,
    Grid,
    Row,
    Cell,
    Tab,
    TabList,
    TabPanel,
    Menu,
    MenuBar,
    MenuItem,
    Dialog,
    AlertDialog,
    Alert,
    Status,
    Tooltip,
    Toolbar,
    Separator,
    Group,
    Region,
    Navigation,
    Heading,
    Presentation,
    SpinButton
}
public enum ShutdownMode
{
    OnLastWindowClose,
    OnMainWindowClose,
    OnExplicitShutdown,
}

public enum ErrorPhase : byte
{
    Build,
    Mount,
    Unmount,
    Effect,
    EventHandler,
}
public enum WindowCloseReason
{
    UserClosing,
    Programmatic,
    OwnerWindowClosing,
    ApplicationShutdown,
}

public enum IndependentWindowRendererMode
{
    Inherit,
    Software,
    Gpu
}

public enum NavigationKind : byte
{
    Push,
    Pop,
    Replace,
    PopToRoot,
    Back
}

public enum NavigationLifecycleState : byte
{
    Created,
    Active,
    Backgrounded,
    Destroyed
}
internal enum ElementBindingTarget : byte { Class, Style, TextContent }

public enum AsyncResourceStatus : byte { Pending, Ready, Error }

public enum ResourceStatus : byte { Loading, Success, Failure }
/// <summary>
/// Flags, so one result can combine bits, such as Contains | Preceding. None means no bits set.
/// </summary>
[Flags]
public enum DocumentPosition
{
    None = 0,
    Disconnected = 1 << 0,
    Preceding = 1 << 1,
    Following = 1 << 2,
    Contains = 1 << 3,
    ContainedBy = 1 << 4
}
