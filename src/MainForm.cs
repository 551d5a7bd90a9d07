/*
 * Builds a Windows Forms window for freeing space on the system drive, with three tabs: category
 * cleanup, a large-file list and a help page. Cleanup runs in two phases on background threads.
 * StartScan sizes every category from Engine.BuildCategories, and DoClean cleans the ticked ones
 * and then chains straight into a new scan. Each thread posts its results back to the UI with
 * BeginInvoke. The checkbox and size-label dictionaries that BuildRows fills, keyed by category
 * Id, link each Cat to its row, and UpdateTotal reads both to price the selection. The large-file
 * tab lists files from a separate scan and lets the user reveal them in Explorer or send them to
 * the recycle bin.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace TormeTor
{
    public class MainForm : Form
    {
        /// <summary>
        /// Categories from Engine.BuildCategories; the scan thread writes Size, Scanned and Denied
        /// on these same objects, and UI code reads them afterward.
        /// </summary>
        List<Cat> _cats;
        Panel _listPanel;
        Label _diskUsed;
        Label _diskFree;
        Label _totalLabel;
        Label _status;
        Panel _diskBarFill;
        ProgressBar _progress;
        Button _btnScan, _btnClean, _btnAdmin, _btnLog;
        TabControl _tabs;
        ListView _bigList;
        Label _banner;
        /// <summary>
        /// Checkbox per category Id, filled by BuildRows; UpdateTotal and DoClean read the ticked
        /// state from here, while Cat.Selected only sets the starting tick.
        /// </summary>
        Dictionary<string, CheckBox> _checks = new Dictionary<string, CheckBox>();
        /// <summary>
        /// Size label per category Id, rewritten from the scan thread through BeginInvoke.
        /// </summary>
        Dictionary<string, Label> _sizes = new Dictionary<string, Label>();
        /// <summary>
        /// Set while a scan or a clean runs; StartScan returns at once while it is set, and
        /// UpdateTotal keeps the clean button off.
        /// </summary>
        volatile bool _busy;
        /// <summary>
        /// False from the start of a scan until it finishes, so the clean button cannot enable on
        /// partial sizes.
        /// </summary>
        bool _scanned;
        /// <summary>
        /// Bytes freed by the most recent clean, stored on the UI thread when the clean finishes.
        /// </summary>
        long _lastFreed;
        /// <summary>
        /// Guards the large-file scan separately from _busy, so it can run while a category scan is
        /// going.
        /// </summary>
        bool _bigBusy;

        public MainForm()
        {
            Text = "lannotor · C盘清理";
            ClientSize = new Size(820, 700);
            MinimumSize = new Size(820, 700);
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.White;
            Font = new Font("Microsoft YaHei UI", 9f);
            // Uses the executable's own icon for the window; any failure keeps the default icon.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            _cats = Engine.BuildCategories();

            // ---- 横幅 ----
            var banner = new Panel { Dock = DockStyle.Top, Height = 92, BackColor = ColorTranslator.FromHtml("#0B1524") };
            var title = new Label { Text = "lannotor · C盘清理", ForeColor = Color.White, Font = new Font("Microsoft YaHei UI", 16f, FontStyle.Bold), AutoSize = true, Location = new Point(24, 16) };
            banner.Controls.Add(title);
            var sub = new Label { Text = "只清系统垃圾和缓存，不动你的文档、照片、聊天记录", ForeColor = ColorTranslator.FromHtml("#8FA8C8"), AutoSize = true, Location = new Point(25, 54) };
            banner.Controls.Add(sub);
            // The label and the enabled state come from the same elevation check, so the restart
            // button is only clickable when the process is not elevated.
            _btnAdmin = new Button { Text = Sys.IsAdmin() ? "管理员权限：已获得" : "以管理员身份重启", Size = new Size(150, 30),
                Location = new Point(650, 30), FlatStyle = FlatStyle.Flat, ForeColor = ColorTranslator.FromHtml("#9EC0FF") };
            _btnAdmin.FlatAppearance.BorderColor = ColorTranslator.FromHtml("#2A3F5F");
            _btnAdmin.Enabled = !Sys.IsAdmin();
            _btnAdmin.Click += delegate { Sys.RestartAsAdmin(); };
            banner.Controls.Add(_btnAdmin);

            // ---- 磁盘占用条 ----
            var disk = new Panel { Dock = DockStyle.Top, Height = 86, BackColor = Color.White, Padding = new Padding(24, 14, 24, 10) };
            _diskUsed = new Label { AutoSize = true, Font = new Font("Microsoft YaHei UI", 10f, FontStyle.Bold), Location = new Point(24, 14) };
            disk.Controls.Add(_diskUsed);
            _diskFree = new Label { AutoSize = true, ForeColor = ColorTranslator.FromHtml("#6B7A90"), Location = new Point(430, 16) };
            disk.Controls.Add(_diskFree);
            // The fill panel sits at the origin inside the track, and only its width changes, set
            // by UpdateDisk.
            var barBg = new Panel { Location = new Point(24, 48), Size = new Size(770, 12), BackColor = ColorTranslator.FromHtml("#EDF1F7") };
            _diskBarFill = new Panel { Location = new Point(0, 0), Size = new Size(1, 12), BackColor = ColorTranslator.FromHtml("#1668FF") };
            barBg.Controls.Add(_diskBarFill);
            disk.Controls.Add(barBg);
            // The track keeps 24 px of padding on each side as the panel resizes, and the fill is
            // worked out again for the new width.
            disk.Resize += delegate { barBg.Width = disk.ClientSize.Width - 48; UpdateDisk(); };

            // ---- 标签页 ----
            _tabs = new TabControl { Dock = DockStyle.Fill, Font = new Font("Microsoft YaHei UI", 9.5f), Padding = new Point(16, 6) };

            // 标签1：垃圾清理
            var tabClean = new TabPage("垃圾清理") { BackColor = Color.White, Padding = new Padding(0) };
            var bottom = new Panel { Dock = DockStyle.Bottom, Height = 64, BackColor = ColorTranslator.FromHtml("#F7F9FC") };
            _totalLabel = new Label { Text = "已选 0 项", AutoSize = true, Font = new Font("Microsoft YaHei UI", 10f, FontStyle.Bold), Location = new Point(24, 21) };
            bottom.Controls.Add(_totalLabel);
            _btnClean = new Button { Text = "开始清理", Size = new Size(128, 38), Location = new Point(660, 13),
                BackColor = ColorTranslator.FromHtml("#1668FF"), ForeColor = Color.White, FlatStyle = FlatStyle.Flat,
                FlatAppearance = { BorderSize = 0 }, Font = new Font("Microsoft YaHei UI", 10f, FontStyle.Bold), Enabled = false };
            // DoClean does its own filtering and confirmation, so a click with nothing qualifying
            // does nothing.
            _btnClean.Click += delegate { DoClean(); };
            bottom.Controls.Add(_btnClean);
            _btnScan = new Button { Text = "重新扫描", Size = new Size(96, 38), Location = new Point(552, 13), FlatStyle = FlatStyle.Flat };
            _btnScan.Click += delegate { StartScan(); };
            bottom.Controls.Add(_btnScan);
            // Result line for the last clean; StartScan clears it, and DoClean sets it after
            // starting its rescan.
            _banner = new Label { AutoSize = false, Size = new Size(390, 24), AutoEllipsis = true, ForeColor = ColorTranslator.FromHtml("#067647"), Location = new Point(150, 23) };
            bottom.Controls.Add(_banner);

            // Scrollable host for the category rows, which BuildRows places by absolute position.
            _listPanel = new Panel { Dock = DockStyle.Fill, AutoScroll = true, Padding = new Padding(16, 8, 8, 8), BackColor = Color.White };
            tabClean.Controls.Add(_listPanel);
            // Added after the list, so it docks first at the bottom and the Fill panel takes the
            // remaining space.
            tabClean.Controls.Add(bottom);

            // 标签2：大文件
            var tabBig = new TabPage("大文件") { BackColor = Color.White };
            var bigBottom = new Panel { Dock = DockStyle.Bottom, Height = 56, BackColor = ColorTranslator.FromHtml("#F7F9FC") };
            var btnScanBig = new Button { Text = "扫描大文件", Size = new Size(104, 32), Location = new Point(20, 12), FlatStyle = FlatStyle.Flat };
            btnScanBig.Click += delegate { ScanLarge(); };
            bigBottom.Controls.Add(btnScanBig);
            var btnOpen = new Button { Text = "打开所在文件夹", Size = new Size(124, 32), Location = new Point(132, 12), FlatStyle = FlatStyle.Flat };
            btnOpen.Click += delegate { OpenSelected(); };
            bigBottom.Controls.Add(btnOpen);
            var btnDel = new Button { Text = "移到回收站", Size = new Size(110, 32), Location = new Point(264, 12), FlatStyle = FlatStyle.Flat };
            btnDel.Click += delegate { DeleteSelected(); };
            bigBottom.Controls.Add(btnDel);
            // Each item keeps its LargeFile in Tag, which OpenSelected and DeleteSelected read
            // back.
            _bigList = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, MultiSelect = true };
            _bigList.Columns.Add("文件", 360);
            _bigList.Columns.Add("大小", 90);
            _bigList.Columns.Add("所在目录", 300);
            _bigList.DoubleClick += delegate { OpenSelected(); };
            tabBig.Controls.Add(_bigList);
            tabBig.Controls.Add(bigBottom);

            // 标签3：说明
            var tabHelp = new TabPage("说明") { BackColor = Color.White };
            var help = new Label { Dock = DockStyle.Fill, Padding = new Padding(28, 20, 28, 20), Font = new Font("Microsoft YaHei UI", 9.5f), ForeColor = ColorTranslator.FromHtml("#334155") };
            help.Text =
                "这个工具做什么\r\n" +
                "  扫描并清理系统临时文件、浏览器缓存、缩略图、更新残留等“删了不影响使用”的内容；\r\n" +
                "  同时列出 C 盘里的大文件，由你决定是否移入回收站。\r\n\r\n" +
                "它不会做什么\r\n" +
                "  不扫描、不删除你的文档、照片、视频、微信/QQ 聊天记录；\r\n" +
                "  不修改系统设置（关闭休眠需要你单独勾选并确认）；\r\n" +
                "  不上传任何文件，不联网。\r\n\r\n" +
                "清理前\r\n" +
                "  每一项都会先显示大小，只有你勾选的才会被清理；\r\n" +
                "  建议关闭浏览器后再清理浏览器缓存；\r\n" +
                "  回收站清空后不可恢复，请确认里面没有要留的东西。\r\n\r\n" +
                "出问题找谁\r\n" +
                "  服务热线 000 0000 0000（微信 helpdesk0000），云南 16 州市可上门，全国可远程。\r\n";
            tabHelp.Controls.Add(help);

            _tabs.TabPages.Add(tabClean);
            _tabs.TabPages.Add(tabBig);
            _tabs.TabPages.Add(tabHelp);
            // Docking is laid out starting from the last-added control, so the banner takes the
            // very top, the disk panel sits under it, and the tabs fill the rest.
            Controls.Add(_tabs);
            Controls.Add(disk);
            Controls.Add(banner);

            // ---- 底部状态栏 ----
            var status = new Panel { Dock = DockStyle.Bottom, Height = 34, BackColor = ColorTranslator.FromHtml("#F7F9FC") };
            _status = new Label { Text = "准备就绪", AutoSize = true, ForeColor = ColorTranslator.FromHtml("#6B7A90"), Location = new Point(16, 8) };
            status.Controls.Add(_status);
            _btnLog = new Button { Text = "打开日志", Size = new Size(84, 24), Location = new Point(720, 5), FlatStyle = FlatStyle.Flat };
            // Opens the log folder in Explorer; a failure to start it is ignored.
            _btnLog.Click += delegate { try { Process.Start("explorer.exe", Log.Dir); } catch { } };
            status.Controls.Add(_btnLog);
            // The marquee bar is hidden and stopped at rest; scan and clean show it and set a
            // speed of 30 while they run.
            _progress = new ProgressBar { Dock = DockStyle.Bottom, Height = 4, Style = ProgressBarStyle.Marquee, MarqueeAnimationSpeed = 0, Visible = false };
            // The progress strip is added last, so it docks first along the bottom edge with the
            // status bar above it.
            Controls.Add(status);
            Controls.Add(_progress);

            // Work starts only once the form loads: disk figures, then rows, then a scan.
            // BuildRows must run before StartScan, because the scan's UI callbacks look up the
            // size labels it creates. A StartTab of 1 opens the large-file tab and scans there
            // instead.
            Load += delegate
            {
                UpdateDisk();
                BuildRows();
                if (Program.StartTab == 1) { _tabs.SelectedIndex = 1; ScanLarge(); }
                else StartScan();
            };
        }

        /// <summary>
        /// Reads the drive holding the system directory and shows used, total and free space plus a
        /// proportional fill. Example: 60 GB used of 240 GB gives pct 25, and a 770 px track gives
        /// a fill of 770 * 25 / 100 = 192 px. A zero total throws at the integer percentage; the
        /// catch then leaves the bar as it was.
        /// </summary>
        void UpdateDisk()
        {
            try
            {
                var drive = new DriveInfo(Path.GetPathRoot(Environment.SystemDirectory));
                long total = drive.TotalSize, free = drive.TotalFreeSpace, used = total - free;
                _diskUsed.Text = string.Format("C 盘已用 {0} / 共 {1}", Bytes(used), Bytes(total));
                _diskFree.Text = string.Format("剩余 {0}（{1:F1}%）", Bytes(free), free * 100.0 / total);
                int pct = (int)(used * 100 / total);
                var parent = _diskBarFill.Parent;
                // The fill never shrinks below 1 px, so a nearly empty drive still shows a sliver.
                if (parent != null) _diskBarFill.Width = Math.Max(1, parent.Width * pct / 100);
            }
            catch { }
        }

        /// <summary>
        /// Recreates one 58 px row per category, spaced 60 px apart from y = 4, so the third row
        /// sits at y = 124. Both dictionaries are cleared first to stay in step with the new
        /// controls. Every size label restarts at its placeholder text until the next scan.
        /// </summary>
        void BuildRows()
        {
            _listPanel.Controls.Clear();
            _checks.Clear();
            _sizes.Clear();
            int y = 4;
            foreach (var c in _cats)
            {
                var row = new Panel { Location = new Point(14, y), Size = new Size(760, 58), BackColor = Color.White };
                var cb = new CheckBox
                {
                    Text = c.Name, Font = new Font("Microsoft YaHei UI", 10f, FontStyle.Bold),
                    AutoSize = false, Size = new Size(300, 24), Location = new Point(4, 8), Checked = c.Selected,
                    Tag = c
                };
                // When the process is not elevated, categories that need admin are unticked and
                // locked whatever their Selected default, so they cannot join a clean.
                if (c.NeedAdmin && !Sys.IsAdmin()) { cb.Checked = false; cb.Enabled = false; }
                // Every tick change re-prices the selection.
                cb.CheckedChanged += delegate { UpdateTotal(); };
                row.Controls.Add(cb);

                var desc = new Label
                {
                    Text = c.Desc, AutoSize = false, Size = new Size(520, 20), Location = new Point(24, 32),
                    ForeColor = ColorTranslator.FromHtml("#6B7A90"), Font = new Font("Microsoft YaHei UI", 8.5f)
                };
                row.Controls.Add(desc);

                // The badge adds an admin note when needed and is coloured by Level: green for 0,
                // amber for 1, red for anything else.
                var badge = new Label
                {
                    Text = c.Badge + (c.NeedAdmin ? " · 需管理员" : ""), AutoSize = false, Size = new Size(220, 20), Location = new Point(536, 34),
                    TextAlign = ContentAlignment.MiddleRight, Font = new Font("Microsoft YaHei UI", 8.5f),
                    ForeColor = c.Level == 0 ? ColorTranslator.FromHtml("#067647") : c.Level == 1 ? ColorTranslator.FromHtml("#B54708") : ColorTranslator.FromHtml("#B42318")
                };
                row.Controls.Add(badge);

                var size = new Label
                {
                    Text = "待扫描", AutoSize = false, Size = new Size(160, 24), Location = new Point(596, 8),
                    TextAlign = ContentAlignment.MiddleRight, Font = new Font("Microsoft YaHei UI", 10f, FontStyle.Bold),
                    ForeColor = ColorTranslator.FromHtml("#111827")
                };
                row.Controls.Add(size);

                var sep = new Panel { Height = 1, Width = 740, Location = new Point(4, 56), BackColor = ColorTranslator.FromHtml("#EEF2F7") };
                row.Controls.Add(sep);

                _listPanel.Controls.Add(row);
                _checks[c.Id] = cb;
                _sizes[c.Id] = size;
                y += 60;
            }
            // Scrolls back to the first row after a rebuild; a failure here is ignored.
            if (_listPanel.Controls.Count > 0) try { _listPanel.ScrollControlIntoView(_listPanel.Controls[0]); } catch { }
        }

        /// <summary>
        /// Sizes the categories one by one, in list order, on a background thread, posting each
        /// row's result to the UI as soon as it is known. Scan and clean are locked before the
        /// thread starts. Only the final posted delegate unlocks them and recomputes the total, so
        /// UpdateTotal sees complete sizes.
        /// </summary>
        void StartScan()
        {
            if (_busy) return;
            _busy = true;
            _btnScan.Enabled = false; _btnClean.Enabled = false;
            _progress.Visible = true; _progress.MarqueeAnimationSpeed = 30;
            _status.Text = "正在扫描…";
            _banner.Text = "";
            // Clearing _scanned stops UpdateTotal from enabling cleaning while sizes are still
            // coming in.
            _scanned = false;
            var th = new Thread(() =>
            {
                var sw = Stopwatch.StartNew();
                foreach (var c in _cats)
                {
                    // When the program is not elevated, categories that need admin and have a
                    // Special action are skipped rather than scanned. They are marked scanned with
                    // size 0 and Denied = 1, so they never add to the selected total, and their row
                    // shows "—" like any other empty row.
                    if (c.Special != null && c.NeedAdmin && !Sys.IsAdmin()) { c.Size = 0; c.Scanned = true; c.Denied = 1; }
                    else Engine.Scan(c, sw);
                    // 更新界面上该项的大小
                    var captured = c;
                    // Each delegate closes over its own copy of the category. If BeginInvoke
                    // throws, as when the form's handle is gone, that update is skipped.
                    try
                    {
                        BeginInvoke((MethodInvoker)delegate
                        {
                            Label lbl = _sizes[captured.Id];
                            // A zero size shows a dash rather than 0 B.
                            if (lbl != null) lbl.Text = captured.Size > 0 ? Bytes(captured.Size) : "—";
                            _status.Text = "正在扫描：" + captured.Name;
                        });
                    }
                    catch { }
                }
                try
                {
                    BeginInvoke((MethodInvoker)delegate
                    {
                        _busy = false; _scanned = true;
                        _progress.Visible = false; _progress.MarqueeAnimationSpeed = 0;
                        _btnScan.Enabled = true; _btnClean.Enabled = true;
                        _status.Text = "扫描完成，确认勾选后点「开始清理」";
                        UpdateTotal();
                    });
                }
                catch { }
            }) { IsBackground = true };
            // The thread is a background thread, so it does not keep the process alive after the
            // window closes.
            th.Start();
        }

        /// <summary>
        /// Sums the Size of every ticked category but counts only the ticked ones with a non-zero
        /// size. Example: ticked sizes of 300 MB, 0 and 1.2 GB give n = 2. The clean button is
        /// enabled only after a finished scan, with something to free and no work running, and its
        /// caption shows the total when there is one.
        /// </summary>
        void UpdateTotal()
        {
            long sum = 0; int n = 0;
            foreach (var c in _cats)
            {
                CheckBox cb;
                if (_checks.TryGetValue(c.Id, out cb) && cb.Checked) { sum += c.Size; if (c.Size > 0) n++; }
            }
            _totalLabel.Text = string.Format("已选 {0} 项 · 预计释放 {1}", n, Bytes(sum));
            _btnClean.Text = sum > 0 ? "清理 " + Bytes(sum) : "开始清理";
            _btnClean.Enabled = _scanned && sum > 0 && !_busy;
        }

        /// <summary>
        /// Collects the categories that are ticked and have a non-zero size, asks for confirmation
        /// with each one's size listed, then cleans them on a background thread. Nothing happens if
        /// nothing qualifies or the dialog is not confirmed.
        /// </summary>
        void DoClean()
        {
            var chosen = new List<Cat>();
            long sum = 0;
            foreach (var c in _cats)
            {
                CheckBox cb;
                if (_checks.TryGetValue(c.Id, out cb) && cb.Checked && c.Size > 0) { chosen.Add(c); sum += c.Size; }
            }
            if (chosen.Count == 0) return;

            var sb = new System.Text.StringBuilder();
            sb.AppendLine("将清理以下 " + chosen.Count + " 项，预计释放 " + Bytes(sum) + "：");
            sb.AppendLine();
            foreach (var c in chosen) sb.AppendLine("· " + c.Name + "  " + Bytes(c.Size));
            sb.AppendLine();
            sb.AppendLine("说明：只删除这些位置的缓存与临时文件，不会动你的文档和照片。");
            // Extra warnings are added only for the categories with Id recycle and hibernate.
            if (chosen.Find(delegate(Cat c) { return c.Id == "recycle"; }) != null)
                sb.AppendLine("注意：回收站清空后不可恢复。");
            if (chosen.Find(delegate(Cat c) { return c.Id == "hibernate"; }) != null)
                sb.AppendLine("注意：关闭休眠后，「休眠」功能将不可用（可随时用 powercfg -h on 恢复）。");

            var ans = MessageBox.Show(sb.ToString(), "确认清理", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning);
            if (ans != DialogResult.OK) return;

            // Sets the busy flag and disables both buttons before the thread starts, so no scan or
            // second clean can begin meanwhile.
            _busy = true;
            _btnClean.Enabled = false; _btnScan.Enabled = false;
            _progress.Visible = true; _progress.MarqueeAnimationSpeed = 30;
            _status.Text = "正在清理…";
            var th = new Thread(delegate()
            {
                long freed = 0;
                int deleted = 0, failed = 0;
                foreach (var c in chosen)
                {
                    // Each category overwrites deleted and failed, so each log line carries only
                    // that category's counts, while freed accumulates across all of them.
                    long one = Engine.Clean(c, out deleted, out failed);
                    freed += one;
                    Log.W(string.Format("clean {0}: freed={1} deleted={2} failed={3}", c.Id, one, deleted, failed));
                }
                try
                {
                    // On the UI thread, this unlocks, records the freed total and starts a rescan,
                    // then colours the banner green if anything was freed or amber otherwise.
                    BeginInvoke((MethodInvoker)delegate
                    {
                        _busy = false; _lastFreed = freed;
                        _progress.Visible = false;
                        _btnScan.Enabled = true;
                        _status.Text = "清理完成";
                        // This must run after _busy is cleared above, or StartScan would return at
                        // once, and before the banner is set, since StartScan clears it. The rescan
                        // refreshes every size after cleaning.
                        StartScan();   // 再扫一次确认
                        if (freed > 0)
                        {
                            _banner.Text = string.Format("已释放 {0}，建议重启一次让系统回收", Bytes(freed));
                            _banner.ForeColor = ColorTranslator.FromHtml("#067647");
                        }
                        else
                        {
                            _banner.Text = "没有可释放的空间（文件可能正在使用，关闭相关程序后再试）";
                            _banner.ForeColor = ColorTranslator.FromHtml("#B54708");
                        }
                        // Refreshes the disk bar right after the clean, without waiting for the
                        // rescan.
                        UpdateDisk();
                    });
                }
                catch { }
            });
            th.IsBackground = true;
            th.Start();
        }

        /// <summary>
        /// Clears the list and runs Engine.FindLargeFiles on a background thread, then fills the
        /// list on the UI thread with path, size and folder. The wait cursor and _bigBusy are reset
        /// in that same callback. The status messages describe the results as files over 200 MB.
        /// </summary>
        void ScanLarge()
        {
            // A second click while a scan runs is ignored, so two scans never both add their rows.
            if (_bigBusy) return;
            _bigBusy = true;
            _bigList.Items.Clear();
            _status.Text = "正在扫描大文件（只列出，不会自动删）…";
            Cursor = Cursors.WaitCursor;
            var th = new Thread(delegate()
            {
                var cts = new CancellationTokenSource();
                var files = Engine.FindLargeFiles(200, 40, cts);
                try
                {
                    BeginInvoke((MethodInvoker)delegate
                    {
                        Cursor = Cursors.Default; _bigBusy = false;
                        foreach (var f in files)
                        {
                            var it = new ListViewItem(f.Path);
                            it.SubItems.Add(Bytes(f.Size));
                            it.SubItems.Add(Path.GetDirectoryName(f.Path));
                            // Tag keeps the LargeFile for the open and delete actions.
                            it.Tag = f;
                            _bigList.Items.Add(it);
                        }
                        _status.Text = files.Count == 0 ? "没有发现超过 200MB 的大文件" : string.Format("发现 {0} 个大文件（>200MB），双击可打开所在文件夹", files.Count);
                    });
                }
                catch { }
            });
            th.IsBackground = true;
            th.Start();
        }

        /// <summary>
        /// Uses only the first selected item and asks Explorer to open its folder with the file
        /// highlighted; an item without a LargeFile tag is ignored.
        /// </summary>
        void OpenSelected()
        {
            if (_bigList.SelectedItems.Count == 0) return;
            var f = _bigList.SelectedItems[0].Tag as LargeFile;
            if (f == null) return;
            try { Process.Start("explorer.exe", "/select,\"" + f.Path + "\""); } catch { }
        }

        /// <summary>
        /// Lists the selected files with their total for confirmation, then sends each one to the
        /// recycle bin through Sys.ToRecycleBin. Rows whose file moved are removed and logged, and
        /// rows that fail are counted and stay in the list. The disk bar is refreshed either way.
        /// </summary>
        void DeleteSelected()
        {
            if (_bigList.SelectedItems.Count == 0) return;
            var sb = new System.Text.StringBuilder();
            long sum = 0;
            foreach (ListViewItem it in _bigList.SelectedItems)
            {
                var f = it.Tag as LargeFile;
                if (f == null) continue;
                sb.AppendLine("· " + Path.GetFileName(f.Path) + "  " + Bytes(f.Size));
                sum += f.Size;
            }
            var ans = MessageBox.Show("以下文件将移到回收站（可恢复）：\r\n\r\n" + sb + "\r\n合计 " + Bytes(sum), "确认移入回收站", MessageBoxButtons.OKCancel, MessageBoxIcon.Question);
            if (ans != DialogResult.OK) return;
            int failed = 0;
            foreach (ListViewItem it in _bigList.SelectedItems)
            {
                var f = it.Tag as LargeFile;
                if (f == null) continue;
                if (Sys.ToRecycleBin(f.Path))
                {
                    _bigList.Items.Remove(it);
                    Log.W("recycle " + f.Path);
                }
                else failed++;
            }
            UpdateDisk();
            _status.Text = failed == 0 ? "已移到回收站，可在回收站恢复" : failed + " 个文件未能移到回收站（可能正在使用），仍留在列表中";
        }

        /// <summary>
        /// Formats with 1024-based units: one decimal for GB and MB, none for KB, and a raw count
        /// below 1024. Examples: 1,610,612,736 gives 1.5 GB, 5,000 gives 5 KB (4.88 rounded), and
        /// 1,023 gives 1023 B.
        /// </summary>
        static string Bytes(long b)
        {
            if (b >= 1024L * 1024 * 1024) { double v = b / 1024.0 / 1024 / 1024; return v.ToString("0.0") + " GB"; }
            if (b >= 1024L * 1024) { double v = b / 1024.0 / 1024; return v.ToString("0.0") + " MB"; }
            if (b >= 1024L) return (b / 1024.0).ToString("0") + " KB";
            return b + " B";
        }
    }
}
