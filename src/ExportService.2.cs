using System.Globalization;
using System.IO;
using System.Text;

namespace DiskReport;

public static class ExportService
{
    /// <summary>
    /// Each direct child of the store's root that is a directory with any selection state other
    /// than None becomes one export root, in the root's child order.
    /// </summary>
    public static List<FsNode> SelectedPartitions()
        => Store.Instance.RootNode.ChildNodes.Where(n => n.IsDir && n.State != SelState.None).ToList();

    // 遍歷選取內容的 DFS（和 HTML 匯出同一套順序）。
    // AllSubtree 且未物化 → 走訪磁碟（檔夾先→檔案後，各組名稱排序、不分大小寫）。
    private static IEnumerable<FsNode> EnumerateSelectedChildren(FsNode dir)
    {
        // When the whole subtree is selected but its children were never loaded, the disk is
        // listed directly and throwaway nodes are built that are marked Checked. Directories also
        // get AllSubtree, so recursing into them takes this same branch again. If opening the
        // listing throws, nothing is yielded.
        if (dir.AllSubtree && !dir.Materialized)
        {   // 直接枚舉磁碟（EnumerateFileSystemInfos）
            System.Collections.Generic.IEnumerable<FileSystemInfo> ents;
            try { ents = new DirectoryInfo(dir.FullPath).EnumerateFileSystemInfos(); } catch { yield break; }
            var dirsL = new System.Collections.Generic.List<FileSystemInfo>();
            var filesL = new System.Collections.Generic.List<FileSystemInfo>();
            // Splitting into two lists and sorting each gives folders first, then files. For
            // example, "b.txt", "A", "a.txt" come out as "A", then "a.txt", "b.txt".
            foreach (var e in ents)
            {
                if ((e.Attributes & FileAttributes.Directory) != 0) dirsL.Add(e); else filesL.Add(e);
            }
            dirsL.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.CurrentCultureIgnoreCase));
            filesL.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.CurrentCultureIgnoreCase));
            foreach (var e in dirsL)
            {
                // Directories carry size 0 here.
                var c = new FsNode(dir, e.Name, e.FullName, isDir:true, 0, SafeMTime(e)) { Checked = true, AllSubtree = true };
                try { c.Created = e.CreationTime; } catch { }
                yield return c;
            }
            foreach (var e in filesL)
            {
                // If reading the length throws, the file is still listed with size 0.
                long size = 0; try { size = e is FileInfo fi ? fi.Length : 0; } catch { }
                var c = new FsNode(dir, e.Name, e.FullName, isDir:false, size, SafeMTime(e)) { Checked = true };
                try { c.Created = e.CreationTime; } catch { }
                yield return c;
            }
            yield break;
        }
        // For loaded children the stored order is kept: files only when Checked, and directories
        // whenever their State is not None, so partly selected folders are still walked. A node
        // that is neither loaded nor AllSubtree yields nothing.
        if (dir.Materialized)
        {
            foreach (var c in dir.ChildNodes)
                if (!c.IsDir) { if (c.Checked) yield return c; }
                else if (c.State != SelState.None) yield return c;
            yield break;
        }
    }

    /// <summary>
    /// Yields in pre-order: the directory itself, then each file in place and each subdirectory
    /// recursively. This matches the order Out uses when writing, so the scan count equals the
    /// number of nodes later emitted.
    /// </summary>
    private static IEnumerable<FsNode> EnumerateSelected(FsNode dir)
    {
        yield return dir;
        foreach (var c in EnumerateSelectedChildren(dir))
        {
            if (c.IsDir) foreach (var x in EnumerateSelected(c)) yield return x; else yield return c;
        }
    }

    /// <summary>
    /// A default DateTime stands for an unreadable time and is serialized as 0.
    /// </summary>
    private static DateTime SafeMTime(FileSystemInfo e)
    {
        try { return e.LastWriteTime; } catch { return default; }
    }

    /// <summary>
    /// The count includes the root itself and any disk-backed subtrees, so the scan stage costs one
    /// full walk before writing starts.
    /// </summary>
    private static long CountSelected(FsNode root, CancellationToken ct)
    {
        long n = 0;
        foreach (var _ in EnumerateSelected(root)) { ct.ThrowIfCancellationRequested(); n++; }
        return n;
    }

    /// <summary>
    /// Runs two passes: a scan that sums node counts into Total, then one HTML file per plan.
    /// Returns the paths written, and throws InvalidOperationException when no partition is
    /// selected.
    /// </summary>
    public static List<string> Run(ExportPlan plan, IProgress<ExportProgress> progress, CancellationToken ct)
    {
        var parts = SelectedPartitions();
        if (parts.Count == 0) throw new InvalidOperationException(Loc.T("export_err_nothing"));

        long total = 0;
        // The same progress object is mutated and reported again and again, so a receiver sees its
        // latest state rather than a snapshot.
        var pr = new ExportProgress { Stage = "scan", Total = 0 };
        foreach (var p in parts)
        {
            ct.ThrowIfCancellationRequested();
            pr.CurrentPath = p.FullPath; progress.Report(pr);
            total += CountSelected(p, ct);
            pr.Total = total; progress.Report(pr);
        }

        // 計畫輸出（一分割一檔 / 全部合併一檔）
        var plans = new List<(List<FsNode> Roots, string OutPath, string Title)>();
        // The stamp is taken once so all per-partition files from one run share the same suffix.
        string stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
        if (plan.Single)
        {
            // In single mode OutPath names a file, so only its parent folder is created. Otherwise
            // OutPath is itself the folder.
            string dir = Path.GetDirectoryName(Path.GetFullPath(plan.OutPath));
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        }
        else Directory.CreateDirectory(plan.OutPath);

        if (plan.Single)
        {
            // A single plan puts every selected partition as a root of one report.
            plans.Add((parts, plan.OutPath, Loc.Fmt("r_single_title", Loc.T("root_local_disks"), DateTime.Now.ToString("yyyy-MM-dd HH:mm"))));
        }
        else
        {
            foreach (var p in parts)
            {
                // For example, drive "C:" with no label gives "C_NO_NAME_<stamp>.html".
                string drv = (p.DriveLetter ?? "").TrimEnd(':');
                string label = string.IsNullOrEmpty(p.PartitionLabel) ? "NO_NAME" : p.PartitionLabel;
                string file = Util.SanitizeFileName($"{drv}_{label}_{stamp}") + ".html";
                // A label "Data" on drive "D:" gives the title "Data (D:)". With no label the
                // title falls back to the drive letter, then the node name.
                string title = !string.IsNullOrEmpty(p.PartitionLabel) ? p.PartitionLabel + " (" + p.DriveLetter + ")" : (p.DriveLetter ?? p.Name);
                plans.Add((new List<FsNode> { p }, Path.Combine(plan.OutPath, file), title));
            }
        }

        var outputs = new List<string>();
        var wpr = new ExportProgress { Stage = "write", Total = total };
        try
        {
            foreach (var pl in plans)
            {
                ct.ThrowIfCancellationRequested();
                // The path is recorded before writing starts, so a file left half-written by
                // cancellation is among those deleted.
                outputs.Add(pl.OutPath);
                // A thread count below 1 is raised to 1, which also disables prefetch. One
                // progress object serves all plans, so Done keeps growing across files towards the
                // scanned total.
                WriteHtml(pl.OutPath, pl.Roots, pl.Title, plan.HeaderCheck, plan.HeaderScope, plan.HeaderDeep, plan.LogoUri, plan.FaviconUri, plan.BrandUrl, plan.VerifyThreads < 1 ? 1 : plan.VerifyThreads, plan.IncludeCreate, wpr, progress, ct);
            }
        }
        catch (OperationCanceledException)
        {
            // Reports of this run, the half-written one included, are deleted before rethrowing,
            // so the caller still sees the cancellation.
            foreach (var o in outputs) { try { File.Delete(o); } catch { } }
            throw;
        }

        return outputs;
    }

    /// <summary>
    /// Writes the template head, then one JSON object: settings, localized strings, the node array
    /// streamed during the walk, then the icon and type maps filled during that walk, then the root
    /// ids, and finally the template tail.
    /// </summary>
    private static void WriteHtml(string path, List<FsNode> roots, string title, bool headerCheck, int headerScope, bool headerDeep, string logoUri, string faviconUri, string brandUrl, int verifyThreads, bool includeCreate, ExportProgress pr, IProgress<ExportProgress> progress, CancellationToken ct)
    {
        // UTF-8（無 BOM）寫檔
        var (head, tail) = HtmlTemplate.Get();
        // FileMode.Create overwrites an existing report, and FileShare.None keeps other handles
        // off the file while it is written.
        using var fs = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None);
        using var w = new StreamWriter(fs, new UTF8Encoding(false));
        w.Write(head.Replace("__TITLE__", EscapeHtml(title)).Replace("__LANG__", Loc.IsZh ? "zh-Hant" : "en").Replace("__FAVICON__", FaviconTag(faviconUri)));

        // DFS 產出節點 JSON（串流、每 200 個回報一次進度）；同時收集唯一圖示 / 類型對照
        var sb = new StringBuilder(1024);
        // Ids are handed out consecutively in emit order from 0 for each file, so a node's id
        // equals its index in "n". Children look up their parent's id here.
        var nodeIds = new Dictionary<FsNode, int>();
        int nextId = 0;
        // These locals are captured by Emit and Prefetch and are assigned only just before the
        // node array is written, so the walk must not start earlier.
        Dictionary<string, string> icons = null;
        Dictionary<string, string> typeNames = null;
        bool prefetch = false;
        string parallelPrefix = null;
        long lastPrefetchTick = 0;
        void Emit(FsNode n, int pid, int depth)
        {
            ct.ThrowIfCancellationRequested();
            pr.Done++;
            pr.CurrentPath = n.FullPath;
            // Progress goes out every 200 nodes and on the node whose Done equals the scanned
            // Total.
            if (pr.Done % 200 == 0 || pr.Done == pr.Total) progress.Report(pr);

            int id = nextId++;
            nodeIds[n] = id;
            // 逐節點標題標記：先查共用快取；快取沒有才由本機重算
            // 子目錄模式只在根目錄做本機即時標題檢查（depth<=1）；更深層只查快取。
            if (headerCheck && !n.IsDir)
            {
                // A cached result overrides whatever the node already holds. A local check runs
                // only for a still-unchecked node (HdrSt -1) when headerScope is 0 or the depth is
                // 0 or 1.
                var hit = SignatureStore.Cache.Get(n.FullPath);
                if (hit != null) { n.HdrSt = (sbyte)hit.Status; n.HdrReason = hit.Reason; n.HdrActual = hit.Actual; n.HdrBytes = hit.Head; }
                else if (n.HdrSt == -1 && (headerScope == 0 || depth <= 1))
                {
                    var r = SignatureStore.Instance.Verify(n.FullPath, headerDeep);
                    n.HdrSt = (sbyte)r.Status; n.HdrReason = r.Reason; n.HdrActual = r.Actual; n.HdrBytes = r.Head;
                }
            }
            if (headerCheck && n.IsDir) n.HdrSt = 2; // 目錄不做標記 → 一律無標記
            // The type key is the lowercased extension without its dot, for example "Photo.JPG"
            // gives "jpg" and a name without extension gives "". Partition roots get their own
            // icon key per path, so each drive keeps its own icon.
            string tk = n.IsDir ? "*" : Path.GetExtension(n.Name).TrimStart('.').ToLowerInvariant();
            string ik = n.IsPartitionRoot ? "*drv*" + n.FullPath : tk;
            // Each key is looked up once. A null icon is not stored, so the next node with that
            // key tries again.
            if (!icons.ContainsKey(ik)) { string uri = n.IsPartitionRoot ? ShellIcon.GetDrivePngDataUri(n.FullPath) : ShellIcon.GetPngDataUri(ik); if (uri != null) icons[ik] = uri; }
            if (!typeNames.ContainsKey(tk)) typeNames[tk] = n.IsDir ? ShellType.DirName : ShellType.NameForFile(n.FullPath, Path.GetExtension(n.Name));

            string hex = n.HdrBytes == null || n.HdrBytes.Length == 0 ? null : Util.BytesToHex(n.HdrBytes, n.HdrBytes.Length);
            string mismatch = n.HdrSt == 3 ? n.HdrReason : null;
            sb.Clear();
            // Every element except id 0 is preceded by a comma, which keeps the array valid
            // without trimming.
            if (id > 0) sb.Append(',');
            // Each node is a positional array: name, parent id (-1 for roots), dir flag, size,
            // mtime, type key, header hex, mismatch reason, icon key, created time, header status,
            // reason and actual format. Adding or moving a field shifts every index after it.
            sb.Append('[')
              .Append(JsonStr(n.Name)).Append(',')
              .Append(pid).Append(',')
              .Append(n.IsDir ? 1 : 0).Append(',')
              .Append(n.IsDir ? 0L : n.Size).Append(',')
              .Append(n.MTime == default ? 0L : new DateTimeOffset(n.MTime).ToUnixTimeSeconds()).Append(',')
              .Append(JsonStr(n.IsDir ? "dir" : (n.TypeKey.StartsWith("t_") ? n.TypeKey.Substring(2) : n.TypeKey))).Append(',') // 檔案存正規鍵
              .Append(hex == null ? "null" : JsonStr(hex))
              .Append(',')
              .Append(mismatch == null ? "null" : JsonStr(mismatch))
              .Append(',')
              .Append(JsonStr(ik))
              .Append(',')
              .Append(includeCreate && n.Created != default ? new DateTimeOffset(n.Created).ToUnixTimeSeconds() : 0L)
              .Append(',')
              .Append(headerCheck ? n.HdrSt : -1).Append(',')
              .Append(headerCheck && n.HdrReason != null ? JsonStr(n.HdrReason) : "null").Append(',') // 原因
              .Append(headerCheck && n.HdrActual != null ? JsonStr(n.HdrActual) : "null") // 實際格式
              .Append(']');
            w.Write(sb.ToString());
        }

        // The children are collected into a list first, so Prefetch can see the whole directory
        // before any child is emitted.
        void Out(FsNode node, int pid, int depth)
        {
            Emit(node, pid, depth);
            var kids = EnumerateSelectedChildren(node).ToList();
            // Prefetching before the children are emitted lets Emit find their results in the
            // cache instead of verifying them one by one.
            if (prefetch) Prefetch(kids, depth + 1, node.FullPath);
            foreach (var c in kids) Out(c, nodeIds[node], depth + 1);
        }

        // 平行預先驗證同一目錄下尚未有快取的檔案，結果寫入共用快取
        void Prefetch(List<FsNode> kids, int childDepth, string dirPath)
        {
            // This is the same depth rule Emit applies, so nothing is verified in parallel that
            // Emit would skip.
            if (headerScope != 0 && childDepth > 1) return;
            List<FsNode> todo = null;
            foreach (var k in kids)
            {
                if (!k.IsDir && k.HdrSt == -1 && SignatureStore.Cache.Get(k.FullPath) == null)
                    (todo ??= new List<FsNode>()).Add(k);
            }
            // With fewer than four pending files the sequential check in Emit is left to handle
            // them.
            if (todo == null || todo.Count < 4) return;
            ct.ThrowIfCancellationRequested();
            long now = Environment.TickCount64;
            // Reports are throttled to one per 250 ms. Because the last tick starts at 0, the
            // first prefetch always reports.
            if (now - lastPrefetchTick >= 250)
            {
                lastPrefetchTick = now;
                pr.CurrentPath = parallelPrefix + " " + dirPath;
                progress.Report(pr);
            }
            var opts = new ParallelOptions { MaxDegreeOfParallelism = verifyThreads, CancellationToken = ct };
            // Workers write only to the shared cache, not to the nodes. Cancelling through the
            // options surfaces as OperationCanceledException back in Run.
            Parallel.ForEach(todo, opts, k =>
            {
                var r = SignatureStore.Instance.Verify(k.FullPath, headerDeep, k.Size);
                SignatureStore.Cache.Put(k.FullPath, r);
            });
        }

        w.Write("{\"title\":" + JsonStr(title) + ",\"lang\":" + JsonStr(Loc.Lang)
              + ",\"h\":" + (headerCheck ? 1 : 0)
              + ",\"lg\":" + (logoUri == null ? "null" : JsonStr(logoUri))
              + ",\"lu\":" + (string.IsNullOrEmpty(brandUrl) ? "null" : JsonStr(brandUrl))
              + ",\"v\":" + JsonStr(AppInfo.VersionText)
              + ",\"si\":" + "[" + JsonStr("https://www.product-site.example") + "]"
              + ",\"s\":{");
        bool firstS = true;
        // The localized strings are written as the "s" object, one key and value per entry.
        foreach (var kv in Loc.ReportStrings())
        {
            if (!firstS) w.Write(',');
            firstS = false;
            w.Write(JsonStr(kv.Key)); w.Write(':'); w.Write(JsonStr(kv.Value));
        }
        w.Write("},\"n\":[");
        icons = new Dictionary<string, string>(); // 圖示 JSON：{ 副檔名key: dataURL PNG }
        typeNames = new Dictionary<string, string> { ["*"] = ShellType.DirName }; // 類型 JSON：{ 副檔名key: 本機類型名稱 }
        var rootIds = new System.Collections.Generic.List<int>();
        // 平行預熱僅在標題檢查且多執行緒時啟用
        prefetch = headerCheck && verifyThreads > 1;
        parallelPrefix = prefetch ? Loc.T("hdr_parallel") : null;
        lastPrefetchTick = 0;
        // A root's id is whatever nextId holds just before Out, and it is kept so "r" can list the
        // roots.
        foreach (var r in roots) { int rid = nextId; rootIds.Add(rid); Out(r, -1, 0); }
        w.Write("],\"ic\":{");
        bool first = true;
        foreach (var kv in icons)
        {
            if (!first) w.Write(',');
            first = false;
            w.Write(JsonStr(kv.Key)); w.Write(':'); w.Write(JsonStr(kv.Value));
        }
        w.Write("},\"et\":{");
        bool firstT = true;
        foreach (var kv in typeNames)
        {
            if (!firstT) w.Write(',');
            firstT = false;
            w.Write(JsonStr(kv.Key)); w.Write(':'); w.Write(JsonStr(kv.Value));
        }
        w.Write("},\"r\":[");
        for (int i = 0; i < rootIds.Count; i++) { if (i > 0) w.Write(','); w.Write(rootIds[i]); }
        w.Write("]}");

        w.Write(tail);
        // The writer is flushed first so its buffered text reaches the stream before the stream is
        // flushed.
        w.Flush();
        fs.Flush();
    }

    // 把一個 RFC8259 JSON 字串字面值寫進 sb（會加上外層雙引號）。
    // 規則：" \ 與控制字元（< 0x20）一律跳脫；\n \r \t 用短碼、其餘控制字 < 0x20 用 \u00XX；
    //       「不跳脫」任何 >= 0x20 的字元直接輸出（中文、繁體、特殊日文等多位元組字元一律原樣保留）。
    // 把常見的 JSON 特殊跳脫字元轉成 \X 形式，其餘 < 0x20 的控制字元一律轉 \uXXXX
    // 非 < 0x20 的字元（中文、繁體字、日文假名…）維持原樣輸出
    public static string JsonStr(string s)
    {
        // For example, the input a"b followed by a newline becomes "a\"b\n" including the outer
        // quotes.
        var sb = new StringBuilder(s.Length + 8);
        sb.Append('"');
        foreach (var ch in s)
        {
            switch (ch)
            {
                case '"':  sb.Append("\\\""); break;
                case '\\': sb.Append("\\\\"); break;
                case '\n': sb.Append("\\n");  break;
                case '\r': sb.Append("\\r");  break;
                case '\t': sb.Append("\\t");  break;
                case '\b': sb.Append("\\b");  break;
                case '\f': sb.Append("\\f");  break;
                case '\u2028': sb.Append("\\u2028"); break; // 行分隔符在 <script> 內需跳脫
                case '\u2029': sb.Append("\\u2029"); break;
                default:
                    if (ch < 0x20) sb.Append("\\u").Append(((int)ch).ToString("x4"));
                    else sb.Append(ch);
                    break;
            }
        }
        sb.Append('"');
        return sb.ToString();
    }

    /// <summary>
    /// The ampersand is replaced first so the entities added afterwards are not escaped a second
    /// time.
    /// </summary>
    public static string EscapeHtml(string s) => s.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;"); // 標題放入 <head> 前先轉義

    // favicon 零件：未設定時改用預設 favicon
    private static string FaviconTag(string uri)
    {
        if (string.IsNullOrWhiteSpace(uri)) uri = LogoStore.DefaultFaviconDataUri;
        if (string.IsNullOrWhiteSpace(uri)) return ""; // 保險：預設也讀不到就不掛圖示
        // The MIME type is chosen from the data URI prefix, and "jpg" also maps to image/jpeg. Any
        // other value falls back to image/x-icon.
        string mime = uri.StartsWith("data:image/svg", StringComparison.OrdinalIgnoreCase) ? "image/svg+xml"
            : uri.StartsWith("data:image/png", StringComparison.OrdinalIgnoreCase) ? "image/png"
            : (uri.StartsWith("data:image/jpeg", StringComparison.OrdinalIgnoreCase) || uri.StartsWith("data:image/jpg", StringComparison.OrdinalIgnoreCase)) ? "image/jpeg"
            : uri.StartsWith("data:image/gif", StringComparison.OrdinalIgnoreCase) ? "image/gif"
            : uri.StartsWith("data:image/webp", StringComparison.OrdinalIgnoreCase) ? "image/webp" : "image/x-icon";
        // The ampersand is replaced first here too, so the quote entities stay intact inside the
        // double-quoted href.
        string href = uri.Replace("&", "&amp;").Replace("\"", "&quot;").Replace("'", "&#39;"); // 保險處理 &、"、'
        return $"<link rel=\"icon\" type=\"{mime}\" href=\"{href}\">";
    }
}
