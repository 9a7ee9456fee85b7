/*
 * Aligns an original and a revised text block by block, so each change can be accepted or rejected
 * on its own and the text rebuilt. Compute splits both texts with SplitBlocks and fills a
 * longest-common-subsequence table over the blocks. It then walks that table, emitting Keep for
 * matching blocks and handing each run of unmatched blocks to FlushPending, which pairs them into
 * Change entries and leaves the rest as Removed or Added. The caller flips Accepted on the
 * returned segments and passes them to Compose, which joins each segment's EffectiveText with
 * blank lines.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace NoteMark.Ai
{
    /// <summary>差异条目的种类。</summary>
    public enum DiffKind
    {
        /// <summary>两边相同。</summary>
        Keep,
        /// <summary>一一对应的修改：Original 为原文，Revised 为结果。</summary>
        Change,
        /// <summary>只有结果里有（新增段落）。</summary>
        Added,
        /// <summary>只有原文里有（被模型删掉）。</summary>
        Removed
    }

    /// <summary>一条差异条目。</summary>
    public sealed class DiffSegment
    {
        public DiffKind Kind;
        public string Original;
        public string Revised;
        /// <summary>
        /// Defaults to true, so a freshly computed diff composes to the revised blocks: Keep,
        /// Change and Added give Revised, and Removed gives nothing.
        /// </summary>
        public bool Accepted = true;          // 是否采纳了模型的修改、新增或删除（Keep 不受影响）
        public string EffectiveText
        {
            get
            {
                // A rejected change or removal shows the original text and a rejected addition
                // nothing. Otherwise Revised wins, so an accepted removal gives nothing.
                if (Kind != DiffKind.Keep && !Accepted) return Original ?? "";
                return Kind == DiffKind.Removed ? "" : Revised ?? Original ?? "";
            }
        }
    }

    /// <summary>段落级差异：把"原文/结果"两段文本按"块"对齐，逐块标出相同、修改、增删，
    /// 并允许逐条（或全部）决定采纳哪些修改。</summary>
    public static class AiDiff
    {
        /// <summary>计算两段文本的块级差异。块 = 标题行单独成块 + 其余按空行分隔。</summary>
        public static List<DiffSegment> Compute(string original, string revised)
        {
            var a = SplitBlocks(original);
            var b = SplitBlocks(revised);

            var result = new List<DiffSegment>();

            // === 第一遍：求最长公共子序列（块数通常 < 100，O(n*m) 的 DP 窗口足够） ===
            int n = a.Count;
            int m = b.Count;
            // lcs[i, j] holds the LCS length of the suffixes a[i..] and b[j..]; the extra last row
            // and column stay zero as the empty-suffix base case.
            var lcs = new int[n + 1, m + 1];
            for (int i = n - 1; i >= 0; i--)
            {
                for (int j = m - 1; j >= 0; j--)
                {
                    // Ordinal comparison of whole blocks, so any difference in spacing or case
                    // inside a block makes the two blocks unequal.
                    lcs[i, j] = string.Equals(a[i], b[j], StringComparison.Ordinal)
                        ? lcs[i + 1, j + 1] + 1
                        : Math.Max(lcs[i + 1, j], lcs[i, j + 1]);
                }
            }

            // === 第二遍：按 LCS 合并相同块，两边差异块两个一对配对为"修改"，不足一对的分别算新增/删除 ===
            int pi = 0, pj = 0;
            var pendingRemoved = new List<string>();
            var pendingAdded = new List<string>();
            while (pi < n && pj < m)
            {
                if (string.Equals(a[pi], b[pj], StringComparison.Ordinal))
                {
                    FlushPending(result, pendingRemoved, pendingAdded);
                    result.Add(new DiffSegment { Kind = DiffKind.Keep, Original = a[pi], Revised = b[pj] });
                    pi++; pj++;
                }
                else if (lcs[pi + 1, pj] >= lcs[pi, pj + 1])
                {
                    pendingRemoved.Add(a[pi]);
                    pi++;
                }
                else
                {
                    pendingAdded.Add(b[pj]);
                    pj++;
                }
            }
            // Once one side is used up, every block left on the other side can only be a removal
            // or an addition.
            while (pi < n) { pendingRemoved.Add(a[pi]); pi++; }
            while (pj < m) { pendingAdded.Add(b[pj]); pj++; }
            // Final flush so a trailing run of unmatched blocks is not lost.
            FlushPending(result, pendingRemoved, pendingAdded);

            return result;
        }

        /// <summary>把一轮堆积起来的"被改掉了"和"新出现"两边的块依次配对成修改条目——
        /// 模型改写一个块时往往就重写了那一块。
        /// 余下不成对的分别记为删除 / 新增。</summary>
        private static void FlushPending(List<DiffSegment> result,
                                         List<string> removed, List<string> added)
        {
            // Pairs by position, the k-th removed block with the k-th added one; for example 3
            // removed and 1 added give 1 Change, then 2 Removed.
            int pair = Math.Min(removed.Count, added.Count);
            for (int k = 0; k < pair; k++)
            {
                result.Add(new DiffSegment
                {
                    Kind = DiffKind.Change,
                    Original = removed[k],
                    Revised = added[k]
                });
            }
            for (int k = pair; k < removed.Count; k++)
            {
                result.Add(new DiffSegment { Kind = DiffKind.Removed, Original = removed[k] });
            }
            for (int k = pair; k < added.Count; k++)
            {
                result.Add(new DiffSegment { Kind = DiffKind.Added, Revised = added[k] });
            }
            // Clearing lets Compute reuse the same two lists for the next run of differences.
            removed.Clear();
            added.Clear();
        }

        /// <summary>按"当前生效的文本"重新拼装成一段完整内容（空行分隔）。</summary>
        public static string Compose(IEnumerable<DiffSegment> segments)
        {
            var sb = new StringBuilder();
            foreach (var s in segments)
            {
                string t = s.EffectiveText;
                // Skipping empty text means rejected additions and accepted removals leave no
                // extra blank line behind.
                if (string.IsNullOrEmpty(t)) continue;
                if (sb.Length > 0) sb.Append("\n\n");
                sb.Append(t);
            }
            return sb.ToString();
        }

        /// <summary>统计实际发生改动的条目数（修改、新增与删除）。</summary>
        public static int ChangeCount(IEnumerable<DiffSegment> segments)
        {
            int n = 0;
            foreach (var s in segments)
            {
                // Counts by kind only, whether or not the entry is accepted.
                if (s.Kind == DiffKind.Change || s.Kind == DiffKind.Added || s.Kind == DiffKind.Removed)
                {
                    n++;
                }
            }
            return n;
        }

        /// <summary>把文本切成块：标题行（以 # 开头）单独成块，其余按空行分隔。行尾空格忽略。</summary>
        private static List<string> SplitBlocks(string text)
        {
            var blocks = new List<string>();
            if (string.IsNullOrEmpty(text)) return blocks;

            // Line endings are normalised first, so CRLF and CR texts split into the same blocks
            // as LF texts.
            string[] lines = text.Replace("\r\n", "\n").Replace("\r", "\n").Split('\n');
            var cur = new StringBuilder();

            foreach (string raw in lines)
            {
                string line = raw.TrimEnd();
                // A line counts as a heading when its first non-space character is '#', even when
                // indented.
                bool isHeading = line.TrimStart().StartsWith("#", StringComparison.Ordinal);

                if (line.Trim().Length == 0)
                {
                    // A blank line closes the current block; several blank lines in a row add
                    // nothing more.
                    if (cur.Length > 0) { blocks.Add(cur.ToString().TrimEnd()); cur.Length = 0; }
                }
                else if (isHeading)
                {
                    if (cur.Length > 0) { blocks.Add(cur.ToString().TrimEnd()); cur.Length = 0; }
                    // Headings are trimmed on both sides, while paragraph lines keep their leading
                    // spaces and lose only trailing ones.
                    blocks.Add(line.Trim());
                }
                else
                {
                    if (cur.Length > 0) cur.Append('\n');
                    cur.Append(line);
                }
            }
            if (cur.Length > 0) blocks.Add(cur.ToString().TrimEnd());
            return blocks;
        }
    }
}
