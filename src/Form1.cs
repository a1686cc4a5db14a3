/*
 * Lists the PC's serial ports in a tree that a timer refreshes, collects line settings, baud
 * rates, a station range and a reply timeout, and finds devices by sending Modbus RTU function 03
 * reads of eight holding registers at address 2000, then matching the returned ASCII text against
 * a fixed list of model names. Scan opens the port once per checked baud and queries every station
 * ID in the range, while Auto Connect sends one read to address 0 per baud and takes the first
 * valid reply. Both paths end the same way: a long-lived SerialPort is opened and kept in the
 * _active fields, this window is hidden, and the matching model window is shown modally with that
 * port. When that window closes, the port is closed and the tree is refreshed. SetBusy disables
 * the controls and pauses the port timer while any probe runs, so the UI cannot start a second
 * operation on the same COM port.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace SelviNia
{
    public partial class Form1 : Form
    {
        // 左窗口不固定像素宽，而是按比例计算 Ports 宽度
        private const float LEFT_PORTS_RATIO = 0.23f;
        /// <summary>
        /// Share of the inner splitter width given to the settings column, e.g. 918 px gives
        /// (int)(918*0.34) = 312 px, before the same clamping.
        /// </summary>
        private const float RIGHT_MID_RATIO = 0.34f; // center(configuration) ratio within Response(right) side

        /// <summary>
        /// Outer splitter: the port tree sits in Panel1 and splitRight fills Panel2.
        /// </summary>
        private SplitContainer split = null!;
        /// <summary>
        /// Inner splitter inside split.Panel2, with the settings column on its left and the baud
        /// grid, buttons and result list on its right.
        /// </summary>
        private SplitContainer splitRight = null!;   // 左右分割
        private TreeView tvPorts = null!;            // 左侧树状 COM 列表

        private GroupBox gbModbus = null!;
        private CheckBox cbRtu = null!;
        private CheckBox cbAscii = null!;

        private GroupBox gbStation = null!;
        private NumericUpDown nudFrom = null!;
        private NumericUpDown nudTo = null!;

        private GroupBox gbSettings = null!;
        private RadioButton rbN81 = null!, rbE81 = null!, rbO81 = null!;
        private RadioButton rbN82 = null!, rbE82 = null!, rbO82 = null!;

        private GroupBox gbBaud = null!;
        /// <summary>
        /// Maps each offered baud value to its checkbox; BuildUi fills it and GetSelectedBauds
        /// reads the checked keys.
        /// </summary>
        private readonly Dictionary<int, CheckBox> baudChecks = new Dictionary<int, CheckBox>();

        private GroupBox gbTimeout = null!;
        private NumericUpDown nudTimeoutMs = null!;

        private Button btnScan = null!, btnConnect = null!, btnAutoConnect = null!;

        // 自动连接说明（提示框）
        private Label lblAutoConnectHint = null!;

        private Label lblStatus = null!;
        private ProgressBar prog = null!;
        private ListView lvFound = null!;

        /// <summary>
        /// WinForms timer, so ticks run on the UI thread; SetBusy and Cleanup stop it.
        /// </summary>
        private readonly System.Windows.Forms.Timer _portsTimer = new System.Windows.Forms.Timer();
        /// <summary>
        /// Re-entrancy guard for RefreshPortsAsync, because a timer tick or the Shown handler can
        /// call it while an earlier call is still awaiting.
        /// </summary>
        private volatile bool _refreshingPorts = false;
        /// <summary>
        /// Sorted port names as of the last detected change; comparing against it decides whether
        /// friendly names are queried again.
        /// </summary>
        private string[] _lastPortsSnapshot = Array.Empty<string>();
        /// <summary>
        /// COM name to display text, with case-insensitive keys; the whole dictionary is replaced
        /// when the port list changes, never edited in place.
        /// </summary>
        private Dictionary<string, string> _lastFriendlyNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Connection state: _activePort, _activeComName, _activeSlaveId and _activeBaud are set
        /// together after a verified probe and cleared together by Disconnect. OpenDeviceUiAsync
        /// refuses to run unless all four are set and the port is open.
        /// </summary>
        private SerialPort? _activePort;
        private string? _activeComName;
        private int? _activeSlaveId;
        private int? _activeBaud;

        /// <summary>
        /// Line settings of the current connection; Disconnect does not clear them, and they are
        /// only read after OpenDeviceUiAsync has checked the other _active fields.
        /// </summary>
        private Parity _activeParity;
        private StopBits _activeStopBits;

        /// <summary>
        /// Token source of the latest scan; it is cancelled when a new scan starts or the form
        /// closes.
        /// </summary>
        private CancellationTokenSource? _scanCts;
        /// <summary>
        /// Mirrors the last SetBusy argument so that UpdateConnectButtonState and Disconnect can
        /// apply it without being passed it.
        /// </summary>
        private bool _busy = false;

        public Form1()
        {
            Text = "SelviNia V1.32";
            StartPosition = FormStartPosition.CenterScreen;
            AutoScaleMode = AutoScaleMode.Dpi;

            // 全屏后窗口高度设为屏幕 45%（宽度按比例计算，避免变形）
            ApplyAdaptiveWindowSize();

            // Set before BuildUi because the title and hint labels build their fonts from
            // Font.FontFamily.
            Font = new Font("Segoe UI", 10F);

            // BuildUi must run before WireEvents, since the handlers attach to controls that
            // BuildUi creates.
            BuildUi();
            WireEvents();

            // 首次显示/DPI变化后强制右侧列表刷新列宽
            Shown += (_, __) =>
            {
                // 首次用户真正能看到 UI 时做几次“回合刷新”
                BeginInvoke(new Action(() =>
                {
                    // Each BeginInvoke queues the next call behind the messages already posted, so
                    // the column refresh runs on three successive message-loop turns after first
                    // show and catches layout passes that finish late.
                    ForceHideListViewHScroll();
                    BeginInvoke(new Action(() =>
                    {
                        ForceHideListViewHScroll();
                        BeginInvoke(new Action(ForceHideListViewHScroll));
                    }));
                }));
            };

            // Ports are polled every 1200 ms; each tick enumerates names off the UI thread, and
            // only a change triggers the friendly-name query.
            _portsTimer.Interval = 1200;
            _portsTimer.Tick += async (_, __) => await RefreshPortsAsync();
            _portsTimer.Start();

            // Also refreshes at first show, so the tree fills without waiting for the first tick.
            this.Shown += async (_, __) => await RefreshPortsAsync();
            // Closing cancels any scan, stops the timer and releases the active port.
            FormClosing += (_, __) => Cleanup();
        }

        /// <summary>
        /// Sizes the client area to at most 45% of the working area while keeping width = height *
        /// 1.6842105. Example on a 1920×1040 working area: baseW 864, baseH 468, targetH 513
        /// exceeds 468, so the size becomes 788×468, and the floors then raise it to 900×650.
        /// </summary>
        private void ApplyAdaptiveWindowSize()
        {
            // Uses the screen under the mouse pointer; WorkingArea excludes the taskbar.
            var screen = Screen.FromPoint(Cursor.Position).WorkingArea;

            // 逻辑宽度 = 高度 * 1.6842105
            const float AspectRatio = 1.6842105f;

            // 基准：不一定要强制最大化，但窗口就是按 45% 来定
            int baseW = (int)(screen.Width * 0.45);
            // Worked values come from the example above: (int)(1040*0.45) = 468.
            int baseH = (int)(screen.Height * 0.45);

            // 先按宽度 45% 计算高度
            int targetW = baseW;
            int targetH = (int)(targetW / AspectRatio);

            // 如果高度超过 45%，就反过来按高度 45% 限制，宽度会减小（保持比例）
            if (targetH > baseH)
            {
                targetH = baseH;
                // Width is recomputed from the capped height, so the ratio still holds before the
                // floors apply.
                targetW = (int)(targetH * AspectRatio);
            }

            // 最终安全边界（防止太小）
            targetW = Math.Max(900, targetW);
            // The floors apply after the ratio, so on small screens the result no longer keeps the
            // ratio exactly.
            targetH = Math.Max(650, targetH);

            ClientSize = new Size(targetW, targetH);

            // MinimumSize：按宽度 70% 计算，高度超过 70% 时按高度限制（保持比例）
            int minW = (int)(screen.Width * 0.70);
            // Same ratio logic at 70%. On 1920×1040: minW 1344 gives minH 798, which is above maxH
            // 728, so the minimum becomes 1226×728. This MinimumSize limits the outer window,
            // while ClientSize above excludes the borders; WinForms enlarges a form whose current
            // size is below a newly set MinimumSize.
            int minH = (int)(minW / AspectRatio);
            int maxH = (int)(screen.Height * 0.70);
            if (minH > maxH)
            {
                minH = maxH;
                minW = (int)(minH * AspectRatio);
            }

            MinimumSize = new Size(Math.Max(900, minW), Math.Max(650, minH));
        }

        // ListView 调整后强制显示新列宽，消除横向滚动条
        private void AdjustFoundColumnWidth()
        {
            // Early returns let this be queued freely from resize, Shown and handle events,
            // whatever state the list is in.
            if (lvFound == null) return;

            // 仅在 Details 视图下有效
            if (lvFound.View != View.Details) return;
            if (lvFound.Columns.Count == 0) return;

            int width = lvFound.ClientSize.Width;

            // 留一点边距，避免触发滚动条
            width = Math.Max(50, width - 2);

            // 列宽应用到视图
            lvFound.Columns[0].Width = width;

            // 立即刷新显示（解决界面只显示局部的问题）
            lvFound.Invalidate(true);
            // Invalidate(true) also repaints child windows such as the header, and Update paints
            // them now instead of at the next idle.
            lvFound.Update();
        }

        // 禁用后重新启用 Scrollable，强制 WinForms 重算滚动条
        private void ForceHideListViewHScroll()
        {
            // Needs a live window handle, because toggling Scrollable acts on the native control.
            if (lvFound == null || lvFound.IsDisposed) return;
            if (!lvFound.IsHandleCreated) return;

            // 仅 Details 视图 + 至少1列才有意义
            if (lvFound.View != System.Windows.Forms.View.Details || lvFound.Columns.Count == 0) return;

            // 先把列宽写进去（确保立即视觉上只剩右侧一点点灰带）
            AdjustFoundColumnWidth();

            // Turning Scrollable off and back on changes the control's window style twice, making
            // it recompute its scroll bars against the width just written; the value ends up equal
            // to the saved one.
            bool saved = lvFound.Scrollable;
            lvFound.Scrollable = false;
            lvFound.Scrollable = saved;

            // 再强制一次（防止 Scrollable 切换后 WinForms 又重新计算出新的列宽/滚动范围）
            AdjustFoundColumnWidth();
            lvFound.Refresh();
        }

        /// <summary>
        /// Keeps the one column at list width: on every resize, over several message turns after
        /// the handle is created, after the list becomes visible, and by vetoing column resizes.
        /// </summary>
        private void HookFoundListNoHScroll()
        {
            // 挂在类里：确保 Shown 和 DPI 变化后都能刷新
            lvFound.SizeChanged += (_, __) => AdjustFoundColumnWidth();

            // 如果内部确实要更新列宽，强制：我们自己控制
            lvFound.ColumnWidthChanging += (_, e) =>
            {
                // Cancelling stops header-divider drags and other width changes; NewWidth carries
                // the same fill width that AdjustFoundColumnWidth uses.
                e.Cancel = true;
                e.NewWidth = Math.Max(50, lvFound.ClientSize.Width - 2);
            };

            // 当 ListView 句柄创建/首次可见时，额外强刷一次（解决启动后要移动/缩小窗口才正常）
            lvFound.HandleCreated += (_, __) =>
            {
                // Three passes on successive message-loop turns, because sizes can still change
                // after the handle first appears.
                BeginInvoke(new Action(() =>
                {
                    AdjustFoundColumnWidth();
                    BeginInvoke(new Action(() =>
                    {
                        AdjustFoundColumnWidth();
                        BeginInvoke(new Action(AdjustFoundColumnWidth));
                    }));
                }));
            };

            lvFound.VisibleChanged += (_, __) =>
            {
                // Runs only on becoming visible, not on hiding, with two deferred passes.
                if (lvFound.Visible)
                {
                    BeginInvoke(new Action(() =>
                    {
                        AdjustFoundColumnWidth();
                        BeginInvoke(new Action(AdjustFoundColumnWidth));
                    }));
                }
            };
        }

        private void BuildUi()
        {
            // 左侧端口树 + 右侧内容
            split = new SplitContainer
            {
                Dock = DockStyle.Fill,
                FixedPanel = FixedPanel.None,
                SplitterWidth = 6,
                IsSplitterFixed = true
            };
            // With IsSplitterFixed the user cannot drag either splitter; positions come only from
            // ApplyLayout.
            this.Controls.Add(split);

            // ApplyLayout clamps splitter distances to these minimums: 240 px for the tree and 520
            // px for the right side.
            split.Panel1MinSize = 240;
            split.Panel2MinSize = 520;

            // 右侧内部再分成 Modbus Setting + Found/Baud
            // 内部只留一个中间分割条（左：配置；右：波特率+扫描+列表）
            splitRight = new SplitContainer
            {
                Dock = DockStyle.Fill,
                FixedPanel = FixedPanel.None,
                SplitterWidth = 6,
                IsSplitterFixed = true
            };
            split.Panel2.Controls.Add(splitRight);

            // The inner splitter uses the same minimums for the settings column and the list side.
            splitRight.Panel1MinSize = 240;
            splitRight.Panel2MinSize = 520;

            // SplitterDistance 必须按“可用区域”来设置（全屏后能显示更多内容）
            Shown += (_, __) => BeginInvoke(new Action(() => ApplyLayout(setInitial: true)));
            Resize += (_, __) => ApplyLayout(setInitial: false);

            // =================== LEFT: TreeView -> Ports ===================
            var lblTitle = new Label
            {
                Text = "Ports",
                Dock = DockStyle.Top,
                Padding = new Padding(10, 10, 10, 10),
                Height = 46,
                Font = new Font(Font.FontFamily, 12f, FontStyle.Bold)
            };

            tvPorts = new TreeView
            {
                Dock = DockStyle.Fill,
                HideSelection = false,
                Scrollable = true
            };

            var leftWrap = new Panel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(0, 6, 0, 0)
            };
            leftWrap.Controls.Add(tvPorts);

            // The last control added docks first, so lblTitle takes the top strip and leftWrap
            // fills the rest.
            split.Panel1.Controls.Add(leftWrap);
            split.Panel1.Controls.Add(lblTitle);

            // =================== RIGHT TOP: Modbus Setting (separate area) ===================
            var panelModbusSetting = new Panel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(12, 12, 6, 12)
            };
            splitRight.Panel1.Controls.Add(panelModbusSetting);

            gbModbus = new GroupBox { Text = "Modbus", Width = 280, Height = 90 };
            cbRtu = new CheckBox { Text = "RTU", Checked = true, Location = new Point(12, 32), AutoSize = true };
            cbAscii = new CheckBox { Text = "ASCII (Not supported)", Location = new Point(90, 32), AutoSize = true, Enabled = false };
            gbModbus.Controls.Add(cbRtu);
            gbModbus.Controls.Add(cbAscii);

            gbTimeout = new GroupBox { Text = "Response Timeout", Width = 280, Height = 95 };

            // Milliseconds from 50 to 5000 in steps of 50, used as the read and write timeout of
            // every probe port. A silent station costs one full timeout, so scanning IDs 1–10 at
            // one baud with no devices takes about 10×250 ms = 2.5 s.
            nudTimeoutMs = new NumericUpDown
            {
                Minimum = 50,
                Maximum = 5000,
                Value = 250,
                Increment = 50,
                Location = new Point(12, 38),
                Width = 140
            };

            var lblMs = new Label { Text = "ms", Location = new Point(160, 41), AutoSize = true };

            gbTimeout.Controls.Add(nudTimeoutMs);
            gbTimeout.Controls.Add(lblMs);

            gbStation = new GroupBox { Text = "Station ID (1-255)", Width = 280, Height = 130 };

            var lblFrom = new Label { Text = "From", Location = new Point(12, 34), AutoSize = true };
            var lblTo = new Label { Text = "To", Location = new Point(12, 78), AutoSize = true };

            // Station range 1–255; ScanAsync swaps the bounds when From is above To.
            nudFrom = new NumericUpDown
            {
                Minimum = 1,
                Maximum = 255,
                Value = 1,
                Location = new Point(75, 30),
                Width = 140
            };

            nudTo = new NumericUpDown
            {
                Minimum = 1,
                Maximum = 255,
                Value = 10,
                Location = new Point(75, 74),
                Width = 140
            };

            gbStation.Controls.AddRange(new Control[] { lblFrom, nudFrom, lblTo, nudTo });

            gbSettings = new GroupBox { Text = "Settings", Width = 280, Height = 150 };

            // Only one of the six radio buttons can be checked; GetSelectedSerialSettings maps
            // them, with n,8,1 as the default.
            rbN81 = new RadioButton { Text = "n,8,1", Location = new Point(12, 32), AutoSize = true, Checked = true };
            rbE81 = new RadioButton { Text = "e,8,1", Location = new Point(140, 32), AutoSize = true };
            rbO81 = new RadioButton { Text = "o,8,1", Location = new Point(12, 62), AutoSize = true };
            rbN82 = new RadioButton { Text = "n,8,2", Location = new Point(140, 62), AutoSize = true };
            rbE82 = new RadioButton { Text = "e,8,2", Location = new Point(12, 92), AutoSize = true };
            rbO82 = new RadioButton { Text = "o,8,2", Location = new Point(140, 92), AutoSize = true };

            gbSettings.Controls.AddRange(new Control[] { rbN81, rbE81, rbO81, rbN82, rbE82, rbO82 });

            var col = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                AutoScroll = true,
                Padding = new Padding(0, 0, 0, 0)
            };
            col.Controls.Add(gbModbus);
            col.Controls.Add(gbTimeout);
            col.Controls.Add(gbStation);
            col.Controls.Add(gbSettings);

            panelModbusSetting.Controls.Add(col);

            // =================== RIGHT BOTTOM: Baud Rate + Scan + Found Devices + Connect (Auto) ===================
            var panelFound = new Panel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(6, 12, 12, 12)
            };
            splitRight.Panel2.Controls.Add(panelFound);

            gbBaud = new GroupBox { Text = "Baud Rate (bps)", Height = 180, Dock = DockStyle.Fill };

            // Ten rates; only 9600 starts checked and carries the Init* label.
            int[] bauds = { 1200, 2400, 4800, 9600, 14400, 19200, 28800, 38400, 57600, 115200 };
            int x0 = 12, x1 = 220, x2 = 430, y0 = 30, dy = 30;

            for (int i = 0; i < bauds.Length; i++)
            {
                int b = bauds[i];
                bool isInit = (b == 9600);

                var cb = new CheckBox
                {
                    Text = (b == 9600) ? "9600 (Init*)" : b.ToString(),
                    Checked = isInit,
                    AutoSize = true
                };

                // Three-column grid: indices 0–3 go to column 0, 4–7 to column 1, 8–9 to column 2.
                // E.g. i=5 (19200) lands in column 1, row 1, at (220, 60).
                int colIndex = (i < 4) ? 0 : (i < 8 ? 1 : 2);

                int row;
                switch (colIndex)
                {
                    case 0: row = i; break;
                    case 1: row = i - 4; break;
                    default: row = i - 8; break;
                }

                cb.Location = new Point((colIndex == 0 ? x0 : (colIndex == 1 ? x1 : x2)), y0 + row * dy);
                gbBaud.Controls.Add(cb);
                // Keyed by the numeric rate, so GetSelectedBauds returns rates, not labels.
                baudChecks[b] = cb;
            }

            btnScan = new Button { Text = "Scan", Width = 120, Height = 36 };
            // Connect starts disabled; UpdateConnectButtonState enables it once a found row is
            // selected while idle and unconnected.
            btnConnect = new Button { Text = "Connect", Width = 120, Height = 36, Enabled = false };
            btnAutoConnect = new Button { Text = "Auto Connect", Width = 120, Height = 36 };

            // Hint for auto connect (two lines)
            lblAutoConnectHint = new Label
            {
                Text = "Note: Auto Connect only supports" + Environment.NewLine + "one device on current RS-485 bus.",
                AutoSize = false,
                Width = 170,
                Height = 32,
                BorderStyle = BorderStyle.FixedSingle,
                TextAlign = ContentAlignment.MiddleLeft,
                Font = new Font(Font.FontFamily, 7f, FontStyle.Regular),
                ForeColor = SystemColors.GrayText,
                BackColor = SystemColors.ControlLightLight,
                Padding = new Padding(6, 0, 4, 0),
                Margin = new Padding(6, 6, 0, 0)
            };

            var btnRow = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                Height = 56,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                Padding = new Padding(2, 8, 2, 2)
            };
            btnRow.Controls.Add(btnScan);
            btnRow.Controls.Add(btnConnect);
            btnRow.Controls.Add(btnAutoConnect);
            btnRow.Controls.Add(lblAutoConnectHint);

            lvFound = new ListView
            {
                View = View.Details,
                FullRowSelect = true,
                MultiSelect = false,
                HideSelection = false,
                Dock = DockStyle.Fill
            };

            // 非常重要：列宽必须“真实铺满”，否则会出现横向滚动条
            // 先加列占位，后续会用代码强制调整列宽
            lvFound.Columns.Add("Found Devices (Double click to open)", 10);

            // 将列宽同步到 ListView 可视区域（消除横向滚动条的根因）
            HookFoundListNoHScroll();

            // 列宽事件驱动（减少频繁重绘闪烁）
            AdjustFoundColumnWidth(); // 初始化一次

            // Bottom strips for progress and status; the dock-order note below covers their
            // position.
            prog = new ProgressBar { Dock = DockStyle.Bottom, Height = 18 };
            lblStatus = new Label { Dock = DockStyle.Bottom, Height = 28, TextAlign = ContentAlignment.MiddleLeft, Text = "Ready. (No COM selected)" };

            // Found Devices 显示区域随窗口伸张
            var bottomPanel = new Panel
            {
                Dock = DockStyle.Top,
                Height = 250
            };
            // gbBaud, added first with Fill, docks last, so btnRow takes the top 56 px and the
            // baud grid fills the space below it.
            bottomPanel.Controls.Add(gbBaud);
            bottomPanel.Controls.Add(btnRow);

            var foundListPanel = new Panel
            {
                Dock = DockStyle.Fill
            };
            // Dock runs from the last added control: bottomPanel takes the top 250 px, lblStatus
            // the bottom edge, prog sits above it, and lvFound fills what is left.
            foundListPanel.Controls.Add(lvFound);
            foundListPanel.Controls.Add(prog);
            foundListPanel.Controls.Add(lblStatus);

            // 注意：WinForms 停靠方向是“后加进来的先占满边缘”，所以这里先底部条带，再让 Fill 占满中间，
            // 上方的 bottomPanel 用空间自动进入 foundListPanel 内部，由其 Dock=Fill 吃掉剩余空间。
            foundListPanel.Controls.Add(bottomPanel);

            panelFound.Controls.Add(foundListPanel);

            // The list is empty at this point, so this leaves Connect disabled.
            UpdateConnectButtonState();
        }

        private void WireEvents()
        {
            tvPorts.AfterSelect += (_, __) =>
            {
                // Selection only updates the status line; nothing is opened until a button or
                // double-click.
                UpdateStatusSelectedPort();
            };

            tvPorts.NodeMouseDoubleClick += async (_, e) =>
            {
                // The root "Ports" node has no Tag, so double-clicking it does nothing; a port
                // node runs the same auto connect as the button.
                if (e.Node?.Tag is string com)
                    await ConnectSingleAsync(com);
            };

            btnScan.Click += async (_, __) =>
            {
                var com = GetSelectedComPort();
                if (com == null)
                {
                    MessageBox.Show("Please select a COM port on the left (or double-click it) first.", "Info",
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                await ScanAsync(com);
            };

            btnConnect.Click += async (_, __) =>
            {
                // Requires a selected row whose Tag is a FoundDevice, which only ScanAsync
                // creates.
                if (lvFound.SelectedItems.Count == 0 || lvFound.SelectedItems[0].Tag is not FoundDevice fd)
                {
                    MessageBox.Show("Please scan first and select a device from the list, then click Connect.", "Info",
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                await ConnectSpecificAsync(fd);
            };

            btnAutoConnect.Click += async (_, __) =>
            {
                var com = GetSelectedComPort();
                if (com == null)
                {
                    MessageBox.Show("Please select a COM port on the left first.", "Info",
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                // Auto connect uses the tree selection, not the found list, and probes with the
                // checked rates and settings.
                await ConnectSingleAsync(com);
            };

            lvFound.DoubleClick += async (_, __) =>
            {
                if (lvFound.SelectedItems.Count == 0) return;
                // Double-clicking a found row reverifies the device and connects, like the Connect
                // button.
                if (lvFound.SelectedItems[0].Tag is FoundDevice fd)
                    await ConnectSpecificAsync(fd);
            };

            lvFound.SelectedIndexChanged += (_, __) =>
            {
                // Recomputed on each selection change so Connect follows the selection.
                UpdateConnectButtonState();
            };
        }

        private async Task RefreshPortsAsync()
        {
            // Called on the UI thread, so the flag is checked and set without a race; a call that
            // arrives during an await returns at once.
            if (_refreshingPorts) return;
            _refreshingPorts = true;

            try
            {
                // Sorting gives a stable order, so the snapshot comparison only sees real
                // additions or removals.
                var ports = await Task.Run(() => SerialPort.GetPortNames().OrderBy(p => p).ToArray());

                bool changed = !_lastPortsSnapshot.SequenceEqual(ports, StringComparer.OrdinalIgnoreCase);

                if (changed)
                {
                    // The friendly-name lookup runs off the UI thread and only when the sorted
                    // list differs case-insensitively from the last snapshot.
                    _lastFriendlyNames = await Task.Run(() => QueryFriendlyNames(ports));
                    _lastPortsSnapshot = ports;
                }

                // The tree is rebuilt on every tick, even when nothing changed, from the current
                // names and the cached friendly text. Any exception, including a BeginInvoke
                // before the window handle exists, is swallowed so the next tick retries.
                BeginInvoke(new Action(() => UpdatePortsTree(ports, _lastFriendlyNames)));
            }
            catch
            {
            }
            finally
            {
                // Reset in finally so a failed pass never blocks later refreshes.
                _refreshingPorts = false;
            }
        }

        /// <summary>
        /// Port name to the system's friendly description (on Windows its WMI device list, such as
        /// "USB Serial Port (COM3)"); a port the system knows nothing of gets no entry. Never
        /// throws: where the system offers no such list, the result is empty.
        /// </summary>
        private static Dictionary<string, string> QueryFriendlyNames(string[] ports)
        {
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                using var searcher = new System.Management.ManagementObjectSearcher("SELECT Name FROM Win32_PnPEntity WHERE Name LIKE '%(COM%'");
                foreach (var device in searcher.Get())
                {
                    if (device["Name"] is not string name) continue;
                    foreach (var p in ports)
                    {
                        if (name.IndexOf("(" + p + ")", StringComparison.OrdinalIgnoreCase) >= 0)
                            result[p] = name;
                    }
                }
            }
            catch
            {
            }
            return result;
        }

        private void UpdatePortsTree(string[] ports, Dictionary<string, string> friendly)
        {
            // The selection is remembered by COM name, because Clear discards the node objects.
            var selected = GetSelectedComPort();

            // BeginUpdate/EndUpdate suppress repaints while the whole tree is rebuilt.
            tvPorts.BeginUpdate();
            tvPorts.Nodes.Clear();

            var root = new TreeNode("Ports");
            tvPorts.Nodes.Add(root);

            foreach (var p in ports)
            {
                // Falls back to the raw COM name when no friendly text is known for it.
                string text = friendly.TryGetValue(p, out var f) ? f : p;
                var node = new TreeNode(text) { Tag = p };
                root.Nodes.Add(node);
            }

            root.Expand();

            // Reselects the same COM name if it still exists; if the port disappeared, nothing is
            // selected and the status reads "No COM selected".
            if (selected != null)
            {
                foreach (TreeNode child in root.Nodes)
                {
                    if ((child.Tag as string)?.Equals(selected, StringComparison.OrdinalIgnoreCase) == true)
                    {
                        tvPorts.SelectedNode = child;
                        break;
                    }
                }
            }

            tvPorts.EndUpdate();
            UpdateStatusSelectedPort();
        }

        private void UpdateStatusSelectedPort()
        {
            var selected = GetSelectedComPort();
            if (selected == null)
            {
                // Covers both no selection and the untagged root node.
                lblStatus.Text = "Ready. (No COM selected)";
                return;
            }

            // 已连接状态优先显示连接信息
            if (_activeComName != null && string.Equals(_activeComName, selected, StringComparison.OrdinalIgnoreCase) && _activePort?.IsOpen == true)
                lblStatus.Text = $"Connected: {_activeComName}  ID={_activeSlaveId?.ToString() ?? "?"}";
            else
                lblStatus.Text = $"Selected: {selected}";
        }

        private string? GetSelectedComPort()
        {
            // Node Tag holds the raw COM name; the root and unselected cases yield null.
            return tvPorts.SelectedNode?.Tag as string;
        }

        private IEnumerable<int> GetSelectedBauds()
        {
            // Ascending order, so probing starts at the lowest checked rate; e.g. 19200 and 9600
            // checked gives 9600 first.
            return baudChecks.Where(kv => kv.Value.Checked).Select(kv => kv.Key).OrderBy(x => x);
        }

        private (Parity parity, StopBits stop) GetSelectedSerialSettings()
        {
            // The first checked option wins, and no checked option falls through to N,8,1.
            if (rbE81.Checked) return (Parity.Even, StopBits.One);
            if (rbO81.Checked) return (Parity.Odd, StopBits.One);
            if (rbN82.Checked) return (Parity.None, StopBits.Two);
            if (rbE82.Checked) return (Parity.Even, StopBits.Two);
            if (rbO82.Checked) return (Parity.Odd, StopBits.Two);
            return (Parity.None, StopBits.One);
        }

        private int GetTimeoutMs() => (int)nudTimeoutMs.Value;

        private void UpdateConnectButtonState()
        {
            bool connected = _activePort?.IsOpen == true;
            bool hasSelection = lvFound.SelectedItems.Count > 0 && lvFound.SelectedItems[0].Tag is FoundDevice;
            // Connect needs all three: not busy, no open active port, and a selected FoundDevice
            // row.
            btnConnect.Enabled = !_busy && !connected && hasSelection;
        }

        private void SetBusy(bool busy)
        {
            _busy = busy;

            if (busy)
            {
                // The timer is paused while busy so the tree is not rebuilt, and its selection not
                // reset, during a probe or while a device window is open.
                _portsTimer.Stop();
            }
            else
            {
                _portsTimer.Start();
            }

            bool connected = _activePort?.IsOpen == true;

            UpdateConnectButtonState();

            // 扫描/自动连接：只在没有打开设备(已连接)时允许
            btnScan.Enabled = !busy && !connected;
            btnAutoConnect.Enabled = !busy && !connected;

            // 端口树：连接后不允许再切换左侧端口
            tvPorts.Enabled = !busy && !connected;
            gbModbus.Enabled = !busy && !connected;
            gbStation.Enabled = !busy && !connected;
            gbSettings.Enabled = !busy && !connected;
            gbBaud.Enabled = !busy && !connected;
            gbTimeout.Enabled = !busy && !connected;

            lvFound.Enabled = !busy && !connected;
        }

        private bool EnsureComPortAvailable(string com)
        {
            // Run before SetBusy, so a busy port shows a warning and leaves the UI state
            // untouched.
            if (IsComPortAvailable(com, out var detail))
                return true;

            // Adds the exception text when there is one; detail stays empty only when the open
            // succeeded.
            string msg = $"The selected COM port ({com}) is currently in use or cannot be opened.\r\n\r\nPlease close other software using this COM port and try again.";
            if (!string.IsNullOrWhiteSpace(detail))
                msg += $"\r\n\r\nDetail: {detail}";

            MessageBox.Show(msg, "COM Port Busy", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            lblStatus.Text = $"COM port busy: {com}";
            return false;
        }

        private static bool IsComPortAvailable(string com, out string detail)
        {
            detail = "";
            try
            {
                // The test port opens at 9600 8N1 with no handshake, and the using closes it
                // before returning, so later probes can open the same COM.
                using var sp = new SerialPort(com, 9600, Parity.None, 8, StopBits.One)
                {
                    Handshake = Handshake.None,
                    DtrEnable = false,
                    RtsEnable = false,
                    ReadTimeout = 100,
                    WriteTimeout = 100
                };

                sp.Open();
                return true;
            }
            catch (Exception ex)
            {
                detail = ex.Message;
                return false;
            }
        }

        private static bool IsSupportedProduct(string s)
        {
            // Null or whitespace input is rejected before the list lookup.
            if (string.IsNullOrWhiteSpace(s)) return false;

            string[] allow =
            {
                "A-1155", "A-1155S", "A-1151", "A-1160", "A-1120", "A-1119", "A-1110", "A-1112"
            };

            // Exact, case-insensitive match against the fixed list, with no prefix matching.
            // Callers normalize first, so padding or null bytes around a listed name still match,
            // while a name with extra characters does not.
            return allow.Any(a => a.Equals(s, StringComparison.OrdinalIgnoreCase));
        }

        private async Task ConnectSingleAsync(string com)
        {
            // Searches baud rates only: every request goes to address 0 with the selected parity
            // and stop bits, and the first rate that yields a valid, listed name wins. E.g. with
            // 9600 and 19200 checked and a device at 19200, the 9600 attempt waits one timeout and
            // then 19200 succeeds.
            var bauds = GetSelectedBauds().ToArray();
            if (bauds.Length == 0)
            {
                MessageBox.Show("请至少勾选一个波特率。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Stops before any state changes if the port cannot be opened.
            if (!EnsureComPortAvailable(com))
                return;

            SetBusy(true);
            prog.Style = ProgressBarStyle.Marquee;
            lblStatus.Text = $"Auto connecting on {com} ...";

            try
            {
                var (parity, stopBits) = GetSelectedSerialSettings();
                int timeout = GetTimeoutMs();

                // Each attempt opens and disposes its own port inside TryProbeWithAddr0, so
                // nothing on the pool thread is shared with the UI.
                var found = await Task.Run(() =>
                {
                    foreach (var baud in bauds)
                    {
                        var probe = TryProbeWithAddr0(com, baud, parity, stopBits, timeout);
                        if (probe.ok) return probe;
                    }
                    // The failure tuple has the same shape as the probe result so Task.Run infers
                    // a single return type.
                    return (ok: false, slave: 0, product: "", baud: 0);
                });

                if (!found.ok)
                {
                    MessageBox.Show("Connection failed: No recognized supported device was found with the selected settings combination.", "Connection Failed",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                // Releases any earlier active port before the COM port is opened again for the
                // session.
                Disconnect();

                // The probe port is already disposed at this point, so the COM can be reopened at
                // the found rate for the long-lived session.
                _activePort = CreateSerialPort(com, found.baud, parity, stopBits, timeout);
                // The port can be lost between the probe and this open (unplugged, or taken by
                // another program).
                try { _activePort.Open(); }
                catch (Exception ex) { Disconnect(); MessageBox.Show("Connection failed: " + ex.Message, "Connection Failed", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
                // Clears bytes left over from probing so the device window starts with empty
                // buffers.
                _activePort.DiscardInBuffer();
                _activePort.DiscardOutBuffer();

                _activeComName = com;
                // The station ID comes from the reply's address byte, not from the broadcast
                // address.
                _activeSlaveId = found.slave;
                _activeBaud = found.baud;
                _activeParity = parity;
                _activeStopBits = stopBits;

                lblStatus.Text = $"Connected: {com}  ID={found.slave}  Baud={found.baud}. Opening device UI...";
                // Returns only after the model window closes, and OpenDeviceUiAsync disconnects in
                // its own finally.
                await OpenDeviceUiAsync(found.product);
            }
            finally
            {
                // Runs on success, failure and early return, restoring the idle UI and timer.
                prog.Style = ProgressBarStyle.Continuous;
                SetBusy(false);
                UpdateStatusSelectedPort();
                UpdateConnectButtonState();
            }
        }

        private async Task ScanAsync(string com)
        {
            var bauds = GetSelectedBauds().ToArray();
            if (bauds.Length == 0)
            {
                MessageBox.Show("请至少勾选一个波特率。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            if (!EnsureComPortAvailable(com))
                return;

            // Every (baud, ID) pair is tried, so worst-case time is about rates × IDs × timeout;
            // e.g. 2 rates × 10 IDs × 250 ms ≈ 5 s with no devices.
            int from = (int)nudFrom.Value;
            int to = (int)nudTo.Value;
            // Swaps reversed bounds, e.g. From 20, To 5 scans 5..20.
            if (from > to) (from, to) = (to, from);

            int timeout = GetTimeoutMs();
            var (parity, stopBits) = GetSelectedSerialSettings();

            // Any earlier token source is cancelled before being replaced; the new token is
            // checked before each rate and each ID.
            _scanCts?.Cancel();
            _scanCts = new CancellationTokenSource();
            var ct = _scanCts.Token;

            // Clears old results before SetBusy, so stale rows cannot be connected during the
            // scan.
            lvFound.Items.Clear();
            UpdateConnectButtonState();
            SetBusy(true);
            prog.Style = ProgressBarStyle.Marquee;
            lblStatus.Text = $"Scanning {com} ...";

            try
            {
                var results = await Task.Run(() =>
                {
                    var list = new List<FoundDevice>();

                    foreach (var baud in bauds)
                    {
                        ct.ThrowIfCancellationRequested();

                        // One port per rate, disposed at the end of each iteration, so the next
                        // rate can reopen the same COM.
                        using var sp = CreateSerialPort(com, baud, parity, stopBits, timeout);
                        try
                        {
                            // A rate whose open fails is skipped instead of ending the scan.
                            sp.Open();
                            sp.DiscardInBuffer();
                            sp.DiscardOutBuffer();
                        }
                        catch { continue; }

                        for (int id = from; id <= to; id++)
                        {
                            ct.ThrowIfCancellationRequested();
                            if (id == 0) continue;

                            // IDs stay within 1–255, so the byte cast keeps the value; all IDs at
                            // one rate share the open port.
                            var r = TryReadProductById(sp, (byte)id);
                            if (r.ok)
                            {
                                // Each hit records everything needed to reopen the device later
                                // without scanning again.
                                list.Add(new FoundDevice
                                {
                                    Com = com,
                                    Baud = baud,
                                    Parity = parity,
                                    StopBits = stopBits,
                                    SlaveId = id,
                                    Product = r.product
                                });
                            }
                        }
                    }

                    return list;
                }, ct);

                // Runs back on the UI thread after the await, so the list can be filled directly.
                lvFound.BeginUpdate();
                foreach (var d in results)
                {
                    var item = new ListViewItem($"{d.Product} ({d.Com})  ID={d.SlaveId}  Baud={d.Baud}") { Tag = d };
                    lvFound.Items.Add(item);
                }
                lvFound.EndUpdate();
                // 扫描完成后立即刷新列宽，确保无横向滚动条
                BeginInvoke(new Action(AdjustFoundColumnWidth));

                if (lvFound.Items.Count > 0)
                {
                    // Selecting the first row fires SelectedIndexChanged while still busy; the
                    // UpdateConnectButtonState in finally enables Connect after SetBusy(false).
                    lvFound.Items[0].Selected = true;
                    lvFound.Items[0].Focused = true;
                    lvFound.EnsureVisible(0);
                }

                lblStatus.Text = $"Scan done. Found: {lvFound.Items.Count}";
            }
            catch (OperationCanceledException)
            {
                // Reached only through the token, from either check inside the loop or the token
                // passed to Task.Run.
                lblStatus.Text = "Scan cancelled.";
            }
            finally
            {
                prog.Style = ProgressBarStyle.Continuous;
                SetBusy(false);
                UpdateConnectButtonState();
            }
        }

        private async Task ConnectSpecificAsync(FoundDevice fd)
        {
            // Reverifies the stored settings before connecting, because the device may have
            // changed or gone offline since the scan.
            if (!EnsureComPortAvailable(fd.Com))
                return;

            SetBusy(true);
            prog.Style = ProgressBarStyle.Marquee;
            lblStatus.Text = $"Connecting {fd.Product} ...";

            try
            {
                // The test port is opened, read once and disposed on the pool thread; the session
                // port is opened separately afterwards.
                var test = await Task.Run(() =>
                {
                    using var sp = CreateSerialPort(fd.Com, fd.Baud, fd.Parity, fd.StopBits, GetTimeoutMs());
                    try
                    {
                        sp.Open();
                        sp.DiscardInBuffer();
                        sp.DiscardOutBuffer();
                        // Success requires the reply from the stored ID to still carry a listed
                        // product name.
                        return TryReadProductById(sp, (byte)fd.SlaveId);
                    }
                    catch { return (ok: false, product: ""); }
                });

                if (!test.ok)
                {
                    MessageBox.Show("Connection failed: The device parameters may have changed, or the device is offline.", "Connection Failed",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                // Same hand-off as auto connect: release the old port, open the session port,
                // record its settings, then show the model window.
                Disconnect();

                _activePort = CreateSerialPort(fd.Com, fd.Baud, fd.Parity, fd.StopBits, GetTimeoutMs());
                // As in ConnectSingleAsync, the port can be lost since the test read.
                try { _activePort.Open(); }
                catch (Exception ex) { Disconnect(); MessageBox.Show("Connection failed: " + ex.Message, "Connection Failed", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
                _activePort.DiscardInBuffer();
                _activePort.DiscardOutBuffer();

                _activeComName = fd.Com;
                _activeSlaveId = fd.SlaveId;
                _activeBaud = fd.Baud;
                _activeParity = fd.Parity;
                _activeStopBits = fd.StopBits;

                lblStatus.Text = $"Connected: {fd.Com}  ID={fd.SlaveId}  Baud={fd.Baud}. Opening device UI...";
                // The name recorded at scan time chooses the model window.
                await OpenDeviceUiAsync(fd.Product);
            }
            finally
            {
                prog.Style = ProgressBarStyle.Continuous;
                SetBusy(false);
                UpdateStatusSelectedPort();
                UpdateConnectButtonState();
            }
        }

        private static string NormalizeProduct(string? s)
        {
            // Null or whitespace becomes an empty string so callers can test with
            // IsNullOrWhiteSpace.
            if (string.IsNullOrWhiteSpace(s)) return "";
            s = s.Replace('\0', ' ').Trim();
            // Null bytes become spaces, the ends are trimmed and runs of spaces collapse; e.g. "A
            // B\0\0  " becomes "A B". Only the space character collapses, not tabs.
            s = string.Join(" ", s.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));
            return s.Trim();
        }

        private async Task OpenDeviceUiAsync(string product)
        {
            // Requires an open active port with its COM name, ID and baud set; otherwise it
            // returns without hiding the window.
            if (_activePort == null || !_activePort.IsOpen || _activeComName == null || _activeSlaveId == null || _activeBaud == null)
                return;

            var p = NormalizeProduct(product);

            // The main window is hidden for the whole dialog; finally shows it again on every
            // path, including the unsupported-name return.
            Hide();
            try
            {
                // Each branch passes the same open port and session settings, plus the current
                // timeout and the normalized name, to the window for that exact name.
                Form dev;
                if (p.Equals("A-1155S", StringComparison.OrdinalIgnoreCase))
                {
                    dev = new A1155SDeviceForm(
                        _activePort,
                        _activeComName,
                        _activeSlaveId.Value,
                        _activeBaud.Value,
                        _activeParity,
                        _activeStopBits,
                        GetTimeoutMs(),
                        p);
                }
                else if (p.Equals("A-1151", StringComparison.OrdinalIgnoreCase))
                {
                    dev = new A1151DeviceForm(
                        _activePort,
                        _activeComName,
                        _activeSlaveId.Value,
                        _activeBaud.Value,
                        _activeParity,
                        _activeStopBits,
                        GetTimeoutMs(),
                        p);
                }
                else if (p.Equals("A-1160", StringComparison.OrdinalIgnoreCase))
                {
                    dev = new A1160DeviceForm(
                        _activePort,
                        _activeComName,
                        _activeSlaveId.Value,
                        _activeBaud.Value,
                        _activeParity,
                        _activeStopBits,
                        GetTimeoutMs(),
                        p);
                }
                else if (p.Equals("A-1120", StringComparison.OrdinalIgnoreCase))
                {
                    dev = new A1120DeviceForm(
                        _activePort,
                        _activeComName,
                        _activeSlaveId.Value,
                        _activeBaud.Value,
                        _activeParity,
                        _activeStopBits,
                        GetTimeoutMs(),
                        p);
                }
                else if (p.Equals("A-1119", StringComparison.OrdinalIgnoreCase))
                {
                    dev = new A1119DeviceForm(
                        _activePort,
                        _activeComName,
                        _activeSlaveId.Value,
                        _activeBaud.Value,
                        _activeParity,
                        _activeStopBits,
                        GetTimeoutMs(),
                        p);
                }
                else if (p.Equals("A-1110", StringComparison.OrdinalIgnoreCase))
                {
                    dev = new A1110DeviceForm(
                        _activePort,
                        _activeComName,
                        _activeSlaveId.Value,
                        _activeBaud.Value,
                        _activeParity,
                        _activeStopBits,
                        GetTimeoutMs(),
                        p);
                }
                else if (p.Equals("A-1112", StringComparison.OrdinalIgnoreCase))
                {
                    dev = new A1112DeviceForm(
                        _activePort,
                        _activeComName,
                        _activeSlaveId.Value,
                        _activeBaud.Value,
                        _activeParity,
                        _activeStopBits,
                        GetTimeoutMs(),
                        p);
                }
                else if (p.Equals("A-1155", StringComparison.OrdinalIgnoreCase))
                {
                    dev = new A1155DeviceForm(
                        _activePort,
                        _activeComName,
                        _activeSlaveId.Value,
                        _activeBaud.Value,
                        _activeParity,
                        _activeStopBits,
                        GetTimeoutMs(),
                        p);
                }
                else
                {
                    MessageBox.Show(
                        $"Detected a Modbus device at {_activeComName}, ID={_activeSlaveId}, Baud={_activeBaud}, but product name is unknown or unsupported: \"{p}\"",
                        "Unsupported Device", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    // The early return still runs finally, so the port is closed and the window
                    // shown again.
                    return;
                }

                using (dev)
                {
                    // ShowDialog blocks here until the model window closes; the using then
                    // disposes it.
                    dev.ShowDialog(this);
                }
            }
            finally
            {
                Show();
                Activate();

                // The shared port is closed and the _active fields cleared here once the model
                // window returns.
                Disconnect();
                // Refreshes the tree for port changes made while hidden; the timer stays stopped
                // until the caller's SetBusy(false).
                await RefreshPortsAsync();
            }
        }

        private static SerialPort CreateSerialPort(string com, int baud, Parity parity, StopBits stopBits, int timeoutMs)
        {
            // Always 8 data bits, no handshake, DTR and RTS off. Each ReadByte or Read waits up to
            // timeoutMs, and the ASCII encoding applies only to string operations, not to the
            // byte-array writes used here.
            return new SerialPort(com, baud, parity, 8, stopBits)
            {
                Handshake = Handshake.None,
                DtrEnable = false,
                RtsEnable = false,
                ReadTimeout = timeoutMs,
                WriteTimeout = timeoutMs,
                Encoding = System.Text.Encoding.ASCII
            };
        }

        // 探测阶段：广播 ID=0 + FC=03 去读 Holding Register(0x07D0=2000) 读 8 words(16 bytes ASCII)
        // 使用广播 ID=0，不关心响应 ID，解析协议响应并返回真实从站 ID
        private (bool ok, int slave, string product, int baud) TryProbeWithAddr0(
            string com, int baud, Parity parity, StopBits stopBits, int timeoutMs)
        {
            // Opens its own port and the using disposes it on every exit. The request bytes are 00
            // 03 07 D0 00 08 plus CRC. Any reply with a valid CRC, function 03 and a listed name
            // is accepted, and its address byte becomes the station ID. Open failures and timeouts
            // end in the catch as a failed probe.
            using var sp = CreateSerialPort(com, baud, parity, stopBits, timeoutMs);
            try
            {
                sp.Open();
                sp.DiscardInBuffer();
                sp.DiscardOutBuffer();

                // 广播读取 Holding Register 0x07D0 (2000)，读取 8 个寄存器
                var req = BuildReadHoldingRequest(0, 2000, 8);
                // Write blocks for at most WriteTimeout; the reply read then waits up to
                // ReadTimeout for the first byte.
                sp.Write(req, 0, req.Length);

                // 使用协议解析技术：读取完整 RTU 帧并校验 CRC-16/MODBUS
                byte[]? resp = ReadRtuResponseFc03(sp);
                // Null means a CRC mismatch or a negative byte read.
                if (resp == null)
                    return (false, 0, "", 0);

                // The responder's own address is the ID used for the later session.
                byte respSlave = resp[0];
                byte fc = resp[1];

                // 异常响应或非 FC=03 直接跳过
                if (fc != 0x03)
                    return (false, 0, "", 0);

                // 解析 ASCII 响应，直接使用协议响应中的从站 ID
                string p = NormalizeProduct(ParseAsciiFromFc03(resp));
                if (string.IsNullOrWhiteSpace(p))
                    return (false, 0, "", 0);
                // An unlisted name counts as no device, so the caller moves on to the next rate.
                if (!IsSupportedProduct(p))
                    return (false, 0, "", 0);

                // 返回实际响应的从站 ID，而非依赖广播 ID
                return (true, respSlave, p, baud);
            }
            catch
            {
                return (false, 0, "", 0);
            }
        }

        // 扫描阶段：单点查询读取 Holding Register 0x07D0
        // 使用原始请求帧构建，通过 sp.Write() 发送，ReadRtuResponseFc03 接收
        private (bool ok, string product) TryReadProductById(SerialPort sp, byte slaveId)
        {
            try
            {
                // Discards late bytes from the previous station's reply so they are not parsed as
                // this station's frame.
                sp.DiscardInBuffer();

                // Same read of 8 registers at 2000, addressed to one station.
                var req = BuildReadHoldingRequest(slaveId, 2000, 8);
                sp.Write(req, 0, req.Length);

                byte[]? resp = ReadRtuResponseFc03(sp);
                if (resp == null)
                    return (false, "");

                // The reply must come from the requested address; any other sender counts as no
                // device.
                if (resp[0] != slaveId)
                    return (false, "");

                byte fc = resp[1];
                if (fc != 0x03)
                    return (false, "");

                string p = NormalizeProduct(ParseAsciiFromFc03(resp));
                if (string.IsNullOrWhiteSpace(p))
                    return (false, "");

                if (!IsSupportedProduct(p))
                    return (false, "");

                return (true, p);
            }
            catch
            {
                // A silent station ends here through the read timeout, and the scan moves on to
                // the next ID.
                return (false, "");
            }
        }

        // 构建 Modbus RTU 读请求帧 (FC=03, Holding Register)
        // [SlaveAddr][FC][StartAddr High][StartAddr Low][Quantity High][Quantity Low][CRC Low][CRC High]
        private static byte[] BuildReadHoldingRequest(byte slave, ushort start, ushort qty)
        {
            // Big-endian address and count: start 2000 becomes 0x07, 0xD0 and qty 8 becomes 0x00,
            // 0x08. The last two bytes hold the CRC slots.
            byte[] req =
            {
                slave,
                0x03,
                (byte)(start >> 8),
                (byte)(start & 0xFF),
                (byte)(qty >> 8),
                (byte)(qty & 0xFF),
                0x00,
                0x00
            };

            // The CRC covers only the first six bytes and is stored low byte first, as RTU frames
            // require.
            ushort c = Crc16Modbus(req, 0, 6);
            req[6] = (byte)(c & 0xFF);
            req[7] = (byte)(c >> 8);
            return req;
        }

        // 读取并解析 RTU 响应帧 (FC=03)
        // 帧格式: [SlaveAddr][FC][ByteCount][Data...][CRC-16/MODBUS]
        // 支持 CRC 校验：使用协议校验技术判断无效帧，不依赖响应中的 ID
        private static byte[]? ReadRtuResponseFc03(SerialPort sp)
        {
            // Reads the three header bytes one at a time; SerialPort.ReadByte throws
            // TimeoutException when nothing arrives within ReadTimeout, and callers catch it.
            int addr = sp.ReadByte();
            int fc = sp.ReadByte();
            int bc = sp.ReadByte();
            // ReadByte returns -1 only at end of stream, which is treated as no frame.
            if (addr < 0 || fc < 0 || bc < 0) return null;

            int rest = bc + 2; // CRC 校验
            // The frame length comes from the byte count: 8 registers give bc 16, rest 18 and a
            // 21-byte buffer, with the CRC at indexes 19 and 20.
            var buf = new byte[3 + rest];
            buf[0] = (byte)addr;
            buf[1] = (byte)fc;
            buf[2] = (byte)bc;

            // Reads the data bytes and the CRC in full, or throws.
            ReadExact(sp, buf, 3, rest);

            ushort crcRecv = (ushort)(buf[buf.Length - 2] | (buf[buf.Length - 1] << 8));
            ushort crcCalc = Crc16Modbus(buf, 0, buf.Length - 2);
            // The received CRC is low byte first and is compared with the CRC over everything
            // before it; a mismatch returns null.
            if (crcRecv != crcCalc) return null;

            return buf;
        }

        private static void ReadExact(SerialPort sp, byte[] buf, int offset, int count)
        {
            // Loops because SerialPort.Read can return fewer bytes than requested when only part
            // of the frame has arrived; each call waits up to ReadTimeout.
            int read = 0;
            while (read < count)
            {
                int n = sp.Read(buf, offset + read, count - read);
                // A zero-length read is turned into a TimeoutException so callers handle it like a
                // silent device.
                if (n <= 0) throw new TimeoutException();
                read += n;
            }
        }

        // 从 FC=03 响应帧中提取 ASCII 数据
        // resp[0] = addr, resp[1] = fc, resp[2] = byteCount, resp[3..] = ASCII 数据
        private static string ParseAsciiFromFc03(byte[] resp)
        {
            // The byte count already sized the buffer in ReadRtuResponseFc03, so copying bc bytes
            // from index 3 stops just before the CRC; e.g. bc 16 copies indexes 3..18.
            int bc = resp[2];
            if (bc <= 0) return "";
            var data = new byte[bc];
            Array.Copy(resp, 3, data, 0, bc);
            // Null padding becomes spaces so NormalizeProduct can trim it.
            return System.Text.Encoding.ASCII.GetString(data).Replace('\0', ' ');
        }

        // CRC-16/MODBUS (多项式 0xA001，初始值 0xFFFF)
        private static ushort Crc16Modbus(byte[] data, int offset, int len)
        {
            // Reflected CRC-16: each byte is XORed into the low bits, then for each of 8 shifts
            // 0xA001 is XORed in when the bit shifted out was 1. The result's low byte is sent
            // first.
            ushort crc = 0xFFFF;
            for (int i = 0; i < len; i++)
            {
                crc ^= data[offset + i];
                for (int j = 0; j < 8; j++)
                {
                    bool lsb = (crc & 0x0001) != 0;
                    crc >>= 1;
                    if (lsb) crc ^= 0xA001;
                }
            }
            return crc;
        }

        private void Disconnect()
        {
            try
            {
                // Close and Dispose errors, such as from an unplugged adapter, are swallowed so
                // the state reset in finally always runs.
                if (_activePort != null)
                {
                    if (_activePort.IsOpen) _activePort.Close();
                    _activePort.Dispose();
                }
            }
            catch { }
            finally
            {
                // Clearing these makes the OpenDeviceUiAsync guard and the status line see no
                // connection.
                _activePort = null;
                _activeComName = null;
                _activeSlaveId = null;
                _activeBaud = null;

                // Only the buttons and the tree are re-enabled here, and only when not busy; the
                // settings groups wait for SetBusy. Inside a connect path _busy is still true, so
                // they stay disabled.
                btnScan.Enabled = !_busy;
                btnAutoConnect.Enabled = !_busy;
                tvPorts.Enabled = !_busy;

                UpdateStatusSelectedPort();
                UpdateConnectButtonState();
            }
        }

        private void Cleanup()
        {
            // Cancels a running scan, stops timer ticks on the closing form, then releases the
            // active port.
            try { _scanCts?.Cancel(); } catch { }
            _portsTimer.Stop();
            Disconnect();
        }

        private void ApplyLayout(bool setInitial)
        {
            // Queued and Resize calls can arrive after disposal, so they return at once.
            if (IsDisposed) return;

            // === 左右切分：按比例计算 Ports 宽度（不再固定像素）
            int total = split.ClientSize.Width;
            if (total > 0)
            {
                int min1 = split.Panel1MinSize;
                // Worked example: total 1200 gives maxDist 1200-520-6 = 674, wantLeft 276, and
                // left 276. Total 700 gives maxDist 174, which rises to 240, so left is 240.
                int maxDist = total - split.Panel2MinSize - split.SplitterWidth;
                if (maxDist < min1) maxDist = min1;

                int wantLeft = (int)(total * LEFT_PORTS_RATIO);
                int left = Math.Max(min1, Math.Min(wantLeft, maxDist));

                // Errors from setting SplitterDistance during early layout are ignored; the next
                // Resize computes it again.
                try { split.SplitterDistance = left; } catch { }
            }

            // === 右侧内部切分：按比例计算 Center(Configuration/Modbus Setting) 宽度
            int rightTotal = splitRight.ClientSize.Width;
            if (rightTotal > 0)
            {
                int min1b = splitRight.Panel1MinSize;
                int maxDistB = rightTotal - splitRight.Panel2MinSize - splitRight.SplitterWidth;
                if (maxDistB < min1b) maxDistB = min1b;

                int wantLeftB = (int)(rightTotal * RIGHT_MID_RATIO);
                // E.g. rightTotal 918 gives maxDistB 392 and wantLeftB 312, so the settings column
                // gets 312 px.
                int leftB = Math.Max(min1b, Math.Min(wantLeftB, maxDistB));

                try { splitRight.SplitterDistance = leftB; } catch { }
            }

            // 分割后强制刷新 ListView 列宽（修复“界面只显示一半”）
            // 必须放在两个布局切换之后，确保 ListView 控件尺寸已最终计算完成
            BeginInvoke(new Action(AdjustFoundColumnWidth));
        }

        /// <summary>
        /// One scan hit with everything needed to reopen the device: COM name, baud, parity, stop
        /// bits, station ID and normalized product name. It is stored in ListViewItem.Tag and read
        /// by Connect and double-click.
        /// </summary>
        private sealed class FoundDevice
        {
            public string Com { get; set; } = "";
            public int Baud { get; set; }
            public Parity Parity { get; set; }
            public StopBits StopBits { get; set; }

            public int SlaveId { get; set; }
            public string Product { get; set; } = "";
        }
    }
}
