/*
 * Re-renders markdown typed on an existing OneNote page in place, working directly on the page
 * XML. LocateCursorOutline picks the outline, the OEChildren container and the OE index where the
 * user is writing. It tries the selected OE first, then a whitespace-insensitive match of the
 * focused text, and falls back to the newest outline. CollectLineJobs scans parallel per-line
 * lists (OEs, texts and flag arrays) for target lines and turns each into a LineJob that covers
 * only the lines it renders, sorted bottom to top. ApplyLineJob then replaces the covered OEs
 * through RenderBlockInPlace, MakeFenceOes or the row/quote append paths. Helpers carry objectIDs
 * and nested OEChildren over from the old OEs to their replacements.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;

namespace NoteMark.Engine
{
    /// <summary>In-place re-rendering of single blocks on an existing page.</summary>
    public static partial class PageOps
    {
        // ---------------- cursor-position insertion ----------------

        /// <summary>Locate the outline node the user is writing in: the selected OE's, else an OE
        /// whose text contains the focused line (which also disambiguates a multi-text box).
        /// <paramref name="cursorIdx"/> is the OE-only index inside <paramref name="container"/>:
        /// the count of OE children that precede it (non-OE siblings such as a nested List are skipped).</summary>
        private static bool LocateCursorOutline(XmlDocument doc, XmlNamespaceManager nsm, Func<string> focusProvider,
            out XmlElement outline, out XmlElement container, out int cursorIdx)
        {
            // Every out value is reset first, so each false return leaves null containers and an
            // index of -1.
            outline = null; container = null; cursorIdx = -1;
            // The selected OE is tried first. The focused-text match below is only reached when
            // this branch does not return.
            XmlElement selected = FindSelectedOe(doc);
            if (selected != null)
            {
                XmlElement owner = AncestorOutline(selected);
                if (owner != null)
                {
                    outline = owner;
                    XmlElement parent = selected.ParentNode as XmlElement;
                    // A selection that sits directly in an OEChildren and outside a table gets its
                    // own OE position. For example, with siblings OE, List, OE, selected, the
                    // index is 2 because the List is not counted.
                    if (!PageXml.IsInsideTable(selected) && parent != null && parent.LocalName == "OEChildren")
                    {
                        container = parent; cursorIdx = IndexOfChildOe(parent, selected);
                        return true;
                    }
                    // Otherwise, for a selection inside a table or nested deeper, climb to the
                    // ancestor that sits directly under the outline's first OEChildren and use
                    // that ancestor's OE position.
                    XmlElement ch = owner.SelectSingleNode("one:OEChildren", nsm) as XmlElement;
                    if (ch != null)
                    {
                        XmlElement up = selected;
                        while (up != null && up.ParentNode != ch) up = up.ParentNode as XmlElement;
                        if (up != null)
                        {
                            // Counts only OE siblings before the ancestor, matching the OE-only
                            // index convention of IndexOfChildOe.
                            int oeIdx = 0;
                            foreach (XmlNode c in ch.ChildNodes)
                            {
                                if (c == up) { container = ch; cursorIdx = oeIdx; return true; }
                                XmlElement ce = c as XmlElement;
                                if (ce != null && ce.LocalName == "OE") oeIdx++;
                            }
                        }
                    }
                }
            }
            // Match the focused line against rendered items, whitespace-insensitively: OneNote's
            // selection text omits characters its layout strips, so compare normalized substrings.
            string focused = null;
            // Any exception from the focus provider is swallowed and treated as having no focused
            // text.
            try { if (focusProvider != null) focused = focusProvider(); }
            catch { }
            // An empty normalized focus skips the text match entirely and leads to the page-end
            // fallback.
            string f = NormalizeWs(focused);
            if (f.Length > 0)
            {
                // Outlines are scanned in document order and only top-level OEs of each first
                // OEChildren are compared. The first match wins.
                foreach (XmlElement o in doc.SelectNodes("//one:Outline", nsm))
                {
                    XmlElement c = o.SelectSingleNode("one:OEChildren", nsm) as XmlElement;
                    if (c == null) continue;
                    int n = 0;
                    foreach (XmlNode n2 in c.ChildNodes)
                    {
                        XmlElement it = n2 as XmlElement;
                        if (it == null || it.LocalName != "OE") continue;
                        string t = NormalizeWs(LineTextOf(it));
                        // Containment either way: the focus may span several rendered lines,
                        // or extend past the block's own rendering.
                        if (t.Length > 0 && (t.Contains(f) || (t.Length >= 4 && f.Contains(t))))
                        {
                            // The index is the matched OE's own position among its OE siblings.
                            outline = o; container = c; cursorIdx = n; break;
                        }
                        n++;
                    }
                    if (outline != null) break;
                }
                if (outline == null)
                {
                    // The focused text is known but could not be located: refuse rather than
                    // guess the page end.
                    return false;
                }
            }
            // Reached only with no usable selection and no focused text. The most recently
            // modified outline is used instead.
            if (outline == null)
            {
                outline = LatestOutline(doc, nsm);
                if (outline == null) return false;
                XmlElement ch2 = outline.SelectSingleNode("one:OEChildren", nsm) as XmlElement;
                if (ch2 == null) return false;
                container = ch2;
                // blank ends as the position of the last blank OE. With OEs "x", "", "y", "" it is
                // 3. With three non-blank OEs none is found and the index becomes 3, one past the
                // last OE.
                int blank = -1, oeTotal = 0;
                foreach (XmlNode n in ch2.ChildNodes)
                {
                    XmlElement e = n as XmlElement;
                    if (e == null || e.LocalName != "OE") continue;
                    if ((LineTextOf(e) ?? "").Trim().Length == 0) blank = oeTotal;
                    oeTotal++;
                }
                cursorIdx = blank >= 0 ? blank : oeTotal;
            }
            return true;
        }

        /// <summary>Number of OE children preceding the node (non-OE children are skipped, so the
        /// result is directly usable as a container.ChildNodes OE index).</summary>
        private static int IndexOfChildOe(XmlElement children, XmlElement oe)
        {
            // If the OE is not among the children, the loop runs to the end and the total OE count
            // is returned.
            int n = 0;
            foreach (XmlNode c in children.ChildNodes)
            {
                if (c == oe) break;
                XmlElement e = c as XmlElement;
                if (e != null && e.LocalName == "OE") n++;
            }
            return n;
        }

        /// <summary>
        /// Picks the outline with the latest parseable lastModifiedTime. Missing or unparseable
        /// times are ignored, and on equal times the earlier outline wins because the comparison is
        /// strict.
        /// </summary>
        private static XmlElement LatestOutline(XmlDocument doc, XmlNamespaceManager nsm)
        {
            XmlElement best = null; DateTime bestTime = DateTime.MinValue;
            foreach (XmlElement o in doc.SelectNodes("//one:Outline", nsm))
            {
                string lm = o.GetAttribute("lastModifiedTime");
                DateTime dt;
                if (!string.IsNullOrEmpty(lm) && DateTime.TryParse(lm, out dt) && dt > bestTime) { bestTime = dt; best = o; }
            }
            if (best == null)
            {
                // With no parseable time anywhere, the first outline in document order is used, or
                // null when the page has none.
                foreach (XmlNode n in doc.SelectNodes("//one:Outline", nsm)) { best = (XmlElement)n; break; }
            }
            return best;
        }

        /// <summary>
        /// Plan the rendering work as LINE JOBS: a style-marked line may sit next to unmarked
        /// markdown lines, so a rendered span becomes a job over its covered lines instead of
        /// the whole natural span — which would otherwise swallow and destroy the neighbours.
        /// Jobs are returned bottom→top so indices stay valid while they are applied.
        /// </summary>
        private static List<LineJob> CollectLineJobs(List<int> targets, List<XmlElement> oes, List<string> texts,
            bool[] opaque, bool[] inFence, bool[] inTex, bool[] inDetails, int offset, StyleSet styles)
        {
            // texts, oes, opaque, inFence, inTex and inDetails are indexed by the same line
            // number. targets is processed in its given order, so an earlier target can claim
            // lines a later one would have started from.
            List<LineJob> jobs = new List<LineJob>();
            // consumed marks lines already covered by an added job.
            bool[] consumed = new bool[texts.Count];
            // Every added job claims its lines: later targets inside a claimed range are
            // already part of that job and must not become duplicate jobs.
            Action<LineJob> AddJob = job =>
            {
                jobs.Add(job);
                // The claimed range is clamped to the array bounds, so a job whose Start or End
                // lies outside the line list still marks only real lines.
                for (int t = Math.Max(0, job.Start); t <= Math.Min(job.End, consumed.Length - 1); t++) consumed[t] = true;
            };
            foreach (int ix in targets)
            {
                // Out-of-range targets and lines already claimed by an earlier job produce
                // nothing.
                if (ix < 0 || ix >= texts.Count || consumed[ix]) continue;
                // Opaque lines are left alone unless they are a native list box or a rendered
                // quote host, which both get their own jobs.
                if (opaque[ix] && !IsListOe(oes[ix]) && !IsQuoteHost(oes[ix])) continue; // images & co stay
                if (IsQuoteHost(oes[ix]))
                {
                    // The queue entry IS the host: its parsed source is itself.
                    string hostSrc = PageXml.DecodeMeta(PageXml.GetMeta(oes[ix], "notemark:src"));
                    if (!string.IsNullOrEmpty(hostSrc))
                    {
                        // A host job is added only if its stored source still parses as exactly
                        // one quote block. Otherwise the host is skipped without a job.
                        List<Block> hb = MarkdownParser.ParseDocument(hostSrc, false);
                        if (hb.Count == 1 && hb[0] is QuoteBlock)
                            AddJob(new LineJob { Start = ix, End = ix, Block = hb[0], Source = hostSrc });
                    }
                    continue;
                }
                string cur = texts[ix];
                string trimmedCur = cur.TrimStart();
                // Blank lines never start a job.
                if (trimmedCur.Length == 0) continue;

                // Setext heading: a line followed by a "===" underline becomes a level-1 heading
                // spanning both lines.
                if (ix + 1 < texts.Count && !opaque[ix + 1] && !trimmedCur.StartsWith("#", StringComparison.Ordinal)
                    && !IsHeadingOe(oes[ix]))
                {
                    string nextTrim = texts[ix + 1].Trim();
                    int lv = 0;
                    // The underline must be at least three characters, all '='. "====" gives level
                    // 1, while "==" and "=-=" do not. Only level 1 is recognised here.
                    if (nextTrim.Length >= 3 && nextTrim.TrimEnd('=').Length == 0) lv = 1;
                    if (lv > 0)
                    {
                        // The job's Source is the heading text alone, without the underline line.
                        AddJob(new LineJob { Start = ix, End = ix + 1, Block = new Heading { Level = lv, Content = InlineParser.Parse(trimmedCur.Trim(), false) }, Source = trimmedCur });
                        continue;
                    }
                }

                // Details always re-render as a unit.
                bool autoCollapse = offset <= 0;
                // Any line inside or opening a details block is fully handled in this branch and
                // never falls through to the other block kinds.
                if (inDetails[ix] || IsDetailsOpenLine(trimmedCur))
                {
                    if (IsDetailsCloseLine(trimmedCur))
                    {
                        // An open and close on one line, for example
                        // "<details><summary>A</summary>…</details>", is a whole block by itself.
                        if (IsDetailsOpenLine(trimmedCur)) // "<details><summary>A</summary>…</details>"
                        {
                            // The one-line form is reparsed alone and becomes a job only if it
                            // yields exactly one details block.
                            List<Block> ocl = MarkdownParser.ParseDocument(trimmedCur, false);
                            if (ocl.Count == 1 && ocl[0] is DetailsBlock)
                                AddJob(new LineJob { Start = ix, End = ix, Block = ocl[0] });
                        }
                        else
                        {
                        int open = -1;
                        // A closing line looks upward for the nearest non-opaque opening line, and
                        // everything from there through the close is reparsed as one block.
                        for (int o = ix - 1; o >= 0; o--)
                            if (!opaque[o] && IsDetailsOpenLine(texts[o])) { open = o; break; }
                        if (open >= 0)
                        {
                            StringBuilder blk = new StringBuilder();
                            // Lines are joined with '\n' and no trailing newline.
                            for (int t = open; t <= ix; t++) { if (t > open) blk.Append('\n'); blk.Append(texts[t]); }
                            List<Block> parsed = MarkdownParser.ParseDocument(blk.ToString(), false);
                            if (parsed.Count == 1 && parsed[0] is DetailsBlock)
                                AddJob(new LineJob { Start = open, End = ix, Block = parsed[0] });
                        }
                        }
                    }
                    else if (!inDetails[ix] && autoCollapse)
                    {
                        // An opening line outside details collapses forward only when autoCollapse
                        // holds, up to the first non-opaque closing line.
                        int clos = -1;
                        for (int t = ix + 1; t < texts.Count; t++)
                            if (!opaque[t] && IsDetailsCloseLine(texts[t])) { clos = t; break; }
                        if (clos >= 0)
                        {
                            StringBuilder blk = new StringBuilder();
                            for (int t = ix; t <= clos; t++) { if (t > ix) blk.Append('\n'); blk.Append(texts[t]); }
                            List<Block> parsed = MarkdownParser.ParseDocument(blk.ToString(), false);
                            if (parsed.Count == 1 && parsed[0] is DetailsBlock)
                                AddJob(new LineJob { Start = ix, End = clos, Block = parsed[0] });
                        }
                    }
                    continue;
                }

                // Inside a fence, only a line that closes the fence found by FindFenceOpen
                // produces a job. Other fence body lines produce nothing.
                if (inFence[ix])
                {
                    int fence = FindFenceOpen(texts, inFence, ix);
                    if (fence >= 0 && IsFenceCloseFor(texts[ix], texts[fence]))
                        AddJob(FenceJob(fence, ix, texts));
                    continue;
                }
                char fmk; int flen;
                // A fence opener outside a fence scans forward for its close. A later line with
                // the same fence character that does not close it ends the search with no job, so
                // an unclosed opener cannot swallow another fence.
                if (TryFenceMark(trimmedCur, out fmk, out flen))
                {
                    if (autoCollapse)
                    {
                        int close = -1;
                        for (int t = ix + 1; t < texts.Count; t++)
                        {
                            if (opaque[t]) continue;
                            if (IsFenceCloseFor(texts[t], trimmedCur)) { close = t; break; }
                            char m2; int len2;
                            if (TryFenceMark(texts[t].TrimStart(), out m2, out len2) && m2 == fmk) break;
                        }
                        if (close >= 0) AddJob(FenceJob(ix, close, texts));
                    }
                    continue;
                }
                // Inside a $$ block, the line carrying $$ is treated as the closer and the job
                // runs from the opener found by FindTexOpen.
                if (inTex[ix] && trimmedCur.IndexOf("$$", StringComparison.Ordinal) >= 0)
                {
                    int open = FindTexOpen(texts, opaque, ix);
                    if (open >= 0)
                        AddJob(TexJob(open, ix, texts));
                    continue;
                }
                // Other lines inside a $$ block never start a job of their own.
                if (inTex[ix]) continue;

                // An opener with a second $$ on the same line is a whole block. "$$x$$" gives
                // after "x$$", inner 1 and Lines ["x"], while "$$$$" gives an empty Lines list.
                if (trimmedCur.StartsWith("$$"))
                {
                    string after = trimmedCur.Substring(2);
                    int inner = after.IndexOf("$$", StringComparison.Ordinal);
                    if (inner >= 0)
                    {
                        // A whole block on one line.
                        List<string> single = new List<string>();
                        if (inner > 0) single.Add(after.Substring(0, inner));
                        AddJob(new LineJob { Start = ix, End = ix, Block = new LatexBlock { Lines = single } });
                    }
                    else if (autoCollapse)
                    {
                        int close = -1;
                        // A multi-line $$ block closes at the first later non-opaque line
                        // containing $$ anywhere.
                        for (int t = ix + 1; t < texts.Count; t++)
                            if (!opaque[t] && texts[t].IndexOf("$$", StringComparison.Ordinal) >= 0) { close = t; break; }
                        if (close >= 0)
                            AddJob(TexJob(ix, close, texts));
                    }
                }
                else if (trimmedCur.StartsWith("|"))
                {
                    // The table start is found by walking up over contiguous pipe lines that are
                    // neither opaque nor already claimed.
                    int ts = ix;
                    while (ts > 0 && !opaque[ts - 1] && !consumed[ts - 1] && texts[ts - 1].TrimStart().StartsWith("|")) ts--;
                    int sep = -1;
                    // A separator must lie after the start and at or before the target. For
                    // example, "|a|b|", "|-|-|", "|1|2|" with target 2 gives start 0, separator 1
                    // and end 2, or further down under autoCollapse.
                    for (int t = ts + 1; t <= ix; t++) if (MarkdownParser.IsTableSeparator(texts[t])) { sep = t; break; }
                    if (sep > ts)
                    {
                        int te = ix;
                        if (autoCollapse)
                            while (te + 1 < texts.Count && !opaque[te + 1] && texts[te + 1].TrimStart().StartsWith("|")) te++;
                        StringBuilder tb = new StringBuilder();
                        // Each row is followed by '\n', and the block becomes a job only if it
                        // parses as exactly one table.
                        for (int t = ts; t <= te; t++) tb.Append(texts[t]).Append('\n');
                        List<Block> tp = MarkdownParser.ParseDocument(tb.ToString(), false);
                        if (tp.Count == 1 && tp[0] is MdTable)
                            AddJob(new LineJob { Start = ts, End = te, Block = tp[0] });
                    }
                    else if (ix > 0 && opaque[ix - 1] && PageXml.GetMeta(oes[ix - 1], MetaType) == "table")
                        AddJob(new LineJob { Start = ix, End = ix, AppendRow = true, Cells = MarkdownParser.SplitTableRow(cur) });
                }
                else if (MarkdownParser.IsQuoteLine(cur))
                {
                    // A quote line right below a rendered quote host is absorbed into that host.
                    if (offset > 0 && ix > 0 && IsQuoteHost(oes[ix - 1]))
                    {
                        AddJob(new LineJob { Start = ix, End = ix, AppendQuote = true, QuoteLine = cur });
                        continue;
                    }
                    int qs = ix;
                    while (qs > 0 && !opaque[qs - 1] && !consumed[qs - 1] && MarkdownParser.IsQuoteLine(texts[qs - 1])) qs--;
                    int qe = ix;
                    if (autoCollapse)
                        while (qe + 1 < texts.Count && !opaque[qe + 1] && MarkdownParser.IsQuoteLine(texts[qe + 1])) qe++;
                    StringBuilder qb = new StringBuilder();
                    for (int t = qs; t <= qe; t++) qb.Append(texts[t]).Append('\n');
                    List<Block> qp = MarkdownParser.ParseDocument(qb.ToString(), false);
                    if (qp.Count == 1 && qp[0] is QuoteBlock)
                        // Hand the parsed source to the block (qb ends with the '\n' appended
                        // per line — trimmed here).
                        AddJob(new LineJob { Start = qs, End = qe, Block = qp[0], Source = qb.ToString().TrimEnd('\n') });
                }
                else if (IsHrOe(oes[ix], trimmedCur))
                {
                    // Rebuild the rule from the markdown stored on the OE, not from the live text.
                    string hrSrc = PageXml.GetMeta(oes[ix], "notemark:src");
                    // A rule without stored source falls back to "---". Otherwise the stored
                    // source is decoded before use.
                    hrSrc = string.IsNullOrEmpty(hrSrc) ? "---" : PageXml.DecodeMeta(hrSrc);
                    AddJob(new LineJob { Start = ix, End = ix, Block = new HRule { Source = hrSrc }, Source = hrSrc });
                }
                else if (IsRenderCandidate(oes[ix], trimmedCur, styles) || IsSourceLineOe(oes[ix]))
                {
                    // The line is parsed on its own. A null result means no job.
                    Block pl = MarkdownParser.ParseSingleLine(trimmedCur, false);
                    if (pl != null)
                        AddJob(new LineJob { Start = ix, End = ix, Block = pl, Source = trimmedCur });
                }
                else if (IsListOe(oes[ix]))
                {
                    // A bare list box carries Tag metadata without the literal "- " prefix. Still
                    // enhance that native List when possible; never invent a list from old text.
                    AddJob(new LineJob { Start = ix, End = ix, EnhanceOnly = true });
                }
            }
            // Sorting by End, largest first, applies lower jobs before upper ones, so the OEs and
            // positions an upper job refers to are not disturbed first. List.Sort is not stable,
            // so the order of jobs with equal End is not fixed.
            jobs.Sort((a, b) => b.End.CompareTo(a.End));
            return jobs;
        }

        /// <summary>
        /// The language is whatever follows the fence marker on the opener. "```python" with a
        /// marker length of 3 gives "python". The body excludes both fence lines.
        /// </summary>
        private static LineJob FenceJob(int open, int close, List<string> texts)
        {
            string lang = "";
            string op = (texts[open] ?? "").TrimStart();
            char mk; int len;
            if (TryFenceMark(op, out mk, out len))
            {
                string after = op.Substring(len);
                if (after.Trim().Length > 0) lang = after.Trim();
            }
            List<string> lines = new List<string>();
            for (int t = open + 1; t < close; t++) lines.Add(texts[t]);
            // FenceLang is never null here, even when it is "". ApplyLineJob relies on that to
            // pick the fence path.
            return new LineJob { Start = open, End = close, FenceLang = lang, Lines = lines };
        }

        /// <summary>
        /// Walks upward from the closer, skipping opaque lines. The first $$ line reached is the
        /// opener only if it has no second $$. A one-line $$ block stops the search and returns -1.
        /// </summary>
        private static int FindTexOpen(List<string> texts, bool[] opaque, int close)
        {
            for (int o = close - 1; o >= 0; o--)
            {
                if (opaque[o]) continue;
                string t = texts[o].TrimStart();
                if (t.StartsWith("$$") && t.IndexOf("$$", 2, StringComparison.Ordinal) < 0) return o;
                if (t.StartsWith("$$")) break;
            }
            return -1;
        }

        /// <summary>
        /// The opener keeps its text after "$$" if that text is not blank, for example "$$ a" gives
        /// " a". The closer keeps its text before "$$" if any, and middle lines are kept untrimmed.
        /// </summary>
        private static LineJob TexJob(int open, int close, List<string> texts)
        {
            List<string> lines = new List<string>();
            for (int t = open; t <= close; t++)
            {
                string l = texts[t].TrimStart();
                if (t == open)
                {
                    string f = l.Substring(2);
                    if (f.Trim().Length > 0) lines.Add(f);
                }
                else if (t == close)
                {
                    int i = l.IndexOf("$$", StringComparison.Ordinal);
                    if (i > 0) lines.Add(l.Substring(0, i));
                }
                else lines.Add(texts[t]);
            }
            return new LineJob { Start = open, End = close, Block = new LatexBlock { Lines = lines } };
        }

        /// <summary>
        /// Render one line job inside an OEChildren, replacing its source OE(s).
        /// </summary>
        private static bool ApplyLineJob(XmlElement children, List<XmlElement> oes, LineJob job, StyleSet styles, RenderCtx ctx)
        {
            // first is the OE at the job's start line. Every path either replaces it or removes it
            // when it succeeds.
            XmlElement first = oes[job.Start];
            if (job.EnhanceOnly)
                return EnhanceNativeListOe(first.OwnerDocument, first, styles, ctx);
            if (job.AppendQuote)
            {
                // Absorb the line into the host quote's table, then drop the now-consumed line.
                XmlElement host = job.Start > 0 && job.Start - 1 < oes.Count ? oes[job.Start - 1] : null;
                if (!IsQuoteHost(host)) return false;
                string hostSrc = PageXml.DecodeMeta(PageXml.GetMeta(host, "notemark:src"));
                if (string.IsNullOrEmpty(hostSrc)) return false;
                // The merged source must still parse as a single quote block. The host is then
                // re-rendered with the merged text as its new source.
                string merged = hostSrc + "\n" + job.QuoteLine;
                List<Block> qb = MarkdownParser.ParseDocument(merged, false);
                if (qb.Count != 1 || !(qb[0] is QuoteBlock)
                    || !RenderBlockInPlace(children, host, qb[0], styles, ctx, merged)) return false;
                // The absorbed line is removed only if it is still a child of this container.
                if (first.ParentNode == children) children.RemoveChild(first);
                return true;
            }
            if (job.AppendRow)
            {
                // A bare new pipe line after a table: append it as a row, padded to the
                // header width, with the header's alignment.
                XmlDocument doc = children.OwnerDocument;
                XmlNamespaceManager nsm = PageXml.Nsm(doc);
                // The table is taken from the OE above, and its first Row defines the column count
                // and alignments.
                XmlElement tab = oes[job.Start - 1].SelectSingleNode("one:Table", nsm) as XmlElement;
                XmlNodeList hcols = tab != null ? tab.SelectNodes("one:Row[1]/one:Cell", nsm) : null;
                if (hcols == null || hcols.Count == 0) return false;
                OneNoteRenderer re = new OneNoteRenderer(doc, styles, ctx.Images, ctx.Theme, ctx.Diagrams);
                XmlElement row = PageXml.El(doc, "Row");
                // One cell is built per header cell. Missing parsed cells become empty text, and
                // parsed cells beyond the header width are dropped.
                for (int c = 0; c < hcols.Count; c++)
                {
                    XmlElement cell = PageXml.El(doc, "Cell");
                    XmlElement ch = PageXml.El(doc, "OEChildren");
                    XmlElement co = PageXml.El(doc, "OE");
                    XmlElement pc = hcols[c].SelectSingleNode("one:OEChildren/one:OE", nsm) as XmlElement;
                    string aln = pc != null ? pc.GetAttribute("alignment") : "";
                    // Only center and right alignment are copied. Any other value leaves the new
                    // cell OE without an alignment attribute.
                    if (aln == "center" || aln == "right") co.SetAttribute("alignment", aln);
                    string txt = job.Cells != null && c < job.Cells.Count ? job.Cells[c] : "";
                    re.AppendInlines(co, InlineParser.Parse(txt, false));
                    ch.AppendChild(co); cell.AppendChild(ch); row.AppendChild(cell);
                }
                tab.AppendChild(row);
                children.RemoveChild(first);
                return true;
            }
            if (job.FenceLang != null && job.Lines != null)
            {
                List<XmlElement> built = MakeFenceOes(children.OwnerDocument, styles, ctx, job.FenceLang, job.Lines);
                // The source objectID moves to the first fence OE unless the source OE carries
                // notemark:lsrc metadata.
                if (!PageXml.HasMeta(first, "notemark:lsrc")) CopyObjectId(built[0], first);
                children.ReplaceChild(built[0], first);
                // The remaining fence OEs are chained one after another behind the first.
                for (int t = 1; t < built.Count; t++) children.InsertAfter(built[t], built[t - 1]);
            }
            else if (job.Block != null)
            {
                if (!RenderBlockInPlace(children, first, job.Block, styles, ctx, job.Source)) return false;
            }
            else return false;
            // The covered lines after Start are removed only while still children here. Start
            // itself has already been replaced.
            for (int t = job.Start + 1; t <= job.End && t < oes.Count; t++)
                if (oes[t].ParentNode == children) children.RemoveChild(oes[t]);
            return true;
        }

        /// <summary>
        /// Works on a copy, so the caller's list is not modified.
        /// </summary>
        private static List<XmlElement> MakeFenceOes(XmlDocument doc, StyleSet styles, RenderCtx ctx, string lang, List<string> lines)
        {
            {
                // Trim trailing blank lines, keeping at least one line so a genuinely empty
                // code body still renders.
                List<string> trimmed = new List<string>(lines);
                // Trailing blank lines are trimmed, but at least one line is kept. ["a","",""]
                // becomes ["a"], and ["",""] becomes [""].
                while (trimmed.Count > 1 && trimmed[trimmed.Count - 1].Trim().Length == 0)
                    trimmed.RemoveAt(trimmed.Count - 1);
                lines = trimmed;
            }
            OneNoteRenderer re = new OneNoteRenderer(doc, styles, ctx.Images, ctx.Theme, ctx.Diagrams);
            // Diagram languages render as a single diagram OE. When NormalizeLang returns null,
            // the raw language string is used.
            if (DiagramRenderer.IsFenceLang(lang))
                return new List<XmlElement> {
                    re.RenderDiagramBlock(new DiagramBlock { Language = DiagramRenderer.NormalizeLang(lang) ?? lang, Lines = lines }) };
            // The code background comes from the theme's --code-bg variable, with a fixed grey
            // when no theme is set.
            string codeBg = ctx.Theme != null ? ctx.Theme.GetVar("--code-bg", "#F5F5F5") : "#F5F5F5";
            return re.MakeCodeOes(lang, lines, "code", codeBg, true);
        }
        /// <summary>
        /// Dispatches on the block type and returns false for anything unhandled, such as a list
        /// with more than one item or a table with fewer than two rows. In every false case the
        /// container is left unchanged.
        /// </summary>
        private static bool RenderBlockInPlace(XmlElement children, XmlElement oe, Block block,
            StyleSet styles, RenderCtx ctx, string sourceLine = null)
        {
            XmlDocument doc = children.OwnerDocument;
            OneNoteRenderer re = new OneNoteRenderer(doc, styles, ctx.Images, ctx.Theme, ctx.Diagrams);
            Heading h = block as Heading;
            Paragraph p = block as Paragraph;
            HRule hr = block as HRule;
            MarkdownParser.ListBlock li = block as MarkdownParser.ListBlock;
            QuoteBlock qu = block as QuoteBlock;
            LatexBlock lb = block as LatexBlock;
            CodeBlock cb = block as CodeBlock;
            Toc toc = block as Toc;
            MdTable tb = block as MdTable;
            // A single output takes over the old OE's objectID and nested OEChildren and replaces
            // it in place.
            if (h != null || p != null || hr != null || toc != null)
            {
                List<Block> one = new List<Block> { block };
                List<XmlElement> outs = re.RenderBlocks(one);
                if (outs.Count == 1)
                {
                    CopyObjectId(outs[0], oe);
                    PreserveChildren(oe, outs[0]);
                    // A rule remembers its decoded markdown on the OE, since the live text no
                    // longer carries it once rendered.
                    if (hr != null && !string.IsNullOrEmpty(sourceLine))
                        PageXml.SetMeta(outs[0], "notemark:src", PageXml.EncodeMeta(sourceLine.Trim()));
                    children.ReplaceChild(outs[0], oe);
                    MarkEscapeSource(outs[0], sourceLine);
                    return true;
                }
                // Several outputs, or none, are inserted before the old OE, which is then removed.
                // In that case no objectID or nested children are carried over.
                InsertAllAt(children, outs, oe);
                children.RemoveChild(oe);
                return true;
            }
            // Only a one-item list is handled here. Longer lists fall through and the method
            // returns false.
            if (li != null && li.Items.Count == 1)
            {
                // A single list item replaces the line in place.
                XmlElement e = re.MakeListItem(li.Items[0], 0);
                CopyObjectId(e, oe);
                PreserveChildren(oe, e);
                children.ReplaceChild(e, oe);
                MarkEscapeSource(e, sourceLine);
                return true;
            }
            // A details block must render to exactly one OE, otherwise nothing changes.
            DetailsBlock dt = block as DetailsBlock;
            if (dt != null)
            {
                List<XmlElement> outs = re.RenderBlocks(new List<Block> { dt });
                if (outs.Count == 1)
                {
                    CopyObjectId(outs[0], oe);
                    PreserveChildren(oe, outs[0]);
                    children.ReplaceChild(outs[0], oe);
                    return true;
                }
                return false;
            }
            // Quotes, LaTeX and code blocks keep nested OEChildren but do not carry over the old
            // objectID.
            if (qu != null || lb != null || cb != null)
            {
                XmlElement e;
                if (qu != null)
                {
                    List<Block> kids = new List<Block>(qu.Children);
                    List<XmlElement> inner = re.RenderBlocks(kids, true);
                    e = QuoteTable(doc, inner, ctx.Theme);
                    SetAreaMeta(e, "quote", "", null, null);
                    // The stored source lets a later host job or an appended quote line reparse
                    // and rebuild this quote.
                    if (!string.IsNullOrEmpty(qu.Source)) PageXml.SetMeta(e, "notemark:src", PageXml.EncodeMeta(qu.Source));
                }
                else if (lb != null)
                {
                    e = re.RenderLatexBlock(lb);
                }
                else
                {
                    string codeBg = ctx.Theme != null ? ctx.Theme.CodeBg("#F5F5F5") : "#F5F5F5";
                    e = re.MakeBlockArea(cb.Language, cb.Lines, "code", codeBg, true, true);
                }
                PreserveChildren(oe, e);
                children.ReplaceChild(e, oe);
                return true;
            }
            // A table with only a header row is not rendered here, so the method returns false.
            if (tb != null && tb.Rows.Count >= 2)
            {
                List<XmlElement> outs = re.RenderBlocks(new List<Block> { tb });
                if (outs.Count == 1)
                {
                    SetAreaMeta(outs[0], "table", "", null, null);
                    CopyObjectId(outs[0], oe);
                    PreserveChildren(oe, outs[0]);
                    children.ReplaceChild(outs[0], oe);
                    return true;
                }
            }
            return false;
        }
        private static void MarkEscapeSource(XmlElement renderedOe, string sourceLine)
        {
            // A render over text that still carries escape sequences or inline LaTeX: keep the
            // source line and the rendered text it corresponds to on the OE.
            if (renderedOe == null || string.IsNullOrEmpty(sourceLine)) return;
            // Only sources containing a backslash or inline LaTeX are recorded, and only when the
            // rendered text differs from the source. Both the source and the rendered text are
            // stored encoded.
            if (sourceLine.IndexOf('\\') < 0 && !MarkdownParser.HasInlineLatex(sourceLine)) return;
            string txt = PageXml.TextOf(renderedOe) ?? "";
            if (string.Equals(txt, sourceLine, StringComparison.Ordinal)) return;
            PageXml.SetMeta(renderedOe, "notemark:esc", PageXml.EncodeMeta(sourceLine));
            PageXml.SetMeta(renderedOe, "notemark:esctext", PageXml.EncodeMeta(txt));
        }

        /// <summary>
        /// Moves the old OE's nested OEChildren onto the new one, unless the new OE already has its
        /// own.
        /// </summary>
        private static void PreserveChildren(XmlElement from, XmlElement to)
        {
            if (from == null || to == null) return;
            XmlNamespaceManager nsm = PageXml.Nsm(from.OwnerDocument);
            if (to.SelectSingleNode("one:OEChildren", nsm) != null) return;
            XmlElement ch = from.SelectSingleNode("one:OEChildren", nsm) as XmlElement;
            if (ch == null) return;
            from.RemoveChild(ch);
            to.AppendChild(ch);
        }

        /// <summary>
        /// Writes the type and, when non-empty, the language metadata. The lines argument and the
        /// last argument are not read.
        /// </summary>
        private static void SetAreaMeta(XmlElement oe, string type, string lang, List<string> lines, string unused)
        {
            PageXml.SetMeta(oe, MetaType, type);
            if (!string.IsNullOrEmpty(lang)) PageXml.SetMeta(oe, MetaLang, lang);
        }

        /// <summary>Repaint a horizontal rule's '─' run in the current theme colour; returns false
        /// when the OE has no text or already shows the wanted run.</summary>
        private static bool RefreshHrOe(XmlElement oe, RethemeCtx ctx)
        {
            XmlNamespaceManager nsm = PageXml.Nsm(oe.OwnerDocument);
            XmlElement t = oe.SelectSingleNode("one:T", nsm) as XmlElement;
            if (t == null) return false;
            // With no theme, the rule is painted in a fixed grey.
            string color = ctx.Theme != null ? ctx.Theme.HrColor() : "#9E9E9E";
            int n = ThemeConfig.HrChars;
            string want = "<span style='font-family:Consolas;font-size:8pt;color:" + color
                + "'>" + new string('\u2500', n) + "</span>";
            // Leaves the OE alone when its T already holds exactly one CDATA section with the
            // wanted markup.
            if (t.ChildNodes.Count == 1 && t.FirstChild is XmlCDataSection
                && string.Equals(((XmlCDataSection)t.FirstChild).Value, want, StringComparison.Ordinal))
                return false;
            while (t.FirstChild != null) t.RemoveChild(t.FirstChild);
            t.AppendChild(oe.OwnerDocument.CreateCDataSection(want));
            return true;
        }
        private static XmlElement QuoteTable(XmlDocument doc, List<XmlElement> innerOes, ThemeConfig theme)
        {
            // The renderer gets only the document and theme, which is all the quote table needs
            // here.
            OneNoteRenderer re = new OneNoteRenderer(doc, null, null, theme, null);
            return re.MakeQuoteTable(innerOes);
        }

        private static void CopyObjectId(XmlElement target, XmlElement source)
        {
            string oid = source.GetAttribute("objectID");
            // An empty or missing objectID on the source leaves the target's own attribute
            // untouched.
            if (!string.IsNullOrEmpty(oid)) target.SetAttribute("objectID", oid);
        }

        private static void InsertAllAt(XmlElement children, List<XmlElement> oes, XmlElement before)
        {
            // Each element is inserted before the same reference node, so the outputs keep their
            // list order.
            foreach (XmlElement e in oes) children.InsertBefore(e, before);
        }

        private static bool IsListOe(XmlElement oe)
        {
            if (oe == null) return false;
            foreach (XmlNode n in oe.ChildNodes)
            {
                XmlElement el = n as XmlElement;
                // Only a direct List child in the page namespace counts. A List nested deeper does
                // not.
                if (el != null && el.LocalName == "List" && el.NamespaceURI == PageXml.Ns) return true;
            }
            return false;
        }

        private static bool HasOpaqueChild(XmlElement oe)
        {
            if (oe == null) return false;
            foreach (XmlNode n in oe.ChildNodes)
            {
                XmlElement el = n as XmlElement;
                if (el == null || el.NamespaceURI != PageXml.Ns) continue;
                string ln = el.LocalName;
                // Direct page-namespace Table, Image, InkDrawing or List children make the OE
                // opaque.
                if (ln == "Table" || ln == "Image" || ln == "InkDrawing" || ln == "List") return true;
            }
            return false;
        }

        private static bool HasRenderBlockingChild(XmlElement oe)
        {
            if (oe == null) return false;
            foreach (XmlNode n in oe.ChildNodes)
            {
                XmlElement ch = n as XmlElement;
                if (ch == null || ch.NamespaceURI != PageXml.Ns) continue;
                string ln = ch.LocalName;
                // This check also counts a Tag child, unlike HasOpaqueChild.
                if (ln == "List" || ln == "Tag" || ln == "Table" || ln == "Image" || ln == "InkDrawing")
                    return true;
            }
            return false;
        }
    }
}
