/*
 * Runs a Windows Forms debug window that talks Modbus RTU to one slave over an already-open
 * SerialPort. It reads and writes the slave's comm parameters, identity strings, fail-safe and
 * power-up output masks, and live coils. The nested ModbusRtu helper builds and parses every
 * frame, and each call runs on a worker thread through Task.Run. The form methods that call it
 * hold the single _ioLock semaphore, so polling and button actions never put interleaved frames on
 * the bus. A 300 ms UI timer drives PollOnceAsync, which skips its turn whenever _busy is set or
 * the lock is taken; SetBusy sets that flag and also stops and restarts the timer. Link health is
 * kept in _linkDown and a no-response streak, and after any outage the product string is read
 * again before live updates resume.
 */
using System;
using System.Drawing;
using System.IO.Ports;
using System.Text;
using System.Windows.Forms;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;

namespace SelviNia
{
    /// <summary>
    /// All handlers share the port settings held in _slaveId, _baud, _parity, _stopBits and
    /// _timeoutMs. Every request uses this local copy. It changes only after a successful read or
    /// write, and ApplyCommAsync puts the old values back if reopening with new settings fails. The
    /// constructor must build controls before wiring handlers, because Wire and SetupSplitClamp
    /// attach to fields that BuildUi assigns. The Shown handler reads everything once before
    /// polling starts.
    /// </summary>
    public class A1160DeviceForm : Form
    {
        // =========================================================
        // A-1160 Serial (Holding/Coils) Debug UI
        // - Bottom DO/DI rows (Immediate)
        // - Comm / CFS / Power-up / Identity panels
        // - Serial I/O safety: re-check IsOpen, short-lock, one-shot retry only on link loss
        // - Comm parameter switching: optimized with conservative delays
        // =========================================================

        private const int DO_COUNT = 4;
        private const int DI_COUNT = 8;
        /// <summary>
        /// Fixed pixel heights for the comm and identity rows of the left column. BuildLeftComm
        /// fits its eight 30 px rows plus one 44 px button row (284 px) inside the first block,
        /// leaving room for the group box title and padding.
        /// </summary>
        private const int TOP_BLOCK_H = 340;
        private const int IDENTITY_BLOCK_H = 150;

        // -------- Serial fields --------
        private readonly System.IO.Ports.SerialPort _port;
        private readonly string _com;
        /// <summary>
        /// The station address used in every request frame. It is cast to byte at each call, so it
        /// stays within 1..255 as long as it comes from the NumericUpDown or from a register value
        /// that has passed the range check in ReadAllAsync.
        /// </summary>
        private int _slaveId;
        private int _baud;
        private Parity _parity;
        private StopBits _stopBits;
        /// <summary>
        /// The serial read/write timeout in milliseconds. Each path that changes the baud raises it
        /// to at least RecommendTimeoutMs of that baud, and it is never lowered once raised.
        /// </summary>
        private int _timeoutMs;
        private readonly string _productHint;
        /// <summary>
        /// Set first by FormClosing and by the Back button, so poll ticks, status updates and timer
        /// restarts that arrive while the form is closing become no-ops instead of touching
        /// disposed controls.
        /// </summary>
        private volatile bool _closing = false;
        /// <summary>
        /// This is read by PollOnceAsync from the timer tick. It is written in SetBusy before any
        /// marshalling to the UI thread, so a poll sees the new value at once.
        /// </summary>
        private volatile bool _busy = false;          // background activity lock
        /// <summary>
        /// The WinForms timer does not wait for an async tick handler to finish. A slow poll could
        /// therefore overlap the next tick, and Interlocked.Exchange on this flag lets only one run
        /// at a time.
        /// </summary>
        private int _pollInFlight = 0;                // reentrancy guard (1 = in-flight)
        /// <summary>
        /// When true, the next successful coil read in PollOnceAsync re-checks the product string
        /// before live updates resume.
        /// </summary>
        private volatile bool _linkDown = false;      // true when communication is currently broken
        private const int NO_RESP_LIMIT = 5;          // shown in the no-response status as the streak limit
        /// <summary>
        /// It is changed only through Interlocked. It grows by one per failed exchange and is reset
        /// to zero by ResetNoResponse, and the poll path treats any value above zero like a down
        /// link.
        /// </summary>
        private int _noRespStreak = 0;                // consecutive no-response counter
        /// <summary>
        /// Clears the failure streak after a successful exchange. It touches the status bar and
        /// connection label only if the link had been down or a failure had been counted. Because
        /// of this, every healthy poll does not overwrite whatever status an operation last
        /// reported.
        /// </summary>
        private void ResetNoResponse(string recoveredStatus = null)
        {
            // Exchange returns the old streak and zeroes it in one step. This lets the recovery
            // test below use the value from before the reset.
            int prev = Interlocked.Exchange(ref _noRespStreak, 0);
            if (_linkDown || prev > 0)
            {
                _linkDown = false;
                SetConnState(true);
                SetStatus(string.IsNullOrWhiteSpace(recoveredStatus) ? "Reconnected. Live polling resumed." : recoveredStatus);
            }
        }
        /// <summary>
        /// Counts one failed exchange and shows the running count with the context text. For
        /// example, the third missed poll in a row shows "No response (3/5) - Poll ReadCoils". The
        /// link is marked down at the first miss, not when the limit is reached.
        /// </summary>
        private void RecordNoResponse(string context)
        {
            // After closing starts, the form's controls may already be disposed, so failures are
            // not reported.
            if (_closing)
                return;
            int streak = Interlocked.Increment(ref _noRespStreak);
            _linkDown = true;
            SetConnState(false);
            SetStatus($"No response ({streak}/{NO_RESP_LIMIT}) - {context}");
        }
        /// <summary>
        /// Marks the link down with a free-text reason, used for exceptions and unrecoverable
        /// states. Unlike RecordNoResponse, it leaves the streak unchanged.
        /// </summary>
        private void MarkLinkDown(string reason)
        {
            if (_closing)
                return;
            _linkDown = true;
            SetConnState(false);
            SetStatus("Disconnected - " + reason);
        }

        /// <summary>
        /// Reduces a product name to uppercase letters and digits only, so spacing, hyphens and
        /// case do not affect comparison. For example, " ab-12 x " becomes "AB12X". Null or
        /// whitespace input gives an empty string.
        /// </summary>
        private static string NormalizeProductName(string s)
        {
            if (string.IsNullOrWhiteSpace(s))
                return string.Empty;
            // Trim runs before the filter only for clarity of intent; the char.IsLetterOrDigit
            // filter would drop surrounding spaces anyway.
            return new string(s.Trim().ToUpperInvariant().Where(char.IsLetterOrDigit).ToArray());
        }

        // Some A-10xx modules expose distinct product names; this check keeps the A-1160 debug
        // screen attached to the intended product family during live polling / startup.
        private bool IsExpectedProductName(string actualProduct)
        {
            // Both sides are normalized the same way, so a hint typed with a hyphen still matches
            // the compact name the device returns.
            string actual = NormalizeProductName(actualProduct);
            string expected = NormalizeProductName(_productHint);
            // An empty reading or an empty hint never counts as a match. A blank product register
            // therefore counts as a different product, not as a pass.
            if (string.IsNullOrEmpty(actual) || string.IsNullOrEmpty(expected))
                return false;

            // When the normalized hint is the default family name, one other normalized product
            // name is also accepted. Every other hint needs an exact normalized match.
            if (expected == "A1160")
                return actual == "A1160" || actual == "A1060";

            return actual == expected;
        }

        // Read product string at 0x07D0, 8 regs -> ASCII
        // Note: ModbusRtu.ReadHolding() expects port to be open.
        private async Task<string> ReadProductStringAsync()
        {
            // Address 0x07D0 is decimal 2000, the same product block that ReadAllAsync reads.
            // Eight registers give 16 ASCII bytes. This method does not take _ioLock itself, so
            // callers must already hold it.
            var regsProduct = await Task.Run(
                () => ModbusRtu.ReadHolding(_port, (byte)_slaveId, HR_ID_PRODUCT_BASE, 8, _timeoutMs)
            );
            // A null result from the helper means a timeout, an exception frame or a bad CRC;
            // callers count it as no response.
            if (regsProduct == null) return null;
            // Trim removes the spaces that RegsToAscii puts in place of NUL padding.
            return ModbusRtu.RegsToAscii(regsProduct, 16).Trim();
        }

        // Mismatch forces the disconnected state.
        private bool HandleProductMismatch(string actualProduct)
        {
            // A wrong product is treated as a down link, so the next poll will re-read the product
            // instead of showing coil states from an unexpected device.
            _linkDown = true;
            SetConnState(false);

            string ap = string.IsNullOrWhiteSpace(actualProduct) ? "Unknown" : actualProduct.Trim();
            SetStatus($"Detected different product: {ap} (expected {_productHint}).");
            // It always returns false, so a caller could use the result as a pass/fail value.
            return false;
        }

        // Global serial I/O lock: all Modbus transactions must run under this lock
        // This prevents UI actions and polling from interleaving on the same SerialPort/bus.
        private readonly SemaphoreSlim _ioLock = new(1, 1);

        /// <summary>
        /// Takes over an open SerialPort owned elsewhere and closes it when the form closes or Back
        /// is pressed. The comm arguments become the first local copy of the device settings. They
        /// are later replaced by what the device reports in ReadAllAsync.
        /// </summary>
        public A1160DeviceForm(SerialPort activePort, string com, int slaveId, int baud, Parity parity, StopBits stopBits, int timeoutMs, string productHint)
        {
            _port = activePort;
            _com = com;
            _slaveId = slaveId;
            _baud = baud;
            _parity = parity;
            _stopBits = stopBits;
            _timeoutMs = timeoutMs;
            _productHint = string.IsNullOrWhiteSpace(productHint) ? "A-1160" : productHint;

            // Auto recommend timeout by baud
            _timeoutMs = Math.Max(_timeoutMs, RecommendTimeoutMs(_baud));
            // Pushes the raised timeout onto the port before any exchange. With a 2400 baud port
            // and a 1000 ms argument, the timeout becomes 2500 ms.
            ApplyPortTimeouts();

            Text = $"A-1160 Debug - {_productHint} ({_com})  ID={_slaveId}";
            StartPosition = FormStartPosition.CenterParent;
            AutoScaleMode = AutoScaleMode.Dpi;
            Font = new Font("Segoe UI", 10f);
            ClientSize = new Size(1120, 600);
            MinimumSize = new Size(1120, 600);

            // The order matters: Wire and SetupSplitClamp dereference controls and splitMain that
            // only exist after BuildUi.
            BuildUi();
            Wire();
            SetupSplitClamp();

            // Closing stops the timer before the port closes, so no new poll starts on a closed
            // port. _closing is set first so an in-flight poll bails out after its current await.
            FormClosing += (_, __) =>
            {
                // Later checks in polling, RecordNoResponse and SetBusy depend on this flag being
                // set before the port goes away.
                _closing = true;
                StopPolling();
                // Close errors are ignored, since the form is going away in any case.
                try { if (_port != null && _port.IsOpen) _port.Close(); } catch { }
            };

            // The first full read runs before the timer exists. When ReadAllAsync calls
            // SetBusy(false), pollTimer is still null and nothing starts early.
            Shown += async (_, __) =>
            {
                // The label is set optimistically here; ReadAllAsync switches it to disconnected
                // if the first exchange fails.
                SetConnState(true);
                SetStatus("Connected. Reading device info...");
                // The read goes through SafeRunAsync, so an exception here only marks the link
                // down and does not crash the async event handler.
                await SafeRunAsync(ReadAllAsync, "ReadAll");

                // Start polling only when not closing.
                if (!_closing)
                    StartPolling();
            };
        }

        /// <summary>
        /// Gives a minimum timeout per baud band: up to 1200 gives 4000 ms, up to 2400 gives 2500
        /// ms, up to 4800 gives 1800 ms, and anything faster gives 900 ms. Callers always combine
        /// it with Math.Max, so it only ever raises _timeoutMs.
        /// </summary>
        private static int RecommendTimeoutMs(int baud)
        {
            if (baud <= 1200) return 4000;
            if (baud <= 2400) return 2500;
            if (baud <= 4800) return 1800;
            return 900;
        }

        /// <summary>
        /// Copies _timeoutMs to both port timeouts. Errors are swallowed because property setters
        /// can throw when the port is in a transitional or disposed state.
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
        /// Re-clamps the splitter on every event that can push it outside the space left by the two
        /// panel minimum sizes. The Shown handler uses BeginInvoke so the clamp runs after the
        /// first layout pass has given splitMain its real width.
        /// </summary>
        private void SetupSplitClamp()
        {
            // The form's constructor also adds a Shown handler; both run when the form first
            // appears.
            Shown += (_, __) => BeginInvoke(new Action(ClampSplitter));
            Resize += (_, __) => ClampSplitter();
            splitMain.Resize += (_, __) => ClampSplitter();
            splitMain.SplitterMoved += (_, __) => ClampSplitter();
        }

        /// <summary>
        /// Builds the whole control tree. Row 0 of the root holds a left/right split, and row 1 is
        /// a 32 px status bar. The left side holds comm and identity, and the right side holds the
        /// CFS and power-up tabs above the live DI/DO panels. It ends by painting the DI/DO panels
        /// from the zeroed state fields.
        /// </summary>
        private void BuildUi()
        {
            // Root: vertical layout (main content + status)
            // Row0 fills remaining height; Row1 is a fixed-height status bar.
            var root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 2,
                Padding = new Padding(10)
            };
            // The percent row takes all height left after the absolute 32 px status row, so the
            // status bar never shrinks when the window is resized.
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 32f));
            Controls.Add(root);

            // Main SplitContainer (Left = Comm+Identity, Right = Tabs+Bottom panels)
            splitMain = new SplitContainer
            {
                Dock = DockStyle.Fill,
                Orientation = Orientation.Vertical,   // Left/Right split
                SplitterWidth = 6
            };
            // The split goes into cell (0,0) of the root and the status bar into (0,1) below.
            root.Controls.Add(splitMain, 0, 0);

            // Prevent panels from becoming too small
            splitMain.Panel1MinSize = 430; // Left panel min width
            // Together with the 6 px splitter, the minimums need 430 + 600 + 6 = 1036 px. This
            // fits the 1100 px left inside the 1120 px minimum client width after the root's 10 px
            // padding on each side.
            splitMain.Panel2MinSize = 600; // Right panel min width

            // The inner padding keeps the two sides 16 px apart around the splitter.
            leftPanel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(0, 0, 8, 0) };
            rightPanel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(8, 0, 0, 0) };

            splitMain.Panel1.Controls.Add(leftPanel);
            splitMain.Panel2.Controls.Add(rightPanel);

            // Left: Comm group + Identity group
            var leftLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 3
            };
            // The first two rows are fixed and the third takes the rest, so extra window height
            // does not stretch the comm or identity grids.
            leftLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, TOP_BLOCK_H));
            leftLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, IDENTITY_BLOCK_H));
            // Row[2]: absorbs all remaining height
            leftLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            leftPanel.Controls.Add(leftLayout);

            // The comm group is filled by BuildLeftComm and the identity group by
            // BuildLeftIdentity, which both need these fields assigned first.
            gbComm = new GroupBox
            {
                Text = "1160 Modbus",
                Dock = DockStyle.Fill,
                Padding = new Padding(10)
            };

            gbIdentity = new GroupBox
            {
                Text = "Identity",
                Dock = DockStyle.Fill,
                Padding = new Padding(10)
            };

            // Put Comm and Identity into separate rows with fixed/managed heights
            leftLayout.Controls.Add(gbComm, 0, 0);
            // Identity goes in row 1, just below the comm block in row 0.
            leftLayout.Controls.Add(gbIdentity, 0, 1);

            BuildLeftComm();
            BuildLeftIdentity();

            // Right: tabs on top, DI/DO panels below
            var rightLayout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2 };
            // The tab row is fixed at 340 px, and the DI/DO panels share whatever height remains.
            rightLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 340f));
            rightLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            rightPanel.Controls.Add(rightLayout);

            tabs = new TabControl { Dock = DockStyle.Fill };
            tabCfs = new TabPage("Comm. Fail Safe");
            tabPwr = new TabPage("Power-up Output");
            tabs.TabPages.Add(tabCfs);
            tabs.TabPages.Add(tabPwr);
            rightLayout.Controls.Add(tabs, 0, 0);

            BuildTabCfs();
            BuildTabPwr();

            // DI/DO bottom panel: two rows sharing the remaining height (45% / 55%)
            var bottomOuter = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, Padding = new Padding(0, 4, 0, 0) };
            // The two percentages split the leftover height between the DI panel (45%) and the DO
            // panel (55%).
            bottomOuter.RowStyles.Add(new RowStyle(SizeType.Percent, 45f));
            bottomOuter.RowStyles.Add(new RowStyle(SizeType.Percent, 55f));
            rightLayout.Controls.Add(bottomOuter, 0, 1);

            // These titles state the function codes used: DI comes from the FC01 coil poll, and
            // each DO click sends one FC05 write.
            gbDiNow = new GroupBox
            {
                Text = "Digital Input (Read-only / FC01)",
                Dock = DockStyle.Fill,
                Padding = new Padding(6)
            };
            gbDoNow = new GroupBox
            {
                Text = "Digital Output (Immediate / FC05)",
                Dock = DockStyle.Fill,
                Padding = new Padding(6)
            };
            // Opposite top and bottom margins leave a 6 px gap between the two groups, with no gap
            // at the outer edges.
            gbDiNow.Margin = new Padding(3, 0, 3, 3);
            gbDoNow.Margin = new Padding(3, 3, 3, 0);
            bottomOuter.Controls.Add(gbDiNow, 0, 0);  // DI on top
            bottomOuter.Controls.Add(gbDoNow, 0, 1);  // DO on bottom

            BuildBottomDi();
            BuildBottomDo();
            // ---- Status Bar (bottom) ----
            statusBar = new Panel
            {
                Dock = DockStyle.Fill
            };

            // This label fills whatever width lblConn leaves on the right.
            lblStatus = new Label
            {
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                Text = "Ready."
            };

            // This label always shows either Connected or Disconnected once SetConnState has run.
            // It starts with a placeholder.
            lblConn = new Label
            {
                Dock = DockStyle.Right,
                Width = 180,
                TextAlign = ContentAlignment.MiddleRight,
                Text = "Connecting...",
                Font = new Font(Font.FontFamily, 10f, FontStyle.Bold)
            };

            // lblStatus is added before lblConn. Docking then gives the right-docked lblConn its
            // 180 px first, and the filled label takes the rest.
            statusBar.Controls.Add(lblStatus);
            statusBar.Controls.Add(lblConn);

            root.Controls.Add(statusBar, 0, 1);

            // Paints the DI/DO controls from _doState and _diState8, which are still zero here, so
            // every channel starts in the off color.
            UpdateBottomDiDoUi();
        }

        // ---------- Left Comm UI ----------
        private void BuildLeftComm()
        {
            // Grid: Left Label + Right NUD
            var layout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 10,
                Padding = new Padding(0)
            };
            // The label column is fixed at 130 px, so every input in the second column shares the
            // same left edge.
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 130f)); // label
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f)); // input
            // Rows 0..7 hold the Station through Comm Safety rows, each 30 px tall.
            for (int i = 0; i < 8; i++)
                layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 30f));
            // Row 8: action buttons (44px); row 9 absorbs the remaining height.
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 44f));
            // Row 9 takes the leftover height, so the button row stays 44 px tall.
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            gbComm.Controls.Add(layout);

            // Station ID (decimal + hex form)
            layout.Controls.Add(new Label { Text = "Station", AutoSize = true, Padding = new Padding(0, 6, 0, 0) }, 0, 0);
            // Use an explicit 4-column mini layout for "Station" so the StationID textbox's left edge
            // lines up exactly with the other comm controls (which use the 2-column grid).
            // Columns: 0=Hex label, 1=Hex textbox, 2=Dec label, 3=Dec numeric

            var stationGrid = new TableLayoutPanel
            {
                ColumnCount = 4,
                RowCount = 1,
                Width = 240,
                Height = 28,
                Margin = new Padding(0),
                Padding = new Padding(0, 0, 0, 0),
                Anchor = AnchorStyles.Top | AnchorStyles.Left
            };

            // Match the same column sizing for label+input pair
            stationGrid.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));            // Hex label
            // The fixed 70 px and 90 px columns plus the two auto-sized labels must fit inside the
            // 240 px width given to stationGrid.
            stationGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 70f));       // Hex textbox
            stationGrid.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));            // Dec label
            stationGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 90f));       // Dec counter (wider)

            var hexLabel = new Label
            {
                Text = "Hex",
                AutoSize = true,
                Padding = new Padding(0, 5, 6, 0),
                Margin = new Padding(0)
            };

            tbIdHex = new TextBox
            {
                Width = 70,
                ReadOnly = true,
                Margin = new Padding(0, 1, 0, 0)
            };

            var decLabel = new Label
            {
                Text = "Dec",
                AutoSize = true,
                Padding = new Padding(8, 5, 6, 0),
                Margin = new Padding(0)
            };

            // Limited to 1..255, so any value cast to byte for a request frame fits. Setting Value
            // to a _slaveId outside that range would throw.
            nudIdDec = new NumericUpDown
            {
                Minimum = 1,
                Maximum = 255,
                Value = _slaveId,
                Width = 90,
                Margin = new Padding(0, 1, 0, 0)
            };
            // The alignment only affects how the number is shown; the value is unchanged.
            nudIdDec.TextAlign = HorizontalAlignment.Left;

            stationGrid.Controls.Add(hexLabel, 0, 0);
            stationGrid.Controls.Add(tbIdHex, 1, 0);
            stationGrid.Controls.Add(decLabel, 2, 0);
            stationGrid.Controls.Add(nudIdDec, 3, 0);

            layout.Controls.Add(stationGrid, 1, 0);

            layout.Controls.Add(new Label { Text = "Baud Rate", AutoSize = true, Padding = new Padding(0, 6, 0, 0) }, 0, 1);

            // DropDownList allows only rates from BAUD_TABLE, so ApplyCommAsync always finds a
            // table index unless nothing is selected.
            cbBaud = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Width = 240
            };
            // Items are boxed ints. Selecting with an int works because item lookup compares
            // values with Equals, and ApplyCommAsync reads the choice back with a pattern match to
            // int.
            cbBaud.Items.AddRange(BAUD_TABLE.Cast<object>().ToArray());
            // If _baud is not in BAUD_TABLE, nothing is selected, and ApplyCommAsync then falls
            // back to the current _baud.
            cbBaud.SelectedItem = _baud;
            layout.Controls.Add(cbBaud, 1, 1);

            layout.Controls.Add(new Label { Text = "Parity", AutoSize = true, Padding = new Padding(0, 6, 0, 0) }, 0, 2);
            cbParity = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 240 };
            cbParity.Items.AddRange(new object[] { "None", "Odd", "Even" });
            // Index order None=0, Odd=1, Even=2 matches the register values that ReadAllAsync
            // decodes and ApplyCommAsync writes.
            cbParity.SelectedIndex = _parity == Parity.Even ? 2 : (_parity == Parity.Odd ? 1 : 0);
            layout.Controls.Add(cbParity, 1, 2);

            layout.Controls.Add(new Label { Text = "Data Bit", AutoSize = true, Padding = new Padding(0, 6, 0, 0) }, 0, 3);
            // Read-only: eight data bits are shown but never sent to the device or applied to the
            // port.
            tbDataBits = new TextBox { Width = 240, ReadOnly = true, Text = "8" };
            layout.Controls.Add(tbDataBits, 1, 3);

            layout.Controls.Add(new Label { Text = "Stop Bit", AutoSize = true, Padding = new Padding(0, 6, 0, 0) }, 0, 4);
            cbStop = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 240 };
            cbStop.Items.AddRange(new object[] { "1", "2" });
            // Index 1 means two stop bits. This is the same 0/1 coding that EncodeStopBitsSpec
            // writes.
            cbStop.SelectedIndex = (_stopBits == StopBits.Two) ? 1 : 0;
            layout.Controls.Add(cbStop, 1, 4);

            layout.Controls.Add(new Label { Text = "Protocol", AutoSize = true, Padding = new Padding(0, 6, 0, 0) }, 0, 5);
            cbProtocol = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 240 };
            cbProtocol.Items.AddRange(new object[] { "Modbus-RTU", "Modbus-ASCII" });
            cbProtocol.SelectedIndex = 0;
            // Disabled so the user cannot pick ASCII framing; SetBusy never re-enables it.
            cbProtocol.Enabled = false; // fixed RTU
            layout.Controls.Add(cbProtocol, 1, 5);

            layout.Controls.Add(new Label { Text = "Firmware", AutoSize = true, Padding = new Padding(0, 6, 0, 0) }, 0, 6);
            tbFirmware = new TextBox { Width = 240, ReadOnly = true, Text = "N/A" };
            layout.Controls.Add(tbFirmware, 1, 6);

            layout.Controls.Add(new Label { Text = "Comm Safety", AutoSize = true, Padding = new Padding(0, 6, 0, 0) }, 0, 7);
            tbCommSafety = new TextBox { Width = 240, ReadOnly = true, Text = "N/A" };
            layout.Controls.Add(tbCommSafety, 1, 7);

            // Action buttons (Restore / Update / Back)
            var actions = new FlowLayoutPanel
            {
                AutoSize = true,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                Dock = DockStyle.None,
                Anchor = AnchorStyles.Top | AnchorStyles.Left,
                Padding = new Padding(0, 2, 0, 0),
                Margin = new Padding(0)
            };
            // The three buttons share row 8 through a flow panel that spans both grid columns.
            btnCommRestore = new Button { Text = "Restore", Width = 100, Height = 34, Margin = new Padding(0, 0, 10, 0) };
            btnCommUpdate = new Button { Text = "Update", Width = 100, Height = 34, Margin = new Padding(0, 0, 10, 0) };
            btnBack = new Button { Text = "Back", Width = 100, Height = 34, Margin = new Padding(0, 0, 0, 0) };
            actions.Controls.Add(btnCommRestore);
            actions.Controls.Add(btnCommUpdate);
            actions.Controls.Add(btnBack);
            // SetColumnSpan widens the panel in row 8 across the grid.
            layout.Controls.Add(actions, 0, 8);
            layout.SetColumnSpan(actions, 2);

            // Fills the hex box from the initial Dec value before any handler is wired.
            UpdateStationHex();
        }

        // ---------- Left Identity UI ----------
        private void BuildLeftIdentity()
        {
            // Use a 2-column TableLayout to avoid manual positioning
            var tbl = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 3,
                AutoSize = false
            };
            // Three fixed 34 px rows for product, version and serial, with the values in a filled
            // second column.
            tbl.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 120f));
            tbl.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            tbl.RowStyles.Add(new RowStyle(SizeType.Absolute, 34f));
            tbl.RowStyles.Add(new RowStyle(SizeType.Absolute, 34f));
            tbl.RowStyles.Add(new RowStyle(SizeType.Absolute, 34f));

            gbIdentity.Controls.Add(tbl);

            tbl.Controls.Add(new Label { Text = "Product", AutoSize = true, Padding = new Padding(0, 6, 0, 0) }, 0, 0);
            // The identity text boxes are read-only and are filled only by ReadAllAsync and the
            // product checks.
            tbProduct = new TextBox { ReadOnly = true, Dock = DockStyle.Fill };
            tbl.Controls.Add(tbProduct, 1, 0);

            tbl.Controls.Add(new Label { Text = "Version", AutoSize = true, Padding = new Padding(0, 6, 0, 0) }, 0, 1);
            tbVersion = new TextBox { ReadOnly = true, Dock = DockStyle.Fill };
            tbl.Controls.Add(tbVersion, 1, 1);

            tbl.Controls.Add(new Label { Text = "Serial", AutoSize = true, Padding = new Padding(0, 6, 0, 0) }, 0, 2);
            tbSerial = new TextBox { ReadOnly = true, Dock = DockStyle.Fill };
            tbl.Controls.Add(tbSerial, 1, 2);
        }

        // ---------- Tab1: Comm Fail Safe UI ----------
        private void BuildTabCfs()
        {
            // Builds the comm fail-safe tab: Restore and Update buttons, enable, timeout, the hex
            // mask text, DO toggle buttons and a hint line. The text box holds the mask as the
            // user edits it, and Update writes it exactly as shown.
            var panel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(10) };
            tabCfs.Controls.Add(panel);

            // Top buttons
            var btns = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                Height = 40,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                Padding = new Padding(0, 2, 0, 0)
            };
            // Every section of this panel docks to the top. Their vertical order is set by the
            // docking order, which does not simply follow the order they are added.
            panel.Controls.Add(btns);

            // These are wired in Wire to ReadCfsAsync and WriteCfsAsync, and SetBusy disables them
            // during any exchange.
            btnCfsRestore = new Button { Text = "Restore", Width = 110, Height = 32 };
            btnCfsUpdate = new Button { Text = "Update", Width = 110, Height = 32 };
            btns.Controls.Add(btnCfsRestore);
            btns.Controls.Add(btnCfsUpdate);

            // CFS settings area (single-mask model)
            // CFS in A-1160 is a single mask applied to DO0-3 with timeout setting.
            var cfg = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                ColumnCount = 4,
                RowCount = 2,
                AutoSize = true,
                Padding = new Padding(0, 6, 0, 0)
            };
            // Three 150 px columns and a filling fourth hold the label/value pairs for timeout and
            // mask in row 1.
            cfg.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150f));
            cfg.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150f));
            cfg.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150f));
            cfg.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            panel.Controls.Add(cfg);

            // Row 0: enable + timeout
            cbCfsEnable = new CheckBox { Text = "CFS Enable", AutoSize = true };
            // The checkbox spans two columns so its text is not clipped by the 150 px first
            // column.
            cfg.Controls.Add(cbCfsEnable, 0, 0);
            cfg.SetColumnSpan(cbCfsEnable, 2);

            cfg.Controls.Add(new Label { Text = "Timeout (sec)", AutoSize = true, Padding = new Padding(0, 6, 0, 0) }, 0, 1);
            // The range 0.1..999.9 seconds maps to 1..9999 register ticks of 100 ms, which fits
            // easily in an unsigned 16-bit register.
            nudCfsTimeoutSec = new NumericUpDown
            {
                DecimalPlaces = 1,
                Increment = 0.1M,
                Minimum = 0.1M,
                Maximum = 999.9M,
                Width = 120,
                Value = 15.0M
            };
            cfg.Controls.Add(nudCfsTimeoutSec, 1, 1);

            cfg.Controls.Add(new Label { Text = "Mask (Hex)", AutoSize = true, Padding = new Padding(0, 6, 0, 0) }, 2, 1);
            // The mask text is the source of truth: the DO buttons only show its low four bits and
            // rewrite it when clicked.
            tbCfsMaskHex = new TextBox { Width = 140, Text = "0x0000" };
            cfg.Controls.Add(tbCfsMaskHex, 3, 1);

            // Mask DO buttons
            var maskRow = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                AutoSize = true,
                Padding = new Padding(0, 8, 0, 0)
            };
            panel.Controls.Add(maskRow);

            // Only four toggle buttons exist, although reads and writes move all 16 mask coils.
            // Bits 4..15 are kept through a round trip but cannot be edited here, except by typing
            // the hex.
            btnCfsDo = new Button[4];
            const int maskBits = 4;
            // The local maskBits constant sizes the loop to the four buttons created above.
            for (int i = 0; i < maskBits; i++)
            {
                var b = new Button { Text = $"DO {i}", Width = 66, Height = 34 };
                btnCfsDo[i] = b;
                maskRow.Controls.Add(b);
            }

            // Hints under mask row
            var hint = new Label
            {
                Dock = DockStyle.Top,
                AutoSize = false,
                Height = 30,
                Padding = new Padding(0, 6, 0, 0),
                ForeColor = Color.DimGray,
                Text = "Note: If no request is received within Timeout, the module forces DO to the Mask state (A-1160 uses bit0..3 only)."
            };
            // The hint is the last top-docked section added.
            panel.Controls.Add(hint);
            // Moving the hint to child index 0 changes its place in the docking order, so it sits
            // at a fixed position among the top-docked rows instead of where its add order would
            // put it.
            panel.Controls.SetChildIndex(hint, 0);

            // Initialize state (unchecked)
            RefreshMaskButtons(btnCfsDo, ParseHexU16(tbCfsMaskHex.Text, 0x0000));
        }

        // ---------- Tab2: Power-up Output UI ----------
        private void BuildTabPwr()
        {
            // Builds the power-up output tab: the same toolbar, hex mask text and four toggle
            // buttons as the CFS tab, but with no enable or timeout fields.
            var panel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(10) };
            tabPwr.Controls.Add(panel);

            // The 40 px toolbar holds the Restore and Update buttons, which ReadPwrAsync and
            // WritePwrAsync serve.
            var toolbar = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                Height = 40,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                Padding = new Padding(0, 2, 0, 0)
            };
            panel.Controls.Add(toolbar);

            btnPwrRestore = new Button { Text = "Restore", Width = 110, Height = 32 };
            btnPwrUpdate = new Button { Text = "Update", Width = 110, Height = 32 };
            toolbar.Controls.Add(btnPwrRestore);
            toolbar.Controls.Add(btnPwrUpdate);

            var cfg = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                ColumnCount = 2,
                RowCount = 1,
                AutoSize = true,
                Padding = new Padding(0, 6, 0, 0)
            };
            cfg.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150f));
            cfg.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            panel.Controls.Add(cfg);

            cfg.Controls.Add(new Label { Text = "Mask (Hex)", AutoSize = true, Padding = new Padding(0, 6, 0, 0) }, 0, 0);
            // The mask text here follows the same rule as the CFS tab: it is what WritePwrAsync
            // sends, and it starts at all bits off.
            tbPwrMaskHex = new TextBox { Width = 160, Text = "0x0000" };
            cfg.Controls.Add(tbPwrMaskHex, 1, 0);

            // Mask DO buttons: A-1160 uses 4 DO channels (DO0-3).
            var maskRow = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                AutoSize = true,
                Padding = new Padding(0, 8, 0, 0)
            };
            panel.Controls.Add(maskRow);

            // Four buttons show and toggle bits 0..3 of the 16-bit power-up mask.
            btnPwrDo = new Button[4];
            for (int i = 0; i < 4; i++)
            {
                var b = new Button { Text = $"DO {i}", Width = 66, Height = 34 };
                btnPwrDo[i] = b;
                maskRow.Controls.Add(b);
            }

            // Paints the buttons from the default text, so all four start in the off color.
            RefreshMaskButtons(btnPwrDo, ParseHexU16(tbPwrMaskHex.Text, 0x0000));
        }

        // ---------- Bottom DO/DI panels ----------
        private void BuildBottomDo()
        {
            // Container: group title + flow of buttons
            var gl = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 1 };
            // One column, one 40 px row. The flow panel inside holds the four buttons that send an
            // FC05 write on each click.
            gl.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            // Single fixed-height row for the 4 DOx buttons.
            gl.RowStyles.Add(new RowStyle(SizeType.Absolute, 40f));
            gbDoNow.Controls.Add(gl);

            // WrapContents false keeps all four buttons on one line even when the panel is narrow.
            var flow = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                Margin = new Padding(0),
                Padding = new Padding(0)
            };
            gl.Controls.Add(flow, 0, 0);

            // The array index is the DO channel number. Wire and UpdateBottomDiDoUi rely on
            // btnDoNow[i] matching coil 16 + i.
            btnDoNow = new Button[DO_COUNT];
            for (int i = 0; i < DO_COUNT; i++)
            {
                // This copy of i is used only in the button text; the click handler gets its own
                // copy in Wire.
                int ch = i;
                var b = new Button
                {
                    Text = $"DO {ch}",
                    Width = 66,     // fixed width
                    Height = 30,
                    BackColor = SystemColors.Control
                };
                btnDoNow[ch] = b;
                flow.Controls.Add(b);
            }
        }

        /// <summary>
        /// Builds eight bordered labels that show the DI bits. They are read-only, so no handlers
        /// are wired.
        /// </summary>
        private void BuildBottomDi()
        {
            // Container: group title + flow of labels (DI0..DI7)
            var gl = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 1 };
            gl.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            gl.RowStyles.Add(new RowStyle(SizeType.Absolute, 40f));
            gbDiNow.Controls.Add(gl);

            var flow = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                Margin = new Padding(0),
                Padding = new Padding(0)
            };
            gl.Controls.Add(flow, 0, 0);

            // The array index is the DI channel, matching bit i of _diState8 and coil i in the
            // poll.
            lblDiNow = new Label[DI_COUNT];
            for (int i = 0; i < DI_COUNT; i++)
            {
                int ch = i;
                var b = new Label
                {
                    Text = $"DI {ch}",
                    TextAlign = ContentAlignment.MiddleCenter,
                    BorderStyle = BorderStyle.FixedSingle,
                    Width = 66,     // fixed -> 8*(66+3+3) = 576px
                    Height = 30,
                    BackColor = SystemColors.Control,
                    Margin = new Padding(3, 0, 3, 0)
                };
                lblDiNow[ch] = b;
                flow.Controls.Add(b);
            }
        }

        // ---------- Wiring ----------
        private void Wire()
        {
            // ID dec -> hex sync
            nudIdDec.ValueChanged += (_, __) => UpdateStationHex();

            // Restore (read all)
            btnCommRestore.Click += async (_, __) =>
            {
                // Restore re-reads every block through the same path as startup, which also checks
                // the product again.
                await SafeRunAsync(ReadAllAsync, "Restore");
            };

            // Update comm params
            btnCommUpdate.Click += async (_, __) =>
            {
                // Update writes the comm registers and may reopen the port at new settings; see
                // ApplyCommAsync.
                await SafeRunAsync(ApplyCommAsync, "Update");
            };

            // This does the same shutdown as FormClosing before closing, so the port is already
            // shut when that handler runs it again. The IsOpen check keeps the second Close from
            // running.
            btnBack.Click += (_, __) =>
            {
                // The flag must be set before StopPolling, so a tick already in flight returns
                // instead of reporting a closed port as a failure.
                _closing = true;
                StopPolling();
                try { if (_port != null && _port.IsOpen) _port.Close(); } catch { }
                // Close raises FormClosing, which repeats the stop and close steps harmlessly.
                Close();
            };

            // Tab1 wires
            btnCfsRestore.Click += async (_, __) => await SafeRunAsync(() => ReadCfsAsync(false), "CFS Restore");
            // The Update path writes whatever the controls show at the time of the click, not what
            // was last read.
            btnCfsUpdate.Click += async (_, __) => await SafeRunAsync(WriteCfsAsync, "CFS Update");

            // Toggle CFS mask bits by clicking buttons
            for (int i = 0; i < 4; i++)
            {
                // A C# for-loop variable is shared by all iterations. Without this per-iteration
                // copy, every button would toggle bit 4 once the loop ends.
                int bit = i;
                // Clicking DO1 with the text at 0x0005 flips bit 1 and writes 0x0007 back.
                btnCfsDo[i].Click += (_, __) =>
                {
                    // Unparseable text counts as 0x0000, so clicking a button on invalid text
                    // starts a fresh mask with only that bit set.
                    ushort m = ParseHexU16(tbCfsMaskHex.Text, 0x0000);
                    // XOR flips only the clicked bit; the other 15 bits, including those without a
                    // button, are kept.
                    m ^= (ushort)(1 << bit);
                    tbCfsMaskHex.Text = $"0x{m:X4}";
                    RefreshMaskButtons(btnCfsDo, m);
                };
            }

            // Typing in the box also repaints the buttons, so the buttons always match the text.
            // Text set from a click raises this too, which just repaints the same state again.
            tbCfsMaskHex.TextChanged += (_, __) =>
            {
                ushort m = ParseHexU16(tbCfsMaskHex.Text, 0x0000);
                RefreshMaskButtons(btnCfsDo, m);
            };

            // Tab2 wires
            btnPwrRestore.Click += async (_, __) => await SafeRunAsync(() => ReadPwrAsync(false), "PWR Restore");
            btnPwrUpdate.Click += async (_, __) => await SafeRunAsync(WritePwrAsync, "PWR Update");

            // Same toggle scheme as the CFS mask, applied to the power-up mask text.
            for (int i = 0; i < 4; i++)
            {
                int bit = i;
                // Each click edits only the text and buttons; nothing reaches the device until
                // Update.
                btnPwrDo[i].Click += (_, __) =>
                {
                    ushort m = ParseHexU16(tbPwrMaskHex.Text, 0x0000);
                    m ^= (ushort)(1 << bit);
                    tbPwrMaskHex.Text = $"0x{m:X4}";
                    RefreshMaskButtons(btnPwrDo, m);
                };
            }

            // Keeps the power-up buttons in sync with hand-typed hex, with invalid text shown as
            // all off.
            tbPwrMaskHex.TextChanged += (_, __) =>
            {
                ushort m = ParseHexU16(tbPwrMaskHex.Text, 0x0000);
                RefreshMaskButtons(btnPwrDo, m);
            };

            // Bottom DO buttons

            for (int i = 0; i < DO_COUNT; i++)
            {
                // Copied per iteration for the same closure reason as the mask loops above.
                int bit = i;
                // The handler is async, so it returns to the message loop while the FC05 write
                // waits for the lock and the reply.
                btnDoNow[bit].Click += async (_, __) =>
                {
                    // The new state is the opposite of the last polled or written bit. If _doState
                    // shows DO2 on, clicking DO2 sends off.
                    bool newState = ((_doState & (1 << bit)) == 0);
                    // The write waits on _ioLock rather than skipping, so a click during a poll
                    // runs right after that poll releases the lock.
                    await SafeRunAsync(() => WriteDoImmediateAsync(bit, newState), $"Write DO{bit}");
                };
            }
        }

        /// <summary>
        /// All button and timer handlers route through this wrapper. An exception that escapes the
        /// inner methods shows up as a disconnected status tagged with the action name, and is
        /// never rethrown.
        /// </summary>
        private async Task SafeRunAsync(Func<Task> action, string tag)
        {
            // The await is inside the try, so exceptions thrown after the first await are caught
            // here too.
            try
            {
                await action();
            }
            catch (Exception ex)
            {
                // Any uncaught exception in an async button handler would crash the whole process.
                // Log it to the status bar so the user can see what went wrong.
                MarkLinkDown(tag + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Sets the connection label to green Connected or red Disconnected.
        /// </summary>
        private void SetConnState(bool connected)
        {
            // If called from a worker thread, it reposts itself to the UI thread and returns at
            // once. The label then changes a little later, not before this call returns.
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
            // No timer is created once closing has begun, so a Shown handler finishing late cannot
            // restart polling.
            if (_closing)
                return;

            // Defensive restart: always recreate timer to avoid stale disposed instance.
            if (pollTimer != null)
            {
                try { pollTimer.Stop(); } catch { }
                try { pollTimer.Dispose(); } catch { }
            }

            // This is a WinForms timer, so Tick runs on the UI thread. Code after each await in
            // the poll therefore returns to the UI thread and may touch controls directly.
            pollTimer = new System.Windows.Forms.Timer();
            // Every 300 ms, each tick does a 20-coil FC01 read when the bus is free.
            pollTimer.Interval = 300;
            // Each tick starts a fresh poll. Overlap is prevented inside PollOnceAsync, not by the
            // timer.
            pollTimer.Tick += async (_, __) =>
            {
                await SafeRunAsync(PollOnceAsync, "Poll");
            };
            pollTimer.Start();
        }

        /// <summary>
        /// Stops and disposes the timer and clears the field. Later calls to SetBusy then find it
        /// null and cannot restart polling.
        /// </summary>
        private void StopPolling()
        {
            if (pollTimer != null)
            {
                try { pollTimer.Stop(); } catch { }
                try { pollTimer.Dispose(); } catch { }
                // Clearing the reference lets StartPolling build a fresh timer instead of reusing
                // a disposed one.
                pollTimer = null;
            }
        }

        /// <summary>
        /// Does one live update. It skips when closing, busy, already in flight or locked, and
        /// reopens the port if it has closed. It reads coils 0..19, re-checks the product when
        /// recovering from failures, then stores and paints the DI and DO bits.
        /// </summary>
        private async Task PollOnceAsync()
        {
            // The closing check comes first, so no exchange begins once shutdown has started.
            if (_closing)
                return;

            // If a background operation (like reading comm params) is running,
            // Skip this Poll.
            if (_busy)
                return;

            // Exchange sets the flag and returns its old value. A result of 1 means another poll
            // still owns it, so this tick leaves without touching the flag.
            if (Interlocked.Exchange(ref _pollInFlight, 1) == 1)
                return;

            try
            {
                // A null port cannot be reopened, so the link is marked down each time this runs.
                if (_port == null)
                {
                    MarkLinkDown("SerialPort is null");
                    return;
                }

                // A port that has closed on its own is reopened with the current local settings.
                // Two tries are made, with the growing delays in ReopenWithSettingsAsync.
                if (!_port.IsOpen)
                {
                    // The reopen runs before the lock is taken, and the retry delays mean this
                    // tick can take several hundred milliseconds.
                    var reopenOk = await ReopenWithSettingsAsync(_baud, _parity, _stopBits, tries: 2);
                    if (!reopenOk)
                    {
                        MarkLinkDown("Serial port is closed");
                        return;
                    }
                }

                // Do not wait for lock -> Skip poll if locked (busy flag should handle it, but this is extra safety)
                if (!_ioLock.Wait(0))
                    return;

                // Wait(0) succeeded above, so the lock is held here and must be released in the
                // finally below on every path.
                try
                {
                    // FC01 batch read: coils 0..19
                    // coils[0..7] -> DI0..7,  coils[16..19] -> DO0..3
                    bool[] coils = await Task.Run(() =>
                        ModbusRtu.ReadCoils(_port, (byte)_slaveId, 0, 20, _timeoutMs)
                    );

                    // Closing may have begun during the read; the result is then dropped without
                    // touching controls.
                    if (_closing)
                        return;

                    // A null means timeout, CRC error or exception frame. It adds to the streak
                    // and leaves the DI/DO display as it was.
                    if (coils == null)
                    {
                        RecordNoResponse("Poll ReadCoils");
                        return;
                    }

                    // Volatile.Read gives the current streak from another thread's writes, so a
                    // failure recorded elsewhere is seen here.
                    if (_linkDown || System.Threading.Volatile.Read(ref _noRespStreak) > 0)
                    {
                        // The product read uses the same held lock, so no other exchange can run
                        // between the coil read and this check.
                        string prodNow = await ReadProductStringAsync();
                        if (prodNow == null)
                        {
                            RecordNoResponse("Verify Product (HR2000..2007)");
                            return;
                        }

                        // The product box is updated before the check, so a mismatch shows the
                        // name that was actually read.
                        tbProduct.Text = prodNow;
                        // If the product does not match, nothing is painted and the link stays
                        // down, so the next tick repeats this check.
                        if (!IsExpectedProductName(prodNow))
                        {
                            HandleProductMismatch(prodNow);
                            return;
                        }

                        // Only a verified product clears the streak and shows the resumed-polling
                        // message.
                        ResetNoResponse("Reconnected. Live polling resumed.");
                    }
                    else
                    {
                        // Passing null still clears a nonzero streak, but a healthy link gives no
                        // status text change.
                        ResetNoResponse(null);
                    }

                    // ---- DI/DO state extraction from batch ----
                    byte diState = 0;
                    ushort doState = 0;
                    // Coils 0..7 become bits 0..7. For example, DI0 and DI3 on give 0x09.
                    for (int i = 0; i < DI_COUNT; i++) { if (coils[i]) diState |= (byte)(1 << i); }
                    // Coils 16..19 become bits 0..3 of the DO state; coils 8..15 are read but not
                    // used.
                    for (int i = 0; i < DO_COUNT; i++) { if (coils[COIL_DO_BASE + i]) doState |= (ushort)(1 << i); }

                    // Both fields are replaced as whole values, so a DO click handler never sees
                    // half of an update.
                    _diState8 = diState;
                    _doState = doState;

                    // Called on the UI thread here, so it paints at once without BeginInvoke.
                    UpdateBottomDiDoUi();
                }
                finally
                {
                    // Released only on the path where Wait(0) succeeded; the early returns above
                    // that point never took the lock.
                    _ioLock.Release();
                }
            }
            finally
            {
                // Cleared on every exit path, including the early skips after it was set, so one
                // failed poll cannot block all later ticks.
                Interlocked.Exchange(ref _pollInFlight, 0);
            }
        }

        // ---------- Bottom DO write ----------
        private async Task WriteDoImmediateAsync(int doBit, bool on)
        {
            // FC05 address: DO0..3 -> coils 16..19

            await _ioLock.WaitAsync();
            // The try starts after the lock is acquired, so the finally releases only a lock this
            // call actually holds.
            try
            {
                // Busy stops the poll timer and disables every button, so no second write can
                // queue up during this one.
                SetBusy(true, $"Writing DO{doBit}={(on ? 1 : 0)} ...");

                // DO2 is written to coil 18, the same coil the poll reads back into bit 2.
                ushort coilAddr = (ushort)(COIL_DO_BASE + doBit);   // DO coil base + doBit

                // The helper returns true only when the slave echoes the same address and value
                // with a valid CRC.
                bool ok = await Task.Run(() =>
                    ModbusRtu.WriteSingleCoil(_port, (byte)_slaveId, coilAddr, on, _timeoutMs)
                );
                // On failure, the local DO state stays as it was, so the display still shows the
                // last known output.
                if (!ok)
                {
                    RecordNoResponse($"Write DO{doBit}");
                    SetBusy(false, "Write DO failed.");
                    return;
                }
                // A successful write counts as proof the link is up, clearing any earlier streak.
                ResetNoResponse();

                // The local bit is updated from the confirmed echo, without waiting for the next
                // poll. With DO1 off and _doState at 0x05, writing on gives 0x07.
                if (on) _doState |= (ushort)(1 << doBit);
                else _doState &= (ushort)~(1 << doBit);

                // Repaints now; the next poll rewrites the same bits from the device.
                UpdateBottomDiDoUi();
                SetBusy(false, "DO updated.");
            }
            catch (Exception ex)
            {
                // An exception here also skips the SetBusy(false) above, leaving the controls
                // disabled and polling stopped.
                MarkLinkDown(ex.Message);
            }
            finally
            {
                // The release runs whether the write succeeded, failed or threw, so the next poll
                // or action can get the bus.
                _ioLock.Release();
            }
        }

        // Read comm regs 299..303: Station ID, reserved, Baud index, Parity, Stop bits
        private async Task<(bool ok, ushort stationId, ushort baudIdx, ushort parity, ushort stopBits)> ReadCommRegsAsync(byte slave)
        {
            // Reads the five comm registers starting at 299 on a worker thread. The caller must
            // already hold _ioLock. Index 1 is dropped; indexes 0, 2, 3 and 4 fill the tuple
            // fields in order.
            return await Task.Run(() =>
            {
                // The slave is passed in, not read from _slaveId, so the verify step after a
                // switch can address the new station.
                var regs = ModbusRtu.ReadHolding(_port, slave, HR_SPEC_ID, 5, _timeoutMs);
                // The length check keeps a short array from being indexed; a null result is
                // reported as not ok with zeros.
                if (regs != null && regs.Length == 5)
                    return (true, regs[0], regs[2], regs[3], regs[4]);
                return (false, (ushort)0, (ushort)0, (ushort)0, (ushort)0);
            });
        }

        // Stop bits encoding: 0 -> 1 bit, 1 -> 2 bits
        private static StopBits DecodeStopBitsSpec(ushort stopRaw)
        {
            // Any raw value other than 1, including garbage, decodes as one stop bit.
            return stopRaw == 1 ? StopBits.Two : StopBits.One;
        }

        private static ushort EncodeStopBitsSpec(StopBits stopBits)
        {
            // The inverse of DecodeStopBitsSpec, so a value written and then read back decodes to
            // the same setting.
            return (ushort)(stopBits == StopBits.Two ? 1 : 0);
        }

        // Read comm params, identity strings, CFS and power-up settings.
        private async Task ReadAllAsync()
        {
            // Holds the lock for the whole sequence of comm, identity, CFS and power-up reads. For
            // that reason, the nested CFS and power-up reads are called with noLock set; the
            // semaphore is not reentrant and a second wait would never return.
            await _ioLock.WaitAsync();
            try
            {
                // Busy also stops polling for the length of the read. In the first Shown call, no
                // timer exists yet.
                SetBusy(true, "Reading Comm + Identity + CFS/PWR ...");
                // The timeout is applied again in case the port's timeouts were changed since the
                // last exchange.
                ApplyPortTimeouts();

                // The comm block is read at the current local station ID, the one the port is
                // already talking to.
                var comm = await ReadCommRegsAsync((byte)_slaveId);
                if (!comm.ok)
                {
                    RecordNoResponse("Read Comm (40300..40304)");
                    SetBusy(false, "Read Comm failed.");
                    return;
                }
                // Reaching this line means the device answered, so any earlier failure streak is
                // cleared.
                ResetNoResponse();

                // A station value outside 1..255 is ignored and the current ID is kept. Reg 0 or
                // 300 leaves _slaveId unchanged.
                int id = (comm.stationId >= 1 && comm.stationId <= 255) ? comm.stationId : _slaveId;
                // The register holds an index into BAUD_TABLE. A value of 3 maps to 9600. An index
                // past the table end falls back to the current baud's index.
                int baudIdx = (comm.baudIdx < BAUD_TABLE.Length) ? comm.baudIdx : Array.IndexOf(BAUD_TABLE, _baud);
                // The second range check covers the fallback, where IndexOf gives -1 if the
                // current baud is not in the table; the current baud is then kept.
                int baud = (baudIdx >= 0 && baudIdx < BAUD_TABLE.Length) ? BAUD_TABLE[baudIdx] : _baud;
                // 1 decodes to Odd and 2 to Even. Every other value, including 0, decodes to None.
                Parity parity = comm.parity switch { 1 => Parity.Odd, 2 => Parity.Even, _ => Parity.None };
                StopBits stop = DecodeStopBitsSpec(comm.stopBits);

                // These locals only update the copy used for later requests. The port itself is
                // not reopened here, so it keeps the settings it already has.
                _slaveId = id;
                _baud = baud;
                _parity = parity;
                _stopBits = stop;

                // The device may report a slower baud than the current one, so the timeout is
                // raised to that band's minimum before more reads.
                _timeoutMs = Math.Max(_timeoutMs, RecommendTimeoutMs(_baud));
                ApplyPortTimeouts();

                // Setting Value raises ValueChanged, which already calls UpdateStationHex; the
                // explicit call below repeats the same update.
                nudIdDec.Value = _slaveId;
                UpdateStationHex();
                cbBaud.SelectedItem = _baud;
                cbParity.SelectedIndex = _parity == Parity.Even ? 2 : (_parity == Parity.Odd ? 1 : 0);
                cbStop.SelectedIndex = (_stopBits == StopBits.Two) ? 1 : 0;

                // Identity: product (8 regs), version (4 regs), serial (12 regs)
                ushort[] prodRegs = await Task.Run(() => ModbusRtu.ReadHolding(_port, (byte)_slaveId, HR_ID_PRODUCT_BASE, 8, _timeoutMs));
                // Each identity read is tried even if the one before failed. Failures are counted
                // one by one, and the fields that were not read are cleared below.
                if (prodRegs == null)
                    RecordNoResponse("Read Product (HR2000..2007)");

                ushort[] verRegs = await Task.Run(() => ModbusRtu.ReadHolding(_port, (byte)_slaveId, HR_ID_VER_BASE, 4, _timeoutMs));
                if (verRegs == null)
                    RecordNoResponse("Read Version (HR2010..2013)");

                ushort[] serialRegs = await Task.Run(() => ModbusRtu.ReadHolding(_port, (byte)_slaveId, HR_ID_SERIAL_BASE, 12, _timeoutMs));
                if (serialRegs == null)
                    RecordNoResponse("Read Serial (HR2020..2031)");

                // The product check runs only when the product block was read. A missing product
                // leaves the box empty and does not stop CFS and power-up from being read.
                if (prodRegs != null)
                {
                    // Eight registers give 16 bytes, so the 16-byte limit keeps the whole block.
                    string prod = ModbusRtu.RegsToAscii(prodRegs, 16).Trim();
                    tbProduct.Text = prod;
                    ResetNoResponse();
                    // On a mismatch, the CFS and power-up reads are skipped and busy is cleared
                    // with the mismatch message, leaving the link marked down.
                    if (!IsExpectedProductName(prod))
                    {
                        HandleProductMismatch(prod);
                        SetBusy(false, $"Detected different product: {prod} (expected {_productHint}).");
                        return;
                    }
                }
                else
                {
                    tbProduct.Text = "";
                }

                // Version uses four registers and an 8-byte limit; serial uses 12 registers and a
                // 24-byte limit. In both cases the limit equals the block size.
                if (verRegs != null)
                {
                    tbVersion.Text = ModbusRtu.RegsToAscii(verRegs, 8).Trim();
                    ResetNoResponse();
                }
                else
                {
                    tbVersion.Text = "";
                }

                if (serialRegs != null)
                {
                    tbSerial.Text = ModbusRtu.RegsToAscii(serialRegs, 24).Trim();
                    ResetNoResponse();
                }
                else
                {
                    tbSerial.Text = "";
                }

                // Firmware shows the same text as Version, including an empty string when the
                // version read failed.
                tbFirmware.Text = tbVersion.Text;

                // Both run under this method's lock and busy state. Their failures update the
                // streak, or mark the link down on an exception, but they do not stop this method.
                await ReadCfsAsync(true);
                await ReadPwrAsync(true);

                // This is reached even if identity or the mask reads failed; the status then says
                // "Read failed." and the label is left as those reads set it.
                bool readOk = !_linkDown && prodRegs != null && verRegs != null && serialRegs != null;
                SetBusy(false, readOk ? "Read OK." : "Read failed.");
                if (readOk) SetConnState(true);
            }
            catch (Exception ex)
            {
                MarkLinkDown(ex.Message);
            }
            finally
            {
                _ioLock.Release();
            }
        }

        // Idle gap after a comm write before the next request.
        // Shorter delays reduce UI blocking time during baud/parity switches.
        private static int CalcInterFrameDelayMs(int currentBaud)
        {
            // Spec: 3.5 character idle time before issuing a new request.
            // Use a larger floor to avoid false-fail on STM2 mux/relay paths.
            return currentBaud switch
            {
                <= 1200 => 200,
                <= 2400 => 120,
                <= 4800 => 60,
                _ => 15
            };
        }

        // Extra settle time after reopening a port at a new baud rate.
        // Slower baud transitions need a bit more idle time before the next Modbus exchange.
        private static int CalcSwitchSettleDelayMs(int oldBaud, int newBaud)
        {
            // Keep extra settle longer to avoid false "parameter write failed" around low-baud transitions.
            bool slowToFast = (newBaud > oldBaud);

            // The settle time depends on the old baud, and is longer when moving to a faster rate.
            // From 1200 to 9600 it waits 1600 ms, while from 9600 to 1200 it waits only 380 ms.
            return oldBaud switch
            {
                <= 1200 => slowToFast ? 1600 : 900,
                <= 2400 => slowToFast ? 1200 : 750,
                <= 4800 => slowToFast ? 800 : 550,
                _ => 380
            };
        }

        // Open/re-open the serial port with retries.
        //
        // After .Close() and re-setting BaudRate/Parity/StopBits, the SerialPort may
        // fail to reopen on the first try due to OS COM-port teardown timing.
        // Retry with progressively longer settle delays.
        private async Task<bool> ReopenWithSettingsAsync(int baud, Parity parity, StopBits stopBits, int tries = 3)
        {
            // Each attempt waits longer before and after a failure. The first try waits 180 ms
            // before opening and 250 ms after a failure; the second waits 300 ms and 450 ms; the
            // third waits 420 ms before.
            for (int attempt = 0; attempt < tries; attempt++)
            {
                // Any exception on close, property set or Open moves on to the next attempt. Only
                // a clean Open followed by the buffer flush returns true.
                try
                {
                    // Safely close first: the port may still be in a transient closing state
                    // right after we wrote the comm params to 40300-40304.
                    try { if (_port.IsOpen) _port.Close(); } catch { }

                    // Give the OS and the firmware time to settle the UART restart
                    // before we claim the COM port again.
                    await Task.Delay(180 + attempt * 120);
                    // A window closed meanwhile keeps its port closed.
                    if (_closing) return false;

                    // The new settings are set only while the port is closed, so the next Open
                    // starts the UART at those settings.
                    _port.BaudRate = baud;
                    _port.Parity = parity;
                    _port.StopBits = stopBits;

                    // The timeout floor follows the new baud, so a switch down to 1200 gets at
                    // least 4000 ms before the first exchange.
                    _timeoutMs = Math.Max(_timeoutMs, RecommendTimeoutMs(baud));
                    ApplyPortTimeouts();

                    // Open can throw if the COM port is still held or missing; the catch turns
                    // that into the next attempt.
                    _port.Open();

                    // Give the port a moment to stabilise before the first Modbus exchange.
                    await Task.Delay(120);

                    // Drain any stale bytes left over from the inter-baud negotiation.
                    try { _port.DiscardInBuffer(); } catch { }
                    // Output is flushed too, so no half-sent frame from before the reopen goes out
                    // at the new rate.
                    try { _port.DiscardOutBuffer(); } catch { }

                    // Success returns at once, so no delay from a later attempt is added.
                    return true;
                }
                catch
                {
                    // Port may still be in a transitional state from the OS (COM teardown/rebind).
                    // Increase the wait and retry.
                    await Task.Delay(250 + attempt * 200);
                }
            }
            // Reached only after every attempt threw. The port may be left closed.
            return false;
        }

        /// <summary>
        /// Writes station, baud index, parity and stop bits as one FC16 block to the old station at
        /// the old settings. It then updates the local copy, reopens the port if anything changed,
        /// verifies by reading the comm block at the new ID, and finally checks the product. The
        /// lock is held throughout, so no poll runs on a half-switched link.
        /// </summary>
        private async Task ApplyCommAsync()
        {
            // Takes full _ioLock for the entire duration.
            await _ioLock.WaitAsync();
            try
            {
                // The old values are captured first, because both the rollback and the settle
                // delay need them after the fields are overwritten.
                int oldId = _slaveId;
                int oldBaud = _baud;
                Parity oldParity = _parity;
                StopBits oldStop = _stopBits;

                // The write itself still goes out at the old baud, so the timeout is sized for
                // that rate.
                _timeoutMs = Math.Max(_timeoutMs, RecommendTimeoutMs(oldBaud));
                ApplyPortTimeouts();

                SetBusy(true, "Writing Comm (40300..40304) ...");

                // The Dec control supplies the new station ID; its 1..255 range keeps the (ushort)
                // cast in range.
                int newId = (int)nudIdDec.Value;
                // If nothing is selected in the baud box, the current baud is kept.
                int newBaud = (cbBaud.SelectedItem is int b) ? b : _baud;
                // With 19200 selected, the index is 5 and the register gets 5.
                int baudIdx = Array.IndexOf(BAUD_TABLE, newBaud);
                // The fallback covers a current baud that is also missing from the table.
                if (baudIdx < 0) baudIdx = Array.IndexOf(BAUD_TABLE, _baud);
                // If both lookups fail, index 3 is used; the table lists 9600 there.
                if (baudIdx < 0) baudIdx = 3; // fallback 9600

                // Combo index 1 writes 1 (Odd) and index 2 writes 2 (Even); anything else writes 0
                // (None).
                ushort newParityVal = cbParity.SelectedIndex switch { 1 => 1, 2 => 2, _ => 0 };
                // Index 1 means two stop bits, matching the 1 that EncodeStopBitsSpec writes.
                StopBits newStop = (cbStop.SelectedIndex == 1) ? StopBits.Two : StopBits.One;

                // 5 regs from 299: StationID / reserved / BaudIndex / Parity / StopBits
                ushort[] regsSpec = new ushort[]
                {
                    (ushort)newId,
                    0,
                    (ushort)baudIdx,
                    newParityVal,
                    EncodeStopBitsSpec(newStop)
                };

                // The write is addressed to oldId because the device still answers at its old
                // station until it applies the new block.
                bool okWrite = await Task.Run(() =>
                    ModbusRtu.WriteMultipleRegs(_port, (byte)oldId, HR_SPEC_ID, regsSpec, _timeoutMs)
                );

                // If the write fails, the local settings and port are left unchanged, so the form
                // keeps talking at the old settings.
                if (!okWrite)
                {
                    RecordNoResponse("Write Comm (FC10)");
                    SetBusy(false, "Write Comm failed.");
                    return;
                }
                // The write was echoed, so the old link was alive when the new settings were sent.
                ResetNoResponse();
                // Comm write can trigger a short UART restart; subsequent reads need a brief idle gap.
                // Keep it inside this lock to block other Modbus operations until we verify with the new baud/parity.
                await Task.Delay(CalcInterFrameDelayMs(oldBaud));

                // Apply new local values
                Parity newParity = newParityVal switch { 1 => Parity.Odd, 2 => Parity.Even, _ => Parity.None };
                // Any difference, even only the station ID, leads to the port being closed and
                // reopened.
                bool needReopen = (newBaud != _baud) || (newParity != _parity) || (newStop != _stopBits) || (newId != _slaveId);

                // The local copy is switched before the reopen, so the verify reads below address
                // the new station and use the new settings.
                _slaveId = newId;
                _baud = newBaud;
                _parity = newParity;
                _stopBits = newStop;

                // When nothing changed, the reopen and readback are skipped and the product check
                // runs at the old settings.
                if (needReopen)
                {
                    SetBusy(true, "Applying new comm params (re-open) ...");

                    // Give the device and OS time to tear down the old COM association.
                    await Task.Delay(CalcSwitchSettleDelayMs(oldBaud, newBaud));

                    // Three tries at the new settings, with the growing delays described in
                    // ReopenWithSettingsAsync.
                    bool reopened = await ReopenWithSettingsAsync(_baud, _parity, _stopBits, tries: 3);
                    if (!reopened)
                    {
                        // If reopen fails, restore previous settings to keep UI consistent.
                        await ReopenWithSettingsAsync(oldBaud, oldParity, oldStop, tries: 2);
                        // After trying to reopen at the old settings, the local fields and all
                        // comm controls go back to the old values. The form then shows the
                        // settings it is using again.
                        _slaveId = oldId;
                        _baud = oldBaud;
                        _parity = oldParity;
                        _stopBits = oldStop;
                        nudIdDec.Value = oldId;
                        cbBaud.SelectedItem = oldBaud;
                        cbParity.SelectedIndex = _parity == Parity.Even ? 2 : (_parity == Parity.Odd ? 1 : 0);
                        cbStop.SelectedIndex = (_stopBits == StopBits.Two) ? 1 : 0;
                        UpdateStationHex();
                        SetBusy(false, "Re-open with new settings failed. Rolled back.");
                        return;
                    }

                    // Verify by reading back - up to 6 attempts with increasing delays
                    bool verified = false;
                    // Six readbacks at most. The waits after failures are 200, 400, 600, 800, 1000
                    // and 1200 ms, so up to 4.2 s of waiting, plus each read's timeout.
                    for (int i = 0; i < 6; i++)
                    {
                        // The readback uses the new ID, since _slaveId was already switched above.
                        var check = await ReadCommRegsAsync((byte)_slaveId);
                        if (check.ok) { ResetNoResponse(); verified = true; break; }

                        RecordNoResponse("Verify Comm after switch");
                        await Task.Delay(200 + i * 200);
                    }
                    // If every readback fails, the new settings stay in place locally and the link
                    // is marked down. Later polls keep trying at the new settings.
                    if (!verified)
                    {
                        SetBusy(false, "Switched, but verify failed.");
                        MarkLinkDown("Cannot verify after switching parameters.");
                        return;
                    }
                }

                // Verify product AFTER comm param write.
                string prod = await ReadProductStringAsync();
                // This runs after a successful switch or when nothing changed. A null here leaves
                // the new settings in place and only reports the failure.
                if (prod == null)
                {
                    RecordNoResponse("Verify Product after switch");
                    SetBusy(false, "Switched, but product verify failed.");
                    return;
                }
                tbProduct.Text = prod;
                // A different product at the new address marks the link down through
                // HandleProductMismatch.
                if (!IsExpectedProductName(prod))
                {
                    HandleProductMismatch(prod);
                    SetBusy(false, $"Detected different product: {prod} (expected {_productHint}).");
                    return;
                }

                // Refreshes the hex box and title from the Dec control, which already holds the
                // new ID.
                UpdateStationHex();
                SetBusy(false, "Update OK.");
                SetConnState(true);
            }
            catch (Exception ex)
            {
                MarkLinkDown(ex.Message);
            }
            finally
            {
                _ioLock.Release();
            }
        }

        // ---------- CFS Mask + timeout ----------
        private static ushort Coils16ToU16(bool[] coils16)
        {
            // Bit i of the result is coil i; only the first 16 entries are used, and shorter
            // arrays leave the higher bits zero.
            ushort v = 0;
            // Coils 0 and 3 on give 0x0009.
            int n = Math.Min(16, coils16.Length);
            for (int i = 0; i < n; i++)
                if (coils16[i]) v |= (ushort)(1 << i);
            // An empty array gives 0x0000.
            return v;
        }

        /// <summary>
        /// Reads 16 coils from baseCoil as a 16-bit mask, so the CFS and power-up masks round trip
        /// all 16 bits. The caller must hold _ioLock.
        /// </summary>
        private async Task<(bool ok, ushort mask)> ReadMaskFromCoilsAsync(ushort baseCoil)
        {
            // Reads 16 coils starting at baseCoil as a 16-bit mask.
            bool[] c = await Task.Run(() => ModbusRtu.ReadCoils(_port, (byte)_slaveId, baseCoil, 16, _timeoutMs));
            // A failed or short read gives (false, 0); callers check ok before using the mask.
            if (c == null || c.Length < 16) return (false, 0);
            return (true, Coils16ToU16(c));
        }

        /// <summary>
        /// Writes the mask one coil at a time from bit 0 up. It stops at the first coil that is not
        /// confirmed, so coils already written keep their new values.
        /// </summary>
        private async Task<bool> WriteMaskToCoilsAsync(ushort baseCoil, ushort mask)
        {
            // Write 16 coils bit-by-bit for best compatibility with FC05 implementations.
            for (int i = 0; i < 16; i++)
            {
                // Bit i decides coil baseCoil + i. For example, mask 0x0005 turns coils base and
                // base+2 on and the others off.
                bool on = (mask & (1 << i)) != 0;
                // Each coil write waits for its own echo before the next one is sent, so a full
                // mask takes 16 round trips.
                bool ok = await Task.Run(() => ModbusRtu.WriteSingleCoil(_port, (byte)_slaveId, (ushort)(baseCoil + i), on, _timeoutMs));
                // A failure returns false at once, leaving the coils after it unchanged.
                if (!ok) return false;
                // The 2 ms pause only spaces the frames apart. At low baud it adds little next to
                // each frame's own transmit time.
                await Task.Delay(2);
            }
            return true;
        }

        /// <summary>
        /// Reads the CFS enable and flag registers, the timeout register and the 16 mask coils,
        /// then fills the tab and the comm safety box. With noLock set, the caller must already
        /// hold _ioLock and the busy state; status and busy are then left alone, and an exception
        /// marks the link down.
        /// </summary>
        private async Task ReadCfsAsync(bool noLock = false)
        {
            // Standalone calls take the lock. Calls from ReadAllAsync pass noLock because they
            // already hold it.
            if (!noLock) await _ioLock.WaitAsync();
            try
            {
                if (!noLock) SetBusy(true, "Reading CFS (40215/40065 + coils48..63) ...");

                // 1) CFS enable + flag from HR 214..215 (40215..40216)
                ushort[] enFlagRegs = await Task.Run(() => ModbusRtu.ReadHolding(_port, (byte)_slaveId, HR_SPEC_COMM_SAFE_EN, 2, _timeoutMs));
                // Registers 214 and 215 come back in one read; index 0 is enable and index 1 is
                // the triggered flag.
                if (enFlagRegs == null)
                {
                    RecordNoResponse("Read CFS Enable/Flag (40215..40216)");
                    if (!noLock) SetBusy(false, "Read CFS failed.");
                    return;
                }
                // Any nonzero enable value shows as checked.
                ushort enRaw = enFlagRegs[0];
                ushort flgRaw = enFlagRegs[1];

                // 2) Timeout value from HR 64 (40065), 100 ms units
                ushort[] timeoutRegs = await Task.Run(() => ModbusRtu.ReadHolding(_port, (byte)_slaveId, HR_SPEC_CFS_TIMEOUT01, 1, _timeoutMs));
                if (timeoutRegs == null)
                {
                    RecordNoResponse("Read CFS Timeout (40065)");
                    if (!noLock) SetBusy(false, "Read CFS failed.");
                    return;
                }
                // t01 counts 100 ms ticks: a raw value of 150 shows as 15.0 seconds.
                ushort t01 = timeoutRegs[0];

                // 3) Mask from coils 48..63.
                var m0 = await ReadMaskFromCoilsAsync(COIL_CFS_MASK_BASE);
                if (!m0.ok)
                {
                    RecordNoResponse("Read CFS Mask (coils48..63)");
                    if (!noLock) SetBusy(false, "Read CFS failed.");
                    return;
                }
                // The mask is taken from the coil read and shown as hex. The button row shows bits
                // 0..3.
                ushort mask = m0.mask;
                // Only a link that is up is confirmed here; a down one (no answer or a different
                // product) is left to the poll, which re-checks the product first.
                if (!_linkDown) ResetNoResponse();

                // UI update
                cbCfsEnable.Checked = (enRaw != 0);

                // Timeout: spec units are 100 ms. UI shows seconds.
                decimal sec = t01 / 10.0M;

                // Clamp to NumericUpDown range
                sec = Math.Max(nudCfsTimeoutSec.Minimum, Math.Min(nudCfsTimeoutSec.Maximum, sec));
                // The value is clamped first because setting Value outside the control's range
                // throws. A raw 0 shows as 0.1 s, and anything over 9999 shows as 999.9 s.
                nudCfsTimeoutSec.Value = sec;
                tbCfsMaskHex.Text = $"0x{mask:X4}";
                RefreshMaskButtons(btnCfsDo, mask);

                // The triggered suffix appears only when the feature is enabled and the flag
                // register is nonzero.
                if (cbCfsEnable.Checked)
                    tbCommSafety.Text = (flgRaw != 0) ? "Enabled (Triggered)" : "Enabled";
                else
                    tbCommSafety.Text = "Disabled";


                if (!noLock) SetBusy(false, "CFS restored.");
            }
            catch (Exception ex)
            {
                // Errors are reported differently by mode. Standalone calls clear busy with the
                // message, while nested calls mark the link down and leave busy handling to the
                // caller.
                if (!noLock) SetBusy(false, "Read CFS error: " + ex.Message);
                else MarkLinkDown(ex.Message);
            }
            finally
            {
                // Released only when this call took the lock, matching the conditional wait above.
                if (!noLock) _ioLock.Release();
            }
        }

        /// <summary>
        /// Writes the enable register, the timeout register and the 16 mask coils in that order. It
        /// stops at the first step that is not confirmed, so the earlier steps stay written on the
        /// device.
        /// </summary>
        private async Task WriteCfsAsync()
        {
            await _ioLock.WaitAsync();
            try
            {
                SetBusy(true, "Writing CFS (40215/40065 + coils48..63) ...");

                // Enable (40215)
                ushort enRaw = (ushort)(cbCfsEnable.Checked ? 1 : 0);

                // Timeout (40065) uses 100 ms units.
                // UI is in seconds (supports 1 decimal). Convert:
                // ticks = seconds * 10 (0.1s == 100ms)
                // Important: allow fractional seconds (e.g., 0.5s => 5 ticks).
                ushort t01 = (ushort)Math.Max(1, (int)Math.Round((double)nudCfsTimeoutSec.Value * 10.0));

                // Unparseable mask text is written as 0x0000, turning every mask coil off.
                ushort mask = ParseHexU16(tbCfsMaskHex.Text, 0x0000);

                // Write enable: 40215
                bool okE = await Task.Run(() => ModbusRtu.WriteSingleReg(_port, (byte)_slaveId, HR_SPEC_COMM_SAFE_EN, enRaw, _timeoutMs));
                // If enable fails, neither timeout nor mask is sent.
                if (!okE) { RecordNoResponse("Write CFS Enable (40215)"); SetBusy(false, "Write CFS failed."); return; }

                // Write timeout: 40065
                bool okT = await Task.Run(() => ModbusRtu.WriteSingleReg(_port, (byte)_slaveId, HR_SPEC_CFS_TIMEOUT01, t01, _timeoutMs));
                if (!okT) { RecordNoResponse("Write CFS Timeout (40065)"); SetBusy(false, "Write CFS failed."); return; }

                // Bits 4..15 of the text are written as well, not only the four shown by the
                // buttons.
                bool okM = await WriteMaskToCoilsAsync(COIL_CFS_MASK_BASE, mask);
                if (!okM) { RecordNoResponse("Write CFS Mask (coils48..63)"); SetBusy(false, "Write CFS failed."); return; }

                ResetNoResponse();
                // The triggered flag is not read back here, so the box shows only Enabled or
                // Disabled until the next CFS read.
                tbCommSafety.Text = cbCfsEnable.Checked ? "Enabled" : "Disabled";

                try
                {
                    // A short idle gap at the current baud before the lock is released and another
                    // request may go out.
                    await Task.Delay(CalcInterFrameDelayMs(_baud));
                }
                catch { }

                SetBusy(false, "CFS Update OK.");
            }
            catch (Exception ex)
            {
                MarkLinkDown(ex.Message);
            }
            finally
            {
                _ioLock.Release();
            }
        }

        // ---------- PWR Mask ----------
        private async Task ReadPwrAsync(bool noLock = false)
        {
            // The same lock and noLock rule as ReadCfsAsync: ReadAllAsync passes true because it
            // already holds the semaphore.
            if (!noLock) await _ioLock.WaitAsync();
            try
            {
                if (!noLock) SetBusy(true, "Reading Power-up (coils32..47) ...");

                // The power-up mask uses coils 32..47.
                var m0 = await ReadMaskFromCoilsAsync(COIL_PWR_MASK_BASE);
                if (!m0.ok)
                {
                    RecordNoResponse("Read Power-up Mask (coils32..47)");
                    if (!noLock) SetBusy(false, "Read Power-up failed.");
                    return;
                }
                // As in ReadCfsAsync, a down link is left to the poll.
                if (!_linkDown) ResetNoResponse();
                ushort mask = m0.mask;

                // The text is set first; its TextChanged handler repaints the buttons, and the
                // explicit refresh repeats that.
                tbPwrMaskHex.Text = $"0x{mask:X4}";
                RefreshMaskButtons(btnPwrDo, mask);

                if (!noLock) SetBusy(false, "Power-up restored.");
            }
            catch (Exception ex)
            {
                if (!noLock) SetBusy(false, "Read Power-up error: " + ex.Message);
                else MarkLinkDown(ex.Message);
            }
            finally
            {
                if (!noLock) _ioLock.Release();
            }
        }

        /// <summary>
        /// Writes the 16 power-up mask coils one by one under the lock, then waits an idle gap
        /// before releasing the bus.
        /// </summary>
        private async Task WritePwrAsync()
        {
            await _ioLock.WaitAsync();
            try
            {
                SetBusy(true, "Writing Power-up (coils32..47) ...");

                // Invalid text is written as 0x0000, turning all 16 power-up coils off.
                ushort mask = ParseHexU16(tbPwrMaskHex.Text, 0x0000);

                // A failure partway through leaves the lower coils written and the rest unchanged.
                bool okM = await WriteMaskToCoilsAsync(COIL_PWR_MASK_BASE, mask);
                if (!okM)
                {
                    RecordNoResponse("Write Power-up Mask (coils32..47)");
                    SetBusy(false, "Write Power-up failed.");
                    return;
                }

                ResetNoResponse();

                try
                {
                    await Task.Delay(CalcInterFrameDelayMs(_baud));
                }
                catch { }

                SetBusy(false, "Power-up Update OK.");
            }
            catch (Exception ex)
            {
                MarkLinkDown(ex.Message);
            }
            finally
            {
                _ioLock.Release();
            }
        }

        /// <summary>
        /// Mirrors the Dec value into the hex box and the window title. Changing Dec alone does not
        /// affect any request until Update writes it and ApplyCommAsync takes it into _slaveId.
        /// </summary>
        private void UpdateStationHex()
        {
            int v = (int)nudIdDec.Value;
            // The X2 format gives 1 as 0x01 and 255 as 0xFF.
            tbIdHex.Text = $"0x{v:X2}";
            // The title is rebuilt with the station from the control, so it follows the Dec
            // control even before Update.
            Text = $"Utility - {_productHint} ({_com})  ID={v}";
        }

        /// <summary>
        /// Colors and bolds each button whose bit is set. The button array length decides how many
        /// low bits are shown, here four.
        /// </summary>
        private void RefreshMaskButtons(Button[] buttons, ushort mask)
        {
            for (int bit = 0; bit < buttons.Length; bit++)
            {
                // With mask 0x000A, buttons 1 and 3 are shown as on.
                bool on = (mask & (1 << bit)) != 0;
                buttons[bit].BackColor = on ? Color.LightGreen : SystemColors.Control;
                buttons[bit].Font = new Font(buttons[bit].Font, on ? FontStyle.Bold : FontStyle.Regular);
            }
        }

        /// <summary>
        /// Paints the DO buttons from _doState bits 0..3 and the DI labels from _diState8 bits
        /// 0..7, using the same on and off colors as the mask buttons.
        /// </summary>
        private void UpdateBottomDiDoUi()
        {
            // A call from a worker thread reposts itself and returns, so the paint happens later
            // on the UI thread.
            if (InvokeRequired) { BeginInvoke(new Action(UpdateBottomDiDoUi)); return; }

            // DO colors
            for (int i = 0; i < DO_COUNT; i++)
            {
                // DO bits beyond 3 are never painted; only coils 16..19 have buttons.
                bool on = (_doState & (1 << i)) != 0;
                btnDoNow[i].BackColor = on ? Color.LightGreen : SystemColors.Control;
                if (btnDoNow[i].Font.Bold != on) btnDoNow[i].Font = new Font(btnDoNow[i].Font, on ? FontStyle.Bold : FontStyle.Regular);
            }

            // DI colors
            for (int i = 0; i < DI_COUNT; i++)
            {
                // _diState8 = 0x81 lights DI0 and DI7.
                bool on = (_diState8 & (1 << i)) != 0;
                lblDiNow[i].BackColor = on ? Color.LightGreen : SystemColors.Control;
                if (lblDiNow[i].Font.Bold != on) lblDiNow[i].Font = new Font(lblDiNow[i].Font, on ? FontStyle.Bold : FontStyle.Regular);
            }
        }

        /// <summary>
        /// Sets the shared busy flag, stops or restarts the poll timer, enables or disables every
        /// editable control, and shows the status text. Each operation calls it with true at the
        /// start and false on its normal exits.
        /// </summary>
        private void SetBusy(bool busy, string status)
        {
            // This is set before the thread check, so even a call from a worker thread blocks
            // polling at once.
            _busy = busy;

            // UI update
            if (InvokeRequired)
            {
                // The reposted call sets _busy again with the same value, which changes nothing.
                BeginInvoke(new Action(() => SetBusy(busy, status)));
                return;
            }

            // The timer is restarted only when it exists and the form is not closing, so clearing
            // busy after StopPolling has no effect.
            if (busy)
                pollTimer?.Stop();
            else if (!_closing)
                pollTimer?.Start();

            // Disabling every action button while busy means a user cannot queue a second
            // operation behind the lock.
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
            nudCfsTimeoutSec.Enabled = !busy;
            tbCfsMaskHex.Enabled = !busy;
            foreach (var b in btnCfsDo) b.Enabled = !busy;

            btnPwrRestore.Enabled = !busy;
            btnPwrUpdate.Enabled = !busy;
            tbPwrMaskHex.Enabled = !busy;
            foreach (var b in btnPwrDo) b.Enabled = !busy;

            foreach (var b in btnDoNow) b.Enabled = !busy;

            SetStatus(status);
        }

        /// <summary>
        /// Shows a status message, marshalling to the UI thread when needed; the latest call wins.
        /// </summary>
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
        /// Parses an optional 0x prefix and up to four hex digits. For example, "0x00ff" gives 255.
        /// Empty text, invalid characters or values over 0xFFFF return the fallback.
        /// </summary>
        private static ushort ParseHexU16(string text, ushort fallback)
        {
            if (string.IsNullOrWhiteSpace(text)) return fallback;
            text = text.Trim();
            // The prefix check ignores case, so "0X1A" and "0x1a" both give 0x001A.
            if (text.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) text = text[2..];
            // A value too big for 16 bits makes TryParse fail, so "12345" gives the fallback.
            if (ushort.TryParse(text, System.Globalization.NumberStyles.HexNumber, null, out ushort v)) return v;
            return fallback;
        }

        /// <summary>
        /// The position in this table is the baud index that the device stores. ReadAllAsync and
        /// ApplyCommAsync both index it directly.
        /// </summary>
        private static readonly int[] BAUD_TABLE = new int[] { 1200, 2400, 4800, 9600, 14400, 19200, 28800, 38400, 57600, 115200 };

        // Keep the splitter inside the range allowed by both panel minimum sizes.
        private void ClampSplitter()
        {
            // Resize and SplitterMoved can fire during teardown, so the method stops if the
            // container is gone.
            if (splitMain == null || splitMain.IsDisposed)
                return;

            // Before first layout the width can be zero, and no valid range exists yet.
            int width = splitMain.Width;
            if (width <= 0)
                return;

            int min = splitMain.Panel1MinSize;
            // At a width of 1100, the largest distance is 1100 - 600 - 6 = 494.
            int max = width - splitMain.Panel2MinSize - splitMain.SplitterWidth;
            // When the container is narrower than both minimums together, the left minimum wins,
            // so the left panel keeps its 430 px.
            if (max < min)
                max = min;

            int current = splitMain.SplitterDistance;
            // A distance of 600 at width 1100 is pulled back to 494; a distance of 300 is pushed
            // up to 430.
            int target = Math.Max(min, Math.Min(current, max));
            // Setting SplitterDistance can throw during layout edge cases; the clamp is simply
            // skipped then.
            try
            {
                if (splitMain.SplitterDistance != target)
                    splitMain.SplitterDistance = target;
            }
            catch { }
        }

        // ---------- Modbus RTU helper ----------
        private static class ModbusRtu
        {
            // FC03 (Read Holding Registers)
            public static ushort[] ReadHolding(SerialPort sp, byte slave, ushort start, ushort qty, int timeoutMs)
            {
                // Any exception, including a read timeout from ReadByte, returns null, so callers
                // only have to check for null.
                try
                {
                    // 125 registers is the Modbus limit for one FC03 reply; larger counts are
                    // refused before anything is sent.
                    if (qty < 1 || qty > 125) return null;

                    // The timeouts are set on every call, so each exchange uses the timeout its
                    // caller passed.
                    sp.ReadTimeout = timeoutMs;
                    sp.WriteTimeout = timeoutMs;
                    // Stale bytes from an earlier reply are dropped, so they are not parsed as the
                    // start of this one.
                    try { sp.DiscardInBuffer(); } catch { }

                    // The request is 8 bytes: slave, function 3, start high and low, count high
                    // and low, then the CRC.
                    byte[] req = new byte[8];
                    req[0] = slave;
                    req[1] = 0x03;
                    req[2] = (byte)(start >> 8);
                    req[3] = (byte)(start & 0xFF);
                    req[4] = (byte)(qty >> 8);
                    req[5] = (byte)(qty & 0xFF);
                    // Modbus RTU sends the CRC low byte first, the reverse of the big-endian
                    // fields before it.
                    ushort crc = Crc16(req, 0, 6);
                    req[6] = (byte)(crc & 0xFF);
                    req[7] = (byte)(crc >> 8);

                    sp.Write(req, 0, req.Length);

                    // Response
                    int b0 = sp.ReadByte();
                    // The first three bytes hold address, function and byte count, or address,
                    // function and exception code for an error reply.
                    int b1 = sp.ReadByte();
                    int b2 = sp.ReadByte();
                    // A negative result is checked for, although on timeout ReadByte throws and
                    // the outer catch returns null.
                    if (b0 < 0 || b1 < 0 || b2 < 0) return null;

                    // Exception frame: [addr, func|0x80, exCode, crcLo, crcHi] = 5 bytes
                    if (b1 == 0x83)
                    {
                        // An exception reply is five bytes long. The two CRC bytes are read so
                        // they do not stay in the buffer, and null is returned.
                        byte[] ex = new byte[5] { (byte)b0, (byte)b1, (byte)b2, 0, 0 };
                        // If the two trailing bytes do not arrive, null is returned.
                        if (!ReadExact(sp, ex, 3, 2)) return null;
                        // Consume the exception frame cleanly; the CRC is not acted on
                        ushort recvCrc = (ushort)(ex[3] | (ex[4] << 8));
                        ushort calcCrc = Crc16(ex, 0, 3);
                        _ = recvCrc; _ = calcCrc;
                        return null;
                    }

                    // The length of the rest of the reply comes from the slave's byte-count field.
                    int byteCount = b2;
                    // For 8 registers, 16 data bytes plus 2 CRC bytes are still to be read.
                    int remain = byteCount + 2; // data + crcLo + crcHi

                    // The first three bytes are copied in, so the CRC below covers the whole
                    // frame.
                    byte[] resp = new byte[3 + remain];
                    resp[0] = (byte)b0; resp[1] = (byte)b1; resp[2] = (byte)b2;
                    // ReadExact loops until all remaining bytes arrive or the port times out.
                    if (!ReadExact(sp, resp, 3, remain)) return null;

                    // A reply from another address or with another function code is rejected.
                    if (resp[0] != slave) return null;
                    if (resp[1] != 0x03) return null;
                    // A reply to an 8-register request must say 16 bytes.
                    if (resp[2] != qty * 2) return null;

                    // The received CRC is the last two bytes, low byte first.
                    ushort recvCrc2 = (ushort)(resp[^2] | (resp[^1] << 8));
                    ushort calc2 = Crc16(resp, 0, resp.Length - 2);
                    // A CRC mismatch rejects the reply, so a corrupted frame never turns into
                    // register values.
                    if (recvCrc2 != calc2) return null;

                    // Each register is two big-endian data bytes: 0x12 then 0x34 gives 0x1234.
                    ushort[] regs = new ushort[qty];
                    for (int i = 0; i < qty; i++)
                        regs[i] = (ushort)((resp[3 + i * 2] << 8) | resp[3 + i * 2 + 1]);

                    return regs;
                }
                catch
                {
                    // Every failure comes out as null; nothing is thrown to the caller.
                    return null;
                }
            }

            // FC06 (Write Single Register)
            public static bool WriteSingleReg(SerialPort sp, byte slave, ushort reg, ushort val, int timeoutMs)
            {
                // FC06 writes one register and expects an echo. Success needs the right address
                // and function, a valid CRC and the same register and value. Any failure or
                // exception gives false.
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

                    // Normal response: [addr(1), func(1), addr.hi(1), addr.lo(1), val.hi(1), val.lo(1), crcLo(1), crcHi(1)]
                    // Total = 8 bytes. Read the first 2 bytes, then the remaining 6.
                    byte[] head = new byte[2];
                    // Reading the first two bytes tells whether the reply is an 8-byte echo or a
                    // 5-byte exception.
                    if (!ReadExact(sp, head, 0, 2)) return false;
                    if (head[0] != slave) return false;
                    // Function 6 with the high bit set (0x86) marks an exception; its remaining
                    // three bytes are read before returning false.
                    if (head[1] == 0x86) // exception - consume 3 more bytes before returning
                    {
                        byte[] drain = new byte[3];
                        ReadExact(sp, drain, 0, 3); // exceptionCode + crcLo + crcHi
                        return false;
                    }

                    // The rest of a normal echo: register high and low, value high and low, and
                    // the CRC.
                    byte[] rest = new byte[6]; // regHi + regLo + valHi + valLo + crcLo + crcHi
                    if (!ReadExact(sp, rest, 0, 6)) return false;

                    byte[] resp = new byte[8];
                    resp[0] = head[0];
                    resp[1] = head[1];
                    Buffer.BlockCopy(rest, 0, resp, 2, 6);

                    // A function code that is neither 6 nor 0x86 is rejected here, after all 8
                    // bytes have been read.
                    if (resp[1] != 0x06) return false;
                    ushort recvCrc = (ushort)(resp[6] | (resp[7] << 8));
                    ushort calcCrc = Crc16(resp, 0, 6);
                    if (recvCrc != calcCrc) return false;

                    // Echo check: register address and value must match
                    if (resp[2] != req[2] || resp[3] != req[3] ||
                        resp[4] != req[4] || resp[5] != req[5]) return false;

                    // True only when the slave echoed exactly the register and value that were
                    // sent.
                    return true;
                }
                catch
                {
                    return false;
                }
            }

            // FC16 (Write Multiple Registers) - used for comm params writes
            public static bool WriteMultipleRegs(SerialPort sp, byte slave, ushort startReg, ushort[] values, int timeoutMs)
            {
                try
                {
                    // 123 registers is the FC16 limit; null, empty or larger arrays are refused
                    // before anything is sent.
                    if (values == null || values.Length < 1 || values.Length > 123) return false;

                    sp.ReadTimeout = timeoutMs;
                    sp.WriteTimeout = timeoutMs;
                    try { sp.DiscardInBuffer(); } catch { }

                    // Five values make a 10-byte data field.
                    int qty = values.Length;
                    int byteCount = qty * 2;

                    // The frame is 7 header bytes, the data and 2 CRC bytes, so five values make
                    // 19 bytes.
                    byte[] req = new byte[7 + byteCount + 2];
                    req[0] = slave;
                    req[1] = 0x10;
                    req[2] = (byte)(startReg >> 8);
                    req[3] = (byte)(startReg & 0xFF);
                    req[4] = (byte)(qty >> 8);
                    req[5] = (byte)(qty & 0xFF);
                    req[6] = (byte)(byteCount);

                    for (int i = 0; i < qty; i++)
                    {
                        req[7 + i * 2] = (byte)(values[i] >> 8);
                        req[7 + i * 2 + 1] = (byte)(values[i] & 0xFF);
                    }

                    // The CRC covers everything except its own two bytes and is stored low byte
                    // first.
                    ushort crc = Crc16(req, 0, req.Length - 2);
                    req[req.Length - 2] = (byte)(crc & 0xFF);
                    req[req.Length - 1] = (byte)(crc >> 8);

                    sp.Write(req, 0, req.Length);

                    // Response for FC16: [addr, func, startHi, startLo, qtyHi, qtyLo, crcLo, crcHi] = 8 bytes normal
                    byte[] head = new byte[2];
                    // An FC16 reply never echoes the data. A normal reply is 8 bytes: start
                    // register, count and CRC.
                    if (!ReadExact(sp, head, 0, 2)) return false;
                    if (head[0] != slave) return false;
                    // 0x90 is function 0x10 with the exception bit set.
                    if (head[1] == 0x90) // exception - drain 3 remaining bytes
                    {
                        byte[] drain = new byte[3];
                        ReadExact(sp, drain, 0, 3);
                        return false;
                    }

                    byte[] rest = new byte[6];
                    if (!ReadExact(sp, rest, 0, 6)) return false;

                    byte[] resp = new byte[8];
                    resp[0] = head[0]; resp[1] = head[1];
                    Buffer.BlockCopy(rest, 0, resp, 2, 6);

                    // Besides the CRC, the echoed start register and count must match the request;
                    // the written values themselves are not echoed.
                    if (resp[1] != 0x10) return false;
                    ushort recvCrc = (ushort)(resp[6] | (resp[7] << 8));
                    ushort calcCrc = Crc16(resp, 0, 6);
                    if (recvCrc != calcCrc) return false;

                    // Echo: start reg and qty should match
                    if (resp[2] != req[2] || resp[3] != req[3] ||
                        resp[4] != req[4] || resp[5] != req[5]) return false;

                    return true;
                }
                catch
                {
                    return false;
                }
            }

            /// <summary>
            /// FC01 reads qty coils from start. Coil i of the result is bit i % 8 of data byte i /
            /// 8, lowest bit first. Any timeout, exception frame, wrong byte count or CRC mismatch
            /// gives null.
            /// </summary>
            public static bool[] ReadCoils(SerialPort sp, byte slave, ushort start, ushort qty, int timeoutMs)
            {
                try
                {
                    // 2000 coils is the Modbus limit for one FC01 reply.
                    if (qty < 1 || qty > 2000) return null;

                    sp.ReadTimeout = timeoutMs;
                    sp.WriteTimeout = timeoutMs;
                    try { sp.DiscardInBuffer(); } catch { }

                    // Request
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

                    // Response header
                    int b0 = sp.ReadByte();
                    int b1 = sp.ReadByte();
                    int b2 = sp.ReadByte();
                    if (b0 < 0 || b1 < 0 || b2 < 0) return null;

                    // 0x81 is function 1 with the exception bit set; the trailing CRC is read so
                    // it does not stay in the buffer, and null is returned.
                    if (b1 == 0x81)
                    {
                        byte[] ex = new byte[5] { (byte)b0, (byte)b1, (byte)b2, 0, 0 };
                        if (!ReadExact(sp, ex, 3, 2)) return null;
                        ushort recvCrc = (ushort)(ex[3] | (ex[4] << 8));
                        ushort calcCrc = Crc16(ex, 0, 3);
                        _ = recvCrc; _ = calcCrc;
                        return null;
                    }

                    // The slave's byte count decides how many more bytes to read, before it is
                    // checked against the expected count.
                    int byteCount = b2;
                    int remain = byteCount + 2;
                    byte[] resp = new byte[3 + remain];
                    resp[0] = (byte)b0; resp[1] = (byte)b1; resp[2] = (byte)b2;
                    if (!ReadExact(sp, resp, 3, remain)) return null;

                    if (resp[0] != slave) return null;
                    if (resp[1] != 0x01) return null;

                    // Coils are packed eight per byte, so 20 coils take 3 bytes and 16 coils take
                    // 2.
                    int expectBytes = (qty + 7) / 8;
                    // A reply for a different number of coils is rejected before any bits are
                    // unpacked.
                    if (resp[2] != expectBytes) return null;

                    ushort recvCrc2 = (ushort)(resp[^2] | (resp[^1] << 8));
                    ushort calc2 = Crc16(resp, 0, resp.Length - 2);
                    if (recvCrc2 != calc2) return null;

                    // Padding bits in the last byte are ignored: for 20 coils, bits 4..7 of the
                    // third data byte are never read.
                    bool[] v = new bool[qty];
                    for (int i = 0; i < qty; i++)
                    {
                        // Coil 17 is bit 1 of data byte 2, at resp[5].
                        int b = 3 + (i / 8);
                        int bit = i % 8;
                        v[i] = ((resp[b] & (1 << bit)) != 0);
                    }
                    return v;
                }
                catch
                {
                    return null;
                }
            }

            /// <summary>
            /// FC05 sets one coil and expects an 8-byte echo. The request and the echoed address
            /// and value must match byte for byte.
            /// </summary>
            public static bool WriteSingleCoil(SerialPort sp, byte slave, ushort coilAddr, bool on, int timeoutMs)
            {
                try
                {
                    sp.ReadTimeout = timeoutMs;
                    sp.WriteTimeout = timeoutMs;
                    try { sp.DiscardInBuffer(); } catch { }

                    // Coil ON = 0xFF00, OFF = 0x0000
                    ushort val = on ? (ushort)0xFF00 : (ushort)0x0000;

                    byte[] req = new byte[8];
                    req[0] = slave;
                    req[1] = 0x05;
                    req[2] = (byte)(coilAddr >> 8);
                    req[3] = (byte)(coilAddr & 0xFF);
                    req[4] = (byte)(val >> 8);
                    req[5] = (byte)(val & 0xFF);
                    ushort crc = Crc16(req, 0, 6);
                    req[6] = (byte)(crc & 0xFF);
                    req[7] = (byte)(crc >> 8);

                    // Only one coil changes per call; masks are written with one call per bit.
                    sp.Write(req, 0, req.Length);

                    // FC05 response: echo of 8 bytes
                    byte[] head = new byte[2];
                    if (!ReadExact(sp, head, 0, 2)) return false;
                    if (head[0] != slave) return false;
                    // 0x85 is function 5 with the exception bit set; the three remaining bytes are
                    // read and false is returned.
                    if (head[1] == 0x85) // exception - drain 3 remaining bytes
                    {
                        byte[] drain = new byte[3];
                        ReadExact(sp, drain, 0, 3);
                        return false;
                    }

                    byte[] rest = new byte[6];
                    if (!ReadExact(sp, rest, 0, 6)) return false;

                    byte[] resp = new byte[8];
                    resp[0] = head[0]; resp[1] = head[1];
                    Buffer.BlockCopy(rest, 0, resp, 2, 6);

                    // The echo must carry function 5 and a valid CRC before its address and value
                    // are compared.
                    if (resp[1] != 0x05) return false;
                    ushort recvCrc = (ushort)(resp[6] | (resp[7] << 8));
                    ushort calcCrc = Crc16(resp, 0, 6);
                    if (recvCrc != calcCrc) return false;

                    // Verify echo: addr + value
                    for (int i = 2; i <= 5; i++)
                        if (resp[i] != req[i]) return false;

                    return true;
                }
                catch
                {
                    return false;
                }
            }

            // ASCII decode from regs (big-endian high byte first)
            public static string RegsToAscii(ushort[] regs, int maxBytes)
            {
                // Each register gives two bytes, high byte first, so 0x4142 becomes "AB".
                byte[] b = new byte[regs.Length * 2];
                for (int i = 0; i < regs.Length; i++)
                {
                    // The high byte comes first in the string, matching the big-endian order of
                    // the register data.
                    b[i * 2] = (byte)(regs[i] >> 8);
                    b[i * 2 + 1] = (byte)(regs[i] & 0xFF);
                }

                // Trim maxBytes
                if (b.Length > maxBytes)
                    b = b.Take(maxBytes).ToArray();

                // Convert to string and replace null bytes with spaces
                return Encoding.ASCII.GetString(b).Replace('\0', ' ');
            }

            /// <summary>
            /// Reads exactly count bytes into buf from offset. SerialPort.Read may return fewer
            /// than asked, so the loop keeps reading. A timeout or other exception gives false,
            /// leaving partial data in the buffer.
            /// </summary>
            private static bool ReadExact(SerialPort sp, byte[] buf, int offset, int count)
            {
                int got = 0;
                while (got < count)
                {
                    int n;
                    // Each call asks only for what is still missing, so two short reads of 3 and 5
                    // bytes fill an 8-byte request.
                    try { n = sp.Read(buf, offset + got, count - got); }
                    catch { return false; }
                    // A zero or negative count is treated as a failed read, so the loop cannot
                    // spin without making progress.
                    if (n <= 0) return false;
                    got += n;
                }
                return true;
            }

            /// <summary>
            /// The standard Modbus CRC-16, starting from 0xFFFF, taken over len bytes from offset.
            /// Callers store it low byte first.
            /// </summary>
            private static ushort Crc16(byte[] data, int offset, int len)
            {
                // Starting at 0xFFFF means leading zero bytes still change the CRC.
                ushort crc = 0xFFFF;
                for (int i = 0; i < len; i++)
                {
                    crc ^= data[offset + i];
                    // Each byte is folded in one bit at a time, least significant bit first.
                    for (int b = 0; b < 8; b++)
                    {
                        bool lsb = (crc & 0x0001) != 0;
                        crc >>= 1;
                        // 0xA001 is the bit-reversed form of the Modbus polynomial, used because
                        // bits shift out to the right.
                        if (lsb) crc ^= 0xA001;
                    }
                }
                // The result is in host order; callers split it into a low byte and a high byte
                // for the frame.
                return crc;
            }
        }

        // ---------- Status Bar (bottom) ----------
        private Label lblStatus;
        /// <summary>
        /// lblConn is changed only by SetConnState, so its text and color always come in one of two
        /// pairs.
        /// </summary>
        private Label lblConn;
        private Panel statusBar;

        // ---------- UI fields ----------
        private SplitContainer splitMain;
        private Panel leftPanel;
        private Panel rightPanel;

        /// <summary>
        /// The group box that holds the comm grid built by BuildLeftComm.
        /// </summary>
        private GroupBox gbComm;
        // Station ID UI: show HEX + DEC (1..255)
        // Reason: reduce mistakes when users remember hex (0x01~0xFF) but other software asks for dec
        private NumericUpDown nudIdDec;
        /// <summary>
        /// Read-only display of nudIdDec in hex; UpdateStationHex is the only code that writes it.
        /// </summary>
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
        private TabPage tabCfs;
        private TabPage tabPwr;

        private Button btnCfsRestore;
        private Button btnCfsUpdate;
        private CheckBox cbCfsEnable;
        private NumericUpDown nudCfsTimeoutSec;
        private TextBox tbCfsMaskHex;
        private Button[] btnCfsDo;

        private Button btnPwrRestore;
        private Button btnPwrUpdate;
        private TextBox tbPwrMaskHex;
        private Button[] btnPwrDo;

        private GroupBox gbDoNow;
        private GroupBox gbDiNow;
        private Button[] btnDoNow;
        private Label[] lblDiNow;

        /// <summary>
        /// This is null before StartPolling and after StopPolling. SetBusy calls it with ?. so that
        /// both states are allowed.
        /// </summary>
        private System.Windows.Forms.Timer pollTimer;

        // ---------- State ----------
        // Holding register addresses (0-based Modbus address)

        // Comm Params: Station ID (0), reserved (1), Baudrate (2), Parity (3), Stop bits (4)
        private const ushort HR_SPEC_ID = 299;          // 40300
        /// <summary>
        /// These register numbers match the block that ReadCommRegsAsync and ApplyCommAsync address
        /// as 299 plus an offset.
        /// </summary>
        private const ushort HR_SPEC_PROTOCOL = 300;    // 40301
        private const ushort HR_SPEC_BAUDIDX = 301;     // 40302
        private const ushort HR_SPEC_PARITY = 302;      // 40303
        private const ushort HR_SPEC_STOP = 303;        // 40304

        // Comm Fail Safe (CFS)
        private const ushort HR_SPEC_CFS_TIMEOUT01 = 64;    // 40065: Timeout (100 ms units)
        /// <summary>
        /// Enable sits at 214 and the triggered flag at 215; ReadCfsAsync reads them together as
        /// two registers.
        /// </summary>
        private const ushort HR_SPEC_COMM_SAFE_EN = 214;    // 40215: CFS enable
        private const ushort HR_SPEC_COMM_SAFE_FLG = 215;   // 40216: CFS timeout flag

        // Identity
        private const ushort HR_ID_PRODUCT_BASE = 2000;
        /// <summary>
        /// Identity blocks begin at 2000, 2010 and 2020, with 8, 4 and 12 registers read in
        /// ReadAllAsync.
        /// </summary>
        private const ushort HR_ID_VER_BASE = 2010;
        private const ushort HR_ID_SERIAL_BASE = 2020;

        // Coil bases: DO = 16, Power-up mask = 32, CFS mask = 48
        private const ushort COIL_DO_BASE = 16;           // DO0..3 (coils 16..19)
        /// <summary>
        /// Each mask takes 16 consecutive coils, and the helpers always move all 16 even though
        /// only bits 0..3 have buttons.
        /// </summary>
        private const ushort COIL_PWR_MASK_BASE = 32;     // Power-up mask (coils 32..47)
        private const ushort COIL_CFS_MASK_BASE = 48;     // CFS mask (coils 48..63)
        // Backing fields
        private ushort _doState;
        /// <summary>
        /// Bit i is DI i. It is written only by PollOnceAsync and read by UpdateBottomDiDoUi.
        /// </summary>
        private byte _diState8;
    }
}
