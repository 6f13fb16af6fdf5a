/*
 * Models one drive, folder or file as a bindable node whose children are read from disk only on
 * demand, and keeps tick state consistent up and down the tree. Ticking goes through SetChecked,
 * which cascades silently into expanded children, asks Store.Instance to update the running totals
 * along the ancestor path, then rederives ancestors' AllSubtree flags. Expansion goes through
 * Store.BeginMaterialize back into DoMaterialize, which builds child nodes, gives subfolders the
 * shared Dummy placeholder and fills a sorted, folder-only tree view. Ticked unexpanded folders
 * get their sizes from Store background scans written into the Agg fields. Header-check values
 * come from the node's own fields or from a signature cache lookup.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace DiskReport
{
    public sealed class FsNode : INotifyPropertyChanged
    {
        /// <summary>
        /// Shared placeholder put into the tree view of every folder not yet expanded, so the tree
        /// can offer an expander before children are read; the same instance sits in many
        /// collections at once.
        /// </summary>
        public static readonly FsNode Dummy = new FsNode(null, "…", "\rummy", true, 0, default) { IsDummy = true };

        // 報表與檢查專用欄位（internal）：
        internal DateTime Created;
        /// <summary>真實類型與可疑原因（如「exe 偽裝為 txt」）；(暫空白＝正常)。</summary>
        internal string? HdrReason;
        /// <summary>實際類型標籤（如「ZIP／Office 文件」）。</summary>
        internal string? HdrActual;
        /// <summary>檔頭 bytes（報表十六進位檢視用）。</summary>
        internal byte[]? HdrBytes;

        /// <summary>
        /// Filled lazily by LinkReachable and never reset, so a link's target is probed on disk at
        /// most once per node.
        /// </summary>
        private bool?   _linkReachable;
        // 整體報表（資料夾被勾取）的 aggregate 快取與 generation 控制：
        internal bool AggKnown;
        /// <summary>
        /// Figures from a background scan of an unexpanded folder, valid only once AggKnown is
        /// true; they count everything below the folder but not the folder itself.
        /// </summary>
        internal long AggFiles, AggDirs, AggBytes;
        /// <summary>
        /// Bumped by each ScheduleScan; a finished scan whose generation no longer matches is
        /// dropped, so only the latest scan's result lands.
        /// </summary>
        internal int  ScanGen;
        // 對 parent 的貢獻快取：
        internal long ConFiles, ConDirs, ConBytes;

        public FsNode? Parent { get; }
        public string FullPath { get; }
        public string Name { get; internal set; }
        public bool IsDir { get; }
        public long  Size  { get; }
        public DateTime MTime { get; }

        public bool Checked { get; internal set; }
        public bool AllSubtree { get; internal set; }
        public bool Materialized { get; internal set; }
        public bool ChildrenFailed { get; private set; }
        public bool IsLink { get; internal set; }          // reparse point / symlink（不往內走）
        /// <summary>
        /// Non-links always report true; for links, existence of the target is checked once through
        /// IoPath, and any exception counts as unreachable.
        /// </summary>
        public bool LinkReachable
        {
            get
            {
                if (!IsLink) return true;
                if (_linkReachable is null)
                    try { _linkReachable = IsDir ? Directory.Exists(IoPath) : File.Exists(IoPath); }
                    catch { _linkReachable = false; }
                return _linkReachable.Value;
            }
        }
        public bool IsDummy { get; private set; }

        /// <summary>此節點的類型描述。</summary>
        public string TypeName
            => IsLink ? (LinkReachable ? Loc.T("t_link") : Loc.T("t_link_broken"))
             : (IsDir ? ShellType.DirName : ShellType.NameForFile(FullPath, Path.GetExtension(Name)));
        /// <summary>
        /// Drive roots get a drive image, folders the shared folder image, and files an image
        /// chosen by extension alone.
        /// </summary>
        public ImageSource? Icon
            => IsPartitionRoot ? ShellIcon.GetDriveImage(FullPath)
             : IsDir ? ShellIcon.FolderImage
             : ShellIcon.GetFileImage(Path.GetExtension(Name));

        /// <summary>磁碟分割根節點（如 C:\、D:\）。</summary>
        public bool IsPartitionRoot { get; internal set; }
        public string? PartitionLabel { get; internal set; }     // e.g. "本機磁碟"
        public string? DriveLetter { get; internal set; }        // e.g. "C:"
        public string? DiskLabel { get; internal set; }


        // ── 檔頭檢查結果（報表／面板共用）
        internal sbyte HdrSt = -1;                 // -1 = 尚未檢查
        /// <summary>
        /// A status stored on the node wins; otherwise files fall back to a lookup in
        /// SignatureStore.Cache by full path, and folders or cache misses yield -1 with no details.
        /// </summary>
        private (sbyte St, string? Reason, string? Actual, byte[]? Head) HdrResolved()
        {
            if (HdrSt != -1) return (HdrSt, HdrReason, HdrActual, HdrBytes);
            if (!IsDir) { var r = SignatureStore.Cache.Get(FullPath); if (r != null) return ((sbyte)r.Status, r.Reason, r.Actual, r.Head); }
            return (-1, null, null, null);
        }
        /// <summary>檔頭檢查代碼（-1 未檢查；0 不符；1 通過；2 未知；3 錯誤）。</summary>
        public int HdrCode => HdrResolved().St;
        /// <summary>
        /// Any code outside 0 to 3, including -1, falls through to the not-checked text; HdrBrush
        /// uses the same mapping.
        /// </summary>
        public string HdrText => HdrResolved().St switch { 1 => Loc.T("hdr_pass"), 0 => Loc.T("hdr_fail"), 2 => Loc.T("hdr_unknown"), 3 => Loc.T("hdr_err"), _ => Loc.T("hdr_none") };
        public Brush HdrBrush => HdrResolved().St switch { 1 => Brushes.ForestGreen, 0 => Brushes.Firebrick, 2 => Brushes.Gray, 3 => Brushes.DarkOrange, _ => Brushes.LightSteelBlue };
        public Visibility HdrVisible => HdrResolved().St == -1 ? Visibility.Collapsed : Visibility.Visible;
        public Visibility HdrOkVisible   => HdrResolved().St == 1 ? Visibility.Visible : Visibility.Collapsed;
        public Visibility HdrBadVisible  => HdrResolved().St == 0 ? Visibility.Visible : Visibility.Collapsed;
        public Visibility HdrWarnVisible => HdrResolved().St == 3 ? Visibility.Visible : Visibility.Collapsed;
        public string HdrTip
        {
            get
            {
                // Resolved once so status, reason and actual type come from one lookup; a failed
                // check with reason R and actual type A reads as the fail text, then " — R", then
                // the actual-type label and A in full-width brackets.
                var d = HdrResolved();
                return HdrText + (d.Reason != null ? $" — {d.Reason}" : "")
                    + (d.Actual != null ? $"（{Loc.T("hdr_actual")} {d.Actual}）" : "");
            }
        }
        /// <summary>通知檔頭檢查相關屬性變更。</summary>
        public void NotifyHeader()
        {
            // Every header property is computed, so nothing changes on its own; when no one
            // subscribes, the loop is skipped altogether.
            if (PropertyChanged is null) return;
            foreach (var p in new[] { nameof(HdrCode), nameof(HdrText), nameof(HdrBrush), nameof(HdrTip), nameof(HdrVisible), nameof(HdrOkVisible), nameof(HdrBadVisible), nameof(HdrWarnVisible) })
                PropertyChanged(this, new PropertyChangedEventArgs(p));
        }

        public string TypeKey { get; internal set; }            // 類型鍵

        public List<FsNode> ChildNodes { get; internal set; } = new();
        public ObservableCollection<FsNode> DirChildrenView { get; } = new(); // 樹狀檢視用

        public FsNode(FsNode? parent, string name, string fullPath, bool isDir, long size, DateTime mtime)
        {
            Name = name; FullPath = fullPath; IsDir = isDir;
            // Folders always store size zero whatever is passed; their sizes come from scans and
            // child contributions instead.
            Size = isDir ? 0 : size; MTime = mtime;
            TypeKey = isDir ? "t_dir" : Loc.TypeKeyForExt(Path.GetExtension(name));
            Parent = parent;
        }

        // ── 選取狀態 ───────────────────────────────────────
        public TriState State
        {
            get
            {
                // Files are Full or None by Checked alone. A folder is Full only when ticked with
                // AllSubtree set, None when unticked with nothing selected below, and Partial
                // otherwise, for example a ticked link folder whose AllSubtree is false.
                if (!IsDir) return Checked ? TriState.Full : TriState.None;
                if (Checked && AllSubtree) return TriState.Full;
                if (!Checked && !HasSelectedDescendant()) return TriState.None;
                return TriState.Partial;
            }
        }
        private bool HasSelectedDescendant()
        {
            // An unexpanded folder has no child nodes to inspect, so its own AllSubtree flag
            // stands in for the subtree; an expanded one asks each child's State, which recurses
            // through expanded levels.
            if (!Materialized) return AllSubtree;
            return ChildNodes.Any(c => c.State != TriState.None);
        }
        // An unexpanded folder has no child nodes, so its own tick stands in for its subtree.
        private bool SubtreeFullySelected => !IsDir || !Materialized ? Checked : ChildNodes.All(c => c.SubtreeFullySelected);  // O(子項)

        public bool IsRowChecked => State == TriState.Full;
        public void SetChecked(bool value)
        {
            if (!IsDir)
            {
                if (value == Checked) return;
                Checked = value;
            }
            else
            {
                // A folder counts as unchanged only when both flags already equal the value;
                // ticking or unticking sets Checked and AllSubtree together.
                if (value == Checked && value == AllSubtree) return;
                Checked = value; AllSubtree = value;
                // 資料夾被勾取且未展開 → 背景計算 aggregate。
                if (value && !Materialized && !AggKnown) Store.Instance.ScheduleScan(this);
            }
            // Order matters: descendants are updated silently first, then the totals are
            // recomputed once from this node upward, then each ancestor's AllSubtree is rederived
            // from its children and repainted.
            NotifyVisual();
            ApplyToChildren(value);
            Store.Instance.ApplyChangeFrom(this);
            for (var p = Parent; p is { IsDir: true }; p = p.Parent)
            {
                // Only expanded ancestors are rederived; an ancestor becomes AllSubtree only when
                // every child subtree is fully selected, and its Checked flag is left as it was.
                if (p.Materialized) p.AllSubtree = p.ChildNodes.All(c => c.SubtreeFullySelected);
                p.NotifyVisual();
            }
            Parent?.NotifyVisual();
        }
        private void ApplyToChildren(bool value)
        {
            if (!IsDir || !Materialized) return;
            foreach (FsNode c in ChildNodes) c.SetCheckedSilent(value);
        }
        /// <summary>
        /// Recursive cascade used by SetChecked: it sets flags and repaints but never touches
        /// totals or ancestors, leaving that single pass to the caller; unexpanded folders being
        /// ticked also get a background scan.
        /// </summary>
        private void SetCheckedSilent(bool value)
        {
            Checked = value;
            if (IsDir)
            {
                AllSubtree = value;
                if (Materialized) foreach (FsNode c in ChildNodes) c.SetCheckedSilent(value);
                if (value && !Materialized && !AggKnown) Store.Instance.ScheduleScan(this);   // 整體報表
            }
            NotifyVisual();
        }
        public void NotifyVisual()
        {
            PropertyChanged?.Invoke(this, new(nameof(State)));
            PropertyChanged?.Invoke(this, new(nameof(IsRowChecked)));
            PropertyChanged?.Invoke(this, new(nameof(Name)));
        }

        // ── 展開子項目 ─────────────
        public void Materialize()
        {
            // A folder whose listing failed stays blocked, since ChildrenFailed is set in
            // DoMaterialize and never cleared, not even by ForgetChildren.
            if (!IsDir || Materialized || ChildrenFailed) return;
            Store.Instance.BeginMaterialize(this);
        }

        internal void DoMaterialize()
        {
            try
            {
                List<FsNode> children = new();
                var dinfo = new DirectoryInfo(WinPath.For(FullPath));
                try { dinfo.GetDirectories(); } catch { }
                FileSystemInfo[] es;
                // A failure to list the folder is reported through Store and marks the node
                // failed, leaving Materialized false so BeginMaterialize skips recomputing totals.
                try { es = dinfo.GetFileSystemInfos(); }
                catch (Exception ex) { Store.Instance.ReportLoadError(FullPath, ex); ChildrenFailed = true; return; }

                foreach (FileSystemInfo e in es)
                {
                    bool dir = (e.Attributes & FileAttributes.Directory) != 0;
                    bool rp = (e.Attributes & FileAttributes.ReparsePoint) != 0;
                    // Directory children get size 0 and files their length; an unreadable length
                    // or time falls back to 0 or the default date instead of aborting the listing.
                    FsNode ch = new(this, e.Name, JoinPath(FullPath, e.Name), dir, dir ? 0 : SafeLength(e), SafeMTime(e));
                    ch.IsLink = rp;                                   // 不往內走 link
                    // Links are never expanded; under a fully ticked parent a link is ticked, and
                    // the next line sets its AllSubtree to dir && !rp, which is false for links.
                    if (rp) { ch.TypeKey = "t_link"; if (AllSubtree) { ch.Checked = true; ch.AllSubtree = false; } }
                    try { ch.Created = e.CreationTime; } catch { }
                    // Children of a fully ticked folder inherit the tick; non-link subfolders also
                    // inherit the whole-subtree flag and get their own scan, so their sizes can be
                    // counted before they are expanded.
                    if (AllSubtree) { ch.Checked = true; ch.AllSubtree = dir && !rp; if (dir && !rp && !ch.AggKnown) Store.Instance.ScheduleScan(ch); }
                    // Each subfolder starts with the shared placeholder so it shows as expandable.
                    if (dir) ViewAdd(ch.DirChildrenView, Dummy);
                    children.Add(ch);
                }
                // ChildNodes keeps files and folders in listing order, while the tree view gets
                // only folders, sorted by name case-insensitively in the current culture.
                ChildNodes = children;
                foreach (FsNode sub in children.Where(x => x.IsDir).OrderBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase))
                    ViewAdd(DirChildrenView, sub);
                // Set only after the view is filled, so an exception above leaves the node
                // unexpanded and marked failed.
                Materialized = true;
            }
            catch (Exception ex) { Store.Instance.ReportLoadError(FullPath, ex); ChildrenFailed = true; }
        }

        private static void ViewAdd(ObservableCollection<FsNode> view, FsNode item)
        {
            var d = Application.Current?.Dispatcher;
            // Collections bound to WPF must change on the dispatcher's thread, so calls from a
            // worker thread block on Invoke; on the UI thread, or with no Application, the add is
            // direct.
            if (d != null && !d.CheckAccess()) d.Invoke(() => view.Add(item));
            else view.Add(item);
        }
        /// <summary>
        /// Folders and failed reads give length 0.
        /// </summary>
        private static long SafeLength(FileSystemInfo e) { try { return e is FileInfo fi ? fi.Length : 0; } catch { return 0; } }
        private static DateTime SafeMTime(FileSystemInfo e) { try { return e.LastWriteTime; } catch { return default; } }
        /// <summary>
        /// Adds a backslash only when the parent does not already end in a separator: C:\ with x
        /// gives C:\x, C:\a with x gives C:\a\x, and an empty parent gives just the name.
        /// </summary>
        internal static string JoinPath(string parent, string name)
            => parent.Length > 0 && parent[^1] is not ('\\' or '/') ? parent + "\\" + name : parent + name;

        // ── WinPath — 給 Win32 IO 安全路徑 ──────────────
        internal string IoPath => _ioPath ?? (_ioPath = WinPath.For(FullPath));
        /// <summary>
        /// Backing cache for IoPath, computed from FullPath on first use; FullPath never changes,
        /// so it never needs resetting.
        /// </summary>
        private string? _ioPath;

        public void ForgetChildren()
        {
            if (!Materialized) return;
            // Clears depth-first so every expanded descendant also drops its lists and reverts to
            // unexpanded, with the placeholder back as its expander, forcing the next Materialize
            // to read the disk again.
            foreach (FsNode c in ChildNodes) c.ForgetChildren();
            DirChildrenView.Clear(); ViewAdd(DirChildrenView, Dummy); ChildNodes = new(); Materialized = false;
        }

        public event PropertyChangedEventHandler? PropertyChanged;
    }
}
