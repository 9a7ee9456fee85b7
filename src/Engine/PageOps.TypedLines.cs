using System;
using System.Collections.Generic;

using System.Globalization;

using System.Text;
using System.Text.RegularExpressions;

using System.Xml;


namespace NoteMark.Engine
{
    public static partial class PageOps
    {
        /// <summary>
        /// Returns the number of line jobs applied, raised to 1 when only a fix-up changed
        /// something, and 0 when nothing changed. An offset of zero or less re-renders the last
        /// non-blank line up to the cursor. A positive offset re-renders the lines typed above the
        /// cursor and runs the cursor-line repairs. cursorLineId receives the objectID of the line
        /// the cursor should land on, and can be set even when 0 is returned.
        /// </summary>
        private static int RenderCurrentLineInDocument(
            XmlDocument doc, Func<string> focusProvider, int offset, int extraLines,
            out StyleSet styles, out string cursorLineId)
        {
            // Both outputs start as null so that every early return leaves them defined.
            styles = null;
            cursorLineId = null;
            var nsm = PageXml.Nsm(doc);
            XmlElement outline, children;
            int line; // 0-based line the cursor focus is on
            if (!LocateCursorOutline(doc, nsm, focusProvider, out outline, out children, out line))
            {
                return 0;
            }


            // Source view and fenced code / formula / quote / details outlines are not
            // re-rendered line by line.
            string focusMeta = PageXml.GetMeta(outline, PageOps.MetaType) ?? "";
            if (PageOps.IsSourceView(outline) || focusMeta == "code" || focusMeta == "latex"
                || focusMeta == "quote" || focusMeta == "details")
            {
                return 0;
            }


            // line-context maps: one walk over the outline's OEs
            // No OEChildren under the outline means there are no lines to render.
            if (children == null)
            {
                return 0;
            }

            int total;
            List<XmlElement> oes;
            List<string> texts;
            bool[] opaque, inFence, inTex, inDetails;
            // total counts only the direct OE children of the outline's OEChildren, and all the
            // parallel lists and arrays are indexed by that position.
            total = BuildLineContext(children, out oes, out texts, out opaque,
                out inFence, out inTex, out inDetails);
            if (total == 0)
            {
                return 0;
            }

            if (line > total)
            {
                line = total;
            }


            var rerender = new List<int>();
            if (offset <= 0)
            {
                // re-render the last non-blank line up to the cursor; an opaque line only
                // when it is a list item
                int last = Math.Min(line, total - 1);
                while (last >= 0 && texts[last].Trim().Length == 0)
                {
                    last--;
                }


                // Opaque lines are those with non-text children, nested OEs or area lines; the
                // only ones re-rendered are list items.
                if (last >= 0 && (!opaque[last] || IsListOe(oes[last])))
                {
                    rerender.Add(last);
                }
            }
            else
            {
                // the lines just typed: `1 + extraLines` of them above the focused one;
                // an opaque line only when it is a list item
                for (int w = 1 + Math.Max(0, extraLines), k = 1; k <= w; k++)
                {
                    int li = line - k;
                    if (li >= 0 && li < total && (!opaque[li] || IsListOe(oes[li])))
                    {
                        rerender.Add(li);
                    }

                }
            }


            // Each call builds a fresh context: the default theme, a diagram renderer and an image
            // collector bound to this document. The StyleSet takes the theme's style, or null when
            // there is no theme.
            var ctx = new RenderCtx { Theme = ThemeConfig.LoadDefault(), Diagrams = new DiagramRenderer() };
            ctx.Images = new ImageCollector(doc);
            styles = new StyleSet(doc, ctx.Theme != null ? ctx.Theme.Style : null);
            var jobs = CollectLineJobs(rerender, oes, texts, opaque, inFence, inTex,
                inDetails, offset, styles);


            // In this mode the cursor goes to the blank cursor line when it has an objectID.
            // Otherwise it goes to the first job in list order that covers exactly one heading,
            // paragraph or rule line.
            if (offset <= 0)
            {
                // reveal the blank cursor line, else the first single-line heading,
                // paragraph or rule job
                if (line >= 0 && line < total && !opaque[line] && texts[line].Trim().Length == 0)
                {
                    var reveal = oes[line].GetAttribute("objectID");
                    if (!string.IsNullOrEmpty(reveal)) { cursorLineId = reveal; }
                }
                if (string.IsNullOrEmpty(cursorLineId))
                {
                    for (int ji = 0; ji < jobs.Count; ji++)
                    {
                        var jl = jobs[ji];
                        if (jl.Block is Heading || jl.Block is Paragraph || jl.Block is HRule)
                        {
                            if (jl.Start == jl.End)
                            {
                                var firstId = oes[jl.Start].GetAttribute("objectID");
                                if (!string.IsNullOrEmpty(firstId)) { cursorLineId = firstId; break; }

                            }
                        }
                    }
                }
            }

            string carryFont;
            bool[] usedOe;


            // usedOe marks every line covered by a job that was applied. carryFont is the font
            // style read from the first job that was not blocked, taken before that job is
            // applied.
            int applied = ApplyLineJobs(children, oes, jobs, styles, ctx, out carryFont,
                out usedOe);
            string bodyFamily = BodyFamily(ctx.Theme);
            double bodyPt = BodyFontPt(ctx.Theme);
            // bodyBetween is the theme's line spacing for the body size, or null without a theme,
            // which makes SetSpaceAttr remove the attribute.
            string bodyBetween = ctx.Theme != null ? ctx.Theme.LineSpacingPtFor(bodyPt) : null;


            // When ClearHrCopy reports a change, the cursor line's text is set to empty here so
            // that the blank-line reset below also applies to it, and applied is raised so the
            // call counts as a change.
            if (offset > 0 && line >= 0 && line < total && !opaque[line]
                && ClearHrCopy(oes[line]))
            {
                texts[line] = "";
                MarkTouched(children);
                applied = Math.Max(applied, 1);
            }


            // Reset a blank cursor line to the body paragraph settings and font.
            bool inlineFixed = false;
            if (offset > 0 && line >= 0 && line < total && !opaque[line]
                && !usedOe[line]
                && !PageXml.HasTodoTag(oes[line])
                && texts[line].Trim().Length == 0)
            {
                // When jobs were applied the reset always runs; otherwise it runs only when the
                // line has drifted from the body settings, so an already clean line is not
                // rewritten.
                if (applied > 0 || NeedsBodyReset(oes[line], styles, bodyBetween, ThemeConfig.ParagraphSpacePt, bodyFamily, bodyPt))
                {
                ClearRenderAttrs(oes[line], styles, bodyBetween, ThemeConfig.ParagraphSpacePt);
                // The theme's body font wins; without a theme the font carried from the
                // re-rendered line is used, and when neither exists the style attribute is
                // removed.
                ApplyInputFont(oes[line], BodyFontStyle(ctx.Theme) ?? carryFont);
                if (ctx.Theme != null) { ApplyBodyFontSize(oes[line]); }
                MarkTouched(children);
                inlineFixed = true;
                }
            }


            // restore todo spacing for the checklist lines ending at the cursor line
            bool todoFixed = false;
            if (offset > 0 && line >= 0 && line < total && !usedOe[line])
            {
                for (int ti = line; ti >= 0; ti--)
                {
                    if (usedOe[ti] || opaque[ti] || !PageXml.HasTodoTag(oes[ti])) { break; }
                    var todoOe = oes[ti];
                    var todoPt = LineFontPt(todoOe) ?? bodyPt;
                    string todoBetween = ctx.Theme != null
                        ? ctx.Theme.LineSpacingPtFor(todoPt)
                        : bodyBetween;
                    if (!SpaceEquals(todoOe.GetAttribute("spaceAfter"), ThemeConfig.ListItemSpacePt)
                        || !SpaceEquals(todoOe.GetAttribute("spaceBetween"), todoBetween)
                        || NeedsBodyFontSizeReset(todoOe, bodyPt))
                    {
                        SetSpaceAttr(todoOe, "spaceBefore", null);
                        SetSpaceAttr(todoOe, "spaceAfter", ThemeConfig.ListItemSpacePt);
                        SetSpaceAttr(todoOe, "spaceBetween", todoBetween);
                        if (ctx.Theme != null) { ApplyBodyFontSize(todoOe); }
                        MarkTouched(children);
                        todoFixed = true;
                    }
                }
            }


            // bring the line above the cursor back to the body font family
            bool prevFixed = false;
            // Headings are skipped because their font comes from the heading style rather than
            // from the body.
            if (offset > 0 && line - 1 >= 0 && line - 1 < total && !opaque[line - 1]
                && !usedOe[line - 1] && !IsHeadingOe(oes[line - 1]))
            {
                prevFixed = NormalizeLineFont(oes[line - 1], bodyFamily);


                if (prevFixed) { MarkTouched(children); }
            }


            // With no job and no fix-up the call reports no change, but a cursorLineId chosen
            // above is still returned.
            if (applied == 0 && !inlineFixed && !prevFixed && !todoFixed) { return 0; }
            applied = Math.Max(applied, 1);
            // After typing, a blank cursor line takes the cursor, overriding nothing else since
            // this mode never set cursorLineId before.
            if (offset > 0 && applied > 0 && line >= 0 && line < total
                && !opaque[line] && !usedOe[line] && texts[line].Trim().Length == 0)
            {
                var editId = oes[line].GetAttribute("objectID");
                if (!string.IsNullOrEmpty(editId)) { cursorLineId = editId; }
            }
            return applied;
        }





        /// <summary>
        /// Builds the per-line context in three passes. The first collects each line's text and
        /// opaque flag, the second tracks fence and $$ state, and the third tracks details state.
        /// Every in* flag holds the state before its line is read, so an opening line is false and
        /// its closing line is true.
        /// </summary>
        private static int BuildLineContext(XmlElement children, out List<XmlElement> oes,
            out List<string> texts, out bool[] opaque, out bool[] inFence, out bool[] inTex,
            out bool[] inDetails)
        {
            oes = new List<XmlElement>();


            // Only direct OE children count as lines; other nodes, and OEs nested deeper, are
            // ignored here.
            foreach (XmlNode n in children.ChildNodes)
            {
                var oe = n as XmlElement;
                if (oe != null && oe.LocalName == "OE") { oes.Add(oe); }

            }
            int total = oes.Count;


            texts = new List<string>(total);
            opaque = new bool[total];
            for (int i = 0; i < total; i++)
            {
                texts.Add(SourceLineText(oes[i]));
                opaque[i] = HasOpaqueChild(oes[i]) || HasNestedOe(oes[i]) || IsAreaLine(oes[i]);
            }


            inFence = new bool[total];
            inTex = new bool[total];
            bool fence = false, tex = false;
            char fmark = '\0';
            int fcount = 0;
            // Example: lines "```", "x", "```", "y" give inFence false, true, true, false. Opaque
            // lines never open or close a fence or $$ block.
            for (int i = 0; i < total; i++)
            {
                inFence[i] = fence;
                inTex[i] = tex;
                if (!opaque[i])
                {
                    var lt = texts[i].TrimStart();
                    if (!fence)
                    {
                        char mk; int cn;
                        if (TryFenceMark(lt, out mk, out cn)) { fence = true; fmark = mk; fcount = cn; }
                    }
                    else if (IsBareFence(lt))
                    {
                        char mk; int cn;
                        TryFenceMark(lt, out mk, out cn);
                        // A fence closes only on a bare fence of the same character with at least
                        // as many marks. A block opened with four backticks stays open on a line
                        // of three.
                        if (mk == fmark && cn >= fcount) { fence = false; }
                    }

                    // The $$ state is tracked independently of the fence state. A line such as
                    // "$$x$$" with a second $$ does not open a block, and because of the else, the
                    // opening line cannot also close it.
                    if (!tex && lt.StartsWith("$$") && lt.IndexOf("$$", 2, StringComparison.Ordinal) < 0) { tex = true; }
                    else if (tex && lt.IndexOf("$$", StringComparison.Ordinal) >= 0) { tex = false; }
                }
            }


            inDetails = new bool[total];
            bool det = false;
            for (int i = 0; i < total; i++)
            {
                inDetails[i] = det;
                if (!opaque[i])
                {
                    var lt = texts[i].TrimStart();
                    if (!det && IsDetailsOpenLine(lt)) { det = true; }
                    // A line that both opens and closes leaves the state closed after it, while
                    // its own flag still shows the state before it.
                    if (det && IsDetailsCloseLine(lt)) { det = false; }
                }
            }

            return total;
        }



        // Visible text of a structure/table OE: CDATA strings of its OWN direct T children only
        // (not its descendants' — a table's row/cell text must not count as a line of its own).
        private static string LineTextOf(XmlElement oe)
        {
            // An OE without nested OEs uses its whole text; a wrapper with child OEs contributes
            // only its own runs.
            if (!HasNestedOe(oe)) { return PageXml.TextOf(oe) ?? ""; }
            var sb = new StringBuilder();
            foreach (XmlNode n in oe.ChildNodes)
            {
                var t = n as XmlElement;
                if (t != null && t.LocalName == "T")
                {
                    sb.Append(PageXml.TText(t.InnerText));
                }
            }
            return sb.ToString();
        }

        /// <summary>Logical markdown line text: the source recorded in notemark:esc when the
        /// visible text still equals notemark:esctext, otherwise the visible text, minus one
        /// trailing space on lines flagged with notemark:lsrc.</summary>
        private static string SourceLineText(XmlElement oe)
        {
            string vis = LineTextOf(oe) ?? "";
            bool lsrc = false;
            string esc = null;
            string esctext = null;
            foreach (XmlNode c in oe.ChildNodes)
            {
                var m = c as XmlElement;
                if (m == null || m.LocalName != "Meta") { continue; }
                string n = m.GetAttribute("name");
                if (n == "notemark:lsrc") { lsrc = true; }
                else if (n == "notemark:esc") { esc = m.GetAttribute("content"); }
                else if (n == "notemark:esctext") { esctext = m.GetAttribute("content"); }
            }
            // The recorded escape source is used only while the visible text still matches the
            // text recorded with it; once the line has been edited, the visible text wins.
            if (esc != null && esctext != null
                && string.Equals(vis, PageXml.DecodeMeta(esctext), StringComparison.Ordinal))
            {
                // If decoding yields null, the visible text is returned instead.
                return PageXml.DecodeMeta(esc) ?? vis;
            }
            // Only one trailing space is removed: "a  " becomes "a ".
            if (lsrc && vis.EndsWith(" ", StringComparison.Ordinal))
            {
                vis = vis.Substring(0, vis.Length - 1);
            }

            return vis;
        }



        // True when the OE has an OEChildren holding nested OEs (a table row's cell
        // paragraph): a paragraph itself, but its lines are per-child — never whole-OE.
        private static bool HasNestedOe(XmlElement oe)
        {
            // Looks only at direct OEChildren and their direct OE children; an empty OEChildren
            // does not count.
            foreach (XmlNode n in oe.ChildNodes)
            {
                var c = n as XmlElement;
                if (c == null || c.LocalName != "OEChildren") { continue; }

                foreach (XmlNode g in c.ChildNodes)
                {
                    var kid = g as XmlElement;
                    if (kid != null && kid.LocalName == "OE") { return true; }
                }
            }
            return false;
        }





        /// <summary>
        /// Jobs are tried in list order, and a job is skipped when any of its lines was already
        /// taken by an earlier applied job. Lines are marked used only when ApplyLineJob succeeds,
        /// so a failed job leaves its lines free for later jobs.
        /// </summary>
        private static int ApplyLineJobs(XmlElement children, List<XmlElement> oes,
            List<LineJob> jobs, StyleSet styles, RenderCtx ctx, out string carryFont,
            out bool[] used)
        {
            carryFont = null;
            used = new bool[oes.Count];
            int applied = 0;
            foreach (var job in jobs)
            {
                bool free = true;
                for (int li = job.Start; li <= job.End; li++)
                {
                    if (used[li]) { free = false; break; }
                }
                if (!free) { continue; }
                // The carried font comes from the first job that was not blocked, even when
                // applying that job then fails.
                if (carryFont == null) { carryFont = ExtractFontStyle(oes[job.Start]); }
                if (ApplyLineJob(children, oes, job, styles, ctx))
                {
                    for (int li = job.Start; li <= job.End; li++) { used[li] = true; }
                    MarkTouched(children);
                    applied++;
                }
            }
            return applied;
        }

        /// <summary>
        /// Reads the font declarations from the span markup of the first non-blank T run and joins
        /// them with ';'. It returns null when that run has no span style or no font declaration,
        /// without looking at later runs.
        /// </summary>
        private static string ExtractFontStyle(XmlElement oe)
        {
            if (oe == null) { return null; }
            var nsm = PageXml.Nsm(oe.OwnerDocument);
            foreach (XmlNode tNode in oe.SelectNodes("one:T", nsm))
            {
                var t = tNode as XmlElement;
                string txt = (t != null ? t.InnerText : tNode.InnerText) ?? "";
                if (txt.Trim().Length == 0) { continue; }
                var m = RxSpanStyle.Match(txt);
                if (!m.Success) { return null; }
                var sb = new StringBuilder();
                foreach (Match d in RxFontDecl.Matches(m.Groups[1].Value))
                {
                    if (sb.Length > 0) { sb.Append(';'); }
                    sb.Append(d.Value.Trim().TrimEnd(';'));
                }
                return sb.Length > 0 ? sb.ToString() : null;
            }
            return null;
        }

        // Replaces the line's text runs with one empty run and sets the OE style to the
        // given font style (or removes it).
        private static void ApplyInputFont(XmlElement oe, string fontStyle)
        {
            if (oe == null) { return; }
            var doc = oe.OwnerDocument;
            var nsm = PageXml.Nsm(doc);
            var runs = new List<XmlNode>();
            // The runs are collected first so that removing them does not disturb the enumeration
            // of the selected nodes.
            foreach (XmlNode tNode in oe.SelectNodes("one:T", nsm)) { runs.Add(tNode); }
            foreach (XmlNode tNode in runs)
            {
                oe.RemoveChild(tNode);
            }
            var t = PageXml.El(doc, "T");
            t.AppendChild(doc.CreateCDataSection(""));
            AppendOeText(oe, t);
            if (!string.IsNullOrEmpty(fontStyle))
            {
                // A trailing semicolon is dropped so the attribute ends on a declaration.
                oe.SetAttribute("style", fontStyle.TrimEnd(';'));
            }
            else
            {
                oe.RemoveAttribute("style");
            }
        }

        // Strips explicit font-size declarations from the OE, its runs and their span
        // markup so the body size applies.
        private static void ApplyBodyFontSize(XmlElement oe)
        {
            // Size is removed at three levels: the OE style, each T run's style, and the inline
            // span markup inside the run's CDATA. An attribute left empty is removed rather than
            // kept as "".
            if (oe == null) { return; }
            var oeStyle = oe.GetAttribute("style");
            if (!string.IsNullOrEmpty(oeStyle) && RxRunSizeDecl.IsMatch(oeStyle))
            {
                string cleaned = StripFontSize(oeStyle);
                if (cleaned.Length > 0) { oe.SetAttribute("style", cleaned); }
                else { oe.RemoveAttribute("style"); }
            }
            var nsm = PageXml.Nsm(oe.OwnerDocument);
            foreach (XmlElement t in oe.SelectNodes("one:T", nsm))
            {
                var tStyle = t.GetAttribute("style");
                if (!string.IsNullOrEmpty(tStyle) && RxRunSizeDecl.IsMatch(tStyle))
                {
                    string cleaned = StripFontSize(tStyle);
                    if (cleaned.Length > 0) { t.SetAttribute("style", cleaned); }
                    else { t.RemoveAttribute("style"); }
                }
                foreach (XmlNode ch in t.ChildNodes)
                {
                    var cd = ch as XmlCDataSection;
                    if (cd != null && cd.Value.IndexOf("font-size", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        // Removes each font-size declaration up to the next semicolon, quote or
                        // brace, so "<span style='font-size:14pt;color:red'>" becomes "<span
                        // style='color:red'>".
                        cd.Value = Regex.Replace(cd.Value,
                            @"font-size\s*:\s*[^;'""}]+;?", "",
                            RegexOptions.IgnoreCase);
                    }
                }
            }
        }

        private static string StripFontSize(string style)
        {
            // After the size declaration is removed, runs of semicolons collapse to one and the
            // edges are trimmed, so "color:red;;x:y;" becomes "color:red;x:y".
            return Regex.Replace(RxRunSizeDecl.Replace(style, ""), @";{2,}", ";").Trim(';', ' ').Trim();
        }


        /// <summary>Brings a plain line back to the body font family: the OE style and the
        /// span runs of its text. Lines carrying a notemark type are left alone.</summary>
        private static bool NormalizeLineFont(XmlElement oe, string bodyFamily)
        {
            // Without a body family there is nothing to compare against, so nothing changes.
            if (oe == null || string.IsNullOrEmpty(bodyFamily)) { return false; }
            if (PageXml.GetMeta(oe, PageOps.MetaType) != null) { return false; }
            bool bodyChanged = false;


            // 1) The OE style: replace a declared font-family that differs from the body family.
            var style = oe.GetAttribute("style");
            if (!string.IsNullOrEmpty(style))
            {
                var dm = RxRunFontDecl.Match(style);
                // Only the first family name of each list is compared. The declaration is replaced
                // in place, so the text before and after it is kept.
                if (dm.Success && !SameFamily(dm.Value.Substring(dm.Groups[1].Length), bodyFamily))
                {
                    oe.SetAttribute("style", style.Substring(0, dm.Index)
                        + "font-family:" + bodyFamily + style.Substring(dm.Index + dm.Length));
                    bodyChanged = true;
                }
            }


            // 2) The span runs inside the text.
            var nsm = PageXml.Nsm(oe.OwnerDocument);
            foreach (XmlNode tNode in oe.SelectNodes("one:T", nsm))
            {
                var t = tNode as XmlElement;
                foreach (XmlNode ch in t.ChildNodes)
                {
                    var cd = ch as XmlCDataSection;
                    if (cd == null || string.IsNullOrEmpty(cd.Value)) { continue; }
                    if (cd.Value.IndexOf("<span", StringComparison.OrdinalIgnoreCase) < 0) { continue; }
                    // bodyChanged is passed by reference, so a change in any run, or in the OE
                    // style, makes the method report true.
                    var fixedVal = ReplaceRunFamily(cd.Value, bodyFamily, ref bodyChanged);
                    if (!string.Equals(fixedVal, cd.Value, StringComparison.Ordinal)) { cd.Value = fixedVal; }
                }
            }
            return bodyChanged;
        }

        // Per-run family rewrite: opening <span> tags outside links get the given family.
        // Symbol/emoji spans, highlighted spans and spans inside <a> stay untouched.
        private static string ReplaceRunFamily(string txt, string family, ref bool changed)
        {
            bool inLink = false;
            bool any = false;
            // The tags are visited in text order, and inLink carries from an <a> to its </a>, so
            // span tags in between are left unchanged. Group 1 is non-empty on closing tags and
            // group 2 holds the tag name.
            string r = RxSpanOrLinkTag.Replace(txt, delegate(Match m)
            {
                string tag = m.Value;
                bool closing = m.Groups[1].Value.Length > 0;
                if (m.Groups[2].Value.Equals("a", StringComparison.OrdinalIgnoreCase))
                {
                    inLink = !closing; // closes on the </a> tag, opens on the <a>
                    return tag;
                }
                if (closing || inLink) { return tag; }
                if (tag.IndexOf("Segoe UI Symbol", StringComparison.OrdinalIgnoreCase) >= 0
                    || tag.IndexOf("Segoe UI Emoji", StringComparison.OrdinalIgnoreCase) >= 0) { return tag; }
                if (tag.IndexOf("background", StringComparison.OrdinalIgnoreCase) >= 0) { return tag; }
                // Spans carrying this colour value keep their family, as do symbol, emoji and
                // background spans.
                if (tag.IndexOf("#7C4D03", StringComparison.OrdinalIgnoreCase) >= 0) { return tag; }
                var dm = RxRunFontDecl.Match(tag);
                if (!dm.Success) { return tag; }
                if (SameFamily(dm.Value.Substring(dm.Groups[1].Length), family)) { return tag; }
                any = true;
                return tag.Substring(0, dm.Index) + "font-family:" + family
                    + tag.Substring(dm.Index + dm.Length);
            });
            if (any) { changed = true; }
            return r;
        }

        // Rewrites a line to the body paragraph settings: body quick style, no space before,
        // the given spacing values and left alignment.
        private static void ClearRenderAttrs(XmlElement oe, StyleSet styles,
            string spaceBetween, string spaceAfter)
        {
            if (oe == null) { return; }
            if (styles != null)
            {
                // When the style sheet has no body style (index below 0), the index attribute is
                // removed rather than left pointing at another style.
                int p = styles.BodyIndex();
                if (p >= 0) { oe.SetAttribute("quickStyleIndex", p.ToString()); }
                else { oe.RemoveAttribute("quickStyleIndex"); }
            }
            else { oe.RemoveAttribute("quickStyleIndex"); }
            oe.RemoveAttribute("spaceBefore");
            SetSpaceAttr(oe, "spaceBetween", spaceBetween);
            SetSpaceAttr(oe, "spaceAfter", spaceAfter);
            oe.SetAttribute("alignment", "left");
        }

        private static void SetSpaceAttr(XmlElement oe, string name, string value)
        {
            // A null or empty value removes the attribute instead of writing an empty one.
            if (string.IsNullOrEmpty(value)) { oe.RemoveAttribute(name); return; }
            oe.SetAttribute(name, value);
        }

        private static bool SpaceEquals(string actual, string expected)
        {
            // An empty expected value matches only an empty actual value. Otherwise both must
            // parse, and a difference under 0.05 counts as equal: "9.0" against "9" matches, "9.1"
            // does not.
            if (string.IsNullOrEmpty(expected)) { return string.IsNullOrEmpty(actual); }
            double a, e;
            if (!double.TryParse(actual, NumberStyles.Float, CultureInfo.InvariantCulture, out a))
            {
                return false;
            }
            if (!double.TryParse(expected, NumberStyles.Float, CultureInfo.InvariantCulture, out e))
            {
                return false;
            }
            return Math.Abs(a - e) < 0.05;
        }

        /// <summary>True when a line drifted from the body paragraph settings: spacing,
        /// alignment, block padding/margin, a foreign font family or size, or a non-body
        /// quick style.</summary>
        private static bool NeedsBodyReset(XmlElement oe, StyleSet styles,
            string spaceBetween, string spaceAfter, string bodyFamily, double bodyPt)
        {
            if (oe == null) { return false; }
            // Any spaceBefore attribute counts as drift, whatever its value, because the body
            // paragraph has none.
            if (oe.HasAttribute("spaceBefore")) { return true; }
            if (!SpaceEquals(oe.GetAttribute("spaceBetween"), spaceBetween)) { return true; }
            if (!SpaceEquals(oe.GetAttribute("spaceAfter"), spaceAfter)) { return true; }
            var align = oe.GetAttribute("alignment");
            if (!string.IsNullOrEmpty(align) && !align.Equals("left", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            var oeStyle = oe.GetAttribute("style");
            if (!string.IsNullOrEmpty(oeStyle)
                && oeStyle.IndexOf("text-align:", StringComparison.OrdinalIgnoreCase) >= 0
                && oeStyle.IndexOf("text-align:left", StringComparison.OrdinalIgnoreCase) < 0)
            {
                return true;
            }
            if (!string.IsNullOrEmpty(oeStyle) && RxBlockSpacing.IsMatch(oeStyle))
            {
                return true;
            }

            var oeFamily = StyleFamily(oeStyle);
            if (!string.IsNullOrEmpty(oeFamily) && !string.IsNullOrEmpty(bodyFamily)
                && !SameFamily(oeFamily, bodyFamily))
            {
                return true;
            }

            double oePt;
            // Only the OE style's size is checked here; sizes on runs are handled by
            // NeedsBodyFontSizeReset.
            if (TryPt(StyleSizeValue(oeStyle), out oePt) && Math.Abs(oePt - bodyPt) > 0.05)
            {
                return true;
            }

            if (!oe.HasAttribute("quickStyleIndex")) { return false; }
            int idx;
            // An index that does not parse always counts as drift.
            if (!int.TryParse(oe.GetAttribute("quickStyleIndex"), out idx)) { return true; }

            var name = styles != null ? styles.StyleNameOf(idx) : QuickStyleNameOf(oe);
            // null name = not in our style sheet
            if (name == null) { return styles == null || !(idx == styles.BodyIndex()); }
            return !name.Equals("p", StringComparison.Ordinal);
        }

        /// <summary>
        /// Checks the OE style and each run's style attribute against the body size; sizes written
        /// inside span markup are not read here.
        /// </summary>
        private static bool NeedsBodyFontSizeReset(XmlElement oe, double bodyPt)
        {
            if (oe == null) { return false; }
            double pt;
            if (TryPt(StyleSizeValue(oe.GetAttribute("style")), out pt)
                && Math.Abs(pt - bodyPt) > 0.05)
            {
                return true;
            }
            var nsm = PageXml.Nsm(oe.OwnerDocument);
            foreach (XmlElement t in oe.SelectNodes("one:T", nsm))
            {
                if (TryPt(StyleSizeValue(t.GetAttribute("style")), out pt)
                    && Math.Abs(pt - bodyPt) > 0.05) { return true; }
            }
            return false;
        }

        // ---- font-family helpers ----
        private static string StyleFamily(string style)
        {
            if (string.IsNullOrEmpty(style)) { return null; }
            var dm = RxRunFontDecl.Match(style);
            if (!dm.Success) { return null; }
            return FamilyOfValue(dm.Value.Substring(dm.Groups[1].Length));
        }

        private static string FamilyOfValue(string v)
        {
            if (string.IsNullOrEmpty(v)) { return null; }
            // Takes the first name of a family list and strips its quotes: "'Calibri', sans-serif"
            // gives Calibri. Blank input gives null.
            string name = v.Split(',')[0].Trim().Trim('\'', '"').Trim();
            return name.Length > 0 ? name : null;
        }

        private static bool SameFamily(string a, string b)
        {
            // Case is ignored, and two values with no family both give null and so compare equal.
            return string.Equals(FamilyOfValue(a), FamilyOfValue(b), StringComparison.OrdinalIgnoreCase);
        }

        // Body family and size come from the theme's style.
        private static string BodyFamily(ThemeConfig theme)
        {
            var b = theme != null ? theme.Style : null;
            if (b == null) { return null; }
            return FamilyOfValue(b.BaseFont);
        }

        private static double BodyFontPt(ThemeConfig theme)
        {
            var b = theme != null ? theme.Style : null;
            double pt;
            if (b != null && b.BasePx.HasValue
                && TryPt(CssVal.Pt(b.BasePx.Value), out pt)) { return pt; }
            // Falls back to 12pt when there is no theme style, no base pixel size, or the size
            // does not convert.
            return 12.0;
        }

        /// <summary>
        /// Returns the first size found, searching in this order: the OE style, then for each run
        /// its style attribute followed by the span markup in its CDATA. Returns null when no
        /// positive size is declared.
        /// </summary>
        private static double? LineFontPt(XmlElement oe)
        {
            double pt;
            if (oe == null) { return null; }
            if (TryPt(StyleSizeValue(oe.GetAttribute("style")), out pt)) { return pt; }
            var nsm = PageXml.Nsm(oe.OwnerDocument);
            foreach (XmlElement t in oe.SelectNodes("one:T", nsm))
            {
                if (TryPt(StyleSizeValue(t.GetAttribute("style")), out pt)) { return pt; }
                foreach (XmlNode ch in t.ChildNodes)
                {
                    var cd = ch as XmlCDataSection;
                    if (cd == null || cd.Value.IndexOf("font-size", StringComparison.OrdinalIgnoreCase) < 0) { continue; }
                    var sm = RxRunSizeDecl.Match(cd.Value);
                    if (sm.Success
                        && TryPt(sm.Value.Substring(sm.Groups[1].Length), out pt)) { return pt; }
                }
            }
            return null;
        }

        private static string StyleSizeValue(string style)
        {
            if (string.IsNullOrEmpty(style)) { return null; }
            var match = RxRunSizeDecl.Match(style);
            if (!match.Success) { return null; }
            // The matched declaration minus its group-1 prefix is the bare value, for example
            // "14pt".
            return match.Value.Substring(match.Groups[1].Length).Trim();
        }

        // CSS size to points: px at 0.75 (12px -> 9pt), em against a 12pt body, pt as is.
        private static bool TryPt(string size, out double pt)
        {
            pt = 0;
            if (string.IsNullOrEmpty(size)) { return false; }
            // The match is not anchored, so the first number anywhere in the text is used. A
            // missing unit counts as points: "14px" gives 10.5, "1.5em" gives 18, "11" gives 11,
            // and zero or negative values are rejected.
            var m = System.Text.RegularExpressions.Regex.Match(size,
                @"(-?\d+(?:\.\d+)?)\s*(pt|px|em)?",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            if (!m.Success) { return false; }
            double v;
            if (!double.TryParse(m.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out v) || v <= 0) { return false; }
            string u = m.Groups[2].Value.ToLowerInvariant();
            pt = u == "px" ? v * 0.75 : u == "em" ? v * 12.0 : v;
            return true;
        }

        /// <summary>
        /// True only for an OE that wraps nested OEs and has no text of its own.
        /// </summary>
        private static bool IsContainerOe(XmlElement oe)
        {
            if (oe == null) { return false; }
            if (!HasNestedOe(oe)) { return false; }

            // Only an EMPTY wrapper counts: a wrapper OE with text of its own is a normal
            // paragraph whose child OEs are its lines, not a container.
            return LineTextOf(oe).Trim().Length == 0;
        }

        // Body run style from the theme: family, size in pt and colour; null when none is set.
        private static string BodyFontStyle(ThemeConfig theme)
        {
            // Builds a run style from whichever of family, size and colour the theme sets, joined
            // by ';'. An "automatic" colour is left out, and with nothing set the result is null.
            var b = theme != null ? theme.Style : null;
            if (b == null) { return null; }
            var sb = new StringBuilder();
            if (!string.IsNullOrEmpty(b.BaseFont))
            {
                sb.Append("font-family:").Append(b.BaseFont);
            }
            if (b.BasePx.HasValue)
            {
                if (sb.Length > 0) { sb.Append(';'); }
                sb.Append("font-size:").Append(CssVal.Pt(b.BasePx.Value)).Append("pt");
            }
            if (!string.IsNullOrEmpty(b.BaseColor)
                && !string.Equals(b.BaseColor, "automatic", StringComparison.OrdinalIgnoreCase))
            {
                if (sb.Length > 0) { sb.Append(';'); }
                sb.Append("color:").Append(b.BaseColor);
            }
            return sb.Length > 0 ? sb.ToString() : null;
        }

        // The deepest outline OE marked selected (partial or all), directly or through one of
        // its T runs. OEs inside tables are ignored.
        private static XmlElement FindSelectedOe(XmlDocument doc)
        {
            var nsm = PageXml.Nsm(doc);
            // Matches OEs selected directly or through a selected T run, anywhere inside an
            // outline, including nested OEs.
            const string xp =
                "//one:Outline//one:OE[@selected='partial' or @selected='all' " +
                "or one:T[@selected='partial' or @selected='all']]";
            XmlElement best = null;
            int bestDepth = -1;
            foreach (XmlElement oe in doc.SelectNodes(xp, nsm))
            {
                if (PageXml.IsInsideTable(oe)) { continue; }
                int depth = OeDepth(oe);
                // A strictly greater depth is required, so among equally deep matches the first in
                // document order is kept.
                if (depth > bestDepth)
                {
                    best = oe;
                    bestDepth = depth;
                }
            }
            return best;
        }

        private static int OeDepth(XmlElement oe)
        {
            // Counts the OE itself plus each OE ancestor, so an OE nested inside two OEs has depth
            // 3.
            int d = 1;
            for (XmlNode p = oe.ParentNode; p != null; p = p.ParentNode)
            {
                var el = p as XmlElement;
                if (el != null && el.LocalName == "OE") { d++; }
            }
            return d;
        }

        // Removes the selected attribute from every element of the given outlines.
        private static void StripSelectionAttrs(List<XmlElement> outlines)
        {
            // Limited to the descendants of the given outlines; the outline elements themselves
            // keep any selected attribute.
            foreach (var o in outlines)
            {
                foreach (XmlNode n in o.SelectNodes(".//*[@selected]"))
                {
                    var sel = n as XmlElement;
                    if (sel != null) { sel.RemoveAttribute("selected"); }
                }
            }
        }

        private static void StripSelectionAttrs(XmlDocument doc)
        {
            // Clears the selected attribute from every element of the whole document.
            foreach (XmlNode n in doc.SelectNodes("//*[@selected]"))
            {
                var sel = n as XmlElement;
                if (sel != null) { sel.RemoveAttribute("selected"); }
            }
        }
    }
}
