using System;
using System.Drawing;
using System.IO.Ports;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace SelviNia.Tests
{
    /// <summary>The A-1160 window against the stand-in: one test per job, then the link checks.</summary>
    public class A1160WindowTests
    {
        private const int TimeoutMs = 1000;

        /// <summary>Opens the window on station 1 as Form1 does and runs the script once "Read OK." shows.</summary>
        private static void Open(Bus bus, Func<A1160DeviceForm, Task> script) => Ui.RunModel(bus, 1, "A-1160", TimeoutMs, script);

        private static T F<T>(Form form, string name) => Ui.Field<T>(form, name);
        private static string Text(Form form, string name) => F<Control>(form, name).Text;
        private static Task Status(Form form, string text, int timeoutMs = 15000) =>
            Ui.Until(() => Text(form, "lblStatus") == text, $"status \"{text}\"", timeoutMs);

        /// <summary>Indexes of the controls painted "on" (LightGreen).</summary>
        private static int[] Lit(Control[] controls) =>
            Enumerable.Range(0, controls.Length).Where(i => controls[i].BackColor == Color.LightGreen).ToArray();

        private static void AssertConnected(Form form, bool connected)
        {
            var conn = F<Label>(form, "lblConn");
            Assert.Equal(connected ? "Connected" : "Disconnected", conn.Text);
            Assert.Equal(connected ? Color.ForestGreen : Color.Firebrick, conn.ForeColor);
        }

        private static ushort Mask(Bus bus, int baseCoil) =>
            (ushort)Enumerable.Range(0, 16).Sum(i => bus[1].Coils[baseCoil + i] ? 1 << i : 0);

        private static async Task Click(Form form, string name)
        {
            var button = F<Button>(form, name);
            await Ui.Until(() => button.Enabled, name + " enabled");
            button.PerformClick();
        }

        [Fact]
        public void OpenReadsCommIdentityFailSafeAndPowerUp()
        {
            using var bus = new Bus((1, "A-1160"));
            bus[1].Registers[302] = 2;   // even parity
            bus[1].Registers[303] = 1;   // two stop bits
            bus[1].Registers[215] = 1;   // fail-safe triggered
            Open(bus, form =>
            {
                AssertConnected(form, true);
                Assert.Equal("0x01", Text(form, "tbIdHex"));
                Assert.Equal(1m, F<NumericUpDown>(form, "nudIdDec").Value);
                Assert.Equal("9600", Text(form, "cbBaud"));
                Assert.Equal("Even", Text(form, "cbParity"));
                Assert.Equal("2", Text(form, "cbStop"));
                Assert.Equal("A-1160", Text(form, "tbProduct"));
                Assert.Equal("V1.02", Text(form, "tbVersion"));
                Assert.Equal("V1.02", Text(form, "tbFirmware"));
                Assert.Equal("SN1160-000123", Text(form, "tbSerial"));
                Assert.Equal("Enabled (Triggered)", Text(form, "tbCommSafety"));
                Assert.True(F<CheckBox>(form, "cbCfsEnable").Checked);
                Assert.Equal(15.0m, F<NumericUpDown>(form, "nudCfsTimeoutSec").Value);
                Assert.Equal("0x0009", Text(form, "tbCfsMaskHex"));
                Assert.Equal(new[] { 0, 3 }, Lit(F<Button[]>(form, "btnCfsDo")));
                Assert.Equal("0x0003", Text(form, "tbPwrMaskHex"));
                Assert.Equal(new[] { 0, 1 }, Lit(F<Button[]>(form, "btnPwrDo")));
                // The Restore / Update / Back bar shows whole in its 44 px row.
                Assert.True(F<Button>(form, "btnBack").Parent.Height >= 34);
                return Task.CompletedTask;
            });
        }

        [Fact]
        public void LiveDiAndDoFollowTheDevice()
        {
            using var bus = new Bus((1, "A-1160"));
            Open(bus, async form =>
            {
                var di = F<Label[]>(form, "lblDiNow");
                var dout = F<Button[]>(form, "btnDoNow");
                await Ui.Until(() => Lit(di).SequenceEqual(new[] { 0, 2, 5, 7 }) && Lit(dout).SequenceEqual(new[] { 0, 2 }), "DI 0,2,5,7 and DO 0,2 lit");
                bus[1].Coils[0] = false;
                bus[1].Coils[1] = true;
                bus[1].Coils[19] = true;
                await Ui.Until(() => Lit(di).SequenceEqual(new[] { 1, 2, 5, 7 }) && Lit(dout).SequenceEqual(new[] { 0, 2, 3 }), "DI 1 and DO 3 on, DI 0 off");
            });
        }

        [Fact]
        public void DoButtonsWriteTheirCoilAndHoldAfterThePoll()
        {
            using var bus = new Bus((1, "A-1160"));
            Open(bus, async form =>
            {
                var dout = F<Button[]>(form, "btnDoNow");
                await Ui.Until(() => Lit(dout).SequenceEqual(new[] { 0, 2 }), "DO 0,2 lit");
                for (int n = 0; n < 4; n++)
                {
                    bool was = bus[1].Coils[16 + n];
                    await Ui.Until(() => dout[n].Enabled, $"DO{n} enabled");
                    dout[n].PerformClick();
                    await Ui.Until(() => bus[1].Coils[16 + n] != was, $"coil {16 + n} flipped");
                    await Status(form, "DO updated.");
                }
                // A DI change shows that a poll ran after the writes.
                bus[1].Coils[3] = true;
                await Ui.Until(() => Lit(F<Label[]>(form, "lblDiNow")).Contains(3), "DI 3 lit");
                Assert.Equal(new[] { false, true, false, true }, bus[1].Coils.Skip(16).Take(4));
                Assert.Equal(new[] { 1, 3 }, Lit(dout));
            });
        }

        [Fact]
        public void FailSafeUpdateWritesAndRestoreReadsBack()
        {
            using var bus = new Bus((1, "A-1160"));
            Open(bus, async form =>
            {
                F<CheckBox>(form, "cbCfsEnable").Checked = false;
                F<NumericUpDown>(form, "nudCfsTimeoutSec").Value = 2.5m;
                F<Button[]>(form, "btnCfsDo")[0].PerformClick();   // 0x0009 -> 0x0008
                F<Button[]>(form, "btnCfsDo")[1].PerformClick();   // -> 0x000A
                Assert.Equal("0x000A", Text(form, "tbCfsMaskHex"));
                await Click(form, "btnCfsUpdate");
                await Status(form, "CFS Update OK.");
                Assert.Equal("Disabled", Text(form, "tbCommSafety"));
                Assert.Equal(0, bus[1].Registers[214]);
                Assert.Equal(25, bus[1].Registers[64]);
                Assert.Equal(0x000A, Mask(bus, 48));

                bus[1].Registers[214] = 1;
                bus[1].Registers[64] = 300;
                for (int i = 0; i < 16; i++) bus[1].Coils[48 + i] = ((0x8105 >> i) & 1) != 0;
                await Click(form, "btnCfsRestore");
                await Status(form, "CFS restored.");
                Assert.True(F<CheckBox>(form, "cbCfsEnable").Checked);
                Assert.Equal(30.0m, F<NumericUpDown>(form, "nudCfsTimeoutSec").Value);
                Assert.Equal("0x8105", Text(form, "tbCfsMaskHex"));
                Assert.Equal(new[] { 0, 2 }, Lit(F<Button[]>(form, "btnCfsDo")));
                Assert.Equal("Enabled", Text(form, "tbCommSafety"));
            });
        }

        [Fact]
        public void PowerUpUpdateWritesAndRestoreReadsBack()
        {
            using var bus = new Bus((1, "A-1160"));
            Open(bus, async form =>
            {
                F<TabControl>(form, "tabs").SelectedTab = F<TabPage>(form, "tabPwr");
                F<TextBox>(form, "tbPwrMaskHex").Text = "0xF0F0";
                F<Button[]>(form, "btnPwrDo")[2].PerformClick();   // -> 0xF0F4
                Assert.Equal(new[] { 2 }, Lit(F<Button[]>(form, "btnPwrDo")));
                await Click(form, "btnPwrUpdate");
                await Status(form, "Power-up Update OK.");
                Assert.Equal(0xF0F4, Mask(bus, 32));

                for (int i = 0; i < 16; i++) bus[1].Coils[32 + i] = ((0x0209 >> i) & 1) != 0;
                await Click(form, "btnPwrRestore");
                await Status(form, "Power-up restored.");
                Assert.Equal("0x0209", Text(form, "tbPwrMaskHex"));
                Assert.Equal(new[] { 0, 3 }, Lit(F<Button[]>(form, "btnPwrDo")));
            });
        }

        [Fact]
        public void CommUpdateMovesTheDeviceAndRestoreReadsItAtTheNewStation()
        {
            using var bus = new Bus((1, "A-1160"));
            Open(bus, async form =>
            {
                F<NumericUpDown>(form, "nudIdDec").Value = 4;
                F<ComboBox>(form, "cbBaud").SelectedItem = 19200;
                F<ComboBox>(form, "cbParity").SelectedIndex = 2;
                F<ComboBox>(form, "cbStop").SelectedIndex = 1;
                await Click(form, "btnCommUpdate");
                await Status(form, "Update OK.", 30000);
                AssertConnected(form, true);
                Assert.Equal("0x04", Text(form, "tbIdHex"));
                Assert.EndsWith("ID=4", form.Text);
                var station = bus.Slave.Stations.Single();
                Assert.Equal(new ushort[] { 4, 0, 5, 2, 1 }, station.Registers.Skip(299).Take(5));

                station.SetText(2010, 4, "V2.00");
                await Click(form, "btnCommRestore");
                await Ui.Until(() => Text(form, "tbVersion") == "V2.00", "the new version read at station 4");
                await Status(form, "Read OK.");
                AssertConnected(form, true);
                Assert.Equal(4m, F<NumericUpDown>(form, "nudIdDec").Value);
                Assert.Equal("19200", Text(form, "cbBaud"));
                Assert.Equal("Even", Text(form, "cbParity"));
                Assert.Equal("2", Text(form, "cbStop"));
            });
        }

        [Fact]
        public void BackClosesTheWindowAndTheMainWindowReturns()
        {
            using var bus = new Bus((1, "A-1160"));
            Ui.Run(() => new Form1(), async main =>
            {
                var form = await Ui.AutoConnect<A1160DeviceForm>(main, bus.Port);
                await Status(form, "Read OK.");
                Assert.False(main.Visible);
                await Click(form, "btnBack");
                await Ui.Until(() => form.IsDisposed || !form.Visible, "the A-1160 window closed");
                await Ui.Until(() => main.Visible && Ui.Field<Button>(main, "btnAutoConnect").Enabled, "the main window back");
                Assert.Null(Ui.Field<SerialPort?>(main, "_activePort"));
            });
        }

        [Fact]
        public void LinkLossRecoveryAndAnotherProduct()
        {
            using var bus = new Bus((1, "A-1160"));
            Open(bus, async form =>
            {
                bus.Slave.Silent = true;
                await Ui.Until(() => Text(form, "lblStatus").StartsWith("No response (2/5) - Poll ReadCoils"), "No response (2/5)");
                AssertConnected(form, false);

                bus[1].Coils[1] = true;
                bus.Slave.Silent = false;
                await Status(form, "Reconnected. Live polling resumed.");
                AssertConnected(form, true);
                await Ui.Until(() => Lit(F<Label[]>(form, "lblDiNow")).Contains(1), "DI 1 lit after reconnect");

                bus.Slave.Silent = true;
                await Ui.Until(() => Text(form, "lblStatus").StartsWith("No response ("), "No response");
                bus[1].SetText(2000, 8, "A-1155");
                bus.Slave.Silent = false;
                await Status(form, "Detected different product: A-1155 (expected A-1160).");
                AssertConnected(form, false);
                Assert.Equal("A-1155", Text(form, "tbProduct"));

                // A CFS Restore that the other device answers leaves the link down: no live data from it.
                bus[1].Coils[3] = true;
                await Click(form, "btnCfsRestore");
                await Ui.Until(() => F<Button>(form, "btnCfsRestore").Enabled, "the CFS Restore done");
                await Task.Delay(1000);
                AssertConnected(form, false);
                Assert.DoesNotContain(3, Lit(F<Label[]>(form, "lblDiNow")));

                bus[1].SetText(2000, 8, "A-1160");
                await Status(form, "Reconnected. Live polling resumed.");
                AssertConnected(form, true);
            });
        }
    }
}
