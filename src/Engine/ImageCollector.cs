/*
 * Turns Markdown image references and raw image bytes into OneNote Image XML elements. File paths
 * are resolved only inside BaseDir. A file is accepted only if its size, extension and header
 * bytes pass the checks. It is then decoded with System.Drawing to read pixel size and DPI, and
 * reduced to a PNG if it is too wide. The Base64 result is cached per resolved path, so a file
 * referenced twice is read only once. BaseDir must be set before MakeImage is called, because an
 * empty BaseDir rejects every path.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Xml;
using NoteMark.Util;

namespace NoteMark.Engine
{
    /// <summary>
    /// 按 OneNote 图片方案编码：Image.format + Size.width/height(pt) + Data（Base64）。
    /// </summary>
    public sealed class ImageCollector
    {
        /// <summary>
        /// Width and Height are in pixels and stay 0 when decoding failed. Dpi defaults to 96 and
        /// is used to convert pixels to points.
        /// </summary>
        private sealed class ImageEntry { public string Format; public string Base64; public int Width; public int Height; public double Dpi = 96; }
        private readonly XmlDocument _doc;
        /// <summary>
        /// The key is the fully resolved path, compared case-insensitively. An entry is stored only
        /// after it has been built successfully.
        /// </summary>
        private readonly Dictionary<string, ImageEntry> _cache = new Dictionary<string, ImageEntry>(StringComparer.OrdinalIgnoreCase);
        public string BaseDir;

        public ImageCollector(XmlDocument doc) { _doc = doc; }

        // 单个图片文件的大小上限（20 MB）。
        private const long MaxFileBytes = 20L * 1024 * 1024;

        // 大图缩到这个宽度并重编码为 PNG。
        private const int MaxWidthPx = 1536;

        /// <summary>路径解析：相对 .md 目录；禁止 UNC、URL、目录穿越，绝对路径须位于该目录内。</summary>
        private bool TryResolvePath(string path, out string full)
        {
            full = null;
            if (string.IsNullOrWhiteSpace(path)) return false;
            path = path.Trim();
            if (path.StartsWith(@"\\", StringComparison.Ordinal) ||
                path.StartsWith("//", StringComparison.Ordinal)) return false;
            if (path.IndexOf("://", StringComparison.Ordinal) >= 0) return false;
            if (string.IsNullOrEmpty(BaseDir)) return false;

            // GetFullPath can throw on malformed paths; the catch turns any such exception into a
            // rejection.
            try
            {
                string baseFull = Path.GetFullPath(BaseDir);
                // The trailing separator stops the prefix check below from accepting a sibling
                // folder whose name starts with the same text, such as "docs2" when the base is
                // "docs".
                if (!baseFull.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal))
                    baseFull += Path.DirectorySeparatorChar;
                string combined = Path.IsPathRooted(path)
                    ? Path.GetFullPath(path)
                    : Path.GetFullPath(Path.Combine(baseFull, path));
                // The check runs on the normalized path, so ".." segments are already resolved.
                // For example, "../x.png" lands outside the base and is refused. A rooted path
                // passes only if it lies under the base.
                if (!combined.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase)) return false;
                full = combined;
                return true;
            }
            catch { return false; }
        }

        private static readonly string[] AllowedExt = { ".png", ".jpg", ".jpeg", ".gif", ".bmp", ".tif", ".tiff" };

        /// <summary>按 Markdown 图片语法生成完整 &lt;Image&gt; XML。无效路径返回 null。</summary>
        public XmlElement MakeImage(string path, string alt)
        {
            if (!TryResolvePath(path, out string full)) return null;
            try
            {
                var fi = new FileInfo(full);
                if (!fi.Exists) return null;
                // Empty files and files over 20 MB are logged and skipped before any bytes are
                // read.
                if (fi.Length <= 0 || fi.Length > MaxFileBytes)
                {
                    Log.Info("导入图片跳过（大小 {0} 字节，上限 {1}）: {2}", fi.Length, MaxFileBytes, full);
                    return null;
                }

                if (!_cache.TryGetValue(full, out ImageEntry entry))
                {
                    byte[] data = File.ReadAllBytes(full);
                    string format;
                    // The stored format comes from the header bytes, not from the extension.
                    if (!TryDetectFormat(data, fi.Extension, out format))
                    {
                        Log.Info("导入图片跳过（不是受支持的图片）: " + full);
                        return null;
                    }
                    entry = BuildEntry(format, data);
                    if (entry == null) return null;
                    _cache[full] = entry;
                }
                // entry.Format is used here instead of the detected format because resizing may
                // have changed it to "png".
                return BuildImageElement(entry.Format, alt, entry);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "导入图片失败: " + full);
                return null;
            }
        }

        /// <summary>
        /// This path skips path resolution, the extension and header checks, and the cache. The
        /// caller's format is taken as given, and null becomes "png".
        /// </summary>
        public XmlElement MakeImageBytes(string format, string alt, byte[] data)
        {
            if (data == null || data.Length == 0) return null;
            ImageEntry entry = BuildEntry(format, data);
            if (entry == null) return null;
            return BuildImageElement(entry.Format, alt, entry);
        }

        /// <summary>
        /// 校验文件扩展名 + 魔数头。扩展名在允许列表内且文件头匹配才认作图片。
        /// </summary>
        private static bool TryDetectFormat(byte[] data, string ext, out string format)
        {
            format = null;
            if (data == null || data.Length < 4) return false;
            string e = (ext ?? "").ToLowerInvariant();
            // The extension only has to be on the list; the header then decides the format. So a
            // ".png" file with a JPEG header is reported as "jpg".
            if (Array.IndexOf(AllowedExt, e) < 0) return false;

            // 魔数头校验：扩展名匹配 + 实际内容是图片才放行
            if (data[0] == 0x89 && data[1] == 0x50 && data[2] == 0x4E && data[3] == 0x47) format = "png";
            else if (data[0] == 0xFF && data[1] == 0xD8 && data[2] == 0xFF) format = "jpg";
            else if (data[0] == 0x47 && data[1] == 0x49 && data[2] == 0x46) format = "gif";
            else if (data[0] == 0x42 && data[1] == 0x4D) format = "bmp";
            else if ((data[0] == 0x49 && data[1] == 0x49 && data[2] == 0x2A) ||
                     (data[0] == 0x4D && data[1] == 0x4D && data[3] == 0x2A)) format = "tiff";
            return format != null;
        }

        /// <summary>
        /// A decode failure still returns an entry carrying the original bytes, with width and
        /// height set to 0. BuildImageElement then omits the Size element for that entry.
        /// </summary>
        private static ImageEntry BuildEntry(string format, byte[] data)
        {
            if (data == null || data.Length == 0) return null;
            var entry = new ImageEntry { Format = format ?? "png" };
            try
            {
                using (var ms = new MemoryStream(data))
                using (var img = Image.FromStream(ms))
                {
                    if (img.HorizontalResolution > 0) entry.Dpi = img.HorizontalResolution;

                    if (img.Width > MaxWidthPx)
                    {
                        // The height scales by the same ratio as the width. For example, 3072×2000
                        // gives round(2000×1536/3072) = 1000. Math.Max(1, ...) keeps very flat
                        // images, such as 4000×1 giving 0, at least 1 pixel high.
                        int th = (int)Math.Round(img.Height * (double)MaxWidthPx / img.Width);
                        using (var bmp = new Bitmap(MaxWidthPx, Math.Max(1, th)))
                        {
                            using (var g = Graphics.FromImage(bmp))
                            {
                                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                                // The canvas is filled with white first, so transparent areas come
                                // out white in the PNG.
                                g.Clear(Color.White);
                                g.DrawImage(img, 0, 0, MaxWidthPx, Math.Max(1, th));
                            }
                            // The source DPI is copied onto the resized bitmap so that the point
                            // size computed later stays consistent with it.
                            bmp.SetResolution((float)entry.Dpi, (float)entry.Dpi);
                            using (var outMs = new MemoryStream())
                            {
                                bmp.Save(outMs, ImageFormat.Png);
                                data = outMs.ToArray();
                            }
                        }
                        entry.Width = MaxWidthPx;
                        entry.Height = Math.Max(1, th);
                        entry.Format = "png";
                    }
                    else
                    {
                        entry.Width = img.Width;
                        entry.Height = img.Height;
                    }
                }
            }
            catch { entry.Width = 0; entry.Height = 0; }
            // This encodes either the original bytes or the resized PNG, whichever data now holds.
            entry.Base64 = Convert.ToBase64String(data);
            return entry;
        }

        private XmlElement BuildImageElement(string format, string alt, ImageEntry entry)
        {
            if (entry == null || string.IsNullOrEmpty(entry.Base64)) return null;
            XmlElement img = PageXml.El(_doc, "Image", "format", format ?? "png", "alt", alt ?? "");
            if (entry.Width > 0 && entry.Height > 0)
            {
                // Points are pixels × 72 / DPI. For example, 1536 px at 96 DPI gives 1152.0 pt,
                // and at 144 DPI gives 768.0 pt. A DPI of 0 or less falls back to 96.
                double wPt = Math.Max(1, entry.Width * 72.0 / (entry.Dpi > 0 ? entry.Dpi : 96));
                double hPt = Math.Max(1, entry.Height * 72.0 / (entry.Dpi > 0 ? entry.Dpi : 96));
                img.AppendChild(PageXml.El(_doc, "Size",
                    "width", wPt.ToString("0.0", CultureInfo.InvariantCulture),
                    "height", hPt.ToString("0.0", CultureInfo.InvariantCulture),
                    "isSetByUser", "true"));
            }
            XmlElement data = PageXml.El(_doc, "Data");
            // The Base64 payload is placed in a CDATA section inside the Data element.
            data.AppendChild(_doc.CreateCDataSection(entry.Base64));
            img.AppendChild(data);
            return img;
        }
    }
}
