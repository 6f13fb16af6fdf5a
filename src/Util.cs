/*
 * Static helpers for display and paths: sizes scaled by 1024 with two decimals, invariant-culture
 * timestamps, set keys without trailing backslashes, file names with underscore substitutions, and
 * space-separated lowercase hex. WinPath adds a \\?\ or \\?\UNC\ prefix when any path segment is a
 * reserved device name or ends in a dot or space, so file APIs can open it.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace DiskReport;

public static class Util
{
    public static string FormatSize(long bytes)
    {
        if (bytes < 1024) return Loc.IsZh ? $"{bytes} bytes" : $"{bytes} byte{(bytes == 1 ? "" : "s")}";
        string[] u = { "KB", "MB", "GB", "TB", "PB" };
        double x = bytes;
        int i = -1;
        // Divides until the value is below 1024 or the PB unit is reached: 1536 gives 1.50 KB, and
        // values past PB stay in PB.
        while (x >= 1024 && i < u.Length - 1) { x /= 1024; i++; }
        return x.ToString("0.00", CultureInfo.InvariantCulture) + " " + u[i];
    }

    public static string FormatDate(DateTime d)
        => d.ToString("yyyy.MM.dd HH:mm:ss", CultureInfo.InvariantCulture);

    /// <summary>集合用的鍵：去掉尾端反斜線。</summary>
    public static string Key(string path)
        => string.IsNullOrEmpty(path) ? "" : path.TrimEnd('\\');

    /// <summary>檔名不可含 Windows 非法字元：換成底線（保留中文等；不保證跨檔名唯一，僅作檔名保底）。</summary>
    public static string SanitizeFileName(string name)
    {
        var sb = new System.Text.StringBuilder();
        foreach (char c in name)
            sb.Append(char.IsLetterOrDigit(c) || c == '_' || c == '-' || c == '.' || (c >= 128 && !char.IsControl(c)) ? c : '_');
        // Leading and trailing dots and underscores are trimmed; if nothing remains, the name
        // becomes "item".
        var s = sb.ToString().Trim('.', '_');
        return s.Length > 0 ? s : "item";
    }

    public static string BytesToHex(byte[] buf, int len)
    {
        var sb = new System.Text.StringBuilder(len * 3);
        for (int i = 0; i < len; i++)
        {
            if (i > 0) sb.Append(' ');
            sb.Append(buf[i].ToString("x2"));
        }
        return sb.ToString();
    }
}

/// <summary>Windows 保留裝置名（CON、NUL…）或尾端為點／空白的路徑段，需加 \\?\ 前綴才能直接存取。</summary>
public static class WinPath
{
    static readonly Regex Reserved = new(@"^(CON|PRN|AUX|NUL|CLOCK\$|COM[0-9]|LPT[0-9])(\.|$)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    public static bool IsReservedName(string name)
    {
        if (string.IsNullOrEmpty(name)) return false;
        if (Reserved.IsMatch(name)) return true;
        // A trailing dot or space also needs the prefix, so it counts as reserved here.
        return name[^1] == '.' || name[^1] == ' ';
    }

    public static bool NeedsPrefix(string path)
    {
        if (string.IsNullOrEmpty(path) || path.StartsWith(@"\\?\")) return false;
        foreach (var c in path.Split('\\', '/'))
            if (c.Length > 0 && c is not ("." or "..") && !c.EndsWith(":") && IsReservedName(c)) return true;
        return false;
    }

    public static string For(string path)
    {
        if (!NeedsPrefix(path)) return path;
        // UNC paths drop their two leading backslashes: \\server\share\con becomes
        // \\?\UNC\server\share\con.
        return path.StartsWith(@"\\") ? @"\\?\UNC\" + path[2..] : @"\\?\" + path;
    }
}
