/*
 * Loads the embedded HTML report template and returns the text before and after the first __DATA__
 * marker, caching both halves in static fields after the first success. A missing resource or
 * missing marker throws InvalidOperationException and leaves nothing cached, so the next call
 * reads the resource again.
 */
using System;
using System.IO;
using System.Reflection;

namespace DiskReport
{
    /// <summary>讀取內嵌報表樣板，並以 __DATA__ 切成前後兩段。</summary>
    public static class HtmlTemplate
    {
        private static string? _cachedHead, _cachedTail;

        public static (string head, string tail) Get()
        {
            if (_cachedHead != null && _cachedTail != null) return (_cachedHead, _cachedTail);
            using Stream? s = Assembly.GetExecutingAssembly().GetManifestResourceStream("DiskReport.Report.report_template.html")
                ?? throw new InvalidOperationException("找不到樣板資源 DiskReport.Report.report_template.html");
            using var reader = new StreamReader(s);
            string full = reader.ReadToEnd();
            int i = full.IndexOf("__DATA__", StringComparison.Ordinal);
            if (i < 0) throw new InvalidOperationException("樣板缺少 __DATA__");
            _cachedHead = full[..i]; _cachedTail = full[(i + "__DATA__".Length)..];
            return (_cachedHead, _cachedTail);
        }
    }
}
