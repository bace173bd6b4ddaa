using System.Runtime.CompilerServices;
using JalleDor.UI;
using JalleDor.Layout;
using JalleDor.Platform;
using Direction = JalleDor.Layout.Direction;

namespace JalleDor.Controls.Primitives;

/// <summary>
/// Framework-neutral rover state over an ordered <see cref="ItemCollection{TKey}" />: tracks the current item key and the single
/// tab stop. When no options are supplied, <see cref="RovingFocusOptions.Default" /> is used.
/// </summary>
public sealed class RovingFocusGroup<TKey>
{
    private TKey _current;
    private bool _hasCurrent;

    /// <summary>
    /// A null items collection throws; a null options value falls back to
    /// RovingFocusOptions.Default.
    /// </summary>
    public RovingFocusGroup(ItemCollection<TKey> items, RovingFocusOptions? options = null)
    {
        Items = items ?? throw new ArgumentNullException(nameof(items));
        Options = options ?? RovingFocusOptions.Default;
    }

    public ItemCollection<TKey> Items { get; }
    public RovingFocusOptions Options { get; set; }

    /// <summary>Key of the item with tabindex 0 (current, else the first enabled item); false when empty / all disabled.</summary>
    public bool TryGetTabStop(out TKey key)
    {
        // `_hasCurrent` distinguishes an explicit current key (models the tab stop) from the `default(TKey)` sentinel, so a
        // legitimate `0` key isn't misread as unset.
        if (_hasCurrent && Items.TryGet(_current, out var current) && !current.Disabled)
        {
            key = _current;
            return true;
        }

        // Used when no current key was set, or the current key was unregistered or became
        // disabled: the first enabled item takes the tab stop.
        foreach (var item in Items.EnabledItems)
        {
            key = item.Key;
            return true;
        }

        // Empty collection or every item disabled: no tab stop, and callers must ignore the
        // default key.
        key = default!;
        return false;
    }

    /// <summary><c>0</c> only for the tab-stop item; <c>-1</c> for others (or an unknown key).</summary>
    public int GetTabIndex(TKey key)
    {
        var index = Items.IndexOf(key);
        // An unknown key returns -1 before the tab stop is computed.
        if (index < 0)
        {
            return -1;
        }

        // Positions are compared by index, so the tab-stop key is matched the way the collection
        // matches keys.
        return TryGetTabStop(out var tabStop) && Items.IndexOf(tabStop) == index ? 0 : -1;
    }

    public void OnItemFocused(TKey key) { _current = key; _hasCurrent = true; }

    /// <summary>Core arrow/Home/End rover; updates current on success. When nothing matches (not a rover key, or no enabled
    /// target), <paramref name="target"/> is default and `false` — the caller doesn't preventDefault or focus.</summary>
    public bool HandleKeyDown(string key, KeyModifiers modifiers, TKey focusedKey, out TKey target)
    {
        target = default!;
        var focusedIndex = Items.IndexOf(focusedKey);
        // The predicate skips disabled items. A negative result means the key was not a rover key
        // or no enabled target was found.
        var index = RovingFocus.HandleKeyDown(key, modifiers, focusedIndex, Items.Count, i => !Items[i].Disabled, Options);
        if (index < 0)
        {
            return false;
        }

        target = Items[index].Key;
        // Recording the target as current moves the tab stop along with focus.
        OnItemFocused(target);
        return true;
    }
}

/// <summary>
/// Group-scoped roving-focus state, runtime-only (Provide / Use under JalleDor.UI; never escapes this project).
/// Items register themselves and are kept sorted in document order.
/// </summary>
internal sealed class RovingGroupScope
{
    /// <summary>
    /// Items read Value in Build, so every Bump rebuilds them with fresh tab indexes.
    /// </summary>
    public readonly State<int> Version = new(0);   // bumps when items register/unregister or the tab stop changes

    /// <summary>Items are keyed by the item's value, or by a per-item sentinel when no value is set.</summary>
    public RovingGroupScope() { Items = new ItemCollection<object>(); Model = new RovingFocusGroup<object>(Items); }
    public ItemCollection<object> Items { get; }            // registration order is document order after sorts
    public RovingFocusGroup<object> Model { get; }

    public void Bump() => Version.Value = Version.Peek() + 1;

    public void SortByDocumentOrder()
    {
        // Items without a rendered element compare equal to everything, so they don't force an
        // order.
        Items.Sort((a, b) =>
        {
            var ea = a.Tag is Component segA ? DismissableLayer.FirstElement(segA) : null;
            var eb = b.Tag is Component segB ? DismissableLayer.FirstElement(segB) : null;
            return ea is null || eb is null ? 0 : Element.CompareTreeOrder(ea, eb);
        });
    }

    public Element? ElementOf(object key) =>
        Items.TryGet(key, out var item) && item.Tag is Component seg ? DismissableLayer.FirstElement(seg) : null;
}

/// <summary>Shared root for roving-focus groups: container markup, registration, and descendant keyboard handling.</summary>
public sealed class RovingFocusGroup : Component
{
    private readonly RovingGroupScope _scope = new();

    public Orientation? Orientation { get; set; }
    public Direction Dir { get; set; }
    public bool Loop { get; set; }
    public bool AsChild { get; set; }
    public NodeList? Children { get; set; }
    public ClassValue? Class { get; set; }
    public StyleValue? Style { get; set; }

    [CaptureUnmatchedAttributes]
    public AttributeDictionary? Attributes { get; set; }

    protected override Node Build()
    {
        // Rebuilt on every build so changes to Orientation, Dir or Loop reach the model before the
        // next key press.
        _scope.Model.Options = new RovingFocusOptions { Orientation = Orientation, Direction = Dir, Loop = Loop };

        var host = new Div();
        // Both orientation attributes are written only when Orientation is set; otherwise neither
        // is present.
        if (Orientation is { } o)
        {
            host.Attributes["data-orientation"] = o == Primitives.Orientation.Horizontal ? "horizontal" : "vertical";
        }
        if (Orientation is { } o2)
        {
            host.Attributes["aria-orientation"] = o2 == Primitives.Orientation.Horizontal ? "horizontal" : "vertical";
        }
        PartProps.Apply(host, Class, Style, Attributes);

        // With AsChild the host's attributes are merged onto the single child instead of wrapping
        // it in a div.
        var body = AsChild ? Slot.Merge(host, Slot.SingleChild(Children)) : WithChildren(host, Children);
        return Provide(_scope, body);
    }

    private static Div WithChildren(Div d, NodeList? children)
    {
        d.Children = children ?? new NodeList();
        return d;
    }

    /// <summary>
    /// PropsEqual and AdoptProps must list the same properties, or a changed prop is either never
    /// adopted or never noticed.
    /// </summary>
    protected override bool PropsEqual(Component other) => other is RovingFocusGroup o &&
        Nullable.Equals(Orientation, o.Orientation) && Dir == o.Dir && Loop == o.Loop && AsChild == o.AsChild &&
        Equals(Children, o.Children) && Equals(Class, o.Class) && Equals(Style, o.Style) && Equals(Attributes, o.Attributes);

    protected override void AdoptProps(Component other)
    {
        var o = (RovingFocusGroup)other;
        Orientation = o.Orientation; Dir = o.Dir; Loop = o.Loop; AsChild = o.AsChild;
        Children = o.Children; Class = o.Class; Style = o.Style; Attributes = o.Attributes;
    }
}

/// <summary>Roving item: registers with the enclosing group and takes part in its single tab stop.</summary>
public sealed class RovingFocusGroupItem : Component
{
    private RovingGroupScope? _scope;

    public bool Focusable { get; set; } = true;
    public object? Value { get; set; }
    public bool Active { get; set; }
    public bool AsChild { get; set; }
    public NodeList? Children { get; set; }
    public ClassValue? Class { get; set; }
    public StyleValue? Style { get; set; }

    [CaptureUnmatchedAttributes]
    public AttributeDictionary? Attributes { get; set; }

    /// <summary>The item's collection key: the public <see cref="Value" /> when set, otherwise a single stable instance sentinel
    /// (unknown to the caller) so siblings never alias each other.</summary>
    private readonly object _autoKey = new();
    /// <summary>
    /// Changing Value changes the key, which reruns the registration effect under the new key.
    /// </summary>
    private object ItemKey => Value ?? _autoKey;

    protected override Node Build()
    {
        var scope = Use<RovingGroupScope>();
        _scope = scope;
        // Reading Version subscribes this item to the group's bumps.
        _ = scope.Version.Value;

        var key = ItemKey;
        // Before registration the tab index comes from Active alone; after it, the model decides.
        var host = new Div
        {
            TabIndex = scope.Items.Contains(key) ? scope.Model.GetTabIndex(key) : Active ? 0 : -1,
            OnKeyDown = OnKeyDown,
            OnFocus = _ => { scope.Model.OnItemFocused(ItemKey); scope.Bump(); },
        };
        host.Attributes["data-aw-collection-item"] = "";
        if (!Focusable)
        {
            host.Attributes["data-disabled"] = "";
        }
        PartProps.Apply(host, Class, Style, Attributes);

        // Keyed on key and Focusable, so either change unregisters the old entry and registers it
        // again.
        UseEffect(() =>
        {
            // Captured so the cleanup removes the key that was registered, even if Value changes
            // later.
            var k = ItemKey;
            Register(scope, k);
            return () => { scope.Items.Unregister(k); scope.Bump(); };
        }, key, Focusable);

        if (AsChild)
        {
            return Slot.Merge(host, Slot.SingleChild(Children));
        }

        host.Children = Children ?? new NodeList();
        return host;
    }

    private void OnKeyDown(KeyEvent e)
    {
        var scope = _scope;
        if (scope is null || e.DefaultPrevented)
        {
            return;
        }
        // Only react when the event originated on this item; a descendant's key events bubble and must not drive roving focus.
        if (e.Target is not null)
        {
            // When the item's element can't be resolved, the key is handled without the origin
            // check.
            var thisElement = DismissableLayer.FirstElement(this);
            if (thisElement is not null && !ReferenceEquals(e.Target, thisElement))
            {
                return;
            }
        }
        var key = ItemKey;
        if (!scope.Model.HandleKeyDown(e.Key, e.Modifiers, key, out var target))
        {
            return;
        }

        e.PreventDefault();
        // Bump before focusing so the new tabindex="0" is already applied when focus() fires.
        scope.Bump();
        // When no move happens, such as Home on the first item, the target is this item and it
        // already has focus.
        if (!ReferenceEquals(target, key))
        {
            scope.ElementOf(target)?.Focus(new FocusOptions { Origin = FocusOrigin.Keyboard });
        }
    }

    private void Register(RovingGroupScope scope, object key)
    {
        // Tag = this lets the sort and ElementOf find this item's element. A non-focusable item is
        // registered as disabled.
        scope.Items.Register(key, null, !Focusable).Tag = this;
        if (Active)
        {
            // An Active item claims the tab stop when it registers.
            scope.Model.OnItemFocused(key);
        }
        // Effects can run in any mount order, so the collection is sorted again after each
        // registration.
        scope.SortByDocumentOrder();
        scope.Bump();
    }

    protected override bool PropsEqual(Component other) => other is RovingFocusGroupItem o &&
        Equals(Value, o.Value) && Focusable == o.Focusable && Active == o.Active && AsChild == o.AsChild &&
        Equals(Children, o.Children) && Equals(Class, o.Class) && Equals(Style, o.Style) && Equals(Attributes, o.Attributes);

    protected override void AdoptProps(Component other)
    {
        var o = (RovingFocusGroupItem)other;
        Value = o.Value; Focusable = o.Focusable; Active = o.Active; AsChild = o.AsChild;
        Children = o.Children; Class = o.Class; Style = o.Style; Attributes = o.Attributes;
    }
}
