/*
 * A Windows Forms service window for a 16-input Modbus RTU module, driven over a SerialPort that
 * the caller has already opened. When the window is first shown it reads the comm block
 * (HR299..303) and the identity strings, then a 300 ms timer polls coils 0..15 with function 01
 * and paints them as labels. The Update button writes a new station, baud, parity and stop-bit
 * block, sends the save command, then closes and reopens the port with the new values and
 * re-checks the product. All port traffic is serialised through one semaphore, and a shared
 * no-response streak with a link-down flag drives the Connected/Disconnected footer and decides
 * when the product name must be verified again.
 */
#nullable enable
using System;
using System.Drawing;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace SelviNia
{
    /// <summary>
    /// Every exchange on _port happens inside _ioLock. ReadAllAsync and ApplyCommAsync wait for it,
    /// while the polling tick only tries it and skips that cycle if it is held. A settings read or
    /// write is therefore never interleaved with a coil read on the same half-duplex line.
    /// </summary>
    public class A1151DeviceForm : Form
    {
        // ============================================================
        // A-1151 (DI-only, 16 channels) Integrated COMM
        // - NO DO / NO Fail-Safe / NO Power-up Output
        // - DI read only via Function 01 (0x01)
        // ============================================================

        private const int DI_COUNT = 16;
        /// <summary>
        /// The left Comm block and the right tab area both use this height. As a result the
        /// right-hand Digital Input group starts at the same vertical position as the left-hand
        /// Identity group.
        /// </summary>
        private const int TOP_BLOCK_H = 340;      // Left column block (Comm + DI)
        private const int IDENTITY_BLOCK_H = 150; // Identity block owns its size (no extra squeeze)

        // ---------------------------
        // A-1151 Register Map (DI-only)
        // ---------------------------
        // Save to EEPROM: write 0xA55A to HR12
        private const ushort HR_SAVE_CMD = 12;

        // Module (Modbus) settings - RW (4x)
        private const ushort HR_STATION_ID_NEW = 299; // 0x012B 1~255
        /// <summary>
        /// HR299..HR303 are contiguous, so they are always read and written as one five-register
        /// block starting at HR_STATION_ID_NEW. This register is index 1 in those arrays.
        /// </summary>
        private const ushort HR_PROTOCOL_NEW = 300; // 0x012C 0=RTU,1=ASCII
        /// <summary>
        /// The raw value is an index into BAUD_TABLE, not a baud rate. For example, 3 selects 9600
        /// and 9 selects 115200. ReadAllAsync ignores values outside 0..9.
        /// </summary>
        private const ushort HR_BAUD_INDEX_NEW = 301; // 0x012D 0~9
        private const ushort HR_PARITY_NEW = 302; // 0x012E 0=None,1=Odd,2=Even
        private const ushort HR_STOPBITS01_NEW = 303; // 0x012F 0=1,1=2

        // Product Name: HR2000 (0x07D0) ~ HR2007 (0x07D7)
        private const ushort HR_PRODUCT_BASE_NEW = 2000;
        // Firmware Version: HR2010 (0x07DA) ~ HR2013 (0x07DD)
        private const ushort HR_VERSION_BASE_NEW = 2010;

        // Serial No: HR2020 (0x07E4) ~ HR2031 (0x07EF)
        private const ushort HR_SERIAL_BASE_NEW = 2020;

        // ---------------------------

        private readonly SerialPort _port;
        /// <summary>
        /// _com is used only in the window title.
        /// </summary>
        private readonly string _com;

        /// <summary>
        /// These four fields mirror the device's comm settings. They are replaced after a
        /// successful comm read in ReadAllAsync, overwritten by ApplyCommAsync before the port is
        /// reopened, and restored if the reopen fails. The Task.Run lambdas read _slaveId when they
        /// run, so each request goes to whatever address is current at that moment.
        /// </summary>
        private int _slaveId;
        private int _baud;
        private Parity _parity;
        private StopBits _stopBits;
        /// <summary>
        /// After the constructor, every assignment takes Math.Max with RecommendTimeoutMs, so the
        /// timeout only ever grows. For example, switching from 1200 to 9600 keeps the 4000 ms
        /// chosen for 1200.
        /// </summary>
        private int _timeoutMs;
        /// <summary>
        /// _productHint is the expected product name that IsExpectedProductName compares against.
        /// The constructor substitutes "A-1151" when it is blank.
        /// </summary>
        private readonly string _productHint;


        // set when the form is closing
        private volatile bool _closing = false;
        // set while a read/write operation owns the port
        private volatile bool _busy = false;
        // prevent overlapped polling calls
        private int _pollInFlight = 0;

        // ---- No-response handling (auto-disconnect UI + auto-recover) ----
        private volatile bool _linkDown = false;
        /// <summary>
        /// NO_RESP_LIMIT appears only as the denominator in the status text written by
        /// RecordNoResponse. The streak itself keeps counting past it.
        /// </summary>
        private const int NO_RESP_LIMIT = 5;
        /// <summary>
        /// The streak is changed only through Interlocked calls, because the polling tick, button
        /// handlers and thread-pool continuations can touch it. Zero means the last recorded
        /// exchange succeeded. A non-zero value makes the next poll re-verify the product name.
        /// </summary>
        private int _noRespStreak = 0;

        // ---- UI controls ----
        private SplitContainer splitMain;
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
        private TabPage tabInfo;
        private Label lblInfo;
        private GroupBox gbDiNow;
        private Label lblStatus;
        private Label lblConn;
        private Panel statusBar;
        private System.Windows.Forms.Timer? pollTimer;

        /// <summary>
        /// The counter is zeroed unconditionally, but the UI is touched only when something was
        /// actually wrong: a positive old streak, or _linkDown set by a mismatch without a streak.
        /// Healthy polls therefore do not rewrite the status line every 300 ms.
        /// </summary>
        private void ResetNoResponse(string? recoveredStatus = null)
        {
            // Exchange returns the previous count in the same atomic step that clears it, so a
            // failure recorded concurrently is either counted here or left for the next call.
            int old = Interlocked.Exchange(ref _noRespStreak, 0);
            if (_linkDown || old > 0)
            {
                _linkDown = false;
                SetConnState(connected: true);
                SetStatus(string.IsNullOrWhiteSpace(recoveredStatus) ? "Reconnected. Live polling resumed." : recoveredStatus);
            }
        }

        /// <summary>
        /// Each failure at once flips the footer to Disconnected and sets _linkDown. The next
        /// successful poll must then pass a product check before the link is shown as recovered.
        /// </summary>
        private void RecordNoResponse(string context)
        {
            // While the form is closing, port errors are expected and are not reported, so the
            // footer is not rewritten on controls that are being torn down.
            if (_closing) return;

            int streak = Interlocked.Increment(ref _noRespStreak);

            // Immediate disconnect UI
            _linkDown = true;
            SetConnState(connected: false);
            SetStatus($"No response ({streak}/{NO_RESP_LIMIT}) - {context}");
        }

        // ignore case/spacing/symbol differences such as A-1151 vs A1151 / A1051.
        private static string NormalizeProductName(string? s)
        {
            // A null, empty or blank input returns an empty string, which IsExpectedProductName
            // treats as a failed match.
            if (string.IsNullOrWhiteSpace(s)) return string.Empty;
            // Only letters and digits survive, upper-cased. For example, " a-1151 " becomes
            // "A1151" and "A 1051" becomes "A1051".
            return new string(s.Trim().ToUpperInvariant().Where(char.IsLetterOrDigit).ToArray());
        }

        private bool IsExpectedProductName(string? actualProduct)
        {
            string actual = NormalizeProductName(actualProduct);
            string expected = NormalizeProductName(_productHint);

            // When either side normalises to empty, the answer is no match. A product block that
            // reads back as all spaces or NULs is therefore rejected rather than accepted.
            if (string.IsNullOrEmpty(actual) || string.IsNullOrEmpty(expected))
                return false;

            // With the default hint ("A-1151" normalises to "A1151"), a device reporting A1051 is
            // also accepted. Any other hint requires an exact normalised match.
            if (expected == "A1151")
                return actual == "A1151" || actual == "A1051";

            return actual == expected;
        }

        private async Task<string?> ReadProductStringAsync()
        {
            // The blocking Modbus call runs on the thread pool so the UI thread stays responsive.
            // Eight registers give 16 ASCII characters, and any transport, exception or CRC
            // failure yields null.
            var regs = await Task.Run(() => ModbusRtu.ReadHolding(_port, (byte)_slaveId, HR_PRODUCT_BASE_NEW, 8, _timeoutMs));
            if (regs == null) return null;
            return ModbusRtu.RegsToAscii(regs, 16).Trim();
        }

        private bool HandleProductMismatch(string? actualProduct)
        {
            // Setting _linkDown without touching the streak is enough for the next poll to take
            // the re-verify path. Live DI updates stay frozen until a matching product answers.
            // The result is always false, and callers ignore it.
            _linkDown = true;
            SetConnState(connected: false);

            // A null or blank name is shown as "Unknown" in the status text.
            string shown = string.IsNullOrWhiteSpace(actualProduct) ? "Unknown" : actualProduct.Trim();
            SetStatus($"Detected different product: {shown} (expected {_productHint}).");
            return false; // do not navigate
        }

        // ---- A-1151 Digital Input UI state ----
        private ushort _diState16 = 0;
        /// <summary>
        /// lblDiNow stays null until BuildBottomDi16 runs, which is why UpdateBottomDiUi checks it.
        /// Label i is painted from bit i of _diState16.
        /// </summary>
        private Label[]? lblDiNow;


        // use a semaphore (async-friendly) instead of lock(_ioLock) because awaits occur after acquire
        private readonly SemaphoreSlim _ioLock = new SemaphoreSlim(1, 1);

        /// <summary>
        /// The port is expected to be open already; the form closes it on Back or when the window
        /// closes. slaveId must be within 1..255, otherwise assigning it to the station spinner in
        /// BuildLeftComm throws.
        /// </summary>
        public A1151DeviceForm(SerialPort activePort, string com, int slaveId, int baud, Parity parity, StopBits stopBits, int timeoutMs, string productHint)
        {
            _port = activePort;
            _com = com;
            _slaveId = slaveId;
            _baud = baud;
            _parity = parity;
            _stopBits = stopBits;
            _timeoutMs = timeoutMs;
            _productHint = string.IsNullOrWhiteSpace(productHint) ? "A-1151" : productHint;

            // This raises the caller's timeout to the minimum for the starting baud. For example,
            // a 500 ms timeout at 9600 becomes 900 ms, and 500 ms at 1200 becomes 4000 ms.
            _timeoutMs = Math.Max(_timeoutMs, RecommendTimeoutMs(_baud));
            ApplyPortTimeouts();


            Text = $"A-1151 Debug - {_productHint} ({_com})  ID={_slaveId}";
            StartPosition = FormStartPosition.CenterScreen;

            AutoScaleMode = AutoScaleMode.Dpi;
            Font = new Font("Segoe UI", 10F);

            // For a 2-column base UI (Left / Right). Right uses Tab for Information/Digital Input.
            var baseW = 1120;
            // Keep enough height so Save/function buttons are not clipped on 16 DI layout.
            var baseH = 640;
            // Setting MinimumSize equal to the start size keeps the window at least wide enough
            // for the two split-panel minimum widths.
            ClientSize = new Size(baseW, baseH);
            MinimumSize = new Size(baseW, baseH);

            BuildUi();
            Wire();

            SetupSplitClamp();

            // Closing marks _closing first, so in-flight reads stop touching controls and
            // RecordNoResponse goes quiet. The timer is then stopped and the port closed. The
            // IsOpen check makes this a no-op when Back has already closed it.
            FormClosing += (_, __) =>
            {
                _closing = true;
                StopPolling();
                try { if (_port != null && _port.IsOpen) _port.Close(); } catch { }
            };

            // The first full read runs before polling starts. SafeRunAsync swallows failures, so
            // polling starts even if that read failed, and because the failure left _linkDown set,
            // the first poll will verify the product name.
            Shown += async (_, __) =>
            {
                SetConnState(true);
                SetStatus("Connected. Reading device info...");
                await SafeRunAsync(ReadAllAsync, "ReadAll");
                if (!_closing) StartPolling();
            };
        }

        // Recommended timeout by baudrate (because for low baud: bit time + frame time + device processing time is longer)
        private static int RecommendTimeoutMs(int baud)
        {
            // The timeout depends only on baud band. For example, 2400 returns 2500 ms, 4800
            // returns 1800 ms, and 19200 returns 900 ms.
            if (baud <= 1200) return 4000;
            if (baud <= 2400) return 2500;
            if (baud <= 4800) return 1800;
            // 9600 ~ 115200
            return 900;
        }

        // Apply _timeoutMs to SerialPort (it must be applied again if _timeoutMs changes)
        private void ApplyPortTimeouts()
        {
            // Setting timeouts is wrapped because a port in a bad state can throw here. The next
            // ReadHolding or ReadCoils call sets the same timeouts again anyway.
            try
            {
                _port.ReadTimeout = _timeoutMs;
                _port.WriteTimeout = _timeoutMs;
            }
            catch { /* ignored */ }
        }

        private void SetupSplitClamp()
        {
            // BeginInvoke queues the clamp behind the layout work of the Shown event, so the
            // splitter is clamped against the final container width.
            this.Shown += (_, __) => BeginInvoke(new Action(ClampSplitterDistance));
            this.Resize += (_, __) => ClampSplitterDistance();
            splitMain.Resize += (_, __) => ClampSplitterDistance();
            splitMain.SplitterMoved += (_, __) => ClampSplitterDistance();
        }

        private void BuildUi()
        {
            // Root: main content + status footer
            var root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 2,
                Padding = new Padding(10),
            };
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            // The fixed 32 px second row holds the status footer; the content takes everything
            // else.
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 32));
            Controls.Add(root);

            // Left / Right split (SplitContainer)
            splitMain = new SplitContainer
            {
                Dock = DockStyle.Fill,
                Orientation = Orientation.Vertical,   // Left/Right
                SplitterWidth = 6
            };
            root.Controls.Add(splitMain, 0, 0);

            // With these minimums and a 6 px splitter, the split needs 1036 px. The 1120 px client
            // width minus 20 px of root padding leaves 1100 px, so the minimums fit with 64 px to
            // spare.
            splitMain.Panel1MinSize = 430;
            splitMain.Panel2MinSize = 600;

            leftPanel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(0, 0, 8, 0) };
            rightPanel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(8, 0, 0, 0) };
            splitMain.Panel1.Controls.Add(leftPanel);
            splitMain.Panel2.Controls.Add(rightPanel);

            // Left stack: Comm + Identity
            var leftStack = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3 };
            // The rows are 340 px for Comm and 150 px for Identity, with the rest left empty, so
            // both groups keep a fixed height as the window grows.
            leftStack.RowStyles.Add(new RowStyle(SizeType.Absolute, TOP_BLOCK_H));
            leftStack.RowStyles.Add(new RowStyle(SizeType.Absolute, IDENTITY_BLOCK_H));
            leftStack.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            leftPanel.Controls.Add(leftStack);

            gbComm = new GroupBox { Text = "1151 Modbus", Dock = DockStyle.Fill, Padding = new Padding(10) };
            gbIdentity = new GroupBox { Text = "Identity", Dock = DockStyle.Fill, Padding = new Padding(10) };
            leftStack.Controls.Add(gbComm, 0, 0);
            leftStack.Controls.Add(gbIdentity, 0, 1);

            BuildLeftComm();
            BuildLeftIdentity();

            // Right: Tabs + Digital Input
            // Digital Input must NOT overlap TAB area.
            // We build it as right-bottom block (16 DI) under the tab area.
            var rightStack = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2 };
            // Matching TOP_BLOCK_H on the right puts the live DI group directly under the tab
            // area, beside the Identity block.
            rightStack.RowStyles.Add(new RowStyle(SizeType.Absolute, TOP_BLOCK_H));
            rightStack.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            rightPanel.Controls.Add(rightStack);

            tabs = new TabControl { Dock = DockStyle.Fill };
            // This tab holds only a static explanation label. The live input labels sit in gbDiNow
            // below the tab control.
            tabInfo = new TabPage("Digital Input");
            tabs.TabPages.Add(tabInfo);
            rightStack.Controls.Add(tabs, 0, 0);

            BuildRightInfo();

            // Digital Input block (right column bottom)
            gbDiNow = new GroupBox { Text = "Digital Input (Read-only / FC01)", Dock = DockStyle.Fill, Padding = new Padding(6), Margin = new Padding(3, 0, 3, 0) };
            rightStack.Controls.Add(gbDiNow, 0, 1);
            BuildBottomDi16();

            // Status bar
            statusBar = new Panel { Dock = DockStyle.Fill };
            lblStatus = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Text = "Ready." };
            lblConn = new Label
            {
                Dock = DockStyle.Right,
                Width = 180,
                TextAlign = ContentAlignment.MiddleRight,
                Text = "Connecting...",
                Font = new Font(this.Font.FontFamily, 10.0f, FontStyle.Bold)
            };
            statusBar.Controls.Add(lblStatus);
            statusBar.Controls.Add(lblConn);
            root.Controls.Add(statusBar, 0, 1);

            // init DI UI
            UpdateBottomDiUi();
        }
        private void BuildRightInfo()
        {
            // build the tab content so it is not blank if user opens this tab
            var panel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(10) };
            tabInfo.Controls.Add(panel);

            lblInfo = new Label
            {
                Dock = DockStyle.Top,
                Height = 90,
                AutoSize = false,
                ForeColor = Color.DimGray,
                TextAlign = ContentAlignment.MiddleLeft,
                Text = "A-1151 is DI-only.\r\nThere is NO DO / Comm. Fail Safe / Power-up Output.\r\nOnly DI (0..15) is available."
            };

            panel.Controls.Add(lblInfo);
        }

        private void BuildLeftComm()
        {
            // The grid has 10 rows: eight 30 px field rows, a 44 px button row, and a filler row.
            var t = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 10,
                Padding = new Padding(0)
            };

            t.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 130));
            t.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

            for (int i = 0; i < 8; i++)
                t.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));
            t.RowStyles.Add(new RowStyle(SizeType.Absolute, 44)); // button bar
            t.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

            gbComm.Controls.Add(t);

            t.Controls.Add(new Label { Text = "Station", AutoSize = true, Padding = new Padding(0, 6, 0, 0) }, 0, 0);

            var idPanel = new TableLayoutPanel
            {
                ColumnCount = 4,
                RowCount = 1,
                Width = 240,
                Height = 28,
                Margin = new Padding(0, 0, 0, 0),
                Padding = new Padding(0),
                Anchor = AnchorStyles.Top | AnchorStyles.Left
            };
            idPanel.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            idPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 70));
            idPanel.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            idPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 90));

            var lblHex = new Label { Text = "Hex", AutoSize = true, Padding = new Padding(0, 5, 6, 0), Margin = new Padding(0) };
            tbIdHex = new TextBox { Width = 70, ReadOnly = true, Margin = new Padding(0, 1, 0, 0) };

            var lblDec = new Label { Text = "Dec", AutoSize = true, Padding = new Padding(8, 5, 6, 0), Margin = new Padding(0) };
            // NumericUpDown throws when Value is outside Minimum..Maximum, which is why the
            // constructor's slaveId must already be within 1..255.
            nudIdDec = new NumericUpDown { Minimum = 1, Maximum = 255, Value = _slaveId, Width = 90, Margin = new Padding(0, 1, 0, 0) };
            nudIdDec.TextAlign = HorizontalAlignment.Left;

            idPanel.Controls.Add(lblHex, 0, 0);
            idPanel.Controls.Add(tbIdHex, 1, 0);
            idPanel.Controls.Add(lblDec, 2, 0);
            idPanel.Controls.Add(nudIdDec, 3, 0);
            t.Controls.Add(idPanel, 1, 0);

            t.Controls.Add(new Label { Text = "Baud Rate", AutoSize = true, Padding = new Padding(0, 6, 0, 0) }, 0, 1);
            cbBaud = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 240 };
            // The items are boxed ints, so assigning an int to SelectedItem matches by value.
            // ApplyCommAsync reads the selection back with "as int?".
            cbBaud.Items.AddRange(BAUD_TABLE.Cast<object>().ToArray());
            cbBaud.SelectedItem = _baud;
            t.Controls.Add(cbBaud, 1, 1);

            t.Controls.Add(new Label { Text = "Parity", AutoSize = true, Padding = new Padding(0, 6, 0, 0) }, 0, 2);
            cbParity = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 240 };
            cbParity.Items.AddRange(new object[] { "None", "Odd", "Even" });
            // The combo index matches the HR302 encoding (0 None, 1 Odd, 2 Even). Any other Parity
            // value shows as None.
            cbParity.SelectedIndex = _parity == Parity.Odd ? 1 : (_parity == Parity.Even ? 2 : 0);
            t.Controls.Add(cbParity, 1, 2);

            t.Controls.Add(new Label { Text = "Data Bits", AutoSize = true, Padding = new Padding(0, 6, 0, 0) }, 0, 3);
            tbDataBits = new TextBox { Width = 240, ReadOnly = true, Text = "8" };
            t.Controls.Add(tbDataBits, 1, 3);

            t.Controls.Add(new Label { Text = "Stop Bits", AutoSize = true, Padding = new Padding(0, 6, 0, 0) }, 0, 4);
            cbStop = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 240 };
            cbStop.Items.AddRange(new object[] { "1", "2" });
            // Index 1 means two stop bits and anything else shows as one, matching HR303 (0 is one
            // stop bit, 1 is two).
            cbStop.SelectedIndex = _stopBits == StopBits.Two ? 1 : 0;
            t.Controls.Add(cbStop, 1, 4);

            t.Controls.Add(new Label { Text = "Protocol", AutoSize = true, Padding = new Padding(0, 6, 0, 0) }, 0, 5);
            cbProtocol = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 240 };
            cbProtocol.Items.AddRange(new object[] { "Modbus-RTU", "Modbus-ASCII" });
            cbProtocol.SelectedIndex = 0; // RTU
            // The protocol selector is fixed on RTU and disabled. ApplyCommAsync always writes 0
            // (RTU) to HR300 regardless of this control.
            cbProtocol.Enabled = false;
            t.Controls.Add(cbProtocol, 1, 5);

            t.Controls.Add(new Label { Text = "Firmware", AutoSize = true, Padding = new Padding(0, 6, 0, 0) }, 0, 6);
            tbFirmware = new TextBox { Width = 240, ReadOnly = true, Text = "N/A" };
            t.Controls.Add(tbFirmware, 1, 6);

            // Optional info line (Comm Fail Safe)
            t.Controls.Add(new Label { Text = "Comm Safety", AutoSize = true, Padding = new Padding(0, 6, 0, 0) }, 0, 7);
            tbCommSafety = new TextBox { Width = 240, ReadOnly = true, Text = "DI-only" };
            t.Controls.Add(tbCommSafety, 1, 7);

            var btnBar = new FlowLayoutPanel
            {
                AutoSize = true,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                Dock = DockStyle.None,
                Anchor = AnchorStyles.Top | AnchorStyles.Left,
                Padding = new Padding(0, 2, 0, 0),
                Margin = new Padding(0)
            };

            // Restore, Update and Back are all disabled by SetBusy while a read or write holds the
            // port.
            btnCommRestore = new Button { Text = "Restore", Width = 100, Height = 34, Margin = new Padding(0, 0, 10, 0) };
            btnCommUpdate = new Button { Text = "Update", Width = 100, Height = 34, Margin = new Padding(0, 0, 10, 0) };
            btnBack = new Button { Text = "Back", Width = 100, Height = 34, Margin = new Padding(0, 0, 0, 0) };

            btnBar.Controls.Add(btnCommRestore);
            btnBar.Controls.Add(btnCommUpdate);
            btnBar.Controls.Add(btnBack);
            t.Controls.Add(btnBar, 0, 8);
            t.SetColumnSpan(btnBar, 2);

            // This first call fills the hex box and retitles the window from the spinner's
            // starting value.
            UpdateStationHex();
        }

        private void BuildLeftIdentity()
        {
            var t = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 3,
                AutoSize = false
            };

            t.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 120));
            t.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            // Three 34 px rows (102 px) fit inside the fixed 150 px Identity block, including its
            // 10 px padding.
            t.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
            t.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
            t.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));

            gbIdentity.Controls.Add(t);

            t.Controls.Add(new Label { Text = "Product", AutoSize = true, Padding = new Padding(0, 6, 0, 0) }, 0, 0);
            tbProduct = new TextBox { ReadOnly = true, Dock = DockStyle.Fill };
            t.Controls.Add(tbProduct, 1, 0);

            t.Controls.Add(new Label { Text = "Version", AutoSize = true, Padding = new Padding(0, 6, 0, 0) }, 0, 1);
            tbVersion = new TextBox { ReadOnly = true, Dock = DockStyle.Fill };
            t.Controls.Add(tbVersion, 1, 1);

            t.Controls.Add(new Label { Text = "Serial", AutoSize = true, Padding = new Padding(0, 6, 0, 0) }, 0, 2);
            tbSerial = new TextBox { ReadOnly = true, Dock = DockStyle.Fill };
            t.Controls.Add(tbSerial, 1, 2);
        }

        private void BuildBottomDi16()
        {
            // Right - Digital Input block (2 rows x 8)
            var t = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, Padding = new Padding(0) };
            t.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
            t.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
            gbDiNow.Controls.Add(t);

            var row1 = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                Margin = new Padding(0),
                Padding = new Padding(0)
            };
            t.Controls.Add(row1, 0, 0);

            var row2 = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                Margin = new Padding(0),
                Padding = new Padding(0)
            };
            t.Controls.Add(row2, 0, 1);

            lblDiNow = new Label[DI_COUNT];
            for (int i = 0; i < DI_COUNT; i++)
            {
                int idx = i;
                var l = new Label
                {
                    Text = $"DI {idx}",
                    TextAlign = ContentAlignment.MiddleCenter,
                    BorderStyle = BorderStyle.FixedSingle,
                    Width = 66,
                    Height = 30,
                    BackColor = SystemColors.Control,
                    Margin = new Padding(3, 0, 3, 0)
                };
                lblDiNow[idx] = l;

                // Inputs 0..7 go in the top row and 8..15 in the bottom row.
                if (idx < 8) row1.Controls.Add(l);
                else row2.Controls.Add(l);
            }
        }

        private void Wire()
        {
            // The hex box and title follow the spinner live, before anything is written to the
            // device.
            nudIdDec.ValueChanged += (_, __) => UpdateStationHex();

            // Restore simply re-runs the full read, which overwrites any unsaved edits in the comm
            // controls with the device's values.
            btnCommRestore.Click += async (_, __) => await SafeRunAsync(ReadAllAsync, "Restore");
            btnCommUpdate.Click += async (_, __) => await SafeRunAsync(ApplyCommAsync, "Update");
            // Back performs the same shutdown as FormClosing before Close. Close then raises
            // FormClosing, which finds the port already closed.
            btnBack.Click += (_, __) =>
            {
                _closing = true;
                StopPolling();
                try { if (_port != null && _port.IsOpen) _port.Close(); } catch { }
                Close();
            };
        }

        /// <summary>
        /// The async void event handlers await this wrapper, so an exception never escapes them.
        /// Any throw becomes a no-response entry tagged with the caller's name, for example "Poll:
        /// ...".
        /// </summary>
        private async Task SafeRunAsync(Func<Task> action, string tag)
        {
            try
            {
                await action();
            }
            catch (Exception ex)
            {
                RecordNoResponse($"{tag}: {ex.Message}");
            }
        }

        private void SetConnState(bool connected)
        {
            // Calls from thread-pool continuations are re-posted to the UI thread. BeginInvoke
            // does not wait, so the label may update slightly after the call returns.
            if (InvokeRequired)
            {
                BeginInvoke(new Action(() => SetConnState(connected)));
                return;
            }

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

        // ============================
        // Polling (A-1151: DI-only, no DO)
        // ============================

        private void StartPolling()
        {
            if (_closing) return;
            // A new WinForms timer is created on each call. Its Tick runs on the UI thread, and
            // SetBusy stops and restarts this same instance around settings operations.
            pollTimer = new System.Windows.Forms.Timer { Interval = 300 };
            // The tick handler returns to the timer at its first await. A later tick can fire
            // while a slow poll is still waiting on the port, which is why PollOnceAsync guards
            // itself.
            pollTimer.Tick += async (_, __) => await SafeRunAsync(PollOnceAsync, "Poll");
            pollTimer.Start();
        }
        private void StopPolling()
        {
            // The timer is stopped, disposed and nulled. SetBusy's "pollTimer?." calls then do
            // nothing after shutdown.
            if (pollTimer != null)
            {
                try { pollTimer.Stop(); } catch { }
                try { pollTimer.Dispose(); } catch { }
                pollTimer = null;
            }
        }

        private async Task PollOnceAsync()
        {
            // This is a cheap early exit. The semaphore below is the real exclusion; _busy only
            // avoids taking it during a settings operation.
            if (_closing || _busy) return;

            // prevent timer re-entrancy (previous poll still in flight)
            if (Interlocked.Exchange(ref _pollInFlight, 1) == 1) return;
            try
            {
                if (_port == null)
                {
                    RecordNoResponse("SerialPort is null");
                    return;
                }

                if (!_port.IsOpen)
                {
                    RecordNoResponse("Serial port is closed");
                    return;
                }

                // Re-entrancy / overlap guard.
                // If UI is busy writing/reading settings, skip this poll cycle quietly.
                if (!_ioLock.Wait(0)) return;
                try
                {
                    // If we previously had no-response streak, verify the SAME Product Name read
                    // that is used at connect time (HR2000..2007) before resuming.
                    bool needProductVerify = _linkDown || Volatile.Read(ref _noRespStreak) > 0;

                    // The DI state comes from coils 0..15 via function 01 at the current station
                    // and timeout, not from discrete inputs.
                    var coils = await Task.Run(() => ModbusRtu.ReadCoils(_port, (byte)_slaveId, 0, DI_COUNT, _timeoutMs));
                    // The form may have closed during the blocking read, so control updates stop
                    // here.
                    if (_closing) return;
                    if (coils == null)
                    {
                        RecordNoResponse("Poll ReadCoils(0..15)");
                        return;
                    }

                    if (needProductVerify)
                    {
                        // A response to the coil read alone does not clear a fault; the product
                        // block must also read back and match.
                        var probeProduct = await ReadProductStringAsync();
                        if (probeProduct == null)
                        {
                            RecordNoResponse("Verify Product (HR2000..2007)");
                            return;
                        }

                        // The product box is updated before the comparison, so the user sees what
                        // actually answered even when it is the wrong model.
                        tbProduct.Text = probeProduct;

                        if (!IsExpectedProductName(probeProduct))
                        {
                            HandleProductMismatch(probeProduct);
                            return;
                        }

                        // Product verified OK -> now it's safe to clear streak and resume UI polling.
                        ResetNoResponse("Reconnected. Live polling resumed.");
                    }
                    else
                    {
                        // normal healthy poll
                        ResetNoResponse();
                        // ResetNoResponse does nothing on a clean link, so this explicit call
                        // keeps the footer green on every healthy cycle.
                        SetConnState(connected: true);
                    }


                    // Coil i maps to bit i. For example, DI0 and DI9 on gives 0x0201.
                    ushort v = 0;
                    for (int i = 0; i < DI_COUNT; i++)
                    {
                        if (coils[i]) v |= (ushort)(1 << i);
                    }

                    _diState16 = v;
                    // UpdateBottomDiUi repaints all 16 labels from the new mask; it re-posts
                    // itself if called off the UI thread.
                    UpdateBottomDiUi();
                    return;
                }
                finally
                {
                    // The semaphore is released before the in-flight flag is cleared, so the next
                    // tick never finds the flag free while the lock is still held.
                    _ioLock.Release();
                }
            }
            finally
            {
                Interlocked.Exchange(ref _pollInFlight, 0);
            }
        }

        // Read comm settings and identity, and sync the UI.
        private async Task ReadAllAsync()
        {
            // Unlike polling, this waits for the lock, so a Restore or the first read queues
            // behind an in-flight poll rather than being skipped.
            await _ioLock.WaitAsync();
            try
            {
                // SetBusy(true) stops the timer and locks the comm controls. Every exit path below
                // calls SetBusy(false) to restart polling.
                SetBusy(true, "Reading comm + Identity ...");

                // ensure port timeout is correct even if caller changed _timeoutMs (baud auto switching etc.)
                ApplyPortTimeouts();

                // comm block HR299..HR303 => Station/Protocol/Baud/Parity/StopBits
                var commRegs = await Task.Run(() => ModbusRtu.ReadHolding(_port, (byte)_slaveId, HR_STATION_ID_NEW, 5, _timeoutMs));
                if (commRegs == null)
                {
                    RecordNoResponse("Read comm HR299..303 failed");
                    SetBusy(false, "Read comm failed.");
                    return;
                }

                // Index 1 (HR300, protocol) is not decoded. The protocol selector is forced to RTU
                // further down instead.
                ushort stationRegRaw = commRegs[0];      // HR299
                ushort baudIndexRaw = commRegs[2];      // HR301 (0~9)
                ushort parityReg = commRegs[3];      // HR302 (0=None,1=Odd,2=Even)
                ushort stopBitsReg = commRegs[4];      // HR303 (0=1,1=2)

                // An out-of-range station keeps the current one. For example, a raw 0 or 300
                // leaves _slaveId unchanged, while 17 switches addressing to 17.
                int newStation = (stationRegRaw >= 1 && stationRegRaw <= 255) ? stationRegRaw : _slaveId;
                // An invalid index falls back to the current baud's position in BAUD_TABLE. If the
                // current baud is not in the table either, the next line keeps _baud.
                int newBaudIndex = (baudIndexRaw >= 0 && baudIndexRaw < BAUD_TABLE.Length) ? baudIndexRaw : Array.IndexOf(BAUD_TABLE, _baud);
                int newBaud = (newBaudIndex >= 0 && newBaudIndex < BAUD_TABLE.Length) ? BAUD_TABLE[newBaudIndex] : _baud;
                // Only 1 and 2 are recognised; any other raw parity value decodes as None, and any
                // stop-bit value other than 1 decodes as one stop bit.
                Parity newParity = (parityReg == 1) ? Parity.Odd : ((parityReg == 2) ? Parity.Even : Parity.None);
                StopBits newStop = (stopBitsReg == 1) ? StopBits.Two : StopBits.One;

                // A valid comm reply counts as recovery here, even though the product check
                // further down may set the link down again.
                ResetNoResponse();
                SetConnState(connected: true);

                _slaveId = newStation;
                _baud = newBaud;
                _parity = newParity;
                _stopBits = newStop;

                // when baud changes (e.g., 9600 -> 1200), automatically switch to a timeout suited to the new baud
                _timeoutMs = Math.Max(_timeoutMs, RecommendTimeoutMs(_baud));
                ApplyPortTimeouts();

                // Setting the spinner raises ValueChanged, which already calls UpdateStationHex.
                // The explicit call also covers the case where the value did not change.
                nudIdDec.Value = _slaveId;
                UpdateStationHex();
                // The selectors are re-synced from the decoded values, overwriting any edits the
                // user has not yet applied.
                cbBaud.SelectedItem = _baud;
                cbParity.SelectedIndex = _parity == Parity.Odd ? 1 : (_parity == Parity.Even ? 2 : 0);
                cbStop.SelectedIndex = _stopBits == StopBits.Two ? 1 : 0;

                // Readonly info
                cbProtocol.SelectedIndex = 0;

                // All three identity reads are issued one after another at the possibly new
                // station ID before any result is examined. A failed product read still costs the
                // version and serial round trips.
                var prodRegs = await Task.Run(() => ModbusRtu.ReadHolding(_port, (byte)_slaveId, HR_PRODUCT_BASE_NEW, 8, _timeoutMs));
                var verRegs = await Task.Run(() => ModbusRtu.ReadHolding(_port, (byte)_slaveId, HR_VERSION_BASE_NEW, 4, _timeoutMs));
                var snRegs = await Task.Run(() => ModbusRtu.ReadHolding(_port, (byte)_slaveId, HR_SERIAL_BASE_NEW, 12, _timeoutMs));

                // HR2000..2007 => Product Name (16 chars)
                if (prodRegs == null)
                {
                    // The product block is mandatory: without it the identity check cannot run, so
                    // the read stops with a failure status.
                    RecordNoResponse("Read Product (HR2000..2007)");
                    SetBusy(false, "Read identity failed.");
                    return;
                }

                // Product read OK => also consider link recovered.
                ResetNoResponse();

                // Optional info blocks must NOT hard-fail. If one register block is unsupported we keep live polling alive.
                if (verRegs == null)
                {
                    RecordNoResponse("Read Version (HR2010..2013)");
                }
                else
                {
                    ResetNoResponse();
                }

                if (snRegs == null)
                {
                    RecordNoResponse("Read Serial (HR2020..2031)");
                }
                else
                {
                    ResetNoResponse();
                }

                // decode registers (high byte first) as ASCII
                string actualProduct = ModbusRtu.RegsToAscii(prodRegs, 16).Trim();
                tbProduct.Text = actualProduct;

                // On a mismatch the comm fields above have already been applied, but version,
                // serial and firmware keep their previous text.
                if (!IsExpectedProductName(actualProduct))
                {
                    HandleProductMismatch(actualProduct);
                    SetBusy(false, $"Detected different product: {actualProduct} (expected {_productHint}).");
                    return;
                }

                // A missing block leaves the previous version or serial text in place rather than
                // blanking it.
                if (verRegs != null)
                    tbVersion.Text = ModbusRtu.RegsToAscii(verRegs, 8).Trim();
                if (snRegs != null)
                    tbSerial.Text = ModbusRtu.RegsToAscii(snRegs, 24).Trim();
                // The Firmware field shows the same text as Version.
                tbFirmware.Text = tbVersion.Text;

                // A-1151: no Safe-State / Power-up DO
                tbCommSafety.Text = "DI-only";

                gbIdentity.Text = "Identity";

                SetBusy(false, "Read OK.");
                SetConnState(connected: true);
            }
            catch (Exception ex)
            {
                RecordNoResponse($"ReadAll: {ex.Message}");
                SetBusy(false, "Read error.");
            }
            finally
            {
                _ioLock.Release();
            }
        }

        /// <summary>
        /// The delay depends only on baud band. For example, 9600 gives 15 ms, 2400 gives 120 ms,
        /// and 1200 gives 200 ms.
        /// </summary>
        private static int CalcInterFrameDelayMs(int currentBaud)
        {
            // Modbus minimum turnaround delay (at least 3.5 character times).
            // Lower baudrates need a longer gap.
            if (currentBaud <= 1200) return 200;
            if (currentBaud <= 2400) return 120;
            if (currentBaud <= 4800) return 60;
            return 15;
        }

        // Extra settle time right after sending the "save" command (HR12=0xA55A).
        private static int CalcSwitchSettleDelayMs(int oldBaud, int newBaud)
        {
            // Switching up from a slow baudrate waits longer than switching down.
            bool goingUp = newBaud > oldBaud;

            // The delay depends on the old baud and on direction. For example, 1200 to 9600 waits
            // 1600 ms, 9600 to 1200 waits 380 ms, and 2400 to 1200 waits 750 ms.
            if (oldBaud <= 1200)
                return goingUp ? 1600 : 900;
            if (oldBaud <= 2400)
                return goingUp ? 1200 : 750;
            if (oldBaud <= 4800)
                return goingUp ? 800 : 550;

            return 380;
        }

        // After changing comm params the device may answer late on the new settings,
        // so verify with retries.
        private async Task<ushort[]?> VerifyReadCommWithRetryAsync(int maxTries, int baseDelayMs)
        {
            // Each failed try records a no-response and then waits longer. With baseDelayMs 200
            // and six tries the waits are 200, 400, 600, 800, 1000 and 1200 ms, about 4.2 s plus
            // the read timeouts.
            for (int i = 0; i < maxTries; i++)
            {
                var regs = await Task.Run(() =>
                    ModbusRtu.ReadHolding(_port, (byte)_slaveId, HR_STATION_ID_NEW, 5, _timeoutMs));

                if (regs != null)
                {
                    ResetNoResponse();
                    SetConnState(connected: true);
                    return regs;
                }

                RecordNoResponse("Verify comm regs");

                // Wait for the device to come up on the new baud.
                await Task.Delay(baseDelayMs + (i * 200));
            }

            return null;
        }

        // After the device switches to new settings (Baud/Parity/StopBits),
        // the PC-side SerialPort must be closed and reopened with the same settings.
        private async Task<bool> ReopenWithSettingsAsync(int baud, Parity parity, StopBits stopBits, int tries = 3)
        {
            // A failed attempt is retried after a growing pause. For the default three tries, the
            // pre-open waits are 180, 300 and 420 ms, and the post-failure waits are 250, 450 and
            // 650 ms.
            for (int t = 0; t < tries; t++)
            {
                try
                {
                    // Baud, parity and stop bits are assigned while the port is closed, then the
                    // port is opened.
                    try { if (_port.IsOpen) _port.Close(); } catch { }
                    await Task.Delay(180 + t * 120);
                    // A window closed meanwhile keeps its port closed.
                    if (_closing) return false;

                    _port.BaudRate = baud;
                    _port.Parity = parity;
                    _port.StopBits = stopBits;

                    // The timeout is raised for the target baud before opening, so the first read
                    // at a slow rate is not cut short.
                    _timeoutMs = Math.Max(_timeoutMs, RecommendTimeoutMs(baud));
                    ApplyPortTimeouts();

                    _port.Open();
                    await Task.Delay(120);
                    // Bytes received or queued around the line change are discarded, so the first
                    // verify read starts on a clean buffer.
                    try { _port.DiscardInBuffer(); } catch { }
                    try { _port.DiscardOutBuffer(); } catch { }
                    // True means only that the port reopened. Whether the device answers is
                    // checked separately by VerifyReadCommWithRetryAsync.
                    return true;
                }
                catch
                {
                    await Task.Delay(250 + t * 200);
                }
            }
            return false;
        }

        private async Task ApplyCommAsync()
        {
            await _ioLock.WaitAsync();
            try
            {
                // The old values are kept for addressing the write and save frames, for the
                // settle-delay choice, and for rollback.
                int oldSlaveId = _slaveId;
                int oldBaud = _baud;
                Parity oldParity = _parity;
                StopBits oldStop = _stopBits;

                // Make sure we have a long enough timeout at the current baud before writing the switch command.
                _timeoutMs = Math.Max(_timeoutMs, RecommendTimeoutMs(oldBaud));
                ApplyPortTimeouts();

                SetBusy(true, "Writing HR299..303 + Save(HR12) ...");

                int targetId = (int)nudIdDec.Value;
                // A missing selection falls back to the current baud. A baud not in BAUD_TABLE
                // falls back to the current baud's index, and failing that to index 3, which is
                // 9600.
                int targetBaud = cbBaud.SelectedItem as int? ?? _baud;
                int targetBaudIndex = Array.IndexOf(BAUD_TABLE, targetBaud);

                if (targetBaudIndex < 0) targetBaudIndex = Array.IndexOf(BAUD_TABLE, _baud);
                if (targetBaudIndex < 0) targetBaudIndex = 3; // fallback 9600

                // The combo indexes map straight onto the HR302 and HR303 encodings; any other
                // index writes 0.
                ushort parityVal = (ushort)(cbParity.SelectedIndex == 1 ? 1 : (cbParity.SelectedIndex == 2 ? 2 : 0));
                ushort stopVal = (ushort)(cbStop.SelectedIndex == 1 ? 1 : 0);

                // Always write as RTU.
                ushort[] regsNew = new ushort[]
                {
                    (ushort)targetId,      // HR299 0x012B
                    0x0000,                // HR300 0x012C (0=RTU,1=ASCII)
                    (ushort)targetBaudIndex, // HR301 0x012D (0~9)
                    parityVal,             // HR302 0x012E (0=None,1=Odd,2=Even)
                    stopVal                // HR303 0x012F (0=1,1=2)
                };

                // Both the block write and the save are addressed to the old station ID, and the
                // port is still on the old line settings for both.
                if (!await Task.Run(() => ModbusRtu.WriteMultipleRegs(_port, (byte)oldSlaveId, HR_STATION_ID_NEW, regsNew, _timeoutMs)))
                {
                    RecordNoResponse("Write HR299..303 failed");
                    SetBusy(false, "Write comm failed.");
                    return;
                }

                ResetNoResponse();
                SetConnState(connected: true);

                // Modbus Rule: Minimum delay between frames in the same direction (≥ 3.5 Character Delay)
                await Task.Delay(CalcInterFrameDelayMs(oldBaud));

                // HR12 receives the save value 0xA55A, still at the old station and line settings,
                // before the PC side changes anything.
                if (!await Task.Run(() => ModbusRtu.WriteSingleReg(_port, (byte)oldSlaveId, HR_SAVE_CMD, 0xA55A, _timeoutMs)))
                {
                    RecordNoResponse("Save HR12 (0xA55A)");

                    SetBusy(false, "Save failed.");
                    return;
                }

                ResetNoResponse();
                SetConnState(connected: true);

                // Apply the new comm params to the PC side as well.
                Parity newParity = (parityVal == 1) ? Parity.Odd : ((parityVal == 2) ? Parity.Even : Parity.None);
                StopBits newStopBits = (cbStop.SelectedIndex == 1) ? StopBits.Two : StopBits.One;

                // The fields still hold the old values at this point. A station-only change also
                // sets this flag, which closes and reopens the port with unchanged line settings.
                bool reopenNeeded = (targetBaud != _baud) || (newParity != _parity) || (newStopBits != _stopBits) || (targetId != _slaveId);

                // The new values are committed before reopening, because ReopenWithSettingsAsync
                // and the verify read use these fields.
                _slaveId = targetId;
                _baud = targetBaud;
                _parity = newParity;
                _stopBits = newStopBits;

                if (reopenNeeded)
                {
                    SetBusy(true, "Applying new comm params (re-open) ...");

                    // Give the device time to switch before probing it.
                    await Task.Delay(CalcSwitchSettleDelayMs(oldBaud, targetBaud));

                    // Close and reopen the SerialPort with the new settings.
                    if (!await ReopenWithSettingsAsync(_baud, _parity, _stopBits, tries: 3))
                    {
                        // roll back to old settings if re-open fails
                        await ReopenWithSettingsAsync(oldBaud, oldParity, oldStop, tries: 2);

                        _slaveId = oldSlaveId;
                        _baud = oldBaud;
                        _parity = oldParity;
                        _stopBits = oldStop;

                        nudIdDec.Value = oldSlaveId;
                        cbBaud.SelectedItem = _baud;
                        cbParity.SelectedIndex = _parity == Parity.Odd ? 1 : (_parity == Parity.Even ? 2 : 0);
                        cbStop.SelectedIndex = _stopBits == StopBits.Two ? 1 : 0;
                        UpdateStationHex();

                        SetBusy(false, "Re-open failed. Rolled back.");
                        RecordNoResponse("Re-open with new settings failed");
                        return;
                    }

                    // Verify (with retry: first response may be delayed right after baud switch)
                    var verify = await VerifyReadCommWithRetryAsync(maxTries: 6, baseDelayMs: 200);

                    if (verify == null)
                    {
                        RecordNoResponse("Verify after switch failed");
                        SetBusy(false, "Switched, but verify failed.");
                        return;
                    }
                }

                // Verify product-name read: holding 2000..2007.
                {
                    // The product is checked at the new address even when no reopen was needed, so
                    // a station change that reached the wrong device is still caught.
                    var prodRegs = await Task.Run(() => ModbusRtu.ReadHolding(_port, (byte)_slaveId, HR_PRODUCT_BASE_NEW, 8, _timeoutMs));
                    if (prodRegs == null)
                    {
                        RecordNoResponse("Verify Product after switch");
                        SetBusy(false, "Switched, but product verify failed.");
                        return;
                    }

                    string actualProduct = ModbusRtu.RegsToAscii(prodRegs, 16).Trim();
                    tbProduct.Text = actualProduct;

                    if (!IsExpectedProductName(actualProduct))
                    {
                        HandleProductMismatch(actualProduct);
                        SetBusy(false, $"Detected different product: {actualProduct} (expected {_productHint}).");
                        return;
                    }
                }

                // UpdateStationHex refreshes the hex box and title from the spinner, which already
                // holds targetId.
                UpdateStationHex();

                tbCommSafety.Text = "DI-only";

                SetBusy(false, "Update OK.");
                SetConnState(connected: true);
            }
            catch (Exception ex)
            {
                RecordNoResponse($"ApplyComm: {ex.Message}");
                SetBusy(false, "Update error.");
            }
            finally
            {
                _ioLock.Release();
            }
        }

        private void UpdateStationHex()
        {
            int id = (int)nudIdDec.Value;
            tbIdHex.Text = $"0x{id:X2}";
            // The window title is rewritten on every spinner change, showing the spinner value
            // rather than the ID in use.
            Text = $"Utility - {_productHint} ({_com})  ID={id}";
        }

        private void UpdateBottomDiUi()
        {
            // The DI repaint is re-posted to the UI thread when called from elsewhere.
            if (InvokeRequired)
            {
                BeginInvoke(new Action(UpdateBottomDiUi));
                return;
            }
            if (lblDiNow == null) return;

            for (int i = 0; i < DI_COUNT; i++)
            {
                // Bit i of the mask lights label i. For example, a mask of 0x0001 lights only DI
                // 0.
                bool high = (_diState16 & (1 << i)) != 0;
                var l = lblDiNow[i];
                l.BackColor = high ? Color.LightGreen : SystemColors.Control;
                // A new Font is created only when the state changes; a lit input shows bold on
                // light green.
                if (l.Font.Bold != high) l.Font = new Font(l.Font, high ? FontStyle.Bold : FontStyle.Regular);
            }
        }
        private void SetBusy(bool busy, string status)
        {
            // _busy is assigned before the thread check, so PollOnceAsync sees the flag at once,
            // even when the UI changes below are deferred through BeginInvoke.
            _busy = busy;

            if (InvokeRequired)
            {
                BeginInvoke(new Action(() => SetBusy(busy, status)));
                return;
            }

            // The timer pauses while busy and restarts afterward unless closing. Before
            // StartPolling has run, pollTimer is null and both calls do nothing.
            if (busy) pollTimer?.Stop();
            else if (!_closing) pollTimer?.Start();

            // Disabling Back as well stops the port being closed in the middle of a write, save or
            // reopen sequence.
            btnCommRestore.Enabled = !busy;
            btnCommUpdate.Enabled = !busy;
            btnBack.Enabled = !busy;

            // Keep numeric detail inputs locked while busy
            nudIdDec.Enabled = !busy;
            cbBaud.Enabled = !busy;
            cbParity.Enabled = !busy;
            cbStop.Enabled = !busy;

            SetStatus(status);
        }

        private void SetStatus(string s)
        {
            if (InvokeRequired) { BeginInvoke(new Action(() => SetStatus(s))); return; }
            lblStatus.Text = s;
        }

        /// <summary>
        /// The position in this table is the value stored in HR301. For example, index 0 is 1200
        /// and index 9 is 115200, so the order must not change.
        /// </summary>
        private static readonly int[] BAUD_TABLE = { 1200, 2400, 4800, 9600, 14400, 19200, 28800, 38400, 57600, 115200 };

        // ============================================================
        // Split clamp helper
        // - Keeps SplitterDistance within Panel1/Panel2 MinSize limits.
        // ============================================================

        private void ClampSplitterDistance()
        {
            // Resize and SplitterMoved can fire during teardown, so a disposed or zero-width
            // container is ignored.
            if (splitMain == null || splitMain.IsDisposed) return;
            int totalW = splitMain.Width;
            if (totalW <= 0) return;

            int min1 = splitMain.Panel1MinSize;
            // The largest legal distance leaves room for Panel2 and the splitter. For example, a
            // width of 1100 gives 1100 - 600 - 6 = 494, so a distance of 520 is clamped to 494.
            int max1 = totalW - splitMain.Panel2MinSize - splitMain.SplitterWidth;
            // When the container is narrower than both minimums together, the distance is pinned
            // to Panel1's minimum.
            if (max1 < min1) max1 = min1;

            int clamped = Math.Max(min1, Math.Min(splitMain.SplitterDistance, max1));

            try
            {
                // Writing only on change avoids raising SplitterMoved again. The catch covers
                // SplitContainer rejecting a distance while its size is still settling.
                if (splitMain.SplitterDistance != clamped)
                    splitMain.SplitterDistance = clamped;
            }
            catch { /* ignored */ }
        }

        // ============================================================
        // Modbus RTU helpers
        // - return null/false on failure
        // ============================================================
        static class ModbusRtu
        {
            /// <summary>
            /// The method returns the registers, or null for any bad length, timeout, wrong
            /// address, exception reply, byte-count mismatch or CRC mismatch. Every exception is
            /// caught and also becomes null.
            /// </summary>
            public static ushort[]? ReadHolding(SerialPort sp, byte slave, ushort start, ushort qty, int timeoutMs)
            {
                try
                {
                    // Modbus function 03 allows 1..125 registers per request; other counts are
                    // refused before anything is sent.
                    if (qty < 1 || qty > 125) return null;

                    sp.ReadTimeout = timeoutMs;
                    sp.WriteTimeout = timeoutMs;

                    // Leftover bytes from an earlier late or partial reply are dropped, so the
                    // response parsing starts at this request's frame.
                    try { sp.DiscardInBuffer(); } catch { }

                    // The request is 8 bytes: address, function, start high/low, quantity
                    // high/low, then the CRC low byte first, as Modbus RTU requires.
                    var req = new byte[8];
                    req[0] = slave;
                    req[1] = 0x03;
                    req[2] = (byte)(start >> 8);
                    req[3] = (byte)(start & 0xFF);
                    req[4] = (byte)(qty >> 8);
                    req[5] = (byte)(qty & 0xFF);

                    ushort crc = Crc16(req, 0, 6);
                    req[6] = (byte)(crc & 0xFF);
                    req[7] = (byte)(crc >> 8);

                    sp.Write(req, 0, req.Length);

                    // The three header bytes come first, because the byte count in the third one
                    // sets how much follows. For qty 8, bc is 16, so 18 more bytes are read for a
                    // 21-byte frame; an exception reply has only its CRC left.
                    int b1 = sp.ReadByte(); if (b1 < 0) return null;
                    int b2 = sp.ReadByte(); if (b2 < 0) return null;
                    int bc = sp.ReadByte(); if (bc < 0) return null;

                    int toRead = (b2 & 0x80) != 0 ? 2 : bc + 2;
                    var data = new byte[3 + toRead];
                    data[0] = (byte)b1; data[1] = (byte)b2; data[2] = (byte)bc;
                    if (!ReadExact(sp, data, 3, toRead)) return null;

                    if (data[0] != slave) return null;
                    // A function code with the high bit set (0x83) marks an exception reply and
                    // gives null.
                    if (data[1] == 0x83) return null;
                    if (data[1] != 0x03) return null;
                    // The byte count must equal twice the requested quantity. For example, 5
                    // registers must report 10.
                    if (data[2] != qty * 2) return null;

                    // The received CRC is assembled low byte first and compared with one computed
                    // over every byte before it.
                    ushort rxCrc = (ushort)(data[data.Length - 2] | (data[data.Length - 1] << 8));
                    ushort calc = Crc16(data, 0, data.Length - 2);
                    if (rxCrc != calc) return null;

                    // Each register is big-endian. For example, bytes 0x01 0x2B give 299.
                    var regs = new ushort[qty];
                    for (int i = 0; i < qty; i++)
                        regs[i] = (ushort)((data[3 + i * 2] << 8) | data[3 + i * 2 + 1]);

                    return regs;
                }
                catch { return null; }
            }

            // Modbus RTU Read Coils (Function 01) - DI-only modules (A-1151)
            public static bool[]? ReadCoils(SerialPort sp, byte slave, ushort start, ushort qty, int timeoutMs)
            {
                try
                {
                    // Modbus function 01 allows 1..2000 coils per request.
                    if (qty < 1 || qty > 2000) return null;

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

                    ushort crc = Crc16(req, 0, 6);
                    req[6] = (byte)(crc & 0xFF);
                    req[7] = (byte)(crc >> 8);

                    sp.Write(req, 0, req.Length);

                    int b1 = sp.ReadByte(); if (b1 < 0) return null;
                    int b2 = sp.ReadByte(); if (b2 < 0) return null;
                    int bc = sp.ReadByte(); if (bc < 0) return null;

                    // An exception reply has only its CRC left.
                    int toRead = (b2 & 0x80) != 0 ? 2 : bc + 2;
                    var data = new byte[3 + toRead];
                    data[0] = (byte)b1; data[1] = (byte)b2; data[2] = (byte)bc;
                    if (!ReadExact(sp, data, 3, toRead)) return null;

                    if (data[0] != slave) return null;
                    if (data[1] == 0x81) return null;
                    if (data[1] != 0x01) return null;

                    // Coils are packed eight per byte, rounded up. For example, 16 coils need (16
                    // + 7) / 8 = 2 data bytes, giving a 7-byte reply.
                    int expectedBytes = (qty + 7) / 8;
                    if (data[2] != expectedBytes) return null;

                    ushort rxCrc = (ushort)(data[data.Length - 2] | (data[data.Length - 1] << 8));
                    ushort calc = Crc16(data, 0, data.Length - 2);
                    if (rxCrc != calc) return null;

                    var bits = new bool[qty];
                    for (int i = 0; i < qty; i++)
                    {
                        // Coil i is bit i % 8 of data byte i / 8, least significant bit first. For
                        // example, coil 9 is bit 1 of the second data byte.
                        int byteIndex = 3 + (i / 8);
                        int bit = i % 8;
                        bits[i] = (data[byteIndex] & (1 << bit)) != 0;
                    }
                    return bits;
                }
                catch { return null; }
            }

            /// <summary>
            /// A normal function-06 reply echoes the 8-byte request, so success requires the same
            /// address, function, register and value plus a valid CRC.
            /// </summary>
            public static bool WriteSingleReg(SerialPort sp, byte slave, ushort reg, ushort val, int timeoutMs)
            {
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
                    ushort crc = Crc16(req, 0, 6);
                    req[6] = (byte)(crc & 0xFF);
                    req[7] = (byte)(crc >> 8);

                    sp.Write(req, 0, req.Length);

                    // The reply is read as exactly 8 bytes. A shorter exception reply ends in a
                    // read timeout inside ReadExact and returns false.
                    var resp = new byte[8];
                    if (!ReadExact(sp, resp, 0, 8)) return false;

                    if (resp[0] != slave) return false;
                    if (resp[1] == 0x86) return false;
                    if (resp[1] != 0x06) return false;

                    ushort rxCrc = (ushort)(resp[6] | (resp[7] << 8));
                    ushort calc = Crc16(resp, 0, 6);
                    if (rxCrc != calc) return false;

                    // Bytes 2..5 carry the register and value, and must match what was sent.
                    for (int i = 2; i <= 5; i++)
                        if (resp[i] != req[i]) return false;

                    return true;
                }
                catch { return false; }
            }



            // Modbus RTU Write Multiple Registers (Function 16 / 0x10)
            // All comm registers are written in one transfer.
            public static bool WriteMultipleRegs(SerialPort sp, byte slave, ushort startReg, ushort[] values, int timeoutMs)
            {
                try
                {
                    // A null or empty array, or more than 123 registers (the function 16 limit),
                    // returns false without sending.
                    if (values == null || values.Length < 1 || values.Length > 123)
                        return false;

                    sp.ReadTimeout = timeoutMs;
                    sp.WriteTimeout = timeoutMs;
                    try { sp.DiscardInBuffer(); } catch { }

                    int qty = values.Length;
                    int byteCount = qty * 2;

                    // req = [addr][0x10][startHi][startLo][qtyHi][qtyLo][byteCount][data...][crcLo][crcHi]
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

                    // normal response length is always 8 bytes
                    var resp = new byte[8];
                    if (!ReadExact(sp, resp, 0, 8)) return false;

                    if (resp[0] != slave) return false;
                    if (resp[1] == 0x90) return false;          // exception
                    if (resp[1] != 0x10) return false;

                    ushort rxCrc = (ushort)(resp[6] | (resp[7] << 8));
                    ushort calc = Crc16(resp, 0, 6);
                    if (rxCrc != calc) return false;

                    // The echoed start address and quantity must match the request; the written
                    // values are not echoed back.
                    if (resp[2] != req[2] || resp[3] != req[3] || resp[4] != req[4] || resp[5] != req[5])
                        return false;

                    return true;
                }
                catch { return false; }
            }
            /// <summary>
            /// Each register gives two characters, high byte first. The result is cut to maxBytes,
            /// and NUL padding becomes spaces so callers can Trim it. Encoding.ASCII turns bytes
            /// above 0x7F into '?'.
            /// </summary>
            public static string RegsToAscii(ushort[] regs, int maxBytes)
            {
                var bytes = new byte[regs.Length * 2];
                for (int i = 0; i < regs.Length; i++)
                {
                    bytes[i * 2] = (byte)(regs[i] >> 8);
                    bytes[i * 2 + 1] = (byte)(regs[i] & 0xFF);
                }
                // maxBytes only truncates. For example, 8 registers with maxBytes 16 are kept
                // whole, while 12 registers with maxBytes 8 would keep only the first 4.
                if (bytes.Length > maxBytes)
                    bytes = bytes.Take(maxBytes).ToArray();
                return Encoding.ASCII.GetString(bytes).Replace('\0', ' ');
            }

            /// <summary>
            /// SerialPort.Read may return fewer bytes than asked, so this loops until count bytes
            /// arrive. A timeout or any other exception returns false instead of a partial buffer.
            /// </summary>
            private static bool ReadExact(SerialPort sp, byte[] buf, int offset, int count)
            {
                int read = 0;
                while (read < count)
                {
                    int r;
                    try { r = sp.Read(buf, offset + read, count - read); }
                    catch { return false; }
                    if (r <= 0) return false;
                    read += r;
                }
                return true;
            }

            /// <summary>
            /// This is the reflected Modbus CRC-16: it starts at 0xFFFF, XORs in each byte, then
            /// shifts right eight times, XORing 0xA001 whenever the bit shifted out is 1. Callers
            /// store the result low byte first.
            /// </summary>
            private static ushort Crc16(byte[] data, int offset, int len)
            {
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
        }
    }
}
