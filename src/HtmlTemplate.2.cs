/*
 * Reads the embedded HTML report template once, splits it at the first "__DATA__" into the text
 * before and after, and caches that pair for every later call; a missing resource or marker throws
 * InvalidOperationException.
 */
using System;
using System.IO;
using System.Reflection;

// 從內嵌資源讀出報告樣板，以 __DATA__ 為界拆成前後兩段（結果快取）。
namespace DiskReport
{
    public static class HtmlTemplate
    {
        static (string Html, string Css)? _cached;
        public static (string Html, string Css) Get()
        {
            if (_cached.HasValue) return _cached.Value;
            const string marker = "__DATA__";
            using var rs = Assembly.GetExecutingAssembly().GetManifestResourceStream("DiskReport.Report.report_template.html")
                ?? throw new InvalidOperationException("找不到樣板資源 DiskReport.Report.report_template.html");
            using var sr = new StreamReader(rs);
            var tpl = sr.ReadToEnd();
            int i = tpl.IndexOf(marker, StringComparison.Ordinal);
            if (i < 0) throw new InvalidOperationException("樣板缺少 __DATA__");
            // The second part starts right after the marker, so neither part contains it.
            _cached = (tpl.Substring(0, i), tpl.Substring(i + marker.Length));
            return _cached.Value;
        }
    }
}
