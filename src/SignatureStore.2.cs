using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace DiskReport;

/// <summary>
/// Magic-number (file header) verification store.
///
/// Every file carries a header signature near its start (PNG = 89 50 4E 47,
/// ZIP = 50 4B 03 04, PDF = 25 50 44 46, ...). This store checks that header
/// against the file's extension, so a file named ".jpg" whose bytes are a ZIP
/// or a truncated stream shows up as a mismatch.
///
/// Signatures live in file_signatures.json. If that file exists beside the
/// tool it overrides the built-in resource, so new file types are added by
/// editing the JSON, no rebuild needed.
/// </summary>
public sealed class SignatureStore
{
    /// <summary>
    /// Default for the "deep scan" box. Any pattern that has to be tested at
    /// more than this many bytes into the file is off by default.
    /// </summary>
    public const int DeepThreshold = 4096;
    private const string ResName = "DiskReport.Resources.file_signatures.json";

    /// <summary>
    /// Until EnsureBootstrapped runs, this instance has an empty map, so every Verify reports
    /// Unknown.
    /// </summary>
    public static SignatureStore Instance { get; private set; } = new SignatureStore();

    public bool UsingExternal { get; private set; }
    public int ExtCount { get; private set; }
    public int PatternCount { get; private set; }
    public int Version { get; private set; }
    public static int BuiltinVersion { get; private set; }   // 內建 default 的 _meta.version
    /// <summary>外部檔的 version 落後於內建 → caller 應提示「有新版預設，要換上嗎」。</summary>
    public bool TemplateOutdated => UsingExternal && BuiltinVersion > 0 && Version < BuiltinVersion;
    public string SourcePath { get; private set; } = "";

    public static string ExternalPath =>
        Path.Combine(AppContext.BaseDirectory, "file_signatures.json");

    /// <summary>
    /// One extension's accepted header patterns.
    ///
    /// Offset ≥ 0 counts from the FRONT. Offset &lt; 0 counts from the END and
    /// is tested against a bounded 64KB tail read.
    /// </summary>
    internal sealed class Sig
    {
        public int Offset;            // could be negative
        public byte?[] Pat = Array.Empty<byte?>();   // null = wildcard
        public bool Deep;             // true when tested beyond DeepThreshold or from the end
        public int Span => Offset < 0 ? Math.Abs(Offset) : Offset + Pat.Length;
    }

    private readonly Dictionary<string, List<Sig>> _map = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Both maxima start at 16 and only grow in Load. Tail patterns never raise them.
    /// </summary>
    private int _maxFrontNeed = 16;   // largest (offset ≥ 0) pattern that participates in the DEFAULT pass
    private int _maxFrontDeep = 16;   // largest (offset ≥ 0) pattern over all of them (deep-scan pass)
    // Verify() runs on many threads; each extension's subset is computed once
    // and shared instead of being rebuilt per file.
    private readonly ConcurrentDictionary<string, List<Sig>?> _filtered = new(StringComparer.OrdinalIgnoreCase);

    private static string DefaultJson()
    {
        using var s = typeof(SignatureStore).Assembly.GetManifestResourceStream(ResName);
        if (s == null) return "{}";
        using var r = new StreamReader(s, Encoding.UTF8);
        return r.ReadToEnd();
    }

    /// <summary>
    /// Called once at startup: writes the editable JSON NEXT TO the exe when it
    /// is not there yet, reads the built-in copy's _meta.version, then loads.
    /// An existing file is left alone.
    /// </summary>
    public static void EnsureBootstrapped()
    {
        // Only written when absent, so a user's edited copy is never overwritten.
        try { if (!File.Exists(ExternalPath)) File.WriteAllText(ExternalPath, DefaultJson()); }
        catch { /* read-only folder: in-memory fallback still works */ }

        try
        {
            using var doc = JsonDocument.Parse(DefaultJson());
            if (doc.RootElement.TryGetProperty("_meta", out var meta)
                && meta.TryGetProperty("version", out var v) && v.ValueKind == JsonValueKind.Number)
                BuiltinVersion = v.GetInt32();
        }
        catch { /* embedded resource is fixed at compile time; can't happen */ }

        // A fresh instance is built and then loaded in place of the static one.
        Instance = new SignatureStore();
        Instance.Load();
    }

    public void Reload() => Load();

    private void Load()
    {
        // Clearing the subset cache matters: cached subsets point at the old pattern lists and
        // would outlive a reload.
        _map.Clear(); _filtered.Clear();
        _maxFrontDeep = _maxFrontNeed = 16;
        PatternCount = ExtCount = 0;
        SourcePath = "(內嵌)"; UsingExternal = false;
        string json;
        try
        {
            // If reading the external file throws, the embedded JSON is loaded instead.
            if (File.Exists(ExternalPath))
            {
                json = File.ReadAllText(ExternalPath);
                SourcePath = ExternalPath;
                UsingExternal = true;
            }
            else json = DefaultJson();
        }
        catch { json = DefaultJson(); }

        try
        {
            using var doc = JsonDocument.Parse(json, new JsonDocumentOptions
            {
                CommentHandling = JsonCommentHandling.Skip,   // // in the JSON works
                AllowTrailingCommas = true
            });
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return;

            if (doc.RootElement.TryGetProperty("_meta", out var meta)
                && meta.ValueKind == JsonValueKind.Object
                && meta.TryGetProperty("version", out var v) && v.ValueKind == JsonValueKind.Number)
                Version = v.GetInt32();

            foreach (var prop in doc.RootElement.EnumerateObject())
            {
                if (prop.Name.StartsWith("_")) continue;          // skip _meta / _note / comments
                if (prop.Value.ValueKind != JsonValueKind.Array) continue;
                // Keys are normalised, so ".PNG " and "png" land on the same entry.
                var ext = prop.Name.Trim().TrimStart('.').ToLowerInvariant();
                if (ext.Length == 0) continue;

                var pats = new List<Sig>();
                foreach (var pe in prop.Value.EnumerateArray())
                {
                    if (pe.ValueKind != JsonValueKind.String) continue;
                    var s = Parse(pe.GetString() ?? "");
                    if (s != null) pats.Add(s);
                }
                // An extension with no valid pattern is left out, so it reports Unknown rather
                // than failing every file.
                if (pats.Count == 0) continue;

                _map[ext] = pats;
                ExtCount++;
                PatternCount += pats.Count;
                foreach (var s in pats)
                {
                    if (s.Offset < 0) continue;   // tail pattern: decided by a separate back-scan, not back-read into the front window
                    if (s.Span > _maxFrontDeep) _maxFrontDeep = s.Span;
                    // The offset, not the span, decides membership in the default pass. For
                    // example, offset 4096 with 5 bytes gives a span of 4101, and that still
                    // widens the default read.
                    if (s.Offset <= DeepThreshold && s.Span > _maxFrontNeed) _maxFrontNeed = s.Span;
                }
            }
        }
        catch { /* keep whatever loaded so far */ }
    }

    /// <summary>
    /// Accepted forms:
    ///   "5f 27 28 19"            hex, spaces optional
    ///   "hex:504b0304"           explicit hex
    ///   "CD001@32769"            ASCII at offset 32769
    ///   "BOOTMGR"                ASCII at offset 0 (prefix may be elided)
    ///   "EB??????52.2F"          wildcards
    /// </summary>
    internal static Sig? Parse(string raw)
    {
        var t = (raw ?? "").Trim();
        if (t.Length == 0) return null;

        int off = 0;
        var at = t.LastIndexOf('@');
        // Requiring at > 0 keeps a leading '@' literal. A suffix that is not an integer leaves the
        // '@' in the pattern. For example, "CD001@32769" gives offset 32769 and the 5 bytes
        // "CD001".
        if (at > 0 && int.TryParse(t[(at + 1)..].Trim(), out var o)) { off = o; t = t[..at].Trim(); }
        if (t.Length == 0) return null;

        string kind;
        if (t.StartsWith("hex:", StringComparison.OrdinalIgnoreCase)) { kind = "hex"; t = t[4..]; }
        else if (t.StartsWith("ascii:", StringComparison.OrdinalIgnoreCase)) { kind = "ascii"; t = t[6..]; }
        else kind = (t.Replace(" ", "").Length % 2 == 0 && t.All(c => Uri.IsHexDigit(c) || c == '?' || c == ' '))
                    ? "hex" : "ascii";

        var pat = new List<byte?>();
        if (kind == "hex")
        {
            var h = t.Replace(" ", "");
            for (int i = 0; i < h.Length; i += 2)
            {
                // A lone trailing '?' becomes one wildcard byte. A lone trailing hex digit rejects
                // the whole pattern.
                if (i + 1 >= h.Length)
                {   // odd nibble at end
                    if (h[i] == '?') { pat.Add(null); break; }
                    return null;
                }
                char a = h[i], b = h[i + 1];
                // One '?' in a pair makes the entire byte a wildcard, so "?A" matches any byte.
                if (a == '?' || b == '?') pat.Add(null);
                else if (Uri.IsHexDigit(a) && Uri.IsHexDigit(b))
                    pat.Add((byte)((Convert.ToInt32(a.ToString(), 16) << 4) | Convert.ToInt32(b.ToString(), 16)));
                else return null;
            }
        }
        else
        {
            foreach (var c in t)
            {
                if (c == '?') pat.Add(null);
                else pat.Add((byte)c);
            }
        }
        if (pat.Count == 0) return null;
        // Deep covers tail patterns and anything starting past DeepThreshold. For example,
        // "CD001@32769" is Deep with a span of 32774.
        return new Sig { Offset = off, Pat = pat.ToArray(), Deep = off < 0 || off > DeepThreshold };
    }

    private static bool Match(byte[] buf, int bufLen, Sig sig, bool fromEnd)
    {
        // For tail patterns, Offset -22 against a 65536-byte buffer starts at 65514. A pattern
        // running past the buffer end never matches.
        int start = fromEnd ? bufLen + sig.Offset : sig.Offset;
        if (start < 0 || start + sig.Pat.Length > bufLen) return false;
        for (int i = 0; i < sig.Pat.Length; i++)
        {
            var p = sig.Pat[i];
            if (p != null && buf[start + i] != p.Value) return false;
        }
        return true;
    }

    private List<Sig>? Filtered(string ext, bool deep)
    {
        // The suffix keeps the deep subset's key apart from the default one. A missing extension
        // caches null, so later lookups skip the map.
        var key = deep ? ext + "\0d" : ext;
        if (_filtered.TryGetValue(key, out var hit)) return hit;
        if (!_map.TryGetValue(ext, out var all)) { _filtered[key] = null; return null; }
        var f = all.Where(x => !x.Deep || deep).ToList();
        var r = f.Count == 0 ? null : f;
        _filtered[key] = r;
        return r;
    }

    public sealed class Result
    {
        public HdrStatus Status = HdrStatus.Unchecked;
        public string? Reason;
        public byte[] Head = Array.Empty<byte>();   // first ≤64 bytes, for the report column
        public string? Actual;   // detected type(s) for a non-matching file ("zip"); null when nothing was recognised
    }

    public Result Verify(string path, bool deep)
        => Verify(path, deep, -1);

    /// <summary>
    /// <paramref name="knownSize"/> lets a caller that already knows the file
    /// size skip a second metadata lookup per file.
    /// </summary>
    public Result Verify(string path, bool deep, long knownSize)
    {
        var r = new Result();
        try
        {
            // A negative knownSize means unknown, so the size is looked up here.
            long len = knownSize >= 0 ? knownSize : new FileInfo(path).Length;

            // Sharing write and delete lets files still held open by other processes be read.
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.Read | FileShare.Write | FileShare.Delete);

            // The read is at least 64 bytes (for Head) but never past the file length. For
            // example, a 10-byte file reads 10.
            int want = (int)Math.Min(Math.Max(64, deep ? _maxFrontDeep : _maxFrontNeed), Math.Max(len, 0));
            var front = new byte[want];
            int read = 0, n;
            while (read < want && (n = fs.Read(front, read, want - read)) > 0) read += n;
            r.Head = new byte[Math.Min(read, 64)];
            Array.Copy(front, r.Head, r.Head.Length);

            var ext = Path.GetExtension(path).TrimStart('.').ToLowerInvariant();
            var pats = Filtered(ext, deep);

            // A bounded 64KB tail read, ONLY for extensions that actually
            // define a tail pattern.
            var tail = Array.Empty<byte>();
            int tailLen = 0;
            // The tail is read only when this extension has a tail pattern. For files under 64KB
            // it is the whole file.
            if (pats?.Any(s => s.Offset < 0) == true && len > 0)
            {
                int tlen = (int)Math.Min(len, 65536);
                tail = new byte[tlen];
                try
                {
                    // If seeking or reading the tail fails, tailLen stays 0 and every tail pattern
                    // counts as not matching.
                    fs.Seek(-tlen, SeekOrigin.End);
                    int t2 = 0;
                    while (t2 < tlen && (n = fs.Read(tail, t2, tlen - t2)) > 0) t2 += n;
                    tailLen = t2;
                }
                catch { tailLen = 0; }
            }

            if (pats is null || pats.Count == 0)
            {
                r.Status = HdrStatus.Unknown;
                r.Reason = Loc.T("hdr_reason_noext");
            }
            else if (read == 0)
            {
                r.Status = HdrStatus.Fail;
                r.Reason = Loc.T("hdr_reason_empty");
            }
            else
            {
                // A front pattern reaching past the bytes actually read is treated as a non-match,
                // not an error.
                bool match = pats.Any(s => s.Offset < 0
                    ? (tailLen > 0 && Match(tail, tailLen, s, fromEnd: true))
                    : (s.Span <= read && Match(front, read, s, fromEnd: false)));
                if (match) r.Status = HdrStatus.Pass;
                else
                {
                    r.Status = HdrStatus.Fail;
                    // "Too short" is judged against the shortest pattern. For example, 3 bytes
                    // read against a 4-byte shortest pattern gives the too-short reason.
                    int min = pats.Min(x => x.Pat.Length);
                    r.Reason = read < min
                        ? Loc.Fmt("hdr_reason_tooshort", min)
                        : Loc.T("hdr_reason_mismatch");
                    // Guessing only happens on mismatch and opens the file a second time.
                    r.Actual = Guess(path, deep);
                }
            }
            // Cache only real outcomes; a read error must not stick.
            if (r.Status != HdrStatus.ReadError)
                Cache.Put(path, r);
        }
        catch (Exception ex)
        {
            r.Status = HdrStatus.ReadError;
            r.Reason = ex.Message;
        }
        return r;
    }

    /// <summary>
    /// Identify what the bytes actually are, regardless of the claimed
    /// extension — the reason a report can say ".jpg looks like a ZIP". Only
    /// front-anchored signatures within the default read window are tested.
    /// </summary>
    public string? Guess(string path, bool deep)
    {
        try
        {
            // The window is always the default one, whatever deep says. An empty file returns null
            // before any read.
            int want = (int)Math.Min(Math.Max(64, _maxFrontNeed), new FileInfo(path).Length);
            if (want == 0) return null;
            var buf = new byte[want];
            int read;
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.Read | FileShare.Write | FileShare.Delete))
            {
                int n; read = 0;
                while (read < want && (n = fs.Read(buf, read, want - read)) > 0) read += n;
            }
            if (read == 0) return null;

            var self = Path.GetExtension(path).TrimStart('.').ToLowerInvariant();
            var hits = new List<(string ext, int spec)>();
            foreach (var (e, all) in _map)
            {
                // Per extension only the first matching pattern counts. Its length is the ranking
                // weight.
                foreach (var s in all)
                {
                    // tail patterns can't be probed from this front window → skip here
                    if (s.Offset >= 0 && s.Span <= read && Match(buf, read, s, fromEnd: false)) { hits.Add((e, s.Pat.Length)); break; }
                }
            }
            if (hits.Count == 0) return null;
            // Longer matches rank first, with ties ordered by extension. The file's own extension
            // is dropped and at most three names are kept, for example "zip, docx".
            var named = hits.OrderByDescending(h => h.spec).ThenBy(h => h.ext)
                            .Select(h => h.ext).Distinct().Where(e => e != self).Take(3).ToList();
            return named.Count == 0 ? null : string.Join(", ", named);
        }
        catch { return null; }
    }

    public bool HasPatternsFor(string ext)
        => _map.TryGetValue(ext ?? "", out var l) && l.Count > 0;

    /// <summary>How many bytes to read up front (single-pass scans read just this).</summary>
    public int FrontReadNeed(bool deep) => Math.Max(64, deep ? _maxFrontDeep : _maxFrontNeed);

    /// <summary>
    /// Process-wide memo for the header-check pass. Bounded so a long session
    /// over a huge share can't grow without limit.
    /// </summary>
    public static class Cache
    {
        private static readonly ConcurrentDictionary<string, Result?> _d = new(StringComparer.OrdinalIgnoreCase);
        private const int MaxEntries = 300_000;

        public static int Count => _d.Count;
        public static Result? Get(string path) => _d.TryGetValue(path, out var r) ? r : null;
        /// <summary>
        /// Once MaxEntries is reached, nothing is stored, including updates to paths already
        /// cached.
        /// </summary>
        public static void Put(string path, Result r) { if (_d.Count < MaxEntries) _d[path] = r; }
        public static void Remove(string path) => _d.TryRemove(path, out _);
        public static void Clear() => _d.Clear();
    }
}
