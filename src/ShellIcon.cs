/*
 * Gets small shell icons and type names for folders, file extensions and drives through
 * SHGetFileInfo. Each result is cached per key, either as a frozen WPF bitmap or as a PNG data URI
 * for HTML. Extension lookups pass SHGFI_USEFILEATTRIBUTES with a made-up name such as "file.txt",
 * so the shell answers from the extension alone. Drive lookups pass the real path. Every icon
 * handle returned by the shell is destroyed right after it is copied into managed form. Keys are
 * "*" for folders, a lower-cased dotted extension, or "drive:" plus the path with its trailing
 * backslashes removed.
 */
using System;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.IO;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace DiskReport
{
    public static class ShellIcon
    {
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr SHGetFileInfo(string pszPath, uint dwFileAttributes,
            ref SHFILEINFO psfi, uint cbSizeFileInfo, uint uFlags);

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct SHFILEINFO
        {
            public IntPtr hIcon;
            public int iIcon;
            public uint dwFlags;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string szDisplayName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)] public string szTypeName;
        }

        [DllImport("user32.dll")]
        private static extern bool DestroyIcon(IntPtr hIcon);

        private const uint SHGFI_ICON = 0x000000100;
        private const uint SHGFI_SMALLICON = 0x000000001;
        private const uint SHGFI_USEFILEATTRIBUTES = 0x000000010;
        private const uint FILE_ATTRIBUTE_DIRECTORY = 0x00000010;
        private const uint FILE_ATTRIBUTE_NORMAL = 0x00000080;

        /// <summary>
        /// Keyed by "*", ".ext" or "drive:…"; a null result is cached too, so a failed extension is
        /// not queried again.
        /// </summary>
        private static readonly ConcurrentDictionary<string, BitmapSource> _wpfCache =
            new ConcurrentDictionary<string, BitmapSource>();
        /// <summary>
        /// Same keys as the WPF cache, but the values are PNG data URIs for HTML output.
        /// </summary>
        private static readonly ConcurrentDictionary<string, string> _pngCache =
            new ConcurrentDictionary<string, string>();

        public static BitmapSource FolderImage => GetWpf("*");

        public static BitmapSource GetFileImage(string ext)
        {
            return GetWpf(Norm(ext));
        }

        /// <summary>
        /// A blank path, or a drive the shell gives no icon for, yields the folder image, and that
        /// fallback is cached under the drive key.
        /// </summary>
        public static BitmapSource GetDriveImage(string path)
        {
            if (string.IsNullOrEmpty(path)) return FolderImage;
            // "C:\" and "C:" share one entry because trailing backslashes are trimmed from the
            // key.
            return _wpfCache.GetOrAdd("drive:" + path.TrimEnd('\\'), k =>
            {
                SHFILEINFO fi = new SHFILEINFO();
                // No USEFILEATTRIBUTES flag here, so the shell inspects the real drive and can
                // return its own icon.
                SHGetFileInfo(path, 0, ref fi, (uint)Marshal.SizeOf<SHFILEINFO>(), SHGFI_ICON | SHGFI_SMALLICON);
                if (fi.hIcon == IntPtr.Zero) return FolderImage;
                try
                {
                    BitmapSource bs = Imaging.CreateBitmapSourceFromHIcon(
                        fi.hIcon, System.Windows.Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
                    bs.Freeze();
                    return bs;
                }
                catch { return FolderImage; }
                finally { DestroyIcon(fi.hIcon); }
            });
        }

        public static string GetDrivePngDataUri(string path)
        {
            if (string.IsNullOrEmpty(path)) return GetPngDataUri("*");
            string key = "drive:" + path.TrimEnd('\\');
            return _pngCache.GetOrAdd(key, k =>
            {
                SHFILEINFO fi = new SHFILEINFO();
                SHGetFileInfo(path, 0, ref fi, (uint)Marshal.SizeOf<SHFILEINFO>(), SHGFI_ICON | SHGFI_SMALLICON);
                if (fi.hIcon == IntPtr.Zero) return GetPngDataUri("*");
                try
                {
                    // Icon.FromHandle does not take ownership of the handle, so DestroyIcon in the
                    // finally block is still required.
                    using (System.Drawing.Icon ico = System.Drawing.Icon.FromHandle(fi.hIcon))
                    using (System.Drawing.Bitmap bmp = ico.ToBitmap())
                    using (MemoryStream ms = new MemoryStream())
                    {
                        bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                        return "data:image/png;base64," + Convert.ToBase64String(ms.ToArray());
                    }
                }
                catch { return GetPngDataUri("*"); }
                finally { DestroyIcon(fi.hIcon); }
            });
        }

        private static BitmapSource GetWpf(string key)
        {
            // Under contention GetOrAdd may run the factory more than once for a key; each run
            // destroys its own handle, and only one result is kept.
            return _wpfCache.GetOrAdd(key, k =>
            {
                IntPtr h = Extract(k);
                if (h == IntPtr.Zero) return null;
                try
                {
                    BitmapSource bs = Imaging.CreateBitmapSourceFromHIcon(
                        h, System.Windows.Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
                    bs.Freeze();
                    return bs;
                }
                catch { return null; }
                finally { DestroyIcon(h); }
            });
        }

        public static string GetPngDataUri(string ext)
        {
            // "*" bypasses Norm, which would otherwise turn it into ".*" and ask for a file icon
            // instead of a folder icon.
            string key = ext == "*" ? "*" : Norm(ext);
            return _pngCache.GetOrAdd(key, k =>
            {
                IntPtr h = Extract(k);
                if (h == IntPtr.Zero) return null;
                try
                {
                    using (System.Drawing.Icon ico = System.Drawing.Icon.FromHandle(h))
                    using (System.Drawing.Bitmap bmp = ico.ToBitmap())
                    using (MemoryStream ms = new MemoryStream())
                    {
                        bmp.Save(ms, System.Drawing.Imaging.ImageFormat.Png);
                        return "data:image/png;base64," + Convert.ToBase64String(ms.ToArray());
                    }
                }
                catch { return null; }
                finally { DestroyIcon(h); }
            });
        }

        /// <summary>
        /// Turns " TXT" into ".txt". A null or empty input gives "", which later queries a name
        /// with no extension.
        /// </summary>
        private static string Norm(string ext)
        {
            if (string.IsNullOrEmpty(ext)) return "";
            ext = ext.Trim().ToLowerInvariant();
            return ext.StartsWith(".") ? ext : "." + ext;
        }

        /// <summary>
        /// Returns an icon handle the caller must destroy, or IntPtr.Zero when the shell has none.
        /// </summary>
        private static IntPtr Extract(string key)
        {
            SHFILEINFO fi = new SHFILEINFO();
            uint attrs = key == "*" ? FILE_ATTRIBUTE_DIRECTORY : FILE_ATTRIBUTE_NORMAL;
            // With USEFILEATTRIBUTES the names "folder" and "file.ext" need not exist; only the
            // attributes and the extension matter.
            SHGetFileInfo(key == "*" ? "folder" : "file" + key,
                attrs, ref fi, (uint)Marshal.SizeOf<SHFILEINFO>(), SHGFI_ICON | SHGFI_SMALLICON | SHGFI_USEFILEATTRIBUTES);
            return fi.hIcon;
        }
    }

    /// <summary>
    /// Resolves shell type names such as a folder's or an extension's description, with a localised
    /// fallback, and caches them by key.
    /// </summary>
    public static class ShellType
    {
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr SHGetFileInfo(string pszPath, uint dwFileAttributes,
            ref SHFILEINFO psfi, uint cbSizeFileInfo, uint uFlags);

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct SHFILEINFO
        {
            public IntPtr hIcon;
            public int iIcon;
            public uint dwFlags;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string szDisplayName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)] public string szTypeName;
        }

        private const uint SHGFI_TYPENAME = 0x000000400;
        private const uint SHGFI_USEFILEATTRIBUTES = 0x000000010;
        private const uint FILE_ATTRIBUTE_DIRECTORY = 0x00000010;
        private const uint FILE_ATTRIBUTE_NORMAL = 0x00000080;

        private static readonly ConcurrentDictionary<string, string> _cache =
            new ConcurrentDictionary<string, string>();

        public static string DirName { get { return NameForDir(); } }

        private static string NameForDir()
        {
            // Shares the cache with file types under "*", which cannot clash because file keys are
            // empty or start with a dot.
            return _cache.GetOrAdd("*", _ =>
            {
                string n = Query("folder", FILE_ATTRIBUTE_DIRECTORY);
                return n ?? (Loc.IsZh ? "資料夾" : "Folder");
            });
        }

        /// <summary>
        /// "PDF" and ".pdf" map to the same key; an empty extension is cached under "". The
        /// fallback text is cached as well, so a missing type name is not asked for again.
        /// </summary>
        public static string NameForFile(string realPath, string ext)
        {
            if (string.IsNullOrEmpty(ext)) ext = "";
            else if (!ext.StartsWith(".")) ext = "." + ext;
            string key = ext.ToLowerInvariant();
            return _cache.GetOrAdd(key, k =>
            {
                return Query("file" + k, FILE_ATTRIBUTE_NORMAL)
                    ?? Loc.T("t_file");
            });
        }

        /// <summary>
        /// Returns null when the call throws or the shell reports a blank type name, leaving the
        /// fallback to the caller.
        /// </summary>
        private static string Query(string path, uint attrs)
        {
            try
            {
                SHFILEINFO fi = new SHFILEINFO();
                SHGetFileInfo(path, attrs, ref fi, (uint)Marshal.SizeOf<SHFILEINFO>(),
                    SHGFI_TYPENAME | SHGFI_USEFILEATTRIBUTES);
                return string.IsNullOrWhiteSpace(fi.szTypeName) ? null : fi.szTypeName;
            }
            catch { return null; }
        }
    }
}
