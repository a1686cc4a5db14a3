using System;
using System.Drawing;
using System.IO.Ports;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using ModbusSim;
using Xunit;

namespace SelviNia.Tests
{
    /// <summary>The A-1155 / A-1155S window against the stand-in, one test per job.</summary>
    public class A1155WindowTests
    {
        private static T F<T>(Form form, string name) => Ui.Field<T>(form, name);
        private static string Status(Form form) => F<Label>(form, "lblStatus").Text;
        private static Task StatusIs(Form form, string text, int timeoutMs = 15000) =>
            Ui.Until(() => Status(form) == text, $"status \"{text}\" (was \"{Status(form)}\")", timeoutMs);
        private static bool Green(Control c) => c.BackColor == Color.LightGreen && c.Font.Bold;
        private static bool Off(Control c) => c.BackColor == SystemColors.Control && !c.Font.Bold;
        private static ushort CoilMask(Station s, int start)
        {
            ushort mask = 0;
            for (int i = 0; i < 16; i++) if (s.Coils[start + i]) mask |= (ushort)(1 << i);
            return mask;
        }
        private static void SetCoilMask(Station s, int start, ushort mask)
        {
            for (int i = 0; i < 16; i++) s.Coils[start + i] = ((mask >> i) & 1) != 0;
        }

        /// <summary>Opens the window as Form1 does, on an open port, and waits for its first read.</summary>
        private static void OnWindow(Bus bus, Func<A1155DeviceForm, Task> script, string product = "A-1155", string waitFor = "Read OK.")
        {
            if (product == "A-1155S")
                Ui.RunModel<A1155SDeviceForm>(bus, 1, product, 250, script, waitFor);
            else
                Ui.RunModel(bus, 1, product, 250, script, waitFor);
        }

        [Fact]
        public void OpenReadsCommIdentityAndSettings()
        {
            using var bus = new Bus((1, "A-1155"));
            OnWindow(bus, form =>
            {
                Assert.Equal(1m, F<NumericUpDown>(form, "nudIdDec").Value);
                Assert.Equal("0x01", F<TextBox>(form, "tbIdHex").Text);
                Assert.Equal(9600, F<ComboBox>(form, "cbBaud").SelectedItem);
                Assert.Equal("None", F<ComboBox>(form, "cbParity").Text);
                Assert.Equal("1", F<ComboBox>(form, "cbStop").Text);
                Assert.Equal("A-1155", F<TextBox>(form, "tbProduct").Text);
                Assert.Equal("V1.02", F<TextBox>(form, "tbVersion").Text);
                Assert.Equal("V1.02", F<TextBox>(form, "tbFirmware").Text);
                Assert.Equal("SN-A1155-000123", F<TextBox>(form, "tbSerial").Text);
                Assert.Equal("Enabled", F<TextBox>(form, "tbCommSafety").Text);
                Assert.True(F<CheckBox>(form, "cbCfsEnable").Checked);
                Assert.Equal(15.0m, F<NumericUpDown>(form, "nudCfsTimeoutSec").Value);
                Assert.Equal("0x000F", F<TextBox>(form, "tbCfsMaskHex").Text);
                Assert.Equal("0x0081", F<TextBox>(form, "tbPwrMaskHex").Text);
                Assert.Equal("1155 Modbus", F<GroupBox>(form, "gbComm").Text);
                var conn = F<Label>(form, "lblConn");
                Assert.Equal("Connected", conn.Text);
                Assert.Equal(Color.ForestGreen, conn.ForeColor);
                // The Restore / Update / Back bar shows whole.
                var bar = F<Button>(form, "btnBack").Parent;
                Assert.True(bar.Height >= 34 && bar.Bottom <= bar.Parent.ClientSize.Height, $"bar {bar.Bounds} in {bar.Parent.ClientSize}");
                return Task.CompletedTask;
            });
        }

        [Fact]
        public void LiveInputsAndOutputsFollowTheDevice()
        {
            using var bus = new Bus((1, "A-1155"));
            OnWindow(bus, async form =>
            {
                var di = F<Label[]>(form, "lblDiNow");
                var dout = F<Button[]>(form, "btnDoNow");
                await Ui.Until(() => new[] { 0, 2, 5, 7 }.All(i => Green(di[i])) && new[] { 1, 3, 4, 6 }.All(i => Off(di[i])), "DI 0, 2, 5, 7 on");
                await Ui.Until(() => Green(dout[0]) && Green(dout[1]) && Enumerable.Range(2, 6).All(i => Off(dout[i])), "DO 0, 1 on");
                var station = bus[1];
                station.Coils[0] = false;
                station.Coils[3] = true;
                station.Coils[22] = true;
                await Ui.Until(() => Off(di[0]) && Green(di[3]) && Green(dout[6]), "the new DI 0, DI 3 and DO 6");
            });
        }

        [Fact]
        public void DoButtonsWriteTheirCoilAndKeepTheirState()
        {
            using var bus = new Bus((1, "A-1155"));
            OnWindow(bus, async form =>
            {
                var dout = F<Button[]>(form, "btnDoNow");
                var station = bus[1];
                await Ui.Until(() => Green(dout[0]), "the first poll");
                dout[3].PerformClick();
                await StatusIs(form, "DO updated.");
                Assert.True(station.Coils[19]);
                Assert.True(Green(dout[3]));
                dout[0].PerformClick();
                await Ui.Until(() => !station.Coils[16] && Off(dout[0]) && Status(form) == "DO updated.", "DO 0 off");
                // Several polls later the buttons still show what was written.
                await Task.Delay(2000);
                Assert.True(Green(dout[3]));
                Assert.True(Off(dout[0]));
                Assert.True(station.Coils[19]);
                Assert.False(station.Coils[16]);
            });
        }

        [Fact]
        public void CommFailSafeUpdateAndRestore()
        {
            using var bus = new Bus((1, "A-1155"));
            OnWindow(bus, async form =>
            {
                var station = bus[1];
                var mask = F<TextBox>(form, "tbCfsMaskHex");
                var buttons = F<Button[]>(form, "btnCfsDo");
                F<CheckBox>(form, "cbCfsEnable").Checked = false;
                F<NumericUpDown>(form, "nudCfsTimeoutSec").Value = 2.5m;
                mask.Text = "0x0130";
                Assert.True(Green(buttons[4]) && Green(buttons[5]) && Off(buttons[0]));
                buttons[0].PerformClick();
                Assert.Equal("0x0131", mask.Text);
                Assert.True(Green(buttons[0]));
                F<Button>(form, "btnCfsUpdate").PerformClick();
                await StatusIs(form, "CFS Update OK.");
                Assert.Equal(0, station.Registers[214]);
                Assert.Equal(25, station.Registers[64]);
                Assert.Equal(0x0131, CoilMask(station, 48));
                Assert.Equal(0xA55A, station.Registers[12]);
                Assert.Equal("Disabled", F<TextBox>(form, "tbCommSafety").Text);

                station.Registers[214] = 1;
                station.Registers[64] = 73;
                SetCoilMask(station, 48, 0x0003);
                F<Button>(form, "btnCfsRestore").PerformClick();
                await StatusIs(form, "CFS restored.");
                Assert.True(F<CheckBox>(form, "cbCfsEnable").Checked);
                Assert.Equal(7.3m, F<NumericUpDown>(form, "nudCfsTimeoutSec").Value);
                Assert.Equal("0x0003", mask.Text);
                Assert.True(Green(buttons[1]) && Off(buttons[4]));
                Assert.Equal("Enabled", F<TextBox>(form, "tbCommSafety").Text);
            });
        }

        [Fact]
        public void PowerUpUpdateAndRestore()
        {
            using var bus = new Bus((1, "A-1155"));
            OnWindow(bus, async form =>
            {
                var station = bus[1];
                var mask = F<TextBox>(form, "tbPwrMaskHex");
                var buttons = F<Button[]>(form, "btnPwrDo");
                F<TabControl>(form, "tabs").SelectedIndex = 1;
                buttons[7].PerformClick();
                buttons[1].PerformClick();
                Assert.Equal("0x0003", mask.Text);
                mask.Text = "0x8003";
                F<Button>(form, "btnPwrUpdate").PerformClick();
                await StatusIs(form, "Power-up Update OK.");
                Assert.Equal(0x8003, CoilMask(station, 32));
                Assert.Equal(0xA55A, station.Registers[12]);

                SetCoilMask(station, 32, 0x0044);
                F<Button>(form, "btnPwrRestore").PerformClick();
                await StatusIs(form, "Power-up restored.");
                Assert.Equal("0x0044", mask.Text);
                Assert.True(Green(buttons[2]) && Green(buttons[6]) && Off(buttons[0]) && Off(buttons[1]));
            });
        }

        [Fact]
        public void CommUpdateMovesTheDeviceAndRestoreRereadsIt()
        {
            using var bus = new Bus((1, "A-1155"));
            OnWindow(bus, async form =>
            {
                var id = F<NumericUpDown>(form, "nudIdDec");
                var baud = F<ComboBox>(form, "cbBaud");
                var parity = F<ComboBox>(form, "cbParity");
                var stop = F<ComboBox>(form, "cbStop");
                id.Value = 5;
                baud.SelectedItem = 19200;
                parity.SelectedIndex = 2;
                stop.SelectedIndex = 1;
                F<Button>(form, "btnCommUpdate").PerformClick();
                await StatusIs(form, "Update OK.", 30000);
                Assert.EndsWith("ID=5", form.Text);
                Assert.Equal("0x05", F<TextBox>(form, "tbIdHex").Text);
                Assert.Equal("Connected", F<Label>(form, "lblConn").Text);
                var station = bus[5];
                Assert.Equal(new ushort[] { 5, 0, 5, 2, 1 }, station.Registers.Skip(299).Take(5).ToArray());
                Assert.Equal(0xA55A, station.Registers[12]);
                var port = F<SerialPort>(form, "_port");
                Assert.Equal((19200, Parity.Even, StopBits.Two), (port.BaudRate, port.Parity, port.StopBits));

                // Edits not applied are replaced by what the device holds.
                id.Value = 9;
                baud.SelectedItem = 9600;
                parity.SelectedIndex = 0;
                station.Registers[2010] = 0x5632; // version "V2.02"
                F<Button>(form, "btnCommRestore").PerformClick();
                await StatusIs(form, "Read OK.");
                Assert.Equal(5m, id.Value);
                Assert.Equal("0x05", F<TextBox>(form, "tbIdHex").Text);
                Assert.Equal(19200, baud.SelectedItem);
                Assert.Equal("Even", parity.Text);
                Assert.Equal("2", stop.Text);
                Assert.Equal("V2.02", F<TextBox>(form, "tbVersion").Text);
                Assert.Equal("A-1155", F<TextBox>(form, "tbProduct").Text);
            });
        }

        [Fact]
        public void BackClosesTheWindowAndTheMainWindowReturns()
        {
            using var bus = new Bus((1, "A-1155"));
            Ui.Run(() => new Form1(), async main =>
            {
                var dev = await Ui.AutoConnect<A1155DeviceForm>(main, bus.Port);
                await StatusIs(dev, "Read OK.");
                Assert.False(main.Visible);
                F<Button>(dev, "btnBack").PerformClick();
                await Ui.Until(() => dev.IsDisposed && main.Visible, "the main window back");
                await Ui.Until(() => F<Button>(main, "btnAutoConnect").Enabled, "the main window enabled");
                Assert.Null(F<SerialPort?>(main, "_activePort"));
            });
        }

        [Fact]
        public void A1155SUsesItsOwnNameAndRejectsAnA1155()
        {
            using var bus = new Bus((1, "A-1155S"));
            OnWindow(bus, async form =>
            {
                Assert.IsType<A1155SDeviceForm>(form);
                Assert.Equal("1155S Modbus", F<GroupBox>(form, "gbComm").Text);
                Assert.StartsWith("Utility - A-1155S (", form.Text);
                Assert.Equal("A-1155S", F<TextBox>(form, "tbProduct").Text);
                Assert.Equal("SN-A1155-000123", F<TextBox>(form, "tbSerial").Text);

                bus[1].SetText(2000, 8, "A-1155");
                F<Button>(form, "btnCommRestore").PerformClick();
                await StatusIs(form, "Detected different product: A-1155 (expected A-1155S).");
                Assert.Equal("Disconnected", F<Label>(form, "lblConn").Text);
            }, "A-1155S");
        }

        [Fact]
        public void LinkLossRecoveryAndAnotherProduct()
        {
            using var bus = new Bus((1, "A-1155"));
            OnWindow(bus, async form =>
            {
                var conn = F<Label>(form, "lblConn");
                var di = F<Label[]>(form, "lblDiNow");
                var station = bus[1];
                bus.Slave.Silent = true;
                await Ui.Until(() => Status(form).StartsWith("No response (1/5) - Poll"), "no response");
                Assert.Equal("Disconnected", conn.Text);
                Assert.Equal(Color.Firebrick, conn.ForeColor);
                await Ui.Until(() => Status(form).StartsWith("No response (2/5)"), "a second miss");
                station.Coils[1] = true;
                bus.Slave.Silent = false;
                await StatusIs(form, "Reconnected. Live polling resumed.");
                Assert.Equal("Connected", conn.Text);
                Assert.Equal(Color.ForestGreen, conn.ForeColor);
                await Ui.Until(() => Green(di[1]), "DI 1 on after the link returns");

                station.SetText(2000, 8, "A-1160");
                F<Button>(form, "btnCommRestore").PerformClick();
                await StatusIs(form, "Detected different product: A-1160 (expected A-1155).");
                Assert.Equal("Disconnected", conn.Text);
                Assert.Equal(Color.Firebrick, conn.ForeColor);

                // A CFS Restore that the other device answers leaves the link down: no live data from it.
                station.Coils[3] = true;
                var restore = F<Button>(form, "btnCfsRestore");
                restore.PerformClick();
                await Ui.Until(() => restore.Enabled, "the CFS Restore done");
                await Task.Delay(1000);
                Assert.Equal("Disconnected", conn.Text);
                Assert.False(Green(di[3]));
            });
        }
    }
}
