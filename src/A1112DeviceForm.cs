/*
 * Configures and monitors one Modbus RTU slave through an already opened SerialPort, using a
 * nested ModbusRtu class that builds and checks raw FC01, FC03, FC05, FC06 and FC16 frames. Every
 * bus transaction goes through the single _ioLock semaphore, so button actions and the 800 ms poll
 * never interleave frames on the shared port. The Shown event runs ReadAllAsync once and then
 * starts a timer that calls PollOnceAsync. PollOnceAsync reads a LiveSnapshot on a worker thread
 * and applies it on the UI thread. Every settings write ends by writing 0xA55A to HR12. Failed
 * transactions feed a no-response streak that turns the connection label red and forces a product
 * re-check before live polling resumes.
 */
using System;
using System.Drawing;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace SelviNia
{
    public class A1112DeviceForm : Form
    {
        // =========================
        // A-1112 actual Modbus map
        // =========================
        private const int DO_COUNT = 2;
        /// <summary>
        /// Channel counts size the live status arrays and bound the bit loops: two DO bits, two DI
        /// bits, four burn-out bits and four analog input rows (AI 0, AI 1, RTD 2, RTD 3).
        /// </summary>
        private const int DI_COUNT = 2;
        private const int BO_COUNT = 4;
        private const int CH_COUNT = 4;
        /// <summary>
        /// Shared absolute height of the top row in both the left and right column layouts, so the
        /// Modbus group box and the settings tabs line up.
        /// </summary>
        private const int TOP_BLOCK_H = 340;
        private const int IDENTITY_BLOCK_H = 150;

        // Registers
        private const ushort HR_AI0_SCALED = 0;

        /// <summary>
        /// Live analog output raw values occupy HR16 and HR17; the poll reads both in one FC03
        /// request, and Set writes one of them with FC06. The form accepts values in 0..4000.
        /// </summary>
        private const ushort HR_AO0_RAW = 16;
        private const ushort HR_AO1_RAW = 17;
        /// <summary>
        /// Power-up AO values sit at HR32..33 and comm-fail-safe AO values at HR48..49. Each pair
        /// is read as a two-register block, so the two channels must stay adjacent.
        /// </summary>
        private const ushort HR_AO0_PWRUP = 32;
        private const ushort HR_AO1_PWRUP = 33;
        private const ushort HR_AO0_CFS = 48;
        private const ushort HR_AO1_CFS = 49;

        /// <summary>
        /// The four input type codes HR64..67 are read in one four-register block, in the order
        /// AI0, AI1, RTD2, RTD3, which matches the aiRtd[0..3] indexing in ReadTypesAsync.
        /// </summary>
        private const ushort HR_AI0_TYPE = 64;
        private const ushort HR_AI1_TYPE = 65;
        private const ushort HR_RTD2_TYPE = 66;
        private const ushort HR_RTD3_TYPE = 67;
        /// <summary>
        /// The AO type codes HR80..81 are read together as a two-register block and written one
        /// register at a time.
        /// </summary>
        private const ushort HR_AO0_TYPE = 80;
        private const ushort HR_AO1_TYPE = 81;

        /// <summary>
        /// Start addresses of three four-register input blocks. The integer blocks HR96..99 and
        /// HR128..131 are shown as signed words, and HR160..163 is percent in hundredths.
        /// </summary>
        private const ushort HR_AI0_MA_INT = 96;
        private const ushort HR_AI0_MA_X10 = 128;
        private const ushort HR_CH0_PCT = 160;

        /// <summary>
        /// CFS timeout in milliseconds; the form clamps it to the 0..60000 range of nudCfsTimeoutMs
        /// when it is read back.
        /// </summary>
        private const ushort HR_CFS_TIMEOUT_MS = 176;
        private const ushort HR_ALL_DI_VALUE = 177;
        /// <summary>
        /// CFS enable register; any non-zero value is shown as enabled.
        /// </summary>
        private const ushort HR_CFS_ENABLE = 214;
        private const ushort HR_CFS_FLAG = 215;

        /// <summary>
        /// HR299..304 are read and written as one six-register block: station ID, protocol, baud
        /// index into BAUD_TABLE, parity (0 none, 1 odd, 2 even), stop bits (0 one, 1 two), and a
        /// timeout in milliseconds.
        /// </summary>
        private const ushort HR_STATION_ID = 299;
        private const ushort HR_PROTOCOL = 300;
        private const ushort HR_BAUD_INDEX = 301;
        private const ushort HR_PARITY = 302;
        private const ushort HR_STOPBITS01 = 303;
        private const ushort HR_NORMAL_TO_MS = 304;

        /// <summary>
        /// Eight registers starting here hold four floats, two registers per channel, with the high
        /// word first (see ParseFloatRegs).
        /// </summary>
        private const ushort HR_FLOAT_BASE = 608;
        /// <summary>
        /// Identity strings as ASCII, two characters per register with the high byte first: product
        /// 8 registers (16 chars), version 4 (8 chars), serial 12 (24 chars).
        /// </summary>
        private const ushort HR_PRODUCT_BASE = 2000;
        private const ushort HR_VER_BASE = 2010;
        private const ushort HR_SN_BASE = 2020;

        /// <summary>
        /// Every successful settings write (comm, CFS, power-up, types) ends by writing 0xA55A here
        /// with FC06, after a baud-dependent pause.
        /// </summary>
        private const ushort HR_SAVE_LEGACY = 12;

        // Coils
        private const ushort COIL_DI0 = 0;
        /// <summary>
        /// Coil map: DI at 0..1, live DO at 16..17, power-up DO at 32..33, CFS DO at 48..49, and
        /// burn-out flags at 64..67. The live poll reads coils 0..17 in one request so that DI and
        /// DO come back together.
        /// </summary>
        private const ushort COIL_DO0 = 16;
        private const ushort COIL_PWRUP_DO0 = 32;
        private const ushort COIL_CFS_DO0 = 48;
        private const ushort COIL_BURNOUT0 = 64;

        /// <summary>
        /// The position in this table is the baud index exchanged with HR301. For example, index 3
        /// means 9600 and index 9 means 115200. Reordering the table changes what is written to the
        /// device.
        /// </summary>
        private static readonly int[] BAUD_TABLE = new[] { 1200, 2400, 4800, 9600, 14400, 19200, 28800, 38400, 57600, 115200 };

        /// <summary>
        /// One port shared by every Modbus call in this form. Its baud, parity and stop bits are
        /// changed only by ReopenWithSettingsAsync.
        /// </summary>
        private readonly SerialPort _port;
        private readonly string _com;
        private readonly string _productHint;
        /// <summary>
        /// The current link settings used to address the device. ReadAllAsync and ApplyCommAsync
        /// update them, and _timeoutMs only ever grows after construction.
        /// </summary>
        private int _slaveId;
        private int _baud;
        private Parity _parity;
        private StopBits _stopBits;
        private int _timeoutMs;

        /// <summary>
        /// Set when the form is closing or Back is pressed. It stops new polling and stops
        /// RecordNoResponse from writing status.
        /// </summary>
        private volatile bool _closing;
        /// <summary>
        /// True while a button action holds the bus (set by SetBusy); PollOnceAsync returns at once
        /// while it is set.
        /// </summary>
        private volatile bool _busy;

        /// <summary>
        /// Marks the link as failed. While it is set, the next successful poll must re-read and
        /// match the product name before live data is shown again.
        /// </summary>
        private volatile bool _linkDown = false;
        /// <summary>
        /// Used with Interlocked as a 0/1 flag. Timer ticks can arrive while an earlier async poll
        /// is still awaiting, and the flag drops the overlapping tick.
        /// </summary>
        private int _pollInFlight = 0;

        /// <summary>
        /// Shown as the denominator in the "No response (n/5)" status text; the streak itself is
        /// counted in _noRespStreak.
        /// </summary>
        private const int NO_RESP_LIMIT = 5;
        private int _noRespStreak = 0;

        /// <summary>
        /// Binary semaphore that serializes all request/response exchanges. Poll waits with zero
        /// timeout and skips the tick; button actions wait until the semaphore is free.
        /// </summary>
        private readonly SemaphoreSlim _ioLock = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Fixed size shared by the DO buttons and the DI/burn-out labels, so all status cells line
        /// up across the three panels.
        /// </summary>
        private static readonly System.Drawing.Size STATUS_CELL_SIZE = new System.Drawing.Size(62, 32);

        private Panel leftPanel;
        private Panel rightPanel;
        private GroupBox gbComm;
        private NumericUpDown nudIdDec;
        private TextBox tbIdHex;
        private ComboBox cbBaud;
        private ComboBox cbParity;
        private ComboBox cbStop;
        private TextBox tbDataBits;
        private ComboBox cbProtocol;
        private TextBox tbFirmware;
        private TextBox tbCommSafety;
        private Button btnCommRestore;
        private Button btnCommUpdate;
        private Button btnBack;
        private GroupBox gbIdentity;
        private TextBox tbProduct;
        private TextBox tbVersion;
        private TextBox tbSerial;
        private TabControl tabs;
        private TabPage tabSystem;
        private TabPage tabTypes;
        private CheckBox cbCfsEnable;
        private NumericUpDown nudCfsTimeoutMs;
        private TextBox tbCfsAo0;
        private TextBox tbCfsAo1;
        private Button[] btnCfsDo;
        private Button btnCfsRestore;
        private Button btnCfsUpdate;
        private TextBox tbPwrAo0;
        private TextBox tbPwrAo1;
        private Button[] btnPwrDo;
        private Button btnPwrRestore;
        private Button btnPwrUpdate;
        private ComboBox cbAi0Type;
        private ComboBox cbAi1Type;
        private ComboBox cbAo0Type;
        private ComboBox cbAo1Type;
        private ComboBox cbRtd2Type;
        private ComboBox cbRtd3Type;
        private Button btnTypesRestore;
        private Button btnTypesUpdate;
        private GroupBox gbLiveDigital;
        private Button[] btnDoNow;
        private Label[] lblDiNow;
        private Label[] lblBoNow;
        private TextBox tbDoHex;
        private TextBox tbDiHex;
        private TextBox tbBoHex;
        private GroupBox gbAoNow;
        private TextBox tbAo0Now;
        private TextBox tbAo1Now;
        private Button btnAo0Set;
        private Button btnAo1Set;
        private GroupBox gbAnalog;
        private DataGridView dgvAnalog;
        private Label lblStatus;
        private Label lblConn;
        private Panel statusBar;
        private System.Windows.Forms.Timer pollTimer;

        /// <summary>
        /// Last known bit images: DO bits 0..1, DI bits 0..1, burn-out bits 0..3. The poll
        /// overwrites them, and a DO click reads _doState2 to choose the toggled value.
        /// </summary>
        private ushort _doState2 = 0; // bit0..1
        private byte _diState2 = 0;   // bit0..1
        private byte _boState4 = 0;   // bit0..3
        /// <summary>
        /// Raised while code sets an AO textbox, so the TextChanged handler does not mistake the
        /// update for user typing.
        /// </summary>
        private bool _aoTextProgrammatic = false;

        /// <summary>
        /// How long a typed but unsent AO value is protected from being overwritten by polled
        /// values.
        /// </summary>
        private const int AO_EDIT_PROTECT_MS = 30000;
        /// <summary>
        /// UTC tick deadline before which polling must not rewrite either AO textbox. It is a long,
        /// so it is written with Interlocked.Exchange and read with Interlocked.Read.
        /// </summary>
        private long _aoPollHoldUntilTicks = 0;
        /// <summary>
        /// Per-channel AO state: last raw value seen, whether the user typed into the box, when
        /// that protection expires, and a requested value not yet confirmed by a read-back. While
        /// _aoPendingValid is set for a channel, polled values that differ from _aoPendingTarget
        /// are ignored.
        /// </summary>
        private ushort[] _aoRaw = new ushort[2];
        private readonly bool[] _aoUserDirty = new bool[2];
        private readonly long[] _aoEditProtectUntilMs = new long[2];
        private readonly ushort[] _aoPendingTarget = new ushort[2];
        private readonly bool[] _aoPendingValid = new bool[2];

        /// <summary>
        /// Caller supplies an open port and the settings it was opened with. The form only applies
        /// timeouts to the port until ApplyCommAsync reopens it.
        /// </summary>
        public A1112DeviceForm(SerialPort activePort, string com, int slaveId, int baud, Parity parity, StopBits stopBits, int timeoutMs, string productHint)
        {
            _port = activePort ?? throw new ArgumentNullException(nameof(activePort));
            _com = com ?? throw new ArgumentNullException(nameof(com));
            // The station ID is clamped into 1..255; for example, 0 becomes 1 and 300 becomes 255.
            _slaveId = Math.Max(1, Math.Min(255, slaveId));
            _baud = baud;
            _parity = parity;
            _stopBits = stopBits;
            // The timeout never drops below the baud-based recommendation. For example, 500 ms at
            // 2400 baud becomes 2500 ms, and 500 ms at 9600 becomes 900 ms.
            _timeoutMs = Math.Max(timeoutMs, RecommendTimeoutMs(baud));
            // An empty hint falls back to "A-1112", which IsExpectedProductName normalizes to
            // A1112.
            _productHint = string.IsNullOrWhiteSpace(productHint) ? "A-1112" : productHint.Trim();

            // Timeouts go onto the port before any request is sent, so the first read cannot use
            // the port's previous timeout.
            ApplyPortTimeouts();

            Text = $"Utility - {_productHint} ({_com})  ID={_slaveId}";
            StartPosition = FormStartPosition.CenterScreen;
            AutoScaleMode = AutoScaleMode.Dpi;
            Font = new Font("Segoe UI", 10f);
            ClientSize = new Size(1260, 760);
            MinimumSize = new Size(1260, 760);

            // BuildUi must run first, because Wire attaches handlers to controls that BuildUi
            // creates.
            BuildUi();
            Wire();
            SetupSplitClamp();

            // On close, polling stops before the port closes, so a pending tick does not start a
            // new exchange on a closed port.
            FormClosing += (_, __) =>
            {
                _closing = true;
                StopPolling();
                try { if (_port != null && _port.IsOpen) { _port.Close(); } } catch { }
            };

            // The full read happens once the window is visible. Polling starts only after that
            // read finishes, so the first live values do not race with the initial read.
            Shown += async (_, __) =>
            {
                SetConnState(true);
                SetStatus("Connected. Reading device info...");
                await SafeRunAsync(() => ReadAllAsync(), "ReadAll");
                if (!_closing) StartPolling();
            };
        }

        /// <summary>
        /// Stepwise timeout by baud: 1200 or less gets 4000 ms, 2400 gets 2500, 4800 gets 1800, and
        /// anything faster gets 900. Slower links need more time for a full reply frame.
        /// </summary>
        private static int RecommendTimeoutMs(int baud)
        {
            if (baud <= 1200) return 4000;
            if (baud <= 2400) return 2500;
            if (baud <= 4800) return 1800;
            return 900;
        }

        /// <summary>
        /// Copies _timeoutMs into both port timeouts. Exceptions from the port are swallowed, so a
        /// closed or invalid port does not stop the caller.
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
        /// Keeps only letters and digits, in upper case. For example, " a-1112 " becomes "A1112",
        /// so punctuation and padding from the device string do not affect comparison.
        /// </summary>
        private static string NormalizeProductName(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return string.Empty;
            return new string(s.Trim().ToUpperInvariant().Where(char.IsLetterOrDigit).ToArray());
        }

        /// <summary>
        /// Both names are normalized and must be exactly equal; an empty or unreadable device
        /// product never matches. A hint that normalizes to empty is treated as A1112.
        /// </summary>
        private bool IsExpectedProductName(string actualProduct)
        {
            var actual = NormalizeProductName(actualProduct);
            var hint = NormalizeProductName(_productHint);
            if (string.IsNullOrEmpty(actual)) return false;
            if (string.IsNullOrEmpty(hint)) hint = "A1112";
            return hint == "A1112" ? actual == "A1112" : actual == hint;
        }

        /// <summary>
        /// Interlocked.Exchange zeroes the streak and returns its old value. The Connected status
        /// and message are written only when recovering from a down link or a non-zero streak, so
        /// routine successes do not overwrite the status bar.
        /// </summary>
        private void ResetNoResponse(string recoveredStatus = null)
        {
            int prev = System.Threading.Interlocked.Exchange(ref _noRespStreak, 0);
            if (_linkDown || prev > 0)
            {
                _linkDown = false;
                SetConnState(true);
                SetStatus(string.IsNullOrWhiteSpace(recoveredStatus) ? "Reconnected. Live polling resumed." : recoveredStatus);
            }
        }

        /// <summary>
        /// Any single failure marks the link down and turns the label red; the running count only
        /// appears in the status text. Nothing is written once the form is closing.
        /// </summary>
        private void RecordNoResponse(string context)
        {
            if (_closing) return;
            int streak = System.Threading.Interlocked.Increment(ref _noRespStreak);
            _linkDown = true;
            SetConnState(false);
            SetStatus($"No response ({streak}/{NO_RESP_LIMIT}) - {context}");
        }

        /// <summary>
        /// Treats a wrong product as a down link, so PollOnceAsync keeps re-checking the product on
        /// each tick instead of showing live data.
        /// </summary>
        private bool HandleProductMismatch(string actualProduct)
        {
            _linkDown = true;
            SetConnState(false);
            string shown = string.IsNullOrWhiteSpace(actualProduct) ? "Unknown" : actualProduct.Trim();
            SetStatus($"Detected different product: {shown} (expected {_productHint}).");
            return false;
        }

        /// <summary>
        /// Reads HR2000..2007 on a worker thread and returns null if the device did not answer, so
        /// callers can tell "no response" apart from "different product".
        /// </summary>
        private async Task<string> ReadProductStringAsync()
        {
            var regs = await Task.Run(() => ModbusRtu.ReadHolding(_port, (byte)_slaveId, HR_PRODUCT_BASE, 8, _timeoutMs));
            if (regs == null) return null;
            return ModbusRtu.RegsToAscii(regs, 16).Trim();
        }

        private void SetupSplitClamp() { }

        /// <summary>
        /// The outer grid splits the window into the main area and a 32-pixel status row. The main
        /// area then splits into a fixed 430-pixel left column (comm settings and identity) and a
        /// right column (settings tabs above the live area).
        /// </summary>
        private void BuildUi()
        {
            var split = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 2,
                Padding = new Padding(10)
            };
            split.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            split.RowStyles.Add(new RowStyle(SizeType.Absolute, 32f));
            Controls.Add(split);

            var upper = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1,
                Margin = new Padding(0),
                Padding = new Padding(0)
            };
            upper.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 430f));
            upper.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            upper.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            split.Controls.Add(upper, 0, 0);

            leftPanel = new Panel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(0, 0, 8, 0),
                Margin = new Padding(0)
            };
            rightPanel = new Panel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(8, 0, 0, 0),
                Margin = new Padding(0)
            };
            upper.Controls.Add(leftPanel, 0, 0);
            upper.Controls.Add(rightPanel, 1, 0);

            var leftLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 3
            };
            // Three left rows: the comm block at the shared top height, identity at 150 pixels,
            // and the rest as free space.
            leftLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, TOP_BLOCK_H));
            leftLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, IDENTITY_BLOCK_H));
            leftLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            leftPanel.Controls.Add(leftLayout);

            gbComm = new GroupBox
            {
                Text = "1112 Modbus",
                Dock = DockStyle.Fill,
                Padding = new Padding(10)
            };
            gbIdentity = new GroupBox
            {
                Text = "Identity (Read-only)",
                Dock = DockStyle.Fill,
                Padding = new Padding(10)
            };
            leftLayout.Controls.Add(gbComm, 0, 0);
            leftLayout.Controls.Add(gbIdentity, 0, 1);

            BuildLeftComm();
            BuildLeftIdentity();

            var rightLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 2
            };
            rightLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, TOP_BLOCK_H));
            rightLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            rightPanel.Controls.Add(rightLayout);

            tabs = new TabControl
            {
                Dock = DockStyle.Fill
            };
            tabSystem = new TabPage("System Settings");
            tabTypes = new TabPage("Analog I/O Type Code");
            tabs.TabPages.Add(tabSystem);
            tabs.TabPages.Add(tabTypes);
            rightLayout.Controls.Add(tabs, 0, 0);

            BuildSystemTab();
            BuildTypesTab();
            BuildLiveArea(rightLayout);

            statusBar = new Panel { Dock = DockStyle.Fill };
            lblStatus = new Label
            {
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                Text = "Ready."
            };
            // lblConn is added after lblStatus, so it docks to the right first and the Fill label
            // takes the remaining width.
            lblConn = new Label
            {
                Dock = DockStyle.Right,
                Width = 180,
                TextAlign = ContentAlignment.MiddleRight,
                Text = "Connecting...",
                Font = new Font(Font.FontFamily, 10f, FontStyle.Bold)
            };
            statusBar.Controls.Add(lblStatus);
            statusBar.Controls.Add(lblConn);
            split.Controls.Add(statusBar, 0, 1);
        }

        /// <summary>
        /// Lays out eight 30-pixel setting rows, a 44-pixel button row and a filler. It ends by
        /// syncing the hex station display with the initial value.
        /// </summary>
        private void BuildLeftComm()
        {
            var layout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 10,
                Padding = new Padding(0)
            };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 130f));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            for (int i = 0; i < 8; i++) layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 30f));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 44f));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            gbComm.Controls.Add(layout);

            layout.Controls.Add(new Label { Text = "Station", AutoSize = true, Padding = new Padding(0, 6, 0, 0) }, 0, 0);

            var idPair = new TableLayoutPanel
            {
                ColumnCount = 4,
                RowCount = 1,
                Width = 250,
                Height = 28,
                Margin = new Padding(0),
                Padding = new Padding(0),
                Anchor = AnchorStyles.Top | AnchorStyles.Left
            };
            idPair.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            idPair.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 72f));
            idPair.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            idPair.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 90f));
            tbIdHex = new TextBox { Width = 72, ReadOnly = true, Margin = new Padding(0, 1, 0, 0) };
            // The station spinner's range 1..255 matches the constructor clamp, so setting Value
            // from _slaveId cannot throw.
            nudIdDec = new NumericUpDown
            {
                Minimum = 1,
                Maximum = 255,
                Value = _slaveId,
                Width = 90,
                Margin = new Padding(0, 1, 0, 0),
                TextAlign = HorizontalAlignment.Left
            };
            idPair.Controls.Add(new Label { Text = "Hex", AutoSize = true, Padding = new Padding(0, 5, 6, 0), Margin = new Padding(0) }, 0, 0);
            idPair.Controls.Add(tbIdHex, 1, 0);
            idPair.Controls.Add(new Label { Text = "Dec", AutoSize = true, Padding = new Padding(8, 5, 6, 0), Margin = new Padding(0) }, 2, 0);
            idPair.Controls.Add(nudIdDec, 3, 0);
            layout.Controls.Add(idPair, 1, 0);

            layout.Controls.Add(new Label { Text = "Baud Rate", AutoSize = true, Padding = new Padding(0, 6, 0, 0) }, 0, 1);
            cbBaud = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 240 };
            // Items are boxed ints, so selecting by an int value works. An unlisted baud falls
            // back to showing 9600.
            cbBaud.Items.AddRange(BAUD_TABLE.Cast<object>().ToArray());
            cbBaud.SelectedItem = BAUD_TABLE.Contains(_baud) ? _baud : 9600;
            layout.Controls.Add(cbBaud, 1, 1);

            layout.Controls.Add(new Label { Text = "Parity", AutoSize = true, Padding = new Padding(0, 6, 0, 0) }, 0, 2);
            cbParity = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 240 };
            cbParity.Items.AddRange(new object[] { "None", "Odd", "Even" });
            // Index order None, Odd, Even matches the 0/1/2 parity code used in HR302.
            cbParity.SelectedIndex = _parity == Parity.Odd ? 1 : (_parity == Parity.Even ? 2 : 0);
            layout.Controls.Add(cbParity, 1, 2);

            layout.Controls.Add(new Label { Text = "Data Bits", AutoSize = true, Padding = new Padding(0, 6, 0, 0) }, 0, 3);
            // Data bits are display-only; the form never writes them.
            tbDataBits = new TextBox { Width = 240, ReadOnly = true, Text = "8" };
            layout.Controls.Add(tbDataBits, 1, 3);

            layout.Controls.Add(new Label { Text = "Stop Bits", AutoSize = true, Padding = new Padding(0, 6, 0, 0) }, 0, 4);
            cbStop = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 240 };
            cbStop.Items.AddRange(new object[] { "1", "2" });
            // Index 0/1 matches the stop-bit code 0/1 used in HR303.
            cbStop.SelectedIndex = (_stopBits == StopBits.Two) ? 1 : 0;
            layout.Controls.Add(cbStop, 1, 4);

            layout.Controls.Add(new Label { Text = "Protocol", AutoSize = true, Padding = new Padding(0, 6, 0, 0) }, 0, 5);
            // Protocol is fixed and disabled; ApplyCommAsync always writes 0 into HR300.
            cbProtocol = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 240, Enabled = false };
            cbProtocol.Items.AddRange(new object[] { "Modbus-RTU" });
            cbProtocol.SelectedIndex = 0;
            layout.Controls.Add(cbProtocol, 1, 5);

            layout.Controls.Add(new Label { Text = "Firmware", AutoSize = true, Padding = new Padding(0, 6, 0, 0) }, 0, 6);
            tbFirmware = new TextBox { Width = 240, ReadOnly = true, Text = "N/A" };
            layout.Controls.Add(tbFirmware, 1, 6);

            layout.Controls.Add(new Label { Text = "Comm Safety", AutoSize = true, Padding = new Padding(0, 6, 0, 0) }, 0, 7);
            tbCommSafety = new TextBox { Width = 240, ReadOnly = true, Text = "N/A" };
            layout.Controls.Add(tbCommSafety, 1, 7);

            // Buttons in last rows:
            var btnRow = new FlowLayoutPanel
            {
                AutoSize = true,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                Anchor = AnchorStyles.Top | AnchorStyles.Left,
                Padding = new Padding(0, 2, 0, 0),
                Margin = new Padding(0)
            };
            btnCommRestore = new Button { Text = "Restore", Width = 100, Height = 34, Margin = new Padding(0, 0, 10, 0) };
            btnCommUpdate = new Button { Text = "Update", Width = 100, Height = 34, Margin = new Padding(0, 0, 10, 0) };
            btnBack = new Button { Text = "Back", Width = 100, Height = 34, Margin = new Padding(0) };
            btnRow.Controls.Add(btnCommRestore);
            btnRow.Controls.Add(btnCommUpdate);
            btnRow.Controls.Add(btnBack);
            layout.Controls.Add(btnRow, 0, 8);
            layout.SetColumnSpan(btnRow, 2);

            UpdateStationHex();
        }

        private void BuildLeftIdentity()
        {
            var layout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 3,
                AutoSize = false
            };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 120f));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 34f));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 34f));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 34f));
            gbIdentity.Controls.Add(layout);

            layout.Controls.Add(new Label { Text = "Product", AutoSize = true, Padding = new Padding(0, 6, 0, 0) }, 0, 0);
            tbProduct = new TextBox { ReadOnly = true, Dock = DockStyle.Fill };
            layout.Controls.Add(tbProduct, 1, 0);

            layout.Controls.Add(new Label { Text = "Version", AutoSize = true, Padding = new Padding(0, 6, 0, 0) }, 0, 1);
            tbVersion = new TextBox { ReadOnly = true, Dock = DockStyle.Fill };
            layout.Controls.Add(tbVersion, 1, 1);

            layout.Controls.Add(new Label { Text = "Serial", AutoSize = true, Padding = new Padding(0, 6, 0, 0) }, 0, 2);
            tbSerial = new TextBox { ReadOnly = true, Dock = DockStyle.Fill };
            layout.Controls.Add(tbSerial, 1, 2);
        }

        private void BuildSystemTab()
        {
            var root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1,
                Padding = new Padding(10)
            };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
            tabSystem.Controls.Add(root);

            var gbCfs = new GroupBox
            {
                Text = "Comm. Fail Safe",
                Dock = DockStyle.Fill,
                Padding = new Padding(10),
                ForeColor = Color.Blue
            };
            var gbPwr = new GroupBox
            {
                Text = "Power-up Output",
                Dock = DockStyle.Fill,
                Padding = new Padding(10),
                ForeColor = Color.Blue
            };
            root.Controls.Add(gbCfs, 0, 0);
            root.Controls.Add(gbPwr, 1, 0);

            BuildCfsGroup(gbCfs);
            BuildPwrGroup(gbPwr);
        }

        /// <summary>
        /// Builds the comm-fail-safe editor: enable checkbox, two DO mask toggle buttons, two AO
        /// values and a timeout. Each mask button keeps its on/off state as a bool in Tag, which
        /// WriteCfsAsync reads.
        /// </summary>
        private void BuildCfsGroup(GroupBox gb)
        {
            var layout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 7
            };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 125f));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            for (int i = 0; i < 6; i++) layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 40f));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            gb.Controls.Add(layout);

            cbCfsEnable = new CheckBox { Text = "CFS Enable", AutoSize = true, ForeColor = Color.Black };
            layout.Controls.Add(cbCfsEnable, 0, 0);
            layout.SetColumnSpan(cbCfsEnable, 2);

            layout.Controls.Add(new Label { Text = "DO Mask", AutoSize = true, Padding = new Padding(0, 6, 0, 0), ForeColor = Color.Black }, 0, 1);
            var domask = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                Margin = new Padding(0),
                Padding = new Padding(0, 2, 0, 0)
            };
            btnCfsDo = new Button[DO_COUNT];
            for (int i = 0; i < DO_COUNT; i++)
            {
                int bit = i;
                var b = new Button
                {
                    Text = $"DO{bit}",
                    Width = 74,
                    Height = 30,
                    ForeColor = Color.Black,
                    Margin = new Padding(0, 0, 8, 0)
                };
                btnCfsDo[bit] = b;
                domask.Controls.Add(b);
            }
            layout.Controls.Add(domask, 1, 1);

            layout.Controls.Add(new Label { Text = "AO 0", AutoSize = true, Padding = new Padding(0, 6, 0, 0), ForeColor = Color.Black }, 0, 2);
            tbCfsAo0 = new TextBox { Text = "0", Width = 120, ForeColor = Color.Black };
            layout.Controls.Add(tbCfsAo0, 1, 2);

            layout.Controls.Add(new Label { Text = "AO 1", AutoSize = true, Padding = new Padding(0, 6, 0, 0), ForeColor = Color.Black }, 0, 3);
            tbCfsAo1 = new TextBox { Text = "0", Width = 120, ForeColor = Color.Black };
            layout.Controls.Add(tbCfsAo1, 1, 3);

            layout.Controls.Add(new Label { Text = "Timeout (ms)", AutoSize = true, Padding = new Padding(0, 6, 0, 0), ForeColor = Color.Black }, 0, 4);
            // The range 0..60000 also clamps the value ReadCfsAsync reads back; for example, a
            // stored 65535 is shown as 60000.
            nudCfsTimeoutMs = new NumericUpDown { Minimum = 0, Maximum = 60000, Increment = 100, Value = 3000, Width = 120, ForeColor = Color.Black };
            layout.Controls.Add(nudCfsTimeoutMs, 1, 4);

            var btns = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                Padding = new Padding(0, 2, 0, 0),
                Margin = new Padding(0)
            };
            btnCfsRestore = new Button { Text = "Restore", Width = 100, Height = 30, Margin = new Padding(0, 0, 8, 0) };
            btnCfsUpdate = new Button { Text = "Update", Width = 100, Height = 30, Margin = new Padding(0) };
            btns.Controls.Add(btnCfsRestore);
            btns.Controls.Add(btnCfsUpdate);

            layout.Controls.Add(btns, 0, 5);
            layout.SetColumnSpan(btns, 2);
        }

        /// <summary>
        /// Same layout as the CFS group without the enable and timeout rows. The DO mask state also
        /// lives in each button's Tag.
        /// </summary>
        private void BuildPwrGroup(GroupBox gb)
        {
            var layout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 6
            };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 125f));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            for (int i = 0; i < 5; i++) layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 40f));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            gb.Controls.Add(layout);

            layout.Controls.Add(new Label { Text = "DO Mask", AutoSize = true, Padding = new Padding(0, 6, 0, 0), ForeColor = Color.Black }, 0, 0);
            var domask = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                Margin = new Padding(0),
                Padding = new Padding(0, 2, 0, 0)
            };
            btnPwrDo = new Button[DO_COUNT];
            for (int i = 0; i < DO_COUNT; i++)
            {
                int bit = i;
                var b = new Button
                {
                    Text = $"DO{bit}",
                    Width = 74,
                    Height = 30,
                    ForeColor = Color.Black,
                    Margin = new Padding(0, 0, 8, 0)
                };
                btnPwrDo[bit] = b;
                domask.Controls.Add(b);
            }
            layout.Controls.Add(domask, 1, 0);

            layout.Controls.Add(new Label { Text = "AO 0", AutoSize = true, Padding = new Padding(0, 6, 0, 0), ForeColor = Color.Black }, 0, 1);
            tbPwrAo0 = new TextBox { Text = "0", Width = 120, ForeColor = Color.Black };
            layout.Controls.Add(tbPwrAo0, 1, 1);

            layout.Controls.Add(new Label { Text = "AO 1", AutoSize = true, Padding = new Padding(0, 6, 0, 0), ForeColor = Color.Black }, 0, 2);
            tbPwrAo1 = new TextBox { Text = "0", Width = 120, ForeColor = Color.Black };
            layout.Controls.Add(tbPwrAo1, 1, 2);

            var btns = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                Padding = new Padding(0, 2, 0, 0),
                Margin = new Padding(0)
            };
            btnPwrRestore = new Button { Text = "Restore", Width = 100, Height = 30, Margin = new Padding(0, 0, 8, 0) };
            btnPwrUpdate = new Button { Text = "Update", Width = 100, Height = 30, Margin = new Padding(0) };
            btns.Controls.Add(btnPwrRestore);
            btns.Controls.Add(btnPwrUpdate);

            layout.Controls.Add(btns, 0, 3);
            layout.SetColumnSpan(btns, 2);
        }

        /// <summary>
        /// The combo index is the type code itself. ReadTypesAsync sets SelectedIndex from register
        /// values, and WriteTypesAsync writes SelectedIndex, so item order must match the device
        /// codes.
        /// </summary>
        private void BuildTypesTab()
        {
            var panel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(20) };
            tabTypes.Controls.Add(panel);

            var table = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                ColumnCount = 4,
                RowCount = 5,
                AutoSize = true
            };
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 120f));
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 180f));
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 120f));
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 180f));
            for (int i = 0; i < 5; i++) table.RowStyles.Add(new RowStyle(SizeType.Absolute, 36f));
            panel.Controls.Add(table);

            // Using Form-like lists (A-1112 valid values)
            cbAi0Type = MakeCurrentTypeCombo();
            cbAi1Type = MakeCurrentTypeCombo();
            cbAo0Type = MakeCurrentTypeCombo();
            cbAo1Type = MakeCurrentTypeCombo();
            cbRtd2Type = MakeRtdTypeCombo();
            cbRtd3Type = MakeRtdTypeCombo();

            AddComboRow(table, 0, "AI0 Type", cbAi0Type, "RTD2 Type", cbRtd2Type);
            AddComboRow(table, 1, "AI1 Type", cbAi1Type, "RTD3 Type", cbRtd3Type);
            AddComboRow(table, 2, "AO0 Type", cbAo0Type, "", null);
            AddComboRow(table, 3, "AO1 Type", cbAo1Type, "", null);

            var btns = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.LeftToRight, WrapContents = false };
            btnTypesRestore = new Button { Text = "Restore", Width = 110, Height = 32 };
            btnTypesUpdate = new Button { Text = "Update", Width = 110, Height = 32 };
            btns.Controls.Add(btnTypesRestore);
            btns.Controls.Add(btnTypesUpdate);
            table.Controls.Add(btns, 0, 4);
            table.SetColumnSpan(btns, 4);

            var note = new Label
            {
                Dock = DockStyle.Top,
                Height = 50,
                Text = "Type: 0=4-20mA, 1=0-20mA.  RTD: 0=Pt100(385), 1=Pt100(392), 2=Pt1000(385), 3=Pt1000(392).",
                ForeColor = Color.DimGray,
                Padding = new Padding(0, 12, 0, 0)
            };
            panel.Controls.Add(note);
            // Docking works from the highest child index down. At index 1 the note docks to the
            // top before the table (index 0), so it sits above the table.
            panel.Controls.SetChildIndex(note, 1);
        }

        /// <summary>
        /// The second label and combo are added only when both are given; the AO rows pass an empty
        /// label and null to leave those cells blank.
        /// </summary>
        private void AddComboRow(TableLayoutPanel layout, int row, string label1, ComboBox combo1, string label2, ComboBox combo2)
        {
            layout.Controls.Add(new Label { Text = label1, AutoSize = true, Padding = new Padding(0, 6, 0, 0) }, 0, row);
            layout.Controls.Add(combo1, 1, row);
            if (!string.IsNullOrWhiteSpace(label2) && combo2 != null)
            {
                layout.Controls.Add(new Label { Text = label2, AutoSize = true, Padding = new Padding(0, 6, 0, 0) }, 2, row);
                layout.Controls.Add(combo2, 3, row);
            }
        }

        private ComboBox MakeCurrentTypeCombo()
        {
            var cb = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 160 };
            cb.Items.AddRange(new object[] { "0 : 4-20mA", "1 : 0-20mA" });
            cb.SelectedIndex = 0;
            return cb;
        }

        private ComboBox MakeRtdTypeCombo()
        {
            var cb = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 160 };
            cb.Items.AddRange(new object[] { "0 : Pt100 385", "1 : Pt100 392", "2 : Pt1000 385", "3 : Pt1000 392" });
            cb.SelectedIndex = 0;
            return cb;
        }

        /// <summary>
        /// The live area stacks three rows: digital status at 112 pixels, the AO entry row at 82
        /// pixels, and the analog grid filling the rest.
        /// </summary>
        private void BuildLiveArea(TableLayoutPanel rightLayout)
        {
            var liveLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 3,
                Padding = new Padding(0, 4, 0, 0)
            };
            liveLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 112f));
            liveLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 82f));
            liveLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            rightLayout.Controls.Add(liveLayout, 0, 1);

            gbLiveDigital = new GroupBox { Text = "Digital / Burn-out Status", Dock = DockStyle.Fill, Padding = new Padding(8) };
            gbAoNow = new GroupBox { Text = "Analog Output", Dock = DockStyle.Fill, Padding = new Padding(8) };
            gbAnalog = new GroupBox { Text = "Analog Input", Dock = DockStyle.Fill, Padding = new Padding(8), ForeColor = Color.Blue };

            liveLayout.Controls.Add(gbLiveDigital, 0, 0);
            liveLayout.Controls.Add(gbAoNow, 0, 1);
            liveLayout.Controls.Add(gbAnalog, 0, 2);

            BuildLiveDigital();
            BuildAoNow();
            BuildAnalogGrid();
        }

        private void BuildLiveDigital()
        {
            var table = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 3,
                RowCount = 1,
                Padding = new Padding(0),
                Margin = new Padding(0)
            };
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 230f));
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 230f));
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            gbLiveDigital.Controls.Add(table);

            table.Controls.Add(BuildDoPanel(), 0, 0);
            table.Controls.Add(BuildDiPanel(), 1, 0);
            table.Controls.Add(BuildBoPanel(), 2, 0);
        }

        /// <summary>
        /// Setting MinimumSize and MaximumSize equal to Size stops the flow panel or autosizing
        /// from resizing the cell. A flat style is used so BackColor can show the on/off state.
        /// </summary>
        private static Button MakeStatusButton(string text)
        {
            var b = new Button
            {
                Text = text,
                Size = STATUS_CELL_SIZE,
                MinimumSize = STATUS_CELL_SIZE,
                MaximumSize = STATUS_CELL_SIZE,
                AutoSize = false,
                TextAlign = ContentAlignment.MiddleCenter,
                ForeColor = Color.Black,
                BackColor = System.Drawing.SystemColors.Control,
                UseVisualStyleBackColor = false,
                FlatStyle = FlatStyle.Flat,
                Margin = new Padding(1, 4, 3, 2),
                Padding = new Padding(0)
            };
            b.FlatAppearance.BorderSize = 1;
            b.FlatAppearance.BorderColor = System.Drawing.SystemColors.ControlDark;
            return b;
        }

        private static Label MakeStatusLabel(string text)
        {
            return new Label
            {
                Text = text,
                Size = STATUS_CELL_SIZE,
                MinimumSize = STATUS_CELL_SIZE,
                MaximumSize = STATUS_CELL_SIZE,
                AutoSize = false,
                TextAlign = ContentAlignment.MiddleCenter,
                BorderStyle = BorderStyle.FixedSingle,
                ForeColor = Color.Black,
                BackColor = System.Drawing.SystemColors.Control,
                Margin = new Padding(1, 4, 3, 2),
                Padding = new Padding(0)
            };
        }

        private static Label MakeHexLabel()
        {
            return new Label
            {
                Text = "Hex",
                Width = 34,
                Height = STATUS_CELL_SIZE.Height,
                TextAlign = ContentAlignment.MiddleCenter,
                ForeColor = Color.Black,
                Margin = new Padding(2, 4, 1, 2),
                Padding = new Padding(0)
            };
        }

        private static TextBox MakeHexTextBox()
        {
            return new TextBox
            {
                Text = "0x00",
                ReadOnly = true,
                Width = 54,
                Height = 24,
                ForeColor = Color.Black,
                Margin = new Padding(0, 8, 0, 0),
                TextAlign = HorizontalAlignment.Center
            };
        }

        /// <summary>
        /// The DO cells are buttons because clicking one toggles that output. DI and burn-out cells
        /// are labels because they are read-only.
        /// </summary>
        private Control BuildDoPanel()
        {
            var gb = new GroupBox
            {
                Text = "Digital Output",
                Dock = DockStyle.Fill,
                ForeColor = Color.Blue,
                Padding = new Padding(6, 6, 6, 4)
            };

            var panel = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                Padding = new Padding(0, 4, 0, 0),
                Margin = new Padding(0)
            };
            gb.Controls.Add(panel);

            btnDoNow = new Button[DO_COUNT];
            for (int i = 0; i < DO_COUNT; i++)
            {
                int bit = i;
                var b = MakeStatusButton($"DO{bit}");
                btnDoNow[bit] = b;
                panel.Controls.Add(b);
            }
            panel.Controls.Add(MakeHexLabel());
            tbDoHex = MakeHexTextBox();
            panel.Controls.Add(tbDoHex);
            return gb;
        }

        private Control BuildDiPanel()
        {
            var gb = new GroupBox
            {
                Text = "Digital Input",
                Dock = DockStyle.Fill,
                ForeColor = Color.Blue,
                Padding = new Padding(6, 6, 6, 4)
            };

            var panel = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                Padding = new Padding(0, 4, 0, 0),
                Margin = new Padding(0)
            };
            gb.Controls.Add(panel);

            lblDiNow = new Label[DI_COUNT];
            for (int i = 0; i < DI_COUNT; i++)
            {
                int ch = i;
                var label = MakeStatusLabel($"DI {ch}");
                lblDiNow[ch] = label;
                panel.Controls.Add(label);
            }
            panel.Controls.Add(MakeHexLabel());
            tbDiHex = MakeHexTextBox();
            panel.Controls.Add(tbDiHex);
            return gb;
        }

        /// <summary>
        /// Channel captions for the burn-out cells, matching the analog grid row names; any channel
        /// past 3 falls back to "CH n".
        /// </summary>
        private static string BurnoutLabel(int ch)
        {
            switch (ch)
            {
                case 0: return "AI 0";
                case 1: return "AI 1";
                case 2: return "RTD 2";
                case 3: return "RTD 3";
                default: return $"CH {ch}";
            }
        }

        private Control BuildBoPanel()
        {
            var gb = new GroupBox
            {
                Text = "Input Status / Burn-out",
                Dock = DockStyle.Fill,
                ForeColor = Color.Blue,
                Padding = new Padding(6, 6, 6, 4)
            };

            var panel = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                Padding = new Padding(0, 4, 0, 0),
                Margin = new Padding(0)
            };
            gb.Controls.Add(panel);

            lblBoNow = new Label[BO_COUNT];
            for (int i = 0; i < BO_COUNT; i++)
            {
                int ch = i;
                var label = MakeStatusLabel(BurnoutLabel(ch));
                lblBoNow[ch] = label;
                panel.Controls.Add(label);
            }
            panel.Controls.Add(MakeHexLabel());
            tbBoHex = MakeHexTextBox();
            panel.Controls.Add(tbBoHex);
            return gb;
        }

        /// <summary>
        /// An eight-column row: label, textbox and Set button for AO 0, a 42-pixel gap column, the
        /// same three for AO 1, and a filler.
        /// </summary>
        private void BuildAoNow()
        {
            var table = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                Height = 46,
                ColumnCount = 8,
                RowCount = 1,
                Padding = new Padding(10, 8, 8, 4),
                Margin = new Padding(0)
            };
            table.RowStyles.Add(new RowStyle(SizeType.Absolute, 34f));
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 48f));
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 118f));
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 78f));
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 42f));
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 48f));
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 118f));
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 78f));
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            gbAoNow.Controls.Add(table);

            table.Controls.Add(MakeAoLabel("AO 0"), 0, 0);
            tbAo0Now = MakeAoTextBox();
            table.Controls.Add(tbAo0Now, 1, 0);
            btnAo0Set = MakeAoSetButton();
            table.Controls.Add(btnAo0Set, 2, 0);

            table.Controls.Add(MakeAoLabel("AO 1"), 4, 0);
            tbAo1Now = MakeAoTextBox();
            table.Controls.Add(tbAo1Now, 5, 0);
            btnAo1Set = MakeAoSetButton();
            table.Controls.Add(btnAo1Set, 6, 0);
        }

        private static Label MakeAoLabel(string text)
        {
            return new Label
            {
                Text = text,
                Width = 44,
                Height = 26,
                TextAlign = ContentAlignment.MiddleLeft,
                Margin = new Padding(0, 2, 4, 0),
                Padding = new Padding(0),
                Anchor = AnchorStyles.Top | AnchorStyles.Left
            };
        }

        private static TextBox MakeAoTextBox()
        {
            return new TextBox
            {
                Text = "0",
                Width = 108,
                Height = 24,
                Margin = new Padding(0, 2, 10, 0),
                Anchor = AnchorStyles.Top | AnchorStyles.Left
            };
        }

        

        private static Button MakeAoSetButton()
        {
            return new Button
            {
                Text = "Set",
                Width = 68,
                Height = 28,
                Margin = new Padding(0, 0, 8, 0),
                Anchor = AnchorStyles.Top | AnchorStyles.Left
            };
        }
        /// <summary>
        /// Read-only grid with one fixed row per input channel. The column headers use 4xxxx
        /// one-based holding register numbers, so 40001 is HR0, 40097 is HR96, 40129 is HR128,
        /// 40161 is HR160 and 40609 is HR608.
        /// </summary>
        private void BuildAnalogGrid()
        {
            dgvAnalog = new DataGridView
            {
                Dock = DockStyle.Fill,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                AllowUserToResizeRows = false,
                RowHeadersVisible = false,
                ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing,
                ColumnHeadersHeight = 24,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                ReadOnly = true,
                ScrollBars = ScrollBars.None,
                BackgroundColor = Color.White,
                BorderStyle = BorderStyle.Fixed3D,
                ForeColor = Color.Blue
            };
            gbAnalog.Controls.Add(dgvAnalog);

            dgvAnalog.Columns.Clear();
            dgvAnalog.Columns.Add("ch", "");
            dgvAnalog.Columns.Add("scaled", "40001");
            dgvAnalog.Columns.Add("intVal", "40097");
            dgvAnalog.Columns.Add("x10", "40129");
            dgvAnalog.Columns.Add("pct", "40161 (%)");
            dgvAnalog.Columns.Add("float", "40609 Float");
            dgvAnalog.Columns[0].FillWeight = 45.0f;
            dgvAnalog.Columns[1].FillWeight = 75.0f;
            dgvAnalog.Columns[2].FillWeight = 85.0f;
            dgvAnalog.Columns[3].FillWeight = 85.0f;
            dgvAnalog.Columns[4].FillWeight = 75.0f;
            dgvAnalog.Columns[5].FillWeight = 110.0f;

            dgvAnalog.Rows.Clear();
            dgvAnalog.Rows.Add(new object[] { "AI 0", "", "", "", "", "" });
            dgvAnalog.Rows.Add(new object[] { "AI 1", "", "", "", "", "" });
            dgvAnalog.Rows.Add(new object[] { "RTD 2", "", "", "", "", "" });
            dgvAnalog.Rows.Add(new object[] { "RTD 3", "", "", "", "", "" });

            for (int i = 0; i < dgvAnalog.Rows.Count; i++)
            {
                dgvAnalog.Rows[i].Height = 22;
                // The first two rows (current inputs) get a pale yellow background and the RTD
                // rows pale cyan. The caption column keeps the system control color.
                dgvAnalog.Rows[i].DefaultCellStyle.BackColor = (i < 2) ? Color.FromArgb(255, 255, 205) : Color.FromArgb(224, 255, 255);
                dgvAnalog.Rows[i].Cells[0].Style.BackColor = System.Drawing.SystemColors.Control;
            }
        }

        /// <summary>
        /// Connects controls to actions. Every bus action goes through SafeRunAsync, so an
        /// exception becomes a no-response status instead of an unhandled fault in an async void
        /// handler.
        /// </summary>
        private void Wire()
        {
            nudIdDec.ValueChanged += (_, __) => UpdateStationHex();

            // Comm
            btnCommRestore.Click += async (_, __) => await SafeRunAsync(() => ReadAllAsync(), "Restore");
            btnCommUpdate.Click += async (_, __) => await SafeRunAsync(() => ApplyCommAsync(), "Update Comm");
            // Same shutdown order as FormClosing, then Close; FormClosing repeats the steps, which
            // are guarded against a stopped timer and a closed port.
            btnBack.Click += (_, __) =>
            {
                _closing = true;
                StopPolling();
                try { if (_port != null && _port.IsOpen) { _port.Close(); } } catch { }
                Close();
            };

            // CFS
            btnCfsRestore.Click += async (_, __) => await SafeRunAsync(() => ReadCfsAsync(), "CFS Restore");
            btnCfsUpdate.Click += async (_, __) => await SafeRunAsync(() => WriteCfsAsync(), "CFS Update");

            // PWR
            btnPwrRestore.Click += async (_, __) => await SafeRunAsync(() => ReadPwrAsync(), "Power-up Restore");
            btnPwrUpdate.Click += async (_, __) => await SafeRunAsync(() => WritePwrAsync(), "Power-up Update");

            // Types
            btnTypesRestore.Click += async (_, __) => await SafeRunAsync(() => ReadTypesAsync(), "Types Restore");
            btnTypesUpdate.Click += async (_, __) => await SafeRunAsync(() => WriteTypesAsync(), "Types Update");

            // Mask toggles
            for (int i = 0; i < DO_COUNT; i++)
            {
                int bit = i;
                btnCfsDo[bit].Click += (_, __) => ToggleMaskButton(btnCfsDo, bit);
                btnPwrDo[bit].Click += (_, __) => ToggleMaskButton(btnPwrDo, bit);
                // The new DO state is the inverse of the polled bit at click time. If bit 1 is set
                // in _doState2 (value 0x02), clicking DO1 writes off.
                btnDoNow[bit].Click += async (_, __) =>
                {
                    bool newState = (_doState2 & (1 << bit)) == 0;
                    await SafeRunAsync(() => WriteDoImmediateAsync(bit, newState), $"Write DO{bit}");
                };
            }
            btnAo0Set.Click += async (_, __) => await BeginAoWriteAsync(0);
            btnAo1Set.Click += async (_, __) => await BeginAoWriteAsync(1);
            // Any edit to an AO textbox starts the 30-second protection window, unless the text is
            // being set by code.
            tbAo0Now.TextChanged += (_, __) => MarkAoUserEditing(0);
            tbAo1Now.TextChanged += (_, __) => MarkAoUserEditing(1);
        }

        /// <summary>
        /// Flips only the local Tag and color; nothing reaches the device until the group's Update
        /// button is pressed.
        /// </summary>
        private void ToggleMaskButton(Button[] buttons, int bit)
        {
            bool current = buttons[bit].Tag is bool v && v;
            SetButtonState(buttons[bit], !current);
        }

        /// <summary>
        /// Wraps an action so any exception is recorded as a no-response with the tag as context;
        /// the exception does not propagate to the caller.
        /// </summary>
        private async Task SafeRunAsync(Func<Task> action, string tag)
        {
            try { await action(); }
            catch (Exception ex)
            {
                RecordNoResponse(tag + ": " + ex.Message);
            }
        }

        /// <summary>
        /// A new Windows Forms timer is created on each start, and it ticks on the UI thread every
        /// 800 ms. Each tick's handler awaits a poll, and overlapping ticks are filtered inside
        /// PollOnceAsync.
        /// </summary>
        private void StartPolling()
        {
            if (_closing) return;
            pollTimer = new System.Windows.Forms.Timer
            {
                Interval = 800
            };
            pollTimer.Tick += async (_, __) => await SafeRunAsync(() => PollOnceAsync(), "Poll");
            pollTimer.Start();
        }

        /// <summary>
        /// Stops and disposes the timer and clears the field, so SetBusy's pollTimer?.Start() calls
        /// do nothing after shutdown.
        /// </summary>
        private void StopPolling()
        {
            if (pollTimer != null)
            {
                try { pollTimer.Stop(); } catch { }
                try { pollTimer.Dispose(); } catch { }
                pollTimer = null;
            }
        }

        /// <summary>
        /// Exits early when closing or busy, when a poll is already in flight, or when the I/O lock
        /// is held. This means a tick never queues behind a button action.
        /// </summary>
        private async Task PollOnceAsync()
        {
            if (_closing || _busy) return;
            if (System.Threading.Interlocked.Exchange(ref _pollInFlight, 1) == 1)
                return;
            try
            {
                if (_port == null || !_port.IsOpen)
                {
                    RecordNoResponse("Serial port is closed");
                    return;
                }
                // WaitAsync(0) succeeds only if the lock is free right now; otherwise the tick is
                // skipped and the next one tries again.
                if (!await _ioLock.WaitAsync(0)) return;
                try
                {
                    // Runs the blocking Modbus reads on a worker thread; the await resumes on the
                    // UI thread, so the later control updates are safe.
                    var live = await Task.Run(() => ReadLiveSnapshot());
                    if (!live.Ok)
                    {
                        RecordNoResponse(live.ErrorText);
                        return;
                    }
                    var streak = System.Threading.Volatile.Read(ref _noRespStreak);
                    // After any failure, the product name is re-read and checked before data is
                    // applied. A different or reconnected device then shows a mismatch instead of
                    // its live values.
                    if (_linkDown || streak > 0)
                    {
                        var product = await ReadProductStringAsync();
                        if (product == null)
                        {
                            RecordNoResponse("Verify Product (HR2000..2007)");
                            return;
                        }
                        tbProduct.Text = product;
                        if (!IsExpectedProductName(product))
                        {
                            HandleProductMismatch(product);
                            return;
                        }
                        ResetNoResponse("Reconnected. Live polling resumed.");
                    }
                    else
                    {
                        // On the normal path, ResetNoResponse only changes status when recovering;
                        // SetConnState(true) keeps the label green either way.
                        ResetNoResponse();
                        SetConnState(true);
                    }
                    ApplyLiveSnapshot(live);
                }
                finally { _ioLock.Release(); }
            }
            finally
            {
                // The in-flight flag is cleared in the outer finally, so it is released even on
                // the early returns that happen before the lock is taken.
                System.Threading.Interlocked.Exchange(ref _pollInFlight, 0);
            }
        }

        /// <summary>
        /// Full refresh in a fixed order: comm block, then identity, then CFS, power-up and types,
        /// then one live snapshot. The nested reads pass noLock because this method already holds
        /// _ioLock.
        /// </summary>
        private async Task ReadAllAsync()
        {
            await _ioLock.WaitAsync();
            try
            {
                SetBusy(true, "Reading COMM + Identity + System ...");
                // The timeouts are re-applied before reading, because earlier work may have raised
                // _timeoutMs.
                ApplyPortTimeouts();

                var comm = await Task.Run(() => ModbusRtu.ReadHolding(_port, (byte)_slaveId, HR_STATION_ID, 6, _timeoutMs));
                if (comm == null)
                {
                    RecordNoResponse("Read HR299..304");
                    SetBusy(false, "Read HR299..304 failed.");
                    return;
                }
                ResetNoResponse();
                SetConnState(true);

                ushort stationId = comm[0];
                ushort baudIndex = comm[2];
                ushort parity = comm[3];
                ushort stop01 = comm[4];
                ushort normalToMs = comm[5];

                // A station ID outside 1..255 leaves the current ID unchanged.
                _slaveId = (stationId >= 1 && stationId <= 255) ? stationId : _slaveId;
                // A baud index of 10 or more is treated as unknown, and the index of the current
                // baud is used instead. If that lookup also fails (-1), _baud stays unchanged. For
                // example, baudIndex 3 gives 9600.
                int bidx = baudIndex >= BAUD_TABLE.Length ? Array.IndexOf(BAUD_TABLE, _baud) : baudIndex;
                _baud = (bidx >= 0 && bidx < BAUD_TABLE.Length) ? BAUD_TABLE[bidx] : _baud;
                _parity = parity == 1 ? Parity.Odd : (parity == 2 ? Parity.Even : Parity.None);
                _stopBits = stop01 == 1 ? StopBits.Two : StopBits.One;
                // The timeout is the largest of the current value, the device's HR304 value and
                // the baud recommendation. For example, current 900, device 1500 and 9600 baud
                // give 1500.
                _timeoutMs = Math.Max(Math.Max(_timeoutMs, normalToMs), RecommendTimeoutMs(_baud));
                ApplyPortTimeouts();

                nudIdDec.Value = _slaveId;
                cbBaud.SelectedItem = _baud;
                cbParity.SelectedIndex = _parity == Parity.Odd ? 1 : (_parity == Parity.Even ? 2 : 0);
                cbStop.SelectedIndex = (_stopBits == StopBits.Two) ? 1 : 0;
                // UpdateStationHex is called explicitly because setting nudIdDec.Value to the same
                // number does not raise ValueChanged.
                UpdateStationHex();

                // Identity
                var prodRegs = await Task.Run(() => ModbusRtu.ReadHolding(_port, (byte)_slaveId, HR_PRODUCT_BASE, 8, _timeoutMs));
                var verRegs = await Task.Run(() => ModbusRtu.ReadHolding(_port, (byte)_slaveId, HR_VER_BASE, 4, _timeoutMs));
                var snRegs = await Task.Run(() => ModbusRtu.ReadHolding(_port, (byte)_slaveId, HR_SN_BASE, 12, _timeoutMs));
                if (prodRegs == null)
                {
                    RecordNoResponse("Read HR2000..2007 (Product)");
                    SetBusy(false, "Read Product failed.");
                    return;
                }

                var product = ModbusRtu.RegsToAscii(prodRegs, 16).Trim();
                tbProduct.Text = product;
                // On a product mismatch the settings and live reads are skipped entirely, so the
                // form never fills its editors from an unexpected device.
                if (!IsExpectedProductName(product))
                {
                    HandleProductMismatch(product);
                    SetBusy(false, $"Detected different product: {product} (expected {_productHint}).");
                    return;
                }
                if (verRegs != null)
                {
                    tbVersion.Text = ModbusRtu.RegsToAscii(verRegs, 8).Trim();
                    tbFirmware.Text = tbVersion.Text;
                }
                if (snRegs != null)
                {
                    tbSerial.Text = ModbusRtu.RegsToAscii(snRegs, 24).Trim();
                }

                // Settings
                await ReadCfsAsync(noLock: true);
                await ReadPwrAsync(noLock: true);
                await ReadTypesAsync(noLock: true);

                var live = await Task.Run(() => ReadLiveSnapshot());
                if (live.Ok) ApplyLiveSnapshot(live);

                // A failed settings read has marked the link down: "Read failed." and the label
                // as that read set it.
                SetBusy(false, _linkDown ? "Read failed." : "Read OK.");
                if (!_linkDown) SetConnState(true);
            }
            catch (Exception ex)
            {
                RecordNoResponse("ReadAll: " + ex.Message);
                SetBusy(false, "Read error.");
            }
            finally { _ioLock.Release(); }
        }

        /// <summary>
        /// Writes the new comm block to the old station address, waits for the device to switch,
        /// reopens the local port if the serial framing changed, saves with HR12, then verifies the
        /// comm block and the product at the new settings. If reopening fails, the local fields and
        /// controls are rolled back.
        /// </summary>
        private async Task ApplyCommAsync()
        {
            await _ioLock.WaitAsync();
            try
            {
                int oldId = _slaveId;
                int oldBaud = _baud;
                Parity oldParity = _parity;
                StopBits oldStop = _stopBits;

                SetBusy(true, "Writing HR299..304 (FC10) ...");

                int newId = (int)nudIdDec.Value;
                // Baud items are boxed ints; if nothing is selected the current baud is kept. An
                // unlisted baud is written as the index of 9600.
                int newBaud = (cbBaud.SelectedItem is int b) ? b : _baud;
                int bIdx = Array.IndexOf(BAUD_TABLE, newBaud);
                if (bIdx < 0) bIdx = Array.IndexOf(BAUD_TABLE, 9600);
                

                ushort newParityVal = (ushort)(cbParity.SelectedIndex == 1 ? 1 : (cbParity.SelectedIndex == 2 ? 2 : 0));
                ushort newStop01 = (ushort)(cbStop.SelectedIndex == 1 ? 1 : 0);

                // The timeout word is at least the recommendation for the new baud and is capped
                // at 60000 to fit a register. For example, 900 ms with a new baud of 1200 is
                // written as 4000.
                var regs299_304 = new ushort[]
                {
                    (ushort)newId,
                    0,
                    (ushort)bIdx,
                    newParityVal,
                    newStop01,
                    (ushort)Math.Min(60000, Math.Max(_timeoutMs, RecommendTimeoutMs(newBaud)))
                };

                // The write must use oldId, because the device still answers at its old address
                // until the new block takes effect.
                bool wrote = await Task.Run(() => ModbusRtu.WriteMultipleRegs(_port, (byte)oldId, HR_STATION_ID, regs299_304, _timeoutMs));
                if (!wrote)
                {
                    RecordNoResponse("Write HR299..304 (FC10)");
                    SetBusy(false, "Write HR299..304 failed.");
                    return;
                }
                ResetNoResponse();
                SetConnState(true);

                var newParity = newParityVal == 1 ? Parity.Odd : (newParityVal == 2 ? Parity.Even : Parity.None);
                var newStop = newStop01 == 1 ? StopBits.Two : StopBits.One;
                // Only baud, parity or stop bits require reopening the port; a station ID change
                // alone just changes the address used from here on.
                bool serialChanged = (newBaud != oldBaud) || (newParity != oldParity) || (newStop != oldStop);

                _slaveId = newId;
                _baud = newBaud;
                _parity = newParity;
                _stopBits = newStop;
                _timeoutMs = Math.Max(_timeoutMs, RecommendTimeoutMs(_baud));

                // Waits before touching the port, based on the old baud and the direction of
                // change. For example, going from 9600 up waits 380 ms, and going from 1200 to
                // 9600 waits 1600 ms.
                await Task.Delay(CalcSwitchSettleDelayMs(oldBaud, newBaud));

                bool portReopenOk;
                if (serialChanged)
                {
                    // Three reopen attempts with the new settings. If all fail, the port is
                    // reopened with the old settings and every local field and control is restored
                    // from the saved old values.
                    portReopenOk = await ReopenWithSettingsAsync(_baud, _parity, _stopBits, tries: 3);
                    if (!portReopenOk)
                    {
                        await ReopenWithSettingsAsync(oldBaud, oldParity, oldStop, tries: 2);
                        _slaveId = oldId;
                        _baud = oldBaud;
                        _parity = oldParity;
                        _stopBits = oldStop;
                        nudIdDec.Value = oldId;
                        cbBaud.SelectedItem = _baud;
                        cbParity.SelectedIndex = _parity == Parity.Odd ? 1 : (_parity == Parity.Even ? 2 : 0);
                        cbStop.SelectedIndex = (_stopBits == StopBits.Two) ? 1 : 0;
                        UpdateStationHex();
                        RecordNoResponse("Re-open with new settings failed");
                        SetBusy(false, "Re-open failed. Rolled back.");
                        return;
                    }
                }
                else
                {
                    ApplyPortTimeouts();
                    // Without a reopen, stale bytes in both buffers are dropped so the save
                    // request starts clean.
                    try { _port.DiscardInBuffer(); _port.DiscardOutBuffer(); } catch { }
                }

                await Task.Delay(CalcInterFrameDelayMs(_baud));

                // The save goes to the new station ID at the new settings, so it also confirms the
                // device answers at its new address.
                bool saved = await Task.Run(() => ModbusRtu.WriteSingleReg(_port, (byte)_slaveId, HR_SAVE_LEGACY, 0xA55A, _timeoutMs));
                if (!saved)
                {
                    RecordNoResponse("Save HR12 (0xA55A)");
                    SetBusy(false, "Save failed.");
                    return;
                }

                // Up to six re-reads of HR299..304, with delays of 200, 400, 600, 800, 1000 and
                // 1200 ms after each miss, plus each read's own timeout.
                var verify = await VerifyReadCommWithRetryAsync(6, 200);
                if (verify == null)
                {
                    RecordNoResponse("Verify HR299..304 after switch");
                    SetBusy(false, "Switched, but verify failed.");
                    return;
                }

                var productAfter = await ReadProductStringAsync();
                // A null product (no reply) is reported the same way as a different product here;
                // the status shows "Unknown".
                if (productAfter == null || !IsExpectedProductName(productAfter))
                {
                    HandleProductMismatch(productAfter);
                    SetBusy(false, "Switched, but product verify failed.");
                    return;
                }
                tbProduct.Text = productAfter;

                nudIdDec.Value = _slaveId;
                cbBaud.SelectedItem = _baud;
                cbParity.SelectedIndex = _parity == Parity.Odd ? 1 : (_parity == Parity.Even ? 2 : 0);
                cbStop.SelectedIndex = (_stopBits == StopBits.Two) ? 1 : 0;
                UpdateStationHex();

                ResetNoResponse();
                SetConnState(true);
                SetBusy(false, "Update OK.");
            }
            catch (Exception ex)
            {
                RecordNoResponse("ApplyComm: " + ex.Message);
                SetBusy(false, "Update error.");
            }
            finally { _ioLock.Release(); }
        }

        /// <summary>
        /// Returns the first successful read of HR299..304 at the current ID. Each miss is recorded
        /// in the streak, and the wait grows by 200 ms per attempt.
        /// </summary>
        private async Task<ushort[]> VerifyReadCommWithRetryAsync(int maxTries, int baseDelayMs)
        {
            for (int i = 0; i < maxTries; i++)
            {
                var regs = await Task.Run(() => ModbusRtu.ReadHolding(_port, (byte)_slaveId, HR_STATION_ID, 6, _timeoutMs));
                if (regs != null)
                {
                    ResetNoResponse();
                    SetConnState(true);
                    return regs;
                }

                RecordNoResponse("Verify HR299..304");
                await Task.Delay(baseDelayMs + i * 200);
            }
            return null;
        }

        /// <summary>
        /// Pause before the HR12 save, shorter at higher baud: 1200 or less waits 200 ms, 2400
        /// waits 120, 4800 waits 60, and anything faster waits 15.
        /// </summary>
        private static int CalcInterFrameDelayMs(int currentBaud)
        {
            if (currentBaud <= 1200) return 200;
            if (currentBaud <= 2400) return 120;
            if (currentBaud <= 4800) return 60;
            return 15;
        }

        /// <summary>
        /// The delay depends only on the old baud, and is longer when the new baud is higher. Any
        /// old baud above 4800 gets a flat 380 ms.
        /// </summary>
        private static int CalcSwitchSettleDelayMs(int oldBaud, int newBaud)
        {
            bool increasingBaud = newBaud > oldBaud;

            // 低速舊端一定要等更久
            if (oldBaud <= 1200)
                return increasingBaud ? 1600 : 900;

            if (oldBaud <= 2400)
                return increasingBaud ? 1200 : 750;

            if (oldBaud <= 4800)
                return increasingBaud ? 800 : 550;

            return 380;
        }

        /// <summary>
        /// Each attempt closes the port, waits 180, 300 or 420 ms, applies the framing and
        /// timeouts, opens, waits 120 ms and flushes both buffers. A successful open returns true
        /// without contacting the device; the device is checked later by the verify step.
        /// </summary>
        private async Task<bool> ReopenWithSettingsAsync(int baud, Parity parity, StopBits stopBits, int tries = 3)
        {
            for (int t = 0; t < tries; t++)
            {
                try
                {
                    try { if (_port.IsOpen) _port.Close(); } catch { }
                    await Task.Delay(180 + t * 120);
                    // A window closed meanwhile keeps its port closed.
                    if (_closing) return false;

                    _port.BaudRate = baud;
                    _port.Parity = parity;
                    _port.StopBits = stopBits;
                    // The timeout is raised for the new baud before opening, so the first exchange
                    // at a slow rate gets enough time.
                    _timeoutMs = Math.Max(_timeoutMs, RecommendTimeoutMs(baud));
                    ApplyPortTimeouts();
                    _port.Open();

                    await Task.Delay(120);
                    try { _port.DiscardInBuffer(); } catch { }
                    try { _port.DiscardOutBuffer(); } catch { }

                    return true;
                }
                catch { await Task.Delay(250 + t * 200); }
            }
            return false;
        }

        /// <summary>
        /// With noLock the caller already holds _ioLock and controls busy state, so this method
        /// neither takes the lock nor changes busy or status. All four reads must succeed before
        /// any control is touched.
        /// </summary>
        private async Task ReadCfsAsync(bool noLock = false)
        {
            if (!noLock) await _ioLock.WaitAsync();
            try
            {
                if (!noLock) SetBusy(true, "Reading CFS ...");

                var enReg = await Task.Run(() => ModbusRtu.ReadHolding(_port, (byte)_slaveId, HR_CFS_ENABLE, 1, _timeoutMs));
                var aoReg = await Task.Run(() => ModbusRtu.ReadHolding(_port, (byte)_slaveId, HR_AO0_CFS, 2, _timeoutMs));
                var toReg = await Task.Run(() => ModbusRtu.ReadHolding(_port, (byte)_slaveId, HR_CFS_TIMEOUT_MS, 1, _timeoutMs));
                var doBits = await Task.Run(() => ModbusRtu.ReadCoils(_port, (byte)_slaveId, COIL_CFS_DO0, DO_COUNT, _timeoutMs));

                if (enReg == null || aoReg == null || toReg == null || doBits == null)
                {
                    RecordNoResponse("Read CFS");
                    if (!noLock) SetBusy(false, "Read CFS failed.");
                    return;
                }

                cbCfsEnable.Checked = enReg[0] != 0;
                tbCfsAo0.Text = aoReg[0].ToString();
                tbCfsAo1.Text = aoReg[1].ToString();
                nudCfsTimeoutMs.Value = Math.Min(nudCfsTimeoutMs.Maximum, Math.Max(nudCfsTimeoutMs.Minimum, toReg[0]));

                // The CFS mask buttons take their state from coils 48..49, and tbCommSafety
                // mirrors the enable flag.
                for (int i = 0; i < DO_COUNT; i++) SetButtonState(btnCfsDo[i], doBits[i]);
                tbCommSafety.Text = cbCfsEnable.Checked ? "Enabled" : "Disabled";

                // Only a link that is up is confirmed here; a down one (no answer or a different
                // product) is left to the poll, which re-checks the product first.
                if (!_linkDown)
                {
                    ResetNoResponse();
                    SetConnState(true);
                }
                if (!noLock) SetBusy(false, "CFS restored.");
            }
            catch (Exception ex)
            {
                RecordNoResponse("Read CFS: " + ex.Message);
                if (!noLock) SetBusy(false, "Read CFS error.");
            }
            finally { if (!noLock) _ioLock.Release(); }
        }

        /// <summary>
        /// Parses both AO values first; an out-of-range value throws before any frame is sent and
        /// is reported through the catch. Then it writes enable, AO0, AO1, timeout, each mask coil,
        /// and finally the HR12 save.
        /// </summary>
        private async Task WriteCfsAsync()
        {
            await _ioLock.WaitAsync();
            try
            {
                SetBusy(true, "Writing CFS + Save(HR12) ...");

                ushort en = (ushort)(cbCfsEnable.Checked ? 1 : 0);
                ushort ao0 = ParseU16Text(tbCfsAo0.Text, 0, 4000, "CFS AO0");
                ushort ao1 = ParseU16Text(tbCfsAo1.Text, 0, 4000, "CFS AO1");
                ushort timeout = (ushort)nudCfsTimeoutMs.Value;

                // The && chain stops at the first failed write, so later registers are not sent
                // after a failure.
                bool ok =
                    await Task.Run(() => ModbusRtu.WriteSingleReg(_port, (byte)_slaveId, HR_CFS_ENABLE, en, _timeoutMs)) &&
                    await Task.Run(() => ModbusRtu.WriteSingleReg(_port, (byte)_slaveId, HR_AO0_CFS, ao0, _timeoutMs)) &&
                    await Task.Run(() => ModbusRtu.WriteSingleReg(_port, (byte)_slaveId, HR_AO1_CFS, ao1, _timeoutMs)) &&
                    await Task.Run(() => ModbusRtu.WriteSingleReg(_port, (byte)_slaveId, HR_CFS_TIMEOUT_MS, timeout, _timeoutMs));
                if (!ok)
                {
                    RecordNoResponse("Write CFS regs");
                    SetBusy(false, "Write CFS failed.");
                    return;
                }

                for (int i = 0; i < DO_COUNT; i++)
                {
                    // Each mask bit comes from the button's Tag; a button never toggled has a null
                    // Tag and is written as off.
                    bool bitOn = btnCfsDo[i].Tag is bool v && v;
                    bool oneOk = await Task.Run(() => ModbusRtu.WriteSingleCoil(_port, (byte)_slaveId, (ushort)(COIL_CFS_DO0 + i), bitOn, _timeoutMs));
                    if (!oneOk)
                    {
                        RecordNoResponse($"Write CFS coil {COIL_CFS_DO0 + i}");
                        SetBusy(false, "Write CFS failed.");
                        return;
                    }
                }

                await Task.Delay(CalcInterFrameDelayMs(_baud));
                bool saved = await Task.Run(() => ModbusRtu.WriteSingleReg(_port, (byte)_slaveId, HR_SAVE_LEGACY, 0xA55A, _timeoutMs));
                if (!saved)
                {
                    RecordNoResponse("Save HR12 after CFS");
                    SetBusy(false, "Save failed.");
                    return;
                }

                tbCommSafety.Text = cbCfsEnable.Checked ? "Enabled" : "Disabled";
                ResetNoResponse();
                SetConnState(true);
                SetBusy(false, "CFS Update OK.");
            }
            catch (Exception ex)
            {
                RecordNoResponse("Write CFS: " + ex.Message);
                SetBusy(false, "Write CFS error.");
            }
            finally { _ioLock.Release(); }
        }

        /// <summary>
        /// Reads the power-up AO pair and the coils at 32..33. The noLock behavior matches
        /// ReadCfsAsync: lock and busy state are left to the caller.
        /// </summary>
        private async Task ReadPwrAsync(bool noLock = false)
        {
            if (!noLock) await _ioLock.WaitAsync();
            try
            {
                if (!noLock) SetBusy(true, "Reading Power-up ...");
                var aoReg = await Task.Run(() => ModbusRtu.ReadHolding(_port, (byte)_slaveId, HR_AO0_PWRUP, 2, _timeoutMs));
                var doBits = await Task.Run(() => ModbusRtu.ReadCoils(_port, (byte)_slaveId, COIL_PWRUP_DO0, DO_COUNT, _timeoutMs));

                if (aoReg == null || doBits == null)
                {
                    RecordNoResponse("Read Power-up");
                    if (!noLock) SetBusy(false, "Read Power-up failed.");
                    return;
                }

                tbPwrAo0.Text = aoReg[0].ToString();
                tbPwrAo1.Text = aoReg[1].ToString();
                for (int i = 0; i < DO_COUNT; i++) SetButtonState(btnPwrDo[i], doBits[i]);

                // As in ReadCfsAsync, a down link is left to the poll.
                if (!_linkDown)
                {
                    ResetNoResponse();
                    SetConnState(true);
                }
                if (!noLock) SetBusy(false, "Power-up restored.");
            }
            catch (Exception ex)
            {
                RecordNoResponse("Read Power-up: " + ex.Message);
                if (!noLock) SetBusy(false, "Read Power-up error.");
            }
            finally { if (!noLock) _ioLock.Release(); }
        }

        /// <summary>
        /// Same sequence as WriteCfsAsync without the enable and timeout registers: AO0, AO1, each
        /// mask coil, then the HR12 save.
        /// </summary>
        private async Task WritePwrAsync()
        {
            await _ioLock.WaitAsync();
            try
            {
                SetBusy(true, "Writing Power-up + Save(HR12) ...");

                ushort ao0 = ParseU16Text(tbPwrAo0.Text, 0, 4000, "Power-up AO0");
                ushort ao1 = ParseU16Text(tbPwrAo1.Text, 0, 4000, "Power-up AO1");

                bool ok =
                    await Task.Run(() => ModbusRtu.WriteSingleReg(_port, (byte)_slaveId, HR_AO0_PWRUP, ao0, _timeoutMs)) &&
                    await Task.Run(() => ModbusRtu.WriteSingleReg(_port, (byte)_slaveId, HR_AO1_PWRUP, ao1, _timeoutMs));
                if (!ok)
                {
                    RecordNoResponse("Write Power-up AO regs");
                    SetBusy(false, "Write Power-up failed.");
                    return;
                }

                for (int i = 0; i < DO_COUNT; i++)
                {
                    bool bitOn = btnPwrDo[i].Tag is bool v && v;
                    bool oneOk = await Task.Run(() => ModbusRtu.WriteSingleCoil(_port, (byte)_slaveId, (ushort)(COIL_PWRUP_DO0 + i), bitOn, _timeoutMs));
                    if (!oneOk)
                    {
                        RecordNoResponse($"Write Power-up coil {COIL_PWRUP_DO0 + i}");
                        SetBusy(false, "Write Power-up failed.");
                        return;
                    }
                }

                await Task.Delay(CalcInterFrameDelayMs(_baud));
                bool saved = await Task.Run(() => ModbusRtu.WriteSingleReg(_port, (byte)_slaveId, HR_SAVE_LEGACY, 0xA55A, _timeoutMs));
                if (!saved)
                {
                    RecordNoResponse("Save HR12 after Power-up");
                    SetBusy(false, "Save failed.");
                    return;
                }

                ResetNoResponse();
                SetConnState(true);
                SetBusy(false, "Power-up Update OK.");
            }
            catch (Exception ex)
            {
                RecordNoResponse("Write Power-up: " + ex.Message);
                SetBusy(false, "Write Power-up error.");
            }
            finally { _ioLock.Release(); }
        }

        /// <summary>
        /// Reads the four input codes and two AO codes. Each value is clamped into its combo's
        /// index range before being selected, so an unknown code shows as the nearest valid entry.
        /// </summary>
        private async Task ReadTypesAsync(bool noLock = false)
        {
            if (!noLock) await _ioLock.WaitAsync();
            try
            {
                if (!noLock) SetBusy(true, "Reading type codes ...");

                var aiRtd = await Task.Run(() => ModbusRtu.ReadHolding(_port, (byte)_slaveId, HR_AI0_TYPE, 4, _timeoutMs));
                var ao = await Task.Run(() => ModbusRtu.ReadHolding(_port, (byte)_slaveId, HR_AO0_TYPE, 2, _timeoutMs));

                if (aiRtd == null || ao == null)
                {
                    RecordNoResponse("Read type codes");
                    if (!noLock) SetBusy(false, "Read type codes failed.");
                    return;
                }

                cbAi0Type.SelectedIndex = ClampIndex(aiRtd[0], cbAi0Type.Items.Count);
                cbAi1Type.SelectedIndex = ClampIndex(aiRtd[1], cbAi1Type.Items.Count);
                cbRtd2Type.SelectedIndex = ClampIndex(aiRtd[2], cbRtd2Type.Items.Count);
                cbRtd3Type.SelectedIndex = ClampIndex(aiRtd[3], cbRtd3Type.Items.Count);
                cbAo0Type.SelectedIndex = ClampIndex(ao[0], cbAo0Type.Items.Count);
                cbAo1Type.SelectedIndex = ClampIndex(ao[1], cbAo1Type.Items.Count);

                // As in ReadCfsAsync, a down link is left to the poll.
                if (!_linkDown)
                {
                    ResetNoResponse();
                    SetConnState(true);
                }
                if (!noLock) SetBusy(false, "Type codes restored.");
            }
            catch (Exception ex)
            {
                RecordNoResponse("Read type codes: " + ex.Message);
                if (!noLock) SetBusy(false, "Read type codes error.");
            }
            finally { if (!noLock) _ioLock.Release(); }
        }

        /// <summary>
        /// Combo indexes are read before the lock is taken, and -1 (no selection) becomes code 0.
        /// SetBusy runs before waiting for the lock, and the locked flag makes sure the finally
        /// only releases a lock this call actually acquired.
        /// </summary>
        private async Task WriteTypesAsync()
        {
            ushort ai0Type = (ushort)Math.Max(0, cbAi0Type.SelectedIndex);
            ushort ai1Type = (ushort)Math.Max(0, cbAi1Type.SelectedIndex);
            ushort rtd2Type = (ushort)Math.Max(0, cbRtd2Type.SelectedIndex);
            ushort rtd3Type = (ushort)Math.Max(0, cbRtd3Type.SelectedIndex);
            ushort ao0Type = (ushort)Math.Max(0, cbAo0Type.SelectedIndex);
            ushort ao1Type = (ushort)Math.Max(0, cbAo1Type.SelectedIndex);

            bool locked = false;
            try
            {
                SetBusy(true, "Writing type codes + Save(HR12) ...");
                await _ioLock.WaitAsync();
                locked = true;

                bool ok =
                    await Task.Run(() => ModbusRtu.WriteSingleReg(_port, (byte)_slaveId, HR_AI0_TYPE, ai0Type, _timeoutMs)) &&
                    await Task.Run(() => ModbusRtu.WriteSingleReg(_port, (byte)_slaveId, HR_AI1_TYPE, ai1Type, _timeoutMs)) &&
                    await Task.Run(() => ModbusRtu.WriteSingleReg(_port, (byte)_slaveId, HR_RTD2_TYPE, rtd2Type, _timeoutMs)) &&
                    await Task.Run(() => ModbusRtu.WriteSingleReg(_port, (byte)_slaveId, HR_RTD3_TYPE, rtd3Type, _timeoutMs)) &&
                    await Task.Run(() => ModbusRtu.WriteSingleReg(_port, (byte)_slaveId, HR_AO0_TYPE, ao0Type, _timeoutMs)) &&
                    await Task.Run(() => ModbusRtu.WriteSingleReg(_port, (byte)_slaveId, HR_AO1_TYPE, ao1Type, _timeoutMs));

                if (!ok)
                {
                    RecordNoResponse("Write type codes");
                    SetBusy(false, "Write type codes failed.");
                    return;
                }

                await Task.Delay(CalcInterFrameDelayMs(_baud));
                bool saved = await Task.Run(() => ModbusRtu.WriteSingleReg(_port, (byte)_slaveId, HR_SAVE_LEGACY, 0xA55A, _timeoutMs));
                if (!saved)
                {
                    RecordNoResponse("Save HR12 after type codes");
                    SetBusy(false, "Save failed.");
                    return;
                }

                ResetNoResponse();
                SetConnState(true);
                SetBusy(false, "Type codes Update OK.");
            }
            catch (Exception ex)
            {
                RecordNoResponse("Write type codes: " + ex.Message);
                SetBusy(false, "Write type codes error.");
            }
            finally
            {
                if (locked) _ioLock.Release();
            }
        }

        /// <summary>
        /// Writes one live DO coil at 16 + bit. On success the local bit image is updated at once,
        /// so the button color changes before the next poll confirms it.
        /// </summary>
        private async Task WriteDoImmediateAsync(int bit, bool on)
        {
            await _ioLock.WaitAsync();
            try
            {
                SetBusy(true, $"Writing DO{bit}={(on ? 1 : 0)} ...");
                bool ok = await Task.Run(() => ModbusRtu.WriteSingleCoil(_port, (byte)_slaveId, (ushort)(COIL_DO0 + bit), on, _timeoutMs));
                if (!ok)
                {
                    RecordNoResponse($"Write DO{bit}");
                    SetBusy(false, "Write DO failed.");
                    return;
                }

                // For example, with _doState2 at 0x01, turning bit 1 on gives 0x03, and turning
                // bit 0 off gives 0x00.
                if (on) _doState2 |= (ushort)(1 << bit);
                else _doState2 &= (ushort)~(1 << bit);
                UpdateLiveDigitalUi();

                ResetNoResponse();
                SetConnState(true);
                SetBusy(false, "DO updated.");
            }
            catch (Exception ex)
            {
                RecordNoResponse($"Write DO{bit}: {ex.Message}");
                SetBusy(false, "Write DO error.");
            }
            finally { _ioLock.Release(); }
        }

        /// <summary>
        /// Parses the textbox into 0..4000 before anything else; bad input only updates the status
        /// line. The 1500 ms poll hold covers the gap until the write starts.
        /// </summary>
        private async Task BeginAoWriteAsync(int ch)
        {
            TextBox tb = (ch == 0) ? tbAo0Now : tbAo1Now;
            ushort raw;
            try
            {
                raw = ParseU16Text(tb.Text, 0, 4000, ch == 0 ? "AO0" : "AO1");
            }
            catch (Exception ex)
            {
                SetStatus(ex.Message);
                return;
            }
            HoldAoPollTextRefresh(1500);
            await SafeRunAsync(() => WriteAoImmediateAsync(ch, raw), $"Write AO{ch}");
        }

        /// <summary>
        /// Records the requested value as pending, writes the AO register, then reads HR16..17 up
        /// to five times. Waits are 120, 240, 360, 480 and 600 ms, 1800 ms in total, until the
        /// written channel reads back the requested value.
        /// </summary>
        private async Task WriteAoImmediateAsync(int ch, ushort raw)
        {
            bool locked = false;
            try
            {
                SetBusy(true, $"Writing AO{ch}={raw} ...");
                HoldAoPollTextRefresh(2500);

                // Keep the user's typed value during the response/verify window.
                _aoPendingTarget[ch] = raw;
                _aoPendingValid[ch] = true;

                await _ioLock.WaitAsync();
                locked = true;

                ushort reg = (ch == 0) ? HR_AO0_RAW : HR_AO1_RAW;
                bool ok = await Task.Run(() => ModbusRtu.WriteSingleReg(_port, (byte)_slaveId, reg, raw, _timeoutMs));
                if (!ok)
                {
                    _aoPendingValid[ch] = false;
                    RecordNoResponse($"Write AO{ch}");
                    SetBusy(false, "Write AO failed.");
                    return;
                }

                // True write-then-read-back. Do not confirm only the written channel.
                _aoRaw[ch] = raw;
                SetAoTextFromCode(ch, raw, clearDirty: true);
                ResetNoResponse();
                SetConnState(true);

                ushort[] cur = null;
                bool matched = false;

                for (int attempt = 0; attempt < 5; attempt++)
                {
                    await Task.Delay(120 + attempt * 120);
                    cur = await Task.Run(() => ModbusRtu.ReadHolding(_port, (byte)_slaveId, HR_AO0_RAW, 2, _timeoutMs));

                    if (cur != null && cur.Length >= 2)
                    {
                        // The other channel is refreshed from the same read-back, unless the user
                        // is focused on it or it is inside its edit protection window.
                        int other = (ch == 0) ? 1 : 0;
                        _aoRaw[other] = cur[other];
                        TextBox otherTb = (other == 0) ? tbAo0Now : tbAo1Now;
                        if (!otherTb.Focused && !IsAoEditProtected(other))
                            SetAoTextFromCode(other, _aoRaw[other], clearDirty: false);

                        if (cur[ch] == raw)
                        {
                            matched = true;
                            _aoRaw[ch] = raw;
                            SetAoTextFromCode(ch, raw, clearDirty: true);
                            break;
                        }
                    }
                }

                // With no matching read-back, the pending flag stays set. ApplyLiveSnapshot then
                // ignores other values on this channel until the device reports the requested one.
                if (matched)
                {
                    _aoPendingValid[ch] = false;
                    HoldAoPollTextRefresh(1500);
                    SetBusy(false, "AO updated.");
                }
                else
                {
                    // Keep the set value visible. The live poll may be briefly delayed by
                    // the write-read-back window, but must not overwrite the user's value.
                    HoldAoPollTextRefresh(2500);
                    SetBusy(false, $"AO write echoed. Verify pending: requested {raw}.");
                }
            }
            catch (Exception ex)
            {
                _aoPendingValid[ch] = false;
                RecordNoResponse($"Write AO{ch}: {ex.Message}");
                SetBusy(false, "Write AO error.");
            }
            finally
            {
                if (locked) _ioLock.Release();
            }
        }

        /// <summary>
        /// Milliseconds from UTC ticks; used only to compare against the edit protection deadlines.
        /// </summary>
        private static long NowMs() => DateTime.UtcNow.Ticks / TimeSpan.TicksPerMillisecond;

        /// <summary>
        /// Called by TextChanged. Programmatic updates and out-of-range channels are ignored.
        /// Otherwise the channel is flagged dirty for AO_EDIT_PROTECT_MS from now.
        /// </summary>
        private void MarkAoUserEditing(int ch)
        {
            // Sync restores set _aoTextProgrammatic. This intentionally does
            // not guard polling, because polling status is still required.
            if (_aoTextProgrammatic || _closing)
                return;

            if (ch < 0 || ch >= 2)
                return;

            _aoUserDirty[ch] = true;
            _aoEditProtectUntilMs[ch] = NowMs() + AO_EDIT_PROTECT_MS;
        }

        /// <summary>
        /// True only while the channel is dirty and the 30-second window has not expired; after
        /// that, polling may overwrite the typed text again.
        /// </summary>
        private bool IsAoEditProtected(int ch)
        {
            if (ch < 0 || ch >= 2)
                return false;

            return _aoUserDirty[ch] && NowMs() < _aoEditProtectUntilMs[ch];
        }

        /// <summary>
        /// Sets the flag around the Text assignment, so the TextChanged this causes does not mark
        /// the box as user-edited. clearDirty also ends any protection window.
        /// </summary>
        private void SetAoTextFromCode(int ch, ushort value, bool clearDirty)
        {
            TextBox tb = (ch == 0) ? tbAo0Now : tbAo1Now;

            _aoTextProgrammatic = true;
            try
            {
                tb.Text = value.ToString();
            }
            finally
            {
                _aoTextProgrammatic = false;
            }

            if (clearDirty)
            {
                _aoUserDirty[ch] = false;
                _aoEditProtectUntilMs[ch] = 0;
            }
        }

        /// <summary>
        /// Sets a shared deadline that blocks polling from rewriting either AO textbox. Each call
        /// replaces the previous deadline, even with a shorter one.
        /// </summary>
        private void HoldAoPollTextRefresh(int milliseconds)
        {
            var until = DateTime.UtcNow.AddMilliseconds(milliseconds).Ticks;
            System.Threading.Interlocked.Exchange(ref _aoPollHoldUntilTicks, until);
        }

        /// <summary>
        /// Clamps a register value into 0..count-1; for example, 7 with two items gives 1.
        /// </summary>
        private int ClampIndex(int value, int count) => Math.Max(0, Math.Min(count - 1, value));

        /// <summary>
        /// Result of one live read. Arrays default to empty, so the length checks in
        /// ApplyLiveSnapshot and UpdateAnalogGrid skip any data that was not read.
        /// </summary>
        private sealed class LiveSnapshot
        {
            public bool Ok;
            public static LiveSnapshot Fail(string error) => new LiveSnapshot { Ok = false, ErrorText = error };
            public string ErrorText = "";
            public ushort[] Ao = Array.Empty<ushort>();
            public ushort[] Scaled = Array.Empty<ushort>();
            public ushort[] Ints = Array.Empty<ushort>();
            public ushort[] X10 = Array.Empty<ushort>();
            public ushort[] Pct = Array.Empty<ushort>();
            public ushort[] FloatRegs = Array.Empty<ushort>();
            public bool[] Coils0 = Array.Empty<bool>();
            public bool[] Burnout = Array.Empty<bool>();
        }

        /// <summary>
        /// Runs on a worker thread and performs eight exchanges in a fixed order. It stops at the
        /// first one that fails and returns a failure naming the register range involved.
        /// </summary>
        private LiveSnapshot ReadLiveSnapshot()
        {
            var aoRegs = ModbusRtu.ReadHolding(_port, (byte)_slaveId, HR_AO0_RAW, 2, _timeoutMs);
            if (aoRegs == null) return LiveSnapshot.Fail("Read AO HR16..17");

            var sc = ModbusRtu.ReadHolding(_port, (byte)_slaveId, HR_AI0_SCALED, 4, _timeoutMs);
            if (sc == null) return LiveSnapshot.Fail("Read scaled HR0..3");

            var iv = ModbusRtu.ReadHolding(_port, (byte)_slaveId, HR_AI0_MA_INT, 4, _timeoutMs);
            if (iv == null) return LiveSnapshot.Fail("Read integer HR96..99");

            var xv = ModbusRtu.ReadHolding(_port, (byte)_slaveId, HR_AI0_MA_X10, 4, _timeoutMs);
            if (xv == null) return LiveSnapshot.Fail("Read x10 HR128..131");

            var pv = ModbusRtu.ReadHolding(_port, (byte)_slaveId, HR_CH0_PCT, 4, _timeoutMs);
            if (pv == null) return LiveSnapshot.Fail("Read percent HR160..163");

            var fv = ModbusRtu.ReadHolding(_port, (byte)_slaveId, HR_FLOAT_BASE, 8, _timeoutMs);
            if (fv == null) return LiveSnapshot.Fail("Read float HR608..615");

            // Eighteen coils from 0 cover DI at 0..1 and live DO at 16..17 in one FC01 request of
            // three data bytes.
            var di = ModbusRtu.ReadCoils(_port, (byte)_slaveId, COIL_DI0, 18, _timeoutMs);
            if (di == null) return LiveSnapshot.Fail("Read DI/DO coils 0..17");

            var burn = ModbusRtu.ReadCoils(_port, (byte)_slaveId, COIL_BURNOUT0, BO_COUNT, _timeoutMs);
            if (burn == null) return LiveSnapshot.Fail("Read burn-out coils 64..67");

            return new LiveSnapshot
            {
                Ok = true,
                Ao = aoRegs,
                Scaled = sc,
                Ints = iv,
                X10 = xv,
                Pct = pv,
                FloatRegs = fv,
                Coils0 = di,
                Burnout = burn
            };
        }

        /// <summary>
        /// Applies a snapshot on the UI thread, marshaling with BeginInvoke when called from
        /// another thread. The AO boxes are updated only when they are not held, focused or
        /// edit-protected; the digital bits and grid are always refreshed.
        /// </summary>
        private void ApplyLiveSnapshot(LiveSnapshot live)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action(() => ApplyLiveSnapshot(live)));
                return;
            }

            if (!live.Ok) return;

            // A local/remote analog write in A-1112 is echoed by HR16/HR17.
            // When the returned raw value equals what this form just requested,
            // clear the pending verify state so later external changes can still
            // refresh the textbox without requiring another Set click.
            if (live.Ao.Length >= 2)
            {
                // One hold flag covers both channels for this snapshot; even while it is active,
                // _aoRaw is still tracked.
                bool aoHold = DateTime.UtcNow.Ticks < System.Threading.Interlocked.Read(ref _aoPollHoldUntilTicks);
                for (int ch = 0; ch < 2; ch++)
                {
                    ushort nowRaw = live.Ao[ch];
                    TextBox tb = (ch == 0) ? tbAo0Now : tbAo1Now;

                    // While a requested value is pending, only a matching read-back is accepted,
                    // which then clears the pending state. Other values are skipped entirely,
                    // including the _aoRaw update.
                    if (_aoPendingValid[ch])
                    {
                        if (nowRaw == _aoPendingTarget[ch])
                        {
                            _aoRaw[ch] = nowRaw;
                            _aoPendingValid[ch] = false;

                            if (!aoHold && !tb.Focused && !IsAoEditProtected(ch))
                                SetAoTextFromCode(ch, nowRaw, clearDirty: true);
                        }
                        continue;
                    }

                    _aoRaw[ch] = nowRaw;

                    if (!aoHold && !tb.Focused && !IsAoEditProtected(ch))
                        SetAoTextFromCode(ch, nowRaw, clearDirty: false);
                }
            }

            byte new_di = 0;
            ushort new_do = 0;
            // The bit images are rebuilt only from complete coil arrays. A short array leaves the
            // bits at 0, so the cells show off instead of stale state.
            if (live.Coils0.Length >= 18)
            {
                for (int i = 0; i < DI_COUNT; i++) if (live.Coils0[COIL_DI0 + i]) new_di |= (byte)(1 << i);
                for (int i = 0; i < DO_COUNT; i++) if (live.Coils0[COIL_DO0 + i]) new_do |= (ushort)(1 << i);
            }
            byte new_bo = 0;
            if (live.Burnout.Length >= BO_COUNT)
            {
                for (int i = 0; i < BO_COUNT; i++) if (live.Burnout[i]) new_bo |= (byte)(1 << i);
            }
            _diState2 = new_di;
            _doState2 = new_do;
            _boState4 = new_bo;
            UpdateLiveDigitalUi();
            UpdateAnalogGrid(live.Scaled, live.Ints, live.X10, live.Pct, live.FloatRegs);
        }

        /// <summary>
        /// Repaints all status cells from the three bit images and writes masked hex text. For
        /// example, DO bits 0 and 1 both on show "0x03", and only burn-out channel 2 on shows
        /// "0x04".
        /// </summary>
        private void UpdateLiveDigitalUi()
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action(UpdateLiveDigitalUi));
                return;
            }

            for (int i = 0; i < DO_COUNT; i++)
            {
                btnDoNow[i].Text = $"DO{i}";
                SetButtonVisual(btnDoNow[i], (_doState2 & (1 << i)) != 0);
            }
            for (int i = 0; i < DI_COUNT; i++)
                SetLabelVisual(lblDiNow[i], (_diState2 & (1 << i)) != 0);
            for (int i = 0; i < BO_COUNT; i++)
                SetLabelVisual(lblBoNow[i], (_boState4 & (1 << i)) != 0);

            tbDoHex.Text = "0x" + (_doState2 & 0x03).ToString("X2");
            tbDiHex.Text = "0x" + (_diState2 & 0x03).ToString("X2");
            tbBoHex.Text = "0x" + (_boState4 & 0x0F).ToString("X2");
        }

        /// <summary>
        /// 0xFFFF on the RTD channels (2 and 3) is shown as "Invalid"; the current channels always
        /// show the raw unsigned value.
        /// </summary>
        private static string FormatScaled(int ch, ushort v)
        {
            if (ch >= 2 && v == 0xFFFF) return "Invalid";
            return v.ToString();
        }

        /// <summary>
        /// The register holds hundredths; for example, 5025 shows "50.25  %". The same 0xFFFF rule
        /// as FormatScaled applies to RTD channels.
        /// </summary>
        private static string FormatPct(int ch, ushort v)
        {
            if (ch >= 2 && v == 0xFFFF) return "Invalid";
            return (v / 100.0).ToString("0.00") + "  %";
        }

        /// <summary>
        /// Joins each register pair with the high word first and reinterprets the 32 bits as a
        /// float. For example, 0x41A0 and 0x0000 give 0x41A00000, which is 20.0. GetBytes and
        /// ToSingle use the same machine byte order, so the round trip keeps the bit pattern.
        /// </summary>
        private static float[] ParseFloatRegs(ushort[] regs)
        {
            if (regs.Length < 8) return Array.Empty<float>();
            float[] result = new float[4];
            for (int ch = 0; ch < 4; ch++)
            {
                var bytes = BitConverter.GetBytes(((uint)regs[ch * 2] << 16) | regs[ch * 2 + 1]);
                result[ch] = BitConverter.ToSingle(bytes, 0);
            }
            return result;
        }

        /// <summary>
        /// Reinterprets the register as two's complement without overflow checking; for example,
        /// 0xFFF6 becomes -10.
        /// </summary>
        private static short SignedWord(ushort v) => unchecked((short)v);

        private static string SignedWordText(ushort v) => SignedWord(v).ToString();

        /// <summary>
        /// Fills one grid row per channel. Current inputs get mA and RTD inputs get °C. For
        /// example, an x10 register of 0x00C8 shows "20.0  mA" on AI 0. A missing or short array
        /// leaves that cell empty.
        /// </summary>
        private void UpdateAnalogGrid(ushort[] scaled, ushort[] ints, ushort[] x10, ushort[] pct, ushort[] floatRegs)
        {
            var floats = ParseFloatRegs(floatRegs);

            for (int ch = 0; ch < CH_COUNT; ch++)
            {
                bool isMa = (ch < 2);
                string unit = isMa ? "mA" : "°C";
                dgvAnalog.Rows[ch].Cells[1].Value = scaled.Length > ch ? FormatScaled(ch, scaled[ch]) : "";
                dgvAnalog.Rows[ch].Cells[2].Value = ints.Length > ch ? (SignedWordText(ints[ch]) + "  " + unit) : "";
                dgvAnalog.Rows[ch].Cells[3].Value = x10.Length > ch ? ((SignedWord(x10[ch]) / 10.0).ToString("0.0") + "  " + unit) : "";
                dgvAnalog.Rows[ch].Cells[4].Value = pct.Length > ch ? FormatPct(ch, pct[ch]) : "";
                dgvAnalog.Rows[ch].Cells[5].Value = floats.Length > ch ? floats[ch].ToString(isMa ? "0.000 mA" : "0.000 °C") : "";
            }
        }

        /// <summary>
        /// Tag keeps the logical state that the mask writers read; the color and bold font only
        /// display it.
        /// </summary>
        private void SetButtonState(Button b, bool on)
        {
            b.Tag = on;
            SetButtonVisual(b, on);
        }

        /// <summary>
        /// Forces the flat style on each call so the background color is honored. A new Font is
        /// built only to switch between bold and regular.
        /// </summary>
        private void SetButtonVisual(Button b, bool on)
        {
            b.UseVisualStyleBackColor = false;
            b.FlatStyle = FlatStyle.Flat;
            b.FlatAppearance.BorderSize = 1;
            b.FlatAppearance.BorderColor = System.Drawing.SystemColors.ControlDark;
            b.BackColor = on ? Color.LightGreen : System.Drawing.SystemColors.Control;
            if (b.Font.Bold != on) b.Font = new Font(b.Font, on ? FontStyle.Bold : FontStyle.Regular);
        }

        private void SetLabelVisual(Label l, bool on)
        {
            l.BackColor = on ? Color.LightGreen : System.Drawing.SystemColors.Control;
            if (l.Font.Bold != on) l.Font = new Font(l.Font, on ? FontStyle.Bold : FontStyle.Regular);
        }

        private void UpdateStationHex()
        {
            int dec = (int)nudIdDec.Value;
            tbIdHex.Text = $"0x{dec:X2}";
            Text = $"Utility - {_productHint} ({_com})  ID={dec}";
        }

        /// <summary>
        /// _busy is set before any marshaling, so a concurrent poll sees it at once. The method
        /// then re-enters on the UI thread to stop or restart the timer, enable or disable every
        /// editable control, and post the status.
        /// </summary>
        private void SetBusy(bool busy, string status)
        {
            _busy = busy;
            if (InvokeRequired) { BeginInvoke(new Action(() => SetBusy(busy, status))); return; }

            // Polling pauses for the whole busy period and resumes on the matching SetBusy(false),
            // unless the form is closing.
            if (busy) pollTimer?.Stop();
            else if (!_closing) pollTimer?.Start();

            btnCommRestore.Enabled = !busy;
            btnCommUpdate.Enabled = !busy;
            btnBack.Enabled = !busy;

            nudIdDec.Enabled = !busy;
            cbBaud.Enabled = !busy;
            cbParity.Enabled = !busy;
            cbStop.Enabled = !busy;

            btnCfsRestore.Enabled = !busy;
            btnCfsUpdate.Enabled = !busy;
            cbCfsEnable.Enabled = !busy;
            nudCfsTimeoutMs.Enabled = !busy;
            tbCfsAo0.Enabled = !busy;
            tbCfsAo1.Enabled = !busy;
            foreach (var b in btnCfsDo) b.Enabled = !busy;

            btnPwrRestore.Enabled = !busy;
            btnPwrUpdate.Enabled = !busy;
            tbPwrAo0.Enabled = !busy;
            tbPwrAo1.Enabled = !busy;
            foreach (var b in btnPwrDo) b.Enabled = !busy;

            btnTypesRestore.Enabled = !busy;
            btnTypesUpdate.Enabled = !busy;
            cbAi0Type.Enabled = !busy;
            cbAi1Type.Enabled = !busy;
            cbAo0Type.Enabled = !busy;
            cbAo1Type.Enabled = !busy;
            cbRtd2Type.Enabled = !busy;
            cbRtd3Type.Enabled = !busy;

            foreach (var b in btnDoNow) b.Enabled = !busy;
            tbAo0Now.Enabled = !busy;
            tbAo1Now.Enabled = !busy;
            btnAo0Set.Enabled = !busy;
            btnAo1Set.Enabled = !busy;

            SetStatus(status);
        }

        /// <summary>
        /// Marshals to the UI thread with BeginInvoke, so callers on worker threads do not touch
        /// the label directly.
        /// </summary>
        private void SetStatus(string s)
        {
            if (InvokeRequired) { BeginInvoke(new Action(() => SetStatus(s))); return; }
            lblStatus.Text = s;
        }

        /// <summary>
        /// Only the label text and color change; the connection state itself is tracked by
        /// _linkDown and the streak.
        /// </summary>
        private void SetConnState(bool connected)
        {
            if (InvokeRequired) { BeginInvoke(new Action(() => SetConnState(connected))); return; }
            if (connected)
            {
                lblConn.Text = "Connected";
                lblConn.ForeColor = System.Drawing.Color.ForestGreen;
            }
            else
            {
                lblConn.Text = "Disconnected";
                lblConn.ForeColor = System.Drawing.Color.Firebrick;
            }
        }

        /// <summary>
        /// Trims and parses as int, then range-checks. Both failures throw an Exception whose
        /// message names the field. For example, " 25 " gives 25, while "4001" with max 4000
        /// throws.
        /// </summary>
        private static ushort ParseU16Text(string text, int min, int max, string name)
        {
            if (!int.TryParse((text ?? "").Trim(), out int v))
                throw new Exception(name + " 必须是数字。");
            if (v < min || v > max)
                throw new Exception($"{name} 范围必须是 {min}..{max}。");
            return (ushort)v;
        }

        /// <summary>
        /// Blocking Modbus RTU master routines over a SerialPort. Each one applies the timeout,
        /// drops unread input, sends one request with CRC, reads the exact reply length, and checks
        /// address, function code and CRC. Any error or mismatch becomes null or false instead of
        /// an exception.
        /// </summary>
        private static class ModbusRtu
        {
            /// <summary>
            /// FC03 read. qty 1..125 is the Modbus limit per request. The reply must carry exactly
            /// qty*2 data bytes; for example, qty 6 gives a 12-byte count and a 17-byte frame.
            /// </summary>
            public static ushort[] ReadHolding(SerialPort sp, byte slave, ushort start, ushort qty, int timeoutMs)
            {
                try
                {
                    if (qty < 1 || qty > 125) return null;
                    if (sp == null || !sp.IsOpen) return null;
                    sp.ReadTimeout = timeoutMs;
                    sp.WriteTimeout = timeoutMs;
                    // Stale bytes from an earlier late reply are dropped, so the header read
                    // starts at this reply.
                    try { sp.DiscardInBuffer(); } catch { }

                    var req = new byte[8];
                    req[0] = slave; req[1] = 0x03;
                    req[2] = (byte)(start >> 8); req[3] = (byte)(start & 0xFF);
                    req[4] = (byte)(qty >> 8); req[5] = (byte)(qty & 0xFF);
                    // The CRC goes on the wire low byte first, as Modbus RTU requires.
                    var c = Crc16(req, 0, 6);
                    req[6] = (byte)(c & 0xFF);
                    req[7] = (byte)(c >> 8);

                    sp.Write(req, 0, req.Length);

                    // Reads the header byte by byte. The byte count then decides how many payload
                    // and CRC bytes to read; an exception reply has only its CRC left.
                    int addr = sp.ReadByte();
                    int fc = sp.ReadByte();
                    int bc = sp.ReadByte();
                    if (addr < 0 || fc < 0 || bc < 0) return null;

                    int total = (fc & 0x80) != 0 ? 2 : bc + 2;
                    byte[] resp = new byte[3 + total];
                    resp[0] = (byte)addr; resp[1] = (byte)fc; resp[2] = (byte)bc;
                    if (!ReadExact(sp, resp, 3, total)) return null;

                    if (resp[0] != slave) return null;
                    // A function code with the high bit set is a Modbus exception reply and yields
                    // null.
                    if (resp[1] == (0x03 | 0x80)) return null;
                    if (resp[1] != 0x03) return null;
                    if (resp[2] != qty * 2) return null;

                    // The received CRC is little-endian and is checked over every byte before it.
                    ushort rc = (ushort)(resp[resp.Length - 2] | (resp[resp.Length - 1] << 8));
                    ushort cc = Crc16(resp, 0, resp.Length - 2);
                    if (rc != cc) return null;

                    var vals = new ushort[qty];
                    // Register values are big-endian on the wire, high byte first.
                    for (int i = 0; i < qty; i++)
                        vals[i] = (ushort)((resp[3 + i * 2] << 8) | resp[3 + i * 2 + 1]);

                    return vals;
                }
                catch { return null; }
            }

            /// <summary>
            /// FC01 read. Coils are packed eight per byte, lowest address in bit 0. For example,
            /// qty 18 needs (18+7)/8 = 3 data bytes, and coil 16 is bit 0 of the third byte.
            /// </summary>
            public static bool[] ReadCoils(SerialPort sp, byte slave, ushort start, ushort qty, int timeoutMs)
            {
                try
                {
                    if (qty < 1 || qty > 2000) return null;
                    if (sp == null || !sp.IsOpen) return null;
                    sp.ReadTimeout = timeoutMs;
                    sp.WriteTimeout = timeoutMs;
                    try { sp.DiscardInBuffer(); } catch { }

                    var req = new byte[8];
                    req[0] = slave;
                    req[1] = 0x01;
                    req[2] = (byte)(start >> 8);
                    req[3] = (byte)(start & 0xFF);
                    req[4] = (byte)(qty >> 8);
                    req[5] = (byte)(qty & 0xFF);
                    ushort c = Crc16(req, 0, 6);
                    req[6] = (byte)(c & 0xFF);
                    req[7] = (byte)(c >> 8);

                    sp.Write(req, 0, req.Length);

                    int addr = sp.ReadByte();
                    int fc = sp.ReadByte();
                    int bc = sp.ReadByte();
                    if (addr < 0 || fc < 0 || bc < 0) return null;

                    // An exception reply has only its CRC left.
                    int total = (fc & 0x80) != 0 ? 2 : bc + 2;
                    byte[] resp = new byte[3 + total];
                    resp[0] = (byte)addr;
                    resp[1] = (byte)fc;
                    resp[2] = (byte)bc;
                    if (!ReadExact(sp, resp, 3, total)) return null;

                    if (resp[0] != slave) return null;
                    if (resp[1] == (0x01 | 0x80)) return null;
                    if (resp[1] != 0x01) return null;

                    int expectedBc = (qty + 7) / 8;
                    if (resp[2] != expectedBc) return null;

                    // CRC 檢查
                    ushort rc = (ushort)(resp[resp.Length - 2] | (resp[resp.Length - 1] << 8));
                    ushort cc = Crc16(resp, 0, resp.Length - 2);
                    if (rc != cc) return null;

                    bool[] bits = new bool[qty];
                    for (int i = 0; i < qty; i++)
                    {
                        int byteIndex = 3 + (i / 8);
                        int shift = (i % 8);
                        bits[i] = (resp[byteIndex] & (1 << shift)) != 0;
                    }
                    return bits;
                }
                catch { return null; }
            }

            /// <summary>
            /// FC06 write. The reply must echo the address and value bytes exactly, which confirms
            /// the device accepted this value.
            /// </summary>
            public static bool WriteSingleReg(SerialPort sp, byte slave, ushort reg, ushort val, int timeoutMs)
            {
                try
                {
                    if (sp == null || !sp.IsOpen) return false;
                    sp.ReadTimeout = timeoutMs;
                    sp.WriteTimeout = timeoutMs;
                    try { sp.DiscardInBuffer(); } catch { }

                    var req = new byte[8];
                    req[0] = slave; req[1] = 0x06;
                    req[2] = (byte)(reg >> 8); req[3] = (byte)(reg & 0xFF);
                    req[4] = (byte)(val >> 8); req[5] = (byte)(val & 0xFF);
                    var c = Crc16(req, 0, 6);
                    req[6] = (byte)(c & 0xFF);
                    req[7] = (byte)(c >> 8);

                    sp.Write(req, 0, req.Length);

                    var resp = new byte[8];
                    if (!ReadExact(sp, resp, 0, 8)) return false;

                    if (resp[0] != slave) return false;
                    if (resp[1] == (0x06 | 0x80)) return false;
                    if (resp[1] != 0x06) return false;

                    ushort rc = (ushort)(resp[6] | (resp[7] << 8));
                    ushort cc = Crc16(resp, 0, 6);
                    if (rc != cc) return false;

                    for (int i = 2; i <= 5; i++)
                        if (resp[i] != req[i]) return false;

                    return true;
                }
                catch { return false; }
            }

            /// <summary>
            /// FC16 write of up to 123 registers, the Modbus limit. The frame is 7 header bytes,
            /// two bytes per value and 2 CRC bytes; six values give 21 bytes. The reply echoes only
            /// the start address and quantity.
            /// </summary>
            public static bool WriteMultipleRegs(SerialPort sp, byte slave, ushort startReg, ushort[] values, int timeoutMs)
            {
                try
                {
                    if (values == null || values.Length < 1 || values.Length > 123) return false;
                    if (sp == null || !sp.IsOpen) return false;
                    sp.ReadTimeout = timeoutMs;
                    sp.WriteTimeout = timeoutMs;
                    try { sp.DiscardInBuffer(); } catch { }

                    int qty = values.Length;
                    int byteCount = qty * 2;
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

                    ushort crc = Crc16(req, 0, req.Length - 2);
                    req[req.Length - 2] = (byte)(crc & 0xFF);
                    req[req.Length - 1] = (byte)(crc >> 8);

                    sp.Write(req, 0, req.Length);

                    var resp = new byte[8];
                    if (!ReadExact(sp, resp, 0, 8)) return false;

                    if (resp[0] != slave) return false;
                    if (resp[1] == (0x10 | 0x80)) return false;
                    if (resp[1] != 0x10) return false;

                    ushort rc = (ushort)(resp[6] | (resp[7] << 8));
                    ushort cc = Crc16(resp, 0, 6);
                    if (rc != cc) return false;

                    if (resp[2] != req[2] || resp[3] != req[3] || resp[4] != req[4] || resp[5] != req[5]) return false;

                    return true;
                }
                catch { return false; }
            }

            /// <summary>
            /// FC05 write. The protocol encodes on as 0xFF00 and off as 0x0000. The reply must echo
            /// the coil address and value.
            /// </summary>
            public static bool WriteSingleCoil(SerialPort sp, byte slave, ushort coilAddr, bool on, int timeoutMs)
            {
                try
                {
                    if (sp == null || !sp.IsOpen) return false;
                    sp.ReadTimeout = timeoutMs;
                    sp.WriteTimeout = timeoutMs;
                    try { sp.DiscardInBuffer(); } catch { }

                    ushort val = on ? (ushort)0xFF00 : (ushort)0x0000;
                    var req = new byte[8];
                    req[0] = slave; req[1] = 0x05;
                    req[2] = (byte)(coilAddr >> 8); req[3] = (byte)(coilAddr & 0xFF);
                    req[4] = (byte)(val >> 8); req[5] = (byte)(val & 0xFF);
                    ushort crc = Crc16(req, 0, 6);
                    req[6] = (byte)(crc & 0xFF);
                    req[7] = (byte)(crc >> 8);

                    sp.Write(req, 0, req.Length);

                    var resp = new byte[8];
                    if (!ReadExact(sp, resp, 0, 8)) return false;

                    if (resp[0] != slave) return false;
                    if (resp[1] == (0x05 | 0x80)) return false;
                    if (resp[1] != 0x05) return false;

                    ushort rc = (ushort)(resp[6] | (resp[7] << 8));
                    ushort cc = Crc16(resp, 0, 6);
                    if (rc != cc) return false;

                    for (int i = 2; i <= 5; i++)
                        if (resp[i] != req[i]) return false;

                    return true;
                }
                catch { return false; }
            }

            /// <summary>
            /// Splits each register high byte first, keeps at most maxBytes, and turns NUL padding
            /// into spaces, so callers' Trim removes it. For example, 0x4131 gives "A1".
            /// </summary>
            public static string RegsToAscii(ushort[] regs, int maxBytes)
            {
                byte[] raw = new byte[regs.Length * 2];
                for (int i = 0; i < regs.Length; i++)
                {
                    raw[i * 2] = (byte)(regs[i] >> 8);
                    raw[i * 2 + 1] = (byte)(regs[i] & 0xFF);
                }
                if (raw.Length > maxBytes) raw = raw.Take(maxBytes).ToArray();
                return System.Text.Encoding.ASCII.GetString(raw).Replace('\0', ' ');
            }

            /// <summary>
            /// SerialPort.Read may return fewer bytes than asked, so the loop continues until count
            /// bytes arrive. A timeout or other exception, or a zero-length read, fails the whole
            /// frame.
            /// </summary>
            private static bool ReadExact(SerialPort sp, byte[] buf, int offset, int count)
            {
                int read = 0;
                while (read < count)
                {
                    int n;
                    try { n = sp.Read(buf, offset + read, count - read); }
                    catch { return false; }
                    if (n <= 0) return false;
                    read += n;
                }
                return true;
            }

            /// <summary>
            /// Modbus CRC-16: starts at 0xFFFF and processes each byte least significant bit first
            /// with the reflected polynomial 0xA001. Callers append the result low byte first.
            /// </summary>
            private static ushort Crc16(byte[] data, int offset, int len)
            {
                ushort crc = 0xFFFF;
                for (int i = 0; i < len; i++)
                {
                    crc ^= data[offset + i];
                    for (int b = 0; b < 8; b++)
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
