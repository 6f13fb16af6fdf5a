/*
 * Checks whether a file's leading or trailing bytes match any signature rule listed for its
 * extension, and on a mismatch suggests other extensions whose rules match. EnsureBootstrapped
 * writes the embedded JSON beside the executable if it is absent, records the embedded version,
 * then builds a new Instance. That instance's Load parses the external file, or the embedded copy,
 * into a per-extension rule map and works out how many front bytes to read. Verify reads that
 * prefix, plus up to 64 KiB from the end when tail rules apply, and stores completed outcomes in
 * the shared Cache keyed by path.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using System.Collections.Concurrent;

namespace DiskReport;

/// <summary>
/// 檔頭規格判別。規格由可編輯的 file_signatures.json 提供（不存在時使用內嵌資源）；
/// 每個格式各自描述自己的結構偏移。
/// </summary>
public sealed class SignatureStore
{
    /// <summary>
    /// Replaced by EnsureBootstrapped with a freshly loaded store; until then it holds no rules, so
    /// Verify reports Unknown for any file it can open.
    /// </summary>
    public static SignatureStore Instance { get; private set; } = new();
    /// <summary>
    /// Rules whose offset exceeds this, and all tail rules, are marked Deep and are only used when
    /// a deep check is requested.
    /// </summary>
    public const int DeepThreshold = 4096;                 // 偏移小於等於此值 → 快速即可判
    public string SourcePath { get; private set; } = "";
    public bool UsingExternal { get; private set; }
    public int ExtCount { get; private set; }
    public int PatternCount { get; private set; }
    /// <summary>外掛規格檔記載的版本（_meta.version）；未記載時為 0。</summary>
    public int Version { get; private set; }
    /// <summary>目前內建（隨程式附帶）的規格版本。</summary>
    public static int BuiltinVersion { get; private set; }
    /// <summary>外掛規格檔存在、但版本低於內建 → 可能缺新格式，UI 應提示更新。</summary>
    public bool TemplateOutdated => UsingExternal && BuiltinVersion > 0 && Version < BuiltinVersion;

    /// <summary>
    /// Maps a normalized extension (lowercase, no dot) to its parsed rules; only extensions with at
    /// least one valid rule get an entry.
    /// </summary>
    private readonly Dictionary<string, List<Sig>> _map = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Front bytes needed for quick rules and for all front rules respectively, never below 16;
    /// Load raises each to the largest Span it sees.
    /// </summary>
    private int _maxFrontNeed = 16, _maxFrontDeep = 16;
    /// <summary>
    /// Per-extension rule lists filtered by depth, built on first use; a null value records that
    /// nothing applies, so the lookup is not repeated. Load clears it.
    /// </summary>
    private readonly ConcurrentDictionary<string, List<Sig>?> _filtered = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// One rule: a byte pattern with wildcards, anchored at an offset from the start, or from the
    /// end when the offset is negative.
    /// </summary>
    internal sealed class Sig
    {
        public int Offset;            // 負值 = 由檔尾起算
        public bool Deep;
        /// <summary>
        /// For offset 4 with an 8-byte pattern this gives 12; for offset -16 it gives 16 bytes
        /// counted back from the end, whatever the pattern length.
        /// </summary>
        public int Span => Offset < 0 ? Math.Abs(Offset) : Offset + Pat.Length;
        public byte?[] Pat = Array.Empty<byte?>();   // null = ?? 萬用字元
    }

    /// <summary>判別結果快取（內容不變前提下判斷穩定；Deep 與否取最徹底者）。</summary>
    public static class Cache
    {
        /// <summary>
        /// Shared by all stores and not cleared by Load, so entries survive a Reload until Remove
        /// or Clear is called.
        /// </summary>
        private static readonly ConcurrentDictionary<string, Result> _d = new(StringComparer.OrdinalIgnoreCase);
        private const int MaxEntries = 300000;
        public static int Count => _d.Count;
        public static Result? Get(string path) => _d.TryGetValue(path, out var r) ? r : null;
        public static void Put(string path, Result r)
        {
            // Once full, puts are dropped entirely, including updates for paths already present.
            if (_d.Count >= MaxEntries) return;     // 真的超大就停止快取（仍可用）
            // A quick result never replaces a deep one for the same path.
            if (!r.Deep && Get(path)?.Deep == true) return;
            _d[path] = r;
        }
        public static void Remove(string path) => _d.TryRemove(path, out _);
        public static void Clear() => _d.Clear();
    }

    public sealed class Result
    {
        public HdrStatus Status = HdrStatus.Unchecked;
        public string? Reason;
        public string? Actual;        // 實際偵測到的格式（不吻合時）
        public byte[] Head = Array.Empty<byte>();   // 前段原始位元組（報表供人工再核對）
        public bool Deep;             // 以深度檢查得出
    }

    const string ResName = "DiskReport.Resources.file_signatures.json";

    /// <summary>規格外部檔所在（與執行檔同目錄）。</summary>
    public static string ExternalPath => Path.Combine(AppContext.BaseDirectory, "file_signatures.json");

    /// <summary>
    /// Falls back to an empty object when the resource is absent, so parsing still succeeds with no
    /// rules.
    /// </summary>
    static string DefaultJson()
    {
        using var s = typeof(SignatureStore).Assembly.GetManifestResourceStream(ResName);
        if (s == null) return "{}";
        using var sr = new StreamReader(s, Encoding.UTF8);
        return sr.ReadToEnd();
    }

    /// <summary>啟動時寫出外部規格檔供就地編輯（若已存在則保留使用者版本）。</summary>
    public static void EnsureBootstrapped()
    {
        // Only writes when the file is absent, so an edited file is never overwritten.
        try { if (!File.Exists(ExternalPath)) File.WriteAllText(ExternalPath, DefaultJson()); }
        catch { /* 無法寫入不影響判斷 */ }
        try
        {
            // Reads the version from the embedded copy rather than the external file, so
            // TemplateOutdated can compare the two.
            using var jd = JsonDocument.Parse(DefaultJson());
            if (jd.RootElement.TryGetProperty("_meta", out var meta)
                && meta.TryGetProperty("version", out var v) && v.ValueKind == JsonValueKind.Number)
                BuiltinVersion = v.GetInt32();
        }
        catch { }
        // The new store is built after BuiltinVersion is set; anyone holding the old Instance
        // keeps its rules.
        Instance = new SignatureStore();
        Instance.Load();
    }

    public void Reload() => Load();

    void Load()
    {
        // Resets all derived state so a Reload starts from nothing; the minimum read sizes fall
        // back to 16.
        _map.Clear(); _filtered.Clear();
        _maxFrontDeep = _maxFrontNeed = 16; PatternCount = ExtCount = Version = 0;
        SourcePath = "(內嵌)"; UsingExternal = false;
        string json;
        try
        {
            // The external file wins whenever it exists, and only a successful read switches the
            // source to it; if reading it throws, the embedded JSON is used instead.
            if (File.Exists(ExternalPath)) { json = File.ReadAllText(ExternalPath); SourcePath = ExternalPath; UsingExternal = true; }
            else json = DefaultJson();
        }
        catch { json = DefaultJson(); }

        try
        {
            // Comments and trailing commas are tolerated so the hand-edited file stays parseable;
            // a malformed document throws here and leaves the map empty.
            using var doc = JsonDocument.Parse(json, new JsonDocumentOptions
            { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return;

            if (doc.RootElement.TryGetProperty("_meta", out var meta)
                && meta.ValueKind == JsonValueKind.Object
                && meta.TryGetProperty("version", out var v) && v.ValueKind == JsonValueKind.Number)
                Version = v.GetInt32();

            foreach (var prop in doc.RootElement.EnumerateObject())
            {
                // Keys starting with an underscore hold metadata or notes, not extensions.
                if (prop.Name.StartsWith("_")) continue;             // _meta、_備註…
                if (prop.Value.ValueKind != JsonValueKind.Array) continue;
                // ".PNG " becomes "png", the same form Verify derives from a path.
                var ext = prop.Name.Trim().TrimStart('.').ToLowerInvariant();
                if (ext.Length == 0) continue;

                var lst = new List<Sig>();
                foreach (var el in prop.Value.EnumerateArray())
                {
                    if (el.ValueKind != JsonValueKind.String) continue;
                    var sg = Parse(el.GetString() ?? "");
                    if (sg == null) continue;
                    lst.Add(sg);
                }
                // Extensions with no parsable string rule are dropped, so HasPatternsFor stays
                // false for them.
                if (lst.Count == 0) continue;
                _map[ext] = lst;
                ExtCount++; PatternCount += lst.Count;
                // Only front rules size the prefix read: a rule at offset 8000 with 4 bytes raises
                // only the deep size to 8004, while one at offset 4 with 8 bytes raises both sizes
                // to at least 12.
                foreach (var sg in lst)
                {
                    if (sg.Offset < 0) continue;            // 尾端規則不吃前段
                    _maxFrontDeep = Math.Max(_maxFrontDeep, sg.Span);
                    if (sg.Offset <= DeepThreshold) _maxFrontNeed = Math.Max(_maxFrontNeed, sg.Span);
                }
            }
        }
        catch { /* 規格檔損壞 → 全部視為無規格；不影響主流程 */ }
    }

    /// <summary>解析一條規格字串。格式（偏移可省略，省略 = 0；負值 = 相對檔尾）：
    ///   HEX字串[@偏移]       例：89504E470D0A1A0A        例：00000020667479706D703432 @4
    ///                        允許用 `?` / `??` 當萬用位元組
    ///   ascii:文字[@偏移]    例：RIFF????WEBP            例：ascii:ftypisom @4
    /// </summary>
    internal static Sig? Parse(string raw)
    {
        var text = (raw ?? "").Trim();
        if (text.Length == 0) return null;
        int offset = 0;
        // The last @ splits off an offset only when it is not the first character and the
        // remainder parses as an integer; otherwise the @ stays in the pattern. "ascii:ftypisom
        // @4" yields offset 4 and text "ascii:ftypisom".
        int at = text.LastIndexOf('@');
        if (at > 0 && int.TryParse(text[(at + 1)..].Trim(), out int off)) { offset = off; text = text[..at].Trim(); }
        if (text.Length == 0) return null;

        string mode;
        // An explicit prefix picks the mode. Otherwise text made only of hex digits, ? and spaces,
        // with an even count once spaces are dropped, is hex, so "89504E47" and "89 50 4E 47" are
        // four bytes, while "RIFF????WEBP" falls to ASCII because R is not a hex digit.
        if (text.StartsWith("hex:", StringComparison.OrdinalIgnoreCase)) { mode = "hex"; text = text[4..]; }
        else if (text.StartsWith("ascii:", StringComparison.OrdinalIgnoreCase)) { mode = "ascii"; text = text[6..]; }
        else mode = text.Replace(" ", "").Length % 2 == 0 && text.All(c => Uri.IsHexDigit(c) || c == '?' || c == ' ') ? "hex" : "ascii";

        var pat = new List<byte?>();
        if (mode == "hex")
        {
            var hex = text.Replace(" ", "");
            for (int i = 0; i < hex.Length; i += 2)
            {
                // An odd trailing character is accepted only as a lone ? wildcard; any other
                // leftover digit rejects the rule.
                if (i + 1 >= hex.Length) { if (hex[i] == '?') pat.Add(null); else return null; break; }
                char hi = hex[i], lo = hex[i + 1];
                // A ? in either nibble makes the whole byte a wildcard.
                if (hi == '?' || lo == '?') pat.Add(null);
                else if (Uri.IsHexDigit(hi) && Uri.IsHexDigit(lo)) pat.Add((byte)((Convert.ToInt32(hi.ToString(), 16) << 4) | Convert.ToInt32(lo.ToString(), 16)));
                else return null;
            }
        }
        else
        {
            foreach (var ch in text)
                pat.Add(ch == '?' ? null : (byte?)ch);     // ascii 內文寫 `?` 仍視為萬用（??也是）
        }
        if (pat.Count == 0) return null;
        // Tail rules and rules beyond DeepThreshold are Deep.
        return new Sig { Offset = offset, Pat = pat.ToArray(), Deep = offset < 0 || offset > DeepThreshold };
    }

    static bool Match(byte[] buf, int bufLen, Sig sig, bool fromEnd)
    {
        // Tail rules count back from bufLen: offset -16 in a 100-byte buffer starts at 84. A start
        // before 0, or a pattern running past bufLen, is a non-match.
        int start = fromEnd ? bufLen + sig.Offset : sig.Offset;
        if (start < 0 || start + sig.Pat.Length > bufLen) return false;
        for (int i = 0; i < sig.Pat.Length; i++)
        {
            var p = sig.Pat[i];
            if (p.HasValue && buf[start + i] != p.Value) return false;
        }
        return true;
    }

    List<Sig>? Filtered(string ext, bool deep)
    {
        // Quick and deep lists are cached under separate keys; the deep key is suffixed with a NUL
        // and d.
        var key = deep ? ext + "\0d" : ext;
        if (_filtered.TryGetValue(key, out var cached)) return cached;
        if (!_map.TryGetValue(ext, out var all)) { _filtered[key] = null; return null; }
        // Quick mode drops Deep rules; an empty result becomes null, so callers treat it like an
        // unknown extension.
        var lst = all.Where(x => !x.Deep || deep).ToList();
        var outList = lst.Count == 0 ? null : lst;
        _filtered[key] = outList;
        return outList;
    }

    /// <summary>比對單一檔案。deep=false 僅使用偏移不超過 DeepThreshold 的規則。</summary>
    public Result Verify(string path, bool deep)
        => Verify(path, deep, knownSize: -1);

    /// <summary>knownSize: 已知大小（小於 0 則以 FileInfo 查詢）。</summary>
    public Result Verify(string path, bool deep, long knownSize)
        => Verify(path, deep, knownSize, isLink: false);

    /// <summary>isLink: 呼叫端已知此項為重新分析點／符號連結 → 直接判「不核驗」，不開檔。</summary>
    public Result Verify(string path, bool deep, long knownSize, bool isLink)
    {
        var r = new Result { Deep = deep };
        // Links are reported Unknown without opening the file, and this early return skips the
        // cache.
        if (isLink) { r.Status = HdrStatus.Unknown; r.Reason = Loc.T("hdr_reason_link"); return r; }
        try
        {
            // Size comes from the caller when known, which avoids a second metadata query; both
            // opens go through WinPath so reserved names still resolve.
            long sz = knownSize >= 0 ? knownSize : new FileInfo(WinPath.For(path)).Length;
            using var fs = new FileStream(WinPath.For(path), FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            // Reads at least 64 bytes when the file has them, capped at the file size: a 10-byte
            // file reads 10, and a negative size reads nothing.
            int need = (int)Math.Min(Math.Max(64, deep ? _maxFrontDeep : _maxFrontNeed), Math.Max(sz, 0));
            byte[] front = new byte[need];
            int read = 0, n;
            while (read < need && (n = fs.Read(front, read, need - read)) > 0) read += n;
            // Keeps up to the first 64 bytes for reports, whatever the outcome.
            r.Head = new byte[Math.Min(read, 64)];
            Array.Copy(front, r.Head, r.Head.Length);

            string ext = Path.GetExtension(path).TrimStart('.').ToLowerInvariant();
            var sigs = Filtered(ext, deep);
            byte[] tail = Array.Empty<byte>(); int tailLen = 0;
            // The tail is read only when a remaining rule is tail-anchored, and covers at most the
            // last 64 KiB; a failed seek or read leaves tailLen at 0, so tail rules cannot match.
            if (sigs != null && sigs.Any(x => x.Offset < 0) && sz > 0)
            {
                int tn = (int)Math.Min(sz, 65536);
                tail = new byte[tn];
                try
                {
                    fs.Seek(-tn, SeekOrigin.End);
                    int rd = 0;
                    while (rd < tn && (n = fs.Read(tail, rd, tn - rd)) > 0) rd += n;
                    tailLen = rd;
                }
                catch { tailLen = 0; }
            }

            // Order matters: an extension with no rules is Unknown even for an empty file; only
            // after that check does an empty read fail.
            if (sigs == null || sigs.Count == 0) { r.Status = HdrStatus.Unknown; r.Reason = Loc.T("hdr_reason_noext"); }
            else if (read == 0) { r.Status = HdrStatus.Fail; r.Reason = Loc.T("hdr_reason_empty"); }
            else if (sigs.Any(sg => sg.Offset < 0 ? tailLen > 0 && Match(tail, tailLen, sg, true) : sg.Span <= read && Match(front, read, sg, false)))
                r.Status = HdrStatus.Pass;
            else
            {
                r.Status = HdrStatus.Fail;
                // The too-short reason cites the fewest bytes a rule needs, its offset included for
                // front rules: with rules of 4 and 8 bytes and 3 bytes read, it reports 4.
                int minSpan = sigs.Min(x => x.Offset < 0 ? x.Pat.Length : x.Span);
                r.Reason = read < minSpan ? Loc.Fmt("hdr_reason_tooshort", minSpan) : Loc.T("hdr_reason_mismatch");
                r.Actual = Guess(path, deep);
            }
            // Exceptions jump to the catch below, so ReadError results are never cached.
            if (r.Status != HdrStatus.ReadError) Cache.Put(path, r);
        }
        catch (Exception ex) { r.Status = HdrStatus.ReadError; r.Reason = ex.Message; }
        return r;
    }

    /// <summary>偵測實際是哪種格式（檔頭不吻合時輔助判斷）。</summary>
    public string? Guess(string path, bool deep)
    {
        // Reads the quick-mode prefix and tests every extension's front rules; tail rules are
        // skipped, and any failure yields null.
        try
        {
            long sz = new FileInfo(WinPath.For(path)).Length;
            if (sz == 0) return null;
            int need = (int)Math.Min(Math.Max(64, _maxFrontNeed), sz);
            var front = new byte[need];
            int read = 0, n;
            using (var fs = new FileStream(WinPath.For(path), FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                while (read < need && (n = fs.Read(front, read, need - read)) > 0) read += n;
            if (read == 0) return null;
            string self = Path.GetExtension(path).TrimStart('.').ToLowerInvariant();
            var hits = new List<(string, int)>();
            foreach (var (e, lst) in _map)
            {
                foreach (var sg in lst)
                {
                    if (sg.Offset < 0) continue;
                    // Each extension counts once, with the length of its first matching rule.
                    if (sg.Span <= read && Match(front, read, sg, false)) { hits.Add((e, sg.Pat.Length)); break; }
                }
            }
            if (hits.Count == 0) return null;
            // Longer matches rank first and ties go by name; the file's own extension is removed
            // and at most three remain, so hits mp4:8, mov:8 and zip:4 for an .mp4 file give "mov,
            // zip".
            var ranked = hits.OrderByDescending(h => h.Item2).ThenBy(h => h.Item1).Select(h => h.Item1)
                .Distinct().Where(e => e != self).Take(3).ToList();
            return ranked.Count == 0 ? null : string.Join(", ", ranked);
        }
        catch { return null; }
    }

    /// <summary>
    /// A null extension looks up the empty key, which Load never stores, so the result is false.
    /// </summary>
    public bool HasPatternsFor(string ext) => _map.TryGetValue(ext ?? "", out var l) && l.Count > 0;

    /// <summary>寫規格時預覽要讀的前綴（與判別實作一致）。</summary>
    public int FrontReadNeed(bool deep)
        => Math.Max(64, deep ? _maxFrontDeep : _maxFrontNeed);
}
