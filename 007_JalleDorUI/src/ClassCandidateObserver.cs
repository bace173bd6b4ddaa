using System;
using System.Collections.Generic;

namespace JalleDor.UI;

/// <summary>
/// Reports CSS class names that become newly referenced, or are no longer referenced,
/// by the live element tree. The caller supplies the callbacks and decides what policy
/// should apply.
///
/// It watches the element tree: child insertion, child removal and class changes mark
/// it dirty, and the class attributes are re-read at the next <see cref="Flush"/>.
/// Added/removed names each appear at most once per flush.
/// </summary>
internal sealed class ClassCandidateObserver : ElementTreeObserver
{
    private readonly UIRoot _root;
    private readonly Action<IReadOnlyList<string>> _added;
    private readonly Action<IReadOnlyList<string>> _removed;

    private readonly HashSet<string> _live = new(StringComparer.Ordinal);
    private bool _dirty = true;    // first flush always walks, to seed _live

    public ClassCandidateObserver(UIRoot root, Action<IReadOnlyList<string>> added, Action<IReadOnlyList<string>> removed = null)
    {
        _root = root ?? throw new ArgumentNullException(nameof(root));
        // At least one callback is required. The exception names 'added' even when both callbacks
        // are missing.
        if (added == null && removed == null) throw new ArgumentNullException(nameof(added));
        _added = added;
        _removed = removed;
    }
    public override void OnChildInserted(Element parent, Element child) => _dirty = true;

    public override void OnChildRemoved(Element parent, Element child) => _dirty = true;

    public override void OnClassesChanged(Element element) => _dirty = true;

    /// <summary>
    /// Recomputes the live class-name set and reports both directions in one pass:
    /// names newly referenced and names no longer referenced.
    /// Does nothing when no mutation has been observed since the last recomputation.
    /// </summary>
    public void Flush()
    {
        if (!_dirty)
        {
            return;
        }

        // This is cleared before the walk and the callbacks, so tree changes made inside a
        // callback mark the observer dirty again for the next Flush.
        _dirty = false;

        var current = new HashSet<string>(StringComparer.Ordinal);
        // A null RootElement yields an empty set, so every live name is reported as removed.
        Collect(_root.RootElement, current);

        List<string> addedNames = null;
        List<string> removedNames = null;

        foreach (var name in current)
        {
            if (!_live.Contains(name)) (addedNames ??= new()).Add(name);
        }

        foreach (var name in _live)
        {
            if (!current.Contains(name)) (removedNames ??= new()).Add(name);
        }

        // The set is replaced before the callbacks run, so it stays current even if a callback
        // throws.
        _live.Clear();
        _live.UnionWith(current);

        // Removals are reported before additions, and each list is passed only when it is
        // non-empty.
        if (removedNames is { Count: > 0 }) _removed?.Invoke(removedNames);
        if (addedNames is { Count: > 0 }) _added?.Invoke(addedNames);
    }

    private static void Collect(Element element, HashSet<string> into)
    {
        if (element == null)
        {
            return;
        }

        var classes = element.GetAttribute("class");

        if (!string.IsNullOrEmpty(classes))
        {
            // A null separator splits on any whitespace, and empty runs are dropped. For example,
            // "a  b\tc" gives a, b and c.
            foreach (var token in classes.Split(null as char[], StringSplitOptions.RemoveEmptyEntries))
            {
                // Duplicates across elements collapse into one entry. Ordinal comparison keeps
                // "Btn" and "btn" apart.
                into.Add(token);
            }
        }

        foreach (var child in element.ElementChildren)
        {
            Collect(child, into);
        }
    }
}
