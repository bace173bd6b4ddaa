namespace JalleDor.Controls.Primitives;

/// <summary>
/// Binary indexed tree of item sizes: prefix sums for placement and a descent
/// for the visibility search.
/// </summary>
internal sealed class PrefixSumTree {
    /// <summary>
    /// Indexing is one-based and slot 0 is never used, so a length of 1 is the empty tree.
    /// </summary>
    private double[] _tree = new double[1];
    private int _count;

    public int Count => _count;

    /// <summary>O(n) build into the preserved array, clearing the used prefix first.</summary>
    public void Build(double[] values, int count) {
        if (_tree.Length < count + 1) {
            _tree = new double[Math.Max(count + 1, _tree.Length * 2)];
        } else {
            // Only the first count + 1 slots are cleared. Stale slots past count remain, but no
            // method reads beyond _count.
            System.Array.Clear(_tree, 0, count + 1);
        }

        _count = count;
        for (int i = 1; i <= count; i++) {
            // This uses += because earlier children already pushed their totals here. For values
            // 3, 1, 4, 2 the tree holds 3, 4, 4, 10, and Prefix(3) adds slots 3 and 2 for 8.
            _tree[i] += values[i - 1];
            int parent = i + (i & -i);
            if (parent <= count) {
                _tree[parent] += _tree[i];
            }
        }
    }

    /// <summary>Adds a delta to the value at zero-based index.</summary>
    public void Add(int index, double delta) {
        // index must lie in 0..Count-1; an index at or past Count changes nothing.
        for (int i = index + 1; i <= _count; i += i & -i) {
            _tree[i] += delta;
        }
    }

    /// <summary>Prefix sum of the first n items.</summary>
    public double Prefix(int n) {
        double sum = 0.0;
        for (int i = Math.Min(n, _count); i > 0; i -= i & -i) {
            sum += _tree[i];
        }

        return sum;
    }

    /// <summary>
    /// Largest position whose prefix is below the target (non-strict: at or
    /// below).
    /// </summary>
    public int Search(double target, bool strict) {
        int position = 0;
        double remaining = target;
        // With sizes 3, 1, 4, 2 and target 4, strict returns 1 and non-strict returns 2, so a
        // boundary offset falls into the earlier or the later item. A target past the total
        // returns Count.
        for (int jump = HighestPowerOfTwo(_count); jump > 0; jump >>= 1) {
            int candidate = position + jump;
            if (candidate <= _count) {
                double value = _tree[candidate];
                if (strict ? value < remaining : value <= remaining) {
                    position = candidate;
                    remaining -= value;
                }
            }
        }

        return position;
    }

    private static int HighestPowerOfTwo(int n) {
        int power = 1;
        // Comparing against n >> 1 finds the largest power of two not above n without doubling
        // past int range. For example, 10 gives 8.
        while (power <= (n >> 1)) {
            power <<= 1;
        }

        return n == 0 ? 0 : power;
    }
}
