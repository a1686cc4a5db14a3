/*
 * Implements a Windows Forms window that talks Modbus RTU over an already open SerialPort to one
 * module. The layout is built in code. On show it reads the line settings, identity strings and
 * eight channel offsets, then polls coils and a holding-register block every 300 ms to refresh
 * readings and lamps. The poll and the user actions (restore, update line settings, update
 * offsets) run through SafeRunAsync and share the one-permit _ioLock, so only one request/response
 * exchange uses the port at a time. Failures feed RecordNoResponse, and successes reset the
 * streak. The nested ModbusRtu class builds frames and checks CRC and echo, reporting every
 * failure as null or false.
 */
using System;
using System.Drawing;
using System.IO.Ports;
using System.Windows.Forms;
using System.Linq;
using System.Threading.Tasks;

namespace SelviNia
{
    /// <summary>
    /// Holds all UI and device state for one serial session. The port comes from the caller, and
    /// the form closes it on Back or when the window closes.
    /// </summary>
    public class A1119DeviceForm : Form
    {
        // ---------- UI ----------
        private SplitContainer splitMain;
        private Panel leftPanel;
        private Panel rightPanel;

        // LEFT
        private GroupBox gbComm;

        /// <summary>
        /// Decimal station address that the user edits. Its value reaches the device only through
        /// ApplyCommAsync, and tbIdHex mirrors it through UpdateStationHex.
        /// </summary>
        private NumericUpDown nudIdDec;
        private TextBox tbIdHex;

        /// <summary>
        /// Items are the boxed ints of BAUD_TABLE, so SelectedItem compares int values and the item
        /// position equals the baud index written to the device.
        /// </summary>
        private ComboBox cbBaud;
        /// <summary>
        /// Index 0, 1 and 2 map to None, Odd and Even, the same numbering as the parity value in
        /// register 302.
        /// </summary>
        private ComboBox cbParity;
        /// <summary>
        /// Index 0 means one stop bit and index 1 means two, matching the 0/1 value of register
        /// 303.
        /// </summary>
        private ComboBox cbStop;
        private TextBox tbDataBits;
        private ComboBox cbProtocol;
        /// <summary>
        /// After a full read it shows the same text as tbVersion; until then it stays N/A.
        /// </summary>
        private TextBox tbFirmware;
        private TextBox tbCommSafety;

        private Button btnCommRestore;
        private Button btnCommUpdate;
        private Button btnBack;

        private GroupBox gbIdentity;

        private TextBox tbProduct;
        private TextBox tbVersion;
        private TextBox tbSerial;

        // RIGHT (AI Online + Offset)
        private GroupBox gbAiTop;
        private Button btnAiRestore;
        private Button btnAiUpdate;
        /// <summary>
        /// Per-channel controls of the right table, created in BuildRightAiTop and indexed by
        /// channel number 0..7, the same index UpdateAllUi and the offset read/write loops use.
        /// </summary>
        private Label[] lblAiOnline;
        private Label[] lblAiIntmA;
        private Label[] lblAi01mA;
        private Label[] lblAiPct;
        private NumericUpDown[] nudAiOffset;

        // BOTTOM
        private GroupBox gbDiNow;
        private GroupBox gbAiOnlineNow;
        /// <summary>
        /// Four DI lamps and eight AI online lamps in the lower strips, indexed like the state
        /// fields they display.
        /// </summary>
        private Label[] lblDiNow;
        private Label[] lblAiOnlineNow;

        // Status
        private Label lblStatus;
        private Label lblConn;
        private Panel statusBar;

        // ---------- Connection / State ----------
        private readonly SerialPort _port;
        private readonly string _com;

        /// <summary>
        /// Address and line settings as the form currently holds them. ReadAllAsync overwrites them
        /// from the device. ApplyCommAsync sets them to the edited values and puts the old ones
        /// back if reopening fails.
        /// </summary>
        private int _slaveId;
        private int _baud;
        private Parity _parity;
        private StopBits _stopBits;

        /// <summary>
        /// Read/write timeout for every exchange. It is only ever raised, through Math.Max with
        /// RecommendTimeoutMs, so moving to a faster baud keeps the longer timeout of a slower one.
        /// </summary>
        private int _timeoutMs;

        private readonly object _gate = new object();

        /// <summary>
        /// Created in StartPolling after the first full read. It is null before that and after
        /// StopPolling, which is why SetBusy uses null-conditional calls on it.
        /// </summary>
        private System.Windows.Forms.Timer pollTimer;

        /// <summary>
        /// _closing is set before the timer stops and the port closes, so callbacks already queued
        /// return early. _busy is set by SetBusy and makes a poll tick do nothing.
        /// </summary>
        private volatile bool _closing = false;
        private volatile bool _busy = false;
        /// <summary>
        /// Set to 1 with Interlocked while PollOnceAsync runs. An async Tick handler returns at its
        /// first await, so the next tick can fire before the previous poll has finished.
        /// </summary>
        private int _pollInFlight = 0;

        /// <summary>
        /// Bit i holds DI i from coil i. The poll writes it and UpdateAllUi reads it; for example,
        /// coils 0 and 2 set give 0b0101.
        /// </summary>
        private byte _diState4 = 0;             // DI0..3 (UI LED)
        /// <summary>
        /// All false at start, so every channel shows Offline until the first successful poll.
        /// </summary>
        private bool[] _aiOnlineState = new bool[AI_COUNT]; // Online/Offline derived from Burn-out coil [64..71]

        // ---------- No-response detection ----------
        private const int NO_RESP_LIMIT = 5;
        /// <summary>
        /// Consecutive failed exchanges, changed only through Interlocked. ResetNoResponse sets it
        /// back to 0 after any success, and RecordNoResponse shows it against NO_RESP_LIMIT, e.g.
        /// "No response (2/5) - Poll ReadCoils 0..71".
        /// </summary>
        private int _noRespStreak = 0;

        // ตั้งค่าสถานะ "ยังมีเฟรมเข้ามา" + โชว์ใน UI
        private void ResetNoResponse()
        {
            // Only the counter is reset here. Callers call SetConnState(true) themselves when the
            // indicator should change.
            System.Threading.Interlocked.Exchange(ref _noRespStreak, 0);
        }

        // บันทึก "response ไม่เข้า/อ่านไม่สำเร็จ"
        private void RecordNoResponse(string context)
        {
            // Failures reported after shutdown has started are dropped, leaving both the counter
            // and the status bar as they were.
            if (_closing) return;

            // Increment returns the new count, so the first failure after a success shows 1.
            int v = System.Threading.Interlocked.Increment(ref _noRespStreak);

            // อัปเดต UI ตาม streak ทันที
            SetConnState(false);
            SetStatus($"No response ({v}/{NO_RESP_LIMIT}) - {context}");
        }

        // ---------- Polling IO lock ----------
        private readonly System.Threading.SemaphoreSlim _ioLock = new System.Threading.SemaphoreSlim(1, 1);

        // ---------- Snapshot state ----------
        private ushort[] _aiIntState = new ushort[AI_COUNT];
        /// <summary>
        /// Taken from registers 128..135, which are offset 32 in the polled 96.. block.
        /// </summary>
        private ushort[] _ai01State = new ushort[AI_COUNT];
        /// <summary>
        /// Taken from registers 160..167, which are offset 64 in the polled block.
        /// </summary>
        private ushort[] _aiPctState = new ushort[AI_COUNT];

        // ---------- Offset state ----------
        private short[] _aiOffsetInt = new short[AI_COUNT]; // 1mA per LSB

        /// <summary>
        /// A baud rate's position in this table is the index stored in device register 301; for
        /// example, index 3 is 9600 and index 9 is 115200.
        /// </summary>
        private static readonly int[] BAUD_TABLE = new[] { 1200, 2400, 4800, 9600, 14400, 19200, 28800, 38400, 57600, 115200 };

        /// <summary>
        /// Takes a port that is already open together with the settings it was opened with. slaveId
        /// must lie in 1..247 because it is assigned to nudIdDec, whose range rejects anything
        /// else. The first device access happens in the Shown handler, not here.
        /// </summary>
        public A1119DeviceForm(SerialPort activePort, string com, int slaveId, int baud, Parity parity, StopBits stopBits, int timeoutMs, string productHint)
        {
            _port = activePort;
            _com = com;
            _slaveId = slaveId;
            _baud = baud;
            _parity = parity;
            _stopBits = stopBits;
            _timeoutMs = timeoutMs;

            // A null or blank hint falls back to A-1119 for the window title.
            _productHint = string.IsNullOrWhiteSpace(productHint) ? "A-1119" : productHint;

            // Raises the given timeout to the baud-based minimum, never lowers it, then pushes it
            // to the port; for example, 500 ms at 2400 baud becomes 2500 ms.
            _timeoutMs = Math.Max(_timeoutMs, RecommendTimeoutMs(_baud));
            ApplyPortTimeouts();

            Text = $"Utility - {_productHint} ({_com})  ID={_slaveId}";

            StartPosition = FormStartPosition.CenterScreen;
            AutoScaleMode = AutoScaleMode.Dpi;
            Font = new Font("Segoe UI", 10f);

            ClientSize = new Size(1120, 640);
            MinimumSize = new Size(1120, 640);

            // BuildUi must run before Wire and SetupSplitClamp, because both attach handlers to
            // controls that BuildUi creates.
            BuildUi();
            Wire();
            SetupSplitClamp();

            // Order matters here. _closing is set first so late poll and failure callbacks return,
            // then the timer is stopped, then the port is closed.
            FormClosing += (_, __) =>
            {
                _closing = true;
                StopPolling();
                try { if (_port != null && _port.IsOpen) _port.Close(); } catch { }
            };

            // The full read runs before polling starts, so the first exchanges never compete with
            // poll ticks. Polling is not started if closing began while the read was awaited.
            Shown += async (_, __) =>
            {
                // The indicator reads Connected before any exchange has succeeded. A failed read
                // turns it to Disconnected through RecordNoResponse.
                SetConnState(true);
                SetStatus("Connected. Reading device info...");
                await SafeRunAsync(ReadAllAsync, "ReadAll");
                if (!_closing) StartPolling();
            };
        }

        private readonly string _productHint;

        // ---------- Helpers ----------
        private static int RecommendTimeoutMs(int baud)
        {
            // Timeout floor in steps: up to 1200 baud gives 4000 ms, up to 2400 gives 2500, up to
            // 4800 gives 1800, anything faster gives 900. Both 9600 and 115200 therefore get 900
            // ms.
            if (baud <= 1200) return 4000;
            if (baud <= 2400) return 2500;
            if (baud <= 4800) return 1800;
            return 900;
        }

        /// <summary>
        /// Errors from the setters are swallowed, so a port in a bad state does not abort the
        /// caller. ModbusRtu sets the same timeouts again before each exchange.
        /// </summary>
        private void ApplyPortTimeouts()
        {
            try
            {
                _port.ReadTimeout = _timeoutMs;
                _port.WriteTimeout = _timeoutMs;
            }
            catch { }
        }

        /// <summary>
        /// Keeps the splitter within both panels' minimum sizes when the form is shown, when it is
        /// resized and when the splitter moves. The Shown call is posted with BeginInvoke so it
        /// runs after the first layout has sized splitMain.
        /// </summary>
        private void SetupSplitClamp()
        {
            Shown += (_, __) => BeginInvoke(new Action(ClampSplit));
            Resize += (_, __) => ClampSplit();
            splitMain.Resize += (_, __) => ClampSplit();
            splitMain.SplitterMoved += (_, __) => ClampSplit();
        }

        /// <summary>
        /// Builds the window in code: a root with a content row and a 32-pixel status bar, and a
        /// vertical split with line settings and identity on the left and the channel table and
        /// lamp strips on the right. It ends with UpdateAllUi so the lamps start from the default
        /// state instead of blank.
        /// </summary>
        private void BuildUi()
        {
            var root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 2,
                Padding = new Padding(10)
            };
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 32f));
            Controls.Add(root);

            splitMain = new SplitContainer
            {
                Dock = DockStyle.Fill,
                Orientation = Orientation.Vertical,
                SplitterWidth = 6
            };
            root.Controls.Add(splitMain, 0, 0);

            // 430 + 600 plus the 6-pixel splitter is 1036, which fits inside the 1100 pixels left
            // by the 1120-pixel minimum client width after the root's 10-pixel padding on both
            // sides.
            splitMain.Panel1MinSize = 430;
            splitMain.Panel2MinSize = 600;

            leftPanel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(0, 0, 8, 0) };
            rightPanel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(8, 0, 0, 0) };
            splitMain.Panel1.Controls.Add(leftPanel);
            splitMain.Panel2.Controls.Add(rightPanel);

            // LEFT
            var leftStack = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 3
            };
            // Heights 370 and 150 equal TOP_BLOCK_H and IDENTITY_BLOCK_H. The third row takes the
            // remaining height and holds no control.
            leftStack.RowStyles.Add(new RowStyle(SizeType.Absolute, TOP_BLOCK_H));
            leftStack.RowStyles.Add(new RowStyle(SizeType.Absolute, IDENTITY_BLOCK_H));
            leftStack.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            leftPanel.Controls.Add(leftStack);

            gbComm = new GroupBox { Text = "1119 Modbus", Dock = DockStyle.Fill, Padding = new Padding(10) };
            gbIdentity = new GroupBox { Text = "Identity (HR2000+)", Dock = DockStyle.Fill, Padding = new Padding(10) };

            leftStack.Controls.Add(gbComm, 0, 0);
            leftStack.Controls.Add(gbIdentity, 0, 1);

            BuildLeftComm();
            BuildLeftIdentity();

            // RIGHT
            var rightStack = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 3
            };
            rightStack.RowStyles.Clear();
            // Fixed heights for the channel table, the DI strip (62, equal to RIGHT_DI_H) and the
            // online strip.
            rightStack.RowStyles.Add(new RowStyle(SizeType.Absolute, TOP_BLOCK_H));
            rightStack.RowStyles.Add(new RowStyle(SizeType.Absolute, RIGHT_DI_H));
            rightStack.RowStyles.Add(new RowStyle(SizeType.Absolute, RIGHT_AI_ONLINE_H));
            rightPanel.Controls.Add(rightStack);

            gbAiTop = new GroupBox
            {
                Text = "Analog Inputs (Read + Offset)",
                Dock = DockStyle.Fill,
                Padding = new Padding(10),
                Margin = new Padding(3, 0, 3, 3)
            };
            rightStack.Controls.Add(gbAiTop, 0, 0);
            BuildRightAiTop();

            gbDiNow = new GroupBox { Text = "Digital Input (Read-only / FC01)", Dock = DockStyle.Fill, Padding = new Padding(6), Margin = new Padding(3, 0, 3, 3) };
            rightStack.Controls.Add(gbDiNow, 0, 1);
            BuildBottomDi();

            gbAiOnlineNow = new GroupBox { Text = "AI Online (Derived from Burn-out Coils 64..71)", Dock = DockStyle.Fill, Padding = new Padding(6), Margin = new Padding(3, 0, 3, 0) };
            rightStack.Controls.Add(gbAiOnlineNow, 0, 2);
            BuildBottomAiOnline();

            // STATUS BAR
            statusBar = new Panel { Dock = DockStyle.Fill };
            lblStatus = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Text = "Ready." };
            lblConn = new Label { Dock = DockStyle.Right, Width = 180, TextAlign = ContentAlignment.MiddleRight, Text = "Connecting...", Font = new Font(Font.FontFamily, 10f, FontStyle.Bold) };
            statusBar.Controls.Add(lblStatus);
            statusBar.Controls.Add(lblConn);
            root.Controls.Add(statusBar, 0, 1);

            UpdateAllUi();
        }
        /// <summary>
        /// Sizes of the channel and input arrays and loops.
        /// </summary>
        private const int AI_COUNT = 8;
        private const int DI_COUNT = 4;
        private const int TOP_BLOCK_H = 370;
        private const int IDENTITY_BLOCK_H = 150;
        private const int RIGHT_DI_H = 62;
        private const int RIGHT_AI_ONLINE_H = 100;

        // ---------- LEFT communication ----------
        private void BuildLeftComm()
        {
            // Label/value grid for the line settings, with eight 30-pixel rows, a 44-pixel row for
            // the buttons and a filler row.
            var tbl = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 10,
                Padding = new Padding(0)
            };
            tbl.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 130f));
            tbl.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));

            for (int i = 0; i < 8; i++) tbl.RowStyles.Add(new RowStyle(SizeType.Absolute, 30f));
            tbl.RowStyles.Add(new RowStyle(SizeType.Absolute, 44f));
            tbl.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            gbComm.Controls.Add(tbl);

            // Row 0 - Station
            tbl.Controls.Add(new Label { Text = "Station", AutoSize = true, Padding = new Padding(0, 6, 0, 0) }, 0, 0);

            // Nested four-column row that holds the read-only hex view and the editable decimal
            // address side by side.
            var stationWrap = new TableLayoutPanel
            {
                ColumnCount = 4,
                RowCount = 1,
                Width = 240,
                Height = 28,
                Margin = new Padding(0),
                Padding = new Padding(0),
                Anchor = AnchorStyles.Left | AnchorStyles.Top
            };
            stationWrap.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            stationWrap.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 70f));
            stationWrap.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            stationWrap.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 90f));

            var lblHex = new Label { Text = "Hex", AutoSize = true, Padding = new Padding(0, 5, 6, 0), Margin = new Padding(0) };
            tbIdHex = new TextBox { Width = 70, ReadOnly = true, Margin = new Padding(0, 1, 0, 0) };
            var lblDec = new Label { Text = "Dec", AutoSize = true, Padding = new Padding(8, 5, 6, 0), Margin = new Padding(0) };
            // Minimum and Maximum come before Value in the initializer, so a _slaveId in 1..247 is
            // accepted; any value outside that range makes the assignment throw.
            nudIdDec = new NumericUpDown
            {
                Minimum = 1,
                Maximum = 247,
                Value = _slaveId,
                Width = 90,
                Margin = new Padding(0, 1, 0, 0),
            };
            nudIdDec.TextAlign = HorizontalAlignment.Left;

            stationWrap.Controls.Add(lblHex, 0, 0);
            stationWrap.Controls.Add(tbIdHex, 1, 0);
            stationWrap.Controls.Add(lblDec, 2, 0);
            stationWrap.Controls.Add(nudIdDec, 3, 0);

            tbl.Controls.Add(stationWrap, 1, 0);
            tbl.Controls.Add(new Label { Text = "Baud Rate", AutoSize = true, Padding = new Padding(0, 6, 0, 0) }, 0, 1);

            cbBaud = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Width = 240
            };
            // Boxed ints are added so that SelectedItem = _baud matches by value. If _baud is not
            // in BAUD_TABLE, no item is selected.
            cbBaud.Items.AddRange(BAUD_TABLE.Cast<object>().ToArray());
            cbBaud.SelectedItem = _baud;
            tbl.Controls.Add(cbBaud, 1, 1);

            tbl.Controls.Add(new Label { Text = "Parity", AutoSize = true, Padding = new Padding(0, 6, 0, 0) }, 0, 2);
            cbParity = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Width = 240
            };
            cbParity.Items.AddRange(new object[] { "None", "Odd", "Even" });
            // Maps Parity to the list index. Mark and Space are not in the list and show as None.
            cbParity.SelectedIndex = _parity == Parity.Odd ? 1 : (_parity == Parity.Even ? 2 : 0);
            tbl.Controls.Add(cbParity, 1, 2);

            tbl.Controls.Add(new Label { Text = "Data Bits", AutoSize = true, Padding = new Padding(0, 6, 0, 0) }, 0, 3);
            // Fixed at 8 and read-only; no code path changes it.
            tbDataBits = new TextBox 
            { 
                Width = 240,
                ReadOnly = true,
                Text = "8"
            };
            tbl.Controls.Add(tbDataBits, 1, 3);

            tbl.Controls.Add(new Label { Text = "Stop Bits", AutoSize = true, Padding = new Padding(0, 6, 0, 0) }, 0, 4);
            cbStop = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Width = 240
            };
            cbStop.Items.AddRange(new object[] { "1", "2" });
            cbStop.SelectedIndex = _stopBits == StopBits.Two ? 1 : 0;
            tbl.Controls.Add(cbStop, 1, 4);

            tbl.Controls.Add(new Label { Text = "Protocol", AutoSize = true, Padding = new Padding(0, 6, 0, 0) }, 0, 5);
            cbProtocol = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Width = 240
            };
            // Disabled with RTU selected; ModbusRtu implements RTU framing only.
            cbProtocol.Items.AddRange(new object[] { "Modbus-RTU", "Modbus-ASCII" });
            cbProtocol.SelectedIndex = 0;
            cbProtocol.Enabled = false;
            tbl.Controls.Add(cbProtocol, 1, 5);

            tbl.Controls.Add(new Label { Text = "Firmware", AutoSize = true, Padding = new Padding(0, 6, 0, 0) }, 0, 6);
            tbFirmware = new TextBox { Width = 240, ReadOnly = true, Text = "N/A" };
            tbl.Controls.Add(tbFirmware, 1, 6);

            tbl.Controls.Add(new Label { Text = "Comm Safety", AutoSize = true, Padding = new Padding(0, 6, 0, 0) }, 0, 7);
            // Never filled from the device; ReadAllAsync also sets it back to N/A.
            tbCommSafety = new TextBox { Width = 240, ReadOnly = true, Text = "N/A" };
            tbl.Controls.Add(tbCommSafety, 1, 7);

            tbl.Controls.Add(new Label { Text = "", AutoSize = true }, 0, 8);

            var btnRow = new FlowLayoutPanel
            {
                AutoSize = true,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                Dock = DockStyle.None,
                Anchor = AnchorStyles.Left | AnchorStyles.Top,
                Padding = new Padding(0, 2, 0, 0),
                Margin = new Padding(0)
            };

            btnCommRestore = new Button { Text = "Restore", Width = 100, Height = 34, Margin = new Padding(0, 0, 10, 0) };
            btnCommUpdate = new Button { Text = "Update", Width = 100, Height = 34, Margin = new Padding(0, 0, 10, 0) };
            btnBack = new Button { Text = "Back", Width = 100, Height = 34, Margin = new Padding(0, 0, 0, 0) };

            btnRow.Controls.Add(btnCommRestore);
            btnRow.Controls.Add(btnCommUpdate);
            btnRow.Controls.Add(btnBack);
            tbl.Controls.Add(btnRow, 0, 8);
            tbl.SetColumnSpan(btnRow, 2);

            // Fills tbIdHex and the title from the starting address before any handler is wired.
            UpdateStationHex();
        }

        private void BuildLeftIdentity()
        {
            // Three read-only rows for product, version and serial. ReadAllAsync fills each one
            // only when its own register read succeeds.
            var tbl = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 3,
                AutoSize = false
            };
            tbl.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 120f));
            tbl.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            tbl.RowStyles.Add(new RowStyle(SizeType.Absolute, 34f));
            tbl.RowStyles.Add(new RowStyle(SizeType.Absolute, 34f));
            tbl.RowStyles.Add(new RowStyle(SizeType.Absolute, 34f));
            
            gbIdentity.Controls.Add(tbl);

            tbl.Controls.Add(new Label { Text = "Product", AutoSize = true, Padding = new Padding(0, 6, 0, 0) }, 0, 0);
            tbProduct = new TextBox { ReadOnly = true, Dock = DockStyle.Fill };
            tbl.Controls.Add(tbProduct, 1, 0);

            tbl.Controls.Add(new Label { Text = "Version", AutoSize = true, Padding = new Padding(0, 6, 0, 0) }, 0, 1);
            tbVersion = new TextBox { ReadOnly = true, Dock = DockStyle.Fill };
            tbl.Controls.Add(tbVersion, 1, 1);

            tbl.Controls.Add(new Label { Text = "Serial", AutoSize = true, Padding = new Padding(0, 6, 0, 0) }, 0, 2);
            tbSerial = new TextBox { ReadOnly = true, Dock = DockStyle.Fill };
            tbl.Controls.Add(tbSerial, 1, 2);
        }

        // ---------- RIGHT AI Online + Offset ----------
        private void BuildRightAiTop()
        {
            // Container for the two offset buttons and the channel grid, both docked to the top.
            var wrap = new Panel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(0)
            };
            gbAiTop.Controls.Add(wrap);

            var topBtns = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                Height = 40,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                Padding = new Padding(0, 2, 0, 0)
            };

            btnAiRestore = new Button { Text = "Restore", Width = 110, Height = 32 };
            btnAiUpdate = new Button { Text = "Update Offset", Width = 140, Height = 32 };

            topBtns.Controls.Add(btnAiRestore);
            topBtns.Controls.Add(btnAiUpdate);

            wrap.Controls.Add(topBtns);


            wrap.AutoScroll = false;

            // Fixed-size grid of a header row plus one row per channel. With GrowStyle FixedSize,
            // adding a control beyond the 6 × 9 cells throws instead of adding rows.
            var tbl = new TableLayoutPanel
            {
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Dock = DockStyle.Top,
                ColumnCount = 6,
                RowCount = AI_COUNT + 1,
                Padding = new Padding(0, 8, 0, 0),
                GrowStyle = TableLayoutPanelGrowStyle.FixedSize
            };

            // ---- Column width ----
            tbl.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 60f)); // 0 CH
            tbl.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 90f)); // 1 Online
            tbl.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 100f)); // 2 mA(int)
            tbl.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 100f)); // 3 mA(0.1)
            tbl.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 100f)); // 4 Percent
            tbl.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f)); // 5 Offset
            
            tbl.RowStyles.Add(new RowStyle(SizeType.Absolute, 28f));

            // Local helper that adds the bold header cells of row 0.
            void AddHeader(TableLayoutPanel x, int c, int r, string text)
            {
                var lb = new Label
                {
                    Text = text,
                    Dock = DockStyle.Fill,
                    TextAlign = ContentAlignment.MiddleLeft,
                    Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
                    Padding = new Padding(4, 0, 0, 0)
                };
                x.Controls.Add(lb, c, r);
            }

            AddHeader(tbl, 0, 0, "CH");
            AddHeader(tbl, 1, 0, "Online");
            AddHeader(tbl, 2, 0, "mA (int)");
            AddHeader(tbl, 3, 0, "mA (0.1)");
            AddHeader(tbl, 4, 0, "Percent");
            AddHeader(tbl, 5, 0, "Offset (int)");

            lblAiOnline = new Label[AI_COUNT];
            lblAiIntmA = new Label[AI_COUNT];
            lblAi01mA = new Label[AI_COUNT];
            lblAiPct = new Label[AI_COUNT];
            nudAiOffset = new NumericUpDown[AI_COUNT];

            // Row i + 1 holds channel i, because row 0 is the header.
            for (int i = 0; i < AI_COUNT; i++)
            {
                tbl.RowStyles.Add(new RowStyle(SizeType.Absolute, 30f));

                var lbCh = new Label { Text = $"AI{i}", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(4, 0, 0, 0) };
                tbl.Controls.Add(lbCh, 0, i + 1);

                var lbOnline = new Label { Text = "—", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, BorderStyle = BorderStyle.FixedSingle, Margin = new Padding(3, 3, 3, 3) };
                lblAiOnline[i] = lbOnline;
                tbl.Controls.Add(lbOnline, 1, i + 1);

                var lbInt = new Label { Text = "—", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(6, 0, 0, 0), BorderStyle = BorderStyle.FixedSingle, Margin = new Padding(3, 3, 3, 3) };
                lblAiIntmA[i] = lbInt;
                tbl.Controls.Add(lbInt, 2, i + 1);

                var lb01 = new Label { Text = "—", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(6, 0, 0, 0), BorderStyle = BorderStyle.FixedSingle, Margin = new Padding(3, 3, 3, 3) };
                lblAi01mA[i] = lb01;
                tbl.Controls.Add(lb01, 3, i + 1);

                var lbPct = new Label { Text = "—", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(6, 0, 0, 0), BorderStyle = BorderStyle.FixedSingle, Margin = new Padding(3, 3, 3, 3) };
                lblAiPct[i] = lbPct;
                tbl.Controls.Add(lbPct, 4, i + 1);

                // Offset editor limited to ±20000 in steps of 1. WriteOffsetsAsync sends its value
                // as a signed 16-bit register, and ReadOffsetsAsync clamps device values into this
                // range.
                var nud = new NumericUpDown
                {
                    DecimalPlaces = 0,
                    Increment = 1,
                    Minimum = -20000,
                    Maximum = 20000,
                    Width = 110,
                    Dock = DockStyle.Left,
                    AutoSize = false,
                    Height = 26,
                    Margin = new Padding(3, 3, 3, 3)
                };
                nudAiOffset[i] = nud;

                // Plain panel around the editor so it keeps its own width, docked left, inside the
                // fill-docked cell.
                var offsetWrap = new Panel
                {
                    Dock = DockStyle.Fill
                };
                offsetWrap.Controls.Add(nud);
                tbl.Controls.Add(offsetWrap, 5, i + 1);
            }

            wrap.Controls.Add(tbl);
        }

        // ---------- BOTTOM DI ----------
        private void BuildBottomDi()
        {
            // Single-cell table holding one non-wrapping row of four lamps that start in the
            // default control color.
            var tbl = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,        // สำคัญ: กันซ้อน
                RowCount = 1
            };
            gbDiNow.Controls.Add(tbl);

            var flow = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                Margin = new Padding(0),
                Padding = new Padding(0)
            };
            tbl.Controls.Add(flow, 0, 0);

            lblDiNow = new Label[DI_COUNT];
            for (int i = 0; i < DI_COUNT; i++)
            {
                int idx = i;
                var lb = new Label
                {
                    Text = $"DI {idx}",
                    TextAlign = ContentAlignment.MiddleCenter,
                    BorderStyle = BorderStyle.FixedSingle,
                    Width = 80,
                    Height = 24,
                    Margin = new Padding(3, 1, 3, 1),
                    BackColor = SystemColors.Control
                };
                lblDiNow[idx] = lb;
                flow.Controls.Add(lb);
            }
        }

        private void BuildBottomAiOnline()
        {
            // Same structure as the DI strip, but with eight lamps that may wrap to a second line
            // when the column is narrow.
            var tbl = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,        // สำคัญ: กันซ้อน
                RowCount = 1
            };
            gbAiOnlineNow.Controls.Add(tbl);

            var flow = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = true,
                Margin = new Padding(0),
                Padding = new Padding(0)
            };
            tbl.Controls.Add(flow, 0, 0);

            lblAiOnlineNow = new Label[AI_COUNT];
            for (int i = 0; i < AI_COUNT; i++)
            {
                int idx = i;
                var lb = new Label
                {
                    Text = $"AI {idx}",
                    TextAlign = ContentAlignment.MiddleCenter,
                    BorderStyle = BorderStyle.FixedSingle,
                    Width = 80,
                    Height = 30,
                    BackColor = SystemColors.Control,
                    Margin = new Padding(3, 3, 3, 3)
                };
                lblAiOnlineNow[idx] = lb;
                flow.Controls.Add(lb);
            }
        }

        // ---------- Wire ----------
        private void Wire()
        {
            // Only the hex view and the title change here; the device address changes only when
            // Update is pressed.
            nudIdDec.ValueChanged += (_, __) => UpdateStationHex();

            // Restore re-reads line settings, identity and offsets from the device, replacing any
            // unsaved edits in the line-setting fields and the offset editors.
            btnCommRestore.Click += async (_, __) => await SafeRunAsync(ReadAllAsync, "Restore");

            // Update writes the edited line settings, reopens the port when anything changed, then
            // saves and verifies; see ApplyCommAsync.
            btnCommUpdate.Click += async (_, __) => await SafeRunAsync(ApplyCommAsync, "Update");

            // Same shutdown steps as FormClosing, done before Close so the port is already closed.
            // The closing handler then repeats them, and its IsOpen check skips the second close.
            btnBack.Click += (_, __) =>
            {
                _closing = true;
                StopPolling();
                try { if (_port != null && _port.IsOpen) _port.Close(); } catch { }
                Close();
            };


            // Passes noLock false, so ReadOffsetsAsync takes _ioLock and sets the busy state
            // itself.
            btnAiRestore.Click += async (_, __) =>
                await SafeRunAsync(async () => await ReadOffsetsAsync(false), "AI Restore");

            btnAiUpdate.Click += async (_, __) =>
                await SafeRunAsync(WriteOffsetsAsync, "AI Update Offset");
        }

        /// <summary>
        /// Every async handler runs through here because the handlers are async void lambdas. An
        /// escaping exception becomes a no-response record tagged with its source, e.g. "Poll:
        /// ...", instead of reaching the UI thread unhandled.
        /// </summary>
        private async Task SafeRunAsync(Func<Task> action, string tag)
        {
            try
            {
                await action();
            }
            catch (Exception ex)
            {
                RecordNoResponse(tag + ": " + ex.Message);
            }
        }

        // ---------- Connection indicator ----------
        private void SetConnState(bool connected)
        {
            // Posts itself to the UI thread with BeginInvoke, so callers on other threads are not
            // blocked.
            if (InvokeRequired) { BeginInvoke(new Action(() => SetConnState(connected))); return; }

            if (connected)
            {
                lblConn.Text = "Connected";
                lblConn.ForeColor = Color.ForestGreen;
            }
            else
            {
                lblConn.Text = "Disconnected";
                lblConn.ForeColor = Color.Firebrick;
            }
        }

        // ---------- Polling ----------
        private void StartPolling()
        {
            // Meant to be called once, after the first full read. Another call would create a
            // second timer while the first keeps running.
            if (_closing) return;

            pollTimer = new System.Windows.Forms.Timer();
            // A tick fires every 300 ms and each poll makes two exchanges. At 9600 baud 8N1, the
            // 149-byte register reply alone takes about 155 ms on the wire, so slow links depend
            // on the skip guards in PollOnceAsync.
            pollTimer.Interval = 300;
            pollTimer.Tick += async (_, __) => await SafeRunAsync(PollOnceAsync, "Poll");
            pollTimer.Start();
        }

        private void StopPolling()
        {
            // Once the field is null, a later SetBusy(false) finds no timer to restart, so polling
            // stays off after shutdown.
            if (pollTimer != null)
            {
                try { pollTimer.Stop(); } catch { }
                try { pollTimer.Dispose(); } catch { }
                pollTimer = null;
            }
        }

        /// <summary>
        /// One poll reads coils 0..71 and then holding registers 96..167. Both reads must succeed
        /// before any state changes, so a half-failed poll leaves the previous readings on screen.
        /// </summary>
        private async Task PollOnceAsync()
        {
            // Polls never queue. A tick is skipped while closing or while a user operation is
            // busy, and also when a previous poll is still running.
            if (_closing) return;
            if (_busy) return;

            if (System.Threading.Interlocked.Exchange(ref _pollInFlight, 1) == 1)
                return;

            try
            {
                // A missing or closed port counts as a failed exchange, so the indicator shows
                // Disconnected.
                if (_port == null) { RecordNoResponse("SerialPort is null"); return; }
                if (!_port.IsOpen) { RecordNoResponse("Serial port is closed"); return; }

                // Wait(0) returns false at once when a read or write holds the lock, so the tick
                // gives up instead of waiting. This return is inside the outer try, so
                // _pollInFlight is still cleared.
                if (!_ioLock.Wait(0)) return;

                try
                {
                    // Blocking serial I/O runs on the thread pool. The await resumes on the UI
                    // thread, so the state fields and controls below are written from the UI
                    // thread.
                    bool[] coils = await Task.Run(() =>
                        ModbusRtu.ReadCoils(_port, (byte)_slaveId,
                            start: 0,
                            qty: 72,
                            timeoutMs: _timeoutMs
                        )
                    );

                    if (coils == null)
                    {
                        RecordNoResponse("Poll ReadCoils 0..71");
                        return;
                    }

                    ushort[] hr = await Task.Run(() =>
                        ModbusRtu.ReadHolding(_port, (byte)_slaveId,
                            start: 96,
                            qty: 72,
                            timeoutMs: _timeoutMs
                        )
                    );

                    if (hr == null)
                    {
                        RecordNoResponse("Poll ReadHolding 96..167");
                        return;
                    }

                    // The streak is reset only when both reads have succeeded.
                    ResetNoResponse();
                    SetConnState(true);

                    // DI: 0..3
                    byte di = 0;
                    // Coils 0..3 become bits 0..3 of _diState4.
                    for (int i = 0; i < DI_COUNT; i++)
                        if (coils[i]) di |= unchecked((byte)(1 << i));
                    _diState4 = di;

                    // Online/Offline จาก Burn-out coil [64..71]
                    // Burn-out = 1 -> Offline, Burn-out = 0 -> Online
                    for (int ch = 0; ch < AI_COUNT; ch++)
                    {
                        // The index 64 + ch is valid only because the read starts at coil 0 and
                        // covers 72 coils.
                        bool bo = coils[64 + ch];
                        _aiOnlineState[ch] = !bo;
                    }

                    // ---- hr block ----
                    for (int ch = 0; ch < AI_COUNT; ch++)
                    {
                        // Indices 0, 32 and 64 into the 72-register block are registers 96+ch,
                        // 128+ch and 160+ch; for ch 2, hr[34] is register 130.
                        _aiIntState[ch] = hr[ch];
                        _ai01State[ch] = hr[32 + ch];
                        _aiPctState[ch] = hr[64 + ch];
                    }

                    // Runs on the UI thread after the await, so UpdateAllUi updates the controls
                    // directly instead of posting.
                    UpdateAllUi();
                }
                finally
                {
                    _ioLock.Release();
                }
            }
            finally
            {
                System.Threading.Interlocked.Exchange(ref _pollInFlight, 0);
            }
        }

        // ---------- Read / Write Actions ----------
        private async Task ReadAllAsync()
        {
            // Waits for the lock instead of skipping, so a Restore pressed during a poll runs
            // right after that poll. Line settings are read first, then identity at the address
            // just read, then offsets under the lock already held.
            await _ioLock.WaitAsync();
            try
            {
                SetBusy(true, "Reading COMM + Identity + Offsets ...");
                ApplyPortTimeouts();

                // Registers 299..303 hold the address (299), baud index (301), parity (302) and
                // stop bits (303). Register 300 is read but not used here.
                ushort[] w299 = await Task.Run(() =>
                    ModbusRtu.ReadHolding(_port, (byte)_slaveId,
                        start: 299,
                        qty: 5,
                        timeoutMs: _timeoutMs
                    )
                );

                if (w299 == null)
                {
                    RecordNoResponse("Read HR299..303");
                    SetBusy(false, "Read HR299..303 failed.");
                    return;
                }

                // only both RTU + data OK -> considered connected
                ResetNoResponse();
                SetConnState(true);

                ushort regId = w299[0];
                ushort regBaudIdx = w299[2];
                ushort regParity = w299[3];
                ushort regStop = w299[4];

                // Out-of-range values keep the current setting. Address 0 or 250 keeps _slaveId,
                // and baud index 12 falls back to the index of _baud. An unknown parity value
                // reads as None.
                int newSlaveId = (regId >= 1 && regId <= 247) ? regId : _slaveId;
                int idx = (regBaudIdx < BAUD_TABLE.Length) ? regBaudIdx : Array.IndexOf(BAUD_TABLE, _baud);
                int newBaud = (idx >= 0 && idx < BAUD_TABLE.Length) ? BAUD_TABLE[idx] : _baud;

                Parity newParity;
                switch (regParity)
                {
                    case 1: newParity = Parity.Odd; break;
                    case 2: newParity = Parity.Even; break;
                    default: newParity = Parity.None; break;
                }

                // Only value 1 means two stop bits; any other value reads as one.
                StopBits newStop = (regStop == 1) ? StopBits.Two : StopBits.One;

                // Only the stored values change; the port keeps the settings it is open with, over
                // which the device just answered.
                _slaveId = newSlaveId;
                _baud = newBaud;
                _parity = newParity;
                _stopBits = newStop;

                // The timeout rises if the device reports a slower baud than the one the form was
                // given.
                _timeoutMs = Math.Max(_timeoutMs, RecommendTimeoutMs(_baud));
                ApplyPortTimeouts();

                // Setting Value raises ValueChanged, which already calls UpdateStationHex; the
                // explicit call gives the same result.
                nudIdDec.Value = _slaveId;
                UpdateStationHex();

                cbBaud.SelectedItem = _baud;
                cbParity.SelectedIndex = _parity == Parity.Odd ? 1 : (_parity == Parity.Even ? 2 : 0);
                cbStop.SelectedIndex = _stopBits == StopBits.Two ? 1 : 0;

                // Identity reads use the address just taken from the device. Each failure is
                // recorded but does not stop the remaining reads, and each success resets the
                // streak, so only the last read decides the counter.
                ushort[] prodRegs = await Task.Run(() =>
                    ModbusRtu.ReadHolding(_port, (byte)_slaveId,
                        start: 2000,
                        qty: 8,
                        timeoutMs: _timeoutMs
                    )
                );

                if (prodRegs == null) RecordNoResponse("Read HR2000..2007 (Product)");
                else ResetNoResponse();

                ushort[] verRegs = await Task.Run(() =>
                    ModbusRtu.ReadHolding(_port, (byte)_slaveId,
                        start: 2010,
                        qty: 4,
                        timeoutMs: _timeoutMs
                    )
                );

                if (verRegs == null) RecordNoResponse("Read HR2010..2013 (Version)");
                else ResetNoResponse();

                ushort[] serialRegs = await Task.Run(() =>
                    ModbusRtu.ReadHolding(_port, (byte)_slaveId,
                        start: 2020,
                        qty: 12,
                        timeoutMs: _timeoutMs
                    )
                );

                if (serialRegs == null) RecordNoResponse("Read HR2020..2031 (Serial)");
                else ResetNoResponse();

                // The byte limits are twice the register counts (8, 4 and 12 registers), so whole
                // blocks are decoded. Padding NULs become spaces, which Trim removes.
                if (prodRegs != null) tbProduct.Text = ModbusRtu.RegsToAscii(prodRegs, 16).Trim();
                if (verRegs != null) tbVersion.Text = ModbusRtu.RegsToAscii(verRegs, 8).Trim();
                if (serialRegs != null) tbSerial.Text = ModbusRtu.RegsToAscii(serialRegs, 24).Trim();

                // Firmware mirrors Version; if the version read failed, it copies whatever text
                // tbVersion already held.
                tbFirmware.Text = tbVersion.Text;

                // noLock is true because this method already holds _ioLock; taking the one-permit
                // semaphore again would wait forever, since SemaphoreSlim is not reentrant.
                await ReadOffsetsAsync(noLock: true);

                tbCommSafety.Text = "N/A";

                // SetBusy(false) restarts the poll timer when one exists. During the Shown read
                // the timer is still null, and StartPolling creates it afterwards. A failed
                // identity or offset read gives "Read failed." and leaves the indicator as is.
                bool readOk = prodRegs != null && verRegs != null && serialRegs != null && _noRespStreak == 0;
                SetBusy(false, readOk ? "Read OK." : "Read failed.");
                if (readOk) SetConnState(true);
            }
            catch (Exception ex)
            {
                // Exceptions from the port or from control updates end up here, and the lock is
                // still released in finally.
                RecordNoResponse("ReadAll: " + ex.Message);
                SetBusy(false, "Read error.");
                return;
            }
            finally
            {
                _ioLock.Release();
            }
        }

        /// <summary>
        /// With noLock true the caller already holds _ioLock and owns the busy state, so this
        /// method neither locks nor calls SetBusy.
        /// </summary>
        private async Task ReadOffsetsAsync(bool noLock)
        {
            if (!noLock) await _ioLock.WaitAsync();
            try
            {
                if (!noLock) SetBusy(true, "Reading offsets (HR225..232) ...");

                // Registers 225..232 hold one offset per channel, in channel order.
                ushort[] offs = await Task.Run(() =>
                    ModbusRtu.ReadHolding(_port, (byte)_slaveId,
                        start: 225,
                        qty: 8,
                        timeoutMs: _timeoutMs
                    )
                );

                if (offs == null)
                {
                    RecordNoResponse("Read HR225..232 (Offset)");
                    if (!noLock) SetBusy(false, "Read offsets failed.");
                    return;
                }

                ResetNoResponse();
                SetConnState(true);

                for (int i = 0; i < AI_COUNT; i++)
                {
                    // Each register is read as signed 16-bit, so 0xFFF6 becomes -10. The editor
                    // shows the value clamped to ±20000, so 25000 appears as 20000, while
                    // _aiOffsetInt keeps 25000.
                    short sv = unchecked((short)offs[i]);
                    _aiOffsetInt[i] = sv;
                    nudAiOffset[i].Value = ClampDecimal(sv, nudAiOffset[i].Minimum, nudAiOffset[i].Maximum);
                }

                if (!noLock) SetBusy(false, "Offsets restored.");
            }
            catch (Exception ex)
            {
                RecordNoResponse("ReadOffsets: " + ex.Message);
                if (!noLock) SetBusy(false, "Read offsets error.");
                return;
            }
            finally
            {
                if (!noLock) _ioLock.Release();
            }
        }

        /// <summary>
        /// Writes all eight editor values in one FC16 request to registers 225..232, waits an
        /// inter-frame gap, then writes 0xA55A to register 12 as the save step. Each step must
        /// succeed before the next one runs.
        /// </summary>
        private async Task WriteOffsetsAsync()
        {
            await _ioLock.WaitAsync();
            try
            {
                SetBusy(true, "Writing offsets (HR225..232) + Save(HR12) ...");

                ushort[] regs = new ushort[AI_COUNT];
                for (int i = 0; i < AI_COUNT; i++)
                {
                    int v = (int)nudAiOffset[i].Value; // Value already clamped by min/max, but clamp defensively
                    if (v < -20000) v = -20000;
                    if (v > 20000) v = 20000;

                    // keep signed representation for Modbus 16-bit
                    if (v < -32768) v = -32768;
                    if (v > 32767) v = 32767;

                    // Two's-complement conversion: -5 becomes register 0xFFFB, while 300 stays
                    // 0x012C.
                    short sv = unchecked((short)v);
                    regs[i] = unchecked((ushort)sv);
                }

                bool okWrite = await Task.Run(() =>
                    ModbusRtu.WriteMultipleRegs(_port, (byte)_slaveId,
                        startReg: 225,
                        values: regs,
                        timeoutMs: _timeoutMs
                    )
                );

                if (!okWrite)
                {
                    RecordNoResponse("Write HR225..232 (FC10)");
                    SetBusy(false, "Write offsets failed.");
                    return;
                }

                ResetNoResponse();
                SetConnState(true);

                // gap กันพลาดบน FTDI/สาย สั้น (485)
                await Task.Delay(CalcInterFrameDelayMs(_baud));

                // The save goes to the same address right after the offsets. If it fails, the
                // offsets are already written but the status reports that the save failed.
                bool okSave = await Task.Run(() =>
                    ModbusRtu.WriteSingleReg(_port, (byte)_slaveId,
                        reg: 12,
                        val: 0xA55A,
                        timeoutMs: _timeoutMs
                    )
                );

                if (!okSave)
                {
                    RecordNoResponse("Save HR12 after offsets");
                    SetBusy(false, "Save failed.");
                    return;
                }
                ResetNoResponse();
                SetConnState(true);

                SetBusy(false, "Offset update OK.");
            }
            catch (Exception ex)
            {
                RecordNoResponse($"WriteOffsets: {ex.Message}");
                SetBusy(false, "Write offsets error.");
                return;
            }
            finally
            {
                _ioLock.Release();
            }
        }

        // ---------- Comm params ----------
        private static int CalcInterFrameDelayMs(int currentBaud)
        {
            // Gap between two requests: up to 1200 baud 200 ms, up to 2400 120 ms, up to 4800 60
            // ms, otherwise 15 ms. At 9600 baud, 15 ms is well above the Modbus RTU silence of 3.5
            // characters, about 4 ms.
            if (currentBaud <= 1200) return 200;
            if (currentBaud <= 2400) return 120;
            if (currentBaud <= 4800) return 60;
            return 15;
        }

        /// <summary>
        /// หน่วงให้ device และ USB-RS485 จบการสลับ baud ก่อนเราค่อย reopen port
        /// </summary>
        private static int CalcSwitchSettleDelayMs(int oldBaud, int newBaud)
        {
            // Depends on the old baud and on direction. 1200 → 9600 waits 1600 ms and 2400 → 1200
            // waits 750 ms. Any switch that starts above 4800 waits 380 ms in either direction.
            bool goingBigger = newBaud > oldBaud;

            if (oldBaud <= 1200) return goingBigger ? 1600 : 900;
            if (oldBaud <= 2400) return goingBigger ? 1200 : 750;
            if (oldBaud <= 4800) return goingBigger ? 800 : 550;
            return 380;
        }

        /// <summary>
        /// Verify ด้วยการอ่าน HR299..303 ซ้ำหลายรอบ
        /// </summary>
        private async Task<ushort[]> VerifyReadHr299_303WithRetryAsync(int maxTries, int baseDelayMs)
        {
            // After each failed read it waits baseDelayMs + 200·i, so 6 tries with a 200 ms base
            // wait 200, 400, ..., 1200 ms (4.2 s in total) plus the read timeouts. Every failure
            // counts toward the streak, and the first success returns the registers.
            for (int i = 0; i < maxTries; i++)
            {
                var rb = await Task.Run(() =>
                    ModbusRtu.ReadHolding(_port, (byte)_slaveId, start: 299, qty: 5, timeoutMs: _timeoutMs)
                );

                if (rb != null)
                {
                    ResetNoResponse();
                    SetConnState(true);
                    return rb;
                }

                RecordNoResponse("Verify HR299..303");
                await Task.Delay(baseDelayMs + i * 200);
            }
            return null;
        }
        /// <summary>
        /// Each attempt closes the port, waits 180 + 120·attempt ms (180, 300, 420), applies the
        /// settings and the timeout, opens, waits 120 ms and clears both buffers. An exception
        /// waits 250 + 200·attempt ms before the next try, and false is returned after every try
        /// has failed, or once the window is closing.
        /// </summary>
        private async Task<bool> ReopenWithSettingsAsync(int baud, Parity parity, StopBits stopBits, int tries = 3)
        {
            for (int attempt = 0; attempt < tries; attempt++)
            {
                try
                {
                    // close ทิ้ง buffer ค้าง
                    try { if (_port.IsOpen) _port.Close(); } catch { }

                    // หน่วงให้พอร์ต OS / driver / USB-RS485 settle
                    await Task.Delay(180 + attempt * 120);
                    // A window closed meanwhile keeps its port closed.
                    if (_closing) return false;

                    // Line settings are assigned while the port is closed, before Open.
                    _port.BaudRate = baud;
                    _port.Parity = parity;
                    _port.StopBits = stopBits;

                    // recommend timeout ตาม baud + current timeout
                    _timeoutMs = Math.Max(_timeoutMs, RecommendTimeoutMs(baud));
                    // This also changes the shared _timeoutMs that every later exchange uses.
                    ApplyPortTimeouts();

                    _port.Open();

                    await Task.Delay(120);

                    // Drops anything that arrived during opening, so the next reply is parsed from
                    // the start of a frame.
                    try { _port.DiscardInBuffer(); } catch { }
                    try { _port.DiscardOutBuffer(); } catch { }

                    return true;
                }
                catch
                {
                    await Task.Delay(250 + attempt * 200);
                }
            }
            return false;
        }

        /// <summary>
        /// Holds _ioLock for the whole switch, so no poll touches the port while its settings
        /// change. It writes 299..303 at the old address and settings, reopens the port if anything
        /// changed, waits a gap, saves with 0xA55A to register 12 at the new address and settings,
        /// and finally verifies with a read.
        /// </summary>
        private async Task ApplyCommAsync()
        {
            await _ioLock.WaitAsync();
            try
            {
                // The old values serve as the write address, set the settle delay and are restored
                // on rollback.
                int oldId = _slaveId;
                int oldBaud = _baud;
                Parity oldParity = _parity;
                StopBits oldStop = _stopBits;

                _timeoutMs = Math.Max(_timeoutMs, RecommendTimeoutMs(oldBaud));
                ApplyPortTimeouts();

                SetBusy(true, "Writing HR299..303 (FC10) ...");

                // Field values become the request; for example, address 17, 19200, Even and 2 stop
                // bits give {17, 0, 5, 2, 1}.
                int newId = (int)nudIdDec.Value;
                int newBaud = (cbBaud.SelectedItem is int b) ? b : _baud;

                // A baud that is not in BAUD_TABLE falls back to the current baud's index, and
                // then to index 3 (9600).
                int baudIndex = Array.IndexOf(BAUD_TABLE, newBaud);
                if (baudIndex < 0) baudIndex = Array.IndexOf(BAUD_TABLE, _baud);
                if (baudIndex < 0) baudIndex = 3;

                ushort newParityVal;
                switch (cbParity.SelectedIndex)
                {
                    case 1: newParityVal = 1; break;
                    case 2: newParityVal = 2; break;
                    default: newParityVal = 0; break;
                }

                ushort newStop01 = (cbStop.SelectedIndex == 1) ? (ushort)1 : (ushort)0;

                // Register 300 is always written as 0.
                ushort[] regs299_303 = new ushort[]
                {
                    (ushort)newId,
                    0,
                    (ushort)baudIndex,
                    newParityVal,
                    newStop01
                };

                // Sent to oldId, because the device still answers at its old address until the new
                // settings take effect.
                bool okWrite = await Task.Run(() =>
                    ModbusRtu.WriteMultipleRegs(_port, (byte)oldId, startReg: 299, values: regs299_303, timeoutMs: _timeoutMs)
                );

                if (!okWrite)
                {
                    RecordNoResponse("Write HR299..303 (FC10)");
                    SetBusy(false, "Write HR299..303 failed.");
                    return;
                }

                ResetNoResponse();
                SetConnState(true);

                Parity newParity;
                switch (newParityVal)
                {
                    case 1: newParity = Parity.Odd; break;
                    case 2: newParity = Parity.Even; break;
                    default: newParity = Parity.None; break;
                }

                StopBits newStopBits = (newStop01 == 1) ? StopBits.Two : StopBits.One;

                // Any difference, even the address alone, closes and reopens the port.
                bool needReopen =
                    newBaud != _baud ||
                    newParity != _parity ||
                    newStopBits != _stopBits ||
                    newId != _slaveId;

                // The fields switch to the new values before reopening, and
                // ReopenWithSettingsAsync is passed these fields.
                _slaveId = newId;
                _baud = newBaud;
                _parity = newParity;
                _stopBits = newStopBits;

                if (needReopen)
                {
                    SetBusy(true, "Applying new comm params (re-open) ...");

                    // The settle delay uses the old and new baud; for example, 1200 → 9600 waits
                    // 1600 ms before the port is touched.
                    int settle = CalcSwitchSettleDelayMs(oldBaud, newBaud);
                    await Task.Delay(settle);

                    bool okOpen = await ReopenWithSettingsAsync(_baud, _parity, _stopBits, tries: 3);

                    if (!okOpen)
                    {
                        // On failure the port is reopened with the old settings, the fields and
                        // controls return to the old values, and the method stops before the save.
                        await ReopenWithSettingsAsync(
                            oldBaud, oldParity, oldStop, tries: 2
                        );

                        _slaveId = oldId;
                        _baud = oldBaud;
                        _parity = oldParity;
                        _stopBits = oldStop;

                        nudIdDec.Value = _slaveId;
                        cbBaud.SelectedItem = _baud;
                        cbParity.SelectedIndex = (_parity == Parity.Odd) ? 1 : (_parity == Parity.Even ? 2 : 0);
                        cbStop.SelectedIndex = (_stopBits == StopBits.Two) ? 1 : 0;
                        UpdateStationHex();

                        SetBusy(false, "Re-open failed. Rolled back.");
                        RecordNoResponse("Re-open with new settings failed");
                        return;
                    }
                }

                // Gap at the new baud before the save frame.
                await Task.Delay(CalcInterFrameDelayMs(_baud));


                // The save and the verify go to the new address with the new settings, so they
                // succeed only once the device has switched.
                bool okSave = await Task.Run(() =>
                    ModbusRtu.WriteSingleReg(_port, (byte)_slaveId,
                        reg: 12,
                        val: 0xA55A,
                        timeoutMs: _timeoutMs
                    )
                );

                if (!okSave)
                {
                    RecordNoResponse("Save HR12 (0xA55A)");
                    SetBusy(false, "Save failed.");
                    return;
                }

                ResetNoResponse();
                SetConnState(true);

                // Any valid reply at the new address and settings counts as confirmation.
                ushort[] rb = await VerifyReadHr299_303WithRetryAsync(maxTries: 6, baseDelayMs: 200);
                if (rb == null)
                {
                    RecordNoResponse("Verify after switch failed");
                    SetBusy(false, "Switched, but verify failed.");
                    return;
                }

                // Shows the applied values again, including the normalized parity and stop-bit
                // items.
                nudIdDec.Value = _slaveId;
                cbBaud.SelectedItem = _baud;
                cbParity.SelectedIndex = _parity == Parity.Odd ? 1 : (_parity == Parity.Even ? 2 : 0);
                cbStop.SelectedIndex = _stopBits == StopBits.Two ? 1 : 0;
                UpdateStationHex();

                SetBusy(false, "Update OK.");
                SetConnState(true);
            }
            catch (Exception ex)
            {
                RecordNoResponse("ApplyComm: " + ex.Message);
                SetBusy(false, "Update error.");
            }
            finally
            {
                _ioLock.Release();
            }
        }

        // ---------- UI Helpers ----------
        private void UpdateStationHex()
        {
            // Two-digit upper-case hex, e.g. 17 → 0x11 and 247 → 0xF7. The title shows the edited
            // value even before it is applied.
            int dec = (int)nudIdDec.Value;
            tbIdHex.Text = $"0x{dec:X2}";
            Text = $"Utility - {_productHint} ({_com})  ID={dec}";
        }

        private void UpdateAllUi()
        {
            // Posts itself to the UI thread when needed, then repaints every lamp and value from
            // the state fields.
            if (InvokeRequired) { BeginInvoke(new Action(UpdateAllUi)); return; }

            // Bottom DI/AI online LED strips
            for (int i = 0; i < DI_COUNT; i++)
            {
                // Bit test per input; _diState4 = 0b0101 lights DI 0 and DI 2.
                bool on = (_diState4 & (1 << i)) != 0;
                lblDiNow[i].BackColor = on ? Color.LightGreen : SystemColors.Control;
                // A new Font is built from the current one only to switch between bold and
                // regular.
                if (lblDiNow[i].Font.Bold != on) lblDiNow[i].Font = new Font(lblDiNow[i].Font, on ? FontStyle.Bold : FontStyle.Regular);
            }

            for (int i = 0; i < AI_COUNT; i++)
            {
                bool on = _aiOnlineState[i]; // true=Online
                lblAiOnlineNow[i].BackColor = on ? Color.LightGreen : Color.MistyRose;
                if (lblAiOnlineNow[i].Font.Bold != on) lblAiOnlineNow[i].Font = new Font(lblAiOnlineNow[i].Font, on ? FontStyle.Bold : FontStyle.Regular);
            }

            // Right table online column
            for (int i = 0; i < AI_COUNT; i++)
            {
                bool online = _aiOnlineState[i];
                lblAiOnline[i].Text = online ? "Online" : "Offline";
                lblAiOnline[i].BackColor = online ? Color.LightGreen : Color.MistyRose;
                if (lblAiOnline[i].Font.Bold != online) lblAiOnline[i].Font = new Font(lblAiOnline[i].Font, online ? FontStyle.Bold : FontStyle.Regular);

                // The first column shows the raw register value with an mA suffix. The next two
                // divide by 10 and 100, e.g. 123 → 12.3 mA and 4567 → 45.67 %.
                lblAiIntmA[i].Text = $"{_aiIntState[i]} mA";
                decimal mA01 = _ai01State[i] / 10m;
                lblAi01mA[i].Text = $"{mA01:0.0} mA";

                decimal pct = _aiPctState[i] / 100m;
                lblAiPct[i].Text = $"{pct:0.00} %";
            }
        }

        /// <summary>
        /// _busy is set before marshalling, so PollOnceAsync sees it at once even when the control
        /// updates are posted.
        /// </summary>
        private void SetBusy(bool busy, string status)
        {
            _busy = busy;

            if (InvokeRequired)
            {
                BeginInvoke(new Action(() => SetBusy(busy, status)));
                return;
            }

            // Stopping the timer blocks new ticks but does not interrupt a poll already running.
            // Keeping the two off the port together is the job of _ioLock, which the busy
            // operation holds.
            if (busy) pollTimer?.Stop();
            else if (!_closing) pollTimer?.Start();

            btnCommRestore.Enabled = !busy;
            btnCommUpdate.Enabled = !busy;
            btnBack.Enabled = !busy;

            nudIdDec.Enabled = !busy;
            cbBaud.Enabled = !busy;
            cbParity.Enabled = !busy;
            cbStop.Enabled = !busy;

            btnAiRestore.Enabled = !busy;
            btnAiUpdate.Enabled = !busy;

            if (nudAiOffset != null)
                foreach (var nud in nudAiOffset)
                    nud.Enabled = !busy;

            SetStatus(status);
        }

        private void SetStatus(string s)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action(() => SetStatus(s)));
                return;
            }
            lblStatus.Text = s;
        }

        /// <summary>
        /// Limits v to [lo, hi]; 25000 against ±20000 gives 20000.
        /// </summary>
        private static decimal ClampDecimal(decimal v, decimal lo, decimal hi)
        {
            if (v < lo) return lo;
            if (v > hi) return hi;
            return v;
        }

        // ---------- Split clamp ----------
        private void ClampSplit()
        {
            // A disposed splitter, or one with no width yet, is left alone.
            if (splitMain == null || splitMain.IsDisposed) return;

            int total = splitMain.Width;
            if (total <= 0) return;

            int minDist = splitMain.Panel1MinSize;
            // Largest distance that still leaves Panel2MinSize for the right side. A width of 1100
            // gives 1100 − 600 − 6 = 494, so a distance of 520 is pulled back to 494. When the
            // width cannot fit both minimums, the left minimum wins.
            int maxDist = total - splitMain.Panel2MinSize - splitMain.SplitterWidth;
            if (maxDist < minDist) maxDist = minDist;

            int cur = splitMain.SplitterDistance;
            int clamped = Math.Max(minDist, Math.Min(cur, maxDist));

            // Setting SplitterDistance raises SplitterMoved, which calls ClampSplit again; the
            // inequality check ends that loop. Setter exceptions for sizes that cannot be met are
            // ignored.
            try
            {
                if (splitMain.SplitterDistance != clamped)
                    splitMain.SplitterDistance = clamped;
            }
            catch { }
        }

        // ---------------- Modbus RTU for 1119 ----------------
        static class ModbusRtu
        {
            /// <summary>
            /// FC03 read: an 8-byte request, then a reply made of address, function, byte count,
            /// data and CRC. qty is limited to 1..125, the Modbus maximum for one read, and every
            /// failure returns null.
            /// </summary>
            public static ushort[] ReadHolding(SerialPort sp, byte slave, ushort start, ushort qty, int timeoutMs)
            {
                try
                {
                    if (qty < 1 || qty > 125) return null;
                    sp.ReadTimeout = timeoutMs;
                    sp.WriteTimeout = timeoutMs;

                    // Stale bytes from an earlier exchange are dropped before sending, so the
                    // reply is read from its first byte.
                    try { sp.DiscardInBuffer(); } catch { }

                    byte[] req = new byte[8];
                    req[0] = slave;
                    req[1] = 0x03;
                    req[2] = (byte)(start >> 8);
                    req[3] = (byte)(start & 0xFF);
                    req[4] = (byte)(qty >> 8);
                    req[5] = (byte)(qty & 0xFF);

                    // The CRC goes out low byte first, unlike the big-endian address and quantity
                    // fields.
                    ushort crc = Crc16(req, 0, 6);
                    req[6] = (byte)(crc & 0xFF);
                    req[7] = (byte)(crc >> 8);

                    sp.Write(req, 0, req.Length);

                    // The third byte is taken as the byte count; for 72 registers it is 144, so
                    // the whole reply is 3 + 144 + 2 = 149 bytes. An exception reply has only its
                    // CRC left.
                    int b1 = sp.ReadByte();
                    int b2 = sp.ReadByte();
                    int b3 = sp.ReadByte();
                    if (b1 < 0 || b2 < 0 || b3 < 0) return null;

                    int byteCount = b3;
                    int remaining = (b2 & 0x80) != 0 ? 2 : byteCount + 2;

                    byte[] resp = new byte[3 + remaining];
                    resp[0] = (byte)b1;
                    resp[1] = (byte)b2;
                    resp[2] = (byte)b3;

                    if (!ReadExact(sp, resp, 3, remaining)) return null;

                    // Checks run only after the whole frame has arrived: address, exception reply
                    // (function | 0x80), function, byte count equal to 2·qty, then CRC.
                    if (resp[0] != slave) return null;

                    if (resp[1] == 0x83) return null;
                    if (resp[1] != 0x03) return null;
                    if (resp[2] != qty * 2) return null;

                    ushort recvCrc = (ushort)(resp[resp.Length - 2] | (resp[resp.Length - 1] << 8));
                    ushort calcCrc = Crc16(resp, 0, resp.Length - 2);
                    if (recvCrc != calcCrc) return null;

                    // Each register is big-endian, high byte first.
                    var regs = new ushort[qty];
                    for (int i = 0; i < qty; i++)
                        regs[i] = (ushort)((resp[3 + i * 2] << 8) | resp[3 + i * 2 + 1]);

                    return regs;
                }
                catch
                {
                    return null;
                }
            }

            /// <summary>
            /// FC06 write. A good reply is the 8-byte echo of the request, so after the CRC check,
            /// bytes 2..5 (register and value) must match what was sent.
            /// </summary>
            public static bool WriteSingleReg(SerialPort sp, byte slave, ushort reg, ushort val, int timeoutMs)
            {
                try
                {
                    sp.ReadTimeout = timeoutMs;
                    sp.WriteTimeout = timeoutMs;

                    try { sp.DiscardInBuffer(); } catch { }

                    byte[] req = new byte[8];
                    req[0] = slave;
                    req[1] = 0x06;
                    req[2] = (byte)(reg >> 8);
                    req[3] = (byte)(reg & 0xFF);
                    req[4] = (byte)(val >> 8);
                    req[5] = (byte)(val & 0xFF);

                    ushort crc = Crc16(req, 0, 6);
                    req[6] = (byte)(crc & 0xFF);
                    req[7] = (byte)(crc >> 8);

                    sp.Write(req, 0, req.Length);

                    byte[] resp = new byte[8];
                    if (!ReadExact(sp, resp, 0, 8)) return false;

                    if (resp[0] != slave) return false;
                    if (resp[1] == 0x86) return false;
                    if (resp[1] != 0x06) return false;

                    ushort rc = (ushort)(resp[6] | (resp[7] << 8));
                    ushort cc = Crc16(resp, 0, 6);
                    if (rc != cc) return false;

                    for (int i = 2; i <= 5; i++) if (resp[i] != req[i]) return false;
                    return true;
                }
                catch
                {
                    return false;
                }
            }

            /// <summary>
            /// FC16 write of 1..123 registers, the Modbus limit per request. The request is 7
            /// header bytes, 2 bytes per value and the CRC, so 8 offsets make 25 bytes. The 8-byte
            /// reply must echo the start register and the quantity.
            /// </summary>
            public static bool WriteMultipleRegs(SerialPort sp, byte slave, ushort startReg, ushort[] values, int timeoutMs)
            {
                try
                {
                    if (values == null || values.Length < 1 || values.Length > 123) return false;

                    sp.ReadTimeout = timeoutMs;
                    sp.WriteTimeout = timeoutMs;

                    try { sp.DiscardInBuffer(); } catch { }

                    int qty = values.Length;
                    int byteCount = qty * 2;

                    byte[] req = new byte[7 + byteCount + 2];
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

                    ushort crc = Crc16(req, 0, req.Length - 2);
                    req[req.Length - 2] = (byte)(crc & 0xFF);
                    req[req.Length - 1] = (byte)(crc >> 8);

                    sp.Write(req, 0, req.Length);

                    byte[] resp = new byte[8];
                    if (!ReadExact(sp, resp, 0, 8)) return false;

                    if (resp[0] != slave) return false;
                    if (resp[1] == 0x90) return false;
                    if (resp[1] != 0x10) return false;

                    ushort rc = (ushort)(resp[6] | (resp[7] << 8));
                    ushort cc = Crc16(resp, 0, 6);
                    if (rc != cc) return false;

                    if (resp[2] != req[2] || resp[3] != req[3] || resp[4] != req[4] || resp[5] != req[5])
                        return false;

                    return true;
                }
                catch
                {
                    return false;
                }
            }

            /// <summary>
            /// FC01 read of 1..2000 coils. The reply packs 8 coils per byte, so 72 coils need (72 +
            /// 7) / 8 = 9 data bytes.
            /// </summary>
            public static bool[] ReadCoils(SerialPort sp, byte slave, ushort start, ushort qty, int timeoutMs)
            {
                try
                {
                    if (qty < 1 || qty > 2000) return null;
                    sp.ReadTimeout = timeoutMs;
                    sp.WriteTimeout = timeoutMs;

                    try { sp.DiscardInBuffer(); } catch { }

                    byte[] req = new byte[8];
                    req[0] = slave;
                    req[1] = 0x01;
                    req[2] = (byte)(start >> 8);
                    req[3] = (byte)(start & 0xFF);
                    req[4] = (byte)(qty >> 8);
                    req[5] = (byte)(qty & 0xFF);

                    ushort crc = Crc16(req, 0, 6);
                    req[6] = (byte)(crc & 0xFF);
                    req[7] = (byte)(crc >> 8);

                    sp.Write(req, 0, req.Length);

                    int b1 = sp.ReadByte();
                    int b2 = sp.ReadByte();
                    int byteCount = sp.ReadByte();
                    if (b1 < 0 || b2 < 0 || byteCount < 0) return null;

                    // An exception reply has only its CRC left.
                    int remaining = (b2 & 0x80) != 0 ? 2 : byteCount + 2;

                    byte[] resp = new byte[3 + remaining];
                    resp[0] = (byte)b1;
                    resp[1] = (byte)b2;
                    resp[2] = (byte)byteCount;

                    if (!ReadExact(sp, resp, 3, remaining)) return null;

                    if (resp[0] != slave) return null;

                    if (resp[1] == 0x81) return null;
                    if (resp[1] != 0x01) return null;

                    int expectedBytes = (qty + 7) / 8;
                    if (resp[2] != expectedBytes) return null;

                    ushort recvCrc = (ushort)(resp[resp.Length - 2] | (resp[resp.Length - 1] << 8));
                    ushort calcCrc = Crc16(resp, 0, resp.Length - 2);
                    if (recvCrc != calcCrc) return null;

                    bool[] bits = new bool[qty];
                    for (int i = 0; i < qty; i++)
                    {
                        int byteIndex = 3 + (i / 8);         // i<=7: 3  (b0), 8..15: 4 (b1)
                        int bitIndex = i % 8;
                        // Least significant bit first, so coil 64 is bit 0 of data byte 8, which
                        // is resp[11].
                        bits[i] = (resp[byteIndex] & (1 << bitIndex)) != 0;
                    }

                    return bits;
                }
                catch
                {
                    return null;
                }
            }

            // Registers -> ASCII
            public static string RegsToAscii(ushort[] regs, int maxBytes)
            {
                // Each register gives its high byte and then its low byte, so 0x4142 becomes "AB".
                // The result is cut to maxBytes, and NUL bytes become spaces.
                var bytes = new byte[regs.Length * 2];
                for (int i = 0; i < regs.Length; i++)
                {
                    bytes[i * 2] = (byte)(regs[i] >> 8);
                    bytes[i * 2 + 1] = (byte)(regs[i] & 0xFF);
                }

                if (bytes.Length > maxBytes)
                    bytes = bytes.Take(maxBytes).ToArray();

                string s = System.Text.Encoding.ASCII.GetString(bytes);
                return s.Replace('\0', ' ');
            }

            private static bool ReadExact(SerialPort sp, byte[] buf, int offset, int count)
            {
                // SerialPort.Read may return fewer bytes than requested, so this loops until count
                // bytes have arrived. A timeout or any other exception, or a read of zero bytes,
                // returns false.
                int n = 0;
                while (n < count)
                {
                    int r;
                    try { r = sp.Read(buf, offset + n, count - n); }
                    catch { return false; }

                    if (r <= 0) return false;
                    n += r;
                }
                return true;
            }

            private static ushort Crc16(byte[] data, int offset, int len)
            {
                // Standard Modbus CRC-16: start at 0xFFFF, XOR each byte into the low bits, then
                // shift right eight times, XORing 0xA001 whenever a 1 bit falls out.
                ushort crc = 0xFFFF;
                for (int i = 0; i < len; i++)
                {
                    crc ^= data[offset + i];
                    for (int b = 0; b < 8; b++)
                    {
                        bool lsb = (crc & 0x0001) != 0;
                        crc >>= 1;
                        if (lsb) crc ^= 0xA001;
                    }
                }
                return crc;
            }
        }
    }
}
