/*
 * Main window of a disk report tool. A folder tree on the left and a sortable table of the chosen
 * folder's children on the right are both bound to FsNode objects from the shared Store. Showing a
 * folder sets _current, materializes it and rebinds the table, while checkboxes in both views call
 * SetChecked and Store's SelectionChanged event refreshes the status totals. Context menus, opened
 * by mouse or the Menu key, are built fresh for each target and record it in _ctxNode, which every
 * menu item handler reads. The header check walks the chosen node on a background task while a
 * modal ProgressWindow runs, and export first makes sure its output folder can be written.
 */
using System.Collections.Concurrent;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;

using System.ComponentModel;
using Cursors = System.Windows.Input.Cursors;
using Application = System.Windows.Application;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using ComboBox = System.Windows.Controls.ComboBox;
using ContextMenu = System.Windows.Controls.ContextMenu;
using Image = System.Windows.Controls.Image;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using ListView = System.Windows.Controls.ListView;
using ListViewItem = System.Windows.Controls.ListViewItem;
using MenuItem = System.Windows.Controls.MenuItem;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using MessageBoxResult = System.Windows.MessageBoxResult;
using MouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;
using OpenFileDialog = Microsoft.Win32.OpenFileDialog;
using Separator = System.Windows.Controls.Separator;
using TextBox = System.Windows.Controls.TextBox;
using TreeView = System.Windows.Controls.TreeView;
using TreeViewItem = System.Windows.Controls.TreeViewItem;


namespace DiskReport
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Settings object passed in by the caller; the window reads it and saves it after the
        /// settings dialog, but never replaces it.
        /// </summary>
        private readonly AppSettings _settings;
        /// <summary>
        /// Null before any folder is shown and after a full refresh, and then the table is unbound.
        /// </summary>
        private FsNode _current;          // текущая папка для правой таблицы
        /// <summary>
        /// Set while SetChecked runs, so any Checked or Unchecked event raised during that call
        /// returns at once instead of calling SetChecked again.
        /// </summary>
        private bool _syncingChecks;
        /// <summary>
        /// Index into the GridView columns; column 0 is never sortable, and 5 sorts by header-check
        /// status.
        /// </summary>
        private int _sortCol = 1;        // 1=имя, 2=дата, 3=тип, 4=размер
        /// <summary>
        /// A click on the same header flips this; a click on another header resets it to ascending.
        /// </summary>
        private ListSortDirection _sortDir = ListSortDirection.Ascending;
        private string _logoUrl;          // HTTPS-ссылка под логотипом (null — логотип не кликабелен)
        /// <summary>
        /// Wires the window to the shared singletons: the tree gets a one-element array holding the
        /// rebuilt root, and store and language events refresh the status and labels. ApplyLanguage
        /// runs before the logo and status, so the root node and headers already carry localized
        /// text.
        /// </summary>
        public MainWindow(AppSettings settings)
        {
            _settings = settings;
            InitializeComponent();
            Store.Instance.RebuildRoot();
            Tree.ItemsSource = new[] { Store.Instance.RootNode };
            Store.Instance.SelectionChanged += (_, _) => UpdateStatus();
            Store.Instance.LoadErrors += OnLoadError;
            Loc.LanguageChanged += (_, _) => { ApplyLanguage(); RebindList(); };
            // ButtonBase.Click bubbles up from each GridViewColumnHeader, so one handler on the
            // list serves every column.
            List.AddHandler(System.Windows.Controls.Primitives.ButtonBase.ClickEvent,
                            new RoutedEventHandler(Header_Click));
            ApplyLanguage();
            LogoStore.Instance.TryLoad(_settings.LogoPath);
            LogoStore.Instance.TryLoadFavicon(_settings.FaviconPath);
            ApplyLogo();
            UpdateStatus();
        }

        /// <summary>Показывает логотип из настроек и его ссылку.</summary>
        private void ApplyLogo()
        {
            // The logo is hidden both when ShowLogo is off and when LogoStore has no image loaded.
            var img = _settings.ShowLogo ? LogoStore.Instance.Image : null;
            // _logoUrl keeps whatever SanitizeUrl returns for the configured link; a null result
            // leaves the logo without a link.
            _logoUrl = LogoStore.SanitizeUrl(_settings.LogoUrl);
            if (img is null) { ImgLogo.Source = null; LogoBox.Visibility = Visibility.Collapsed; return; }
            ImgLogo.Source = img;
            // With a link the tooltip names the target site; without one it shows the logo's file
            // path.
            ImgLogo.ToolTip = _logoUrl != null ? Loc.Fmt("logo_open_site", _logoUrl) : LogoStore.Instance.Path;
            LogoBox.Cursor = _logoUrl != null ? Cursors.Hand : Cursors.Arrow;
            LogoBox.Visibility = Visibility.Visible;
        }

        /// <summary>Клик по логотипу — открываем ссылку (HTTPS) в браузере по умолчанию.</summary>
        private void ImgLogo_Click(object sender, MouseButtonEventArgs e)
        {
            // Does nothing when ApplyLogo kept no usable link.
            if (string.IsNullOrEmpty(_logoUrl)) return;
            // UseShellExecute hands the link to the shell so the default browser opens it; any
            // failure is shown as a warning over this window.
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(_logoUrl) { UseShellExecute = true }); }
            catch (Exception ex) { MessageBox.Show(this, ex.Message, Loc.T("err_title"), MessageBoxButton.OK, MessageBoxImage.Warning); }
        }

        private void ApplyLanguage()
        {
            // Rewrites every label, the root node name and the column headers from Loc, so running
            // it again after a language change updates the whole window.
            Title = Loc.T("app_title");
            Store.Instance.RootNode.Name = Loc.T("root_local_disks");
            // NotifyVisual follows the rename so the tree item bound to the root shows the new
            // name.
            Store.Instance.RootNode.NotifyVisual();
            LblRefresh.Text = Loc.T("tb_refresh");
            LblSettings.Text = Loc.T("tb_settings");
            LblAbout.Text = Loc.T("about_title");
            LblExport.Text = Loc.T("tb_export");
            // Column 0 keeps its header; columns 1 to 4 must exist, and column 5 is renamed only
            // if present.
            var cols = ((GridView)List.View!).Columns;
            cols[1].Header = Loc.T("col_name");
            cols[2].Header = Loc.T("col_date");
            cols[3].Header = Loc.T("col_type");
            cols[4].Header = Loc.T("col_size");
            if (cols.Count > 5) cols[5].Header = Loc.T("hdr_col");
            UpdatePathBar();
            UpdateStatus();
        }

        private void UpdateStatus()
        {
            // Files and folders are counted together; for example 12 files and 3 folders give 15.
            long count = Store.Instance.TotalFiles + Store.Instance.TotalDirs;
            string s = Loc.Fmt("status_fmt", count, Util.FormatSize(Store.Instance.TotalBytes));
            // While Store still has scans pending, a computing note is appended because the byte
            // total may still change.
            if (Store.Instance.PendingScans > 0) s += " " + Loc.T("status_computing");
            LblSelectionStatus.Text = s;
            // Export is enabled only when at least one file or folder is counted.
            BtnExport.IsEnabled = count > 0;
        }

        private void UpdatePathBar()
        {
            // Without a current folder the path bar shows a placeholder and the folder status is
            // cleared.
            if (_current is null) { PathBar.Text = Loc.T("status_path_none"); LblPathStatus.Text = ""; return; }
            PathBar.Text = _current.FullPath;
            // A folder whose children were never loaded reports 0 here rather than being loaded by
            // this call.
            int n = _current.Materialized ? _current.ChildNodes.Count : 0;
            LblPathStatus.Text = Loc.Fmt("status_folder_fmt", _current.FullPath, n);
        }

        /// <summary>Ошибка чтения папки (отказ доступа/прочее) — показываем в строке пути.</summary>
        private void OnLoadError(string path, Exception ex)
        {
            // BeginInvoke moves the update to the UI thread, because folders are also loaded off
            // it, as in the header check's background walk. The message stays until the next
            // UpdatePathBar.
            Dispatcher.BeginInvoke(new Action(() =>
                LblPathStatus.Text = path + ": " + ex.Message));
        }

        // --- дерево ---
        private void Tree_Expanded(object sender, RoutedEventArgs e)
        {
            // Expanded bubbles up from nested items, so OriginalSource names the item actually
            // opened; placeholders and files are ignored.
            if (e.OriginalSource is TreeViewItem tvi && tvi.DataContext is FsNode node
                && node.IsDir && !node.IsDummy) node.Materialize();
        }

        private void Tree_SelectedChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            // Only real folders change the table; selecting a file or placeholder in the tree
            // leaves the table as it is.
            if (e.NewValue is FsNode node && node.IsDir && !node.IsDummy) ShowFolder(node);
        }

        private void TreeNode_CheckChanged(object sender, RoutedEventArgs e)
        {
            // Events raised while another SetChecked call is running are ignored, so only the
            // user's own click is applied.
            if (_syncingChecks) return;
            if (sender is CheckBox cb && cb.Tag is FsNode node && !node.IsDummy)
            {
                _syncingChecks = true;
                // An indeterminate (null) checkbox state counts as unchecked.
                node.SetChecked(cb.IsChecked == true);
                _syncingChecks = false;
            }
        }

        private void RowCheck_Changed(object sender, RoutedEventArgs e)
        {
            // Shares _syncingChecks with the tree handler, so a change started in one view is not
            // applied again by the other.
            if (_syncingChecks) return;
            if (sender is CheckBox cb && cb.Tag is FsNode n)
            {
                _syncingChecks = true;
                n.SetChecked(cb.IsChecked == true);
                _syncingChecks = false;
            }
        }

        // --- таблица ---
        private void ShowFolder(FsNode node)
        {
            _current = node;
            node.Materialize();      // папка всегда с раскрытой статистикой
            // RebindList sorts before binding, so a newly shown folder takes the current column
            // and direction.
            RebindList();
            UpdatePathBar();         // снизу выводим полный путь и число элементов
        }

        private void RebindList()
        {
            // With no folder the table is unbound and shows nothing.
            if (_current is null) { List.ItemsSource = null; return; }
            SortCurrent();
            // The same list may already be the source; then only its view is refreshed to show the new order.
            if (ReferenceEquals(List.ItemsSource, _current.ChildNodes)) List.Items.Refresh();
            else List.ItemsSource = _current.ChildNodes;
        }

        private void List_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Only a folder row opens; double-clicking a file or placeholder does nothing.
            if (List.SelectedItem is FsNode node && node.IsDir && !node.IsDummy)
            {
                ShowFolder(node);
                ExpandTreeTo(node);  // в левом дереве тоже открываем папку
            }
        }

        /// <summary>Раскрывает дерево, чтобы показанная папка была выделена.</summary>
        private void ExpandTreeTo(FsNode node)
        {
            // The chain runs from the root down to node, built by inserting each parent at the
            // front; for a node two levels below the root it is root, parent, node.
            var chain = new List<FsNode>();
            // The root is kept in the chain: it is the tree's only top item.
            for (FsNode n = node; n != null; n = n.Parent)
                chain.Insert(0, n);
            ItemsControl parent = Tree;
            foreach (var n in chain)
            {
                // UpdateLayout forces containers for the level just expanded to be generated,
                // since ContainerFromItem returns null for items that have none yet.
                parent.UpdateLayout();
                // If a level has no container, the walk stops and the tree stays expanded as far
                // as it got.
                if (parent.ItemContainerGenerator.ContainerFromItem(n) is not TreeViewItem tvi) return;
                tvi.IsExpanded = true;
                // Each level is selected on the way down, so the last selection is the target
                // node.
                tvi.IsSelected = true;
                parent = tvi;
            }
        }

        // --- сортировка ---
        private void Header_Click(object sender, RoutedEventArgs e)
        {
            // Clicks from other buttons inside the list, such as row checkboxes, are ignored
            // because their source is not a column header.
            if (e.OriginalSource is not GridViewColumnHeader hdr || hdr.Column is null) return;
            int col = ((GridView)List.View!).Columns.IndexOf(hdr.Column);
            // Column 0 and an index of -1 (column not found) are not sortable.
            if (col < 1) return;
            // Clicking the sorted column again flips the direction; name ascending becomes name
            // descending, and a later click on Size starts at ascending.
            if (_sortCol == col) _sortDir = _sortDir == ListSortDirection.Ascending
                    ? ListSortDirection.Descending : ListSortDirection.Ascending;
            else { _sortCol = col; _sortDir = ListSortDirection.Ascending; }
            RebindList();
        }

        private void SortCurrent()
        {
            if (_current is null) return;
            // Names are compared by current culture ignoring case; the type column compares
            // case-sensitively.
            var cmp = StringComparer.CurrentCultureIgnoreCase;
            // Only the name column groups folders apart from files; date, type, size and header
            // status sort both kinds together, and any other column compares every pair as equal.
            Comparison<FsNode> c = _sortCol switch
            {
                // папки всегда выше файлов, затем по выбранной колонке; for descending the folder
                // order is inverted here, so the reversal below puts folders first again.
                1 => (a, b) => a.IsDir != b.IsDir ? (a.IsDir == (_sortDir == ListSortDirection.Ascending) ? -1 : 1) : cmp.Compare(a.Name, b.Name),
                2 => (a, b) => a.MTime.CompareTo(b.MTime),
                3 => (a, b) => string.Compare(a.TypeName, b.TypeName, StringComparison.CurrentCulture),
                4 => (a, b) => a.Size.CompareTo(b.Size),
                5 => (a, b) => a.HdrSt.CompareTo(b.HdrSt),
                _ => (a, b) => 0
            };
            var list = _current.ChildNodes;
            // This reorders the node's own ChildNodes list in place.
            list.Sort(c);
            // Descending is made by sorting and then reversing: for folder z and files a, b the
            // descending name comparison gives a, b, z, and the reversal gives z, b, a.
            if (_sortDir == ListSortDirection.Descending) list.Reverse();
        }

        // --- контекстное меню ---

        /// <summary>Ближайший предок типа T в визуальном дереве (или null).</summary>
        private static T FindAncestor<T>(DependencyObject d) where T : DependencyObject
        {
            // Text runs are not visuals, so they step up through the logical tree.
            while (d != null && d is not T)
                d = d is System.Windows.Media.Visual ? System.Windows.Media.VisualTreeHelper.GetParent(d) : LogicalTreeHelper.GetParent(d);
            // Null when the start is null or no ancestor of type T exists.
            return d as T;
        }

        /// <summary>Выделяет под курсором пункт дерева (только ПКМ) — для маркировки в меню.</summary>
        private void Tree_RightDown(object sender, MouseButtonEventArgs e)
        {
            // Selecting on right-button-down makes the highlighted item the same one the menu will
            // act on.
            var container = FindAncestor<TreeViewItem>(e.OriginalSource as DependencyObject);
            if (container?.DataContext is FsNode)
                container.IsSelected = true;
        }

        /// <summary>Выделяет под курсором строку списка (только ПКМ) — для маркировки в меню.</summary>
        private void List_RightDown(object sender, MouseButtonEventArgs e)
        {
            var container = FindAncestor<ListViewItem>(e.OriginalSource as DependencyObject);
            if (container?.DataContext is FsNode)
                container.IsSelected = true;
        }

        /// <summary>Открытие контекстного меню по ПКМ — только не на «заглушке».</summary>
        private void Tree_RightUp(object sender, MouseButtonEventArgs e)
        {
            var container = FindAncestor<TreeViewItem>(e.OriginalSource as DependencyObject);
            var node = container?.DataContext as FsNode;
            if (node is null || node.IsDummy) return; // на пустом месте — без меню

            OpenCtxMenu(treeMenu: true, node, container);
            // Marked handled so the event goes no further once this menu has opened.
            e.Handled = true;
        }

        private void List_RightUp(object sender, MouseButtonEventArgs e)
        {
            var container = FindAncestor<ListViewItem>(e.OriginalSource as DependencyObject);
            var node = container?.DataContext as FsNode;
            if (node is null || node.IsDummy) return;

            OpenCtxMenu(treeMenu: false, node, container);
            e.Handled = true;
        }

        /// <summary>Собирает пункты меню и показывает его у целевого контейнера.</summary>
        private void OpenCtxMenu(bool treeMenu, FsNode node, UIElement target)
        {
            // The target is recorded before the menu opens, so the Opened handler and item clicks
            // read this node.
            _ctxNode = node;
            var cm = BuildCtxMenu(treeMenu, node);
            // PlacementTarget is also how Ctx_Expand_Click and Ctx_Collapse_Click find the tree
            // item.
            cm.PlacementTarget = target;
            cm.IsOpen = true;
        }

        /// <summary>Клавиша Menu / Shift+F10 — контекстное меню на активном дереве/списке.</summary>
        private void Tree_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Runs in the preview phase, so the key is seen before the tree handles it; a menu
            // opens only for a real selected node.
            if (!IsMenuKey(e) || Tree.SelectedItem is not FsNode node || node.IsDummy) return;
            // The menu is anchored to the selected item's container when one exists, otherwise to
            // the tree itself.
            UIElement placement = Tree.ItemContainerGenerator.ContainerFromItem(node) as UIElement ?? Tree;
            var cm = BuildCtxMenu(treeMenu: true, node);
            cm.PlacementTarget = placement;
            cm.IsOpen = true;
            e.Handled = true;
        }

        private void List_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Same as the tree version, anchored to the selected table row or to the list.
            if (!IsMenuKey(e) || List.SelectedItem is not FsNode node || node.IsDummy) return;
            UIElement placement = List.ItemContainerGenerator.ContainerFromItem(node) as UIElement ?? List;
            var cm = BuildCtxMenu(treeMenu: false, node);
            cm.PlacementTarget = placement;
            cm.IsOpen = true;
            e.Handled = true;
        }

        /// <summary>
        /// The Apps key alone, or F10 with Shift held (other modifiers may be held too), counts as
        /// the menu key.
        /// </summary>
        private static bool IsMenuKey(KeyEventArgs e) =>
            e.Key == Key.Apps ||
            (e.Key == Key.F10 && (Keyboard.Modifiers & ModifierKeys.Shift) != 0);

        /// <summary>Собирает набор пунктов по выбранному типу и ссылке (строка таблицы / узел дерева).</summary>
        private ContextMenu BuildCtxMenu(bool treeMenu, FsNode node)
        {
            // A new ContextMenu is built on each call; only the tree variant gets expand, collapse
            // and refresh.
            _ctxNode = node;
            var cm = new ContextMenu();
            cm.Opened += CtxMenu_Opened;
            AddItem("open", Ctx_Open_Click);
            if (treeMenu)
            {
                AddItem("expand", Ctx_Expand_Click);
                AddItem("collapse", Ctx_Collapse_Click);
            }
            cm.Items.Add(new Separator());
            AddItem("check", Ctx_Check_Click);
            AddItem("uncheck", Ctx_Uncheck_Click);
            if (treeMenu)
            {
                cm.Items.Add(new Separator());
                AddItem("refresh", Ctx_Refresh_Click);
            }
            AddItem("copy", Ctx_Copy_Click);
            AddItem("reveal", Ctx_Reveal_Click);
            cm.Items.Add(new Separator());
            AddItem("hdr", Ctx_Hdr_Click);
            AddItem("hdr_clear", Ctx_HdrClear_Click);
            return cm;

            void AddItem(string key, RoutedEventHandler h)
            {
                // Tag keeps the bare key, so CtxMenu_Opened can reload the header text and decide
                // enablement.
                var mi = new MenuItem { Header = Loc.T("ctx_" + key), Tag = key };
                mi.Click += h;
                cm.Items.Add(mi);
            }
        }

        /// <summary>Цель контекстного меню — последняя открытая из дерева/списка (на момент открытия,
        /// читается обработчиками пунктов).</summary>
        private FsNode _ctxNode;

        /// <summary>
        /// Gives the stored target only for clicks from a menu item; any other sender gets null,
        /// and the handlers then do nothing.
        /// </summary>
        private FsNode CtxNode(object sender)
         => sender is MenuItem ? _ctxNode : null;

        /// <summary>Перед показом: подписи под язык и доступность пунктов по выбранному
        /// объекту (<c>_ctxNode</c>).</summary>
        private void CtxMenu_Opened(object sender, RoutedEventArgs e)
        {
            var cm = (ContextMenu)sender;
            // The menu's Tag keeps the node it was opened for.
            cm.Tag = _ctxNode;
            var n = _ctxNode;
            foreach (var it in cm.Items)
            {
                if (it is not MenuItem mi || mi.Tag is not string t) continue;
                mi.Header = Loc.T("ctx_" + t);
                bool dir = n is { IsDir: true, IsDummy: false };
                // Folder commands need a real folder, copy and reveal also exclude the root node
                // (no Parent), and the header check is disabled while another check is running.
                bool can = t switch
                {
                    "open" or "expand" or "collapse" or "refresh" => dir,
                    "check" or "uncheck" => n is { IsDummy: false },
                    "copy" or "reveal" => n is { IsDummy: false } && n.Parent != null,
                    "hdr" => n is { IsDummy: false } && _hdrBusy == 0,
                    "hdr_clear" => n is { IsDummy: false },
                    _ => false
                };
                mi.IsEnabled = can;
            }
        }

        private void Ctx_Open_Click(object sender, RoutedEventArgs e)
        {
            // Opens only folders, in both the table and the tree.
            if (CtxNode(sender) is { IsDir: true } node) { ShowFolder(node); ExpandTreeTo(node); }
        }

        private void Ctx_Expand_Click(object sender, RoutedEventArgs e)
        {
            // Acts only when the menu is anchored on a TreeViewItem; when the keyboard path
            // anchors it on the tree itself, nothing happens.
            if (sender is MenuItem { Parent: ContextMenu { PlacementTarget: TreeViewItem tvi } }
                && tvi.DataContext is FsNode node)
            {
                // Children are loaded before the item opens, as Tree_Expanded also does.
                if (node.IsDir) node.Materialize();
                tvi.IsExpanded = true;
            }
        }

        private void Ctx_Collapse_Click(object sender, RoutedEventArgs e)
        {
            if (sender is MenuItem { Parent: ContextMenu { PlacementTarget: TreeViewItem tvi } })
                tvi.IsExpanded = false;
        }

        private void Ctx_Check_Click(object sender, RoutedEventArgs e)
        {
            // Checking from the menu goes through the same SetChecked as the checkboxes.
            if (CtxNode(sender) is { } node) node.SetChecked(true);
        }

        private void Ctx_Uncheck_Click(object sender, RoutedEventArgs e)
        {
            if (CtxNode(sender) is { } node) node.SetChecked(false);
        }

        private void Ctx_Refresh_Click(object sender, RoutedEventArgs e)
        {
            if (CtxNode(sender) is { IsDir: true } node)
            {
                // ForgetChildren drops the loaded children, so Materialize reads the folder again.
                node.ForgetChildren();
                node.Materialize();
                // When the refreshed folder is the one shown, the table and path bar are rebound
                // to pick up the reloaded children and count.
                if (ReferenceEquals(_current, node)) { RebindList(); UpdatePathBar(); }
            }
        }

        private void Ctx_Copy_Click(object sender, RoutedEventArgs e)
        {
            // Any failure to set the clipboard is ignored, and the command then has no effect.
            if (CtxNode(sender) is { } node)
                try { System.Windows.Clipboard.SetText(node.FullPath); } catch { }
        }

        private void Ctx_Reveal_Click(object sender, RoutedEventArgs e)
        {
            if (CtxNode(sender) is not { } node) return;
            try
            {
                // Drive roots get the /e, switch and files /select, so the file is shown in its
                // folder. Every path is quoted so spaces survive as one argument.
                var args = node.IsPartitionRoot || node.FullPath.EndsWith(":\\")
                    ? "/e,\"" + node.FullPath + "\""
                    : (node.IsDir ? "\"" : "/select,\"") + node.FullPath + "\"";
                // Explorer is started through the shell; any failure to start it is swallowed.
                System.Diagnostics.Process.Start(
                    new System.Diagnostics.ProcessStartInfo("explorer.exe", args) { UseShellExecute = true });
            }
            catch { }
        }

        /// <summary>Собирает цели проверки: верхние файлы папки или рекурсивно весь набор под ней.</summary>
        private static void CollectTargets(FsNode node, bool topOnly, List<FsNode> outList)
        {
            // Placeholders add nothing; a file is its own single target.
            if (node.IsDummy) return;
            if (!node.IsDir) { outList.Add(node); return; }
            // Folders are loaded first, which may read the disk; with topOnly only the folder's
            // direct files are collected.
            node.Materialize();
            foreach (var ch in node.ChildNodes)
            {
                if (ch.IsDummy) continue;
                if (!ch.IsDir) outList.Add(ch);
                else if (!topOnly) CollectTargets(ch, false, outList);
            }
        }

        private int _hdrBusy; // 0 — свободно, 1 — идет проверка (0/1 ловит даже «двойной клик»)

        private void Ctx_Hdr_Click(object sender, RoutedEventArgs e)
        {
            if (CtxNode(sender) is not { } node) return;
            // Only the call that moves _hdrBusy from 0 to 1 goes on; every other call returns at
            // once until the finally block resets it.
            if (Interlocked.CompareExchange(ref _hdrBusy, 1, 0) != 0) return;
            var win = new ProgressWindow { Owner = this };
            win.SetHeaderTitle();
            try
            {
                // Проверка идёт в фоне; уведомления UI — из основного потока по завершении.
                bool cancelled = false;
                var store = SignatureStore.Instance;
                // Settings are read into locals once, so the walk uses the values in force when it
                // started.
                bool deep = _settings.HeaderDeep;
                // HeaderScope 1 limits the walk to the chosen folder's direct files.
                bool topOnly = _settings.HeaderScope == 1;
                var touched = new List<FsNode>();
                int done = 0, ok = 0, bad = 0, unk = 0, er = 0;
                // Starting at 0 means the first file checked always reports progress.
                long lastReport = 0;
                var task = Task.Run(() =>
                {
                    void Walk(FsNode n, bool isRoot)
                    {
                        var ct = win.Token;
                        if (ct.IsCancellationRequested) { cancelled = true; return; }
                        if (!n.IsDir)
                        {
                            // A cached result is used first, including those stored by the
                            // parallel pre-pass; otherwise the file is verified now.
                            var r = SignatureStore.Cache.Get(n.FullPath) ?? store.Verify(n.FullPath, deep);
                            // Results are written onto the node here; the UI is told later through
                            // NotifyHeader on the UI thread.
                            n.HdrSt = (sbyte)r.Status; n.HdrReason = r.Reason;
                            n.HdrActual = r.Actual; n.HdrBytes = r.Head;
                            touched.Add(n); done++;
                            switch (r.Status)
                            {
                                case HdrStatus.Pass: ok++; break;
                                case HdrStatus.Fail: bad++; break;
                                case HdrStatus.Unknown: unk++; break;
                                case HdrStatus.ReadError: er++; break;
                            }
                            long now = Environment.TickCount64;
                            // Progress is sent at most about every 120 ms of TickCount64; files at
                            // 50 and 130 ms after a report send only the one at 130 ms.
                            if (now - lastReport >= 120) { lastReport = now; win.UpdateHeader(done, ok, bad, unk, er, n.FullPath); }
                            return;
                        }
                        // Папку раскрываем здесь же, в фоновом потоке.
                        if (!n.Materialized && !n.ChildrenFailed) n.DoMaterialize();
                        // The walk iterates a snapshot array, so later changes to ChildNodes do
                        // not affect it.
                        var children = n.ChildNodes.ToArray();
                        // Параллельно: сначала все кэш-промахи прямого уровня (не более 16
                        // потоков, только при включении в настройках).
                        if (_settings.HeaderParallel && _settings.HeaderThreads > 1)
                        {
                            List<FsNode> pending = null;
                            // Only direct files with no status yet (HdrStatus.Unchecked) and no cache
                            // entry go to the parallel pre-pass.
                            foreach (var c in children)
                                if (!c.IsDir && !c.IsDummy && c.HdrSt == (sbyte)HdrStatus.Unchecked && SignatureStore.Cache.Get(c.FullPath) == null)
                                    (pending ??= new()).Add(c);
                            // Fewer than four pending files are left to the sequential loop, so
                            // small folders skip the parallel run.
                            if (pending != null && pending.Count >= 4)
                            {
                                try
                                {
                                    // Results go only into the cache here; the sequential loop
                                    // then finds them with Cache.Get and fills in the nodes.
                                    // Workers are capped at the smaller of 16 and HeaderThreads,
                                    // so HeaderThreads 32 gives 16.
                                    Parallel.ForEach(pending, new ParallelOptions
                                    {
                                        MaxDegreeOfParallelism = Math.Min(16, _settings.HeaderThreads),
                                        CancellationToken = win.Token
                                    }, k => SignatureStore.Cache.Put(k.FullPath, store.Verify(k.FullPath, deep, k.Size)));
                                }
                                catch (OperationCanceledException) { cancelled = true; }
                                // A cancelled pre-pass ends this folder's walk before the
                                // sequential loop.
                                if (cancelled) return;
                            }
                        }
                        foreach (var ch in children)
                        {
                            if (cancelled) return;
                            if (ch.IsDummy) continue;
                            if (!ch.IsDir) Walk(ch, false);
                            else if (!(isRoot && topOnly)) Walk(ch, false);
                        }
                    }
                    Walk(node, true);
                    // A final report with an empty path shows the totals before the window closes.
                    win.UpdateHeader(done, ok, bad, unk, er, "");
                    // The window is closed through its own dispatcher, which ends ShowDialog on
                    // the UI thread.
                    win.Dispatcher.Invoke(() => win.Close());
                });
                // ShowDialog blocks this handler until the walk or the user closes the window.
                win.ShowDialog();
                // Waiting on the task makes the counters and the touched list final before they
                // are read.
                task.Wait();
                // Node notifications run here, on the UI thread, after the walk has ended.
                foreach (var t in touched) t.NotifyHeader();
                RebindList();
                ((CollectionView)List.Items).Refresh();
                Tree.UpdateLayout();
                // The last value counts files whose status fell in none of the four counted cases;
                // 10 done with 6 pass, 1 fail, 2 unknown and 0 read errors leaves 1.
                LblSelectionStatus.Text = Loc.Fmt("hdr_sum", ok, bad, unk, er, done - ok - bad - unk - er)
                                        + (cancelled ? " " + Loc.T("hdr_cancelled") : "");
                LblSelectionStatus.ToolTip = Loc.T("hdr_sum_note");
            }
            finally
            {
                // Released in finally, so a failure still lets the next check start.
                Interlocked.Exchange(ref _hdrBusy, 0);
            }
        }

        /// <summary>Снять проверку: сбрасывает статусы выбранного объекта (в памяти)
        /// и убирает их из кэша SignatureStore.</summary>
        private void Ctx_HdrClear_Click(object sender, RoutedEventArgs e)
        {
            if (CtxNode(sender) is not { } node) return;
            var targets = new List<FsNode>();
            // Clearing always covers the whole subtree, whatever HeaderScope says.
            CollectTargets(node, false, targets);
            foreach (var t in targets)
            {
                // Back to "not checked", the status the parallel pre-pass looks for.
                t.HdrSt = (sbyte)HdrStatus.Unchecked; t.HdrReason = null; t.HdrActual = null; t.HdrBytes = null;
                // Removing the cache entry makes the next check verify the file again instead of
                // reusing the old result.
                SignatureStore.Cache.Remove(t.FullPath);
                t.NotifyHeader();
            }
            RebindList();
            ((CollectionView)List.Items).Refresh();
        }

        private void BtnRefresh_Click(object sender, RoutedEventArgs e)
        {
            // Nothing is reset unless the user answers Yes.
            if (MessageBox.Show(Loc.T("confirm_refresh_msg"), Loc.T("confirm_refresh_title"),
                    MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            _current = null;
            Store.Instance.RebuildRoot();
            // Setting the source to null first makes the tree drop its old containers before the
            // new root is bound.
            Tree.ItemsSource = null;
            Tree.ItemsSource = new[] { Store.Instance.RootNode };
            List.ItemsSource = null;
            UpdatePathBar();
            UpdateStatus();
        }

        private void BtnAbout_Click(object sender, RoutedEventArgs e)
        {
            new AboutDialog(_settings.ShowLogo) { Owner = this }.ShowDialog();
        }

        private void BtnSettings_Click(object sender, RoutedEventArgs e)
        {
            // Settings are saved however the dialog was closed, and then the logo and favicon are
            // reloaded from the paths that may have changed.
            new SettingsDialog(_settings) { Owner = this }.ShowDialog();
            _settings.Save();
            LogoStore.Instance.TryLoad(_settings.LogoPath);
            LogoStore.Instance.TryLoadFavicon(_settings.FaviconPath);
            ApplyLogo();
            // A save failure only warns; the window keeps running with the settings held in
            // memory.
            if (_settings.LastSaveError != null)
                MessageBox.Show(this, Loc.Fmt("settings_save_failed", _settings.LastSaveError),
                    Loc.T("err_title"), MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        private void BtnExport_Click(object sender, RoutedEventArgs e)
        {
            var plan = ExportDialog.Ask(this, _settings);
            // A null plan means the export dialog was cancelled.
            if (plan is null) return;
            if (!EnsureWritable(plan)) return;   // каталог недоступен — искать другой

            // The callback refreshes the table and tree only when the plan included the header
            // check.
            ExportRunner.Run(this, plan, () =>
            {
                if (!plan.HeaderCheck) return;
                RebindList();
                ((CollectionView)List.Items).Refresh();
                Tree.UpdateLayout();
            });
        }

        /// <summary>Проверяет, что каталог экспорта доступен для записи. Если нет — с согласия
        /// пользователя переключается на запасной каталог и обновляет OutPath в плане.</summary>
        private bool EnsureWritable(ExportPlan plan)
        {
            // For a single-file export OutPath is the file and its folder is tested; otherwise
            // OutPath itself is the folder.
            string dir = plan.Single ? Path.GetDirectoryName(Path.GetFullPath(plan.OutPath))! : plan.OutPath;
            // An empty folder name is let through without a probe.
            if (string.IsNullOrWhiteSpace(dir)) return true;
            try
            {
                Directory.CreateDirectory(dir);
                // The folder counts as writable once an empty probe file, named with 8 hex
                // characters of a new GUID, is created and deleted.
                string probe = Path.Combine(dir, ".dr-probe-" + Guid.NewGuid().ToString("N")[..8] + ".tmp");
                File.WriteAllText(probe, "");
                File.Delete(probe);
                return true;
            }
            catch (Exception ex)
            {
                var msg = Loc.Fmt("nowritable_msg", dir + "\n→ " + ex.Message);
                // Only Yes goes on to the fallback folders; No and Cancel both abort the export.
                if (MessageBox.Show(this, msg, Loc.T("nowritable_title"),
                        MessageBoxButton.YesNoCancel, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                    return false;
                // Переключаемся на другой каталог автоматически: документы, рабочий стол, рядом с exe.
                var candidates = new List<string>();
                try { candidates.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "DiskReport")); } catch { }
                try { candidates.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "DiskReport")); } catch { }
                // The program's own folder is the last candidate.
                candidates.Add(AppContext.BaseDirectory);
                foreach (var c in candidates)
                {
                    if (string.IsNullOrWhiteSpace(c)) continue;
                    try
                    {
                        Directory.CreateDirectory(c);
                        string probe = Path.Combine(c, ".dr-probe-" + Guid.NewGuid().ToString("N")[..8] + ".tmp");
                        File.WriteAllText(probe, "");
                        File.Delete(probe);
                        // A single file keeps its name in the new folder; D:\r\report.html moved
                        // to the Documents candidate becomes Documents\DiskReport\report.html.
                        plan.OutPath = plan.Single ? Path.Combine(c, Path.GetFileName(plan.OutPath)) : c;
                        LblPathStatus.Text = Loc.Fmt("nowritable_switched", plan.OutPath);
                        return true;
                    }
                    catch { }
                }
                // When no candidate can be written, the error reuses the settings_save_failed text
                // with the original folder, and the export stops.
                MessageBox.Show(this, Loc.Fmt("settings_save_failed", dir), Loc.T("err_title"),
                    MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
        }
    }
}
