/*
 * Models one file or folder row in a lazily loaded tree and keeps its explorer-style selection.
 * Selection is stored as two flags per node, Checked and AllSubtree, and the displayed TriState is
 * derived from them plus any loaded children. SetChecked pushes a value down to loaded descendants
 * without touching totals, then has Store recompute contributions from the node upward, then
 * refreshes the ancestors' AllSubtree. Children load only through Materialize, which hands off to
 * Store.BeginMaterialize and so to DoMaterialize; ForgetChildren drops them again. All
 * header-check properties read one resolved tuple, taken from the node's own result or from the
 * signature cache.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows.Media;

namespace DiskReport
{
    // ---- 核取狀態模型（檔案總管式：父層核取 = 勾掉底下全部）----
    // 每節點一個 Checked（自己有沒有選）；資料夾用 AllSubtree 把整棵
    // 子樹一起記起來（即便從未展開）。
    // 亮燈狀態由結構推導：Full/None/Partial（見 State）。
    public enum TriState { None, Partial, Full }

    // 列一行；TreeView 與清單模式都用它（IsDir 區分）。
    public sealed class FsNode : System.ComponentModel.INotifyPropertyChanged
    {
        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
        internal System.DateTime Created;        // 建立時間（檔案/資料夾）
        // 檔頭抽驗結果。
        internal string? HdrReason;              // 為什麼不是已知類型（人話）
        internal string? HdrActual;              // 實際偵測為何（人話）
        internal byte[]? HdrBytes;               // 檔頭前綴 hex（≤16B）
        // 子樹聚合（背景掃描結果，見 Store.ScheduleScan）。
        internal bool AggKnown;
        internal long AggFiles;
        internal long AggDirs;
        internal long AggBytes;
        /// <summary>
        /// Raised by each ScheduleScan before the scan starts; a finished scan writes back only if
        /// its captured value still matches, so an older scan that ends late is dropped.
        /// </summary>
        internal int ScanGen;                    // 掃描世代：只收最新一次的結果
        // 此節點目前計入 Store 總計的貢獻。
        internal long ConFiles;
        internal long ConDirs;
        internal long ConBytes;
        public string FullPath { get; }
        public bool IsDir { get; }
        public long Size { get; }
        public DateTime MTime { get; }
        // 檔頭檢查結果文字（依 HdrResolved 的結果碼）。
        public string HdrText {
            get {
                var s = HdrResolved();
                // Codes 1, 0, 2 and 3 map to pass, fail, unknown and check error; -1 or any other
                // value falls to the "none" text.
                switch (s.St) { case 1: return Loc.T("hdr_pass"); case 0: return Loc.T("hdr_fail"); case 2: return Loc.T("hdr_unknown"); case 3: return Loc.T("hdr_err"); default: return Loc.T("hdr_none"); }
            }
        }
        public System.Windows.Media.Brush HdrBrush => HdrResolved().St switch
        { 1 => System.Windows.Media.Brushes.ForestGreen, 0 => System.Windows.Media.Brushes.Firebrick,
          2 => System.Windows.Media.Brushes.Gray, 3 => System.Windows.Media.Brushes.DarkOrange,
          _ => System.Windows.Media.Brushes.LightSteelBlue };
        public System.Windows.Visibility HdrVisible => HdrResolved().St == -1 ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
        public System.Windows.Visibility HdrOkVisible => HdrResolved().St == 1 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        public System.Windows.Visibility HdrBadVisible => HdrResolved().St == 0 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        public System.Windows.Visibility HdrWarnVisible => HdrResolved().St == 3 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        // st: -1=無法分析；0/1/2=依序決定的結果碼（對應 HdrText）；3=檢查失敗
        // 來源：節點自己的結果；沒有時（非目錄）查快取（store）；都沒有則為 -1。
        internal sbyte HdrSt = -1;
        /// <summary>
        /// The node's own result wins whenever HdrSt is set; otherwise files, never folders, fall
        /// back to the SignatureStore cache looked up by FullPath, and with neither the code is -1,
        /// which collapses the indicator through HdrVisible.
        /// </summary>
        private (sbyte St, string? Reason, string? Actual, byte[]? Head) HdrResolved()
        {
            if (HdrSt != -1) return (HdrSt, HdrReason, HdrActual, HdrBytes);
            if (!IsDir)
            {
                var p = SignatureStore.Cache.Get(FullPath);
                if (p != null) return ((sbyte)p.Status, p.Reason, p.Actual, p.Head);
            }
            return (-1, null, null, null);
        }
        public int HdrCode => HdrResolved().St;                  // -1 無 / 1 通過 / 0 異常 / 2 未知 / 3 檢查失敗
        // 悬停提示：結果+原因+實際格式
        public string HdrTip {
            get {
                var r = HdrResolved();
                var sb = new System.Text.StringBuilder(HdrText);
                if (r.Reason != null) sb.Append(" — ").Append(r.Reason);
                // For a failed check with both strings set, the tip is the fail text, an em dash
                // and the reason, then the localized "actual" label and the detected format inside
                // full-width parentheses.
                if (r.Actual != null) sb.Append("（").Append(Loc.T("hdr_actual")).Append(" ").Append(r.Actual).Append("）");
                return sb.ToString();
            }
        }
        // 批次抽取檔頭後通知 UI（亮燈/tooltip 才會重畫）。
        public void NotifyHeader() {
            // The handler is copied to a local once; all eight names are raised because each
            // property is computed from HdrResolved and nothing is stored for them to change.
            var h = PropertyChanged; if (h == null) return;
            foreach (var n in new[] { "HdrCode", "HdrText", "HdrBrush", "HdrTip", "HdrVisible", "HdrOkVisible", "HdrBadVisible", "HdrWarnVisible" })
                h(this, new System.ComponentModel.PropertyChangedEventArgs(n));
        }
        public string TypeKey { get; }
        public FsNode? Parent { get; }
        public string Name { get; internal set; }
        // 自己是否被選。
        public bool Checked { get; internal set; }
        // 此列是否完整勾選（State 為 Full）。
        public bool IsRowChecked => State == TriState.Full;
        /// <summary>
        /// 此資料夾的子項是否（遞迴）全部已選；未展開的資料夾沒有子項 → 與檔案一樣看自己的 Checked。
        /// </summary>
        private bool SubtreeFullySelected => IsDir && Materialized
            ? ChildNodes.All(c => c.SubtreeFullySelected)
            : Checked;                           // 檔案 = 自己有沒有選

        public bool AllSubtree { get; internal set; }         // 只適用「完整資料夾」：含未展開項未來會掃到一併納入。父層打勾時批次勾下去。
        public bool Materialized { get; internal set; }       // 子節點是否已載入
        /// <summary>
        /// Once set, Materialize returns early, so a folder that failed to load is not retried
        /// until a new node replaces it.
        /// </summary>
        public bool ChildrenFailed { get; private set; }      // 載入時發生錯誤（權限等）
        public bool IsDummy { get; private set; }

        // 未展開資料夾底下的佔位節點（FullPath 是刻意的亂值，不做導航用）。
        public static readonly FsNode Dummy = new(null, "…", "\rummy", true, 0, default) { IsDummy = true };

        // 展示用的「項目類型」字串（本機語系）。
        public string TypeName =>
            IsDir ? ShellType.DirName : ShellType.NameForFile(FullPath, Path.GetExtension(Name));

        // 系統圖示（依副檔名/目錄）；槽根另取磁碟機圖。
        public System.Windows.Media.ImageSource Icon => IsPartitionRoot
            ? ShellIcon.GetDriveImage(FullPath)
            : (IsDir ? ShellIcon.FolderImage : ShellIcon.GetFileImage(Path.GetExtension(Name)));

        // 磁碟槽標注。
        public bool IsPartitionRoot { get; internal set; }
        public string? PartitionLabel { get; internal set; }
        public string? DriveLetter { get; internal set; }   // e.g. "C:"，報告頭部用
        public string? DiskLabel { get; internal set; }        // 報告用標籤快照

        // 子節點懶載入。
        public ObservableCollection<FsNode> DirChildrenView { get; } = new();  // TreeView（只放資料夾+佔位）
        public List<FsNode> ChildNodes { get; internal set; } = new();         // 全量子節點（含檔案）

        /// <summary>
        /// Folders always store size 0 whatever is passed and get the fixed "t_dir" type key; files
        /// take their key from the name's extension through Loc.
        /// </summary>
        public FsNode(FsNode? parent, string name, string fullPath, bool isDir, long size, DateTime mtime)
        {
            Name = name; FullPath = fullPath; IsDir = isDir; Size = isDir ? 0 : size; MTime = mtime;
            TypeKey = isDir ? "t_dir" : Loc.TypeKeyForExt(System.IO.Path.GetExtension(name));
            Parent = parent;
        }

        // ---- 核取狀態（由結構推導）----
        //   檔案（葉）只有 Full/None。
        //   目錄：自己勾選且 AllSubtree → Full；自己沒選且底下沒半個選 → None；其餘 → Partial。
        public TriState State
        {
            get
            {
                // A checked folder whose AllSubtree was cleared, for example because the ancestor
                // loop in SetChecked saw one loaded child unticked, falls past the Full test and
                // shows Partial.
                if (!IsDir) return Checked ? TriState.Full : TriState.None;   // 檔案無半
                if (Checked && AllSubtree) return TriState.Full;
                if (!Checked && !HasSelectedDescendant()) return TriState.None;
                return TriState.Partial;
            }
        }
        // 底下有沒有被選：
        //   未展開 → 看 AllSubtree
        //   已展開 → 存在狀態非 None 的直接子項
        private bool HasSelectedDescendant() =>
            !Materialized ? AllSubtree : ChildNodes.Any(c => c.State != TriState.None);
        /// <summary>
        /// Order of steps: set own flags, push to loaded descendants, let Store recompute from this
        /// node upward, then recompute ancestors' AllSubtree and repaint them.
        /// </summary>
        public void SetChecked(bool value)
        {
            if (!IsDir) { if (value == Checked) return; Checked = value; }       // 檔案只是自己
            else
            {
                // A folder is a no-op only when both flags already equal the value, so a checked
                // but Partial folder is reapplied when ticked again.
                if (value == Checked && value == AllSubtree) return;
                Checked = value;
                AllSubtree = value;
                // 勾選未展開、尚無聚合的資料夾 → 背景掃描子樹統計。
                if (value && !Materialized && !AggKnown) Store.Instance.ScheduleScan(this);
            }
            NotifyVisual();
            // Descendants are set through the silent path, which never calls Store; the single
            // ApplyChangeFrom below starts from this node.
            ApplyToChildren(value);
            Store.Instance.ApplyChangeFrom(this);
            // 重算祖先的 AllSubtree：已展開者看子項是否（遞迴）全部已選。
            for (var n = Parent; n is not null && n.IsDir; n = n.Parent)
            {
                // Unexpanded subfolders have no ChildNodes, so their own tick counts here. An
                // ancestor turns Full again once everything loaded below it is ticked.
                if (n.Materialized)
                    n.AllSubtree = n.ChildNodes.All(c => c.SubtreeFullySelected);
                n.NotifyVisual();
            }
            if (Parent != null) Parent.NotifyVisual();
        }
        // 把狀態批次推到「目前已實例化」的子孫（未展開的靠 AllSubtree 旗子生效）。
        private void ApplyToChildren(bool value)
        {
            // Unloaded folders have no child nodes; their AllSubtree flag carries the choice, and
            // DoMaterialize copies it onto each child when the folder is later loaded.
            if (!IsDir || !Materialized) return;
            foreach (var c in ChildNodes) c.SetCheckedSilent(value);
        }
        // 不通知 Store 的內部版（由 SetChecked 統一重算）。
        private void SetCheckedSilent(bool value)
        {
            Checked = value;
            if (IsDir)
            {
                AllSubtree = value;
                if (Materialized) foreach (var c in ChildNodes) c.SetCheckedSilent(value);
                // Same rule as SetChecked: a newly ticked unloaded folder without aggregates is
                // sized in the background.
                if (value && !Materialized && !AggKnown) Store.Instance.ScheduleScan(this);
            }
            NotifyVisual();
        }
        public void NotifyVisual()
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs("State"));
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs("IsRowChecked"));
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs("Name"));
        }

        // ---- 展開 ----
        public void Materialize()
        {
            // Already loaded or failed folders return at once, so repeated expand requests do no
            // work.
            if (!IsDir || Materialized || ChildrenFailed) return;
            Store.Instance.BeginMaterialize(this);
        }
        /// <summary>
        /// Builds the full child list first and only then publishes ChildNodes and sets
        /// Materialized, so a half-built list is never treated as loaded; an error is reported
        /// through Store and sets ChildrenFailed, leaving Materialized false.
        /// </summary>
        internal void DoMaterialize()
        {
            try
            {
                var kids = new List<FsNode>();
                var di = new DirectoryInfo(FullPath);
                try { di.GetDirectories(); } catch { Array.Empty<DirectoryInfo>(); }
                FileSystemInfo[] entries;
                try { entries = di.GetFileSystemInfos(); }
                catch (Exception ex) { Store.Instance.ReportLoadError(FullPath, ex); ChildrenFailed = true; return; }

                foreach (var e in entries)
                {
                    var fsi = e;
                    bool isDir = (fsi.Attributes & FileAttributes.Directory) != 0;
                    var child = new FsNode(this, fsi.Name, fsi.FullName, isDir,
                        isDir ? 0 : SafeLength(fsi), fsi.LastWriteTime);
                    try { child.Created = fsi.CreationTime; } catch { }
                    // Inherits a full-folder tick: each new child is checked, subfolders become
                    // full themselves and get a background scan, so the tick made before expansion
                    // covers the newly loaded entries.
                    if (AllSubtree) { child.Checked = true; child.AllSubtree = isDir; if (isDir && !child.AggKnown) Store.Instance.ScheduleScan(child); }
                    // Each subfolder gets the shared placeholder, so the tree shows an expander
                    // before its contents are read.
                    if (isDir) ViewAdd(child.DirChildrenView, FsNode.Dummy);
                    kids.Add(child);
                }
                ChildNodes = kids;
                // Only folders enter the tree view, sorted by name case-insensitively in the
                // current culture; files stay only in ChildNodes, in enumeration order.
                foreach (var d in kids.Where(x => x.IsDir).OrderBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase))
                    ViewAdd(DirChildrenView, d);
                Materialized = true;
            }
            catch (Exception ex) { Store.Instance.ReportLoadError(FullPath, ex); ChildrenFailed = true; }
        }
        private static void ViewAdd(ObservableCollection<FsNode> view, FsNode item)
        {
            // 背景執行緒不能直接寫 ObservableCollection，需轉到 UI 執行緒。
            var dp = System.Windows.Application.Current?.Dispatcher;
            // Invoke waits for the UI thread, so items are added in the same order as the calls.
            if (dp is not null && !dp.CheckAccess()) dp.Invoke(() => view.Add(item));
            else view.Add(item);
        }
        /// <summary>
        /// Non-files and lengths that throw count as 0 bytes instead of failing the whole load.
        /// </summary>
        private static long SafeLength(FileSystemInfo e) { try { return e is FileInfo fi ? fi.Length : 0; } catch { return 0; } }

        // 收起已展開的子樹並釋放子節點（放回佔位節點）；重展會重跑 DoMaterialize。
        public void ForgetChildren()
        {
            if (!Materialized) return;
            // Recurses first so every loaded level below is released; afterwards this node looks
            // unexpanded and the next expand reruns DoMaterialize.
            foreach (var c in ChildNodes) c.ForgetChildren();
            // The view is cleared before the placeholder is added, so exactly one expander entry
            // remains.
            DirChildrenView.Clear(); ViewAdd(DirChildrenView, Dummy); ChildNodes = new(); Materialized = false;
        }
    }
}
