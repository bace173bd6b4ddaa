/*
 * Turns raw pointer, key and text input from a platform backend into element events for one UI
 * root, and carries out their default actions. Pointer input is routed by capture, by scroll
 * ownership or by hit test, then goes through Dispatch's capture, target and bubble phases. Along
 * the way the class tracks hover, active state, press targets and captures per pointer id, so a
 * release can produce a click and a click can submit a form. Key input goes to the focused
 * element: text inputs get built-in editing, clipboard and undo handling, and buttons get Enter
 * and Space activation. A text input method binding follows focus, composition state lives on the
 * input element, and AfterFrame pushes caret and selection changes to the platform. While an
 * in-process drag session runs, it takes over its pointer until release or cancel.
 */
using JalleDor.Diagnostics;
using JalleDor.Platform;
using JalleDor.Threading;
using JalleDor.Text;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace JalleDor.UI
{
    /// <summary>
    /// Hit-tests pointer input, routes events through the 3-phase propagation model, and owns
    /// pointer capture, hover/active pseudo-state tracking, click synthesis, focus-on-press and
    /// the control key conventions (Escape cancels, space arms and releases an armed
    /// button, Shift+Tab reverses). Backends feed it <see cref="RawPointerEvent"/>s; the UI thread
    /// only.
    /// </summary>
    public sealed partial class InputManager
    {
        /// <summary>
        /// The root whose tree this manager routes into. Elements whose Root differs are treated as
        /// foreign and are dropped from hit results, captures and clicks.
        /// </summary>
        private readonly UIRoot _root;
        /// <summary>
        /// Gesture arena that receives each pointer's press, move, release and cancel after the
        /// element dispatch, so recognizers see the same pointer stream.
        /// </summary>
        private readonly GestureArenaManager _gestures;
        /// <summary>
        /// Innermost hovered element. UpdateHover computes the enter and leave changes by comparing
        /// it against the next hit.
        /// </summary>
        private Element? _hover;
        /// <summary>
        /// Element pressed by the pointer in _activePointer. It and its ancestors carry the Active
        /// state until release, cancel or removal.
        /// </summary>
        private Element? _active;
        /// <summary>
        /// Button armed by a Space keydown and waiting for the matching keyup to activate it. Focus
        /// loss or removal of its subtree clears it without activation.
        /// </summary>
        private ButtonElement? _spacePressed;
        /// <summary>
        /// Snapshot of the most recent pointer event of any pointer. StartInProcessDrag reads it to
        /// seed a drag, and the release path and AfterFrame read it to tell whether buttons are
        /// still held.
        /// </summary>
        private Point _lastPointerPosition;
        private KeyModifiers _lastPointerModifiers;
        private PointerType _lastPointerDevice;
        private PointerButtons _lastPointerButtons;
        /// <summary>
        /// The running in-process drag, or null. While it is set, events of its pointer bypass
        /// normal element routing.
        /// </summary>
        private InProcessDrag? _dragSession;
        /// <summary>
        /// Maps a pointer id to the element that captured it. Moves, releases and cancels of that
        /// pointer go to this element instead of the hit result.
        /// </summary>
        private readonly Dictionary<long, Element> _captures = new();
        /// <summary>
        /// Maps a pointer id to the element it was pressed on. The entry is kept from down to up so
        /// the click can go to the common ancestor of the press and release elements.
        /// </summary>
        private readonly Dictionary<long, Element> _pressTargets = new();
        /// <summary>
        /// Pointers currently down, with their last position and device. Only pointers added by a
        /// Down are updated on Move.
        /// </summary>
        private readonly Dictionary<long, ActivePointerInfo> _activePointers = new();
        // Scratch buffers reused across dispatches (single UI thread, not reentrant).
        private readonly List<Element> _path = new();
        /// <summary>
        /// Second scratch list, holding the elements gaining hover in UpdateHover; it is reused the
        /// same way as _path.
        /// </summary>
        private readonly List<Element> _entering = new();
        /// <summary>
        /// long.MinValue means "no pointer" for these three ids: the pointer owning the Active
        /// state, the last pointer seen, and the pointer driving a text drag selection.
        /// </summary>
        private long _activePointer = long.MinValue;
        private long _lastPointerId = long.MinValue;
        private long _dragPointer = long.MinValue;

        internal InputManager(UIRoot root)
        {
            _root = root;
            _gestures = new GestureArenaManager(this);
        }

        internal UIRoot Root => _root;
        internal UIClock Clock => _root.Clock;

        public HitTester? HitTester { get; set; }
        internal ScrollManager? Scrolling { get; set; }
        public event Action<PointerEvent>? PreviewPointerDown;
        public event Action<PointerEvent>? PreviewPointerUp;
        public event Action<KeyEvent>? PreviewKeyDown;

        /// <summary>
        /// Calls each preview subscriber separately, so a throwing subscriber is reported and the
        /// rest still run. An immediate-propagation stop ends the loop. Target is set, but
        /// CurrentTarget stays null because preview handlers are not attached to an element.
        /// </summary>
        private void RaisePreview<T>(Action<T>? handler, T e, Element? target) where T : Event
        {
            if (handler is null) return;
            e.Target = target;
            e.CurrentTarget = null;
            foreach (Action<T> callback in handler.GetInvocationList())
            {
                try { callback(e); }
                catch (Exception ex) { _root.ReportError(ex, null, ErrorPhase.EventHandler); }
                if (e.IsImmediatePropagationStopped) break;
            }
        }
        public Element? HoveredElement => _hover;
        public Element? ActiveElement => _active;
        public bool HasActivePointers => _activePointers.Count > 0;
        internal event Action? ActivePointersChanged;
        /// <summary>
        /// Copies the active pointers into a list owned by the caller, clearing it first, so
        /// callers can reuse one list across calls.
        /// </summary>
        internal void GetActivePointers(List<ActivePointerInfo> destination)
        {
            destination.Clear();
            foreach (KeyValuePair<long, ActivePointerInfo> entry in _activePointers)
                destination.Add(entry.Value);
        }

        /// <summary>
        /// Keeps _activePointers in step with the raw stream and raises ActivePointersChanged only
        /// on real changes. A Down always raises it. A Move of a known pointer raises it only when
        /// the position or device differs. An Up or Cancel raises it only when the pointer was
        /// present. A hover Move of an untracked pointer is ignored.
        /// </summary>
        private void TrackActivePointer(in RawPointerEvent raw)
        {
            switch (raw.Type)
            {
                case RawPointerEventType.Down:
                    _activePointers[raw.PointerId] = new ActivePointerInfo(raw.PointerId, raw.Position, raw.Device);
                    ActivePointersChanged?.Invoke();
                    break;
                case RawPointerEventType.Move:
                    if (_activePointers.TryGetValue(raw.PointerId, out ActivePointerInfo previous))
                    {
                        _activePointers[raw.PointerId] = new ActivePointerInfo(raw.PointerId, raw.Position, raw.Device);
                        if (previous.Position != raw.Position || previous.Type != raw.Device)
                            ActivePointersChanged?.Invoke();
                    }

                    break;
                case RawPointerEventType.Up:
                case RawPointerEventType.Cancel:
                    if (_activePointers.Remove(raw.PointerId))
                        ActivePointersChanged?.Invoke();
                    break;
            }
        }
        // ---------------------------------------------------------------- pointer

        public void DispatchPointer(in RawPointerEvent raw)
        {
            RawPointerEventType rawType = raw.Type;
            // Only follow-up events are redirected here. Down, Leave and Wheel always go to the
            // hit-test result at the end of the method.
            if (rawType == RawPointerEventType.Up || rawType == RawPointerEventType.Move || rawType == RawPointerEventType.Cancel)
            {
                // Unless an in-process drag owns the pointer, a scroll that captured it or an explicitly
                // captured target keeps receiving its movement, release and cancel.
                if (_dragSession is null)
                {
                    // A scroll that owns the pointer gets its events with no element hit, leaving
                    // the decision to the scroll preview in the other overload.
                    if (Scrolling != null && Scrolling.IsPointerCapturingScroll(raw.PointerId))
                    {
                        DispatchPointer(in raw, null);
                        return;
                    }

                    // A capture is honoured only while its element is still attached under this
                    // root and no scroll is active on the pointer. Otherwise the event falls
                    // through to hit testing.
                    if (_captures.TryGetValue(raw.PointerId, out Element? captured) && captured.IsAttached
                        && ReferenceEquals(captured.Root, _root))
                    {
                        if (Scrolling == null || !Scrolling.IsPointerActive(raw.PointerId))
                        {
                            DispatchPointer(in raw, captured);
                            return;
                        }
                    }
                }
            }

            // With no HitTester assigned the hit is null; for a Down, that clears focus and the
            // document selection.
            DispatchPointer(in raw, HitTester?.HitTest(raw.Position));
        }

        /// <summary>
        /// Routes one raw pointer event whose hit element is already known. A capture on the
        /// pointer still takes precedence over the hit passed in.
        /// </summary>
        public void DispatchPointer(in RawPointerEvent raw, Element? hit)
        {
            _root.BeginDispatch();
            try
            {
                // Recorded before any routing, so a drag started from a handler during this event
                // sees the current pointer id, position, device and buttons.
                _lastPointerId = raw.PointerId;
                _lastPointerPosition = raw.Position;
                _lastPointerModifiers = raw.Modifiers;
                _lastPointerDevice = raw.Device;
                _lastPointerButtons = raw.Buttons;
                InProcessDrag? drag = _dragSession;
                // The drag's own pointer skips element routing entirely: moves update the drop
                // target, a release drops, and a cancel or leave abandons the drag. A Down on that
                // pointer still takes the normal path.
                if (drag != null && drag.PointerId == raw.PointerId && raw.Type != RawPointerEventType.Down)
                {
                    TrackActivePointer(in raw);
                    ContinueInProcessDrag(drag, in raw);
                    return;
                }
                TrackActivePointer(in raw);
                // A hit from another root is discarded here, so that no state kept below points
                // into a foreign tree.
                if (hit != null && !ReferenceEquals(hit.Root, _root)) hit = null;
                // Text nodes are not hit-test targets of their own; route to their container.
                if (hit != null && hit.IsTextNode) hit = hit.Parent;
                // A pointer blocker retargets everything but Leave to the root, and the press no longer
                // focuses or selects.
                bool pointerBlocked = false;
                if (raw.Type != RawPointerEventType.Leave && _root.IsPointerBlocked(hit))
                {
                    hit = _root.RootElement;
                    pointerBlocked = true;
                }

                // The scroll preview may claim the pointer for scrolling. If it does, no element
                // event is sent for this raw event and the gesture arena is told to cancel.
                // Blocked pointers and wheel events never reach the preview.
                if (!pointerBlocked && Scrolling is { } scrolling && raw.Type != RawPointerEventType.Wheel
                    && scrolling.PreviewPointer(in raw, hit))
                {
                    _gestures.PointerCancel(CreatePointerEvent("pointercancel", in raw, true));
                    return;
                }
                // A capture set by a handler of an earlier event on this pointer overrides the
                // hit, so even a Down goes to the capturing element.
                _captures.TryGetValue(raw.PointerId, out Element? captureTarget);
                Element? target = captureTarget ?? hit;
                switch (raw.Type)
                {
                    case RawPointerEventType.Move:
                        // A lifted touch contact no longer hovers.
                        if (raw.Device != PointerType.Touch || raw.Buttons != PointerButtons.None)
                            UpdateHover(target, in raw);
                        // The move goes to the target first, then to text drag selection, then to
                        // the document selection, and finally to the gesture arena if it is
                        // tracking this pointer.
                        if (target != null)
                            DispatchPointerEvent(target, "pointermove", EventKind.PointerMove,
                                EventKind.PointerMoveCapture, in raw);
                        TextPointerMove(in raw);
                        _root.Selection.PointerMove(in raw);
                        if (_gestures.IsTracking(raw.PointerId))
                            _gestures.PointerMove(CreatePointerEvent("pointermove", in raw, true));
                        break;
                    case RawPointerEventType.Down:
                        // Every press records that the last interaction was not the keyboard.
                        // DispatchKey sets the flag again for keys that are not modifiers.
                        _root.FocusManager.LastInteractionWasKeyboard = false;
                        // A touch contact hovers from press to release only.
                        if (raw.Device == PointerType.Touch)
                            UpdateHover(target, in raw);
                        // A press on nothing still runs the preview, then clears focus and the
                        // document selection. No press target, active state or gesture is recorded
                        // for it.
                        if (target == null)
                        {
                            if (PreviewPointerDown is not null)
                                RaisePreview(PreviewPointerDown, CreatePointerEvent("pointerdown", in raw, true), null);
                            _root.FocusManager.ClearFocus();
                            _root.Selection.Clear();
                            break;
                        }

                        PointerEvent down = CreatePointerEvent("pointerdown", in raw, true);
                        RaisePreview(PreviewPointerDown, down, target);
                        // When a preview handler stopped propagation, the element dispatch is
                        // skipped, and only its preventDefault decides whether the focus and
                        // selection defaults run.
                        bool proceed = down.IsPropagationStopped ? !down.DefaultPrevented
                            : Dispatch(target, down, EventKind.PointerDown, EventKind.PointerDownCapture);
                        // A blocked pointer still records the press and feeds the gesture arena,
                        // but the focus and selection defaults below are suppressed.
                        if (pointerBlocked) proceed = false;
                        // If a handler detached the target, the press ends here, before the active
                        // state or the press target can point at a removed element.
                        if (!target.IsAttached) break;
                        // Only the first pressed pointer owns Active; with two touches down, the
                        // second press leaves it alone.
                        if (_active == null)
                        {
                            _activePointer = raw.PointerId;
                            SetActive(target);
                        }

                        _pressTargets[raw.PointerId] = target;
                        if (proceed)
                        {
                            // Focus goes to the nearest focusable inclusive ancestor of the press
                            // target; for example, a non-focusable span inside a focusable button
                            // focuses the button. If there is none, focus is cleared, unless the
                            // press landed inside a disabled element, in which case the current
                            // focus is kept.
                            Element? focusable = FindFocusable(target);
                            if (focusable != null)
                            {
                                // The flag tells RevealFocus, which OnFocusEntered calls, not to
                                // scroll the element into view for a pointer press. It is reset
                                // even if Focus throws.
                                _focusingFromPointer = true;
                                try { _root.FocusManager.Focus(focusable, FocusOrigin.Pointer); }
                                finally { _focusingFromPointer = false; }
                            }
                            else if (!IsInsideDisabled(target))
                            {
                                _root.FocusManager.ClearFocus();
                            }

                            // The text drag starts only when that input is now actually the
                            // focused element. If a focus handler moved focus elsewhere, the
                            // branches below apply instead.
                            if (focusable is InputElement ftb && ReferenceEquals(_root.FocusManager.FocusedElement, ftb))
                            {
                                // Focus-on-press already settled the selection; the press drag-selects.
                                _root.Selection.Clear();
                                TextPointerDown(ftb, in raw);
                            }
                            else if (target.IsFocusable)
                            {
                                _root.Selection.Clear();
                            }
                            else
                            {
                                // Non-focusable press target: the document selection starts its own drag.
                                _root.Selection.PointerDown(in raw, target);
                            }
                        }

                        // The gesture arena gets every press that reached a target, including
                        // blocked ones and ones whose defaults were prevented.
                        _gestures.PointerDown(raw.PointerId, target, down);
                        break;
                    case RawPointerEventType.Up:
                        {
                            // The pointerup is dispatched unless the preview stopped propagation.
                            // The release clears Active if this pointer owned it, whatever the
                            // handlers did.
                            PointerEvent up = CreatePointerEvent("pointerup", in raw, true);
                            RaisePreview(PreviewPointerUp, up, target);
                            if (target != null && !up.IsPropagationStopped)
                                Dispatch(target, up, EventKind.PointerUp, EventKind.PointerUpCapture);
                            if (raw.PointerId == _activePointer) ClearActive();
                            // Click goes to the common ancestor of the pressed and released elements.
                            // Click is only sent for the primary button: right/middle releases never count as the click, but have their pointerup
                            if (_pressTargets.TryGetValue(raw.PointerId, out Element? pressed))
                            {
                                _pressTargets.Remove(raw.PointerId);
                                // Only a left-button release produces a click. For example,
                                // pressing on an icon inside a button and releasing on the
                                // button's label clicks the button, their common ancestor. A
                                // release over nothing, or a press or release element that was
                                // detached in the meantime, gives no click.
                                if (raw.ChangedButton == PointerButtons.Left && target != null
                                    && pressed.IsAttached && target.IsAttached)
                                {
                                    // The click's dispatch result is passed to SubmitForm, so a
                                    // click handler calling preventDefault also stops form
                                    // submission.
                                    Element? click = CommonAncestor(pressed, target);
                                    // Disabled ancestors swallow the click.
                                    if (click != null && !IsInsideDisabled(click))
                                        SubmitForm(click, DispatchPointerEvent(click, "click", EventKind.Click,
                                            EventKind.ClickCapture, in raw));
                                }
                            }

                            // Capture ends with every release, and so do the text drag and the
                            // document selection drag on this pointer.
                            _captures.Remove(raw.PointerId);
                            TextPointerUp(raw.PointerId);
                            _root.Selection.PointerUp(raw.PointerId);
                            // Touch hover lasts only while the contact is pressed, so a touch
                            // release clears it.
                            if (raw.Device == PointerType.Touch)
                                UpdateHover(null, in raw);
                            _gestures.PointerUp(up);
                            // An input method notification that AfterFrame deferred while a
                            // captured drag held the buttons is flushed here once no buttons are
                            // down.
                            if (_notifyPending && _lastPointerButtons == PointerButtons.None) AfterFrame();
                            break;
                        }
                    case RawPointerEventType.Cancel:
                        // A cancel clears the same state as a release, but produces no click. A
                        // pointercancel is sent only when some element on the path has a handler,
                        // and it has no capture phase.
                        if (target != null)
                            DispatchPointerEvent(target, "pointercancel", EventKind.PointerCancel, null, in raw);
                        if (raw.PointerId == _activePointer) ClearActive();
                        _pressTargets.Remove(raw.PointerId);
                        _captures.Remove(raw.PointerId);
                        TextPointerUp(raw.PointerId);
                        _root.Selection.PointerUp(raw.PointerId);
                        if (raw.Device == PointerType.Touch)
                            UpdateHover(null, in raw);
                        _gestures.PointerCancel(CreatePointerEvent("pointercancel", in raw, true));
                        if (_notifyPending && _lastPointerButtons == PointerButtons.None) AfterFrame();
                        break;
                    case RawPointerEventType.Leave:
                        // A captured pointer leaving the window keeps its hover, because its
                        // captured moves keep updating hover.
                        if (captureTarget == null)
                            UpdateHover(null, in raw);
                        break;
                    case RawPointerEventType.Wheel:
                        // A scroll-locked target absorbs the wheel; otherwise the scroll manager
                        // decides what scrolls.
                        if (_root.IsScrollLocked(target)) break;
                        Scrolling?.OnWheel(in raw, target);
                        break;
                }
            }
            finally
            {
                _root.EndDispatch();
            }
        }

        // ---------------------------------------------------------------- drag and drop

        /// <summary>
        /// Starts HTML5 dragging. Prefers the platform's native drag source when the host window
        /// offers one; otherwise the drag runs in process and completes on button release.
        /// </summary>
        internal Task<DragDropEffects> StartDrag(Element source, DataTransfer data, DragDropEffects allowedEffects)
        {
            // A missing payload is a caller error and throws. A source that is no longer attached
            // under this root quietly gives None.
            if (data is null)
                throw new ArgumentNullException(nameof(data));
            if (source is null || !source.IsAttached || !ReferenceEquals(source.Root, _root))
                return Task.FromResult(DragDropEffects.None);

            // The native drag source is optional for each host window. If starting it throws or
            // returns no task, the in-process drag runs instead.
            DragSource? nativeSource = _root.Host?.Window.GetFeature<DragSource>();
            if (nativeSource != null)
            {
                Task<DragDropEffects> native;
                try { native = nativeSource.StartDragAsync(data, allowedEffects); }
                catch { return StartInProcessDrag(source, data, allowedEffects); }
                if (native != null)
                    return AwaitPlatformDrag(native, source, data, allowedEffects);
            }

            return StartInProcessDrag(source, data, allowedEffects);
        }

        /// <summary>
        /// The platform drag's result is the drag's result. One that fails later falls back to
        /// the in-process drag like a failed start, back on the UI thread.
        /// </summary>
        private async Task<DragDropEffects> AwaitPlatformDrag(Task<DragDropEffects> native, Element source, DataTransfer data, DragDropEffects allowedEffects)
        {
            // Because of ConfigureAwait(false), the catch may run off the UI thread, so the
            // fallback goes through StartInProcessOnUiThread.
            try { return await native.ConfigureAwait(false); }
            catch { return await StartInProcessOnUiThread(source, data, allowedEffects).ConfigureAwait(false); }
        }

        /// <summary>
        /// Starts the in-process fallback directly when already on the UI thread or when there is
        /// no dispatcher. Otherwise it posts the start and returns a task that mirrors the outcome.
        /// </summary>
        private Task<DragDropEffects> StartInProcessOnUiThread(Element source, DataTransfer data, DragDropEffects allowedEffects)
        {
            IDispatcher? dispatcher = _root.Dispatcher;
            if (dispatcher is null || dispatcher.CheckAccess())
                return StartInProcessDrag(source, data, allowedEffects);

            // Native drag replies may arrive on another thread; the in-process fallback runs on the UI thread.
            var completion = new TaskCompletionSource<DragDropEffects>(TaskCreationOptions.RunContinuationsAsynchronously);
            // RunContinuationsAsynchronously keeps awaiters of the returned task from running
            // inline inside the posted UI callback. An exception from the fallback is set on that
            // task.
            dispatcher.Post(async () =>
            {
                try { completion.TrySetResult(await StartInProcessDrag(source, data, allowedEffects).ConfigureAwait(true)); }
                catch (Exception ex) { completion.TrySetException(ex); }
            });
            return completion.Task;
        }

        /// <summary>
        /// Replaces any running session, whose task completes with None. A drag needs a pointer
        /// seen since startup with some button held; called after the button was released, for
        /// example, it ends at once with None. Enter and Over are sent at the last known position,
        /// so the element under the pointer gets drag feedback before the next move.
        /// </summary>
        private Task<DragDropEffects> StartInProcessDrag(Element source, DataTransfer data, DragDropEffects allowedEffects)
        {
            CancelInProcessDrag();
            if (_lastPointerId == long.MinValue || _lastPointerButtons == PointerButtons.None)
                return Task.FromResult(DragDropEffects.None);
            var session = new InProcessDrag(_lastPointerId, _lastPointerDevice, source, data, allowedEffects);
            _dragSession = session;
            _root.DragDrop.Enter(data, _lastPointerPosition, allowedEffects, _lastPointerModifiers);
            _root.DragDrop.Over(data, _lastPointerPosition, allowedEffects, _lastPointerModifiers);
            // The task completes with the drop result on drop, or with None when the drag is
            // cancelled.
            return session.Completion.Task;
        }

        internal bool IsDragging => _dragSession != null;

        /// <summary>
        /// _dragSession is cleared before the drop target is told, so a reentrant call finds no
        /// session and returns. The pointer's press target, capture and Active ownership are
        /// dropped, so a later release of that pointer synthesizes no click. The gesture arena gets
        /// a cancel built from the last known pointer state.
        /// </summary>
        internal void CancelInProcessDrag()
        {
            InProcessDrag? session = _dragSession;
            if (session is null) return;
            _dragSession = null;
            _root.DragDrop.Cancel();
            session.Completion.TrySetResult(DragDropEffects.None);
            _pressTargets.Remove(session.PointerId);
            _captures.Remove(session.PointerId);
            if (session.PointerId == _activePointer) ClearActive();
            _gestures.PointerCancel(CreatePointerEvent("pointercancel", CancelEvent(session), true));
        }

        /// <summary>
        /// Builds a cancel for the drag's pointer at the last known position, with no buttons held;
        /// the remaining fields are fixed values.
        /// </summary>
        private RawPointerEvent CancelEvent(InProcessDrag session) => new(
            RawPointerEventType.Cancel, session.Device, session.PointerId, _lastPointerPosition,
            PointerButtons.None, PointerButtons.None, _lastPointerModifiers, TimeSpan.Zero, 0.5f, 0, 0, false);

        /// <summary>
        /// Handles events of the drag's own pointer. A Down never reaches here, and a Wheel is
        /// ignored while dragging.
        /// </summary>
        private void ContinueInProcessDrag(InProcessDrag session, in RawPointerEvent raw)
        {
            switch (raw.Type)
            {
                case RawPointerEventType.Move:
                    _root.DragDrop.Over(session.Data, raw.Position, session.Allowed, raw.Modifiers);
                    break;
                case RawPointerEventType.Up:
                    FinishInProcessDrag(session, in raw);
                    break;
                case RawPointerEventType.Cancel:
                case RawPointerEventType.Leave:
                    CancelInProcessDrag();
                    break;
            }
        }

        /// <summary>
        /// Ignored if the session was already replaced or cancelled. Clearing _dragSession before
        /// Drop means drop handlers see no drag in progress. The release then clears the same
        /// per-pointer state as a normal Up, but sends no pointerup and no click.
        /// </summary>
        private void FinishInProcessDrag(InProcessDrag session, in RawPointerEvent raw)
        {
            if (!ReferenceEquals(_dragSession, session)) return;
            _dragSession = null;
            DragDropEffects result = _root.DragDrop.Drop(session.Data, raw.Position, session.Allowed, raw.Modifiers);
            session.Completion.TrySetResult(result);
            if (raw.PointerId == _activePointer) ClearActive();
            _pressTargets.Remove(raw.PointerId);
            _captures.Remove(raw.PointerId);
            TextPointerUp(raw.PointerId);
            _root.Selection.PointerUp(raw.PointerId);
            // The release is consumed by the drag instead of synthesizing a click; gestures are cancelled.
            _gestures.PointerCancel(CreatePointerEvent("pointercancel", in raw, true));
        }

        /// <summary>
        /// Cancels pointer handling when scrolling takes over a pointer: the captured or pressed
        /// target gets a cancel and the pointer's press, capture and text drag state is dropped.
        /// </summary>
        internal void CancelPointerForScroll(in RawPointerEvent raw)
        {
            // The captured element is preferred over the press target. Hover and the gesture arena
            // are left untouched here.
            _captures.TryGetValue(raw.PointerId, out Element? captured);
            _pressTargets.TryGetValue(raw.PointerId, out Element? pressed);
            Element? target = captured ?? pressed;
            if (target != null && target.IsAttached)
                DispatchPointerEvent(target, "pointercancel", EventKind.PointerCancel, null, in raw);
            if (raw.PointerId == _activePointer) ClearActive();
            _pressTargets.Remove(raw.PointerId);
            _captures.Remove(raw.PointerId);
            TextPointerUp(raw.PointerId);
            _root.Selection.PointerUp(raw.PointerId);
        }
        /// <summary>
        /// True only during the pointer-driven Focus call in the Down handling.
        /// </summary>
        private bool _focusingFromPointer;
        // When set, focus no longer reveals the focused element into view. Pointer focus never does.
        internal bool PreventRevealOnFocus;

        /// <summary>
        /// Called from OnFocusEntered. Keyboard and programmatic focus scroll the element into view
        /// through the scroll manager, unless PreventRevealOnFocus is set.
        /// </summary>
        private void RevealFocus(Element element)
        {
            if (!_focusingFromPointer && !PreventRevealOnFocus) Scrolling?.RevealFocused(element);
        }

        /// <summary>Synthesizes a full pointer click (down + up) on <paramref name="target"/>.</summary>
        public void Click(Element target, Point position = default)
        {
            // Uses pointer id 1 and the left button, pressed and changed on the down, with no
            // buttons held on the up. The given target stands in for the hit result, but a capture
            // held by pointer 1 still wins. Text hit testing sees the given position, which
            // defaults to (0,0).
            var down = new RawPointerEvent(RawPointerEventType.Down, PointerType.Mouse, 1, position, PointerButtons.Left, PointerButtons.Left,
                KeyModifiers.None, TimeSpan.Zero, 0.5f, 0, 0, false);
            var up = new RawPointerEvent(RawPointerEventType.Up, PointerType.Mouse, 1, position, PointerButtons.Left, PointerButtons.None,
                KeyModifiers.None, TimeSpan.Zero, 0.5f, 0, 0, false);
            DispatchPointer(down, target);
            DispatchPointer(up, target);
        }

        public bool Activate(Element target)
        {
            _root.BeginDispatch();
            try
            {
                // Unlike Click, no pointer events, hover, focus or Active state are involved: only
                // a click event marked synthetic with pointer id -1, followed by SubmitForm.
                // Returns false for a foreign target, a target inside a disabled element, or a
                // prevented click.
                if (!ReferenceEquals(target.Root, _root) || IsInsideDisabled(target)) return false;
                var e = new PointerEvent("click", true)
                {
                    PointerId = -1, IsSynthetic = true, Button = PointerButtons.Left
                };
                return SubmitForm(target, Dispatch(target, e, EventKind.Click, EventKind.ClickCapture));
            }
            finally
            {
                _root.EndDispatch();
            }
        }

        /// <summary>
        /// The default action of a click that was not prevented: a button whose type is not
        /// "button" submits the nearest form around it, by a submit event at the form element.
        /// </summary>
        private bool SubmitForm(Element target, bool proceed)
        {
            // The button is the nearest inclusive ButtonElement ancestor of the click target, so a
            // click on text inside a button counts. A missing type attribute compares unequal to
            // "button" and so submits. The form is the nearest ancestor whose Tag is exactly
            // "form", compared case-sensitively. The proceed flag is returned unchanged.
            Element? button = target;
            while (button is not null and not ButtonElement) button = button.Parent;
            if (proceed && button != null && !string.Equals(button.GetAttribute("type"), "button", StringComparison.OrdinalIgnoreCase))
                for (Element? form = button.Parent; form != null; form = form.Parent)
                    if (form.Tag == "form") { Dispatch(form, new SubmitEvent(""), EventKind.Submit, null); break; }
            return proceed;
        }

        private bool DispatchPointerEvent(Element target, string type, EventKind kind, EventKind? capture,
            in RawPointerEvent raw)
        {
            // Skips building and routing the event when no element on the path has a handler for
            // either kind. The result is then true, because nothing could have prevented the
            // default.
            if (!HasHandlerOnPath(target, kind, capture)) return true;
            PointerEvent e = CreatePointerEvent(type, in raw, true);
            return Dispatch(target, e, kind, capture);
        }

        private static bool HasHandlerOnPath(Element target, EventKind kind, EventKind? capture)
        {
            // Walks from the target to the root and checks both the regular and the capture kind
            // at each level, because either phase could see the event.
            for (Element? el = target; el != null; el = el.Parent)
            {
                if (el.GetHandler(kind) != null) return true;
                if (capture is { } ck && el.GetHandler(ck) != null) return true;
            }

            return false;
        }

        /// <summary>
        /// Copies the raw fields across. Button is the button that changed in this event; Buttons
        /// is the full set of buttons held.
        /// </summary>
        private static PointerEvent CreatePointerEvent(string type, in RawPointerEvent raw, bool bubbles) => new(type, bubbles)
        {
            Position = raw.Position, PointerId = raw.PointerId, PointerType = raw.Device, Button = raw.ChangedButton,
            Buttons = raw.Buttons, Modifiers = raw.Modifiers, Pressure = raw.Pressure, Timestamp = raw.Timestamp
        };

        /// <summary>
        /// Compares the old and new hover chains at their common ancestor. For an old chain
        /// A&gt;B&gt;C and a new chain A&gt;D, C and then B get pointerleave (inner first), D gets
        /// pointerenter, and A keeps its state. With either side null there is no common ancestor,
        /// so the whole chain changes. _hover is set before any handler runs.
        /// </summary>
        public void UpdateHover(Element? hit, in RawPointerEvent raw)
        {
            // No events for an element detached or transferred by a handler between dispatch and hover update.
            if (hit != null && !ReferenceEquals(hit.Root, _root)) hit = null;
            // Hover obeys the same pointer-transparency as hit reports, otherwise a modal on scrim blocker would still fire hover states on Buttons.
            if (hit != null && _root.IsPointerBlocked(hit)) hit = _root.RootElement;
            Element? old = _hover;
            if (ReferenceEquals(old, hit)) return;
            Element? common = CommonAncestor(old, hit);
            _hover = hit;
            // A re-entrant hover dispatch gets its own list instead of clearing the shared one.
            for (Element? e = old; e != null && !ReferenceEquals(e, common); e = e.Parent)
            {
                e.SetState(PseudoStates.Hover, false);
                if (e.GetHandler(EventKind.PointerLeave) != null)
                    Dispatch(e, CreatePointerEvent("pointerleave", in raw, false), EventKind.PointerLeave,
                        null);
            }

            // Entering elements are collected inner to outer and walked backwards, so enter events
            // fire outer to inner. Neither pointerenter nor pointerleave bubbles.
            List<Element> entering = _entering.Count == 0 ? _entering : new List<Element>();
            try
            {
                for (Element? e = hit; e != null && !ReferenceEquals(e, common); e = e.Parent) entering.Add(e);
                for (int i = entering.Count - 1; i >= 0; i--)
                {
                    Element e = entering[i];
                    e.SetState(PseudoStates.Hover, true);
                    if (e.GetHandler(EventKind.PointerEnter) != null)
                        Dispatch(e, CreatePointerEvent("pointerenter", in raw, false), EventKind.PointerEnter,
                            null);
                }
            }
            finally
            {
                entering.Clear();
            }
        }

        /// <summary>
        /// Active is set on the whole ancestor chain, so containers of the pressed element match
        /// the active state too. ClearActive walks the same chain and also resets the owning
        /// pointer.
        /// </summary>
        private void SetActive(Element target)
        {
            _active = target;
            for (Element? e = target; e != null; e = e.Parent) e.SetState(PseudoStates.Active, true);
        }

        private void ClearActive()
        {
            for (Element? e = _active; e != null; e = e.Parent) e.SetState(PseudoStates.Active, false);
            _active = null;
            _activePointer = long.MinValue;
        }

        /// <summary>
        /// Returns the nearest focusable inclusive ancestor, or null if a disabled element comes
        /// first on the walk. For example, a press inside a disabled container returns null rather
        /// than focusing a focusable element further out.
        /// </summary>
        private static Element? FindFocusable(Element target)
        {
            for (Element? e = target; e != null; e = e.Parent)
            {
                if (e.IsFocusable) return e;
                // A disabled ancestor swallows the press entirely — never focus something behind it.
                if (e.IsDisabled) return null;
            }

            return null;
        }

        /// <summary>
        /// Counts only elements that are disabled and can also be disabled. Unlike FindFocusable,
        /// it keeps walking all the way to the root.
        /// </summary>
        private static bool IsInsideDisabled(Element target)
        {
            for (Element? e = target; e != null; e = e.Parent)
                if (e.IsDisabled && e.CanBeDisabled) return true;
            return false;
        }

        /// <summary>
        /// A capture request from an element of another root is ignored. A new capture for the same
        /// pointer replaces the old one without notifying it.
        /// </summary>
        internal void SetCapture(long pointerId, Element element)
        {
            if (!ReferenceEquals(element.Root, _root)) return;
            _captures[pointerId] = element;
        }

        /// <summary>
        /// Releases the capture only if that same element still holds it, so a late release cannot
        /// drop a newer capture.
        /// </summary>
        internal void ReleaseCapture(long pointerId, Element element)
        {
            if (_captures.TryGetValue(pointerId, out Element? captured) && ReferenceEquals(captured, element))
                _captures.Remove(pointerId);
        }

        internal Element? GetCapture(long pointerId) => _captures.TryGetValue(pointerId, out Element? e) ? e : null;

        /// <summary>
        /// Sends a keydown or keyup to the focused element, or to the root element when nothing is
        /// focused. The preview runs for keydown only, and the default key action follows unless it
        /// was prevented. If a preview handler stops propagation, the element dispatch is skipped
        /// and preventDefault alone decides. The text argument feeds both KeyNames and the event's
        /// Text.
        /// </summary>
        public void DispatchKey(in RawKeyEvent raw, string? text = null)
        {
            _root.BeginDispatch();
            try
            {
                bool down = raw.Type == RawKeyEventType.Down;
                // Escape abandons an in-process drag before anything else sees the key.
                if (down && raw.Key == PhysicalKey.Escape && _dragSession != null)
                {
                    CancelInProcessDrag();
                    return;
                }
                // A press of a modifier alone, such as Shift before a click, leaves the
                // keyboard-interaction flag unchanged.
                if (!PhysicalKeys.IsModifier(raw.Key))
                    _root.FocusManager.LastInteractionWasKeyboard = true;
                Element target = _root.FocusManager.FocusedElement ?? _root.RootElement;
                var e = new KeyEvent(down ? "keydown" : "keyup")
                {
                    Key = KeyNames.Get(in raw, text), PhysicalKey = raw.Key, Modifiers = raw.Modifiers,
                    Location = raw.Location, Text = text, IsRepeat = raw.IsRepeat, Timestamp = raw.Timestamp
                };
                if (down) RaisePreview(PreviewKeyDown, e, target);
                bool proceed = e.IsPropagationStopped ? !e.DefaultPrevented
                    : down
                        ? Dispatch(target, e, EventKind.KeyDown, EventKind.KeyDownCapture)
                        : Dispatch(target, e, EventKind.KeyUp, EventKind.KeyUpCapture);
                if (proceed) DefaultKeyAction(target, in raw, e.Key, down);
            }
            finally
            {
                _root.EndDispatch();
            }
        }

        /// <summary>
        /// On keydown the order is: input editing first, then the document selection for
        /// non-inputs, then Tab focus movement, then Enter and Space on buttons, and finally the
        /// scroll manager for everything else, including keys an input declined. A handler that
        /// detached the target cancels all of it.
        /// </summary>
        private void DefaultKeyAction(Element target, in RawKeyEvent raw, string logicalKey, bool down)
        {
            if (!target.IsAttached) return;
            if (down)
            {
                if (target is InputElement editable && EditingKeyAction(editable, in raw, logicalKey))
                    return;
                if (target is not InputElement && _root.Selection.HandleKey(in raw, logicalKey))
                    return;
                switch (raw.Key)
                {
                    // Tab combined with Ctrl, Alt or Meta goes to the scroll manager. Shift+Tab
                    // passes false to MoveFocus.
                    case PhysicalKey.Tab when (raw.Modifiers & (KeyModifiers.Control | KeyModifiers.Alt |
                                                                KeyModifiers.Meta)) == 0:
                        _root.FocusManager.MoveFocus((raw.Modifiers & KeyModifiers.Shift) == 0);
                        break;
                    // Enter activates the focused button on keydown, repeats included, whereas
                    // Space waits for the release.
                    case PhysicalKey.Enter or PhysicalKey.NumpadEnter
                        when target is ButtonElement enterButton:
                        if (!enterButton.IsDisabled)
                            Activate(enterButton);
                        break;
                    case PhysicalKey.Space
                        when target is ButtonElement button:
                        // Space arms the button (pressed visual); the activation fires on release, matching native buttons.
                        if (!raw.IsRepeat && !button.IsDisabled)
                        {
                            _spacePressed = button;
                            button.SetState(PseudoStates.Active, true);
                        }
                        break;
                    default:
                        Scrolling?.OnKey(target, in raw);
                        break;
                }
            }
            else if (raw.Key == PhysicalKey.Space && target is ButtonElement releasedButton &&
                     ReferenceEquals(_spacePressed, releasedButton))
            {
                // The keyup activates only the armed button, and only while it is still the key
                // target. Its Active state is kept if a pointer press also holds Active on it or
                // inside it.
                _spacePressed = null;
                if (_active == null || !releasedButton.IsInclusiveAncestorOf(_active))
                    releasedButton.SetState(PseudoStates.Active, false);
                if (!releasedButton.IsDisabled)
                    Activate(releasedButton);
            }
        }

        /// <summary>
        /// Committed text goes to a focused, editable input, or else to a focused element with a
        /// custom client that is not read-only. Otherwise it is dropped. Empty strings return
        /// before the dispatch bracket opens.
        /// </summary>
        public void DispatchTextInput(string text)
        {
            if (string.IsNullOrEmpty(text)) return;
            _root.BeginDispatch();
            try
            {
                if (_root.FocusManager.FocusedElement is InputElement input && !input.IsDisabled && !input.ReadOnly)
                    // Commit closes an in-flight composition first.
                    CommitText(input, text);
                else if (_root.FocusManager.FocusedElement is { IsDisabled: false, CustomTextInputClient: { } customClient }
                         && !customClient.Options.IsReadOnly)
                    customClient.Commit(text);
            }
            finally
            {
                _root.EndDispatch();
            }
        }

        /// <summary>
        /// Each element kind runs its own blur handling before a Space-armed button is disarmed.
        /// </summary>
        internal void OnFocusLeaving(Element element)
        {
            if (element is InputElement input)
                OnInputFocusLeaving(input);
            else if (element is NativeViewHostElement native)
                native.OnElementBlurred();
            else
                OnCustomFocusLeaving(element);
            // An armed button losing focus is disarmed without activation.
            ButtonElement? armed = _spacePressed;
            if (armed == null || !ReferenceEquals(armed, element)) return;
            _spacePressed = null;
            if (_active == null || !armed.IsInclusiveAncestorOf(_active))
                armed.SetState(PseudoStates.Active, false);
        }

        // ---------------------------------------------------------------- event routing

        /// <summary>
        /// Runs the capture phase (root to parent), the target phase (capture handler, then the
        /// regular one) and, for bubbling events, the bubble phase (parent to root). Returns false
        /// when the default action was prevented.
        /// </summary>
        internal bool Dispatch<T>(Element target, T e, EventKind kind, EventKind? captureKind = null) where T : Event
        {
            List<Element> path = _path.Count == 0 ? _path : new List<Element>();
            try
            {
                for (Element? el = target; el != null; el = el.Parent) path.Add(el);
                e.Target = target;
                if (captureKind is { } capture)
                {
                    e.Phase = EventPhase.Capturing;
                    for (int i = path.Count - 1; i >= 1 && !e.IsPropagationStopped; i--)
                        Invoke(path[i], capture, e);
                }

                if (!e.IsPropagationStopped)
                {
                    e.Phase = EventPhase.AtTarget;
                    if (captureKind is { } targetCapture) Invoke(target, targetCapture, e);
                    if (!e.IsPropagationStopped) Invoke(target, kind, e);
                }

                if (e.Bubbles)
                {
                    e.Phase = EventPhase.Bubbling;
                    for (int i = 1; i < path.Count && !e.IsPropagationStopped; i++)
                        Invoke(path[i], kind, e);
                }

                e.Phase = EventPhase.None;
                e.CurrentTarget = null;
                return !e.DefaultPrevented;
            }
            finally
            {
                path.Clear();
            }
        }

        private void Invoke<T>(Element el, EventKind kind, T e) where T : Event
        {
            if (el.GetHandler(kind) is not Action<T> handler) return;
            e.CurrentTarget = el;
            try { handler(e); }
            catch (Exception ex) { _root.ReportError(ex, el.Owner, ErrorPhase.EventHandler); }
        }

        public bool DispatchClick(Element target)
        {
            _root.BeginDispatch();
            try
            {
                return SubmitForm(target, Dispatch(target, new PointerEvent("click", true), EventKind.Click, EventKind.ClickCapture));
            }
            finally
            {
                _root.EndDispatch();
            }
        }

        internal bool DispatchGesture<T>(Element target, T e, EventKind kind) where T : Event
        {
            _root.BeginDispatch();
            try
            {
                if (!target.IsAttached || !ReferenceEquals(target.Root, _root)) return false;
                return Dispatch(target, e, kind, null);
            }
            finally
            {
                _root.EndDispatch();
            }
        }

        public static Element? CommonAncestor(Element? a, Element? b)
        {
            if (a == null || b == null) return null;
            int depthA = Depth(a);
            int depthB = Depth(b);
            Element? x = a;
            Element? y = b;
            for (; depthA > depthB; depthA--) x = x!.Parent;
            for (; depthB > depthA; depthB--) y = y!.Parent;
            while (!ReferenceEquals(x, y))
            {
                x = x!.Parent;
                y = y!.Parent;
            }

            return x;
        }

        private static int Depth(Element e)
        {
            int depth = 0;
            for (Element? p = e.Parent; p != null; p = p.Parent) depth++;
            return depth;
        }

        /// <summary>
        /// Drops hover, active, armed, drag, capture, press and text state that points into a
        /// removed subtree; hover and active fall back to the removed subtree's parent.
        /// </summary>
        internal void OnSubtreeRemoved(Element parent, Element removed)
        {
            if (_hover != null && removed.IsInclusiveAncestorOf(_hover))
            {
                for (Element? e = _hover; e != null; e = e.Parent) e.SetState(PseudoStates.Hover, false);
                _hover = parent;
            }

            if (_active != null && removed.IsInclusiveAncestorOf(_active))
            {
                for (Element? e = _active; e != null; e = e.Parent) e.SetState(PseudoStates.Active, false);
                _active = parent;
            }

            if (_spacePressed != null && removed.IsInclusiveAncestorOf(_spacePressed)) _spacePressed = null;
            InProcessDrag? session = _dragSession;
            if (session != null && removed.IsInclusiveAncestorOf(session.Source)) CancelInProcessDrag();
            _root.DragDrop.OnSubtreeRemoved(removed);
            RemoveWithin(_captures, removed);
            RemoveWithin(_pressTargets, removed);
            OnTextSubtreeRemoved(removed);
            _root.Selection.OnSubtreeRemoved(removed);
        }

        private static void RemoveWithin(Dictionary<long, Element> map, Element removed)
        {
            if (map.Count == 0) return;
            List<long>? stale = null;
            foreach (KeyValuePair<long, Element> entry in map)
            {
                if (removed.IsInclusiveAncestorOf(entry.Value))
                    (stale ??= new List<long>()).Add(entry.Key);
            }

            if (stale == null) return;
            foreach (long key in stale) map.Remove(key);
        }
        // ---------------------------------------------------------------- text input methods

        private JalleDor.Platform.TextInputMethod? _textInput;

        /// <summary>
        /// IME / soft-keyboard bridge. Assign once per host window. Null on hosts without an OS
        /// input method, everything else keeps working on raw key events.
        /// </summary>
        public JalleDor.Platform.TextInputMethod? TextInputMethod
        {
            get => _textInput;
            set
            {
                // Assigning the same instance does nothing. Otherwise the old method is unbound,
                // all bindings are reset, and the focused element is rebound to the new method, so
                // an already focused input keeps working. Assigning null only unbinds.
                if (ReferenceEquals(_textInput, value)) return;
                _textInput?.SetClient(null);
                _textInput = value;
                _activeClient = null;
                _activeCustomElement = null;
                _activeCustomClient = null;
                if (value is not null && _root.FocusManager.FocusedElement is { } focused)
                {
                    if (focused is InputElement input)
                        AttachClient(input);
                    else if (focused.CustomTextInputClient is { } client)
                        AttachCustomClient(focused, client);
                }
            }
        }

        public JalleDor.Platform.Clipboard? Clipboard { get; set; }
        /// <summary>The input the OS input method is currently bound to, or null when none is.</summary>
        public InputElement? TextInputTarget => _activeClient?.Element;
        /// <summary>
        /// The bound element, whether it is a built-in input or an element with a custom client.
        /// </summary>
        public Element? ActiveTextInputElement => _activeClient?.Element ?? _activeCustomElement;

        /// <summary>
        /// Focus on a native view host drops any binding held here before the host is told of the
        /// focus; the host itself is not bound here.
        /// </summary>
        internal void OnFocusEntered(Element element)
        {
            RevealFocus(element);
            if (element is NativeViewHostElement native)
            {
                if (_activeClient is not null
                    || _activeCustomClient is not null
                    || _textInput?.Client is not null) DetachClient();
                native.OnElementFocused();
                return;
            }
            if (element is InputElement input)
            {
                // Focusing a text input lands the caret at the end of its value,
                // unless the input already has a selection set before being focused.
                if (input.SelectionStart == input.SelectionEnd)
                    input.SetSelectionCore(input.Value.Length, input.Value.Length);
                AttachClient(input);
            }
            else
            {
                if (element.CustomTextInputClient is { } customClient)
                    AttachCustomClient(element, customClient);
                else if (_activeClient is not null || _activeCustomClient is not null)
                    DetachClient();
            }
        }

        /// <summary>
        /// Binds even without a text input method: the fields record the client, so AfterFrame and
        /// a method assigned later pick it up. The recorded options let AfterFrame detect a
        /// capability change, and the pending flag forces the first state notification.
        /// </summary>
        private void AttachClient(InputElement input)
        {
            _activeCustomElement = null;
            _activeCustomClient = null;
            _activeClient = input.TextInputClient;
            _notifiedOptions = _activeClient.Options;
            _hasNotifiedOptions = true;
            _notifyPending = true;
            if (_textInput is null) return;
            _textInput.SetClient(_activeClient);
            // A readonly input is focusable for selection/copy but not for typing, so no keyboard is shown.
            if (!input.ReadOnly && !input.IsDisabled) _textInput.Show();
        }

        /// <summary>
        /// Same as AttachClient, but for an element with its own client; the client's read-only
        /// option decides whether the keyboard is shown.
        /// </summary>
        private void AttachCustomClient(Element element, ITextInputClient client)
        {
            _activeClient = null;
            _activeCustomElement = element;
            _activeCustomClient = client;
            TextInputOptions options = client.Options;
            _notifiedOptions = options;
            _hasNotifiedOptions = true;
            _notifyPending = true;
            if (_textInput is null) return;
            _textInput.SetClient(client);
            if (!options.IsReadOnly && !element.IsDisabled) _textInput.Show();
        }

        /// <summary>
        /// Clearing _hasNotifiedOptions makes the next binding's options count as new. The method
        /// is unbound and hidden only when one is assigned.
        /// </summary>
        private void DetachClient()
        {
            _activeClient = null;
            _activeCustomElement = null;
            _activeCustomClient = null;
            _hasNotifiedOptions = false;
            if (_textInput is null) return;
            _textInput.SetClient(null);
            _textInput.Hide();
        }

        /// <summary>
        /// Only the focused element can change the binding here; inputs and native hosts bind
        /// through their own paths. A new client rebinds. A lost client detaches only if this
        /// element was the one bound.
        /// </summary>
        internal void OnCustomTextInputClientChanged(Element element)
        {
            if (!ReferenceEquals(_root.FocusManager.FocusedElement, element)
                || element is InputElement or NativeViewHostElement) return;
            if (element.CustomTextInputClient is { } client)
            {
                AttachCustomClient(element, client);
                return;
            }
            if (ReferenceEquals(_activeCustomElement, element)) DetachClient();
        }

        /// <summary>
        /// Marks the state dirty and requests a frame, so AfterFrame notifies the method. Calls for
        /// an element that is not bound are ignored.
        /// </summary>
        internal void NotifyCustomTextInputStateChanged(Element element)
        {
            if (!ReferenceEquals(_activeCustomElement, element) || _activeCustomClient is null) return;
            _notifyPending = true;
            _root.RequestFrame();
        }

        internal void ResetCustomTextInputComposition(Element element)
        {
            if (ReferenceEquals(_activeCustomElement, element)) _textInput?.ResetComposition();
        }

        private void OnCustomFocusLeaving(Element element)
        {
            if (ReferenceEquals(_activeCustomElement, element)) DetachClient();
        }

        /// <summary>
        /// The composition is committed while the input is still bound, so FinishComposition can
        /// reset the platform composition before DetachClient unbinds it.
        /// </summary>
        private void OnInputFocusLeaving(InputElement input)
        {
            // An in-flight IME composition commits on blur: a field losing focus mid-composition
            // shouldn't silently lose the composed text.
            if (input.IsComposing) FinishComposition(input, commit: true);
            if (ReferenceEquals(_activeClient?.Element, input)) DetachClient();
            if (ReferenceEquals(_dragInput, input)) _dragInput = null; // pointerup may never arrive once focus is gone
        }

        /// <summary>
        /// Removed-subtree cleanup: any descendant holding the OS input method goes back to normal
        /// key handling, its client info belongs to the tree being destroyed.
        /// </summary>
        private void OnTextSubtreeRemoved(Element removed)
        {
            InputTextClient? activeInput = _activeClient;
            Element? activeElement;
            if (activeInput is not null && removed.IsInclusiveAncestorOf(activeInput.Element))
            {
                // The client info object is about to be discarded: clear its state so no stale composition range outlives the element.
                if (activeInput.Element.IsComposing)
                {
                    // The composition is dropped, not committed, and the caret collapses where it
                    // started; a composition starting at offset 5 leaves selection (5,5).
                    int k = activeInput.Element.CompositionStart;
                    activeInput.Element.SetCompositionState("", 0, 0, 0);
                    activeInput.Element.SetSelectionCore(k, k);
                }
                DetachClient();
            }
            else if ((activeElement = _activeCustomElement) is not null && removed.IsInclusiveAncestorOf(activeElement))
                DetachClient();
            // The text drag and the multi-click record must not keep references into the removed
            // tree.
            if (_dragInput is not null && removed.IsInclusiveAncestorOf(_dragInput)) _dragInput = null;
            if (_lastClickInput is not null && removed.IsInclusiveAncestorOf(_lastClickInput)) _lastClickInput = null;
        }

        private bool IsActive(InputElement element) => ReferenceEquals(_activeClient?.Element, element);

        /// <summary>Discard (not commit) a suspended composition going away, e.g. `value` assignment or
        /// all selection being cleared.</summary>
        internal void OnCompositionDiscarded(InputElement element)
        {
            // Only the bound input tells the platform, because an unbound input has no platform
            // composition.
            if (IsActive(element)) _textInput?.ResetComposition();
        }

        /// <summary>
        /// A mode switch (`multiline`/`password`) changed the client's advertised capabilities. The OS
        /// input method keeps translating using the capability flags captured at bind time, so it must
        /// be re-bound as a new editor after any in-flight composition finishes.
        /// </summary>
        internal void OnTextInputOptionsChanged(InputElement element)
        {
            // Unbinding and then binding the same client makes the method treat it as a new
            // editor. Recording the options keeps AfterFrame from rebinding a second time.
            if (!IsActive(element) || _textInput is null) return;
            if (element.IsComposing) FinishComposition(element, commit: true);
            _textInput.SetClient(null);
            _textInput.SetClient(element.TextInputClient);
            _notifiedOptions = element.TextInputClient.Options;
            _hasNotifiedOptions = true;
            _notifyPending = true;
        }

        /// <summary>
        /// Extends the selection that TextPointerDown started on the same pointer. The drag ends
        /// when the input is detached or loses focus, or when a mouse moves with no button held, as
        /// happens when the release was missed.
        /// </summary>
        private void TextPointerMove(in RawPointerEvent raw)
        {
            InputElement? input = _dragInput;
            if (input == null || raw.PointerId != _dragPointer) return;
            if (!input.IsAttached || !ReferenceEquals(_root.FocusManager.FocusedElement, input)
                || (raw.Buttons == PointerButtons.None && raw.Device == PointerType.Mouse))
            {
                _dragInput = null;
                return;
            }

            // A result of -1 means there is no fresh layout in this frame, so the move is skipped
            // rather than guessed.
            int caret = HitTestInput(input, raw.Position);
            if (caret < 0) return;
            string value = input.Value;
            switch (_dragMode)
            {
                // Mode 1 keeps the press point as the anchor and follows the caret by character.
                case 1:
                    input.SetSelectionCore(_dragAnchorStart, caret);
                    break;
                // Mode 2 extends by whole words from the double-clicked word. Moving before the
                // word's start anchors at its end and reaches back to the start of the word under
                // the caret. Otherwise the selection runs from the word's start to the larger of
                // its end and the end of the word before the caret. A password input keeps the
                // whole-value selection from the double click.
                case 2:
                    if (!input.IsPassword)
                    {
                        if (caret < _dragAnchorStart)
                            input.SetSelectionCore(_dragAnchorEnd, TextEditing.WordAt(value, caret).Index);
                        else
                            input.SetSelectionCore(_dragAnchorStart,
                                Math.Max(_dragAnchorEnd, TextEditing.WordAt(value, Math.Max(0, caret - 1)).End));
                    }

                    break;
                    // 3 = all: drag doesn't change the selection.
            }
        }

        /// <summary>
        /// Only the pointer that started the text drag ends it.
        /// </summary>
        private void TextPointerUp(long pointerId)
        {
            if (pointerId == _dragPointer) _dragInput = null;
        }
        // ---------------------------------------------------------------- text geometry

        /// <summary>
        /// Hit-tests a global point to a value offset using the painted box and layout. Returns -1
        /// when no fresh layout is available.
        /// </summary>
        internal int HitTestInput(InputElement input, Point position)
        {
            // An empty input that is not composing answers 0 without consulting the layout.
            // Otherwise the point is made local to the text origin: at (120,40), with the border
            // at (100,30) and a text origin of (4,6), the layout is asked about (16,4). The
            // display offset is then mapped back through masking and DocumentToValue to a value
            // offset.
            if (input.Value.Length == 0 && !input.IsComposing) return 0;
            if (!TryGetFreshLayout(input, out TextLayout? layout, out RenderBox? box, out string document)) return -1;
            var local = new Point(
                position.X - box!.Border.X - input.TextOriginLocal.X,
                position.Y - box.Border.Y - input.TextOriginLocal.Y);
            TextPosition hit = layout!.HitTest(local);
            int offset = TextEditing.FromDisplay(document, hit.Offset, input.IsPassword);
            return input.DocumentToValue(offset);
        }

        /// <summary>Returns the painted geometry only while its source text matches the current value.</summary>
        private static bool TryGetFreshLayout(InputElement input, out TextLayout? layout, out RenderBox? box,
            out string document)
        {
            // Fresh means that both the text last painted and the paragraph's layout equal the
            // current display text, masked for passwords. Between an edit and the next paint they
            // differ, so the geometry is refused; an empty display text is refused as well.
            layout = null;
            box = null;
            document = input.DisplayText;
            if (!input.HasPaintedGeometry) return false;
            RenderBox? painted = input.Render;
            TextParagraph? paragraph = painted?.Paragraph;
            if (painted == null || !painted.HasBox || paragraph == null)
                return false;
            string masked = input.IsPassword ? TextEditing.Mask(document) : document;
            if (masked.Length == 0
                || !string.Equals(input.PaintedText, masked, StringComparison.Ordinal)
                || !string.Equals(paragraph.Layout.Text, masked, StringComparison.Ordinal))
                return false;
            layout = paragraph.Layout;
            box = painted;
            return true;
        }

        /// <summary>
        /// Screen rect of the focused input's caret (or its first selection segment), used by
        /// <see cref="TextInputMethod"/> to anchor candidate windows. Falls back to the painted
        /// caret or the content box when no fresh layout exists.
        /// </summary>
        internal Rect GetTextBounds(InputElement input, TextInputRange range)
        {
            // Without a render box there is nothing to anchor to, so an empty rect is returned. A
            // collapsed range gives the caret rect, widened to at least 1; a range gives its first
            // selection rect, falling back to the caret at its start. The result is shifted to
            // global coordinates by the same origin that HitTestInput subtracts.
            RenderBox? box = input.Render;
            if (box == null || !box.HasBox) return default;
            if (TryGetFreshLayout(input, out TextLayout? layout, out RenderBox? _, out string document))
            {
                bool password = input.IsPassword;
                int start = TextEditing.ToDisplay(document, range.Start, password);
                int end = TextEditing.ToDisplay(document, range.End, password);
                float originX = box.Border.X + input.TextOriginLocal.X;
                float originY = box.Border.Y + input.TextOriginLocal.Y;
                Rect local;
                if (start >= end)
                {
                    local = layout!.GetCaretRect(new TextPosition(start, TextAffinity.Downstream));
                    local = new Rect(local.X, local.Y, Math.Max(1f, local.Width), local.Height);
                }
                else
                {
                    var rects = new List<Rect>();
                    layout!.GetSelectionRects(new TextRange(start, end), rects);
                    local = rects.Count > 0 ? rects[0] : layout.GetCaretRect(new TextPosition(start, TextAffinity.Upstream));
                }

                return new Rect(originX + local.X, originY + local.Y, local.Width, local.Height);
            }

            // With a stale layout, the caret as last painted is used; failing that, a strip 1 wide
            // at the content box's top left.
            if (input.HasPaintedGeometry)
            {
                return new Rect(
                    box.Border.X + input.CaretLocal.X, box.Border.Y + input.CaretLocal.Y,
                    Math.Max(1f, input.CaretLocal.Width), input.CaretLocal.Height);
            }

            return new Rect(box.ContentX, box.ContentY, 1, Math.Max(1f, box.ContentHeight));
        }
        // ---------------------------------------------------------------- composition

        /// <summary>Upper bound on a suspended composition string, longer updates are truncated.</summary>
        public const int MaxCompositionLength = 4096;

        /// <summary>
        /// Ends any in-flight IME composition of <paramref name="input"/>, committing its text when
        /// <paramref name="commit"/> is set and the input is editable. Resets the OS IME unless
        /// <paramref name="notifyPlatform"/> is false.
        /// </summary>
        internal void FinishComposition(InputElement input, bool commit, bool notifyPlatform = true)
        {
            // The composition state is cleared before the text is written, so ReplaceValueRange
            // and its input handlers see a plain value. A commit inserts the text at the
            // composition start. Otherwise, or on a readonly or disabled input, the caret
            // collapses there and the text is dropped.
            if (!input.IsComposing) return;
            string text = input.CompositionText;
            int at = input.CompositionStart;
            input.SetCompositionState("", 0, 0, 0);
            if (commit && !input.ReadOnly && !input.IsDisabled)
                ReplaceValueRange(input, at, at, text);
            else
                input.SetSelectionCore(at, at);
            // If the commit was rejected (readonly/disable race), still reset even though the IME composition is now empty.
            if (notifyPlatform && IsActive(input))
                _textInput?.ResetComposition();
        }

        /// <summary>
        /// Applies an IME composition update: inserts/replaces the suspended text range at the
        /// engine's own caret. An empty <paramref name="text"/> cancels the composition.
        /// </summary>
        internal void UpdateComposition(InputElement input, string text, int selStart, int selEnd)
        {
            // The update is truncated first, so a long update keeps its first 4096 chars without
            // splitting a surrogate pair. An empty update ends the composition without inserting
            // anything and puts the caret at its start.
            text = Truncate(text, MaxCompositionLength);
            if (text.Length == 0)
            {
                if (!input.IsComposing) return;
                int at = input.CompositionStart;
                input.SetCompositionState("", 0, 0, 0);
                input.SetSelectionCore(at, at);
                return;
            }

            int start;
            // A new composition first deletes the current selection, so composing over a selection
            // replaces it; an ongoing composition keeps its original start. The composed text is
            // kept as composition state and is not written into the value.
            if (input.IsComposing)
            {
                start = input.CompositionStart;
            }
            else
            {
                if (input.SelectionStart != input.SelectionEnd)
                    ReplaceValueRange(input, input.SelectionStart, input.SelectionEnd, "");
                start = input.SelectionStart;
            }

            // Deleting the selection dispatched an input event, and a handler of it may have
            // detached the input; in that case no composition is started.
            if (!input.IsAttached) return;
            input.SetSelectionCore(start, start);
            input.SetCompositionState(text, start, selStart, selEnd);
        }

        /// <summary>Final (non-composition) text from the IME or keyboard: commits any in-flight
        /// composition first, then replaces the current selection.</summary>
        internal void CommitText(InputElement input, string text)
        {
            // While composing, the committed string replaces the composition: the composition is
            // dropped and the text goes in at its start. Otherwise the text replaces the
            // selection, or is inserted at a collapsed caret.
            if (input.IsComposing)
            {
                int at = input.CompositionStart;
                input.SetCompositionState("", 0, 0, 0);
                ReplaceValueRange(input, at, at, text);
            }
            else
            {
                ReplaceValueRange(input, input.SelectionStart, input.SelectionEnd, text);
            }
        }
        // ---------------------------------------------------------------- editing

        /// <summary>
        /// The single document-write path: replaces <c>value[start,end)</c> with <paramref name="text"/>
        /// (sanitized for single-line), updates selection, pushes history and dispatches the
        /// `input` event when the document actually changed. <paramref name="keepComposition"/> keeps
        /// an in-flight IME suspended range by remapping its offsets across the edit.
        /// </summary>
        internal void ReplaceValueRange(InputElement e, int start, int end, string text,
            bool keepComposition = false)
        {
            // Offsets are snapped by TextEditing.Snap and swapped if reversed, so callers may pass
            // anchor and focus in either order.
            text = e.SanitizeInsertedText(text);
            string old = e.Value;
            start = TextEditing.Snap(old, start);
            end = TextEditing.Snap(old, end);
            if (end < start) (start, end) = (end, start);
            // Enforce the length cap: keep as much of the insertion as fits, backing off a split surrogate pair.
            if ((long)old.Length - (end - start) + text.Length > 16777216L)
                text = Truncate(text, Math.Max(0, 16777216 - (old.Length - (end - start))));
            string value = old[..start] + text + old[end..];
            int caret = start + text.Length;
            int beforeFocus = e.SelectionFocus;
            bool changed;
            if (keepComposition && e.IsComposing)
            {
                // Typed while composing: keep the suspended range valid across the edit.
                string comp = e.CompositionText;
                int compStart = e.CompositionStart;
                int selS = e.CompositionSelectionStart;
                int selE = e.CompositionSelectionEnd;
                // For a composition at 10 and an edit replacing [2,4) with "xyz", the start moves
                // to 10 + 3 - 2 = 11. A start inside the edited range moves to the caret after the
                // insertion. The selection collapses at the composition start, and no history
                // entry is recorded.
                if (compStart >= end) compStart += text.Length - (end - start);
                else if (compStart > start) compStart = caret;
                changed = e.SetEditState(value, compStart, compStart);
                e.SetCompositionState(comp, compStart, selS, selE);
            }
            else
            {
                // Without a composition to keep, the caret lands right after the inserted text.
                changed = e.SetEditState(value, caret, caret);
                if (changed)
                {
                    // Classify for history coalescing of insert/delete streaks.
                    TextEditHistory.EditKind kind =
                        text.IndexOf('\n') >= 0 ? TextEditHistory.EditKind.Other
                        : (end - start) == 0 && text.Length > 0 ? TextEditHistory.EditKind.Insert
                        : text.Length == 0 && end > start ? TextEditHistory.EditKind.Delete
                        : TextEditHistory.EditKind.Other;
                    // Inserting text at a collapsed caret counts as Insert, and deleting a range
                    // with nothing inserted counts as Delete. Text containing a newline, or text
                    // replacing a range, counts as Other. beforeFocus and caret give the history
                    // the focus before and after the edit.
                    e.History.Record(e.Value, e.SelectionAnchor, e.SelectionFocus, kind, beforeFocus, caret);
                }
            }

            // The input event fires only on a real change, and only while the element is attached.
            if (changed && e.IsAttached)
                Dispatch(e, new InputEvent("input", e.Value), EventKind.Input, null);
        }

        /// <summary>
        /// Cuts to max chars without leaving a lone high surrogate. For "a" followed by an emoji
        /// stored as a surrogate pair, with max 2, s[1] is the high surrogate, so only "a" is kept.
        /// </summary>
        private static string Truncate(string s, int max)
        {
            if (s.Length <= max) return s;
            int end = max;
            if (end > 0 && char.IsHighSurrogate(s[end - 1])) end--;
            return s[..end];
        }
        // ---------------------------------------------------------------- timing

        /// <summary>Two clicks count as a multiple click when this close together (used without platform settings).</summary>
        private static readonly TimeSpan MultiClickInterval = TimeSpan.FromMilliseconds(500);

        /// <summary>
        /// Called after a frame: informs the OS input method of the active input's caret/selection changes.
        /// </summary>
        public void AfterFrame()
        {
            // Picks whichever client is bound, a built-in input or a custom one; a detached
            // element gets no notification.
            TextInputMethod? method = _textInput;
            if (method is null) return;
            ITextInputClient client;
            Element element;
            if (_activeClient is { } activeInput)
            {
                client = activeInput;
                element = activeInput.Element;
            }
            else if (_activeCustomClient is { } customClient && _activeCustomElement is { } customElement)
            {
                client = customClient;
                element = customElement;
            }
            else return;
            if (!element.IsAttached) return;
            TextInputOptions options = client.Options;
            // A change of options since binding forces a rebind before any state is sent. Built-in
            // inputs go through OnTextInputOptionsChanged, so their composition finishes first.
            if (!_hasNotifiedOptions || !options.Equals(_notifiedOptions))
            {
                if (element is InputElement bindingInput) OnTextInputOptionsChanged(bindingInput);
                else
                {
                    method.SetClient(null);
                    method.SetClient(client);
                    _notifiedOptions = options;
                    _hasNotifiedOptions = true;
                    _notifyPending = true;
                }
            }
            TextInputRange? composition = client.Composition;
            // Outside a composition, while any capture exists and a button is held, the
            // notification waits. The pointer release and cancel paths call AfterFrame again once
            // no buttons are down.
            if (composition is null && _lastPointerButtons != PointerButtons.None && _captures.Count > 0)
            {
                // While a captured pointer drag is in progress outside a composition, the notification
                // is deferred until the buttons are released.
                _notifyPending = true;
                return;
            }
            TextInputRange selection = client.Selection;
            Rect caret = client.GetCaretRect();
            int length = client.Length;
            // Nothing is sent unless forced, or unless the selection, composition, caret rect or
            // length differs from the last snapshot sent.
            if (!_notifyPending && selection == _notifiedSelection && composition == _notifiedComposition
                && caret == _notifiedCaret && length == _notifiedLength) return;
            _notifyPending = false;
            _notifiedSelection = selection;
            _notifiedComposition = composition;
            _notifiedCaret = caret;
            _notifiedLength = length;
            method.NotifyStateChanged();
        }

        // ---------------------------------------------------------------- engine-agnostic editing

        private bool EditingKeyAction(InputElement input, in RawKeyEvent raw, string logicalKey)
        {
            // Returns true when editing consumed the key. False lets DefaultKeyAction continue
            // with Tab handling and the scroll manager.
            KeyModifiers mods = raw.Modifiers;
            bool macConventions = Shortcuts.UseMacConventions;
            bool extend = (mods & KeyModifiers.Shift) != 0;
            // canMutate gates edits only; selection, copy and navigation still work on a readonly
            // input.
            bool canMutate = !input.IsDisabled && !input.ReadOnly;
            bool composing = input.IsComposing;
            // Shortcut matching uses the layout symbol, with the physical key as fallback.
            if (Shortcuts.IsPrimaryShortcut(mods))
            {
                // Shortcut keys are consumed even while composing; they only act outside a composition.
                switch (Shortcuts.ShortcutKey(raw.Key, logicalKey))
                {
                    // Select-all, copy, cut, paste and undo are consumed even when they cannot
                    // act; Ctrl+V on a readonly input does nothing, yet it never reaches
                    // scrolling.
                    case PhysicalKey.KeyA:
                        if (!composing) input.SetSelectionCore(0, input.Value.Length);
                        return true;
                    // Clipboard shortcuts defer to a text input method that handles them itself.
                    case PhysicalKey.KeyC:
                        if (!composing)
                            if (!(_textInput?.HandlesClipboardShortcuts ?? false))
                                Copy(input, cut: false);
                        return true;
                    case PhysicalKey.KeyX:
                        if (!composing && canMutate)
                            if (!(_textInput?.HandlesClipboardShortcuts ?? false))
                                Copy(input, cut: true);
                        return true;
                    case PhysicalKey.KeyV:
                        if (!composing && canMutate)
                            if (!(_textInput?.HandlesClipboardShortcuts ?? false))
                                Paste(input);
                        return true;
                    // Holding Shift turns the undo shortcut into redo.
                    case PhysicalKey.KeyZ:
                        if (!composing && canMutate)
                            UndoOrRedo(input, redo: extend);
                        return true;
                    case PhysicalKey.KeyY:
                        // The separate redo shortcut on Y is honoured only without Mac
                        // conventions; under them it is consumed and ignored.
                        if (composing || !canMutate || macConventions) return true;
                        UndoOrRedo(input, redo: true);
                        return true;
                }
            }

            // Under Mac conventions, Alt moves by word and Meta by line. Otherwise Control moves
            // by word and there is no line move.
            bool wordMove = macConventions ? (mods & KeyModifiers.Alt) != 0 : (mods & KeyModifiers.Control) != 0;
            bool lineMove = macConventions && (mods & KeyModifiers.Meta) != 0;
            string value = input.Value;
            int start = input.SelectionStart, end = input.SelectionEnd;
            int focus = input.SelectionFocus, anchor = input.SelectionAnchor;
            // EditingKey turns numpad keys whose logical key names a navigation key into that key,
            // so they share these cases.
            switch (EditingKey(raw.Key, logicalKey))
            {
                case PhysicalKey.Enter or PhysicalKey.NumpadEnter:
                    if (composing) return true;
                    // Multiline inputs insert a newline unless Ctrl or Meta is held. Every other
                    // Enter submits, even on a readonly input, as long as it is not disabled. The
                    // submit event bubbles, so a form element around the input submits too.
                    if (input.IsMultiline && (mods & (KeyModifiers.Control | KeyModifiers.Meta)) == 0)
                    {
                        if (canMutate) ReplaceValueRange(input, start, end, "\n");
                    }
                    else if (!input.IsDisabled)
                    {
                        Dispatch(input, new SubmitEvent(input.Value), EventKind.Submit, null);
                    }
                    return true;
                case PhysicalKey.Backspace or PhysicalKey.Delete:
                    if (composing || !canMutate) return true;
                    bool back = EditingKey(raw.Key, logicalKey) == PhysicalKey.Backspace;
                    // A collapsed selection is widened by one grapheme, by one word, or to the
                    // edge of the value, depending on the modifiers; in a password input a word
                    // step goes to the edge. An expanded selection is deleted as it is.
                    if (start == end)
                    {
                        if (back)
                            start = lineMove ? 0
                                : wordMove ? (input.IsPassword ? 0 : TextEditing.PreviousWordStart(value, start))
                                : TextEditing.PreviousGrapheme(value, start);
                        else
                            end = lineMove ? value.Length
                                : wordMove
                                    ? (input.IsPassword ? value.Length : TextEditing.NextWordEnd(value, end))
                                : TextEditing.NextGrapheme(value, end);
                    }

                    if (start != end)
                        ReplaceValueRange(input, start, end, "");
                    return true;
                case PhysicalKey.ArrowLeft or PhysicalKey.ArrowRight
                    or PhysicalKey.ArrowUp or PhysicalKey.ArrowDown
                    or PhysicalKey.Home or PhysicalKey.End:
                    if (composing) return true;
                    // Under Mac conventions, Ctrl with a navigation key is left unhandled here.
                    if ((mods & KeyModifiers.Control) != 0 && macConventions)
                        return false;
                    PhysicalKey nav = EditingKey(raw.Key, logicalKey);
                    bool right = nav is PhysicalKey.ArrowRight or PhysicalKey.End or PhysicalKey.ArrowDown;
                    // In a multiline input, Home and End join Up and Down as line moves, unless
                    // the Mac line modifier asks for moves to the ends of the value.
                    bool verticalMove = input.IsMultiline && !lineMove
                                        && nav is PhysicalKey.ArrowUp or PhysicalKey.ArrowDown or PhysicalKey.Home
                                            or PhysicalKey.End;
                    int next;
                    if (verticalMove
                        && TryGetFreshLayout(input, out TextLayout? verticalLayout, out RenderBox? _, out string _))
                    {
                        // Multiline: Up/Down move across display lines, Home/End go to the display line's edges.
                        var move = nav switch
                        {
                            PhysicalKey.Home => CaretMove.LineStart,
                            PhysicalKey.End => CaretMove.LineEnd,
                            PhysicalKey.ArrowUp => CaretMove.Up,
                            _ => CaretMove.Down
                        };
                        next = verticalLayout!.Move(new TextPosition(focus, TextAffinity.Upstream), move).Offset;
                    }
                    else if (nav is PhysicalKey.ArrowUp or PhysicalKey.ArrowDown or PhysicalKey.Home or PhysicalKey.End
                             || lineMove)
                    {
                        // Without a fresh wrapped layout there is no display line to move across.
                        next = right ? value.Length : 0;
                    }
                    else if (!extend && start != end)
                    {
                        next = right ? end : start; // collapse to that selection edge (native)
                    }
                    else if (wordMove)
                    {
                        next = input.IsPassword
                            ? (right ? value.Length : 0)
                            : (right ? TextEditing.NextWordEnd(value, focus) : TextEditing.PreviousWordStart(value, focus));
                    }
                    else
                    {
                        next = right ? TextEditing.NextGrapheme(value, focus) : TextEditing.PreviousGrapheme(value, focus);
                    }

                    // Any caret move ends the history coalescing streak, so typing after a move
                    // starts a new undo step. With Shift, the anchor stays and only the focus
                    // moves.
                    input.History.BreakCoalescing();
                    if (extend)
                        input.SetSelectionCore(anchor, next);
                    else
                        input.SetSelectionCore(next, next);
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Keys that are not on the numpad, and NumpadEnter, pass through unchanged. Other numpad
        /// keys take the navigation meaning of their logical key: one reporting "Home" acts as
        /// Home, while one reporting a digit keeps its numpad code and is not an editing key.
        /// </summary>
        private static PhysicalKey EditingKey(PhysicalKey physical, string logicalKey)
        {
            if (!PhysicalKeys.IsNumpad(physical) || physical == PhysicalKey.NumpadEnter)
                return physical;
            return logicalKey switch
            {
                "ArrowLeft" => PhysicalKey.ArrowLeft,
                "ArrowRight" => PhysicalKey.ArrowRight,
                "ArrowUp" => PhysicalKey.ArrowUp,
                "ArrowDown" => PhysicalKey.ArrowDown,
                "Home" => PhysicalKey.Home,
                "End" => PhysicalKey.End,
                "PageUp" => PhysicalKey.PageUp,
                "PageDown" => PhysicalKey.PageDown,
                "Delete" => PhysicalKey.Delete,
                "Insert" => PhysicalKey.Insert,
                _ => physical
            };
        }

        /// <summary>
        /// An in-flight composition is committed first, so undo acts on a complete value. History
        /// supplies the text plus anchor and focus. An input event follows only if the state
        /// changed and the input is still attached.
        /// </summary>
        private void UndoOrRedo(InputElement input, bool redo)
        {
            if (input.IsComposing) FinishComposition(input, commit: true);
            if (!(redo ? input.History.TryRedo(out string t, out int a, out int f) : input.History.TryUndo(out t, out a, out f))
                || !input.IsAttached) return;
            if (input.SetEditState(t, a, f))
                Dispatch(input, new InputEvent("input", input.Value), EventKind.Input, null);
        }

        /// <summary>
        /// Nothing is copied from a password input, from an empty selection, or without a
        /// clipboard. A clipboard write that throws when started aborts the operation, unless the
        /// exception is out-of-memory.
        /// </summary>
        private void Copy(InputElement input, bool cut)
        {
            if (input.IsPassword || input.SelectionStart == input.SelectionEnd) return;
            Clipboard? clipboard = Clipboard;
            if (clipboard == null) return;
            string selected = input.SelectedText;
            Task<bool> set;
            try { set = clipboard.SetTextAsync(selected); }
            catch (Exception ex) when (ex is not OutOfMemoryException) { return; }
            // Observe keeps a failing write from going unobserved.
            Observe(set);
            // A write that already failed keeps the text; a still-pending write lets the cut proceed.
            if (set.IsCompleted && (set.Status != TaskStatus.RanToCompletion || !set.Result)) return;
            if (cut) ReplaceValueRange(input, input.SelectionStart, input.SelectionEnd, "");
        }

        /// <summary>
        /// A read that has already completed is pasted inline, within the current key dispatch. A
        /// pending read is continued on the thread pool and posted back to the UI thread, where it
        /// is dropped unless the input is still attached and focused.
        /// </summary>
        private void Paste(InputElement input)
        {
            Clipboard? clipboard = Clipboard;
            if (clipboard == null) return;
            Task<string?> get;
            try { get = clipboard.GetTextAsync(); }
            catch (Exception ex) when (ex is not OutOfMemoryException) { return; }
            if (get.IsCompleted)
            {
                if (get.Status == TaskStatus.RanToCompletion)
                {
                    string? done = get.Result;
                    if (done is { Length: > 0 }) PasteInto(input, done);
                }

                return;
            }

            // The dispatcher is read now, on the UI thread, for the continuation to use. With no
            // dispatcher, a late result is dropped.
            IDispatcher? dispatcher = _root.Dispatcher;
            get.ContinueWith(t =>
            {
                if (t.Status != TaskStatus.RanToCompletion || t.Result is not { Length: > 0 } text) return;
                if (dispatcher is null) return;
                dispatcher.Post(() =>
                {
                    if (!input.IsAttached || !ReferenceEquals(_root.FocusManager.FocusedElement, input)) return;
                    // The posted paste runs outside any dispatch, so it opens its own bracket.
                    _root.BeginDispatch();
                    try
                    {
                        PasteInto(input, text);
                    }
                    finally
                    {
                        _root.EndDispatch();
                    }
                });
            }, TaskScheduler.Default);
        }

        /// <summary>
        /// The pasted text is capped to the same 16,777,216-char limit that ReplaceValueRange
        /// enforces, and any active composition is committed before it.
        /// </summary>
        private void PasteInto(InputElement input, string text)
        {
            if (input.IsDisabled || input.ReadOnly) return;
            if (input.IsComposing) FinishComposition(input, commit: true);
            ReplaceValueRange(input, input.SelectionStart, input.SelectionEnd,
                Platform.Clipboard.LimitLength(text, 16777216));
        }

        /// <summary>
        /// Reading Exception marks a faulted task as observed. For a pending task, a continuation
        /// that runs only on fault does the same.
        /// </summary>
        private static void Observe(Task task)
        {
            if (task.IsCompleted) { _ = task.Exception; return; }
            task.ContinueWith(
                static t => t.Exception,
                TaskContinuationOptions.OnlyOnFaulted | TaskContinuationOptions.ExecuteSynchronously);
        }
        // ---------------------------------------------------------------- text pointer editing

        private void TextPointerDown(InputElement input, in RawPointerEvent raw)
        {
            // Mouse presses with any button other than the left one leave the text selection
            // alone; touch and pen presses always count.
            if (raw.Device == PointerType.Mouse && raw.ChangedButton != PointerButtons.Left) return;
            if (input.IsComposing) FinishComposition(input, commit: true);
            if (!input.IsAttached) return;
            input.History.BreakCoalescing();
            PlatformSettings? settings = _root.PlatformSettings;
            // Platform settings supply the double-click time and distance, with touch using its
            // own distance. Without settings, 500 ms and 4 px apply.
            TimeSpan maxInterval = settings?.DoubleClickTime ?? MultiClickInterval;
            double maxDistance = settings == null ? MultiClickDistance
                : raw.Device == PointerType.Touch ? settings.TouchDoubleClickDistance : settings.DoubleClickDistance;
            TimeSpan clickInterval = raw.Timestamp - _lastClickTime;
            // A repeat needs the same input, nonzero timestamps, a non-negative gap within the
            // interval, and offsets within the distance on both axes. Presses at 1.0 s and 1.3 s,
            // 2 px apart, make a double click under the defaults. The count stops at 3, so a
            // fourth quick press stays a triple click.
            bool repeated = ReferenceEquals(_lastClickInput, input) && raw.Timestamp > TimeSpan.Zero
                && _lastClickTime > TimeSpan.Zero
                && clickInterval >= TimeSpan.Zero && clickInterval <= maxInterval
                && Math.Abs(raw.Position.X - _lastClickPosition.X) <= maxDistance
                && Math.Abs(raw.Position.Y - _lastClickPosition.Y) <= maxDistance;
            _clickCount = repeated ? Math.Min(_clickCount + 1, 3) : 1;
            _lastClickInput = input;
            _lastClickTime = raw.Timestamp;
            _lastClickPosition = raw.Position;

            int caret = HitTestInput(input, raw.Position);
            // Without a fresh layout, the press places the caret at the end of the value.
            if (caret < 0) caret = input.Value.Length;
            string value = input.Value;
            switch (_clickCount)
            {
                // Shift+click extends from the existing anchor. The anchor is remembered for mode
                // 1 drags.
                case 1:
                    if ((raw.Modifiers & KeyModifiers.Shift) != 0)
                        input.SetSelectionCore(input.SelectionAnchor, caret);
                    else
                        input.SetSelectionCore(caret, caret);
                    _dragAnchorStart = _dragAnchorEnd = input.SelectionAnchor;
                    break;
                // A double click selects the word at the caret, or the whole value of a password
                // input.
                case 2:
                    (int ws, int we) = input.IsPassword ? (0, value.Length) : TextEditing.WordAt(value, caret);
                    input.SetSelectionCore(ws, we);
                    _dragAnchorStart = ws;
                    _dragAnchorEnd = we;
                    break;
                default:
                    input.SetSelectionCore(0, value.Length);
                    break;
            }

            if (raw.Device == PointerType.Touch && _clickCount == 1)
            {
                // A touch single tap only places the caret without starting a drag selection.
                _dragInput = null;
                return;
            }

            // Capturing the pointer keeps moves routed to the input when the drag leaves its
            // bounds. The drag mode equals the click count.
            _dragInput = input;
            _dragPointer = raw.PointerId;
            _dragMode = _clickCount;
            SetCapture(raw.PointerId, input);
        }
        /// <summary>
        /// The bound text input client: either the built-in input's client, or a custom element
        /// with its client. The attach and detach paths leave at most one of the two set.
        /// </summary>
        private InputTextClient? _activeClient;
        private Element? _activeCustomElement;
        private ITextInputClient? _activeCustomClient;
        /// <summary>
        /// _notifyPending forces the next AfterFrame to notify. The _notified fields hold the last
        /// snapshot sent, which AfterFrame compares against to skip redundant notifications.
        /// </summary>
        private bool _notifyPending;
        private bool _hasNotifiedOptions;
        private TextInputOptions _notifiedOptions;
        private TextInputRange _notifiedSelection;
        private TextInputRange? _notifiedComposition;
        private Rect _notifiedCaret;
        private int _notifiedLength;
        /// <summary>
        /// Text drag selection state: the input being dragged, the drag mode (1 character, 2 word,
        /// 3 all), and the anchor range from the press.
        /// </summary>
        private InputElement? _dragInput;
        private int _dragMode;
        private int _dragAnchorStart;
        private int _dragAnchorEnd;
        /// <summary>
        /// The last text press, kept so the next press can count multiple clicks.
        /// </summary>
        private InputElement? _lastClickInput;
        private TimeSpan _lastClickTime;
        private Point _lastClickPosition;
        private int _clickCount;
        private const float MultiClickDistance = 4f;
        // ---------------------------------------------------------------- in-process drag

        /// <summary>
        /// One in-process HTML5 drag operation: the pointer driving it, its source element, the
        /// shared <see cref="DataTransfer"/>, the allowed effects and the pending result.
        /// </summary>
        private sealed class InProcessDrag
        {
            internal InProcessDrag(long pointerId, PointerType device, Element source,
                DataTransfer data, DragDropEffects allowedEffects)
            {
                PointerId = pointerId;
                Device = device;
                Source = source;
                Data = data;
                Allowed = allowedEffects;
            }

            internal long PointerId { get; }
            internal PointerType Device { get; }
            internal Element Source { get; }
            internal DataTransfer Data { get; }
            internal DragDropEffects Allowed { get; }
            /// <summary>
            /// Completed once, by drop or cancel; a later TrySetResult does nothing.
            /// </summary>
            internal TaskCompletionSource<DragDropEffects> Completion { get; } = new();
        }
    }
}
