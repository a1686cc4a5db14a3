using System.Drawing;
using System.IO.Ports;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace SelviNia.Tests
{
    /// <summary>The A-1151 window (DI 0-15, comm block) against the stand-in, as Form1 opens it.</summary>
    public class A1151WindowTests
    {
        // As Form1.OpenDeviceUiAsync: the port already open, the station found, 9600 8N1.
        private static A1151DeviceForm Open(Bus bus, int id)
        {
            var port = new SerialPort(bus.Port, 9600, Parity.None, 8, StopBits.One) { ReadTimeout = 1000, WriteTimeout = 1000 };
            port.Open();
            return new A1151DeviceForm(port, bus.Port, id, 9600, Parity.None, StopBits.One, 1000, "A-1151");
        }

        private static T F<T>(Form form, string name) => Ui.Field<T>(form, name);
        private static string Status(Form form) => F<Label>(form, "lblStatus").Text;
        private static Label Conn(Form form) => F<Label>(form, "lblConn");
        private static Label Di(Form form, int i) => F<Label[]>(form, "lblDiNow")[i];
        private static bool Lit(Label l) => l.BackColor == Color.LightGreen && l.Font.Bold;
        private static bool Dark(Label l) => l.BackColor == SystemColors.Control && !l.Font.Bold;

        private static Task UntilStatus(Form form, string text, int timeoutMs = 15000) =>
            Ui.Until(() => Status(form) == text, $"status \"{text}\" (was \"{Status(form)}\")", timeoutMs);

        private static void AssertConnected(Form form, bool connected)
        {
            Assert.Equal(connected ? "Connected" : "Disconnected", Conn(form).Text);
            Assert.Equal(connected ? Color.ForestGreen : Color.Firebrick, Conn(form).ForeColor);
        }

        [Fact]
        public void OpenReadsCommBlockAndIdentity()
        {
            using var bus = new Bus((3, "A-1151"));
            // The device's stored line settings differ from the ones the window was given, so the
            // boxes show only what the comm block read brought.
            bus[3].Registers[301] = 5; // 19200
            bus[3].Registers[302] = 2; // even
            bus[3].Registers[303] = 1; // two stop bits
            Ui.Run(() => Open(bus, 3), async form =>
            {
                await UntilStatus(form, "Read OK.");
                AssertConnected(form, true);
                Assert.Equal("A-1151", F<TextBox>(form, "tbProduct").Text);
                Assert.Equal("V1.02", F<TextBox>(form, "tbVersion").Text);
                Assert.Equal("V1.02", F<TextBox>(form, "tbFirmware").Text);
                Assert.Equal("SN-A1151-000123", F<TextBox>(form, "tbSerial").Text);
                Assert.Equal(3m, F<NumericUpDown>(form, "nudIdDec").Value);
                Assert.Equal("0x03", F<TextBox>(form, "tbIdHex").Text);
                Assert.Equal($"Utility - A-1151 ({bus.Port})  ID=3", form.Text);
                Assert.Equal(19200, F<ComboBox>(form, "cbBaud").SelectedItem);
                Assert.Equal("Even", F<ComboBox>(form, "cbParity").Text);
                Assert.Equal("2", F<ComboBox>(form, "cbStop").Text);
                Assert.Equal("Modbus-RTU", F<ComboBox>(form, "cbProtocol").Text);
                // The Restore / Update / Back bar shows whole, below the Comm Safety row.
                var back = F<Button>(form, "btnBack");
                Assert.Equal(34, back.Height);
                Assert.True(back.Parent!.Height >= 34, $"button bar {back.Parent.Height} px high");
                Assert.True(back.Parent.Top > F<TextBox>(form, "tbCommSafety").Bottom, "bar below Comm Safety");
            });
        }

        [Fact]
        public void LiveInputsFollowTheDevice()
        {
            using var bus = new Bus((1, "A-1151"));
            Ui.Run(() => Open(bus, 1), async form =>
            {
                // The stand-in starts with DI 0, 2, 5, 8 and 15 on.
                await Ui.Until(() => new[] { 0, 2, 5, 8, 15 }.All(i => Lit(Di(form, i))), "DI 0, 2, 5, 8, 15 lit");
                Assert.True(new[] { 1, 3, 9, 14 }.All(i => Dark(Di(form, i))));
                bus[1].Coils[0] = false;
                bus[1].Coils[9] = true;
                await Ui.Until(() => Dark(Di(form, 0)) && Lit(Di(form, 9)), "DI 0 off and DI 9 on");
                AssertConnected(form, true);
            });
        }

        [Fact]
        public void UpdateMovesTheDeviceAndRestoreReadsItBack()
        {
            using var bus = new Bus((1, "A-1151"));
            Ui.Run(() => Open(bus, 1), async form =>
            {
                await UntilStatus(form, "Read OK.");
                var id = F<NumericUpDown>(form, "nudIdDec");
                var baud = F<ComboBox>(form, "cbBaud");
                var parity = F<ComboBox>(form, "cbParity");
                var stop = F<ComboBox>(form, "cbStop");
                id.Value = 7;
                baud.SelectedItem = 19200;
                parity.SelectedIndex = 2;
                stop.SelectedIndex = 1;
                F<Button>(form, "btnCommUpdate").PerformClick();
                await UntilStatus(form, "Update OK.", 40000);
                AssertConnected(form, true);
                Assert.Equal("0x07", F<TextBox>(form, "tbIdHex").Text);
                Assert.EndsWith("ID=7", form.Text);
                var station = bus.Slave.Stations.Single();
                Assert.Equal(new ushort[] { 7, 0, 5, 2, 1 }, station.Registers.Skip(299).Take(5).ToArray());
                Assert.Equal(0xA55A, station.Registers[12]);
                var port = F<SerialPort>(form, "_port");
                Assert.True(port.IsOpen);
                Assert.Equal((19200, Parity.Even, StopBits.Two), (port.BaudRate, port.Parity, port.StopBits));
                // Live polling goes on at the new station.
                station.Coils[1] = true;
                await Ui.Until(() => Lit(Di(form, 1)), "DI 1 lit, polled at station 7");

                // Unsaved edits, then Restore: the device's values come back.
                id.Value = 9;
                baud.SelectedItem = 1200;
                parity.SelectedIndex = 0;
                stop.SelectedIndex = 0;
                Assert.Equal("0x09", F<TextBox>(form, "tbIdHex").Text);
                F<Button>(form, "btnCommRestore").PerformClick();
                await Ui.Until(() => Status(form) == "Read OK." && id.Value == 7, "Restore to read station 7 back");
                Assert.Equal("0x07", F<TextBox>(form, "tbIdHex").Text);
                Assert.Equal(19200, baud.SelectedItem);
                Assert.Equal("Even", parity.Text);
                Assert.Equal("2", stop.Text);
                Assert.Equal("A-1151", F<TextBox>(form, "tbProduct").Text);
            });
        }

        [Fact]
        public void BackReturnsToTheMainWindow()
        {
            using var bus = new Bus((4, "A-1151"));
            Ui.Run(() => new Form1(), async main =>
            {
                var form = await Ui.AutoConnect<A1151DeviceForm>(main, bus.Port);
                await UntilStatus(form, "Read OK.");
                Assert.EndsWith("ID=4", form.Text);
                Assert.False(main.Visible);
                var port = F<SerialPort>(form, "_port");
                F<Button>(form, "btnBack").PerformClick();
                await Ui.Until(() => main.Visible && !form.Visible, "the main window back");
                Assert.False(port.IsOpen);
                await Ui.Until(() => F<Button>(main, "btnAutoConnect").Enabled, "Auto Connect enabled again");
            });
        }

        [Fact]
        public void LinkLossRecoveryAndOtherProduct()
        {
            using var bus = new Bus((1, "A-1151"));
            Ui.Run(() => Open(bus, 1), async form =>
            {
                await UntilStatus(form, "Read OK.");
                await Ui.Until(() => Lit(Di(form, 0)), "DI 0 lit");
                var noResponse = new Regex(@"^No response \(\d+/5\) - Poll ReadCoils\(0\.\.15\)$");

                bus.Slave.Silent = true;
                await Ui.Until(() => noResponse.IsMatch(Status(form)), "No response");
                AssertConnected(form, false);
                bus[1].Coils[0] = false;
                bus[1].Coils[3] = true;
                bus.Slave.Silent = false;
                await UntilStatus(form, "Reconnected. Live polling resumed.");
                AssertConnected(form, true);
                await Ui.Until(() => Dark(Di(form, 0)) && Lit(Di(form, 3)), "live values back");

                // Another device answers at this station once the line is back.
                bus.Slave.Silent = true;
                await Ui.Until(() => noResponse.IsMatch(Status(form)), "No response again");
                bus[1].SetText(2000, 8, "A-1160");
                bus.Slave.Silent = false;
                await UntilStatus(form, "Detected different product: A-1160 (expected A-1151).");
                AssertConnected(form, false);
                Assert.Equal("A-1160", F<TextBox>(form, "tbProduct").Text);
            });
        }
    }
}
