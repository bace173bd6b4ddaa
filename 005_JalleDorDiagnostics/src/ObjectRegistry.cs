using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace JalleDor.Diagnostics;

// Gives every object a small stable id so it can be handed back by id and resolve to
// the same managed object. Ids are monotonic and an object keeps the same id for life.
// Targets are held weakly so the registry never keeps a dead element alive. Thread-safe.
public sealed class ObjectRegistry
{
    readonly object _gate = new();
    readonly ConditionalWeakTable<object, IdBox> _ids = new();
    readonly Dictionary<long, WeakReference> _objects = new();
    long _nextId;

    int _addsSincePurge;

    public int Count
    {
        get
        {
            lock (_gate)
                return _objects.Count;
        }
    }

    // Returns the object's id, assigning one on first sight. Id 0 is never assigned.
    public long GetOrAddId(object obj)
    {
        if (obj == null)
            throw new ArgumentNullException(nameof(obj));
        lock (_gate)
        {
            if (_ids.TryGetValue(obj, out var idBox))
                return idBox.Id;
            // Pre-increment makes the first id 1, leaving 0 free for the not-found case.
            long id = ++_nextId;
            // The weak table entry goes away with obj. The dictionary entry is removed lazily.
            _ids.Add(obj, new IdBox(id));
            _objects[id] = new WeakReference(obj);
            // Periodic dead-entry purge is amortized by add count.
            if (++_addsSincePurge >= 1024 && _objects.Count >= 1024)
                PurgeLocked();
            return id;
        }
    }

    public bool TryGetId(object obj, out long id)
    {
        if (obj == null)
            throw new ArgumentNullException(nameof(obj));
        lock (_gate)
        {
            if (_ids.TryGetValue(obj, out var idBox))
            {
                id = idBox.Id;
                return true;
            }
            id = 0;
            return false;
        }
    }

    public bool TryGetObject(long id, out object obj)
    {
        lock (_gate)
        {
            if (_objects.TryGetValue(id, out var wr))
            {
                obj = wr.Target;
                if (obj != null)
                    return true;
                // A dead target is dropped here rather than waiting for the next purge.
                _objects.Remove(id);
            }
        }
        obj = null;
        return false;
    }

    public bool TryGetObject<T>(long id, out T obj) where T : class
    {
        if (TryGetObject(id, out var o) && o is T typed)
        {
            obj = typed;
            return true;
        }
        obj = null;
        return false;
    }

    public bool Remove(object obj)
    {
        if (obj == null)
            throw new ArgumentNullException(nameof(obj));
        lock (_gate)
        {
            if (!_ids.TryGetValue(obj, out var idBox))
                return false;
            // After Remove, registering the same object again gives it a new, higher id.
            _ids.Remove(obj);
            _objects.Remove(idBox.Id);
            return true;
        }
    }

    public int Purge()
    {
        lock (_gate)
            return PurgeLocked();
    }

    /// <summary>
    /// Removes only entries whose target is gone and returns how many. Callers must hold _gate.
    /// </summary>
    int PurgeLocked()
    {
        _addsSincePurge = 0;
        List<long> dead = null;
        foreach (var kv in _objects)
        {
            if (!kv.Value.IsAlive)
                (dead ??= new List<long>()).Add(kv.Key);
        }
        if (dead == null)
            return 0;
        foreach (long id in dead)
            _objects.Remove(id);
        return dead.Count;
    }

    sealed class IdBox
    {
        public readonly long Id;

        public IdBox(long id)
        {
            Id = id;
        }
    }
}
