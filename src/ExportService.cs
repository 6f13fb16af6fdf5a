/*
 * Exports the selected parts of the file tree as HTML reports, with each report's data held in one
 * JSON object written between the two halves of a template. Run first counts the selected nodes of
 * each selected partition, using the same enumeration the writer uses, so the count can serve as
 * the progress total. It then writes either one combined file or one file per partition. WriteHtml
 * walks each root depth first and writes one array row per node that refers to its parent's id,
 * while collecting icons and type names to write once after the rows. Header checks read a shared
 * signature cache, which a parallel prefetch can fill before a directory's rows are written.
 */
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace DiskReport;

public static class ExportService
{
    /// <summary>
    /// Top-level partitions count when they are directories whose check state is not None, so partly
    /// selected partitions are included.
    /// </summary>
    public static List<FsNode> SelectedPartitions()
        => Store.Instance.RootNode.ChildNodes.Where(n => n.IsDir && n.State != TriState.None).ToList();

    // Direct children of a selected directory that are themselves selected.
    private static IEnumerable<FsNode> EnumerateSelectedChildren(FsNode dir)
    {
        // A directory marked as fully selected but never loaded into the tree is read straight
        // from disk, so exporting a large checked folder does not need it expanded first.
        if (dir.AllSubtree && !dir.Materialized)
        {
            // whole subtree selected but not loaded: children are read from disk, all checked
            IEnumerable<FileSystemInfo> children;
            try { children = new DirectoryInfo(WinPath.For(dir.FullPath)).EnumerateFileSystemInfos(); }
            catch { yield break; }
            var dirs = new List<FileSystemInfo>(); var files = new List<FileSystemInfo>();
            foreach (var e in children)
                if ((e.Attributes & FileAttributes.Directory) != 0) dirs.Add(e); else files.Add(e);
            // Folders come before files, each group sorted case-insensitively in the current
            // culture, matching a typical explorer listing.
            dirs.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.CurrentCultureIgnoreCase));
            files.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.CurrentCultureIgnoreCase));
            foreach (var e in dirs)
            {
                // Reparse-point directories get AllSubtree false, so this disk-reading branch does
                // not descend through them; they are still listed and tagged as links.
                bool isReparse = (e.Attributes & FileAttributes.ReparsePoint) != 0;
                var sub = new FsNode(dir, e.Name, FsNode.JoinPath(dir.FullPath, e.Name), true, 0, SafeMTime(e))
                { Checked = true, AllSubtree = !isReparse, IsLink = isReparse };
                if (isReparse) sub.TypeKey = "t_link";
                // Creation time is optional metadata, so a failure to read it leaves the default
                // value.
                try { sub.Created = e.CreationTime; } catch { }
                yield return sub;
            }
            foreach (var e in files)
            {
                // The length is read only when the entry is a FileInfo; any read failure leaves
                // the size at 0.
                long size = 0; try { size = (e as FileInfo)?.Length ?? 0; } catch { }
                bool isReparse = (e.Attributes & FileAttributes.ReparsePoint) != 0;
                var f = new FsNode(dir, e.Name, FsNode.JoinPath(dir.FullPath, e.Name), false, size, SafeMTime(e))
                { Checked = true, IsLink = isReparse };
                if (isReparse) f.TypeKey = "t_link";
                try { f.Created = e.CreationTime; } catch { }
                yield return f;
            }
            yield break;
        }

        // materialized: the tree's own selected children
        if (!dir.Materialized) yield break;
        foreach (var c in dir.ChildNodes)
        {
            // Directories are yielded when fully or partly checked, because a partial folder may
            // still hold checked descendants; files must be checked themselves.
            if (c.IsDir) { if (c.State != TriState.None) yield return c; }
            else if (c.Checked) yield return c;
        }
    }

    /// <summary>
    /// Yields the directory first, then its selected contents in pre-order, recursing into
    /// subdirectories. This is the same order that enumerate in WriteHtml visits, so the counted
    /// total lines up with the rows written.
    /// </summary>
    private static IEnumerable<FsNode> EnumerateSelected(FsNode dir)
    {
        yield return dir;
        foreach (var c in EnumerateSelectedChildren(dir))
        {
            if (c.IsDir) { foreach (var x in EnumerateSelected(c)) yield return x; }
            else yield return c;
        }
    }

    /// <summary>
    /// A default DateTime here is later written as 0 in the report row.
    /// </summary>
    private static DateTime SafeMTime(FileSystemInfo e)
    {
        try { return e.LastWriteTime; } catch { return default; }
    }

    private static long CountSelected(FsNode root, CancellationToken ct)
    {
        long n = 0;
        // The token is checked for every node, so cancelling during a long scan stops promptly.
        foreach (var _ in EnumerateSelected(root)) { ct.ThrowIfCancellationRequested(); n++; }
        return n;
    }

    public static List<string> Run(ExportPlan plan, IProgress<ExportProgress> progress, CancellationToken ct)
    {
        var parts = SelectedPartitions();
        if (parts.Count == 0) throw new InvalidOperationException(Loc.T("export_err_nothing"));

        // The scan stage reports the running total before and after each partition, so the display
        // shows which partition is being counted.
        long total = 0;
        var sp = new ExportProgress { Stage = "scan", Total = 0 };
        foreach (var p in parts)
        {
            ct.ThrowIfCancellationRequested();
            sp.CurrentPath = p.FullPath;
            progress.Report(sp);
            total += CountSelected(p, ct);
            sp.Total = total;
            progress.Report(sp);
        }

        // --- work list of (partitions incl. subtree, output file, title)
        var work = new List<(List<FsNode> roots, string path, string title)>();
        // Invariant culture keeps the stamp's digits and separators fixed whatever the user's
        // locale is; the stamp is only used in per-partition file names.
        string stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss", System.Globalization.CultureInfo.InvariantCulture);
        // In single mode OutPath is a file, so only its parent folder is created; otherwise
        // OutPath is a folder that receives one file per partition.
        if (plan.Single)
        {
            string dir = Path.GetDirectoryName(WinPath.For(plan.OutPath));
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        }
        else Directory.CreateDirectory(WinPath.For(plan.OutPath));
        if (plan.Single)
        {
            work.Add((parts, plan.OutPath, Loc.Fmt("r_single_title", Loc.T("root_local_disks"), DateTime.Now.ToString("yyyy-MM-dd HH:mm"))));
        }
        else
        {
            foreach (var p in parts)
            {
                // A partition with DriveLetter "C:" and label "Data" gives a file named C_Data_
                // followed by the stamp and .html. A missing label becomes NO_NAME and a missing
                // letter becomes empty.
                string letter = (p.DriveLetter ?? "").TrimEnd(':');
                string lab = string.IsNullOrEmpty(p.PartitionLabel) ? "NO_NAME" : p.PartitionLabel;
                string file = Util.SanitizeFileName($"{letter}_{lab}_{stamp}") + ".html";
                // The title prefers "label (letter)", for example "Data (C:)"; without a label it
                // falls back to the drive letter, then the node name.
                string title = !string.IsNullOrEmpty(p.PartitionLabel) ? p.PartitionLabel + " (" + p.DriveLetter + ")" : (p.DriveLetter ?? p.Name);
                work.Add((new List<FsNode> { p }, Path.Combine(plan.OutPath, file), title));
            }
        }

        // Each file is added before it is written, so on cancellation the finished files and the
        // half-written one are removed before the exception is rethrown to the caller.
        var written = new List<string>();
        var pr = new ExportProgress { Stage = "write", Total = total };
        try
        {
            foreach (var (roots, path, title) in work)
            {
                ct.ThrowIfCancellationRequested();
                written.Add(path);
                // A thread count below 1 is raised to 1; 1 also turns off the parallel prefetch
                // inside WriteHtml.
                WriteHtml(path, roots, title, plan.HeaderCheck, plan.HeaderScope, plan.HeaderDeep, plan.LogoUri, plan.FaviconUri, plan.BrandUrl, plan.VerifyThreads < 1 ? 1 : plan.VerifyThreads, plan.IncludeCreate, pr, progress, ct);
            }
        }
        catch (OperationCanceledException)
        {
            foreach (var w in written) { try { File.Delete(w); } catch { } }
            throw;
        }
        return written;
    }

    private static void WriteHtml(string path, List<FsNode> roots, string title, bool headerCheck, int headerScope, bool headerDeep, string logoUri, string faviconUri, string brandUrl, int verifyThreads, bool includeCreate, ExportProgress pr, IProgress<ExportProgress> progress, CancellationToken ct)
    {
        // The template is split into a head with placeholders and a tail; the JSON payload is
        // streamed between them so the whole report is never held in memory.
        var (tpl, tail) = HtmlTemplate.Get();
        using var fs = new FileStream(WinPath.For(path), FileMode.Create, FileAccess.Write, FileShare.None);
        // UTF-8 is written without a byte order mark.
        using var w = new StreamWriter(fs, new UTF8Encoding(false));
        w.Write(tpl.Replace("__TITLE__", EscapeHtml(title)).Replace("__LANG__", Loc.IsZh ? "zh-Hant" : "en").Replace("__FAVICON__", FaviconTag(faviconUri)));

        var sb = new StringBuilder(1024);
        int nextId = 0;
        var nodeIds = new Dictionary<FsNode, int>();
        // These locals are captured by the closures below and are only assigned just before the
        // traversal starts, so walk must not run before that point.
        Dictionary<string, string> icons = null!, typeNames = null!;
        bool prefetch = false;
        long lastPrefetchTick = 0;
        string parallelPrefix = null;
        Action<FsNode, int, int> walk = null!;
        walk = (n, pid, depth) =>
        {
            ct.ThrowIfCancellationRequested();
            pr.Done++;
            pr.CurrentPath = n.FullPath;
            // Progress is throttled to every 200th node plus the last one; with a total of 450 it
            // reports at 200, 400 and 450.
            if (pr.Done % 200 == 0 || pr.Done == pr.Total) progress.Report(pr);
            int id = nextId++;
            nodeIds[n] = id;

            // Header verification at export time when already verified, or when the
            // export scope covers this depth (0 = everything, 1 = selection only).
            if (headerCheck && !n.IsDir)
            {
                // A cached result takes priority, including results the parallel prefetch stored
                // just before this directory's rows were written.
                var cachedHdr = SignatureStore.Cache.Get(n.FullPath);
                if (cachedHdr != null)
                {
                    n.HdrSt = (sbyte)cachedHdr.Status;
                    n.HdrReason = cachedHdr.Reason;
                    n.HdrActual = cachedHdr.Actual;
                    n.HdrBytes = cachedHdr.Head;
                }
                else if (n.HdrSt == (sbyte)HdrStatus.Unchecked && (headerScope == 0 || depth <= 1))
                {
                    var res = SignatureStore.Instance.Verify(n.FullPath, headerDeep, -1, n.IsLink);
                    n.HdrSt = (sbyte)res.Status;
                    n.HdrReason = res.Reason;
                    n.HdrActual = res.Actual;
                    n.HdrBytes = res.Head;
                }
            }
            // Folders: own glyph, no content check
            if (headerCheck && n.IsDir) n.HdrSt = (sbyte)HdrStatus.Unknown;

            string extKey = n.IsDir ? "*" : Path.GetExtension(n.Name).TrimStart('.').ToLowerInvariant();
            // Partition roots get a per-drive key, so each drive shows its own icon; all other
            // nodes share one icon per lowercase extension, with "*" for folders.
            string iconKey = n.IsPartitionRoot ? "*drv*" + n.FullPath : extKey;
            if (!icons.ContainsKey(iconKey))
            {
                var uri = n.IsPartitionRoot ? ShellIcon.GetDrivePngDataUri(n.FullPath) : ShellIcon.GetPngDataUri(iconKey);
                // A null URI is not stored, so a later node with the same key asks the shell
                // again.
                if (uri != null) icons[iconKey] = uri;
            }
            if (!typeNames.ContainsKey(extKey))
                typeNames[extKey] = n.IsDir ? ShellType.DirName : ShellType.NameForFile(n.FullPath, Path.GetExtension(n.Name));

            // Every node (file or folder) is one row.
            sb.Clear();
            // Rows are comma-separated inside the "n" array; id 0 is the first row written in this
            // file, so it gets no leading comma.
            if (id > 0) sb.Append(',');
            // Each row is a fixed 13-field positional array: name, parent id, folder flag, size,
            // modified time, type, head hex, fake reason, icon key, created time, header status,
            // reason, actual type.
            sb.Append('[');
            sb.Append(JsonStr(n.Name)); sb.Append(',');
            sb.Append(pid); sb.Append(',');
            sb.Append(n.IsDir ? 1 : 0); sb.Append(',');
            sb.Append(n.IsDir ? 0 : n.Size); sb.Append(',');
            // Times are Unix seconds, and 0 means unknown.
            long mt = n.MTime == default ? 0 : new DateTimeOffset(n.MTime).ToUnixTimeSeconds();
            sb.Append(mt); sb.Append(',');
            // For example a TypeKey of "t_image" becomes "image"; links and folders override the
            // stored key.
            string ti = n.IsLink ? "link" : n.IsDir ? "dir" : n.TypeKey.StartsWith("t_") ? n.TypeKey.Substring(2) : n.TypeKey;
            sb.Append(JsonStr(ti)); sb.Append(',');   // ti: type key without its "t_" prefix
            // hx: head bytes as hex
            string hxStr = n.HdrBytes == null || n.HdrBytes.Length == 0 ? null : Util.BytesToHex(n.HdrBytes, n.HdrBytes.Length);
            if (hxStr == null) sb.Append("null"); else sb.Append(JsonStr(hxStr)); sb.Append(',');
            string hrStr = n.HdrSt == (sbyte)HdrStatus.Fail ? n.HdrReason : null;
            if (hrStr == null) sb.Append("null"); else sb.Append(JsonStr(hrStr)); sb.Append(',');
            sb.Append(JsonStr(iconKey)); sb.Append(',');   // ic
            // Creation time is emitted only when requested; otherwise it is always 0.
            long cr = includeCreate && n.Created != default ? new DateTimeOffset(n.Created).ToUnixTimeSeconds() : 0;
            sb.Append(cr).Append(',');
            // File Header Analysis: hs
            sb.Append(headerCheck ? n.HdrSt : -1).Append(',');
            if (headerCheck && n.HdrReason != null) sb.Append(JsonStr(n.HdrReason)); else sb.Append("null"); sb.Append(',');
            // ea: detected actual file type
            if (headerCheck && n.HdrActual != null) sb.Append(JsonStr(n.HdrActual)); else sb.Append("null"); sb.Append(']');
            w.Write(sb.ToString());
        };

        // Writes a node, then its selected children; every row carries its parent's id.
        void enumerate(FsNode n, int pid, int depth)
        {
            walk(n, pid, depth);
            // Children are materialized into a list first so the prefetch can see the whole batch
            // before any child row is written.
            var enumKids = EnumerateSelectedChildren(n).ToList();
            if (prefetch) PrefetchVerify(enumKids, depth + 1, n.FullPath);
            // nodeIds[n] was set by walk just above, so every child's parent id is its directory's
            // row id.
            foreach (var c in enumKids) enumerate(c, nodeIds[n], depth + 1);
        }

        // Verifies a directory's not-yet-verified files across several threads before its
        // rows are written; only for four or more such files inside the export scope.
        void PrefetchVerify(List<FsNode> kids, int childDepth, string dirPath)
        {
            // This uses the same scope rule as walk: with scope 1, children at depth 2 or deeper
            // are skipped, for example.
            if (headerScope != 0 && childDepth > 1) return;
            List<FsNode> todo = null;
            foreach (var k in kids)
                if (!k.IsDir && k.HdrSt == (sbyte)HdrStatus.Unchecked && SignatureStore.Cache.Get(k.FullPath) == null)
                    (todo ??= new List<FsNode>()).Add(k);
            if (todo == null || todo.Count < 4) return;   // not worth a thread pool for a handful of files

            ct.ThrowIfCancellationRequested();
            // Progress for this phase is throttled by wall clock (~4/s).
            var nowT = Environment.TickCount64;
            // Progress here is gated by TickCount64 at 250 ms, because verifying a large directory
            // can take a while without advancing Done.
            if (nowT - lastPrefetchTick >= 250) { lastPrefetchTick = nowT; pr.CurrentPath = parallelPrefix + " " + dirPath; progress.Report(pr); }
            // Results only go into the shared cache; walk then copies them onto each node as it
            // writes that node's row. Cancellation surfaces as OperationCanceledException from
            // Parallel.ForEach.
            var po = new ParallelOptions { MaxDegreeOfParallelism = verifyThreads, CancellationToken = ct };
            Parallel.ForEach(todo, po, k =>
            {
                var r = SignatureStore.Instance.Verify(k.FullPath, headerDeep, k.Size, k.IsLink);
                SignatureStore.Cache.Put(k.FullPath, r);
            });
        }

        // These header keys are written before the rows; the icon and type tables follow the rows
        // because they are only filled during the walk.
        w.Write("{\"title\":"); w.Write(JsonStr(title));
        w.Write(",\"lang\":"); w.Write(JsonStr(Loc.Lang));   // report's language
        w.Write(",\"h\":"); w.Write(headerCheck ? "1" : "0");
        w.Write(",\"lg\":"); w.Write(logoUri == null ? "null" : JsonStr(logoUri));
        w.Write(",\"lu\":"); w.Write(string.IsNullOrEmpty(brandUrl) ? "null" : JsonStr(brandUrl));
        w.Write(",\"v\":"); w.Write(JsonStr(AppInfo.VersionText));
        w.Write(",\"si\":[");
        w.Write(JsonStr(AppInfo.SiteUrl));
        w.Write("]");
        w.Write(",\"s\":{");
        bool first = true;
        // Localized report strings go into the "s" object, with the first flag placing commas
        // between entries only.
        foreach (var kv in Loc.ReportStrings())
        {
            if (!first) w.Write(",");
            first = false;
            w.Write(JsonStr(kv.Key)); w.Write(":"); w.Write(JsonStr(kv.Value));
        }
        w.Write("},\"n\":[");
        icons = new Dictionary<string, string>();
        // The folder type name is seeded up front because walk only adds missing extension keys.
        typeNames = new Dictionary<string, string> { ["*"] = ShellType.DirName };   // fixed concept -> locale name, e.g. {"exe":"應用程式","*":"檔案資料夾"}
        var rootIds = new List<int>();
        // Prefetch is enabled only when header checking is on and more than one thread is allowed.
        prefetch = headerCheck && verifyThreads > 1;
        parallelPrefix = prefetch ? Loc.T("hdr_parallel") : null;
        lastPrefetchTick = 0;
        // nextId before enumerate equals the id walk assigns to that root, since the root is the
        // first node walked.
        foreach (var root in roots) { rootIds.Add(nextId); enumerate(root, -1, 0); }
        w.Write("],\"ic\":{");
        bool firstIcon = true;
        foreach (var kv in icons)
        {
            if (!firstIcon) w.Write(",");
            firstIcon = false;
            w.Write(JsonStr(kv.Key)); w.Write(":"); w.Write(JsonStr(kv.Value));
        }
        w.Write("},\"et\":{");
        bool firstType = true;
        foreach (var kv in typeNames)
        {
            if (!firstType) w.Write(",");
            firstType = false;
            w.Write(JsonStr(kv.Key)); w.Write(":"); w.Write(JsonStr(kv.Value));
        }
        w.Write("},\"r\":[");
        // "r" lists the row ids of the top-level roots in order, and those rows carry parent id
        // -1.
        for (int i = 0; i < rootIds.Count; i++) { if (i > 0) w.Write(','); w.Write(rootIds[i]); }
        w.Write("]}");
        w.Write(tail);
        // Both writer and stream are flushed so the file is complete on disk before the method
        // returns and Run records the path.
        w.Flush(); fs.Flush();
    }

    // JSON string literal for embedding in the embedded JSON payloads.
    public static string JsonStr(string s)
    {
        // s must be non-null because its length is read; the capacity adds room for the quotes and
        // a few escapes.
        var sb = new StringBuilder(s.Length + 8);
        sb.Append('"');
        foreach (char ch in s)
        {
            switch (ch)
            {
                case '"': sb.Append("\\\""); break;
                case '\\': sb.Append("\\\\"); break;
                case '\n': sb.Append("\\n"); break;
                case '\r': sb.Append("\\r"); break;
                case '\t': sb.Append("\\t"); break;
                case '\b': sb.Append("\\b"); break;
                case '\f': sb.Append("\\f"); break;
                // Line and paragraph separators are escaped so the literal stays valid when
                // embedded in script text.
                case '\u2028': sb.Append("\\u2028"); break;
                case '\u2029': sb.Append("\\u2029"); break;
                default:
                    if (ch < 0x20) sb.Append("\\u" + ((int)ch).ToString("x4"));
                    else sb.Append(ch);
                    break;
            }
        }
        sb.Append('"');
        return sb.ToString();
    }

    public static string EscapeHtml(string s)
        => s.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");

    // <link rel> for the tab icon; falls back to the default favicon, MIME type taken from the data URI.
    private static string FaviconTag(string uri)
    {
        // An empty or blank URI falls back to the default favicon, and if that is blank too no tag
        // is emitted.
        if (string.IsNullOrWhiteSpace(uri)) uri = LogoStore.DefaultFaviconDataUri;
        if (string.IsNullOrWhiteSpace(uri)) return "";
        // The MIME type is chosen by prefix; for example "data:image/png;base64,..." gives
        // image/png, and any unmatched prefix gives image/x-icon.
        string mime = uri.StartsWith("data:image/svg", StringComparison.OrdinalIgnoreCase) ? "image/svg+xml"
            : uri.StartsWith("data:image/png", StringComparison.OrdinalIgnoreCase) ? "image/png"
            : uri.StartsWith("data:image/jpeg", StringComparison.OrdinalIgnoreCase) || uri.StartsWith("data:image/jpg", StringComparison.OrdinalIgnoreCase) ? "image/jpeg"
            : uri.StartsWith("data:image/gif", StringComparison.OrdinalIgnoreCase) ? "image/gif"
            : uri.StartsWith("data:image/webp", StringComparison.OrdinalIgnoreCase) ? "image/webp"
            : "image/x-icon";
        // Escape the attribute value too, since an uploaded data URI is untrusted text.
        string esc = uri.Replace("&", "&amp;").Replace("\"", "&quot;").Replace("'", "&#39;");
        return $"<link rel=\"icon\" type=\"{mime}\" href=\"{esc}\">";
    }

}
