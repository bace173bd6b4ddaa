namespace JalleDor.UI;

/// <summary>
/// Longest increasing subsequence membership marking, the O(n log n) classic over the whole sequence.
/// Given per-position scene target indices (negative = newly inserted / no current home), marks every
/// position that is part of the longest increasing subsequence — those are stable as-is and need no
/// move; everything else moves. keep is caller-owned scratch cleared over the active length.
/// </summary>
internal static class Lis
{
    public static void Compute(int[] positions, int count, bool[] keep)
    {
        Array.Clear(keep, 0, count);
        if (count == 0) return;
        var tails = new int[count];
        var prev = new int[count];
        int len = 0, pos, idx, lo, hi, mid;
        for (int i = 0; i < count; i++)
        {
            pos = positions[i];
            // Negative positions never enter tails, so they are never kept.
            if (pos < 0) continue;
            lo = 0; hi = len;
            // Strict comparison means an equal position does not extend a run, so the kept set is
            // strictly increasing.
            while (lo < hi) { mid = (lo + hi) >> 1; if (positions[tails[mid]] < pos) lo = mid + 1; else hi = mid; }
            prev[i] = lo > 0 ? tails[lo - 1] : -1;
            tails[lo] = i;
            if (lo == len) len++;
        }
        if (len == 0) return;
        idx = tails[len - 1];
        // Example: positions [2,0,1,-1,3] keep indices 1, 2 and 4. The prev entry of a skipped
        // position is never read.
        while (idx >= 0) { keep[idx] = true; idx = prev[idx]; }
    }
}
