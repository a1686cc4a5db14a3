using System;
using System.Drawing;
using System.IO.Ports;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace SelviNia.Tests
{
    /// <summary>The A-1112 / A-1110 window against the stand-in: one test per job, then the link checks.</summary>
    public class A1112WindowTests
    {
        private const int TimeoutMs = 1000;

        /// <summary>Opens the window on station 1 as Form1 does and runs the script once "Read OK." shows.</summary>
        private static void Open(Bus bus, Func<A1112DeviceForm, Task> script) => Ui.RunModel(bus, 1, "A-1112", TimeoutMs, script);

        /// <summary>Auto Connects from Form1 as a user does; returns the model window once "Read OK." shows.</summary>
        private static async Task<TForm> AutoConnect<TForm>(Form1 main, Bus bus) where TForm : Form
        {
            var dev = await Ui.AutoConnect<TForm>(main, bus.Port);
            await Status(dev, "Read OK.");
            return dev;
        }

        private static T F<T>(Form form, string name) => Ui.Field<T>(form, name);
        private static string Text(Form form, string name) => F<Control>(form, name).Text;
        private static Task Status(Form form, string text, int timeoutMs = 15000) =>
            Ui.Until(() => Text(form, "lblStatus") == text, $"status \"{text}\" (now \"{Text(form, "lblStatus")}\")", timeoutMs);
        private static string Cell(Form form, int row, int col) => (string)F<DataGridView>(form, "dgvAnalog").Rows[row].Cells[col].Value;

        /// <summary>Indexes of the controls painted "on" (LightGreen).</summary>
        private static int[] Lit(Control[] controls) =>
            Enumerable.Range(0, controls.Length).Where(i => controls[i].BackColor == Color.LightGreen).ToArray();

        private static void AssertConnected(Form form, bool connected)
        {
            var conn = F<Label>(form, "lblConn");
            Assert.Equal(connected ? "Connected" : "Disconnected", conn.Text);
            Assert.Equal(connected ? Color.ForestGreen : Color.Firebrick, conn.ForeColor);
        }

        private static async Task Click(Form form, string name)
        {
            var button = F<Button>(form, name);
            await Ui.Until(() => button.Enabled, name + " enabled");
            button.PerformClick();
        }

        /// <summary>Waits for two more polls to have run.</summary>
        private static Task Polls() => Task.Delay(2500);

        [Fact]
        public void OpenReadsCommIdentitySettingsAndOneSnapshot()
        {
            using var bus = new Bus((1, "A-1112"));
            Open(bus, form =>
            {
                AssertConnected(form, true);
                Assert.Equal($"Utility - A-1112 ({bus.Port})  ID=1", form.Text);
                Assert.Equal("0x01", Text(form, "tbIdHex"));
                Assert.Equal("9600", Text(form, "cbBaud"));
                Assert.Equal("None", Text(form, "cbParity"));
                Assert.Equal("1", Text(form, "cbStop"));
                Assert.Equal("A-1112", Text(form, "tbProduct"));
                Assert.Equal("V1.02", Text(form, "tbVersion"));
                Assert.Equal("V1.02", Text(form, "tbFirmware"));
                Assert.Equal("SN-A1112-0001", Text(form, "tbSerial"));
                Assert.Equal("Enabled", Text(form, "tbCommSafety"));
                Assert.True(F<CheckBox>(form, "cbCfsEnable").Checked);
                Assert.Equal(new[] { "0", "4000" }, new[] { Text(form, "tbCfsAo0"), Text(form, "tbCfsAo1") });
                Assert.Equal(3000m, F<NumericUpDown>(form, "nudCfsTimeoutMs").Value);
                Assert.Equal(new[] { 1 }, Lit(F<Button[]>(form, "btnCfsDo")));
                Assert.Equal(new[] { "400", "800" }, new[] { Text(form, "tbPwrAo0"), Text(form, "tbPwrAo1") });
                Assert.Equal(new[] { 0 }, Lit(F<Button[]>(form, "btnPwrDo")));
                Assert.Equal(new[] { 0, 1, 0, 2, 0, 1 }, new[] { "cbAi0Type", "cbAi1Type", "cbRtd2Type", "cbRtd3Type", "cbAo0Type", "cbAo1Type" }
                    .Select(n => F<ComboBox>(form, n).SelectedIndex));
                Assert.Equal(new[] { 1 }, Lit(F<Button[]>(form, "btnDoNow")));
                Assert.Equal(new[] { 0 }, Lit(F<Label[]>(form, "lblDiNow")));
                Assert.Equal(new[] { 3 }, Lit(F<Label[]>(form, "lblBoNow")));
                Assert.Equal(new[] { "0x02", "0x01", "0x08" }, new[] { Text(form, "tbDoHex"), Text(form, "tbDiHex"), Text(form, "tbBoHex") });
                Assert.Equal(new[] { "2000", "1000" }, new[] { Text(form, "tbAo0Now"), Text(form, "tbAo1Now") });
                Assert.Equal(new[] { "12000", "12  mA", "12.0  mA", "50.00  %", "12.000 mA" }, Enumerable.Range(1, 5).Select(c => Cell(form, 0, c)));
                Assert.Equal(new[] { "Invalid", "-10  °C", "-10.0  °C", "Invalid", "-10.000 °C" }, Enumerable.Range(1, 5).Select(c => Cell(form, 3, c)));
                return Task.CompletedTask;
            });
        }

        [Fact]
        public void LivePollShowsChangesMadeOnTheDevice()
        {
            using var bus = new Bus((1, "A-1112"));
            Open(bus, async form =>
            {
                var d = bus[1];
                d.Coils[1] = true;      // DI1
                d.Coils[16] = true;     // DO0
                d.Coils[64] = true;     // AI0 burn-out
                d.Registers[16] = 3000; // AO0
                d.Registers[1] = 8000; d.Registers[97] = 8; d.Registers[129] = 80; d.Registers[161] = 2500;
                d.Registers[610] = 0x4100; // 8.0f
                d.Registers[2] = 0xFFFF;   // RTD2 invalid
                await Ui.Until(() => Cell(form, 1, 1) == "8000", "AI1 scaled 8000");
                Assert.Equal(new[] { "8000", "8  mA", "8.0  mA", "25.00  %", "8.000 mA" }, Enumerable.Range(1, 5).Select(c => Cell(form, 1, c)));
                Assert.Equal("Invalid", Cell(form, 2, 1));
                Assert.Equal(new[] { 0, 1 }, Lit(F<Button[]>(form, "btnDoNow")));
                Assert.Equal(new[] { 0, 1 }, Lit(F<Label[]>(form, "lblDiNow")));
                Assert.Equal(new[] { 0, 3 }, Lit(F<Label[]>(form, "lblBoNow")));
                Assert.Equal(new[] { "0x03", "0x03", "0x09" }, new[] { Text(form, "tbDoHex"), Text(form, "tbDiHex"), Text(form, "tbBoHex") });
                Assert.Equal("3000", Text(form, "tbAo0Now"));
                Assert.Equal("Read OK.", Text(form, "lblStatus"));
                AssertConnected(form, true);
            });
        }

        [Fact]
        public void DoButtonsWriteTheirCoilAndHoldAfterThePoll()
        {
            using var bus = new Bus((1, "A-1112"));
            Open(bus, async form =>
            {
                var buttons = F<Button[]>(form, "btnDoNow");
                buttons[0].PerformClick();
                await Status(form, "DO updated.");
                Assert.True(bus[1].Coils[16]);
                buttons[1].PerformClick();
                await Status(form, "DO updated.");
                await Ui.Until(() => !bus[1].Coils[17], "coil 17 off");
                await Polls();
                Assert.Equal(new[] { 0 }, Lit(buttons));
                Assert.Equal("0x01", Text(form, "tbDoHex"));
                Assert.True(bus[1].Coils[16]);
            });
        }

        [Fact]
        public void AoSetWritesAndReadsBackAndRejectsTextOutside0To4000()
        {
            using var bus = new Bus((1, "A-1112"));
            Open(bus, async form =>
            {
                F<TextBox>(form, "tbAo1Now").Text = "3210";
                await Click(form, "btnAo1Set");
                await Status(form, "AO updated.");
                Assert.Equal(3210, bus[1].Registers[17]);
                await Polls();
                Assert.Equal("3210", Text(form, "tbAo1Now"));

                F<TextBox>(form, "tbAo0Now").Text = "4001";
                await Click(form, "btnAo0Set");
                await Status(form, "AO0 范围必须是 0..4000。");
                await Polls();
                Assert.Equal(2000, bus[1].Registers[16]);
            });
        }

        [Fact]
        public void FailSafePowerUpAndTypesUpdateSaveAndRestore()
        {
            using var bus = new Bus((1, "A-1112"));
            Open(bus, async form =>
            {
                var d = bus[1];
                // Comm Fail Safe
                F<CheckBox>(form, "cbCfsEnable").Checked = false;
                F<TextBox>(form, "tbCfsAo0").Text = "1500";
                F<TextBox>(form, "tbCfsAo1").Text = "2500";
                F<NumericUpDown>(form, "nudCfsTimeoutMs").Value = 5000;
                var cfsDo = F<Button[]>(form, "btnCfsDo");
                cfsDo[0].PerformClick();
                cfsDo[1].PerformClick();
                Assert.Equal(new[] { 0 }, Lit(cfsDo));
                await Click(form, "btnCfsUpdate");
                await Status(form, "CFS Update OK.");
                Assert.Equal(new ushort[] { 0, 1500, 2500, 5000, 0xA55A }, new[] { 214, 48, 49, 176, 12 }.Select(a => d.Registers[a]));
                Assert.Equal(new[] { true, false }, new[] { d.Coils[48], d.Coils[49] });
                Assert.Equal("Disabled", Text(form, "tbCommSafety"));

                d.Registers[214] = 1; d.Registers[48] = 111; d.Registers[49] = 222; d.Registers[176] = 7000;
                d.Coils[48] = false; d.Coils[49] = true;
                await Click(form, "btnCfsRestore");
                await Status(form, "CFS restored.");
                Assert.True(F<CheckBox>(form, "cbCfsEnable").Checked);
                Assert.Equal(new[] { "111", "222" }, new[] { Text(form, "tbCfsAo0"), Text(form, "tbCfsAo1") });
                Assert.Equal(7000m, F<NumericUpDown>(form, "nudCfsTimeoutMs").Value);
                Assert.Equal(new[] { 1 }, Lit(cfsDo));
                Assert.Equal("Enabled", Text(form, "tbCommSafety"));

                // Power-up Output
                d.Registers[12] = 0;
                F<TextBox>(form, "tbPwrAo0").Text = "3000";
                F<TextBox>(form, "tbPwrAo1").Text = "4000";
                var pwrDo = F<Button[]>(form, "btnPwrDo");
                pwrDo[0].PerformClick();
                pwrDo[1].PerformClick();
                await Click(form, "btnPwrUpdate");
                await Status(form, "Power-up Update OK.");
                Assert.Equal(new ushort[] { 3000, 4000, 0xA55A }, new[] { 32, 33, 12 }.Select(a => d.Registers[a]));
                Assert.Equal(new[] { false, true }, new[] { d.Coils[32], d.Coils[33] });

                d.Registers[32] = 10; d.Registers[33] = 20; d.Coils[32] = true; d.Coils[33] = true;
                await Click(form, "btnPwrRestore");
                await Status(form, "Power-up restored.");
                Assert.Equal(new[] { "10", "20" }, new[] { Text(form, "tbPwrAo0"), Text(form, "tbPwrAo1") });
                Assert.Equal(new[] { 0, 1 }, Lit(pwrDo));

                // Type codes, on their own tab
                F<TabControl>(form, "tabs").SelectedIndex = 1;
                d.Registers[12] = 0;
                var types = new[] { "cbAi0Type", "cbAi1Type", "cbRtd2Type", "cbRtd3Type", "cbAo0Type", "cbAo1Type" }.Select(n => F<ComboBox>(form, n)).ToArray();
                var set = new[] { 1, 0, 3, 1, 1, 0 };
                for (int i = 0; i < 6; i++) types[i].SelectedIndex = set[i];
                await Click(form, "btnTypesUpdate");
                await Status(form, "Type codes Update OK.");
                Assert.Equal(new ushort[] { 1, 0, 3, 1, 1, 0, 0xA55A }, new[] { 64, 65, 66, 67, 80, 81, 12 }.Select(a => d.Registers[a]));

                var stored = new ushort[] { 0, 1, 2, 3, 0, 1 };
                for (int i = 0; i < 6; i++) d.Registers[new[] { 64, 65, 66, 67, 80, 81 }[i]] = stored[i];
                await Click(form, "btnTypesRestore");
                await Status(form, "Type codes restored.");
                Assert.Equal(new[] { 0, 1, 2, 3, 0, 1 }, types.Select(c => c.SelectedIndex));
                AssertConnected(form, true);
            });
        }

        [Fact]
        public void CommUpdateMovesTheStationAndRestoreRereadsIt()
        {
            using var bus = new Bus((1, "A-1112"));
            Open(bus, async form =>
            {
                F<NumericUpDown>(form, "nudIdDec").Value = 5;
                F<ComboBox>(form, "cbBaud").SelectedItem = 19200;
                F<ComboBox>(form, "cbParity").SelectedIndex = 2;
                F<ComboBox>(form, "cbStop").SelectedIndex = 1;
                await Click(form, "btnCommUpdate");
                await Status(form, "Update OK.", 30000);
                var d = bus[5];
                Assert.Equal(new ushort[] { 5, 0, 5, 2, 1, 0xA55A }, new[] { 299, 300, 301, 302, 303, 12 }.Select(a => d.Registers[a]));
                Assert.Equal($"Utility - A-1112 ({bus.Port})  ID=5", form.Text);
                Assert.Equal("0x05", Text(form, "tbIdHex"));
                AssertConnected(form, true);

                d.SetText(2010, 4, "V2.00");
                d.Coils[1] = true;
                await Click(form, "btnCommRestore");
                await Status(form, "Read OK.");
                Assert.Equal("V2.00", Text(form, "tbVersion"));
                Assert.Equal(new[] { "0x05", "19200", "Even", "2" }, new[] { "tbIdHex", "cbBaud", "cbParity", "cbStop" }.Select(n => Text(form, n)));
                Assert.Equal(new[] { 0, 1 }, Lit(F<Label[]>(form, "lblDiNow")));
                await Polls();
                AssertConnected(form, true);
                Assert.Equal("Read OK.", Text(form, "lblStatus"));
            });
        }

        [Fact]
        public void BackClosesTheWindowAndTheMainWindowReturns()
        {
            using var bus = new Bus((1, "A-1112"));
            Ui.Run(() => new Form1(), async main =>
            {
                var dev = await AutoConnect<A1112DeviceForm>(main, bus);
                Assert.False(main.Visible);
                await Click(dev, "btnBack");
                await Ui.Until(() => dev.IsDisposed && main.Visible, "the main window back");
                Assert.Equal(new Form[] { main }, Application.OpenForms.Cast<Form>());
            });
        }

        [Fact]
        public void A1110OpensThroughItsOwnWindowAndRunsTheSameJobs()
        {
            using var bus = new Bus((3, "A-1110"));
            Ui.Run(() => new Form1(), async main =>
            {
                var dev = await AutoConnect<A1112DeviceForm>(main, bus);
                Assert.IsType<A1110DeviceForm>(dev);
                Assert.Equal($"Utility - A-1110 ({bus.Port})  ID=3", dev.Text);
                Assert.Equal("A-1110", Text(dev, "tbProduct"));
                AssertConnected(dev, true);
                F<Button[]>(dev, "btnDoNow")[0].PerformClick();
                await Status(dev, "DO updated.");
                Assert.True(bus[3].Coils[16]);
                F<TextBox>(dev, "tbAo0Now").Text = "1234";
                await Click(dev, "btnAo0Set");
                await Status(dev, "AO updated.");
                Assert.Equal(1234, bus[3].Registers[16]);
                // The harness closes only the main window: leave the model window's modal loop first.
                await Click(dev, "btnBack");
                await Ui.Until(() => main.Visible, "the main window back");
            });
        }

        [Fact]
        public void LinkLossReconnectAndDifferentProduct()
        {
            using var bus = new Bus((1, "A-1112"));
            Open(bus, async form =>
            {
                bus.Slave.Silent = true;
                await Ui.Until(() => Text(form, "lblStatus").StartsWith("No response ("), "No response");
                Assert.Matches(@"^No response \(\d+/5\) - ", Text(form, "lblStatus"));
                AssertConnected(form, false);
                bus[1].Registers[0] = 7777;
                bus.Slave.Silent = false;
                await Status(form, "Reconnected. Live polling resumed.");
                AssertConnected(form, true);
                await Ui.Until(() => Cell(form, 0, 1) == "7777", "live values back");

                bus[1].SetText(2000, 8, "A-1155");
                bus.Slave.Silent = true;
                await Ui.Until(() => Text(form, "lblStatus").StartsWith("No response ("), "No response");
                bus.Slave.Silent = false;
                await Status(form, "Detected different product: A-1155 (expected A-1112).");
                AssertConnected(form, false);
                Assert.Equal("A-1155", Text(form, "tbProduct"));

                // A Restore that the other device answers leaves the link down: no live data from it.
                bus[1].Registers[0] = 4321;
                await Click(form, "btnCfsRestore");
                await Status(form, "CFS restored.");
                await Polls();
                AssertConnected(form, false);
                Assert.Equal("Detected different product: A-1155 (expected A-1112).", Text(form, "lblStatus"));
                Assert.NotEqual("4321", Cell(form, 0, 1));
            });
        }
    }
}
