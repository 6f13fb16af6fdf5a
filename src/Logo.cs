/*
 * Loads a logo and an optional favicon from image files, either from given paths or from
 * well-known names next to the executable. It keeps each as a decoded WPF image plus a base64 data
 * URI for embedding in HTML. Decode checks existence, extension and size, then hands SVG to a path
 * that either extracts an embedded raster or keeps the SVG as vector-only. Results are held in a
 * shared singleton whose state changes only when a TryLoad call succeeds or Clear runs. Favicon
 * output is built by rendering the favicon, else the logo, into a square PNG, with an embedded SVG
 * as the last fallback.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace DiskReport
{
    public sealed class LogoStore
    {
        /// <summary>
        /// Size ceiling of 4 MiB, applied both to the file read from disk and to any raster
        /// embedded inside an SVG.
        /// </summary>
        public const long MaxBytes = 4L * 1024 * 1024;
        /// <summary>
        /// Extensions decoded through BitmapImage; ".svg" is accepted separately by IsSupported and
        /// takes its own decode path.
        /// </summary>
        public static readonly string[] RasterExt = { ".png", ".jpg", ".jpeg", ".bmp", ".gif", ".ico", ".tif", ".tiff" };
        /// <summary>
        /// Probed in array order by FindNextToExe, so a PNG wins over an SVG when both sit next to
        /// the executable.
        /// </summary>
        public static readonly string[] LogoCandidates =
            { "logo.png", "logo.svg", "logo.jpg", "logo.jpeg", "logo.gif", "logo.bmp", "logo.ico", "logo.tif", "logo.tiff" };
        public static readonly string[] FaviconCandidates =
            { "favicon.svg", "favicon.png", "favicon.ico", "favicon.gif", "favicon.jpg", "favicon.bmp" };

        /// <summary>
        /// Returns the first name in array order that exists in the application base directory, or
        /// null if none exists or the lookup throws.
        /// </summary>
        public static string FindNextToExe(string[] names)
        {
            try
            {
                foreach (string n in names)
                {
                    string p = System.IO.Path.Combine(AppContext.BaseDirectory, n);
                    if (File.Exists(p)) return p;
                }
            }
            catch { }

            return null;
        }
        /// <summary>
        /// Shared instance, so the logo and favicon loaded once are seen by every caller.
        /// </summary>
        public static LogoStore Instance { get; } = new LogoStore();

        public bool AutoLogo { get; private set; }
        public bool AutoFavicon { get; private set; }

        /// <summary>
        /// Null until a TryLoad succeeds; a failed TryLoad leaves the previous value in place.
        /// </summary>
        private DecodedLogo _logo;
        private DecodedLogo _favicon;

        public string Path { get; private set; }
        public string FaviconPath { get; private set; }

        public ImageSource Image => _logo?.Image;

        /// <summary>
        /// With no favicon loaded, the window or page icon falls back to the logo image.
        /// </summary>
        public ImageSource FaviconImage => _favicon?.Image ?? _logo?.Image;

        public string HtmlDataUri => _logo?.DataUri;

        /// <summary>
        /// True when the logo is an SVG with no embedded raster, so Image is null and only DataUri
        /// is usable.
        /// </summary>
        public bool VectorOnly => _logo?.VectorOnly ?? false;

        public string LastError { get; private set; }

        public static bool IsSupported(string path)
        {
            string ext = System.IO.Path.GetExtension(path ?? "").ToLowerInvariant();
            return ext == ".svg" || Array.IndexOf(RasterExt, ext) >= 0;
        }

        /// <summary>
        /// Never throws: every failure comes back in Error. An empty or whitespace path yields a
        /// result with no Error, no Image and no DataUri, which callers must treat as "nothing
        /// loaded".
        /// </summary>
        public static DecodedLogo Decode(string path)
        {
            DecodedLogo d = new DecodedLogo();
            if (string.IsNullOrWhiteSpace(path)) return d;
            if (!File.Exists(path)) { d.Error = Loc.T("logo_err_missing"); return d; }
            // Lower-cased so ".PNG" and ".png" reach the same branch and the same MIME type.
            string ext = System.IO.Path.GetExtension(path).ToLowerInvariant();
            if (!IsSupported(path)) { d.Error = Loc.T("logo_err_type"); return d; }

            try
            {
                byte[] bytes = File.ReadAllBytes(path);
                if (bytes.Length == 0) { d.Error = Loc.T("logo_err_empty"); return d; }
                // The message argument is whole mebibytes: 4194304 / 1048576 = 4.
                if (bytes.Length > MaxBytes) { d.Error = Loc.Fmt("logo_err_big", MaxBytes / 1048576); return d; }

                // Exceptions thrown inside DecodeSvg (bad base64, unparsable number, undecodable
                // raster) land in the catch below.
                if (ext == ".svg") return DecodeSvg(path, bytes);

                using (MemoryStream ms = new MemoryStream(bytes))
                {
                    BitmapImage bi = new BitmapImage();
                    bi.BeginInit();
                    // OnLoad decodes the whole image during EndInit, so the MemoryStream can be
                    // disposed straight after; Freeze makes the bitmap usable from other threads.
                    bi.CacheOption = BitmapCacheOption.OnLoad;
                    bi.StreamSource = ms;
                    bi.EndInit();
                    bi.Freeze();
                    d.Image = bi;
                    d.Width = bi.PixelWidth;
                    d.Height = bi.PixelHeight;
                }

                // The original file bytes are embedded, not a re-encoding, so the data URI matches
                // the file exactly.
                d.DataUri = "data:" + Mime(ext) + ";base64," + Convert.ToBase64String(bytes);
                return d;
            }
            catch (Exception ex)
            {
                d.Error = ex.Message;
                return d;
            }
        }


        /// <summary>
        /// If the SVG carries a base64 PNG, JPEG, GIF or WebP in an image element's href, the first
        /// match is used and the SVG wrapper is dropped. Otherwise the whole SVG is kept as a
        /// vector-only data URI with no WPF image.
        /// </summary>
        private static DecodedLogo DecodeSvg(string path, byte[] bytes)
        {
            DecodedLogo d = new DecodedLogo();
            string xml = Encoding.UTF8.GetString(bytes);

            Match m = Regex.Match(xml,
                @"<image[^>]*?(?:xlink:)?href\s*=\s*""(data:image/(png|jpe?g|gif|webp);base64,([A-Za-z0-9+/=\r\n]+))""",
                RegexOptions.IgnoreCase | RegexOptions.Singleline);

            if (!m.Success)
            {
                d.VectorOnly = true;
                d.DataUri = "data:image/svg+xml;base64," + Convert.ToBase64String(bytes);
                d.Error = null;
                // Takes the third and fourth numbers of viewBox as size, so viewBox="0 0 120.5 40"
                // gives Width 120 and Height 40 because the cast truncates. Without a viewBox,
                // Width and Height stay 0.
                Match vb = Regex.Match(xml, @"viewBox\s*=\s*""\s*[-0-9.]+\s+[-0-9.]+\s+([0-9.]+)\s+([0-9.]+)");
                if (vb.Success)
                {
                    d.Width = (int)double.Parse(vb.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
                    d.Height = (int)double.Parse(vb.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture);
                }
                return d;
            }

            // Line breaks allowed by the regex inside the base64 run must be removed before
            // decoding.
            string b64 = m.Groups[3].Value.Replace("\r", "").Replace("\n", "");
            byte[] raster = Convert.FromBase64String(b64);
            // The file-size check covered the whole SVG; this applies the same limit to the
            // decoded embedded raster.
            if (raster.Length > MaxBytes) { d.Error = Loc.Fmt("logo_err_big", MaxBytes / 1048576); return d; }

            using (MemoryStream ms = new MemoryStream(raster))
            {
                BitmapImage bi = new BitmapImage();
                bi.BeginInit();
                bi.CacheOption = BitmapCacheOption.OnLoad;
                bi.StreamSource = ms;
                bi.EndInit();
                bi.Freeze();
                d.Image = bi;
                d.Width = bi.PixelWidth;
                d.Height = bi.PixelHeight;
            }
            // Uses the subtype as written in the SVG, lower-cased, so the embedded form keeps its
            // own MIME type.
            d.DataUri = "data:image/" + m.Groups[2].Value.ToLowerInvariant() + ";base64," + b64;
            return d;
        }

        /// <summary>
        /// An empty path means auto-detect: the first logo candidate next to the executable is used
        /// and AutoLogo is set. If none exists, the logo is cleared and the call still reports
        /// success. On failure, LastError is set and the previously loaded logo is kept.
        /// </summary>
        public bool TryLoad(string path)
        {
            LastError = null;
            AutoLogo = false;
            if (string.IsNullOrWhiteSpace(path))
            {
                string found = FindNextToExe(LogoCandidates);
                if (found == null) { Clear(); return true; }
                path = found;
                AutoLogo = true;
            }
            DecodedLogo d = Decode(path);
            if (d.Error != null) { LastError = d.Error; return false; }
            // A non-empty path always yields a DataUri or an Error, so this catches only a result
            // with neither.
            if (d.DataUri == null) { LastError = Loc.T("logo_err_type"); return false; }
            _logo = d;
            Path = path;
            return true;
        }

        public void Clear()
        {
            _logo = null;
            Path = null;
            LastError = null;
            AutoLogo = false;
        }


        /// <summary>
        /// Mirrors TryLoad for the favicon, but finding no candidate resets only the favicon fields
        /// and leaves the logo untouched.
        /// </summary>
        public bool TryLoadFavicon(string path)
        {
            LastError = null;
            AutoFavicon = false;
            if (string.IsNullOrWhiteSpace(path))
            {
                string found = FindNextToExe(FaviconCandidates);
                if (found == null) { _favicon = null; FaviconPath = null; return true; }
                path = found;
                AutoFavicon = true;
            }
            DecodedLogo d = Decode(path);
            if (d.Error != null) { LastError = d.Error; return false; }
            if (d.DataUri == null && d.Image == null) { LastError = Loc.T("logo_err_type"); return false; }
            _favicon = d;
            FaviconPath = path;
            return true;
        }

        static string _defaultFavicon;
        /// <summary>
        /// Reads the embedded SVG resource once and caches its data URI. If the resource is absent
        /// or reading fails, it returns an empty string without caching, so each later read tries
        /// again.
        /// </summary>
        public static string DefaultFaviconDataUri
        {
            get
            {
                if (_defaultFavicon != null) return _defaultFavicon;
                try
                {
                    using (System.IO.Stream s = typeof(LogoStore).Assembly.GetManifestResourceStream("DiskReport.Resources.favicon.svg"))
                    {
                        if (s != null)
                        {
                            using (MemoryStream ms = new MemoryStream())
                            {
                                s.CopyTo(ms);
                                return _defaultFavicon = "data:image/svg+xml;base64," + Convert.ToBase64String(ms.ToArray());
                            }
                        }
                    }
                }
                catch { }
                return "";
            }
        }

        /// <summary>
        /// Fits the image inside a size×size transparent square, centred, and encodes it as PNG. A
        /// 200×100 image at 64 gives scale min(0.32, 0.64) = 0.32, a 64×32 draw at (0, 16).
        /// Vector-only logos have no Image and come back as their SVG data URI. Rendering errors
        /// also fall back to the original data URI.
        /// </summary>
        public static string SquareFaviconDataUri(DecodedLogo d, int size = 64)
        {
            if (d == null) return null;
            if (d.Image == null) return d.DataUri;
            try
            {
                double W = d.Width, H = d.Height;
                // A zero size recorded at decode time is retried from the bitmap's pixel size
                // before giving up.
                if (W <= 0 || H <= 0)
                {
                    BitmapSource bs = d.Image as BitmapSource;
                    if (bs != null) { W = bs.PixelWidth; H = bs.PixelHeight; }
                }
                if (W <= 0 || H <= 0) return d.DataUri;
                double scale = Math.Min(size / W, size / H);
                // Clamped to at least 1 pixel so a very thin image still draws.
                double w = Math.Max(1, Math.Round(W * scale));
                double h = Math.Max(1, Math.Round(H * scale));
                DrawingVisual v = new DrawingVisual();
                using (DrawingContext ctx = v.RenderOpen())
                    ctx.DrawImage(d.Image, new Rect((size - w) / 2.0, (size - h) / 2.0, w, h));
                RenderTargetBitmap rtb = new RenderTargetBitmap(size, size, 96, 96, PixelFormats.Pbgra32);
                rtb.Render(v);
                rtb.Freeze();
                PngBitmapEncoder enc = new PngBitmapEncoder();
                enc.Frames.Add(BitmapFrame.Create(rtb));
                using (MemoryStream ms = new MemoryStream())
                {
                    enc.Save(ms);
                    return "data:image/png;base64," + Convert.ToBase64String(ms.ToArray());
                }
            }
            catch { return d.DataUri; }
        }

        public string FaviconDataUri()
        {
            // Falls through favicon, then logo, then the embedded default; each step is taken only
            // when the previous one returns null.
            return SquareFaviconDataUri(_favicon) ?? SquareFaviconDataUri(_logo) ?? DefaultFaviconDataUri;
        }

        public static string FaviconFor(DecodedLogo d)
        {
            return SquareFaviconDataUri(d) ?? DefaultFaviconDataUri;
        }

        /// <summary>
        /// Accepts only absolute http or https URLs and returns them in Uri's normalised form.
        /// Blank, other-scheme or unparsable input gives null.
        /// </summary>
        public static string SanitizeUrl(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return null;
            string u = raw.Trim();
            if (!u.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
                !u.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                return null;
            try { return new Uri(u).AbsoluteUri; }
            catch { return null; }
        }

        /// <summary>
        /// Only raster extensions reach this; SVG builds its MIME types in DecodeSvg.
        /// </summary>
        private static string Mime(string ext)
        {
            switch (ext)
            {
                case ".png": return "image/png";
                case ".jpg": case ".jpeg": return "image/jpeg";
                case ".gif": return "image/gif";
                case ".bmp": return "image/bmp";
                case ".ico": return "image/x-icon";
                case ".tif": case ".tiff": return "image/tiff";
                default: return "application/octet-stream";
            }
        }
    }

    /// <summary>
    /// Result of Decode: either Error is set, or DataUri and usually Image are filled, with Width
    /// and Height in pixels, or in viewBox units for vector-only SVG.
    /// </summary>
    public sealed class DecodedLogo
    {
        public System.Windows.Media.ImageSource Image;
        public string DataUri;
        public bool VectorOnly;
        public string Error;
        public int Width;
        public int Height;
    }
}
