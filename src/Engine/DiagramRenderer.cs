// Diagram and formula images. The drawing in Render is a stand-in for a real diagram/formula
// renderer: it lays out the given source lines as a readable PNG (System.Drawing); language
// names and the Mermaid theme are real logic.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace NoteMark.Engine
{
    /// <summary>
    /// Produces a PNG for a fenced diagram or formula block by drawing its source lines in a
    /// monospace font, colored by the Mermaid theme.
    /// </summary>
    public class DiagramRenderer
    {
        private static readonly object DrawLock = new object();   // GDI+ 绘制串行化，Render 可并行调用
        private static readonly string[] MermaidThemes = { "default", "dark", "neutral", "forest" };

        /// <summary>
        /// Always true, since Render needs only System.Drawing.
        /// </summary>
        public bool Available { get { return true; } }

        /// <summary>PNG 字节；失败返回 null，从不抛异常。</summary>
        public byte[] Render(string lang, List<string> lines)
        {
            try
            {
                // Diagram names are normalized. Any other name, such as latex, is trimmed and
                // lowercased, and below kind is only compared with "latex".
                string kind = NormalizeLang(lang) ?? (lang ?? "").Trim().ToLowerInvariant();
                var text = new List<string>(lines ?? new List<string>());
                // A null or empty line list still yields a one-line image.
                if (text.Count == 0) text.Add("");
                // LaTeX always uses the light palette. Other kinds go dark only when the default
                // theme's --mermaid-theme resolves to "dark".
                bool dark = kind != "latex" && MermaidTheme(ThemeConfig.LoadDefault()) == "dark";
                Color bg = dark ? Color.FromArgb(0x2D, 0x2D, 0x2D) : Color.White;
                Color fg = dark ? Color.FromArgb(0xE6, 0xE6, 0xE6) : Color.FromArgb(0x33, 0x33, 0x33);
                Color frame = dark ? Color.FromArgb(0x70, 0x70, 0x70) : Color.FromArgb(0x9E, 0x9E, 0x9E);
                // All GDI+ work happens inside the lock, so concurrent Render calls draw one at a
                // time.
                lock (DrawLock)
                {
                    using (var font = new Font(FontFamily.GenericMonospace, 13f, GraphicsUnit.Pixel))
                    using (var probe = new Bitmap(1, 1))
                    using (var pg = Graphics.FromImage(probe))
                    {
                        const int pad = 12;
                        // Measuring is done on a 1x1 probe bitmap because the output size isn't
                        // known until every line has been measured.
                        int lineH = (int)Math.Ceiling(font.GetHeight(pg)) + 2;
                        int w = 0;
                        // Empty lines are measured as a space.
                        foreach (var l in text)
                            w = Math.Max(w, (int)Math.Ceiling(pg.MeasureString(l.Length == 0 ? " " : l, font).Width));
                        // Width is the widest line plus 12 px on each side, held between 120 and
                        // 1400. A 300 px line gives 324, and a 50 px line gives 120.
                        int width = Math.Min(Math.Max(w + pad * 2, 120), 1400);
                        int height = lineH * text.Count + pad * 2;
                        using (var bmp = new Bitmap(width, height, PixelFormat.Format24bppRgb))
                        {
                            bmp.SetResolution(96, 96);
                            using (var g = Graphics.FromImage(bmp))
                            using (var brush = new SolidBrush(fg))
                            using (var pen = new Pen(frame))
                            {
                                g.Clear(bg);
                                // Only non-latex kinds get a frame; the -1 keeps its right and
                                // bottom edges inside the bitmap.
                                if (kind != "latex") g.DrawRectangle(pen, 0, 0, width - 1, height - 1);
                                for (int i = 0; i < text.Count; i++)
                                    g.DrawString(text[i], font, brush, pad, pad + i * lineH);
                            }
                            using (var ms = new MemoryStream())
                            {
                                bmp.Save(ms, ImageFormat.Png);
                                return ms.ToArray();
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                NoteMark.Util.Log.Info("DiagramRenderer: {0}", ex.Message);
                return null;
            }
        }

        public static bool IsFenceLang(string lang)
        {
            return NormalizeLang(lang) != null;
        }

        /// <summary>图表语言的规范小写名；不是图表语言返回 null。</summary>
        public static string NormalizeLang(string lang)
        {
            if (string.IsNullOrWhiteSpace(lang)) return null;
            string l = lang.Trim();
            // Only the first word counts, so "mermaid {init}" resolves as mermaid and "flow\tx" as
            // flowchart.
            int sp = l.IndexOfAny(new[] { ' ', '\t', '{' });
            if (sp > 0) l = l.Substring(0, sp);
            switch (l.ToLowerInvariant())
            {
                case "mermaid": return "mermaid";
                case "flow": case "flowchart": case "flowchart.js": return "flowchart";
                case "sequence": case "seq": case "sequencediagram": return "sequence";
                case "mindmap": case "markmap": return "mindmap";
                default: return null;
            }
        }

        /// <summary>
        /// Trims whitespace and quotes and lowercases the value, so 'Dark' gives "dark". A null
        /// theme or any value outside the four known names gives "default".
        /// </summary>
        public static string MermaidTheme(ThemeConfig theme)
        {
            string v = theme != null ? theme.GetVar("--mermaid-theme", null) : null;
            v = (v ?? "").Trim().Trim('"', '\'').ToLowerInvariant();
            return Array.IndexOf(MermaidThemes, v) >= 0 ? v : "default";
        }
    }
}
