using System;
using System.Drawing;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace SelviNia
{
    public class A1155DeviceForm : Form
    {
        private const int DO_COUNT = 8;
        private const int DI_COUNT = 8;
        private const int TOP_BLOCK_H = 340;
        private const int IDENTITY_BLOCK_H = 150;
        private static readonly int[] BAUD_TABLE = new int[] { 1200, 2400, 4800, 9600, 14400, 19200, 28800, 38400, 57600, 115200 };
        private readonly System.IO.Ports.SerialPort _port;
        private readonly string _com;
        private int _slaveId;
        private int _baud;
        private Parity _parity;
        private StopBits _stopBits;
        private int _timeoutMs;
        private readonly string _productHint;
        private volatile bool _closing = false;
        private volatile bool _busy = false;
        private int _pollInFlight = 0;
        private volatile bool _linkDown = false;
        private const int NO_RESP_LIMIT = 5;
        private int _noRespStreak = 0;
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
        private TextBox tbDoNowHex;
        private TextBox tbDiNowHex;
        private Label lblStatus;
        private Label lblConn;
        private Panel statusBar;
        private System.Windows.Forms.Timer pollTimer;
        private ushort _doState8 = 0;
        private byte _diState8 = 0;

        private void ResetNoResponse(string recoveredStatus = null)
        {
            int prev = Interlocked.Exchange(ref _noRespStreak, 0);
            if (_linkDown || prev > 0)
            {
                _linkDown = false;
                SetConnState(true);
                SetStatus(string.IsNullOrWhiteSpace(recoveredStatus)
                    ? "Reconnected. Live polling resumed."
                    : recoveredStatus);
            }
        }

        private void RecordNoResponse(string context)
        {
            if (_closing)
                return;
            int cur = Interlocked.Increment(ref _noRespStreak);
            _linkDown = true;
            SetConnState(false);
            SetStatus($"No response ({cur}/{NO_RESP_LIMIT}) - {context}");
        }

        private static string NormalizeProductName(string s)
        {
            if (string.IsNullOrWhiteSpace(s))
                return string.Empty;
            return new string(s.Trim().ToUpperInvariant().Where(ch => char.IsLetterOrDigit(ch)).ToArray());
        }

        private string GetUiModelShortName()
        {
            string normalized = NormalizeProductName(_productHint);
            return normalized switch
            {
                "A1155S" => "1155S",
                "A1155" => "1155",
                "A1055S" => "1055S",
                "A1055" => "1055",
                _ => string.IsNullOrWhiteSpace(_productHint) ? "1155" : System.Text.RegularExpressions.Regex.Replace(_productHint.Trim(), "A-", "", System.Text.RegularExpressions.RegexOptions.IgnoreCase)
            };
        }

        private bool IsExpectedProductName(string actualProduct)
        {
            string actual = NormalizeProductName(actualProduct);
            string expected = NormalizeProductName(_productHint);

            if (string.IsNullOrEmpty(actual) || string.IsNullOrEmpty(expected))
                return false;

            // 별칭 허용: 1055 <-> 1155, 1055S <-> 1155S
            if (expected == "A1155")
                return actual == "A1155" || actual == "A1055";
            if (expected == "A1155S")
                return actual == "A1155S" || actual == "A1055S";

            return actual == expected;
        }

        private async Task<string> ReadProductStringAsync()
        {
            ushort[] prodRegs = await Task.Run(() =>
                ModbusRtu.ReadHolding(_port, (byte)_slaveId, 2000, 8, _timeoutMs));
            if (prodRegs == null)
                return null;
            return ModbusRtu.RegsToAscii(prodRegs, 16).Trim();
        }

        private bool HandleProductMismatch(string actualProduct)
        {
            _linkDown = true;
            SetConnState(false);
            string actual = string.IsNullOrWhiteSpace(actualProduct) ? "Unknown" : actualProduct.Trim();
            SetStatus($"Detected different product: {actual} (expected {_productHint}).");
            return false; // keep current screen, do not close/reopen form
        }

        private readonly SemaphoreSlim _ioLock = new SemaphoreSlim(1, 1);

        public A1155DeviceForm(System.IO.Ports.SerialPort activePort, string com, int slaveId, int baud, Parity parity, StopBits stopBits, int timeoutMs, string productHint)
        {
            _port = activePort;
            _com = com;
            _slaveId = slaveId;
            _baud = baud;
            _parity = parity;
            _stopBits = stopBits;
            _timeoutMs = timeoutMs;
            _productHint = string.IsNullOrWhiteSpace(productHint) ? "A-1155" : productHint;
            _timeoutMs = Math.Max(_timeoutMs, RecommendTimeoutMs(_baud));
            ApplyPortTimeouts();
            Text = $"A-1155 Debug - {_productHint} ({_com})  ID={_slaveId}";
            StartPosition = FormStartPosition.CenterScreen;
            AutoScaleMode = AutoScaleMode.Dpi;
            Font = new Font("Segoe UI", 10F);
            ClientSize = new Size(1120, 640);
            MinimumSize = new Size(1120, 640);
            BuildUi();
            Wire();
            SetupSplitClamp();
            FormClosing += (_, __) =>
            {
                _closing = true;
                StopPolling();
                try { if (_port != null && _port.IsOpen) _port.Close(); } catch { }
            };
            Shown += async (_, __) =>
            {
                SetConnState(true);
                SetStatus("Connected. Reading device info...");
                await SafeRunAsync(ReadAllAsync, "ReadAll");
                if (!_closing)
                    StartPolling();
            };
        }

        private static int RecommendTimeoutMs(int baud)
        {
            // Slow baud needs longer turn-around and inter-frame time.
            if (baud <= 1200) return 4000;
            if (baud <= 2400) return 2500;
            if (baud <= 4800) return 1800;
            return 900;
        }

        private void ApplyPortTimeouts()
        {
            try
            {
                _port.ReadTimeout = _timeoutMs;
                _port.WriteTimeout = _timeoutMs;
            }
            catch { }
        }

        private void SetupSplitClamp()
        {
            Shown += (_, __) => BeginInvoke(new Action(ClampSplitterDistance));

            Resize += (_, __) => ClampSplitterDistance();
            splitMain.Resize += (_, __) => ClampSplitterDistance();
            splitMain.SplitterMoved += (_, __) => ClampSplitterDistance();
        }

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
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 32));
            Controls.Add(root);

            splitMain = new SplitContainer
            {
                Dock = DockStyle.Fill,
                Orientation = Orientation.Vertical,
                SplitterWidth = 6
            };
            root.Controls.Add(splitMain, 0, 0);
            splitMain.Panel1MinSize = 430;
            splitMain.Panel2MinSize = 600;

            leftPanel = new Panel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(0, 0, 8, 0)
            };
            rightPanel = new Panel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(8, 0, 0, 0)
            };
            splitMain.Panel1.Controls.Add(leftPanel);
            splitMain.Panel2.Controls.Add(rightPanel);

            var leftStack = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 3
            };
            leftStack.RowStyles.Add(new RowStyle(SizeType.Absolute, TOP_BLOCK_H));
            leftStack.RowStyles.Add(new RowStyle(SizeType.Absolute, IDENTITY_BLOCK_H));
            leftStack.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            leftPanel.Controls.Add(leftStack);

            gbComm = new GroupBox
            {
                Text = GetUiModelShortName() + " Modbus",
                Dock = DockStyle.Fill,
                Padding = new Padding(10)
            };
            gbIdentity = new GroupBox
            {
                Text = "Identity ",
                Dock = DockStyle.Fill,
                Padding = new Padding(10)
            };

            leftStack.Controls.Add(gbComm, 0, 0);
            leftStack.Controls.Add(gbIdentity, 0, 1);

            BuildLeftComm();
            BuildLeftIdentity();

            var rightStack = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 2
            };
            rightStack.RowStyles.Add(new RowStyle(SizeType.Absolute, TOP_BLOCK_H));
            rightStack.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            rightPanel.Controls.Add(rightStack);

            tabs = new TabControl { Dock = DockStyle.Fill };
            tabCfs = new TabPage("Comm. Fail Safe");
            tabPwr = new TabPage("Power-up Output");
            tabs.TabPages.Add(tabCfs);
            tabs.TabPages.Add(tabPwr);
            rightStack.Controls.Add(tabs, 0, 0);

            BuildTabCfs();
            BuildTabPwr();

            var rightBottomStack = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 2,
                Padding = new Padding(0, 4, 0, 0)
            };
            rightBottomStack.RowStyles.Add(new RowStyle(SizeType.Percent, 45f));
            rightBottomStack.RowStyles.Add(new RowStyle(SizeType.Percent, 55f));
            rightStack.Controls.Add(rightBottomStack, 0, 1);

            gbDiNow = new GroupBox
            {
                Text = "Digital Input (Read-only / FC01)",
                Dock = DockStyle.Fill,
                Padding = new Padding(6)
            };
            gbDoNow = new GroupBox
            {
                Text = "Digital Output (Instant / FC05)",
                Dock = DockStyle.Fill,
                Padding = new Padding(6)
            };
            gbDiNow.Margin = new Padding(3, 0, 3, 3);
            gbDoNow.Margin = new Padding(3, 3, 3, 0);
            rightBottomStack.Controls.Add(gbDiNow, 0, 0);
            rightBottomStack.Controls.Add(gbDoNow, 0, 1);

            BuildBottomDi();
            BuildBottomDo();

            statusBar = new Panel { Dock = DockStyle.Fill };
            lblStatus = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Text = "Ready." };
            lblConn = new Label
            {
                Dock = DockStyle.Right,
                Width = 180,
                TextAlign = ContentAlignment.MiddleRight,
                Text = "Connecting...",
                Font = new Font(this.Font.FontFamily, 10F, FontStyle.Bold)
            };
            statusBar.Controls.Add(lblStatus);
            statusBar.Controls.Add(lblConn);
            root.Controls.Add(statusBar, 0, 1);
            UpdateBottomDiDoUi();
        }

        private void BuildLeftComm()
        {
            var tbl = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 10,
                Padding = new Padding(0)
            };
            tbl.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 130));
            tbl.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            for (int i = 0; i < 8; i++)
                tbl.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));
            tbl.RowStyles.Add(new RowStyle(SizeType.Absolute, 44)); // buttons row
            tbl.RowStyles.Add(new RowStyle(SizeType.Percent, 100f)); // spacer
            gbComm.Controls.Add(tbl);

            tbl.Controls.Add(new Label { Text = "Station", AutoSize = true, Padding = new Padding(0, 6, 0, 0) }, 0, 0);

            var idRowPanel = new TableLayoutPanel
            {
                ColumnCount = 4,
                RowCount = 1,
                Width = 240,
                Height = 28,
                Margin = new Padding(0),
                Padding = new Padding(0),
                Anchor = AnchorStyles.Top | AnchorStyles.Left
            };
            idRowPanel.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            idRowPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 70));
            idRowPanel.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            idRowPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 90));

            var lblHex = new Label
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

            var lblDec = new Label
            {
                Text = "Dec",
                AutoSize = true,
                Padding = new Padding(8, 5, 6, 0),
                Margin = new Padding(0)
            };
            nudIdDec = new NumericUpDown
            {
                Minimum = 1,
                Maximum = 255,
                Value = _slaveId,
                Width = 90,
                Margin = new Padding(0, 1, 0, 0),
                TextAlign = HorizontalAlignment.Left
            };

            idRowPanel.Controls.Add(lblHex, 0, 0);
            idRowPanel.Controls.Add(tbIdHex, 1, 0);
            idRowPanel.Controls.Add(lblDec, 2, 0);
            idRowPanel.Controls.Add(nudIdDec, 3, 0);

            tbl.Controls.Add(idRowPanel, 1, 0);

            tbl.Controls.Add(new Label { Text = "Baud Rate", AutoSize = true, Padding = new Padding(0, 6, 0, 0) }, 0, 1);
            cbBaud = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 240 };
            cbBaud.Items.AddRange(BAUD_TABLE.Cast<object>().ToArray());
            cbBaud.SelectedItem = _baud;
            tbl.Controls.Add(cbBaud, 1, 1);

            tbl.Controls.Add(new Label { Text = "Parity", AutoSize = true, Padding = new Padding(0, 6, 0, 0) }, 0, 2);
            cbParity = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 240 };
            cbParity.Items.AddRange(new object[] { "None", "Odd", "Even" });
            cbParity.SelectedIndex = _parity == Parity.Odd ? 1 : (_parity == Parity.Even ? 2 : 0);
            tbl.Controls.Add(cbParity, 1, 2);

            tbl.Controls.Add(new Label { Text = "Data Bits", AutoSize = true, Padding = new Padding(0, 6, 0, 0) }, 0, 3);
            tbDataBits = new TextBox { Width = 240, ReadOnly = true, Text = "8" };
            tbl.Controls.Add(tbDataBits, 1, 3);

            tbl.Controls.Add(new Label { Text = "Stop Bits", AutoSize = true, Padding = new Padding(0, 6, 0, 0) }, 0, 4);
            cbStop = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 240 };
            cbStop.Items.AddRange(new object[] { "1", "2" });
            cbStop.SelectedIndex = _stopBits == StopBits.Two ? 1 : 0;
            tbl.Controls.Add(cbStop, 1, 4);

            tbl.Controls.Add(new Label { Text = "Protocol", AutoSize = true, Padding = new Padding(0, 6, 0, 0) }, 0, 5);
            cbProtocol = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 240 };
            cbProtocol.Items.AddRange(new object[] { "Modbus-RTU", "Modbus-ASCII" });
            cbProtocol.SelectedIndex = 0;
            cbProtocol.Enabled = false;
            tbl.Controls.Add(cbProtocol, 1, 5);

            tbl.Controls.Add(new Label { Text = "Firmware", AutoSize = true, Padding = new Padding(0, 6, 0, 0) }, 0, 6);
            tbFirmware = new TextBox { Width = 240, ReadOnly = true, Text = "N/A" };
            tbl.Controls.Add(tbFirmware, 1, 6);

            tbl.Controls.Add(new Label { Text = "Comm Safety", AutoSize = true, Padding = new Padding(0, 6, 0, 0) }, 0, 7);
            tbCommSafety = new TextBox { Width = 240, ReadOnly = true, Text = "N/A" };
            tbl.Controls.Add(tbCommSafety, 1, 7);

            var btnRow = new FlowLayoutPanel
            {
                AutoSize = true,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                Dock = DockStyle.None,
                Anchor = AnchorStyles.Top | AnchorStyles.Left,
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

            UpdateStationHex();
        }

        private void BuildLeftIdentity()
        {
            var tbl = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 3,
                AutoSize = false
            };
            this.tbProduct = new TextBox { Dock = DockStyle.Fill, ReadOnly = true };
            this.tbVersion = new TextBox { Dock = DockStyle.Fill, ReadOnly = true };
            this.tbSerial = new TextBox { Dock = DockStyle.Fill, ReadOnly = true };
            tbl.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 120));
            tbl.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            tbl.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
            tbl.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
            tbl.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));

            gbIdentity.Controls.Add(tbl);

            tbl.Controls.Add(new Label { Text = "Product", AutoSize = true, Padding = new Padding(0, 6, 0, 0) }, 0, 0);
            tbl.Controls.Add(tbProduct, 1, 0);

            tbl.Controls.Add(new Label { Text = "Version", AutoSize = true, Padding = new Padding(0, 6, 0, 0) }, 0, 1);
            tbl.Controls.Add(tbVersion, 1, 1);

            tbl.Controls.Add(new Label { Text = "Serial", AutoSize = true, Padding = new Padding(0, 6, 0, 0) }, 0, 2);
            tbl.Controls.Add(tbSerial, 1, 2);
        }

        private void BuildTabCfs()
        {
            var root = new Panel { Dock = DockStyle.Fill, Padding = new Padding(10) };
            tabCfs.Controls.Add(root);

            var top = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 40, FlowDirection = FlowDirection.LeftToRight, WrapContents = false, Padding = new Padding(0, 2, 0, 0) };
            root.Controls.Add(top);

            btnCfsRestore = new Button { Text = "Restore", Width = 110, Height = 32 };
            btnCfsUpdate = new Button { Text = "Update", Width = 110, Height = 32 };

            top.Controls.Add(btnCfsRestore);
            top.Controls.Add(btnCfsUpdate);

            var grid = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                ColumnCount = 4,
                RowCount = 2,
                AutoSize = true,
                Padding = new Padding(0, 6, 0, 0)
            };
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            root.Controls.Add(grid);

            cbCfsEnable = new CheckBox { Text = "CFS Enable", AutoSize = true };
            grid.Controls.Add(cbCfsEnable, 0, 0);
            grid.SetColumnSpan(cbCfsEnable, 2);

            grid.Controls.Add(new Label { Text = "Timeout (sec)", AutoSize = true, Padding = new Padding(0, 6, 0, 0) }, 0, 1);
            nudCfsTimeoutSec = new NumericUpDown
            {
                DecimalPlaces = 1,
                Increment = 0.1M,
                Minimum = 0.1M,
                Maximum = 999.9M,
                Width = 120,
                Value = 15.0M
            };
            grid.Controls.Add(nudCfsTimeoutSec, 1, 1);

            grid.Controls.Add(new Label { Text = "Mask (Hex)", AutoSize = true, Padding = new Padding(0, 6, 0, 0) }, 2, 1);
            tbCfsMaskHex = new TextBox { Width = 140, Text = "0x0000" };
            grid.Controls.Add(tbCfsMaskHex, 3, 1);

            var doPanel = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                AutoSize = true,
                Padding = new Padding(0, 8, 0, 0)
            };
            root.Controls.Add(doPanel);

            btnCfsDo = new Button[8];
            for (int i = 0; i < 8; i++)
            {
                var b = new Button { Text = $"DO {i}", Width = 66, Height = 34 };
                btnCfsDo[i] = b;
                doPanel.Controls.Add(b);
            }

            var noteLbl = new Label
            {
                Dock = DockStyle.Top,
                AutoSize = false,
                Height = 30,
                Padding = new Padding(0, 6, 0, 0),
                ForeColor = Color.DimGray,
                Text = "Note: If no request is received within Timeout, the device forces DO to the Mask state."
            };
            root.Controls.Add(noteLbl);
            root.Controls.SetChildIndex(noteLbl, 0);

            RefreshMaskButtons(btnCfsDo, ParseHexU16(tbCfsMaskHex.Text, 0));
        }

        private void BuildTabPwr()
        {
            var root = new Panel { Dock = DockStyle.Fill, Padding = new Padding(10) };
            tabPwr.Controls.Add(root);

            var top = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 40, FlowDirection = FlowDirection.LeftToRight, WrapContents = false, Padding = new Padding(0, 2, 0, 0) };
            root.Controls.Add(top);

            btnPwrRestore = new Button { Text = "Restore", Width = 110, Height = 32 };
            btnPwrUpdate = new Button { Text = "Update", Width = 110, Height = 32 };

            top.Controls.Add(btnPwrRestore);
            top.Controls.Add(btnPwrUpdate);

            var grid = new TableLayoutPanel
            {
                Dock = DockStyle.Top,
                ColumnCount = 2,
                RowCount = 1,
                AutoSize = true,
                Padding = new Padding(0, 6, 0, 0)
            };
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            root.Controls.Add(grid);

            grid.Controls.Add(new Label { Text = "Mask (Hex)", AutoSize = true, Padding = new Padding(0, 6, 0, 0) }, 0, 0);
            tbPwrMaskHex = new TextBox { Width = 160, Text = "0x0000" };
            grid.Controls.Add(tbPwrMaskHex, 1, 0);

            var doPanel = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                AutoSize = true,
                Padding = new Padding(0, 8, 0, 0)
            };
            root.Controls.Add(doPanel);

            btnPwrDo = new Button[8];
            for (int i = 0; i < 8; i++)
            {
                var b = new Button { Text = $"DO {i}", Width = 66, Height = 34 };
                btnPwrDo[i] = b;
                doPanel.Controls.Add(b);
            }
            RefreshMaskButtons(btnPwrDo, ParseHexU16(tbPwrMaskHex.Text, 0));
        }

        private void BuildBottomDo()
        {
            var doGrid = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1
            };
            doGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            doGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 220));
            doGrid.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
            doGrid.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));

            gbDoNow.Controls.Add(doGrid);

            var btnFlow = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                Margin = new Padding(0),
                Padding = new Padding(0)
            };
            doGrid.Controls.Add(btnFlow, 0, 0);
            doGrid.SetColumnSpan(btnFlow, 2);

            btnDoNow = new Button[DO_COUNT];
            for (int i = 0; i < DO_COUNT; i++)
            {
                int bi = i;
                var b = new Button
                {
                    Text = $"DO {bi}",
                    Width = 66,
                    Height = 30,
                    BackColor = SystemColors.Control
                };
                btnDoNow[bi] = b;
                btnFlow.Controls.Add(b);
            }
        }

        private void BuildBottomDi()
        {
            var diGrid = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1
            };
            diGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            diGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 220));
            diGrid.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
            diGrid.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));

            gbDiNow.Controls.Add(diGrid);

            var diFlow = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                Margin = new Padding(0),
                Padding = new Padding(0)
            };
            diGrid.Controls.Add(diFlow, 0, 0);
            diGrid.SetColumnSpan(diFlow, 2);

            lblDiNow = new Label[DI_COUNT];
            for (int i = 0; i < DI_COUNT; i++)
            {
                int bi = i;
                var lbl = new Label
                {
                    Text = $"DI {bi}",
                    TextAlign = ContentAlignment.MiddleCenter,
                    BorderStyle = BorderStyle.FixedSingle,
                    Width = 66,
                    Height = 30,
                    BackColor = SystemColors.Control,
                    Margin = new Padding(3, 0, 3, 0)
                };
                lblDiNow[bi] = lbl;
                diFlow.Controls.Add(lbl);
            }
        }

        private void Wire()
        {
            nudIdDec.ValueChanged += (_, __) => UpdateStationHex();

            btnCommRestore.Click += async (_, __) => await SafeRunAsync(ReadAllAsync, "Restore");
            btnCommUpdate.Click += async (_, __) => await SafeRunAsync(ApplyCommAsync, "Update");
            btnBack.Click += (_, __) =>
            {
                _closing = true;
                StopPolling();
                try { if (_port != null && _port.IsOpen) _port.Close(); } catch { }
                Close();
            };

            btnCfsRestore.Click += async (_, __) => await SafeRunAsync(() => ReadCfsAsync(noLock: false), "CFS Restore");
            btnCfsUpdate.Click += async (_, __) => await SafeRunAsync(WriteCfsAsync, "CFS Update");

            btnPwrRestore.Click += async (_, __) => await SafeRunAsync(() => ReadPwrAsync(noLock: false), "PWR Restore");
            btnPwrUpdate.Click += async (_, __) => await SafeRunAsync(WritePwrAsync, "PWR Update");

            for (int i = 0; i < 8; i++)
            {
                int bit = i;
                btnCfsDo[bit].Click += (_, __) =>
                {
                    ushort mask = ParseHexU16(tbCfsMaskHex.Text, 0);
                    mask = (ushort)(mask ^ (1 << bit));
                    tbCfsMaskHex.Text = $"0x{mask:X4}";
                    RefreshMaskButtons(btnCfsDo, mask);
                };
            }
            tbCfsMaskHex.TextChanged += (_, __) =>
            {
                RefreshMaskButtons(btnCfsDo, ParseHexU16(tbCfsMaskHex.Text, 0));
            };

            for (int i = 0; i < 8; i++)
            {
                int bit = i;
                btnPwrDo[bit].Click += (_, __) =>
                {
                    ushort mask = ParseHexU16(tbPwrMaskHex.Text, 0);
                    mask = (ushort)(mask ^ (1 << bit));
                    tbPwrMaskHex.Text = $"0x{mask:X4}";
                    RefreshMaskButtons(btnPwrDo, mask);
                };
            }
            tbPwrMaskHex.TextChanged += (_, __) =>
            {
                RefreshMaskButtons(btnPwrDo, ParseHexU16(tbPwrMaskHex.Text, 0));
            };

            for (int i = 0; i < DO_COUNT; i++)
            {
                int bit = i;
                btnDoNow[bit].Click += async (_, __) =>
                {
                    bool newState = ((_doState8 >> bit) & 1) == 0;
                    await SafeRunAsync(() => WriteDoImmediateAsync(bit, newState), $"Write DO{bit}");
                };
            }
        }

        private async Task SafeRunAsync(Func<Task> action, string tag)
        {
            try
            {
                await action().ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                RecordNoResponse($"{tag}: {ex.Message}");
            }
        }

        private void SetConnState(bool connected)
        {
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

        private void StartPolling()
        {
            if (_closing) return;
            pollTimer = new System.Windows.Forms.Timer { Interval = 300 };
            pollTimer.Tick += async (_, __) => await SafeRunAsync(PollOnceAsync, "Poll");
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

        private async Task PollOnceAsync()
        {
            if (_closing) return;
            if (_busy) return;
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

                // 다른 I/O(읽기/쓰기) 중에는 폴링을 스킵
                if (!_ioLock.Wait(0))
                    return;

                try
                {
                    bool needProductVerify = _linkDown || Volatile.Read(ref _noRespStreak) > 0;
                    bool[] coils = await Task.Run(() =>
                        ModbusRtu.ReadCoils(_port, (byte)_slaveId, 0, 24, _timeoutMs));

                    if (_closing) return;

                    if (coils == null)
                    {
                        RecordNoResponse("Poll ReadCoils");
                        return;
                    }

                    if (needProductVerify)
                    {
                        // 이전에 실패가 있었다면, 통신 복구 직후 제품명부터 재검증
                        string actual = await ReadProductStringAsync();
                        if (actual == null)
                        {
                            RecordNoResponse("Verify Product (HR2000..2007)");
                            return;
                        }

                        tbProduct.Text = actual;
                        if (!IsExpectedProductName(actual))
                        {
                            HandleProductMismatch(actual);
                            return;
                        }

                        ResetNoResponse("Reconnected. Live polling resumed.");
                    }
                    else
                    {
                        ResetNoResponse();
                        SetConnState(true);
                    }

                    byte diNow = 0;
                    ushort doNow = 0;
                    for (int i = 0; i < DI_COUNT; i++)
                        if (coils[i]) diNow |= (byte)(1 << i);
                    for (int i = 0; i < DO_COUNT; i++)
                        if (coils[16 + i]) doNow |= (ushort)(1 << i);

                    _diState8 = diNow;
                    _doState8 = doNow;

                    UpdateBottomDiDoUi();
                }
                finally
                {
                    _ioLock.Release();
                }
            }
            finally
            {
                Interlocked.Exchange(ref _pollInFlight, 0);
            }
        }

        private async Task WriteDoImmediateAsync(int doBit, bool on)
        {
            await _ioLock.WaitAsync();
            try
            {
                SetBusy(true, $"Writing DO{doBit}={(on ? 1 : 0)} ...");
                ushort coilAddr = (ushort)(16 + doBit);
                bool ok = await Task.Run(() =>
                    ModbusRtu.WriteSingleCoil(_port, (byte)_slaveId, coilAddr, on, _timeoutMs));
                if (!ok)
                {
                    RecordNoResponse($"Write DO{doBit}");
                    SetBusy(false, "Write failed.");
                    return;
                }

                ResetNoResponse();
                SetConnState(true);

                if (on) _doState8 |= (ushort)(1 << doBit);
                else _doState8 &= (ushort)~(1 << doBit);

                UpdateBottomDiDoUi();
                SetBusy(false, "DO updated.");
            }
            catch (Exception ex)
            {
                RecordNoResponse($"Write DO{doBit}: {ex.Message}");
                SetBusy(false, "Write error.");
            }
            finally
            {
                _ioLock.Release();
            }
        }

        private async Task ReadAllAsync()
        {
            await _ioLock.WaitAsync();
            try
            {
                SetBusy(true, "Reading COMM + Identity + CFS/PWR ...");
                ApplyPortTimeouts();

                ushort[] commRegs = await Task.Run(() =>
                    ModbusRtu.ReadHolding(_port, (byte)_slaveId, 299, 5, _timeoutMs));
                if (commRegs == null)
                {
                    RecordNoResponse("Read HR299..303");
                    SetBusy(false, "Read HR299..303 failed.");
                    return;
                }
                ResetNoResponse();
                SetConnState(true);

                ushort rdId = commRegs[0];
                ushort rdBaud = commRegs[2];
                ushort rdParity = commRegs[3];
                ushort rdStop = commRegs[4];

                int newId = (rdId >= 1 && rdId <= 255) ? rdId : _slaveId;
                int newBaudIndex = rdBaud < BAUD_TABLE.Length ? rdBaud : Array.IndexOf(BAUD_TABLE, _baud);
                int newBaud = newBaudIndex >= 0 && newBaudIndex < BAUD_TABLE.Length ? BAUD_TABLE[newBaudIndex] : _baud;
                Parity newParity = rdParity == 1 ? Parity.Odd : (rdParity == 2 ? Parity.Even : Parity.None);
                StopBits newStop = rdStop == 1 ? StopBits.Two : StopBits.One;

                _slaveId = newId;
                _baud = newBaud;
                _parity = newParity;
                _stopBits = newStop;
                _timeoutMs = Math.Max(_timeoutMs, RecommendTimeoutMs(_baud));
                ApplyPortTimeouts();

                nudIdDec.Value = _slaveId;
                UpdateStationHex();
                cbBaud.SelectedItem = _baud;
                cbParity.SelectedIndex = _parity == Parity.Odd ? 1 : (_parity == Parity.Even ? 2 : 0);
                cbStop.SelectedIndex = _stopBits == StopBits.Two ? 1 : 0;

                ushort[] prodRegs = await Task.Run(() =>
                    ModbusRtu.ReadHolding(_port, (byte)_slaveId, 2000, 8, _timeoutMs));
                if (prodRegs == null)
                {
                    RecordNoResponse("Read HR2000..2007 (Product)");
                }
                else
                {
                    ResetNoResponse();
                }

                ushort[] verRegs = await Task.Run(() =>
                    ModbusRtu.ReadHolding(_port, (byte)_slaveId, 2010, 4, _timeoutMs));
                if (verRegs == null)
                {
                    RecordNoResponse("Read HR2010..2013 (Version)");
                }
                else
                {
                    ResetNoResponse();
                }

                ushort[] serialRegs = await Task.Run(() =>
                    ModbusRtu.ReadHolding(_port, (byte)_slaveId, 2020, 12, _timeoutMs));
                if (serialRegs == null)
                {
                    RecordNoResponse("Read HR2020..2031 (Serial)");
                }
                else
                {
                    ResetNoResponse();
                }

                string actualProduct = string.Empty;
                if (prodRegs != null)
                {
                    actualProduct = ModbusRtu.RegsToAscii(prodRegs, 16).Trim();
                    tbProduct.Text = actualProduct;
                    if (!IsExpectedProductName(actualProduct))
                    {
                        HandleProductMismatch(actualProduct);
                        SetBusy(false, $"Detected different product: {actualProduct} (expected {_productHint}).");
                        return;
                    }
                }

                if (verRegs != null)
                {
                    tbVersion.Text = ModbusRtu.RegsToAscii(verRegs, 8).Trim();
                }
                if (serialRegs != null)
                {
                    tbSerial.Text = ModbusRtu.RegsToAscii(serialRegs, 24).Trim();
                }
                tbFirmware.Text = tbVersion.Text;

                await ReadCfsAsync(noLock: true);
                await ReadPwrAsync(noLock: true);

                tbCommSafety.Text = cbCfsEnable.Checked ? "Enabled" : "Disabled";

                // A failed identity or mask read gives "Read failed." and leaves the label as
                // that read set it.
                bool readOk = !_linkDown && prodRegs != null && verRegs != null && serialRegs != null;
                SetBusy(false, readOk ? "Read OK." : "Read failed.");
                if (readOk) SetConnState(true);
            }
            catch (Exception ex)
            {
                RecordNoResponse("ReadAll: " + ex.Message);
                SetBusy(false, "Read error.");
            }
            finally
            {
                _ioLock.Release();
            }
        }

        private static int CalcInterFrameDelayMs(int currentBaud)
        {
            // 저속일수록 프레임 간격 여유를 더 둔다.
            if (currentBaud <= 1200) return 200;
            if (currentBaud <= 2400) return 120;
            if (currentBaud <= 4800) return 60;
            return 15;
        }

        private static int CalcSwitchSettleDelayMs(int oldBaud, int newBaud)
        {
            // 보레이트 전환 후 장치 내부 적용/무음구간 여유시간
            bool goingUp = newBaud > oldBaud;

            if (oldBaud <= 1200) return goingUp ? 1600 : 900;
            if (oldBaud <= 2400) return goingUp ? 1200 : 750;
            if (oldBaud <= 4800) return goingUp ? 800 : 550;
            return goingUp ? 380 : 380;
        }

        private async Task<ushort[]> VerifyReadHr299_303WithRetryAsync(int maxTries, int baseDelayMs)
        {
            for (int i = 0; i < maxTries; i++)
            {
                ushort[] regs = await Task.Run(() =>
                    ModbusRtu.ReadHolding(_port, (byte)_slaveId, 299, 5, _timeoutMs));
                if (regs != null)
                {
                    ResetNoResponse();
                    SetConnState(true);
                    return regs;
                }
                RecordNoResponse("Verify HR299..303");
                await Task.Delay(baseDelayMs + i * 200);
            }
            return null;
        }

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
                    _timeoutMs = Math.Max(_timeoutMs, RecommendTimeoutMs(baud));
                    ApplyPortTimeouts();
                    _port.Open();

                    // 재오픈 직후 잔류 쓰레기 프레임 제거
                    await Task.Delay(120);
                    try { _port.DiscardInBuffer(); } catch { }
                    try { _port.DiscardOutBuffer(); } catch { }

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
                int oldId = _slaveId;
                int oldBaud = _baud;
                Parity oldParity = _parity;
                StopBits oldStop = _stopBits;

                // 전환 중엔 더 보수적 타임아웃
                _timeoutMs = Math.Max(_timeoutMs, RecommendTimeoutMs(oldBaud));
                ApplyPortTimeouts();

                SetBusy(true, "Writing HR299..303 (FC10) ...");

                int newId = (int)nudIdDec.Value;

                int newBaud = (cbBaud.SelectedItem is int b) ? b : _baud;
                int newBaudIndex = Array.IndexOf(BAUD_TABLE, newBaud);
                if (newBaudIndex < 0) newBaudIndex = Array.IndexOf(BAUD_TABLE, _baud);
                if (newBaudIndex < 0) newBaudIndex = 3; // 9600

                int newParityIdx = cbParity.SelectedIndex;
                ushort newParityVal = (newParityIdx == 1) ? (ushort)1 : (newParityIdx == 2 ? (ushort)2 : (ushort)0);
                ushort newStop01 = (ushort)(cbStop.SelectedIndex == 1 ? 1 : 0);

                ushort[] regs299_303 = new ushort[]
                {
            (ushort)newId,
            0,
            (ushort)newBaudIndex,
            newParityVal,
            newStop01
                };

                bool okWrite = await Task.Run(() =>
                    ModbusRtu.WriteMultipleRegs(_port, (byte)oldId, 299, regs299_303, _timeoutMs));
                if (!okWrite)
                {
                    RecordNoResponse("Write HR299..303 (FC10)");
                    SetBusy(false, "Write HR299..303 failed.");
                    return;
                }
                ResetNoResponse();
                SetConnState(true);

                // 새 포트/베이드 상태는 "일단" 기록하되, 곧바로 재오픈하면서 저장/검증 수행
                Parity newParity = newParityVal == 1 ? Parity.Odd : (newParityVal == 2 ? Parity.Even : Parity.None);
                StopBits newStop = newStop01 == 1 ? StopBits.Two : StopBits.One;

                bool needReopen = (newBaud != _baud) || (newParity != _parity) || (newStop != _stopBits) || (newId != _slaveId);

                // 포트/ID 상태 갱신
                _slaveId = newId;
                _baud = newBaud;
                _parity = newParity;
                _stopBits = newStop;

                if (needReopen)
                {
                    SetBusy(true, "Applying new comm params (re-open) ...");
                    await Task.Delay(CalcSwitchSettleDelayMs(oldBaud, newBaud));
                    bool reopened = await ReopenWithSettingsAsync(_baud, _parity, _stopBits, tries: 3);
                    if (!reopened)
                    {
                        // 실패하면 이전값으로 롤백 시도
                        await ReopenWithSettingsAsync(oldBaud, oldParity, oldStop, tries: 2);
                        _slaveId = oldId;
                        _baud = oldBaud;
                        _parity = oldParity;
                        _stopBits = oldStop;

                        nudIdDec.Value = _slaveId;
                        cbBaud.SelectedItem = _baud;
                        cbParity.SelectedIndex = _parity == Parity.Odd ? 1 : (_parity == Parity.Even ? 2 : 0);
                        cbStop.SelectedIndex = _stopBits == StopBits.Two ? 1 : 0;
                        UpdateStationHex();

                        SetBusy(false, "Re-open failed. Rolled back.");
                        RecordNoResponse("Re-open with new settings failed");
                        return;
                    }
                }

                // FC10 직후 과속 송신 방지용 프레임 간격
                await Task.Delay(CalcInterFrameDelayMs(_baud));

                bool ok = await Task.Run(() =>
                    ModbusRtu.WriteSingleReg(_port, (byte)_slaveId, 12, 42330, _timeoutMs)); // 0xA55A
                if (!ok)
                {
                    RecordNoResponse("Save HR12 (0xA55A)");
                    SetBusy(false, "Save failed.");
                    return;
                }
                ResetNoResponse();
                SetConnState(true);

                // 전환 후 재검증
                ushort[] verify = await VerifyReadHr299_303WithRetryAsync(maxTries: 6, baseDelayMs: 200);
                if (verify == null)
                {
                    RecordNoResponse("Verify after switch failed");
                    SetBusy(false, "Switched, but verify failed.");
                    return;
                }

                string actualAfter = await ReadProductStringAsync();
                if (actualAfter == null)
                {
                    RecordNoResponse("Verify Product after switch");
                    SetBusy(false, "Switched, but product verify failed.");
                    return;
                }

                tbProduct.Text = actualAfter;
                if (!IsExpectedProductName(actualAfter))
                {
                    HandleProductMismatch(actualAfter);
                    SetBusy(false, $"Detected different product: {actualAfter} (expected {_productHint}).");
                    return;
                }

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

        private async Task ReadCfsAsync(bool noLock = false)
        {
            if (!noLock) await _ioLock.WaitAsync();
            try
            {
                if (!noLock) SetBusy(true, "Reading CFS ...");
                ushort[] enReg = await Task.Run(() =>
                    ModbusRtu.ReadHolding(_port, (byte)_slaveId, 214, 1, _timeoutMs));
                if (enReg == null)
                {
                    RecordNoResponse("Read CFS enable (HR214)");
                    if (!noLock) SetBusy(false, "Read CFS failed.");
                    return;
                }
                ushort[] tReg = await Task.Run(() =>
                    ModbusRtu.ReadHolding(_port, (byte)_slaveId, 64, 1, _timeoutMs));
                if (tReg == null)
                {
                    RecordNoResponse("Read CFS timeout (HR64)");
                    if (!noLock) SetBusy(false, "Read CFS failed.");
                    return;
                }
                bool[] mCoils = await Task.Run(() =>
                    ModbusRtu.ReadCoils(_port, (byte)_slaveId, 48, 16, _timeoutMs));
                if (mCoils == null)
                {
                    RecordNoResponse("Read CFS mask (Coils48..63)");
                    if (!noLock) SetBusy(false, "Read CFS failed.");
                    return;
                }

                // Only a link that is up is confirmed here; a down one (no answer or a different
                // product) is left to the poll, which re-checks the product first.
                if (!_linkDown)
                {
                    ResetNoResponse();
                    SetConnState(true);
                }

                ushort en = enReg[0];
                ushort t01 = tReg[0];
                ushort mask = 0;
                for (int i = 0; i < 16; i++)
                    if (mCoils[i]) mask |= (ushort)(1 << i);

                cbCfsEnable.Checked = (en != 0);
                nudCfsTimeoutSec.Value = Math.Max(0.1M, Math.Min(999.9M, t01 / 10.0M));
                tbCfsMaskHex.Text = $"0x{mask:X4}";
                RefreshMaskButtons(btnCfsDo, mask);
                tbCommSafety.Text = cbCfsEnable.Checked ? "Enabled" : "Disabled";

                if (!noLock) SetBusy(false, "CFS restored.");
            }
            catch (Exception ex)
            {
                RecordNoResponse("Read CFS: " + ex.Message);
                if (!noLock) SetBusy(false, "Read CFS error.");
            }
            finally
            {
                if (!noLock) _ioLock.Release();
            }
        }

        private async Task WriteCfsAsync()
        {
            await _ioLock.WaitAsync();
            try
            {
                SetBusy(true, "Writing CFS + Save(HR12) ...");
                ushort en = cbCfsEnable.Checked ? (ushort)1 : (ushort)0;
                ushort t01 = (ushort)Math.Max(1, (int)Math.Round((double)nudCfsTimeoutSec.Value * 10.0));
                ushort mask = ParseHexU16(tbCfsMaskHex.Text, 0);

                bool ok = await Task.Run(() =>
                    ModbusRtu.WriteSingleReg(_port, (byte)_slaveId, 214, en, _timeoutMs));
                if (ok)
                    ok = await Task.Run(() =>
                        ModbusRtu.WriteSingleReg(_port, (byte)_slaveId, 64, t01, _timeoutMs));

                if (!ok)
                {
                    RecordNoResponse("Write CFS (HR214/HR64)");
                    SetBusy(false, "Write CFS failed.");
                    return;
                }

                for (int i = 0; i < 16; i++)
                {
                    bool bitOn = ((mask >> i) & 1) != 0;
                    bool okC = await Task.Run(() =>
                        ModbusRtu.WriteSingleCoil(_port, (byte)_slaveId, (ushort)(48 + i), bitOn, _timeoutMs));
                    if (!okC)
                    {
                        RecordNoResponse($"Write CFS mask coil {48 + i}");
                        SetBusy(false, "Write CFS failed.");
                        return;
                    }
                }
                ResetNoResponse();
                SetConnState(true);

                // 코일 쓰기 후 HR12 저장 전 본선 간격 확보
                await Task.Delay(CalcInterFrameDelayMs(_baud));
                ok = await Task.Run(() =>
                    ModbusRtu.WriteSingleReg(_port, (byte)_slaveId, 12, 42330, _timeoutMs));
                if (!ok)
                {
                    RecordNoResponse("Save HR12 after CFS");
                    SetBusy(false, "Save failed.");
                    return;
                }
                ResetNoResponse();
                SetConnState(true);

                tbCommSafety.Text = cbCfsEnable.Checked ? "Enabled" : "Disabled";
                SetBusy(false, "CFS Update OK.");
            }
            catch (Exception ex)
            {
                RecordNoResponse("Write CFS: " + ex.Message);
                SetBusy(false, "Write CFS error.");
            }
            finally
            {
                _ioLock.Release();
            }
        }

        private async Task ReadPwrAsync(bool noLock = false)
        {
            if (!noLock) await _ioLock.WaitAsync();
            try
            {
                if (!noLock) SetBusy(true, "Reading Power-up ...");
                bool[] pCoils = await Task.Run(() =>
                    ModbusRtu.ReadCoils(_port, (byte)_slaveId, 32, 16, _timeoutMs));
                if (pCoils == null)
                {
                    RecordNoResponse("Read Power-up (Coils32..47)");
                    if (!noLock) SetBusy(false, "Read Power-up failed.");
                    return;
                }

                // As in ReadCfsAsync, a down link is left to the poll.
                if (!_linkDown)
                {
                    ResetNoResponse();
                    SetConnState(true);
                }

                ushort mask = 0;
                for (int i = 0; i < 16; i++)
                    if (pCoils[i]) mask |= (ushort)(1 << i);

                tbPwrMaskHex.Text = $"0x{mask:X4}";
                RefreshMaskButtons(btnPwrDo, mask);
                if (!noLock) SetBusy(false, "Power-up restored.");
            }
            catch (Exception ex)
            {
                RecordNoResponse("Read Power-up: " + ex.Message);
                if (!noLock) SetBusy(false, "Read Power-up error.");
            }
            finally
            {
                if (!noLock) _ioLock.Release();
            }
        }

        private async Task WritePwrAsync()
        {
            await _ioLock.WaitAsync();
            try
            {
                SetBusy(true, "Writing Power-up + Save(HR12) ...");
                ushort mask = ParseHexU16(tbPwrMaskHex.Text, 0);
                for (int i = 0; i < 16; i++)
                {
                    bool bitOn = ((mask >> i) & 1) != 0;
                    bool okC = await Task.Run(() =>
                        ModbusRtu.WriteSingleCoil(_port, (byte)_slaveId, (ushort)(32 + i), bitOn, _timeoutMs));
                    if (!okC)
                    {
                        RecordNoResponse($"Write Power-up coil {32 + i}");
                        SetBusy(false, "Write Power-up failed.");
                        return;
                    }
                }
                ResetNoResponse();
                SetConnState(true);

                // save 전 본선 간격 확보
                await Task.Delay(CalcInterFrameDelayMs(_baud));
                bool okSave = await Task.Run(() =>
                    ModbusRtu.WriteSingleReg(_port, (byte)_slaveId, 12, 42330, _timeoutMs));
                if (!okSave)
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
            finally
            {
                _ioLock.Release();
            }
        }

        private void UpdateStationHex()
        {
            int v = (int)nudIdDec.Value;
            tbIdHex.Text = $"0x{v:X2}";
            Text = $"Utility - {_productHint} ({_com})  ID={v}";
        }

        private void RefreshMaskButtons(Button[] buttons, ushort mask)
        {
            for (int i = 0; i < buttons.Length; i++)
            {
                bool on = ((mask >> i) & 1) != 0;
                buttons[i].BackColor = on ? Color.LightGreen : SystemColors.Control;
                buttons[i].Font = new Font(
                    buttons[i].Font,
                    on ? FontStyle.Bold : FontStyle.Regular
                );
            }
        }

        private void UpdateBottomDiDoUi()
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action(UpdateBottomDiDoUi));
                return;
            }

            for (int i = 0; i < DO_COUNT; i++)
            {
                bool on = ((_doState8 >> i) & 1) != 0;
                btnDoNow[i].BackColor = on ? Color.LightGreen : SystemColors.Control;
                if (btnDoNow[i].Font.Bold != on) btnDoNow[i].Font = new Font(
                    btnDoNow[i].Font,
                    on ? FontStyle.Bold : FontStyle.Regular
                );
            }

            for (int i = 0; i < DI_COUNT; i++)
            {
                bool on = ((_diState8 >> i) & 1) != 0;
                lblDiNow[i].BackColor = on ? Color.LightGreen : SystemColors.Control;
                if (lblDiNow[i].Font.Bold != on) lblDiNow[i].Font = new Font(
                    lblDiNow[i].Font,
                    on ? FontStyle.Bold : FontStyle.Regular
                );
            }
        }

        private void SetBusy(bool busy, string status)
        {
            _busy = busy;
            if (InvokeRequired)
            {
                BeginInvoke(new Action(() => SetBusy(busy, status)));
                return;
            }

            if (busy)
            {
                pollTimer?.Stop();
            }
            else
            {
                if (!_closing)
                    pollTimer?.Start();
            }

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

        private void SetStatus(string s)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action(() => SetStatus(s)));
                return;
            }
            lblStatus.Text = s;
        }

        private static ushort ParseHexU16(string text, ushort fallback)
        {
            if (string.IsNullOrWhiteSpace(text))
                return fallback;

            text = text.Trim();
            if (text.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                text = text.Substring(2);

            if (ushort.TryParse(text, System.Globalization.NumberStyles.HexNumber, null, out ushort val))
                return val;

            return fallback;
        }

        private void ClampSplitterDistance()
        {
            if (splitMain == null || splitMain.IsDisposed)
                return;

            int totalW = splitMain.Width;
            if (totalW <= 0)
                return;

            int min1 = splitMain.Panel1MinSize;
            int max1 = totalW - splitMain.Panel2MinSize - splitMain.SplitterWidth;
            if (max1 < min1)
                max1 = min1;

            int desired = splitMain.SplitterDistance;
            int safe = Math.Max(min1, Math.Min(desired, max1));

            try
            {
                if (splitMain.SplitterDistance != safe)
                    splitMain.SplitterDistance = safe;
            }
            catch
            {
            }
        }
        private static class ModbusRtu
        {
            public static ushort[] ReadHolding(SerialPort sp, byte slave, ushort start, ushort qty, int timeoutMs)
            {
                try
                {
                    if (qty < 1 || qty > 125) return null;

                    sp.ReadTimeout = timeoutMs;
                    sp.WriteTimeout = timeoutMs;

                    // 요청 전에 이전 바이트 정리 (트루닝 비트 충돌 방지)
                    try { sp.DiscardInBuffer(); } catch { }

                    byte[] req = new byte[8];
                    req[0] = slave;
                    req[1] = 0x03;
                    req[2] = (byte)(start >> 8);
                    req[3] = (byte)(start & 0xFF);
                    req[4] = (byte)(qty >> 8);
                    req[5] = (byte)(qty & 0xFF);
                    ushort c = Crc16(req, 0, 6);
                    req[6] = (byte)(c & 0xFF);
                    req[7] = (byte)(c >> 8);

                    sp.Write(req, 0, req.Length);

                    int b0 = sp.ReadByte();
                    int b1 = sp.ReadByte();
                    int b2 = sp.ReadByte();
                    if (b0 < 0 || b1 < 0 || b2 < 0) return null;

                    int remaining = (b1 & 0x80) != 0 ? 2 : b2 + 2; // data + crc, or an exception reply's crc
                    byte[] hdr = new byte[3 + remaining];
                    hdr[0] = (byte)b0;
                    hdr[1] = (byte)b1;
                    hdr[2] = (byte)b2;

                    if (!ReadExact(sp, hdr, 3, remaining)) return null;

                    if (hdr[0] != slave) return null;
                    if (hdr[1] == (0x03 | 0x80)) return null; // exception
                    if (hdr[1] != 0x03) return null;          // function mismatch
                    if (hdr[2] != (byte)(qty * 2)) return null;

                    ushort recvCrc = (ushort)(hdr[hdr.Length - 2] | (hdr[hdr.Length - 1] << 8));
                    ushort calcCrc = Crc16(hdr, 0, hdr.Length - 2);
                    if (recvCrc != calcCrc) return null;

                    ushort[] result = new ushort[qty];
                    for (int i = 0; i < qty; i++)
                        result[i] = (ushort)((hdr[3 + i * 2] << 8) | hdr[3 + i * 2 + 1]);

                    return result;
                }
                catch { return null; }
            }

            public static bool WriteSingleReg(SerialPort sp, byte slave, ushort reg, ushort val, int timeoutMs)
            {
                try
                {
                    sp.ReadTimeout = timeoutMs;
                    sp.WriteTimeout = timeoutMs;

                    // 요청 전에 이전 바이트 정리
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
                    if (resp[1] == (0x06 | 0x80)) return false; // exception
                    if (resp[1] != 0x06) return false;          // function mismatch

                    ushort recvCrc = (ushort)(resp[6] | (resp[7] << 8));
                    ushort calcCrc = Crc16(resp, 0, 6);
                    if (recvCrc != calcCrc) return false;

                    // FC06 Echo 검증: addr/val 일치 필수
                    for (int i = 2; i <= 5; i++)
                    {
                        if (resp[i] != req[i]) return false;
                    }

                    return true;
                }
                catch { return false; }
            }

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

                    // FC10 Response: Slave + FC + StartAddr(2) + Qty(2) + CRC(2) = 8 bytes
                    byte[] resp = new byte[8];
                    if (!ReadExact(sp, resp, 0, 8)) return false;

                    if (resp[0] != slave) return false;
                    if (resp[1] == (0x10 | 0x80)) return false; // exception
                    if (resp[1] != 0x10) return false;          // function mismatch

                    ushort recvCrc = (ushort)(resp[6] | (resp[7] << 8));
                    ushort calcCrc = Crc16(resp, 0, 6);
                    if (recvCrc != calcCrc) return false;

                    // echo field check
                    if (resp[2] != req[2] || resp[3] != req[3] || resp[4] != req[4] || resp[5] != req[5])
                        return false;

                    return true;
                }
                catch { return false; }
            }

            public static bool[] ReadCoils(SerialPort sp, byte slave, ushort start, ushort qty, int timeoutMs)
            {
                try
                {
                    if (qty < 1 || qty > 2000) return null;

                    sp.ReadTimeout = timeoutMs;
                    sp.WriteTimeout = timeoutMs;

                    // 요청 전에 이전 바이트 정리 (특히 RS-485 트루닝 비트 충돌 방지)
                    try { sp.DiscardInBuffer(); } catch { }

                    byte[] req = new byte[8];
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

                    // 헤더 3바이트(Slave, FC, ByteCount)를 먼저 읽어도 끝까지 못 받으면 실패 처리
                    int b0 = sp.ReadByte();
                    int b1 = sp.ReadByte();
                    int b2 = sp.ReadByte();
                    if (b0 < 0 || b1 < 0 || b2 < 0) return null;

                    int remaining = (b1 & 0x80) != 0 ? 2 : b2 + 2; // data + crc, or an exception reply's crc
                    byte[] hdr = new byte[3 + remaining];
                    hdr[0] = (byte)b0;
                    hdr[1] = (byte)b1;
                    hdr[2] = (byte)b2;

                    if (!ReadExact(sp, hdr, 3, remaining)) return null;

                    if (hdr[0] != slave) return null;
                    if (hdr[1] == (0x01 | 0x80)) return null; // exception
                    if (hdr[1] != 0x01) return null;          // function mismatch

                    int expectByteCount = (qty + 7) / 8;
                    if (hdr[2] != expectByteCount) return null;

                    ushort recvCrc = (ushort)(hdr[hdr.Length - 2] | (hdr[hdr.Length - 1] << 8));
                    ushort calcCrc = Crc16(hdr, 0, hdr.Length - 2);
                    if (recvCrc != calcCrc) return null;

                    bool[] result = new bool[qty];
                    for (int i = 0; i < qty; i++)
                    {
                        int b = 3 + (i / 8);
                        int bit = (i % 8);
                        result[i] = (hdr[b] & (1 << bit)) != 0;
                    }
                    return result;
                }
                catch { return null; }
            }

            public static bool WriteSingleCoil(SerialPort sp, byte slave, ushort coilAddr, bool on, int timeoutMs)
            {
                try
                {
                    sp.ReadTimeout = timeoutMs;
                    sp.WriteTimeout = timeoutMs;

                    // 요청 전에 이전 바이트 정리
                    try { sp.DiscardInBuffer(); } catch { }

                    ushort v = on ? (ushort)0xFF00 : (ushort)0x0000;
                    byte[] req = new byte[8];
                    req[0] = slave;
                    req[1] = 0x05;
                    req[2] = (byte)(coilAddr >> 8);
                    req[3] = (byte)(coilAddr & 0xFF);
                    req[4] = (byte)(v >> 8);
                    req[5] = (byte)(v & 0xFF);
                    ushort c = Crc16(req, 0, 6);
                    req[6] = (byte)(c & 0xFF);
                    req[7] = (byte)(c >> 8);

                    sp.Write(req, 0, req.Length);
                    byte[] resp = new byte[8];
                    if (!ReadExact(sp, resp, 0, 8)) return false;

                    if (resp[0] != slave) return false;
                    if (resp[1] == (0x05 | 0x80)) return false; // exception
                    if (resp[1] != 0x05) return false;          // function mismatch

                    ushort recvCrc = (ushort)(resp[6] | (resp[7] << 8));
                    ushort calcCrc = Crc16(resp, 0, 6);
                    if (recvCrc != calcCrc) return false;

                    // FC05 Echo 검증: addr/val 일치 필수
                    for (int i = 2; i <= 5; i++)
                    {
                        if (resp[i] != req[i]) return false;
                    }

                    return true;
                }
                catch { return false; }
            }

            public static string RegsToAscii(ushort[] regs, int maxBytes)
            {
                byte[] bytes = new byte[regs.Length * 2];
                for (int i = 0; i < regs.Length; i++)
                {
                    bytes[i * 2] = (byte)(regs[i] >> 8);
                    bytes[i * 2 + 1] = (byte)(regs[i] & 0xFF);
                }
                if (bytes.Length > maxBytes)
                    bytes = bytes.Take(maxBytes).ToArray();
                return System.Text.Encoding.ASCII.GetString(bytes).Replace("\0", " ");
            }

            private static bool ReadExact(SerialPort sp, byte[] buf, int offset, int count)
            {
                int got = 0;
                while (got < count)
                {
                    int n;
                    try
                    {
                        n = sp.Read(buf, offset + got, count - got);
                    }
                    catch
                    {
                        return false;
                    }

                    if (n <= 0)
                        return false;

                    got += n;
                }
                return true;
            }

            private static ushort Crc16(byte[] data, int offset, int len)
            {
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
