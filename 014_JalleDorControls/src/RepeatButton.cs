/*
 * Makes a button that keeps activating while the primary left pointer button or the Space key is
 * held. A press creates a Hold and schedules a tick on the root's clock after Delay. Each tick
 * rechecks the hold, activates the target and schedules the next tick after Interval. This repeats
 * until release, cancel, leave, blur, disabling or the one-minute cap ends it. Only one hold lives
 * in _hold at a time, with its timer in _pending, and StopHold clears both. After a repeat, the
 * click produced by the release is swallowed in the capture phase, so the action does not run once
 * more.
 */
using System;
using System.Windows.Input;
using JalleDor.Controls.Primitives;
using JalleDor.Platform;
using JalleDor.UI;

namespace JalleDor.Controls;

/// <summary>
/// A drop-in for <see cref="Button"/> that repeats its click action while
/// held, using the root's clock.
/// </summary>
public sealed class RepeatButton : Control
{
  public int Delay { get; set; } = 300;

  public int Interval { get; set; } = 100;

  public bool IsEnabled { get; set; } = true;

  public ICommand? Command { get; set; }

  public object? CommandParameter { get; set; }

  public Action<PointerEvent>? OnClick { get; set; }

  public NodeList? Children { get; set; }

  protected override Node Build()
  {
    // Captured at build so the effect below is keyed on this command instance and resubscribes
    // when the prop changes.
    var command = Command;
    var element = new UI.Button
    {
      Disabled = !CanActivate,
      OnClick = OnClick,
      Children = Children ?? [],
    };
    element.Attributes["part"] = "button";
    element.Attributes["type"] = "button";
    this.Apply(element, "aw-button aw-repeat-button");

    var disabled = element.Disabled;
    UseEffect(() =>
    {
      if (command is null)
        return null;

      // A command that becomes non-executable ends the hold at once instead of at the next tick;
      // Invalidate rebuilds so Disabled reflects the new state.
      void Refresh(object? sender, EventArgs args)
      {
        if (!CanActivate)
          StopHold();
        Invalidate();
      }

      command.CanExecuteChanged += Refresh;
      return () => command.CanExecuteChanged -= Refresh;
    }, command);

    // Covers a rebuild that turns the button disabled, for example IsEnabled set to false, which
    // raises no event of its own.
    UseEffect(() =>
    {
      if (disabled)
        StopHold();
      return null;
    }, disabled);

    var click = element.OnClick;
    element.OnClick = e =>
    {
      // Read the command at invocation so dispatch uses the live instance.
      var target = e.CurrentTarget;
      if (target is null || target.IsDisabled || !CanActivate)
      { StopHold(); return; }
      click?.Invoke(e);
      // The user handler runs first and can cancel the command with PreventDefault; CanExecute is
      // checked again just before Execute.
      if (!e.DefaultPrevented && Command is { } current && current.CanExecute(CommandParameter))
        current.Execute(CommandParameter);
    };
    // Repeats already activated the button, so the click that ends a
    // repeating hold is eaten.
    var clickCapture = element.OnClickCapture;
    element.OnClickCapture = e =>
    {
      if (IsRepeatRelease(e))
      {
        e.PreventDefault();
        e.StopImmediatePropagation();
        return;
      }
      clickCapture?.Invoke(e);
    };

    // Press/release can arrive through distinct phases of one input event;
    // phase order, rather than registration order, chooses which wins.
    element.OnPointerDownCapture = EventComposition.Chain(ResetPointerPress, element.OnPointerDownCapture);
    // Runs after existing handlers, so one that prevents default or stops immediate propagation
    // keeps StartHold from starting a hold.
    element.OnPointerDown = EventComposition.Chain(element.OnPointerDown, PointerDown);
    element.OnPointerMove =
      EventComposition.Chain<PointerEvent>(PointerMove, element.OnPointerMove);
    element.OnKeyDownCapture = EventComposition.Chain<KeyEvent>(ResetKeyPress, element.OnKeyDownCapture);
    // Bubble scanning lets a focused child drive its own RepeatButton. Capture
    // therefore ignores actual Space releases physically targeted at the
    // parent. Synthetic keyboard gestures remain releases only for the element
    // that owns the active hold.
    element.OnKeyDown = EventComposition.Chain(element.OnKeyDown, KeyDown);
    element.OnKeyUpCapture =
      EventComposition.Chain<KeyEvent>(KeyUp, element.OnKeyUpCapture);
    element.OnPointerCancel = EventComposition.Chain<PointerEvent>(PointerCancel, element.OnPointerCancel);
    element.OnPointerLeave = EventComposition.Chain<PointerEvent>(PointerLeave, element.OnPointerLeave);
    element.OnBlur = EventComposition.Chain<FocusEvent>(_ => Blur(), element.OnBlur);
    return element;
  }

  /// <summary>
  /// Without a command, activation depends on IsEnabled alone.
  /// </summary>
  private bool CanActivate => IsEnabled && (Command?.CanExecute(CommandParameter) ?? true);

  /// <summary>
  /// Two cases count as the release click of a repeat. One is a real left click from the pointer
  /// whose hold repeated. The other is a synthetic click, either matching a recorded, unprevented
  /// Space keyup at this target, or following a keyboard repeat once the target has left the Active
  /// state. A match clears the keyboard marks, so only one click is swallowed.
  /// </summary>
  private bool IsRepeatRelease(PointerEvent e)
  {
    if (!e.IsSynthetic && e.Button == PointerButtons.Left &&
        _repeatedPointer == e.PointerId)
    { _repeatedPointer = null; return true; }
    if (!e.IsSynthetic || e.CurrentTarget is not { } target) return false;
    var releaseSpace = _spaceRelease;
    var ownsPointer = releaseSpace is { Phase: EventPhase.AtTarget,
      DefaultPrevented: false } && releaseSpace.Target == target;
    var ownsKeyboard = _repeatedSpace && (target.States & Css.Selectors.PseudoStates.Active) == 0;
    if (!ownsPointer && !ownsKeyboard) return false;
    _spaceRelease = null;
    _repeatedSpace = false;
    if (_hold?.Start is KeyEvent) StopHold();
    return true;
  }

  /// <summary>
  /// A new left press clears the repeat mark and ends the hold only when they belong to the same
  /// pointer id.
  /// </summary>
  private void ResetPointerPress(PointerEvent e)
  {
    if (e.Button != PointerButtons.Left) return;
    if (_repeatedPointer == e.PointerId) _repeatedPointer = null;
    PointerCancel(e);
  }

  private void PointerDown(PointerEvent e)
  {
    if (e.IsPrimary && e.Button == PointerButtons.Left)
      StartHold(e);
  }

  private void ResetKeyPress(KeyEvent e)
  {
    if (e.Target != e.CurrentTarget) return;
    _spaceRelease = null;
    // Auto-repeat keydowns keep the running hold; only a fresh Space press resets the repeat flag
    // and any keyboard hold.
    if (e.PhysicalKey != PhysicalKey.Space || e.IsRepeat) return;
    _repeatedSpace = false;
    if (_hold?.Start is KeyEvent) StopHold();
  }

  private void KeyDown(KeyEvent e)
  {
    if (e.PhysicalKey == PhysicalKey.Space && !e.IsRepeat && e.Target == e.CurrentTarget)
      StartHold(e);
  }

  private void KeyUp(KeyEvent e)
  {
    if (e.PhysicalKey != PhysicalKey.Space || e.Target != e.CurrentTarget) return;
    // The keyup is kept only if the hold actually repeated, so IsRepeatRelease can match the click
    // it produces.
    _spaceRelease = _repeatedSpace ? e : null;
    _repeatedSpace = false;
    if (_hold?.Start is KeyEvent) StopHold();
  }

  /// <summary>
  /// Subscribed on the root's PreviewPointerUp during a pointer hold, so a release off the button
  /// is still seen.
  /// </summary>
  private void PointerUp(PointerEvent e)
  {
    if (_hold?.Start is PointerEvent start && start.PointerId == e.PointerId &&
        (e.Button == PointerButtons.Left ||
         (e.Buttons & PointerButtons.Left) == PointerButtons.None))
      StopHold();
  }

  private void PointerMove(PointerEvent e)
  {
    // Some mouse drivers release buttons without a final release event. When a
    // hold is active, every mouse move reports HID state: primary released ends
    // the hold. Non-mouse moves are normal.
    if (e.PointerType == PointerType.Mouse && (e.Buttons & PointerButtons.Left) == PointerButtons.None)
      PointerCancel(e);
  }

  private void PointerCancel(PointerEvent e)
  {
    if (_hold?.Start is PointerEvent start && start.PointerId == e.PointerId)
      StopHold();
  }

  private void PointerLeave(PointerEvent e)
  {
    // Mouse leave ends the hold even when the pointer id differs; other pointer types need the
    // same id.
    if (_hold?.Start is not PointerEvent start || start.PointerType != e.PointerType)
      return;
    // Stale leave position can finish the same pointer's drag-out.
    if (start.PointerId == e.PointerId || e.PointerType == PointerType.Mouse)
      StopHold();
  }

  /// <summary>
  /// Starts only with no hold running, an unprevented and unstopped event, an enabled target, a
  /// root clock and activation allowed. Delay is floored at 1 ms. If scheduling throws, the new
  /// hold is torn down before rethrowing.
  /// </summary>
  private void StartHold(Event e)
  {
    var root = e.CurrentTarget?.Root;
    if (_hold is not null || e.DefaultPrevented || e.IsImmediatePropagationStopped ||
        e.CurrentTarget is not { IsDisabled: false } target ||
        root?.Clock is null || !CanActivate)
      return;

    var hold = new Hold(target, root, root.Clock, e, root.Clock.Now);
    _hold = hold;
    if (e is PointerEvent) root.Input.PreviewPointerUp += PointerUp;
    try { Schedule(hold, Math.Max(1, Delay)); }
    catch
    {
      if (_hold == hold) StopHold();
      throw;
    }
  }

  private void Schedule(Hold hold, int delay)
  {
    // The wait is cut to what is left of MaxHold. With 59.95 s elapsed and a 100 ms interval, the
    // tick is due in 50 ms, and that tick then sees the cap reached.
    var remaining = MaxHold - (hold.Clock.Now - hold.StartedAt);
    if (remaining <= TimeSpan.Zero)
    { StopHold(); return; }

    var wait = TimeSpan.FromMilliseconds(delay);
    var due = wait < remaining ? wait : remaining;
    _pending = hold.Clock.Schedule(due, () => Tick(hold));
  }

  private void Tick(Hold hold)
  {
    if (_hold != hold) return;
    // Cleared first so the finally block can tell whether this tick scheduled a successor.
    _pending = null;
    try
    {
      var target = hold.Target;
      var root = hold.Root;
      // Any failed check just returns and the finally block ends the hold. Pointer holds need the
      // active element inside the target; keyboard holds need focus and the Active state.
      if (hold.Start.DefaultPrevented || hold.Clock.Now - hold.StartedAt >= MaxHold ||
          target.Root != root || root.Clock != hold.Clock ||
          target.IsDisabled || !target.IsVisible || root.IsPointerBlocked(target) ||
          !CanActivate || (hold.Start is PointerEvent
            ? !target.IsInclusiveAncestorOf(root.Input.ActiveElement)
            : !target.IsFocused || (target.States & Css.Selectors.PseudoStates.Active) == 0))
        return;

      // Marked before activating, so the release click after this repeat gets swallowed.
      if (hold.Start is PointerEvent pointer) _repeatedPointer = pointer.PointerId;
      else _repeatedSpace = true;

      root.Input.Activate(target);
      // Only an uninterrupted Tick may reschedule. A Click, command, or focus
      // handler may call PreventDefault/StopPropagation without always ending
      // the hold. Do not create a never-ending repeat chain unless this exact
      // hold is still current.
      if (_hold == hold) Schedule(hold, Math.Max(16, Interval));
    }
    finally
    {
      // Don't leave this hold live with nothing pending, also when Activate
      // or rescheduling throws.
      if (_hold == hold && _pending is null) StopHold();
    }
  }

  private void StopHold()
  {
    var hold = _hold;
    _hold = null;
    if (hold?.Start is PointerEvent)
      hold.Root.Input.PreviewPointerUp -= PointerUp;
    _pending?.Dispose();
    _pending = null;
  }

  private void Blur()
  {
    StopHold();
    _repeatedSpace = false;
    _spaceRelease = null;
  }

  protected override void OnUnmount()
  {
    Blur();
    // Also drops the pointer repeat mark, which Blur leaves in place.
    _repeatedPointer = null;
  }

  protected override bool PropsEqual(Component other)
  {
    if (other is not RepeatButton b || !base.PropsEqual(other))
      return false;
    return Delay == b.Delay && Interval == b.Interval && IsEnabled == b.IsEnabled &&
      Equals(Command, b.Command) &&
      Equals(CommandParameter, b.CommandParameter) &&
      Equals(OnClick, b.OnClick) && Equals(Children, b.Children);
  }

  protected override void AdoptProps(Component other)
  {
    base.AdoptProps(other);
    var b = (RepeatButton)other;
    Delay = b.Delay; Interval = b.Interval; IsEnabled = b.IsEnabled;
    Command = b.Command; CommandParameter = b.CommandParameter;
    OnClick = b.OnClick; Children = b.Children;
  }

  /// <summary>
  /// Snapshot of the press; ticks compare the target's current root and the root's clock against
  /// it.
  /// </summary>
  private sealed class Hold(Element target, UIRoot root, UIClock clock, Event start,
    TimeSpan startedAt)
  {
    public Element Target { get; } = target;
    public UIRoot Root { get; } = root;
    public UIClock Clock { get; } = clock;
    public Event Start { get; } = start;
    public TimeSpan StartedAt { get; } = startedAt;
  }

  private static readonly TimeSpan MaxHold = TimeSpan.FromMinutes(1);

  private Hold? _hold; private IDisposable? _pending;
  private long? _repeatedPointer;
  private bool _repeatedSpace;
  private KeyEvent? _spaceRelease;
}
