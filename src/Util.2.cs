using System;
using System.Globalization;

namespace DiskReport;

public static class Util
{
    public static string FormatSize(long bytes)
    {
        // Sizes under 1024 stay in whole bytes. The English form uses "1 byte" but "2 bytes".
        if (bytes < 1024) return Loc.IsZh
            ? bytes + " bytes"
            : bytes + " byte" + (bytes == 1 ? "" : "s");
        string[] u = { "KB", "MB", "GB", "TB", "PB" };
        double v = bytes;
        int i = -1;
        // The loop runs at least once, so i ≥ 0. It stops at PB, so huge sizes show as large PB
        // values. For example, 1536 gives "1.50 KB".
        while (v >= 1024 && i < u.Length - 1) { v /= 1024; i++; }
        // Invariant culture keeps '.' as the decimal separator whatever the user's locale.
        return v.ToString("0.00", CultureInfo.InvariantCulture) + " " + u[i];
    }

    public static string FormatDate(DateTime d)
        => d.ToString("yyyy.MM.dd HH:mm:ss", CultureInfo.InvariantCulture);

    public static string Key(string path)
        => string.IsNullOrEmpty(path) ? "" : path.TrimEnd('\\');

    /// <summary>
    /// Make a folder/group label safe to use as a file name.
    /// Letters (incl. CJK), digits, - _ . and other non-control characters
    /// above ASCII survive; everything else (space, / : ? &lt; &amp; quotes,
    /// control chars…) becomes _. Leading/trailing . and _ are trimmed.
    /// </summary>
    public static string SanitizeFileName(string name)
    {
        var sb = new System.Text.StringBuilder();
        foreach (char c in name)
        {
            if (char.IsLetterOrDigit(c) || c == '_' || c == '-'
                || c == '.' || (c >= 128 && !char.IsControl(c)))
                sb.Append(c);
            else sb.Append('_');
        }
        // For example, "a b/c" becomes "a_b_c", and "..." trims to empty, so "item" is returned.
        string s = sb.ToString().Trim('.', '_');
        return s.Length > 0 ? s : "item";
    }

    /// <summary>
    /// Lowercase hex of the first <paramref name="len"/> bytes, space-separated.
    /// </summary>
    public static string BytesToHex(byte[] buf, int len)
    {
        // len must not exceed buf.Length. For example, {0x50, 0x4B} with len 2 gives "50 4b".
        var sb = new System.Text.StringBuilder(len * 3);
        for (int i = 0; i < len; i++)
        {
            if (i > 0) sb.Append(' ');
            sb.Append(buf[i].ToString("x2"));
        }
        return sb.ToString();
    }
}
