/*
 * Holds the shared selection totals of files, folders and bytes, and the root of the node tree.
 * Totals change incrementally: each node remembers what it last contributed, and ApplyChangeFrom
 * recomputes a node and its ancestors, adding only the differences. Unexpanded fully ticked
 * folders are sized by background scans whose results are posted back through the dispatcher, and
 * each recompute raises SelectionChanged the same way. RebuildRoot fills the root with one node
 * per ready fixed or removable drive.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace DiskReport
{
    // 單一、全域共享的選取狀態與統計（檔案數／資料夾數／位元組）。
    // 目錄結構與已勾節點活在樹上（FsNode.ChildNodes）；這裡只做增量的總計。
    public sealed class Store
    {
        public static Store Instance { get; } = new();
        // 樹根（底下為各磁碟槽，見 RebuildRoot）。
        public FsNode RootNode { get; } = new(null, "", "", true, 0, default);

        public long TotalFiles, TotalDirs, TotalBytes;      // Interlocked（背景掃描會累加）
        public int PendingScans;                             // 還有幾個後台掃描沒做完
        /// <summary>
        /// Also true when totals are all zero but some drive node still shows Partial or Full.
        /// </summary>
        public bool AnySelection => TotalFiles != 0 || TotalDirs != 0 || TotalBytes != 0 || HasAnySelectedRoot();
        public event EventHandler? SelectionChanged;

        private bool HasAnySelectedRoot()
        {
            foreach (var c in RootNode.ChildNodes) if (c.State != TriState.None) return true;
            return false;
        }

        // 增量更新：只重算變動節點及其祖先的貢獻。

        // 回傳「n 對總計的貢獻」：自己是檔案→算自己；目錄→子樹下所有檔案的聚合。
        private void Contribution(FsNode n, out long files, out long dirs, out long bytes)
        {
            files = 0; dirs = 0; bytes = 0;
            // A ticked file adds one file and its Size; an unticked one adds nothing.
            if (!n.IsDir) { if (n.Checked) { files = 1; bytes = n.Size; } return; }     // 檔案只能有 Full/None（綠/灰）
            // 未展開的完整資料夾 → 靠 ScheduleScan 已記下的聚合值
            if (n.AllSubtree && !n.Materialized)
            {
                // Example: an unscanned full folder counts as 1 folder; after a scan finds 10
                // files in 3 subfolders totalling 500 bytes, it counts 10 files, 4 folders and 500
                // bytes.
                dirs = 1;                                     // 資料夾本身算 1
                if (n.AggKnown) { files = n.AggFiles; dirs += n.AggDirs; bytes = n.AggBytes;
                }
                return;
            }
            // 已實例化 / 直接打勾 → 合計狀態非 None 的子項。
            bool hit = false;
            // Sums the children's stored Con values instead of recomputing them, so a child's
            // contribution must be current before its parent is processed; the bottom-up walk in
            // ApplyChangeFrom gives that order along the changed path.
            if (n.Materialized) foreach (var c in n.ChildNodes)
                if (c.State != TriState.None) { hit = true; files += c.ConFiles; dirs += c.ConDirs; bytes += c.ConBytes; }
            // Example: with one selected child file, dirs is 0 and becomes 1; if the children
            // already added 3 folders it stays 3, and the folder itself adds nothing extra.
            if ((n.Checked || n.AllSubtree) | hit) dirs = Math.Max(dirs, 1);     // 「目錄本體 1」= 勾的/完整的/子項命中
        }

        // 公開入口（由 FsNode.SetChecked 呼叫）：只修正從 n 往上的祖先節點
        internal void ApplyChangeFrom(FsNode n)
        {
            // The walk stops at the node whose Parent is null, so RootNode itself never holds a
            // contribution.
            for (var a = n; a != null && a.Parent != null; a = a.Parent)   // 含 n 本身 + 往上
            {
                Contribution(a, out var fn, out var dn, out var bn);
                Interlocked.Add(ref TotalFiles, fn - a.ConFiles);
                Interlocked.Add(ref TotalDirs, dn - a.ConDirs);
                Interlocked.Add(ref TotalBytes, bn - a.ConBytes);
                a.ConFiles = fn; a.ConDirs = dn; a.ConBytes = bn;
            }
            RaiseSelection();
        }

        private void RaiseSelection() => Application.Current?.Dispatcher.BeginInvoke(() => SelectionChanged?.Invoke(this, EventArgs.Empty));

        // 後台掃描未展開資料夾的子樹，完成後在 UI 執行緒寫回聚合值並重算。
        internal void ScheduleScan(FsNode n)
        {
            // Bumping the generation first means any scan still running for this node finds its
            // captured value stale and discards its result.
            int g = ++n.ScanGen;                                    // 取消舊掃描：只有最新一次會回報
                Interlocked.Increment(ref PendingScans);
            RaiseSelection();
            _ = Task.Run(() =>
            {
                long files = 0, dirs = 0, bytes = 0;
                // Depth-first walk with an explicit stack; every folder is counted but reparse
                // points are not entered, and a folder that throws keeps whatever was counted
                // before the failure.
                var stk = new Stack<string>(); stk.Push(n.FullPath);
                while (stk.Count > 0)
                {
                    var d = stk.Pop();
                    try {
                        var dir = new DirectoryInfo(d);
                        foreach (var e in dir.EnumerateFileSystemInfos())
                        {
                            if ((e.Attributes & FileAttributes.Directory) != 0)
                            {
                                dirs++;
                                if ((e.Attributes & FileAttributes.ReparsePoint) == 0) stk.Push(e.FullName);   // link 不往內走
                            }
                            else { files++; try { if (e is FileInfo fi) bytes += fi.Length; } catch { } }
                        }
                    }
                    catch { /* 無權限：跳過 */ }
                }
                var app = Application.Current;
                // With an application present, Record runs on the dispatcher thread; without one
                // it runs right here on the worker.
                if (app != null) app.Dispatcher.BeginInvoke(() => Record());
                else Record();
                return;
                void Record()
                {
                    // Decremented before the checks below, so superseded or detached scans still
                    // leave the pending count.
                    Interlocked.Decrement(ref PendingScans);
                    if (g != n.ScanGen) return;                                  // 已被新掃描取代
                    if (!Attached(n)) return;                                    // 節點已不在樹上，丟棄
                    n.AggFiles = files; n.AggDirs = dirs; n.AggBytes = bytes; n.AggKnown = true;
                    ApplyChangeFrom(n);
                }
            });
        }
        /// <summary>
        /// True only if following Parent links reaches the shared RootNode instance.
        /// </summary>
        internal static bool Attached(FsNode n)
        {
            for (var a = n; a != null; a = a.Parent) if (a == Instance.RootNode) return true;
            return false;
        }

        // 就地展開節點（UI 執行緒），成功後重算統計。
        internal void BeginMaterialize(FsNode n)
        {
            // Runs synchronously on the caller; totals are recomputed only when loading succeeded.
            n.DoMaterialize();
            if (n.Materialized) ApplyChangeFrom(n);
        }

        // 載入目錄時發生的錯誤。
        public event Action<string, Exception>? LoadErrors;
        internal void ReportLoadError(string path, Exception ex) => LoadErrors?.Invoke(path, ex);
        /// <summary>
        /// Drops every loaded subtree, zeroes the totals directly and lists the drives again; a
        /// drive whose readiness or type check throws is skipped.
        /// </summary>
        public void RebuildRoot()
        {
            RootNode.ForgetChildren();
            RootNode.ChildNodes = new();
            RootNode.Materialized = false;
            RootNode.Name = Loc.T("root_local_disks");
            // The new drive nodes start unticked with zero contributions, which matches the zeroed
            // totals.
            TotalFiles = TotalDirs = TotalBytes = 0;
            foreach (var di in DriveInfo.GetDrives())
            {
                try
                {
                    if (!di.IsReady) continue;
                    if (di.DriveType is not (DriveType.Fixed or DriveType.Removable)) continue;
                }
                catch { continue; }
                string letter = SafeGet(() => di.VolumeLabel);
                string dl = di.RootDirectory.FullName;
                // A label read that throws gives an empty label, and the row then shows only the
                // drive name without its trailing backslash; with a label it shows the label
                // followed by that name in parentheses.
                string sub = string.IsNullOrEmpty(letter) ? di.Name.TrimEnd('\\') : $"{letter} ({di.Name.TrimEnd('\\')})";
                var node = new FsNode(RootNode, sub, dl, true, 0, default)
                {
                    IsPartitionRoot = true,
                    PartitionLabel = letter,
                    DriveLetter = di.Name.TrimEnd('\\', ':') + ":",
                };
                // A placeholder child makes each drive expandable before its contents are read.
                node.DirChildrenView.Add(FsNode.Dummy);
                RootNode.ChildNodes.Add(node);
            }
            RootNode.DirChildrenView.Clear();
            foreach (var s in RootNode.ChildNodes) RootNode.DirChildrenView.Add(s);
            // Set last, so the root counts as loaded only once the drive list and view are filled.
            RootNode.Materialized = true;
            RaiseSelection();
        }
        private static string SafeGet(Func<string> f) { try { return f(); } catch { return ""; } }
    }
}
