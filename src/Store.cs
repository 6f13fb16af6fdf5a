/*
 * Holds the single tree root and the running selection totals for the whole app. FsNode calls
 * ApplyChangeFrom after a tick or a successful expansion; it walks from the changed node toward
 * the root, recomputing each node's contribution and adding the difference from its cached Con
 * values into the totals. Ticked unexpanded folders are sized by ScheduleScan on a worker thread,
 * whose results are applied through the UI dispatcher and fed back through ApplyChangeFrom.
 * SelectionChanged is posted to the dispatcher, and RebuildRoot resets the tree to the ready fixed
 * and removable drives.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace DiskReport
{
    public sealed class Store
    {
        public static Store Instance { get; } = new();
        /// <summary>
        /// Parentless root with an empty path; ApplyChangeFrom stops beneath it, and Attached uses
        /// it to tell whether a node is still in the tree.
        /// </summary>
        public FsNode RootNode { get; } = new(null, "", "", true, 0, default);

        /// <summary>
        /// Changed with Interlocked adds and reset to zero by RebuildRoot.
        /// </summary>
        public long TotalFiles, TotalDirs, TotalBytes;
        /// <summary>背景整體報表 aggregate 等候中的數量。</summary>
        public int PendingScans;
        /// <summary>
        /// Falls back to the drive nodes' tick state, so a selection still reads as present while
        /// all three totals are zero.
        /// </summary>
        public bool AnySelection => TotalFiles != 0 || TotalDirs != 0 || TotalBytes != 0 || HasAnySelectedRoot();
        public event EventHandler? SelectionChanged;
        private bool HasAnySelectedRoot() { foreach (FsNode c in RootNode.ChildNodes) if (c.State != TriState.None) return true; return false; }

        /// <summary>
        /// Computes what one node adds to the totals. A ticked file gives one file and its size. A
        /// fully ticked unexpanded folder gives itself plus its scan, so AggFiles 5, AggDirs 2,
        /// AggBytes 100 give (5, 3, 100), or (0, 1, 0) before the scan is known.
        /// </summary>
        private void Contribution(FsNode n, out long files, out long dirs, out long bytes)
        {
            files = 0; dirs = 0; bytes = 0;
            if (!n.IsDir)
            {   // 檔案
                if (n.Checked) { files = 1; bytes = n.Size; }
                return;
            }
            // 整個子樹被勾取且未展開 → 1 個資料夾 + 已知的 aggregate
            if (n.AllSubtree && !n.Materialized)
            {
                dirs = 1;
                if (n.AggKnown) { files = n.AggFiles; dirs += n.AggDirs; bytes = n.AggBytes; }
                return;
            }
            bool anyTicked = false;
            // An expanded folder sums the cached contributions of children with any tick, then
            // counts at least one folder if it or anything under it is ticked: two ticked files of
            // 10 and 20 bytes give (2, 1, 30).
            if (n.Materialized) foreach (FsNode ch in n.ChildNodes) if (ch.State != TriState.None) { anyTicked = true; files += ch.ConFiles; dirs += ch.ConDirs; bytes += ch.ConBytes; }
            if (n.Checked || n.AllSubtree || anyTicked) dirs = Math.Max(dirs, 1);
        }

        internal void ApplyChangeFrom(FsNode n)
        {
            // Walks bottom-up so each child's Con values are refreshed before its parent sums
            // them; each level adds its change, so ConBytes going from 30 to 50 adds 20 to
            // TotalBytes, and the root itself is never visited.
            for (FsNode? x = n; x != null && x.Parent != null; x = x.Parent)
            {
                Contribution(x, out long f, out long d, out long b);
                Interlocked.Add(ref TotalFiles, f - x.ConFiles);
                Interlocked.Add(ref TotalDirs, d - x.ConDirs);
                Interlocked.Add(ref TotalBytes, b - x.ConBytes);
                x.ConFiles = f; x.ConDirs = d; x.ConBytes = b;
            }
            RaiseSelection();
        }
        private void RaiseSelection()
            => Application.Current?.Dispatcher.BeginInvoke(()
                => SelectionChanged?.Invoke(this, EventArgs.Empty));

        // ── 整體報表：background 計算 aggregate ─────────────
        internal void ScheduleScan(FsNode n)
        {
            // The generation is taken before the worker starts, so an older scan still running for
            // the same node is ignored when it finishes.
            int gen = ++n.ScanGen;
            // Counted up here and down in Apply, even for results that are thrown away, so
            // PendingScans returns to zero once every scan has ended.
            Interlocked.Increment(ref PendingScans);
            RaiseSelection();
            _ = Task.Run(() =>
            {
                long files = 0, dirs = 0, bytes = 0;
                // An explicit stack instead of recursion keeps deep folder trees off the call
                // stack.
                var stack = new Stack<string>();
                stack.Push(n.FullPath);
                while (stack.Count > 0)
                {
                    string dir = stack.Pop();
                    // An unreadable directory ends its own enumeration and is skipped silently, so
                    // the figures cover only what could be read.
                    try
                    {
                        var di = new DirectoryInfo(WinPath.For(dir));
                        foreach (FileSystemInfo e in di.EnumerateFileSystemInfos())
                        {
                            bool rp = (e.Attributes & FileAttributes.ReparsePoint) != 0;
                            if ((e.Attributes & FileAttributes.Directory) != 0)
                            {
                                dirs++;
                                if (!rp) stack.Push(e.FullName);   // link 不往內走
                            }
                            else
                            {
                                files++;
                                try { if (e is FileInfo fi) bytes += fi.Length; } catch { }
                            }
                        }
                    }
                    catch { }
                }
                var app = Application.Current;
                // Runs on the dispatcher when an Application exists, so the node's fields are
                // written on the UI thread.
                void Apply()
                {
                    Interlocked.Decrement(ref PendingScans);
                    if (gen != n.ScanGen) return;                       // 已有較新的掃描
                    if (!Attached(n)) return;                           // 已脫離樹（如重新整理）
                    // Setting AggKnown switches Contribution to the scanned figures;
                    // ApplyChangeFrom then pushes them up the ancestor path.
                    n.AggFiles = files; n.AggDirs = dirs; n.AggBytes = bytes; n.AggKnown = true;
                    ApplyChangeFrom(n);
                }
                if (app != null) app.Dispatcher.BeginInvoke(Apply); else Apply();
            });
        }

        /// <summary>
        /// Walks parents until RootNode is reached; a chain that ends anywhere else means the node
        /// is not in the current tree.
        /// </summary>
        internal static bool Attached(FsNode n) { for (FsNode? x = n; x != null; x = x.Parent) if (ReferenceEquals(x, Instance.RootNode)) return true; return false; }

        // ── Materialize ────────────
        internal void BeginMaterialize(FsNode n)
        {
            // Lists the folder synchronously on the caller's thread; totals are recomputed only on
            // success, because Contribution then switches from the folder's scan figures to
            // summing its children.
            n.DoMaterialize();
            if (n.Materialized) ApplyChangeFrom(n);
        }

        // ── 錯誤回饋 ────────────
        public event Action<string, Exception>? LoadErrors;
        internal void ReportLoadError(string path, Exception ex) => LoadErrors?.Invoke(path, ex);

        // ── 根節點 ───────────────────────
        public void RebuildRoot()
        {
            RootNode.ForgetChildren();
            // Clearing again here also covers a root that was never expanded, where ForgetChildren
            // returns without touching anything.
            RootNode.ChildNodes = new(); RootNode.Materialized = false;
            RootNode.Name = Loc.T("root_local_disks");
            TotalFiles = TotalDirs = TotalBytes = 0;

            foreach (DriveInfo d in DriveInfo.GetDrives())
            {
                // Drives that are not ready, are neither fixed nor removable, or throw while being
                // queried are skipped.
                try { if (!d.IsReady) continue; if (d.DriveType is not (DriveType.Fixed or DriveType.Removable)) continue; }
                catch { continue; }

                string vol = SafeGet(() => d.VolumeLabel);
                string root = d.RootDirectory.FullName;
                // Drive D:\ labelled Data shows as Data (D:), and an unlabelled one as D:;
                // DriveLetter becomes D: either way.
                string display = string.IsNullOrEmpty(vol) ? d.Name.TrimEnd('\\') : vol + " (" + d.Name.TrimEnd('\\') + ")";
                var node = new FsNode(RootNode, display, root, true, 0, default) { IsPartitionRoot = true,
                    PartitionLabel = vol, DriveLetter = d.Name.TrimEnd('\\', ':') + ":" };
                node.DirChildrenView.Add(FsNode.Dummy);
                RootNode.ChildNodes.Add(node);
            }
            RootNode.DirChildrenView.Clear();
            foreach (FsNode c in RootNode.ChildNodes) RootNode.DirChildrenView.Add(c);
            // Marked expanded so Materialize never tries to list the root's empty path.
            RootNode.Materialized = true;
            RaiseSelection();
        }

        /// <summary>
        /// Returns an empty string when the getter throws.
        /// </summary>
        private static string SafeGet(Func<string> f) { try { return f(); } catch { return ""; } }
    }
}
