/*
 * Gates diagnostic events by category using a reference-counted 64-bit mask, and passes each event
 * to the handlers registered for its struct type. Enable raises a per-category count under the
 * shared lock and sets the category's bit on the first enable; disposing the returned token lowers
 * the count and clears the bit when it reaches zero. Subscribe appends to a copy-on-write handler
 * array per event type, and Write reads that array without locking, calling handlers only while
 * the category is enabled. With the feature switch off, Enable hands back a no-op token and
 * IsEnabled reports false.
 */
using System;
using System.Threading;

namespace JalleDor.Diagnostics;

public static class DiagnosticHub
{
    static readonly int[] s_counts = new int[64];
    static readonly object s_gate = new();
    static long s_mask;

    /// <summary>
    /// The unsigned cast rejects negative and too-large values in one comparison, e.g. category -1
    /// becomes 4294967295 and fails the bound.
    /// </summary>
    public static bool IsEnabled(DiagnosticCategory category)
        => DiagnosticsFeature.IsEnabled
            && (uint)(int)category < 64u
            && (Volatile.Read(ref s_mask) & (1L << (int)category)) != 0;

    public static long EnabledMask => Volatile.Read(ref s_mask);

    public static IDisposable Enable(DiagnosticCategory category)
    {
        int index = (int)category;
        if ((uint)index >= 64u)
            throw new ArgumentOutOfRangeException(nameof(category));
        if (!DiagnosticsFeature.IsEnabled)
            return EnableToken.None;

        lock (s_gate)
        {
            // Only the 0 to 1 transition sets the bit, e.g. enabling category 3 twice leaves a
            // count of 2 and the bit stays set until both tokens are disposed.
            if (s_counts[index]++ == 0)
                Volatile.Write(ref s_mask, s_mask | (1L << index));
        }
        return new EnableToken(index);
    }

    static void Release(int index)
    {
        lock (s_gate)
        {
            // Keeps the count from going below zero.
            if (s_counts[index] == 0)
                return;
            if (--s_counts[index] == 0)
                Volatile.Write(ref s_mask, s_mask & ~(1L << index));
        }
    }

    public static IDisposable Subscribe<TEvent>(DiagnosticHandler<TEvent> handler)
        where TEvent : struct
    {
        if (handler == null)
            throw new ArgumentNullException(nameof(handler));
        Subscribers<TEvent>.Add(handler);
        return new Subscription<TEvent>(handler);
    }

    public static void Write<TEvent>(DiagnosticCategory category, in TEvent e)
        where TEvent : struct
    {
        if (!IsEnabled(category))
            return;
        // Arrays are replaced and never changed in place, so this loop iterates a stable snapshot
        // even if handlers are added or removed meanwhile.
        var handlers = Subscribers<TEvent>.Handlers;
        for (int i = 0; i < handlers.Length; i++)
        {
            try
            {
                // Exceptions from one handler are swallowed so the remaining handlers still run.
                handlers[i](in e);
            }
            catch (Exception)
            {
            }
        }
    }

    public static bool HasSubscribers<TEvent>() where TEvent : struct
        => Subscribers<TEvent>.Handlers.Length != 0;

    static class Subscribers<TEvent> where TEvent : struct
    {
        public static DiagnosticHandler<TEvent>[] Handlers = new DiagnosticHandler<TEvent>[0];

        public static void Add(DiagnosticHandler<TEvent> h)
        {
            lock (s_gate)
            {
                var cur = Handlers;
                var next = new DiagnosticHandler<TEvent>[cur.Length + 1];
                Array.Copy(cur, next, cur.Length);
                next[cur.Length] = h;
                Volatile.Write(ref Handlers, next);
            }
        }

        public static void Remove(DiagnosticHandler<TEvent> h)
        {
            lock (s_gate)
            {
                var cur = Handlers;
                // Only the first matching delegate is removed, so a handler subscribed twice stays
                // until both subscriptions are disposed.
                int i = Array.IndexOf(cur, h);
                if (i < 0)
                    return;
                var next = new DiagnosticHandler<TEvent>[cur.Length - 1];
                Array.Copy(cur, 0, next, 0, i);
                Array.Copy(cur, i + 1, next, i, cur.Length - i - 1);
                Volatile.Write(ref Handlers, next);
            }
        }
    }

    sealed class EnableToken : IDisposable
    {
        /// <summary>
        /// Index -1 makes disposal of this shared token do nothing.
        /// </summary>
        public static readonly IDisposable None = new EnableToken(-1);

        int _index;

        public EnableToken(int index)
        {
            _index = index;
        }

        public void Dispose()
        {
            // Swapping in -1 means only the first Dispose releases the count, so repeated disposal
            // cannot decrement twice.
            int index = Interlocked.Exchange(ref _index, -1);
            if (index >= 0)
                Release(index);
        }
    }

    sealed class Subscription<TEvent> : IDisposable where TEvent : struct
    {
        DiagnosticHandler<TEvent> _handler;

        public Subscription(DiagnosticHandler<TEvent> handler)
        {
            _handler = handler;
        }

        public void Dispose()
        {
            // As with EnableToken, clearing the field makes a second Dispose a no-op.
            var h = Interlocked.Exchange(ref _handler, null);
            if (h != null)
                Subscribers<TEvent>.Remove(h);
        }
    }
}
