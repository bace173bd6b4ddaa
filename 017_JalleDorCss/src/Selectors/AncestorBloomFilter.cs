using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace JalleDor.Css.Selectors;

/// <summary>
/// A small counting Bloom filter over the tags, class names, and ids that appear on a virtual
/// stack of ancestor elements. Lets the index reject an entry whose ancestor-side anchors cannot
/// be present in the current ancestor chain without running the selector engine.
/// </summary>
/// <remarks>
/// <para>
/// Each hash sets two slots of a 1024-slot counting table; a bit set mirrors the non-zero slots for
/// fast probing. Counters that reach 255 are saturated and never decremented.
/// </para>
/// <para>
/// The filter is reference-equality sensitive: it tracks elements by identity through
/// <see cref="StyleElement.Parent"/>.
/// </para>
/// </remarks>
public sealed class AncestorBloomFilter
{
    /// <summary>
    /// Each probe uses 10 bits of the hash: bits 0-9 pick the first slot and bits 10-19 the second.
    /// 1024 slots span 16 words of the bit set.
    /// </summary>
    private const int SlotBits = 10;
    private const int SlotCount = 1 << SlotBits;
    private const uint SlotMask = SlotCount - 1;
    private const int WordCount = SlotCount / 64;

    // The filter probes two slots per hash.
    private const uint FnvOffset = 2166136261u;
    private const uint FnvPrime = 16777619u;
    private const uint SaltTag = 0x9E3779B9u;
    private const uint SaltClass = 0x85EBCA6Bu;
    private const uint SaltId = 0xC2B2AE35u;

    /// <summary>
    /// A bit in _bits is set exactly when its counter is non-zero, so a probe reads one word
    /// instead of a counter.
    /// </summary>
    private readonly byte[] _counts = new byte[SlotCount];
    private readonly ulong[] _bits = new ulong[WordCount];
    private readonly List<StyleElement> _stack = new List<StyleElement>();
    /// <summary>
    /// _hashOffsets[k] is the index in _pushedHashes where the hashes of _stack[k] begin, letting
    /// Pop undo exactly that element's hashes.
    /// </summary>
    private readonly List<int> _hashOffsets = new List<int>();
    private readonly List<uint> _pushedHashes = new List<uint>();
    private readonly List<StyleElement> _pending = new List<StyleElement>();
    private bool _dirty;
    private bool _hasSaturated;

    /// <summary>
    /// Number of elements currently on the virtual ancestor stack. Useful for tests and diagnostics.
    /// </summary>
    public int Depth
    {
        get { return _stack.Count; }
    }

    /// <summary>
    /// Cumulative count of <see cref="MayContainAll(in AncestorFilterHashes)"/> invocations that reached the Bloom
    /// probe (i.e. passed the <see cref="AncestorFilterHashes.IsEmpty"/> short-circuit). Reset by <see cref="ResetStats"/>.
    /// </summary>
    internal long BloomChecks { get; private set; }

    /// <summary>
    /// Cumulative count of <see cref="MayContainAll(in AncestorFilterHashes)"/> rejections (i.e. at least one
    /// populated slot returned false).
    /// </summary>
    internal long BloomRejections { get; private set; }

    /// <summary>
    /// Resets the bloom-probe counters.
    /// </summary>
    internal void ResetStats()
    {
        BloomChecks = 0;
        BloomRejections = 0;
    }

    /// <summary>
    /// Empties the virtual ancestor stack and its Bloom buffers but keeps the scratch buffers.
    /// </summary>
    public void Reset()
    {
        int oldCount = _stack.Count;

        // When nothing was added since the last clear, the counters are already zero and only the
        // lists need emptying.
        if (_dirty)
        {
            // WordCount * 6 is 96 hashes, at most 192 slot decrements, which is the cutoff against
            // clearing all 1024 counters and 16 words. A saturated counter cannot be undone by
            // decrements, so saturation forces the full clear.
            if (!_hasSaturated && _pushedHashes.Count > 0 && _pushedHashes.Count <= WordCount * 6)
            {
                // Few hashes pushed: undo them one by one instead of clearing
                // the full 1024-slot array.
                Span<uint> pushed = CollectionsMarshal.AsSpan(_pushedHashes);
                for (int i = pushed.Length - 1; i >= 0; --i)
                {
                    RemoveHash(pushed[i]);
                }

                _pushedHashes.Clear();
                _hashOffsets.Clear();
                _stack.Clear();
                _dirty = false;
                return;
            }

            Array.Clear(_counts, 0, SlotCount);
            Array.Clear(_bits, 0, WordCount);
            _dirty = false;
            _hasSaturated = false;
        }

        if (oldCount > 0)
        {
            _stack.Clear();
        }

        if (_hashOffsets.Count > 0)
        {
            _hashOffsets.Clear();
        }

        if (_pushedHashes.Count > 0)
        {
            _pushedHashes.Clear();
        }
    }

    /// <summary>
    /// Marks <paramref name="element"/> as one of the active ancestors.
    /// </summary>
    public void Push(StyleElement element)
    {
        if (element == null)
        {
            throw new ArgumentNullException(nameof(element));
        }

        _stack.Add(element);
        // The offset is recorded before AddElement appends this element's hashes.
        _hashOffsets.Add(_pushedHashes.Count);
        AddElement(element);
    }

    /// <summary>
    /// Removes the most recently pushed ancestor. Safe to call when the stack is empty.
    /// </summary>
    public void Pop()
    {
        int last = _stack.Count - 1;
        if (last < 0)
        {
            return;
        }

        _stack.RemoveAt(last);
        int offset = _hashOffsets[last];
        _hashOffsets.RemoveAt(last);
        Span<uint> pushed = CollectionsMarshal.AsSpan(_pushedHashes);
        for (int i = pushed.Length - 1; i >= offset; --i)
        {
            RemoveHash(pushed[i]);
        }

        _pushedHashes.RemoveRange(offset, pushed.Length - offset);

        // Once the whole virtual stack has been popped, a saturated filter is cleared so it
        // does not keep stale saturated slots.
        if (last == 0 && _hasSaturated)
        {
            ClearBuffers();
        }
    }

    /// <summary>
    /// Removes a specific pushed element. If the element happens to be the top of the stack, this is
    /// equivalent to <see cref="Pop()"/>; otherwise only the element's hashes are removed from the
    /// Bloom counters.
    /// </summary>
    public void Pop(StyleElement element)
    {
        if (element == null)
        {
            throw new ArgumentNullException(nameof(element));
        }

        int last = _stack.Count - 1;
        if (last >= 0 && ReferenceEquals(_stack[last], element))
        {
            Pop();
            return;
        }

        int index = -1;
        for (int i = last - 1; i >= 0; --i)
        {
            if (ReferenceEquals(_stack[i], element))
            {
                index = i;
                break;
            }
        }

        if (index < 0)
        {
            RemoveElement(element);
        }
        else
        {
            // Drop the element's recorded hashes so a later Pop or Reset does not undo them again.
            int start = _hashOffsets[index];
            int removed = _hashOffsets[index + 1] - start;
            Span<uint> pushed = CollectionsMarshal.AsSpan(_pushedHashes);
            for (int i = start + removed - 1; i >= start; --i)
            {
                RemoveHash(pushed[i]);
            }

            _pushedHashes.RemoveRange(start, removed);
            for (int k = index + 1; k < _hashOffsets.Count; ++k)
            {
                _hashOffsets[k] -= removed;
            }
        }

        // An empty but saturated filter is cleared immediately.
        if (_stack.Count == 0 && _hasSaturated)
        {
            ClearBuffers();
        }
    }

    /// <summary>
    /// Rebuilds the stack and Bloom buffers from the parent chain of <paramref name="element"/>.
    /// </summary>
    public void BuildFromAncestors(StyleElement element)
    {
        if (element == null)
        {
            throw new ArgumentNullException(nameof(element));
        }

        Reset();

        StyleElement? parent = element.Parent;
        if (parent == null)
        {
            return;
        }

        _pending.Clear();

        try
        {
            // _pending is filled innermost-first, then pushed in reverse so the root goes first
            // and _stack stays outermost-first.
            for (StyleElement? cursor = parent; cursor != null; cursor = cursor.Parent)
            {
                _pending.Add(cursor);
            }

            for (int i = _pending.Count - 1; i >= 0; --i)
            {
                Push(_pending[i]);
            }
        }
        finally
        {
            // Clearing in finally keeps the scratch list from holding elements after the call.
            _pending.Clear();
        }
    }

    /// <summary>
    /// Synchronises the pushed virtual-ancestor stack with <paramref name="element"/>'s actual parent chain.
    /// Unlike <see cref="BuildFromAncestors"/>, this method keeps the part of the existing virtual stack that is
    /// shared with the chain from the root; it pops only the stale entries and pushes the missing ancestors
    /// outermost first. Only the virtual stack and Bloom buckets are mutated.
    /// </summary>
    public void SyncToParentOf(StyleElement element)
    {
        if (element == null)
        {
            throw new ArgumentNullException(nameof(element));
        }

        StyleElement? parent = element.Parent;
        int pushedCount = _stack.Count;

        // An orphan has no ancestors: pop a short unsaturated stack in place, otherwise reset
        // the buffers.
        if (parent == null)
        {
            if (pushedCount > 0)
            {
                // A saturated filter goes straight to Reset, which clears the whole table.
                if (pushedCount <= 4 && !_hasSaturated)
                {
                    while (_stack.Count > 0)
                    {
                        Pop();
                    }
                }
                else
                {
                    Reset();
                }
            }

            return;
        }

        // The parent is already the top of the virtual stack.
        if (pushedCount > 0 && ReferenceEquals(_stack[pushedCount - 1], parent))
        {
            return;
        }

        // The stack top is the grandparent: push the parent in place.
        if (pushedCount > 0 && ReferenceEquals(parent.Parent, _stack[pushedCount - 1]))
        {
            Push(parent);
            return;
        }

        // Nothing is on the stack yet and the parent is itself a root.
        if (pushedCount == 0 && parent.Parent == null)
        {
            Push(parent);
            return;
        }

        // The parent sits just below the stack top: pop one entry.
        if (pushedCount >= 2 && ReferenceEquals(_stack[pushedCount - 2], parent))
        {
            Pop();
            return;
        }

        // The parent sits deeper in the stack: pop everything above it.
        int examined = pushedCount - 3;
        for (int i = examined; i >= 0; --i)
        {
            if (ReferenceEquals(_stack[i], parent))
            {
                while (_stack.Count > i + 1)
                {
                    Pop();
                }

                return;
            }
        }

        // General case: find the longest common run from the root between the existing
        // virtual stack (outmost-first) and the new parent chain (innermost-first), pop the rest
        // of the stack, then push the remaining ancestors.
        _pending.Clear();
        try
        {
            for (StyleElement? cursor = parent; cursor != null; cursor = cursor.Parent)
            {
                _pending.Add(cursor);
            }

            // _pending is innermost-first: _pending[i] is at depth (Count - 1 - i) from the root.
            // _stack is outmost-first: _stack[j] is at depth j from the root.
            // The shared run means:
            //   _stack[k] == _pending[pendingCount - 1 - k]  for k = 0..common-1
            int pendingCount = _pending.Count;
            int limit = pushedCount < pendingCount ? pushedCount : pendingCount;
            int common = 0;

            // Example: stack [html, body, div] and parent chain main, body, html give _pending
            // [main, body, html]. common reaches 2, div is popped and main is pushed.
            while (common < limit &&
                   ReferenceEquals(_stack[common], _pending[pendingCount - 1 - common]))
            {
                ++common;
            }

            // Nothing is shared with the new chain, so the whole stack is dropped at once.
            if (common == 0)
            {
                Reset();
            }
            else
            {
                while (_stack.Count > common)
                {
                    Pop();
                }
            }

            for (int i = pendingCount - 1 - common; i >= 0; --i)
            {
                Push(_pending[i]);
            }
        }
        finally
        {
            _pending.Clear();
        }
    }

    /// <summary>
    /// True if both slots probed by <paramref name="hash"/> are set. False positives are
    /// expected; false negatives are not.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public bool MayContain(uint hash)
    {
        // Example: hash 0xABCDE probes slot 222 (word 3, bit 30) and slot 687 (word 10, bit 47).
        uint first = hash & SlotMask;
        // The second slot is read only when the first is set.
        if ((_bits[first >> 6] & (1UL << (int)(first & 63))) == 0)
        {
            return false;
        }

        uint second = (hash >> SlotBits) & SlotMask;
        return (_bits[second >> 6] & (1UL << (int)(second & 63))) != 0;
    }

    /// <summary>
    /// True if every populated hash of <paramref name="hashes"/> may be present in the filter. False positives are
    /// expected; false negatives are not.
    /// </summary>
    /// <remarks>
    /// Empty digests are admitted without probing and are not counted.
    /// </remarks>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal bool MayContainAll(in AncestorFilterHashes hashes)
    {
        uint h0 = hashes.H0;
        if (h0 == 0)
        {
            // No ancestor anchor was extracted; admit the entry.
            return true;
        }

        // BloomChecks counts calls, not probes, and one call adds at most one rejection.
        ++BloomChecks;
        if (!MayContain(h0))
        {
            ++BloomRejections;
            return false;
        }

        // Probing stops at the first zero slot, since Build leaves no populated slot after an
        // empty one.
        uint h1 = hashes.H1;
        if (h1 == 0)
        {
            return true;
        }

        if (!MayContain(h1))
        {
            ++BloomRejections;
            return false;
        }

        uint h2 = hashes.H2;
        if (h2 == 0)
        {
            return true;
        }

        if (!MayContain(h2))
        {
            ++BloomRejections;
            return false;
        }

        uint h3 = hashes.H3;
        if (h3 == 0)
        {
            return true;
        }

        if (!MayContain(h3))
        {
            ++BloomRejections;
            return false;
        }

        return true;
    }

    /// <summary>
    /// FNV-1a style hash of a tag name (case-insensitive on ASCII letters, matching the parser's tag
    /// normalization). Callers should cache the result per interned tag string.
    /// </summary>
    public static uint HashTag(string tag)
    {
        uint h = 0x1F2BE47Cu;
        for (int i = 0; i < tag.Length; ++i)
        {
            char c = tag[i];
            // Only ASCII A-Z are folded; other letters keep their case.
            if (c >= 'A' && c <= 'Z')
            {
                c = (char)(c + 32);
            }

            h = (h ^ c) * FnvPrime;
        }

        return Finalize(h);
    }

    /// <summary>
    /// FNV-1a style hash of a class name (exact match, matching CSS class identifier handling).
    /// </summary>
    public static uint HashClass(string className)
    {
        uint h = 0x04F757AEu;
        for (int i = 0; i < className.Length; ++i)
        {
            h = (h ^ className[i]) * FnvPrime;
        }

        return Finalize(h);
    }

    /// <summary>
    /// FNV-1a style hash of an element id.
    /// </summary>
    public static uint HashId(string id)
    {
        uint h = 0x43AE33F0u;
        for (int i = 0; i < id.Length; ++i)
        {
            h = (h ^ id[i]) * FnvPrime;
        }

        return Finalize(h);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static uint Finalize(uint h)
    {
        // MurmurHash3-style avalanche. The low 20 bits select the two probed slots, so they
        // need more entropy than raw FNV provides. Zero is reserved for "no hash".
        h ^= h >> 16;
        h *= SaltClass;
        h ^= h >> 13;
        h *= SaltId;
        h ^= h >> 16;
        return h == 0 ? 1u : h;
    }

    private void AddElement(StyleElement element)
    {
        string tag = element.Tag;
        if (!string.IsNullOrEmpty(tag))
        {
            AddHash(HashTag(tag));
        }

        string id = element.Id;
        if (!string.IsNullOrEmpty(id))
        {
            AddHash(HashId(id));
        }

        IReadOnlyList<string> classes = element.Classes;
        // The list and array branches avoid interface calls. All three branches add the same
        // hashes in the same order.
        if (classes is List<string> classList)
        {
            Span<string> span = CollectionsMarshal.AsSpan(classList);
            for (int i = 0; i < span.Length; ++i)
            {
                string cls = span[i];
                if (!string.IsNullOrEmpty(cls))
                {
                    AddHash(HashClass(cls));
                }
            }
        }
        else if (classes is string[] classArray)
        {
            for (int i = 0; i < classArray.Length; ++i)
            {
                string cls = classArray[i];
                if (!string.IsNullOrEmpty(cls))
                {
                    AddHash(HashClass(cls));
                }
            }
        }
        else
        {
            int count = classes.Count;
            for (int i = 0; i < count; ++i)
            {
                string cls = classes[i];
                if (!string.IsNullOrEmpty(cls))
                {
                    AddHash(HashClass(cls));
                }
            }
        }
    }

    private void RemoveElement(StyleElement element)
    {
        string tag = element.Tag;
        if (!string.IsNullOrEmpty(tag))
        {
            RemoveHash(HashTag(tag));
        }

        string id = element.Id;
        if (!string.IsNullOrEmpty(id))
        {
            RemoveHash(HashId(id));
        }

        // This must hash the same non-empty strings AddElement did, or the counters drift.
        IReadOnlyList<string> classes = element.Classes;
        int count = classes.Count;
        for (int i = 0; i < count; ++i)
        {
            string cls = classes[i];
            if (!string.IsNullOrEmpty(cls))
            {
                RemoveHash(HashClass(cls));
            }
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private void AddHash(uint hash)
    {
        _dirty = true;
        _pushedHashes.Add(hash);
        IncrementSlot(hash & SlotMask);
        IncrementSlot((hash >> SlotBits) & SlotMask);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private void RemoveHash(uint hash)
    {
        DecrementSlot(hash & SlotMask);
        DecrementSlot((hash >> SlotBits) & SlotMask);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private void IncrementSlot(uint slot)
    {
        byte current = _counts[slot];
        // The bit is set only on the step from zero to one.
        if (current == 0)
        {
            _counts[slot] = 1;
            _bits[slot >> 6] |= 1UL << (int)(slot & 63);
            return;
        }

        if (current < byte.MaxValue)
        {
            _counts[slot] = (byte)(current + 1);
            // Reaching 255 marks the filter saturated. That counter is never decremented again, so
            // it stays set until a full clear.
            if (current == 254)
            {
                _hasSaturated = true;
            }
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private void DecrementSlot(uint slot)
    {
        byte current = _counts[slot];
        // A saturated counter may stand for more hashes than it can count, so decrementing could
        // clear a slot still in use.
        if (current == byte.MaxValue)
        {
            return;
        }

        // A counter already at zero is left at zero.
        if (current > 1)
        {
            _counts[slot] = (byte)(current - 1);
        }
        else if (current == 1)
        {
            _counts[slot] = 0;
            _bits[slot >> 6] &= ~(1UL << (int)(slot & 63));
        }
    }

    /// <summary>
    /// Also resets _hasSaturated, since no counter is at 255 after the clear.
    /// </summary>
    private void ClearBuffers()
    {
        Array.Clear(_counts, 0, SlotCount);
        Array.Clear(_bits, 0, WordCount);
        _dirty = false;
        _hasSaturated = false;
    }
}
