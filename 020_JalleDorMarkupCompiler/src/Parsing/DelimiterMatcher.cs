/*
 * Finds the closing bracket that pairs with an opening one, stepping over C# comments, strings and
 * directives through CSharpScanner.SkipAtom. Next scans forward with a stack of open brackets. A
 * closer of the wrong kind pops frames outward until one matches or the sentinel frame is reached.
 * With memoization on, each scanned position records the first unclaimed closer from that point,
 * and later lookups on the same string reuse it.
 */
using System.Collections.Generic;

namespace JalleDor.Markup.Compiler.Parsing
{
    /// <summary>
    /// 定界符配对:扫描时跳过字符串/注释等 C# 词元,维护一个开括号栈;
    /// 遇到闭括号就弹栈,与栈顶开括号不配对的闭括号继续向外层回退。
    /// </summary>
    internal sealed class DelimiterMatcher
    {
        private readonly string _s;
        private readonly bool _memoize;
        // 各位置的扫描结果 + 2(0 表示尚未计算)。
        private int[] _next;

        /// <param name="memoize">
        /// 为 true 时缓存各位置的扫描结果,同一串上的多次查找可以复用。
        /// </param>
        public DelimiterMatcher(string s, bool memoize = true)
        {
            _s = s;
            _memoize = memoize;
        }

        /// <param name="openPos">开括号的字符位置</param>
        /// <returns>配对闭括号的位置，不存在或本身也未闭合则返回 -1</returns>
        public int FindClose(int openPos)
        {
            // Next starts just past the opener, so its first unclaimed closer is the only
            // candidate. A closer of another kind, or -1 from running off the end, gives -1. For
            // "(a[b)]" the ')' at 4 pops the unmatched '[' frame, then matches the '(' at 0,
            // giving 4.
            if (openPos < 0 || openPos >= _s.Length) return -1;
            char close = CSharpScanner.CloserOf(_s[openPos]);
            if (close == '\0') return -1;
            int r = Next(openPos + 1);
            return r >= 0 && _s[r] == close ? r : -1;
        }

        /// <summary>
        /// 从 start 开始扫描,返回第一个不属于 start 之后开括号的闭括号位置;没有则返回 -1。
        /// </summary>
        private int Next(int start)
        {
            string s = _s;
            int[] memo = null;
            // The cache is allocated once per matcher with Length + 1 entries; entries hold result
            // + 2, so 0 means not yet computed and 1 means -1.
            if (_memoize) memo = _next ?? (_next = new int[s.Length + 1]);
            // stack and depths are parallel lists. Each frame keeps its opener position and the
            // length of trail when it opened, so popping that frame fills exactly the positions
            // scanned inside it.
            var stack = new List<int> { -1 };       // 占位,保证判空逻辑统一
            var depths = new List<int> { 0 };
            // memo 时记录扫过的位置,结果出来后统一回填。
            var trail = memo != null ? new List<int>() : null;
            int i = start;
            while (true)
            {
                int result;
                if (i >= s.Length)
                {
                    result = -1;
                }
                else if (memo != null && memo[i] != 0)
                {
                    // A cached position supplies its answer directly, and that answer is then
                    // handled like a freshly found closer.
                    result = memo[i] - 2;
                }
                else
                {
                    int next = CSharpScanner.SkipAtom(s, i);
                    if (next > i)
                    {
                        trail?.Add(i);
                        i = next;
                        continue;
                    }
                    char c = s[i];
                    if (CSharpScanner.CloserOf(c) != '\0') // 开括号:压栈
                    {
                        trail?.Add(i);
                        stack.Add(i);
                        // Taken after the opener was added to trail, so the opener's own position
                        // belongs to the enclosing frame and caches the enclosing result, which is
                        // what Next from the opener would return.
                        depths.Add(trail?.Count ?? 0);
                        i++;
                        continue;
                    }
                    switch (c)
                    {
                        case ')':
                        case ']':
                        case '}':
                            result = i;
                            break;
                        default:
                            trail?.Add(i);
                            i++;
                            continue;
                    }
                }
                // 填入自开括号至今被跳过的所有位置
                int pos, frame;
                // At least the innermost frame is popped. A closer that matches the popped opener
                // resumes scanning after it in the enclosing frame. A mismatched closer or -1
                // keeps popping, so that result passes outward until the sentinel returns it.
                do
                {
                    pos = stack.Count - 1;
                    frame = stack[pos];
                    if (trail != null)
                    {
                        int cut = depths[pos];
                        for (int k = cut; k < trail.Count; k++)
                            memo[trail[k]] = result + 2;
                        trail.RemoveRange(cut, trail.Count - cut);
                    }
                    stack.RemoveAt(pos);
                    depths.RemoveAt(pos);
                    if (frame < 0) return result;
                }
                while (result < 0 || s[result] != CSharpScanner.CloserOf(s[frame]));
                i = result + 1;
            }
        }
    }
}
