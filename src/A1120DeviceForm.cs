/*
 * A Windows Forms dialog that configures one Modbus RTU slave over a serial port the caller
 * supplies, and shows its live temperatures. When the form is shown it positions the splitter,
 * reads the comm registers, identity, offsets and temperatures, and then starts an 800 ms polling
 * timer. The buttons either write offsets, comm settings and the station together, or write only
 * the offsets. In both cases the form waits for the device to save, reopens the port if the serial
 * settings changed, and reads the values back. All port traffic is serialized through one
 * semaphore, and the busy flag pauses polling. Any failed exchange marks the link as down and
 * blanks the table, and when a later poll recovers it re-checks the product first. A nested static
 * class builds function 03, 06 and 16 frames with CRC and checks every reply strictly; its
 * blocking calls run on the thread pool.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace SelviNia
{
    /// <summary>
    /// Holds the shared port, the link settings believed to be current (_slaveId, _baud, _parity,
    /// _stopBits, _timeoutMs) and three link flags; the I/O methods read these fields and update
    /// them after successful reads or writes.
    /// </summary>
    public class A1120DeviceForm : Form
    {
        // ===== A-1120 Register Map =====
        private const int CH_COUNT = 8;        // 8 RTD

        // Device spec: 1..255
        private const int STATION_ID_MIN = 1;
        /// <summary>
        /// Out-of-range station values are clamped rather than rejected, both in the constructor
        /// and when register 299 is read back: a read of 0 shows as 1, and 300 passed in becomes
        /// 255.
        /// </summary>
        private const int STATION_ID_MAX = 255;

        // Device spec Holding:
        //  0..7  RTD1..8
        //  225..232 offsets (int16 *0.1C)
        //  299 station
        //  300..304 comm (int16)  0=RTU only
        //  2000..2010 product version serial
        private static readonly int[] BAUDS = new[] { 1200, 2400, 4800, 9600, 14400, 19200, 28800, 38400, 57600, 115200 };

        /// <summary>
        /// Fixed pixel heights for the comm block, the identity block and the temperature block,
        /// used as absolute row styles in BuildUi.
        /// </summary>
        private const int TOP_BLOCK_H   = 340;
        private const int IDENTITY_BLOCK_H = 150;
        private const int TEMP_BLOCK_H  = 260;

        // Word address constants
        private const ushort HR_STATION_ID = 299;
        /// <summary>
        /// ReadAllCoreAsync only compares this register with 0 and warns on a mismatch; WriteAsync
        /// never writes it, and the protocol combo is always forced back to RTU.
        /// </summary>
        private const ushort HR_PROTOCOL   = 300;   // device: only 0=RTU
        /// <summary>
        /// Register 301 holds an index into BAUDS, not a rate: 3 means 9600 and 9 means 115200.
        /// Reads are clamped to 0..9, and the combo's SelectedIndex is written back unchanged.
        /// </summary>
        private const ushort HR_BAUD_INDEX = 301;
        /// <summary>
        /// Parity register values are 0 None, 1 Odd and 2 Even; stop-bits register 303 uses 0 for
        /// one stop bit and 1 for two, in both the read and the write mappings.
        /// </summary>
        private const ushort HR_PARITY     = 302;
        private const ushort HR_STOPBITS01 = 303;
        /// <summary>
        /// Product, version and serial are ASCII blocks read as 8, 4 and 12 registers, two
        /// characters per register with the high byte first, so they give at most 16, 8 and 24
        /// characters.
        /// </summary>
        private const ushort HR_PRODUCT    = 2000;
        private const ushort HR_VERSION    = 2010;
        private const ushort HR_SERIAL     = 2020;

        private const ushort HR_TEMP_BASE  = 0;     // 40001..40008
        /// <summary>
        /// Offsets are signed tenths of a degree stored in unsigned registers: a raw 65521 is read
        /// as short -15 and shown as -1.5.
        /// </summary>
        private const ushort HR_OFFS_BASE  = 225;   // 40226..40233

        // Temperature semantics
        private const ushort TEMP_INVALID_U16 = 0xFFFF;
        /// <summary>
        /// Worked values: raw 2253 gives 25.3 and raw 1850 gives -15.0. A raw 0xFFFF is checked
        /// first and shown as offline, so the formula is never applied to it.
        /// </summary>
        private const int TEMP_BIAS_TENTH_C = 2000; // Temp(°C) = (raw - 2000)/10

        // Device may auto-save offsets on Holding writes. Wait enough for self-save.
        private const int FW_AUTOSAVE_WAIT_MS = 2600;

        // ===== Serial / state =====
        private readonly SerialPort _port;

        /// <summary>
        /// Used only in the window title.
        /// </summary>
        private readonly string _com;
        /// <summary>
        /// Address for every request; it starts from the clamped constructor value, is replaced by
        /// register 299 on each full read, and takes the new ID after a successful station write.
        /// </summary>
        private int _slaveId;

        /// <summary>
        /// Serial settings the port is believed to use; WriteAsync compares the UI selections
        /// against these to decide whether the port must be reopened.
        /// </summary>
        private int _baud;
        private Parity _parity;
        private StopBits _stopBits;

        /// <summary>
        /// Per-request timeout in ms, passed to every Modbus call and to the port; after the
        /// constructor it is only ever raised, through Math.Max with RecommendTimeoutMs.
        /// </summary>
        private int _timeoutMs;
        /// <summary>
        /// Expected product name, defaulting to "A-1120" when blank; it is shown in the title and
        /// compared, after normalization, with the product text the device returns.
        /// </summary>
        private readonly string _productHint;
        /// <summary>
        /// Set when the form closes or Back is pressed; after that SafeRunAsync runs nothing,
        /// StartPolling refuses to start, and RecordNoResponse stops touching the UI.
        /// </summary>
        private volatile bool _closing = false;
        /// <summary>
        /// True while a read or write sequence runs; PollTempsAsync skips a tick while it is set,
        /// as a first check before the lock.
        /// </summary>
        private volatile bool _busy = false;
        /// <summary>
        /// Set on any failed exchange or product mismatch. While it is set, the next successful
        /// temperature poll re-verifies the product before ResetNoResponse clears it and restores
        /// the Connected state.
        /// </summary>
        private volatile bool _linkDown = false;

        // ===== I/O lock =====
        private readonly SemaphoreSlim _ioLock = new SemaphoreSlim(1, 1);

        // ===== UI =====
        private SplitContainer splitMain;
        private Panel leftPanel;
        private Panel rightPanel;

        // Left: Comm
        private GroupBox gbComm;
        private GroupBox gbIdentity;
        private Button btnRestore, btnWrite, btnBack;

        /// <summary>
        /// Station ID edited by the user; WriteAsync sends it to register 299 only when it differs
        /// from _slaveId.
        /// </summary>
        private NumericUpDown nudId;
        private TextBox tbIdHex;

        /// <summary>
        /// Items are the BAUDS values in order, so SelectedIndex equals the register 301 value.
        /// </summary>
        private ComboBox cbBaudIndex;   // store BAUDS index
        private ComboBox cbParity;
        private TextBox tbDataBits;
        private ComboBox cbStop;

        // Protocol UI + firmware
        private ComboBox cbProtocol;
        private TextBox tbFirmware;
        private TextBox tbCommSafety;
        private TextBox tbProduct, tbVersion, tbSerial;

        // Right: Temps + Offsets
        private GroupBox gbTemps;
        private ListView lvTemps;

        private GroupBox gbOffsets;
        /// <summary>
        /// Eight offset editors; array index n matches channel n+1 and register 225+n.
        /// </summary>
        private NumericUpDown[] nudOffs;
        private Button btnApplyOffsets;

        private Panel statusBar;
        private Label lblStatus;
        private Label lblConn;

        /// <summary>
        /// Created by StartPolling and null when not polling; SetBusy stops and restarts it around
        /// each sequence.
        /// </summary>
        private System.Windows.Forms.Timer pollTimer;

    /// <summary>
    /// The caller's port is used as it is and is never opened here except by
    /// ReopenWithSettingsAsync; the form closes it on Back or form close. A null port or COM name
    /// throws ArgumentNullException.
    /// </summary>
    public A1120DeviceForm(
    SerialPort sharedPort,
    string com,
    int slaveId,
    int baud,
    Parity parity,
    StopBits stopBits,
    int timeoutMs,
    string productHint)
{
    _port = sharedPort ?? throw new ArgumentNullException(nameof(sharedPort));
    _com = com ?? throw new ArgumentNullException(nameof(com));

    // Clamped into 1..255, so 0 becomes 1 and 300 becomes 255 before any request is sent.
    _slaveId = ClampToInt(slaveId, STATION_ID_MIN, STATION_ID_MAX);
    _baud = baud;
    _parity = parity;
    _stopBits = stopBits;
    _timeoutMs = timeoutMs;
    _productHint = string.IsNullOrWhiteSpace(productHint) ? "A-1120" : productHint;
    // The caller's timeout is only a lower bound: for example, 500 ms at 2400 baud is raised to
    // 2500, and ApplyPortTimeouts then copies it to the port.
    _timeoutMs = Math.Max(_timeoutMs, RecommendTimeoutMs(_baud));
    ApplyPortTimeouts();

    ApplyStandardWindowTitle();
    ApplyStandardWindowIcon();

    this.StartPosition = FormStartPosition.CenterScreen;
    this.AutoScaleMode = AutoScaleMode.Dpi;
    this.Font = new Font("Segoe UI", 10f);
    this.ClientSize = new Size(1120, 600);
    this.MinimumSize = new Size(1120, 600);

    // BuildUi must run before Wire and SetupSplitClamp, because both attach handlers to the
    // controls it creates.
    BuildUi();
    Wire();

    SetupSplitClamp();

    // _closing is set before the timer stops and the shared port closes, so that continuations
    // still running see it and return without reporting a lost link; any exception from Close is
    // ignored.
    FormClosing += (_, __) =>
    {
        _closing = true;
        StopPolling();
        try { if (_port != null && _port.IsOpen) _port.Close(); } catch { }
    };

    // Polling starts only after the first full read has finished, and it starts even if that read
    // failed, because failures return normally or are absorbed by SafeRunAsync; it does not start
    // if the form is already closing.
    Shown += async (_, __) =>
    {
        // BeginInvoke defers the splitter placement until layout has given splitMain its real
        // width.
        BeginInvoke(new Action(SetInitialSplitterSafe));
        SetConnState(true);
        SetStatus("Connected. Reading device info...");
        await SafeRunAsync(ReadAllAsync, "ReadAll");
        if (!_closing)
            StartPolling();
    };
}

        private void BuildUi()
        {
            Controls.Clear();

            // ===== 外層：上方內容 + 下方固定 statusBar（保留在本視窗） =====
            var outer = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, Padding = new Padding(10) };
            outer.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            outer.RowStyles.Add(new RowStyle(SizeType.Absolute, 32));
            Controls.Add(outer);

            // 上方：SplitContainer（右邊比較大）
            splitMain = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Vertical, SplitterWidth = 6 };
            outer.Controls.Add(splitMain, 0, 0);
            // 430 + 600 plus the 6 px splitter is 1036, which fits in the 1120 px minimum client
            // width; both splitter clamps depend on these values.
            splitMain.Panel1MinSize = 430;
            splitMain.Panel2MinSize = 600;

            // Left / Right panels inside splitMain
            leftPanel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(0, 0, 8, 0) };
            rightPanel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(8, 0, 0, 0) };

            splitMain.Panel1.Controls.Add(leftPanel);
            splitMain.Panel2.Controls.Add(rightPanel);

            // left layout
            var leftLayout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3 };
            leftLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, TOP_BLOCK_H));
            leftLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, IDENTITY_BLOCK_H));
            leftLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            leftPanel.Controls.Add(leftLayout);

            gbComm = new GroupBox { Text = "1120 Modbus", Dock = DockStyle.Fill, Padding = new Padding(10) };
            gbIdentity = new GroupBox { Text = "Identity", Dock = DockStyle.Fill, Padding = new Padding(10) };
            leftLayout.Controls.Add(gbComm, 0, 0);
            leftLayout.Controls.Add(gbIdentity, 0, 1);

            BuildLeftComm();
            BuildLeftIdentity();

            // right layout
            var rightLayout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2 };
            rightLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, TEMP_BLOCK_H));
            rightLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            rightPanel.Controls.Add(rightLayout);

            gbTemps = new GroupBox { Text = "Temperature", Dock = DockStyle.Fill, Padding = new Padding(8) };
            gbOffsets = new GroupBox { Text = "Channel Offsets (°C)", Dock = DockStyle.Fill, Padding = new Padding(10) };
            rightLayout.Controls.Add(gbTemps, 0, 0);
            rightLayout.Controls.Add(gbOffsets, 0, 1);
            BuildRightTemps();
            BuildRightOffsets();

            // 下方固定：Label + 狀態(右)（不開新視窗，只是跳在本視窗）
            statusBar = new Panel { Dock = DockStyle.Fill };
            lblStatus = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Text = "Ready." };
            lblConn   = new Label { Dock = DockStyle.Right, Width = 180, TextAlign = ContentAlignment.MiddleCenter, Text = "Connecting...", Font = new Font(Font.FontFamily, 10f, FontStyle.Bold) };
            statusBar.Controls.Add(lblStatus);
            statusBar.Controls.Add(lblConn);
            outer.Controls.Add(statusBar, 0, 1);
        }

        private void BuildLeftComm()
        {
            // Ten rows: eight 30 px field rows, a 44 px button row and a filler row that absorbs
            // the extra height.
            var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 10, Padding = new Padding(0) };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 130));
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            for (int i = 0; i < 8; i++) root.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 44)); // buttons
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));

            gbComm.Controls.Add(root);

            // Row0 Station
            root.Controls.Add(new Label { Text = "Station", AutoSize = true, Padding = new Padding(0, 6, 0, 0) }, 0, 0);

            // Station cell holding a read-only hex display next to the decimal editor.
            var stationBox = new TableLayoutPanel
            {
                ColumnCount = 4,
                RowCount = 1,
                Width = 240,
                Height = 28,
                Margin = new Padding(0),
                Padding = new Padding(0),
                Anchor = AnchorStyles.Top | AnchorStyles.Left
            };
            stationBox.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            stationBox.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 70));
            stationBox.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            stationBox.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 90));

            var lblHex = new Label { Text = "Hex", AutoSize = true, Padding = new Padding(0, 5, 6, 0), Margin = new Padding(0) };

            tbIdHex = new TextBox { Width = 70, ReadOnly = true };
            tbIdHex.Margin = new Padding(0, 1, 0, 0);

            var lblDec = new Label { Text = "Dec", AutoSize = true, Padding = new Padding(8, 5, 6, 0), Margin = new Padding(0) };

            // The 1..255 limits match the station range, so the editor cannot produce an ID that
            // WriteAsync would have to clamp.
            nudId = new NumericUpDown { Minimum = STATION_ID_MIN, Maximum = STATION_ID_MAX, Value = ClampToDecimal(_slaveId, STATION_ID_MIN, STATION_ID_MAX), Width = 90 };
            nudId.TextAlign = HorizontalAlignment.Left;
            nudId.Margin = new Padding(0, 1, 0, 0);

            stationBox.Controls.Add(lblHex, 0, 0);
            stationBox.Controls.Add(tbIdHex, 1, 0);
            stationBox.Controls.Add(lblDec, 2, 0);
            stationBox.Controls.Add(nudId, 3, 0);

            root.Controls.Add(stationBox, 1, 0);

            // Row1 Baud
            root.Controls.Add(new Label { Text = "Baud Rate", AutoSize = true, Padding = new Padding(0, 6, 0, 0) }, 0, 1);
            cbBaudIndex = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 240 };
            cbBaudIndex.Items.AddRange(BAUDS.Cast<object>().ToArray());
            // SelectedItem matches the boxed int; if _baud is not in BAUDS, the index stays -1 and
            // falls back to 3, which is 9600.
            cbBaudIndex.SelectedItem = _baud;
            if (cbBaudIndex.SelectedIndex < 0) cbBaudIndex.SelectedIndex = 3;
            root.Controls.Add(cbBaudIndex, 1, 1);

            // Row2 Parity
            root.Controls.Add(new Label { Text = "Parity", AutoSize = true, Padding = new Padding(0, 6, 0, 0) }, 0, 2);
            cbParity = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 240 };
            cbParity.Items.AddRange(new object[] { "None", "Odd", "Even" });
            // Only Odd and Even have their own entries; None, Mark and Space all display as None.
            cbParity.SelectedIndex = _parity == Parity.Odd ? 1 : (_parity == Parity.Even ? 2 : 0);
            root.Controls.Add(cbParity, 1, 2);

            // Row3 Data Bits (fixed 8)
            root.Controls.Add(new Label { Text = "Data Bits", AutoSize = true, Padding = new Padding(0, 6, 0, 0) }, 0, 3);
            tbDataBits = new TextBox { Width = 240, ReadOnly = true };
            tbDataBits.Text = "8"; // A-1120 is fixed
            root.Controls.Add(tbDataBits, 1, 3);

            // Row4 Stop Bits
            root.Controls.Add(new Label { Text = "Stop Bits", AutoSize = true, Padding = new Padding(0, 6, 0, 0) }, 0, 4);
            cbStop = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 240 };
            cbStop.Items.AddRange(new object[] { "1", "2" });
            // Any value other than StopBits.Two, including OnePointFive, displays as 1.
            cbStop.SelectedIndex = _stopBits == StopBits.Two ? 1 : 0;
            root.Controls.Add(cbStop, 1, 4);

            // Row5 Protocol (fixed RTU, disabled)
            root.Controls.Add(new Label { Text = "Protocol", AutoSize = true, Padding = new Padding(0, 6, 0, 0) }, 0, 5);
            cbProtocol = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 240 };
            // The ASCII entry is listed, but the combo stays disabled and its index is forced to 0
            // everywhere.
            cbProtocol.Items.AddRange(new object[] { "Modbus-RTU", "Modbus-ASCII" });
            cbProtocol.SelectedIndex = 0;
            cbProtocol.Enabled = false;
            root.Controls.Add(cbProtocol, 1, 5);

            // Row6 Firmware
            root.Controls.Add(new Label { Text = "Firmware", AutoSize = true, Padding = new Padding(0, 6, 0, 0) }, 0, 6);
            tbFirmware = new TextBox { Width = 240, ReadOnly = true };
            tbFirmware.Text = "N/A";
            root.Controls.Add(tbFirmware, 1, 6);

            // Row7 Comm Safety
            root.Controls.Add(new Label { Text = "Comm Safety", AutoSize = true, Padding = new Padding(0, 6, 0, 0) }, 0, 7);
            tbCommSafety = new TextBox { Width = 240, ReadOnly = true };
            tbCommSafety.Text = "N/A";
            root.Controls.Add(tbCommSafety, 1, 7);

            // Row8 buttons
            var btns = new FlowLayoutPanel
            {
                AutoSize = true,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                Dock = DockStyle.None,
                Anchor = AnchorStyles.Top | AnchorStyles.Left,
                Padding = new Padding(0, 2, 0, 0),
                Margin = new Padding(0)
            };

            btnRestore = new Button { Text = "Restore", Width = 100, Height = 34, Margin = new Padding(0, 0, 10, 0) };
            btnWrite = new Button { Text = "Update", Width = 100, Height = 34, Margin = new Padding(0, 0, 10, 0) };
            btnBack = new Button { Text = "Back", Width = 100, Height = 34, Margin = new Padding(0, 0, 0, 0) };

            btns.Controls.Add(btnRestore);
            btns.Controls.Add(btnWrite);
            btns.Controls.Add(btnBack);

            // The button row starts in column 0 and spans both columns, so it is not indented
            // under the labels.
            root.Controls.Add(btns, 0, 8);
            root.SetColumnSpan(btns, 2);

            // Fills the hex box and the title from the initial station value.
            UpdateStationHex();
        }

        private void BuildLeftIdentity()
        {
            // Local factory for the identity boxes: read-only, skipped by Tab, and using the
            // control background colour.
            TextBox MakeReadOnlyBox()
            {
                var tb = new TextBox
                {
                    Dock = DockStyle.Fill,
                    ReadOnly = true,
                };
                tb.TabStop = false;
                tb.BackColor = SystemColors.Control;
                tb.ForeColor = SystemColors.WindowText;
                return tb;
            }

            var root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 3
            };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 120));
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));

            gbIdentity.Controls.Add(root);

            root.Controls.Add(new Label { Text = "Product", AutoSize = true, Padding = new Padding(0, 8, 0, 0) }, 0, 0);
            tbProduct = MakeReadOnlyBox();
            root.Controls.Add(tbProduct, 1, 0);

            root.Controls.Add(new Label { Text = "Version", AutoSize = true, Padding = new Padding(0, 8, 0, 0) }, 0, 1);
            tbVersion = MakeReadOnlyBox();
            root.Controls.Add(tbVersion, 1, 1);

            root.Controls.Add(new Label { Text = "Serial", AutoSize = true, Padding = new Padding(0, 8, 0, 0) }, 0, 2);
            tbSerial = MakeReadOnlyBox();
            root.Controls.Add(tbSerial, 1, 2);
        }

        private void BuildRightTemps()
        {
            // Details view with five columns; UpdateTempsUi and ShowDisconnectedTemps write
            // sub-items 2, 3 and 4 (Value, Temp, Online).
            lvTemps = new ListView
            {
                Dock = DockStyle.Fill,
                View = View.Details,
                FullRowSelect = true,
                GridLines = true
            };

            lvTemps.Columns.Add("Channel", 90);
            lvTemps.Columns.Add("Address", 90);
            lvTemps.Columns.Add("Value", 120);
            lvTemps.Columns.Add("Temp(°C)", 120);
            lvTemps.Columns.Add("Online", 90);

            lvTemps.BeginUpdate();
            lvTemps.Items.Clear();
            // All eight rows are created once here, so later updates only change text; both update
            // paths refuse to run if fewer than eight rows exist.
            for (int i = 0; i < CH_COUNT; i++)
            {
                var item = new ListViewItem($"RTD{i + 1}");
                item.SubItems.Add(HoldingRegAddress(HR_TEMP_BASE + i)); // 40001..40008
                item.SubItems.Add("----");
                item.SubItems.Add("--.-");
                item.SubItems.Add("No");
                lvTemps.Items.Add(item);
            }
            lvTemps.EndUpdate();

            gbTemps.Controls.Add(lvTemps);
        }

        private void BuildRightOffsets()
        {
            var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, Padding = new Padding(0) };
            // Row0 offsets grid, Row1 buttons: both AutoSize so the button stays visible.
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            gbOffsets.Controls.Add(root);

            // 列表（2 欄表格：左/右兩列並排） - natural height so it never compresses the inputs
            var colGrid = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                ColumnCount = 4,
                RowCount = 4,
                AutoSize = true,
                Margin = new Padding(0, 0, 0, 8)
            };
            colGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 90)); // label左
            colGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 130)); // input左
            colGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 90)); // label右
            colGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 130)); // input右

            for (int i = 0; i < 4; i++)
                colGrid.RowStyles.Add(new RowStyle(SizeType.Absolute, 36));

            // 把 colGrid 放到 root 的 Row0
            root.Controls.Add(colGrid, 0, 0);

            nudOffs = new NumericUpDown[CH_COUNT];
            for (int i = 0; i < CH_COUNT; i++)
            {
                // The range of -100.0 to 100.0 in 0.1 steps gives -1000..1000 tenths, which always
                // fits the signed 16-bit register that GetOffsetsFromUi produces.
                nudOffs[i] = new NumericUpDown
                {
                    DecimalPlaces = 1,
                    Increment = 0.1m,
                    Minimum = -100.0m,
                    Maximum = 100.0m,
                }; 
                nudOffs[i].TextAlign = HorizontalAlignment.Left; 
                nudOffs[i].Width = 110;
            }
            
            // Pairs the channels: row i holds channel 2i+1 on the left and 2i+2 on the right, so
            // row 3 shows RTD 7 and RTD 8.
            for (int i = 0; i < 4; i++) 
            { 
              
                int leftIdx = i * 2; 
                int rightIdx = i * 2 + 1;
                colGrid.Controls.Add(new Label // rows i的左側標籤 
                { 
                  Text = $"RTD {leftIdx + 1}", 
                  TextAlign = ContentAlignment.MiddleLeft, 
                  Dock = DockStyle.Fill 
                }, 0, i); 
                
                colGrid.Controls.Add(nudOffs[leftIdx], 1, i); // row i 的左側輸入框 
                colGrid.Controls.Add(new Label // row i 的右側標籤 
                { 
                  Text = $"RTD {rightIdx + 1}", 
                  TextAlign = ContentAlignment.MiddleLeft, 
                  Dock = DockStyle.Fill 
                }, 2, i); 
                colGrid.Controls.Add(nudOffs[rightIdx], 3, i); // row i 的右側輸入框
            }

            var bottomBtns = new FlowLayoutPanel 
            { 
                Dock = DockStyle.Top, 
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Margin = new Padding(0), 
                Padding = new Padding(0, 4, 0, 0), 
                FlowDirection = FlowDirection.LeftToRight, 
                WrapContents = false 
            };

            btnApplyOffsets = new Button { Text = "Update Offsets", Width = 130, Height = 34, Margin = new Padding(0, 0, 0, 0) };

            bottomBtns.Controls.Add(btnApplyOffsets);
            root.Controls.Add(bottomBtns, 0, 1);
        }

        private void Wire()
        {
            // Keeps the hex box and title in step with edits before anything is written.
            nudId.ValueChanged += (_, __) => UpdateStationHex();

            // Stops I/O and closes the shared port before Close(); the FormClosing handler then
            // repeats these steps, and the repeat has no effect.
            btnBack.Click += (_, __) =>
            {
                _closing = true;
                StopPolling();
                try { if (_port != null && _port.IsOpen) _port.Close(); } catch { }
                Close();
            };
            // All three actions go through SafeRunAsync so that exceptions become a link-lost
            // status; each action takes _ioLock itself.
            btnRestore.Click += async (_, __) => await SafeRunAsync(ReadAllAsync, "Restore");
            btnWrite.Click   += async (_, __) => await SafeRunAsync(WriteAsync, "Write");
            btnApplyOffsets.Click += async (_, __) => await SafeRunAsync(ApplyOffsetsOnlyAsync, "ApplyOffsets");
        }

        private void SetupSplitClamp()
        {
            // Re-clamps on first show and on every resize or drag, so both panels keep their
            // minimum sizes.
            Shown += (_, __) => BeginInvoke(new Action(ApplySplitClampSafe));
            Resize += (_, __) => ApplySplitClampSafe();
            splitMain.Resize += (_, __) => ApplySplitClampSafe();
            splitMain.SplitterMoved += (_, __) => ApplySplitClampSafe();
        }

        private void SetInitialSplitterSafe()
        {
            try
            {
                // Width is 0 or less before layout; in that case nothing is changed.
                int total = splitMain.Width;
                if (total <= 0) return;

                int p1min = splitMain.Panel1MinSize;
                int p2min = splitMain.Panel2MinSize;

                // For example, at a width of 1100: maxDist is 1100 - 600 - 6 = 494, desired is
                // 495, and it is clamped to 494. If maxDist falls below 430 it is raised to 430,
                // so the left panel wins.
                int maxDist = total - p2min - splitMain.SplitterWidth;
                if (maxDist < p1min) maxDist = p1min;

                int desired = (int)(total * 0.45);
                desired = Math.Max(p1min, Math.Min(desired, maxDist));

                splitMain.SplitterDistance = desired;
            }
            catch { }
        }

        /// <summary>
        /// Uses the same bounds as SetInitialSplitterSafe but keeps the current position when it
        /// already fits; a non-positive position is first seeded at 45% of the width.
        /// </summary>
        private void ApplySplitClampSafe()
        {
            if (splitMain == null || splitMain.IsDisposed) return;

            int total = splitMain.Width;
            if (total <= 0) return;

            int p1min = splitMain.Panel1MinSize;
            int maxDist = total - splitMain.Panel2MinSize - splitMain.SplitterWidth;
            if (maxDist < p1min) maxDist = p1min;

            int current = splitMain.SplitterDistance;
            if (current <= 0) current = (int)(total * 0.45);

            int clamped = Math.Max(p1min, Math.Min(current, maxDist));
            try
            {
                // Assigns only on a change, so that the SplitterMoved handler does not fire again
                // for the same value; exceptions from the setter when sizes conflict are ignored.
                if (splitMain.SplitterDistance != clamped)
                    splitMain.SplitterDistance = clamped;
            }
            catch { }
        }

        /// <summary>
        /// Floors by speed: 1200 baud or less gives 4000 ms, up to 2400 gives 2500, up to 4800
        /// gives 1800, and anything faster gives 900.
        /// </summary>
        private static int RecommendTimeoutMs(int baud)
        {
            // Low-speed links need more margin.
            if (baud <= 1200) return 4000;
            if (baud <= 2400) return 2500;
            if (baud <= 4800) return 1800;
            return 900;
        }

        private void ApplyPortTimeouts()
        {
            // Called at the start of every sequence and poll, because _baud may have changed;
            // setter exceptions, such as on a disposed port, are ignored.
            try
            {
                _timeoutMs = Math.Max(_timeoutMs, RecommendTimeoutMs(_baud));
                _port.ReadTimeout = _timeoutMs;
                _port.WriteTimeout = _timeoutMs;
            }
            catch { }
        }

        private static string NormalizeProductName(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return string.Empty;
            // Keeps only letters and digits in upper case, so "a-1120 " and "A 1120" both become
            // "A1120".
            return new string(s.Trim().ToUpperInvariant().Where(char.IsLetterOrDigit).ToArray());
        }

        /// <summary>
        /// Both sides are normalized first; if either is blank the result is false, so an empty
        /// product reply counts as a mismatch.
        /// </summary>
        private bool IsExpectedProductName(string actualProduct)
        {
            var actual = NormalizeProductName(actualProduct);
            var expected = NormalizeProductName(_productHint);

            if (string.IsNullOrEmpty(actual) || string.IsNullOrEmpty(expected))
                return false;

            // Utility_V2 currently opens with hint "A-1120".
            if (expected == "A1120")
                return actual == "A1120";

            return actual == expected;
        }

        /// <summary>
        /// Always returns false, so VerifyCurrentProductAsync can use it on the right of ||. It
        /// disposes the timer, and StartPolling is called only from Shown, so polling does not
        /// start again for this form after a mismatch.
        /// </summary>
        private bool HandleProductMismatch(string actualProduct)
        {
            _linkDown = true;
            SetConnState(false);

            var shown = string.IsNullOrWhiteSpace(actualProduct) ? "Unknown" : actualProduct.Trim();
            SetStatus($"Detected different product: {shown} (expected {_productHint}).");
            ShowDisconnectedTemps($"Detected different product: {shown} (expected {_productHint}).");
            StopPolling();
            return false;
        }

        private async Task<bool> VerifyCurrentProductAsync()
        {
            // Runs only when a poll recovers from a down link; a null reply leaves the link down
            // and skips the temperature update.
            var regs = await Task.Run(() => ModbusRtu.ReadHolding(_port, (byte)_slaveId, HR_PRODUCT, 8, _timeoutMs, "Verify Product"));
            if (regs == null)
            {
                RecordNoResponse("Verify Product");
                return false;
            }

            string product = ModbusRtu.RegsToAscii(regs, 16).Trim();
            tbProduct.Text = product;

            return IsExpectedProductName(product) || HandleProductMismatch(product);
        }

        // ===== UI helpers =====
        private void SetStatus(string s)
        {
            // When called off the UI thread, the call is re-posted with BeginInvoke and returns at
            // once; SetConnState, ShowDisconnectedTemps and SetBusy use the same pattern.
            if (InvokeRequired) { BeginInvoke(new Action(() => SetStatus(s))); return; }
            lblStatus.Text = s;
        }

        private void SetConnState(bool connected)
        {
            if (InvokeRequired) { BeginInvoke(new Action(() => SetConnState(connected))); return; }
            lblConn.Text = connected ? "Connected" : "Disconnected";
            lblConn.ForeColor = connected ? Color.ForestGreen : Color.Firebrick;
        }

        private void ResetNoResponse()
        {
            // Acts only on the change from down to up, so repeated successes do not overwrite the
            // status text.
            if (_linkDown)
            {
                _linkDown = false;
                SetConnState(true);
                SetStatus("Connected.");
            }
        }

        private void RecordNoResponse(string context)
        {
            // After closing starts, failures are not shown, so the handlers do not update a form
            // that is closing.
            if (_closing) return;
            _linkDown = true;
            ShowDisconnectedTemps("Link lost - " + context);
        }

        private void ShowDisconnectedTemps(string status)
        {
            if (InvokeRequired) { BeginInvoke(new Action(() => ShowDisconnectedTemps(status))); return; }
            // Blanks only when the list exists and still has its eight rows.
            if (lvTemps != null && !lvTemps.IsDisposed && lvTemps.Items.Count >= CH_COUNT)
            {
                for (int i = 0; i < CH_COUNT; i++)
                {
                    var item = lvTemps.Items[i];
                    item.SubItems[2].Text = "----";
                    item.SubItems[3].Text = "--.-";
                    item.SubItems[4].Text = "No";
                }
            }
            SetConnState(false);
            SetStatus(status);
        }

        private void SetBusy(bool busy, string status)
        {
            // _busy is set before marshalling, so PollTempsAsync sees the new value even when
            // SetBusy is called off the UI thread.
            _busy = busy;

            if (InvokeRequired) { BeginInvoke(new Action(() => SetBusy(busy, status))); return; }

            // Pauses the timer for the length of a sequence and restarts it afterwards unless the
            // form is closing; when the timer has been disposed and nulled, nothing restarts.
            if (busy) pollTimer?.Stop();
            else if (!_closing) pollTimer?.Start();

            btnRestore.Enabled = !busy;
            btnWrite.Enabled = !busy;
            btnBack.Enabled = !busy;

            if (btnApplyOffsets != null && !btnApplyOffsets.IsDisposed)
                btnApplyOffsets.Enabled = !busy;

            nudId.Enabled = !busy;
            cbBaudIndex.Enabled = !busy;
            cbParity.Enabled = !busy;
            cbStop.Enabled = !busy;
            // The protocol combo stays disabled in both states.
            cbProtocol.Enabled = false; // fixed RTU-only
            tbDataBits.Enabled = !busy;
            tbFirmware.Enabled = !busy;   // empty/readonly
            tbCommSafety.Enabled = !busy; // empty/readonly

            // keep information boxes visible (not typical to disable them)
            tbProduct.Enabled = true;
            tbVersion.Enabled = true;
            tbSerial.Enabled = true;

            foreach (var n in nudOffs) n.Enabled = !busy;

            SetStatus(status);
        }

        private void StartPolling()
        {
            if (_closing) return;
            // A second call does nothing while a timer exists.
            if (pollTimer != null) return;

            pollTimer = new System.Windows.Forms.Timer();
            pollTimer.Interval = 800;
            // Ticks arrive every 800 ms whether or not the previous poll finished; PollTempsAsync
            // drops overlapping ticks.
            pollTimer.Tick += async (_, __) => await SafeRunAsync(PollTempsAsync, "Poll");
            pollTimer.Start();
        }

        private void StopPolling()
        {
            if (pollTimer != null)
            {
                try { pollTimer.Stop(); } catch { }
                try { pollTimer.Dispose(); } catch { }
                pollTimer = null;
            }
        }

        private async Task SafeRunAsync(Func<Task> action, string tag)
        {
            // Does nothing once the form is closing; otherwise any exception from the action
            // becomes a link-lost message combining the tag and the exception text.
            if (_closing) return;
            try { await action(); }
            catch (Exception ex)
            {
                RecordNoResponse(tag + ": " + ex.Message);
            }
        }

        // ===== I/O =====
        private async Task ReadAllAsync()
        {
            // The core method expects the caller to hold _ioLock. Shown and Restore take the lock
            // here, while WriteAsync calls ReadAllCoreAsync directly because it already holds the
            // lock and SemaphoreSlim is not reentrant.
            await _ioLock.WaitAsync();
            try { await ReadAllCoreAsync(); }
            finally { _ioLock.Release(); }
        }

        private async Task ReadAllCoreAsync()
        {
            // Busy disables the inputs and pauses polling; every exit path below calls
            // SetBusy(false, ...).
            SetBusy(true, "Reading 40300..40304 + Identity + Offsets ...");
            ApplyPortTimeouts();

            // Read 40300..40304 (5 regs)
            var regs = await Task.Run(() => ModbusRtu.ReadHolding(_port, (byte)_slaveId, HR_STATION_ID, 5, _timeoutMs, "Read 40300..40304"));
            if (regs == null)
            {
                RecordNoResponse("Read 40300..40304");
                SetBusy(false, "Read failed.");
                return;
            }
            ResetNoResponse();

            int stationId = regs[0];
            int protocol  = regs[1];
            int baudIdx   = regs[2];
            int parityIdx = regs[3];
            int stopIdx   = regs[4];

            // The station read from the device replaces _slaveId and is used by every later
            // request.
            _slaveId = ClampToInt(stationId, STATION_ID_MIN, STATION_ID_MAX);
            ApplyStandardWindowTitle(null);
            nudId.Value = ClampToDecimal(_slaveId, STATION_ID_MIN, STATION_ID_MAX);
            UpdateStationHex();

            // Map to UI combos
            cbBaudIndex.SelectedIndex = ClampToInt(baudIdx, 0, BAUDS.Length - 1);

            // parity: 0 None, 1 Odd, 2 Even
            cbParity.SelectedIndex = ClampToInt(parityIdx, 0, 2);

            // stop: 0=1 stop, 1=2 stops
            cbStop.SelectedIndex = (ClampToInt(stopIdx, 0, 1) == 1) ? 1 : 0;

            // protocol fixed RTU-only: ignore/force
            cbProtocol.SelectedIndex = 0;
            if (protocol != 0)
                SetStatus($"Warning: protocol reg300={protocol}, expected 0 (RTU).");

            // Product is in 2000..2007 (8 regs)
            var prod = await Task.Run(() => ModbusRtu.ReadHolding(_port, (byte)_slaveId, HR_PRODUCT, 8, _timeoutMs, "Read Product"));
            if (prod == null)
            {
                RecordNoResponse("Read Product");
                SetBusy(false, "Read failed.");
                return;
            }
            ResetNoResponse();

            var product = ModbusRtu.RegsToAscii(prod, 16).Trim();
            tbProduct.Text = product;
            if (!IsExpectedProductName(product))
            {
                HandleProductMismatch(product);
                SetBusy(false, "Product mismatch.");
                return;
            }

            var ver = await Task.Run(() => ModbusRtu.ReadHolding(_port, (byte)_slaveId, HR_VERSION, 4, _timeoutMs, "Read Version"));
            if (ver == null)
            {
                RecordNoResponse("Read Version");
                SetBusy(false, "Read failed.");
                return;
            }
            ResetNoResponse();
            // Four registers give at most 8 characters.
            tbVersion.Text = ModbusRtu.RegsToAscii(ver, 8).Trim();
            // Firmware shows Version string
            tbFirmware.Text = tbVersion.Text;
            // No live "comm safety" register on A-1120 asset
            tbCommSafety.Text = "N/A";

            var ser = await Task.Run(() => ModbusRtu.ReadHolding(_port, (byte)_slaveId, HR_SERIAL, 12, _timeoutMs, "Read Serial"));
            if (ser == null)
            {
                RecordNoResponse("Read Serial");
                SetBusy(false, "Read failed.");
                return;
            }
            ResetNoResponse();
            // Twelve registers give at most 24 characters.
            tbSerial.Text = ModbusRtu.RegsToAscii(ser, 24).Trim();

            // Offsets 40226..40233
            var offs = await Task.Run(() => ModbusRtu.ReadHolding(_port, (byte)_slaveId, HR_OFFS_BASE, CH_COUNT, _timeoutMs, "Read Offsets"));
            if (offs == null)
            {
                RecordNoResponse("Read Offsets");
                SetBusy(false, "Read failed.");
                return;
            }
            ResetNoResponse();
            // Converts the signed tenths into the editors; see LoadOffsetsToUi.
            LoadOffsetsToUi(offs);

            // Reads the temperatures while still holding the same lock, so the table is current as
            // soon as the read completes.
            await PollTempsCoreAsync();
            if (_linkDown) { SetBusy(false, "Read failed."); return; }

            SetBusy(false, "Read OK.");
            SetConnState(true);
        }

        /// <summary>
        /// Every write goes to the old ID at the old serial settings, in this order: offsets, then
        /// comm registers 301..303, then the station. A failed step stops the sequence, and the
        /// steps already sent remain on the device. Afterwards the form waits for the device to
        /// save, reopens the port if the serial settings changed, and rereads everything.
        /// </summary>
        private async Task WriteAsync()
        {
            await _ioLock.WaitAsync();
            try
            {
                SetBusy(true, "Writing Offsets + Comm ...");
                ApplyPortTimeouts();

                int oldId = _slaveId;
                int newId = (int)nudId.Value;

                // An index of -1 is treated as 0 (1200); for example, index 5 selects 19200.
                int newBidx   = (cbBaudIndex.SelectedIndex < 0) ? 0 : cbBaudIndex.SelectedIndex;
                int newBaud   = BAUDS[Math.Max(0, Math.Min(BAUDS.Length - 1, newBidx))];
                // Mirrors the read mapping: combo index 1 is Odd, 2 is Even, and anything else is
                // None.
                ushort newParVal   = (cbParity.SelectedIndex == 1) ? (ushort)1 : (cbParity.SelectedIndex == 2) ? (ushort)2 : (ushort)0;
                ushort newStop01Val= (cbStop.SelectedIndex == 1) ? (ushort)1 : (ushort)0;

                Parity newParity = (newParVal == 1) ? Parity.Odd : (newParVal == 2 ? Parity.Even : Parity.None);
                StopBits newStop = (newStop01Val == 1) ? StopBits.Two : StopBits.One;

                bool idChanged = newId != oldId;
                // Only serialChanged triggers a reopen; a change of ID alone needs no port change,
                // just the new address.
                bool serialChanged = (newBaud != _baud) || (newParity != _parity) || (newStop != _stopBits);
                bool anyCommChanged = idChanged || serialChanged;

                // 1) Write offsets first (0.1C) - do NOT interpret during write
                ushort[] offs = GetOffsetsFromUi();
                bool okOff = await Task.Run(() => ModbusRtu.WriteMultipleRegs(_port, (byte)oldId, HR_OFFS_BASE, offs, _timeoutMs, "Write Offsets"));
                if (!okOff) { RecordNoResponse("Write Offsets"); SetBusy(false, "Write failed."); return; }
                ResetNoResponse();

                // 2) Write comm regs 301..303 as a batch (baud/parity/stopbits)
                var regs301_303 = new ushort[] { (ushort)newBidx, newParVal, newStop01Val };
                bool okComm = await Task.Run(() => ModbusRtu.WriteMultipleRegs(_port, (byte)oldId, HR_BAUD_INDEX, regs301_303, _timeoutMs, "Write 40302..40304"));
                if (!okComm) { RecordNoResponse("Write 40302..40304"); SetBusy(false, "Write failed."); return; }
                ResetNoResponse();

                // 3) write station (299)
                if (idChanged)
                {
                    // Sent to the old ID; WriteSingleReg accepts an echo from either the old or
                    // the new address for register 299.
                    bool okId = await Task.Run(() => ModbusRtu.WriteSingleReg(_port, (byte)oldId, HR_STATION_ID, (ushort)newId, _timeoutMs, "Write 40300(ID)"));
                    if (!okId) { RecordNoResponse("Write 40300(ID)"); SetBusy(false, "Write failed."); return; }
                    ResetNoResponse();

                    // after ID write, new ID should be used for subsequent reads
                    _slaveId = newId;
                }
                else
                {
                    _slaveId = oldId;
                }

                // Wait for firmware to auto-save offsets (prevents disappearing after re-connect/restart)
                SetStatus(anyCommChanged ? "Waiting for firmware auto-save / apply ..." : "Waiting for firmware auto-save ...");
                // The fixed 2600 ms wait applies whether or not comm settings changed.
                await Task.Delay(FW_AUTOSAVE_WAIT_MS);

                // Clear any leftover/partial frames before re-open
                try { _port.DiscardInBuffer(); } catch { }
                try { _port.DiscardOutBuffer(); } catch { }
                ResetNoResponse();

                // The new settings are adopted before the reopen, so the title, the reopen and
                // later comparisons all use them.
                _baud = newBaud;
                _parity = newParity;
                _stopBits = newStop;
                ApplyStandardWindowTitle(null);

                // refresh UI station dec
                nudId.Value = ClampToDecimal(_slaveId, STATION_ID_MIN, STATION_ID_MAX);
                UpdateStationHex();

                // 4) apply new serial settings (re-open) if needed
                if (serialChanged)
                {
                    SetStatus("Applying new serial settings (re-open) ...");
                    await Task.Delay(150);

                    // Up to three attempts; if all fail, the busy state clears, the status asks
                    // for a reconnect, and no read-back is tried.
                    bool reopened = await ReopenWithSettingsAsync(_baud, _parity, _stopBits, 3);
                    if (!reopened)
                    {
                        SetConnState(false);
                        SetBusy(false, "Re-open failed. Please go back and reconnect.");
                        return;
                    }
                    ResetNoResponse();
                }

                // 5) read back to refresh UI; a failed read-back has already cleared busy with its
                // own status.
                await ReadAllCoreAsync();
                if (_linkDown) return;

                SetBusy(false, "Write OK.");
                SetConnState(true);
            }
            finally { _ioLock.Release(); }
        }

        /// <summary>
        /// A narrower path that writes only the offsets to the current station, waits for the
        /// device to save, and reads them back.
        /// </summary>
        private async Task ApplyOffsetsOnlyAsync()
        {
            await _ioLock.WaitAsync();
            try
            {
                SetBusy(true, "Writing Offsets ...");
                ApplyPortTimeouts();

                ushort[] offs = GetOffsetsFromUi();
                bool okOff = await Task.Run(() => ModbusRtu.WriteMultipleRegs(_port, (byte)_slaveId, HR_OFFS_BASE, offs, _timeoutMs, "Write Offsets"));
                if (!okOff) { RecordNoResponse("Write Offsets"); SetBusy(false, "Write failed."); return; }
                ResetNoResponse();

                // Firmware may save on Holding write. Wait enough for self-save.
                SetStatus("Waiting for firmware auto-save ...");
                await Task.Delay(FW_AUTOSAVE_WAIT_MS);

                try { _port.DiscardInBuffer(); } catch { }
                try { _port.DiscardOutBuffer(); } catch { }
                ResetNoResponse();

                // Read back offsets once (confirms stored and removes any "ghost" values)
                var readBack = await Task.Run(() => ModbusRtu.ReadHolding(_port, (byte)_slaveId, HR_OFFS_BASE, CH_COUNT, _timeoutMs, "Read Offsets"));
                if (readBack == null)
                {
                    RecordNoResponse("Read Offsets");
                    SetBusy(false, "Write failed.");
                    return;
                }
                ResetNoResponse();
                LoadOffsetsToUi(readBack);

                await PollTempsCoreAsync();
                if (_linkDown) { SetBusy(false, "Read failed."); return; }

                SetBusy(false, "Offsets applied.");
                SetConnState(true);
            }
            finally { _ioLock.Release(); }
        }

        /// <summary>
        /// Attempt i closes the port and waits 180+120i ms (180, 300, 420), then applies the
        /// settings and timeout, opens the port, waits 120 ms and clears the buffers. On an
        /// exception it waits 250+200i ms (250, 450, 650) before the next attempt, and returns
        /// false after all attempts fail, or once the window is closing.
        /// </summary>
        private async Task<bool> ReopenWithSettingsAsync(int baud, Parity parity, StopBits stopBits, int tries = 3)
        {
            for (int i = 0; i < tries; i++)
            {
                try
                {
                    try { if (_port.IsOpen) _port.Close(); } catch { }
                    await Task.Delay(180 + i * 120);
                    // A window closed meanwhile keeps its port closed.
                    if (_closing) return false;

                    _port.BaudRate = baud;
                    _port.Parity = parity;
                    _port.StopBits = stopBits;
                    _timeoutMs = Math.Max(_timeoutMs, RecommendTimeoutMs(baud));
                    ApplyPortTimeouts();
                    _port.Open();

                    await Task.Delay(120);
                    try { _port.DiscardInBuffer(); } catch { }
                    try { _port.DiscardOutBuffer(); } catch { }
                    return true;
                }
                catch
                {
                    await Task.Delay(250 + i * 200);
                }
            }
            return false;
        }

        private async Task PollTempsAsync()
        {
            if (_closing) return;
            if (_busy) return;
            // A zero-timeout wait never queues: if a read or write holds the lock, this tick is
            // simply dropped.
            if (!await _ioLock.WaitAsync(0)) return;
            try { await PollTempsCoreAsync(); }
            finally { _ioLock.Release(); }
        }

        private async Task PollTempsCoreAsync()
        {
            ApplyPortTimeouts();
            // The flag is captured before the request, because RecordNoResponse and
            // ResetNoResponse change it.
            bool wasLinkDown = _linkDown;

            // Reads registers 0..7, one per channel.
            var regs = await Task.Run(() => ModbusRtu.ReadHolding(_port, (byte)_slaveId, HR_TEMP_BASE, CH_COUNT, _timeoutMs, "Poll Temps"));
            if (regs == null)
            {
                RecordNoResponse("Poll Temps");
                return;
            }

            // After a down link recovers, the product is checked first, so a different device at
            // this address cannot fill the table; on a mismatch the link stays down.
            if (wasLinkDown && !await VerifyCurrentProductAsync())
                return;

            ResetNoResponse();

            // The update is re-posted if this continuation is running off the UI thread.
            if (InvokeRequired)
            {
                BeginInvoke(new Action(() => UpdateTempsUi(regs)));
                return;
            }
            UpdateTempsUi(regs);
        }

        private void UpdateTempsUi(ushort[] regs)
        {
            // Expects the eight rows built in BuildRightTemps.
            if (lvTemps.Items.Count < CH_COUNT) return;

            for (int ch = 0; ch < CH_COUNT; ch++)
            {
                ushort u = regs[ch];

                // Only exactly 0xFFFF marks a channel offline; every other raw value is converted.
                var online = (u != TEMP_INVALID_U16);
                string valText = online ? u.ToString() : "----";
                // Computed in int then divided as double: raw 1999 gives -0.1, and raw 0 gives
                // -200.0.
                string tempText = online ? (((u - TEMP_BIAS_TENTH_C) / 10.0).ToString("F1")) : "--.-";

                var item = lvTemps.Items[ch];
                item.SubItems[2].Text = valText;
                item.SubItems[3].Text = tempText;
                item.SubItems[4].Text = online ? "Yes" : "No";
            }
        }

        private ushort[] GetOffsetsFromUi()
        {
            var offs = new ushort[CH_COUNT];
            for (int ch = 0; ch < CH_COUNT; ch++)
            {
                // Tenths rounded with ties away from zero: 2.3 becomes 23 and -1.5 becomes -15.
                int val = (int)Math.Round(nudOffs[ch].Value * 10m, MidpointRounding.AwayFromZero); // 0.1C
                // The cast through short keeps two's complement, so -15 is sent as 65521 (0xFFF1).
                offs[ch] = unchecked((ushort)(short)val);
            }
            return offs;
        }

        private void LoadOffsetsToUi(ushort[] offs)
        {
            // Stops at the shorter of eight and the array length, so a short reply leaves the
            // remaining editors unchanged.
            for (int ch = 0; ch < CH_COUNT && ch < offs.Length; ch++)
            {
                short s = unchecked((short)offs[ch]);
                // 65521 becomes -15 and then -1.5. A stored value outside ±100.0 shows clamped to
                // the editor's range.
                nudOffs[ch].Value = Math.Max(nudOffs[ch].Minimum, Math.Min(nudOffs[ch].Maximum, s / 10m));
            }
        }

        /// <summary>
        /// Zero-based index plus 40001: index 0 gives "40001" and index 7 gives "40008".
        /// </summary>
        private static string HoldingRegAddress(int hrIndex) => (40001 + hrIndex).ToString();

        private void UpdateStationHex()
        {
            if (tbIdHex == null || tbIdHex.IsDisposed) return;
            if (nudId == null || nudId.IsDisposed) return;
            int displayId = (int)nudId.Value;
            // Two upper-case hex digits: 17 gives "0x11" and 255 gives "0xFF". The title also
            // shows the edited value before it has been written.
            tbIdHex.Text = $"0x{displayId:X2}";
            ApplyStandardWindowTitle(displayId);
        }

        private void ApplyStandardWindowTitle(int? displayId = null)
        {
            // A null displayId falls back to the ID currently in use.
            int id = displayId ?? _slaveId;
            Text = $"Utility - {_productHint} ({_com})  ID={id}";
        }

        private void ApplyStandardWindowIcon()
        {
            try
            {
                // Copies the icon of the first other open form that has one; if there is none, it
                // uses the executable's associated icon. Any failure leaves the default icon.
                var mainForm = Application.OpenForms
                    .Cast<Form>()
                    .FirstOrDefault(f => !ReferenceEquals(f, this) && f.Icon != null);

                if (mainForm?.Icon != null)
                {
                    Icon = (Icon)mainForm.Icon.Clone();
                    return;
                }

                var exeIcon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
                if (exeIcon != null)
                    Icon = exeIcon;
            }
            catch { }
        }

        /// <summary>
        /// Returns a decimal so the result can be assigned straight to NumericUpDown.Value.
        /// </summary>
        private static decimal ClampToDecimal(int v, int min, int max) => v < min ? min : (v > max ? max : v);
        private static int ClampToInt(int v, int min, int max) => v < min ? min : (v > max ? max : v);

        // ===== Modbus RTU =====
        private static class ModbusRtu
        {
            // Function 03
            public static ushort[] ReadHolding(SerialPort sp, byte slave, ushort start, ushort qty, int timeoutMs, string context)
            {
                // Modbus limits function 03 to 125 registers; a quantity of 0 or more than 125
                // returns null without sending anything.
                if (qty < 1 || qty > 125) return null;

                try
                {
                    sp.ReadTimeout = timeoutMs;
                    sp.WriteTimeout = timeoutMs;

                    // Stale bytes are discarded so that reading starts at this reply.
                    try { sp.DiscardInBuffer(); } catch { }

                    // Request layout: address, function, start address high and low, quantity high
                    // and low, then the CRC with the low byte first.
                    var req = new byte[8];
                    req[0] = slave;
                    req[1] = 0x03;
                    req[2] = (byte)(start >> 8);
                    req[3] = (byte)(start & 0xFF);
                    req[4] = (byte)(qty >> 8);
                    req[5] = (byte)(qty & 0xFF);

                    var crc = Crc16(req, 0, 6);
                    req[6] = (byte)(crc & 0xFF);
                    req[7] = (byte)(crc >> 8);

                    sp.Write(req, 0, req.Length);

                    // For example, qty 8 needs 21 bytes. A shorter exception reply never reaches
                    // that count, so the read runs to its deadline and returns null.
                    int need = 5 + qty * 2; // add(1)+fn(1)+bc(1)+data+crc(2)
                    var resp = ReadExactBytesToReadLoop(sp, need, timeoutMs);
                    if (resp == null || resp.Length != need) return null;

                    // The CRC is carried low byte first; it is recomputed over everything except
                    // those two bytes.
                    ushort recvCrc = (ushort)(resp[resp.Length - 2] | (resp[resp.Length - 1] << 8));
                    ushort calc = Crc16(resp, 0, resp.Length - 2);
                    if (recvCrc != calc) return null;

                    byte rAddr = resp[0];
                    byte rFn = resp[1];
                    if (slave != 0)
                    {
                        if (rAddr != slave) return null;
                    }
                    else
                    {
                        // station 0 is broadcast: slave reply otherwise contains its own address
                        if (rAddr == 0) return null;
                    }

                    // exception: fn has 0x80
                    if ((rFn & 0x80) != 0) return null;
                    if (rFn != 0x03) return null;

                    int bc = resp[2];
                    // The byte count must equal twice the quantity requested.
                    if (bc != qty * 2) return null;

                    var regs = new ushort[qty];
                    for (int i = 0; i < qty; i++)
                        regs[i] = (ushort)((resp[3 + i * 2] << 8) | resp[3 + i * 2 + 1]);

                    return regs;
                }
                catch
                {
                    // Any exception, such as a write timeout or a closed port, becomes null, which
                    // callers treat as no response.
                    return null;
                }
            }

            // Function 06 (16-bit register write; verify echoed value/address)
            public static bool WriteSingleReg(SerialPort sp, byte slave, ushort reg, ushort val, int timeoutMs, string context)
            {
                // A normal function 06 reply is an exact 8-byte echo of the request, which the
                // checks below compare field by field.
                try
                {
                    sp.ReadTimeout = timeoutMs;
                    sp.WriteTimeout = timeoutMs;

                    try { sp.DiscardInBuffer(); } catch { }

                    var req = new byte[8];
                    req[0] = slave;
                    req[1] = 0x06;
                    req[2] = (byte)(reg >> 8);
                    req[3] = (byte)(reg & 0xFF);
                    req[4] = (byte)(val >> 8);
                    req[5] = (byte)(val & 0xFF);

                    var crc = Crc16(req, 0, 6);
                    req[6] = (byte)(crc & 0xFF);
                    req[7] = (byte)(crc >> 8);

                    sp.Write(req, 0, req.Length);

                    int need = 8;
                    var resp = ReadExactBytesToReadLoop(sp, need, timeoutMs);
                    if (resp == null || resp.Length != need) return false;

                    ushort r = (ushort)(resp[6] | (resp[7] << 8));
                    ushort calc = Crc16(resp, 0, 6);
                    if (r != calc) return false;

                    // exception
                    if ((resp[1] & 0x80) != 0) return false;
                    if (resp[1] != 0x06) return false;

                    // Station ID write (299): after station change, the echo may carry the new station id.
                    if (reg == HR_STATION_ID)
                    {
                        if (resp[0] != slave && resp[0] != (byte)val) return false;
                    }
                    else
                    {
                        if (resp[0] != slave) return false;
                    }

                    // echo reg+val
                    for (int i = 2; i <= 5; i++)
                        if (resp[i] != req[i]) return false;

                    return true;
                }
                catch
                {
                    return false;
                }
            }

            // Function 16 (write multiple 16-bit registers)
            public static bool WriteMultipleRegs(SerialPort sp, byte slave, ushort startReg, ushort[] values, int timeoutMs, string context)
            {
                // 123 registers keep the byte count within one byte (246) and the frame at 7 + 246
                // + 2 = 255 bytes; a null, empty or larger array returns false without sending
                // anything.
                if (values == null || values.Length < 1 || values.Length > 123) return false;

                try
                {
                    sp.ReadTimeout = timeoutMs;
                    sp.WriteTimeout = timeoutMs;

                    try { sp.DiscardInBuffer(); } catch { }

                    int qty = values.Length;
                    int byteCount = qty * 2;
                    // Seven header bytes, then the data, then two CRC bytes: eight offsets make a
                    // 25-byte frame.
                    var req = new byte[7 + byteCount + 2];
                    req[0] = slave;
                    req[1] = 0x10;
                    req[2] = (byte)(startReg >> 8);
                    req[3] = (byte)(startReg & 0xFF);
                    req[4] = (byte)(qty >> 8);
                    req[5] = (byte)(qty & 0xFF);
                    req[6] = (byte)byteCount;

                    for (int i = 0; i < qty; i++)
                    {
                        req[7 + i * 2] = (byte)(values[i] >> 8);
                        req[7 + i * 2 + 1] = (byte)(values[i] & 0xFF);
                    }

                    var crc = Crc16(req, 0, req.Length - 2);
                    req[req.Length - 2] = (byte)(crc & 0xFF);
                    req[req.Length - 1] = (byte)(crc >> 8);

                    sp.Write(req, 0, req.Length);

                    // A normal reply is 8 bytes: address, function, echoed start, echoed quantity,
                    // then the CRC.
                    var resp = ReadExactBytesToReadLoop(sp, 8, timeoutMs);
                    if (resp == null || resp.Length != 8) return false;

                    ushort r = (ushort)(resp[6] | (resp[7] << 8));
                    ushort calc = Crc16(resp, 0, 6);
                    if (r != calc) return false;

                    // exception
                    if ((resp[1] & 0x80) != 0) return false;
                    // Unlike WriteSingleReg, there is no special case for the station register:
                    // the address must always match.
                    if (resp[0] != slave) return false;
                    if (resp[1] != 0x10) return false;

                    // echo start+qty
                    if (resp[2] != req[2] || resp[3] != req[3] || resp[4] != req[4] || resp[5] != req[5]) return false;

                    return true;
                }
                catch
                {
                    return false;
                }
            }

            public static string RegsToAscii(ushort[] regs, int maxBytes)
            {
                // Splits each register high byte first, so the high byte becomes the earlier
                // character.
                var bytes = new byte[regs.Length * 2];
                for (int i = 0; i < regs.Length; i++)
                {
                    bytes[i * 2] = (byte)(regs[i] >> 8);     // hi first (consistent)
                    bytes[i * 2 + 1] = (byte)(regs[i] & 0xFF);
                }
                // Cuts the result to maxBytes; since callers pass exactly twice the register
                // count, no bytes are removed in practice.
                if (bytes.Length > maxBytes)
                    bytes = bytes.Take(maxBytes).ToArray();

                // Null padding becomes spaces and is trimmed away; bytes above 0x7F decode as '?'
                // under ASCII encoding.
                return System.Text.Encoding.ASCII.GetString(bytes).Replace('\0', ' ').Trim();
            }

            // Create a fixed-size ASCII register image.
            // - Null characters are converted to spaces.
            // - Output length is always fixedBytes (pad with spaces if shorter, truncate if longer).
            public static ushort[] AsciiToRegsFixed(string text, int fixedBytes)
            {
                // For example, "AB" with 4 bytes gives two registers, the second all spaces
                // (0x2020). An odd fixedBytes drops the last byte, because regCount rounds down.
                if (text == null) text = "";
                // Convert null chars to spaces (some stacks treat '\0' as terminator).
                text = text.Replace('\0', ' ');

                var data = System.Text.Encoding.ASCII.GetBytes(text);

                var fixedData = new byte[fixedBytes];
                for (int i = 0; i < fixedBytes; i++) fixedData[i] = 0x20;
                Array.Copy(data, 0, fixedData, 0, Math.Min(data.Length, fixedBytes));

                int regCount = fixedBytes / 2;
                var regs = new ushort[regCount];
                for (int i = 0; i < regCount; i++)
                    regs[i] = (ushort)((fixedData[i * 2] << 8) | fixedData[i * 2 + 1]);
                return regs;
            }

            /// <summary>
            /// Polls BytesToRead every 2 ms until exactly `need` bytes arrive or the deadline
            /// passes. It does not look for frame boundaries, so any extra bytes stay buffered
            /// until the next DiscardInBuffer.
            /// </summary>
            private static byte[] ReadExactBytesToReadLoop(SerialPort sp, int need, int timeoutMs)
            {
                // One deadline covers the whole reply, not each byte.
                var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
                var buf = new byte[need];
                int got = 0;

                while (got < need && DateTime.UtcNow < deadline)
                {
                    int avail;
                    try { avail = sp.BytesToRead; } catch { return null; }

                    if (avail > 0)
                    {
                        // Never reads past the bytes still needed, even when more are available.
                        try { got += sp.Read(buf, got, Math.Min(avail, need - got)); }
                        catch { return null; }
                    }
                    else
                    {
                        Thread.Sleep(2);
                    }
                }

                // A partial reply returns null rather than a short array.
                return got == need ? buf : null;
            }

            private static ushort Crc16(byte[] data, int offset, int len)
            {
                // The bitwise Modbus RTU CRC-16: it starts at 0xFFFF, shifts right once per bit
                // and XORs the reflected polynomial when the dropped bit is set; callers store the
                // result low byte first.
                ushort crc = 0xFFFF;
                for (int pos = 0; pos < len; pos++)
                {
                    crc ^= data[offset + pos];
                    for (int i = 0; i < 8; i++)
                    {
                        bool lsb = (crc & 1) != 0;
                        crc >>= 1;
                        if (lsb) crc ^= 0xA001;
                    }
                }
                return crc;
            }
        }
    }
}
