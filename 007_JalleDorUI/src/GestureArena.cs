using System;
using System.Collections.Generic;
using JalleDor.Platform;

namespace JalleDor.UI;

/// <summary>
/// The bout for one active pointer, created by the
/// <see cref="GestureArenaManager"/> and retained until the verdict
/// resolves (or the pointer goes). Every recognizer registered at
/// pointer-down enters as a contender; the arena awards the bout among them.
/// </summary>
internal sealed class GestureArena
{
    /// <summary>
    /// How long the arena holds a recognizer before forcing the resolution: longer than a press
    /// short of a long press (500 ms) plus a double tap's wait after the up (300 ms), which decides first.
    /// </summary>
    internal static readonly TimeSpan DefaultHoldTimeout = TimeSpan.FromMilliseconds(1000);

    private readonly GestureArenaManager _owner;
    private bool _resolved;
    private bool _pointerUp;

    /// <summary>
    /// Insertion order decides the dispatch order and the fallback winner. The dictionary gives
    /// lookup by recognizer.
    /// </summary>
    private readonly List<Member> _members = [];
    private readonly Dictionary<GestureRecognizer, Member> _byRecognizer = [];

    internal GestureArena(GestureArenaManager owner, long pointerId)
    {
        _owner = owner;
        PointerId = pointerId;
    }

    internal long PointerId { get; }

    internal bool IsResolved => _resolved;

    internal bool IsEmpty => _members.Count == 0;

    internal bool Contains(GestureRecognizer recognizer) => _byRecognizer.ContainsKey(recognizer);

    /// <summary>
    /// Admit a contender; a recognizer already present is ignored.
    /// </summary>
    internal void Add(GestureRecognizer recognizer)
    {
        // Duplicates are ignored, so each recognizer has one membership and one vote.
        if (_byRecognizer.ContainsKey(recognizer))
        {
            return;
        }

        Member member = new(recognizer);
        _members.Add(member);
        _byRecognizer.Add(recognizer, member);
    }

    /// <summary>
    /// The close of the bout: a lone, unheld survivor wins by default.
    /// </summary>
    internal void Close() => TryResolveSoleSurvivor();

    /// <summary>
    /// Route an event to every live contender, in insertion order.
    /// </summary>
    internal void Dispatch(in PointerEvent e)
    {
        // Members are never removed from `_members`, so indexing stays valid.
        for (int i = 0; i < _members.Count; i++)
        {
            Member member = _members[i];
            // Alive is read on every iteration. A member rejected by an earlier member's accept
            // during this loop does not see the event.
            if (member.Alive)
            {
                member.Recognizer.HandleEvent(in e, new ArenaEntry(this, member.Recognizer));
            }
        }
    }

    internal void PointerUp(in PointerEvent e)
    {
        // The up resolves what close did not, then the survivors see it.
        ResolveFallback();
        Dispatch(in e);

        _pointerUp = true;

        // The arena retires once resolved, or when no held member is left to
        // decide it later.
        if (_resolved || !AnyHeld())
        {
            // While a held member remains, the arena stays registered until the hold times out or
            // is released.
            _owner.Remove(this);
        }
    }

    internal void PointerCancel(in PointerEvent e)
    {
        Dispatch(in e); // Cancel first...

        // The arena is marked resolved so votes made during or after the cancel are ignored, and
        // members get no OnRejected.
        _resolved = true; // ...then everyone's waiting on nothing: teardown
        for (int i = 0; i < _members.Count; i++)
        {
            Member member = _members[i];
            if (member.Alive)
            {
                member.Alive = false;
                CancelHold(member);
            }
        }

        _owner.Remove(this);
    }

    internal void Accept(GestureRecognizer recognizer)
    {
        if (_resolved || !_byRecognizer.TryGetValue(recognizer, out Member? member) || !member.Alive)
        {
            return;
        }

        // A pending accept is granted later only through Reject, once no live sibling it requires
        // to fail remains.
        if (RequiresAliveFailure(member))
        {
            member.PendingAccept = true;
            return;
        }

        ResolveInFavorOf(member);
        // After the up the arena retires, as it does after a late reject.
        if (_pointerUp) _owner.Remove(this);
    }

    internal void Reject(GestureRecognizer recognizer)
    {
        if (_resolved || !_byRecognizer.TryGetValue(recognizer, out Member? member) || !member.Alive)
        {
            return;
        }

        RejectMember(member);

        // A rejection is a failure, so a sibling that required it may now win.
        for (int i = 0; i < _members.Count; i++)
        {
            // The first pending member in insertion order wins, and a single winner ends the bout.
            Member candidate = _members[i];
            if (candidate.Alive && candidate.PendingAccept && !RequiresAliveFailure(candidate))
            {
                ResolveInFavorOf(candidate);
                return;
            }
        }

        TryResolveSoleSurvivor();
        // After the up, a rejected held member was all that kept the bout open: resolve as the
        // up would have, and retire the arena.
        if (_pointerUp && !_resolved && !AnyHeld()) ResolveFallback();
        if (_pointerUp && _resolved) _owner.Remove(this);
    }

    internal void Hold(GestureRecognizer recognizer)
    {
        // A second Hold while already held does not restart the timer.
        if (_resolved || !_byRecognizer.TryGetValue(recognizer, out Member? member) || !member.Alive || member.Held)
        {
            return;
        }

        member.Held = true;

        UIClock? clock = _owner.Clock;
        if (clock is null)
        {
            return; // without a clock the hold lasts until released
        }

        member.HoldTimer = clock.Schedule(DefaultHoldTimeout, () =>
        {
            member.HoldTimer = null;
            // The arena may have resolved, or this member been rejected, before the timer fired.
            if (_resolved || !member.Alive)
            {
                return;
            }

            member.Held = false;
            if (RequiresAliveFailure(member))
            {
                Reject(member.Recognizer);
                // After the up, removing this member must also let the
                // remaining siblings resolve.
                if (_pointerUp && !_resolved)
                {
                    ResolveFallback();
                }
            }
            else
            {
                // A timeout with no blocking requirement counts as a win.
                ResolveInFavorOf(member);
            }

            // The up already landed while this hold was live; retire the arena now.
            if (_pointerUp)
            {
                _owner.Remove(this);
            }
        });
    }

    internal void Release(GestureRecognizer recognizer)
    {
        if (!_byRecognizer.TryGetValue(recognizer, out Member? member))
        {
            return;
        }

        // Release clears Held even on a resolved arena or a dead member. It resolves only after
        // the up, and only when no hold remains.
        member.Held = false;
        CancelHold(member);

        if (_resolved || !_pointerUp || AnyHeld())
        {
            return;
        }

        ResolveFallback();
        if (_resolved)
        {
            _owner.Remove(this);
        }
    }

    private void ResolveInFavorOf(Member winner)
    {
        if (_resolved)
        {
            return;
        }

        // This is set before the callbacks, so Accept or Reject calls made from OnAccepted or
        // OnRejected are ignored.
        _resolved = true;

        // Team victory: the winner plus every live member that, directly or
        // transitively, allows simultaneous recognition with it.
        HashSet<Member> team = CollectTeam(winner);

        for (int i = 0; i < _members.Count; i++)
        {
            Member member = _members[i];
            if (!member.Alive)
            {
                continue;
            }

            CancelHold(member);

            if (team.Contains(member))
            {
                // Team members stay alive and keep receiving events.
                member.Recognizer.OnAccepted(PointerId);
            }
            else
            {
                member.Alive = false;
                member.Recognizer.OnRejected(PointerId);
            }
        }
    }

    /// <summary>
    /// Resolve without a decisive accept: the first live member wins unless
    /// a member is still held; with no member alive the bout ends empty.
    /// </summary>
    private void ResolveFallback()
    {
        if (_resolved)
        {
            return;
        }

        // The fallback picks the first live member, not the only one. If A and B are both live and
        // unheld, A wins and B is rejected.
        Member? survivor = null;
        for (int i = 0; i < _members.Count; i++)
        {
            Member member = _members[i];
            if (member.Alive)
            {
                survivor = member;
                break;
            }
        }

        if (survivor is null)
        {
            _resolved = true; // nothing survived; nothing to notify
            return;
        }

        if (AnyHeld())
        {
            return; // a held member keeps the bout open
        }

        ResolveInFavorOf(survivor);
    }

    private void TryResolveSoleSurvivor()
    {
        if (_resolved)
        {
            return;
        }

        Member? survivor = null;
        int aliveCount = 0;
        bool anyHeld = false;
        for (int i = 0; i < _members.Count; i++)
        {
            Member member = _members[i];
            if (!member.Alive)
            {
                continue;
            }

            aliveCount++;
            survivor = member;
            anyHeld |= member.Held;
        }

        if (aliveCount == 0)
        {
            _resolved = true;
            return;
        }

        // Two or more live members leave the bout open for a later vote or the up.
        if (aliveCount == 1 && !anyHeld)
        {
            ResolveInFavorOf(survivor!);
        }
    }

    private void RejectMember(Member member)
    {
        member.Alive = false;
        CancelHold(member);
        member.Recognizer.OnRejected(PointerId);
    }

    private bool RequiresAliveFailure(Member member)
    {
        for (int i = 0; i < _members.Count; i++)
        {
            Member candidate = _members[i];
            // Only live siblings block, so a rejected sibling counts as failed.
            if (candidate.Alive && !ReferenceEquals(candidate, member)
                && member.Recognizer.RequiresFailureOf(candidate.Recognizer))
            {
                return true;
            }
        }

        return false;
    }

    private bool AnyHeld()
    {
        for (int i = 0; i < _members.Count; i++)
        {
            if (_members[i].Alive && _members[i].Held)
            {
                return true;
            }
        }

        return false;
    }

    private void CancelHold(Member member)
    {
        member.Held = false;
        member.HoldTimer?.Dispose();
        member.HoldTimer = null;
    }

    /// <summary>
    /// The transitive closure of agreement from <paramref name="winner"/>:
    /// live members that name it via `AllowsSimultaneousWith` or are named by
    /// it. Both directions count.
    /// </summary>
    private HashSet<Member> CollectTeam(Member winner)
    {
        // This is a breadth-first walk over live members. If A allows B and B allows C, then C
        // joins A's win even though A and C never name each other.
        HashSet<Member> team = [winner];
        Queue<Member> frontier = new();
        frontier.Enqueue(winner);

        while (frontier.Count > 0)
        {
            Member current = frontier.Dequeue();
            for (int i = 0; i < _members.Count; i++)
            {
                Member candidate = _members[i];
                if (candidate.Alive && !team.Contains(candidate) && Simultaneous(current, candidate))
                {
                    team.Add(candidate);
                    frontier.Enqueue(candidate);
                }
            }
        }

        return team;
    }

    private static bool Simultaneous(Member a, Member b)
        => a.Recognizer.AllowsSimultaneousWith(b.Recognizer)
           || b.Recognizer.AllowsSimultaneousWith(a.Recognizer);

    private sealed class Member
    {
        internal Member(GestureRecognizer recognizer) => Recognizer = recognizer;

        internal GestureRecognizer Recognizer { get; }

        /// <summary>
        /// Members are never removed. Alive set to false marks a member as rejected or cancelled.
        /// </summary>
        internal bool Alive { get; set; } = true;

        internal bool Held { get; set; }

        internal bool PendingAccept { get; set; }

        internal IDisposable? HoldTimer { get; set; }
    }
}
