using System;
using System.Drawing;
using System.IO.Ports;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace SelviNia.Tests
{
    /// <summary>The A-1120 window (8 RTD temperatures, offsets, comm block) against the stand-in.</summary>
    public class A1120WindowTests
    {
        /// <summary>Opens the window on station 1 as Form1 does, waits for its first read, then runs the script.</summary>
        private static void Open(Bus bus, Func<A1120DeviceForm, SerialPort, Task> script)
        {
            using var port = new SerialPort(bus.Port, 9600, Parity.None, 8, StopBits.One)
            {
                Handshake = Handshake.None, DtrEnable = false, RtsEnable = false, ReadTimeout = 250, WriteTimeout = 250
            };
            port.Open();
            Ui.Run(() => new A1120DeviceForm(port, bus.Port, 1, 9600, Parity.None, StopBits.One, 250, "A-1120"), async form =>
            {
                await Until(form, () => Status(form) == "Read OK.", "Read OK.");
                await script(form, port);
            });
        }

        private static Task Until(A1120DeviceForm form, Func<bool> condition, string what, int timeoutMs = 30000) =>
            Ui.Until(condition, what + " (status: " + Status(form) + ")", timeoutMs);

        private static string Status(A1120DeviceForm form) => Ui.Field<Label>(form, "lblStatus").Text;
        private static Label Conn(A1120DeviceForm form) => Ui.Field<Label>(form, "lblConn");
        private static string Text(A1120DeviceForm form, string field) => Ui.Field<Control>(form, field).Text;
        private static NumericUpDown[] Offsets(A1120DeviceForm form) => Ui.Field<NumericUpDown[]>(form, "nudOffs");
        private static Button Button(A1120DeviceForm form, string field) => Ui.Field<Button>(form, field);

        /// <summary>Value, Temp and Online of an RTD row, as "2253 25.3 Yes".</summary>
        private static string Row(A1120DeviceForm form, int ch)
        {
            var item = Ui.Field<ListView>(form, "lvTemps").Items[ch];
            return string.Join(" ", item.SubItems[2].Text, item.SubItems[3].Text, item.SubItems[4].Text);
        }

        private static void AssertConnected(A1120DeviceForm form)
        {
            Assert.Equal("Connected", Conn(form).Text);
            Assert.Equal(Color.ForestGreen, Conn(form).ForeColor);
        }

        [Fact]
        public void OpenReadsAndShowsCommBlockIdentityOffsetsAndTemperatures()
        {
            using var bus = new Bus((1, "A-1120"));
            Open(bus, (form, _) =>
            {
                AssertConnected(form);
                Assert.Equal("0x01", Text(form, "tbIdHex"));
                Assert.Equal(1m, Ui.Field<NumericUpDown>(form, "nudId").Value);
                Assert.Equal("9600", Text(form, "cbBaudIndex"));
                Assert.Equal("None", Text(form, "cbParity"));
                Assert.Equal("1", Text(form, "cbStop"));
                Assert.Equal("A-1120", Text(form, "tbProduct"));
                Assert.Equal("V1.02", Text(form, "tbVersion"));
                Assert.Equal("V1.02", Text(form, "tbFirmware"));
                Assert.Equal("SN20240001", Text(form, "tbSerial"));
                Assert.Equal(new[] { 0m, 0.5m, -1.5m, 0m, 1m, 0m, 0m, -0.3m }, Offsets(form).Select(n => n.Value));
                Assert.Equal("2253 25.3 Yes", Row(form, 0));
                Assert.Equal("1850 -15.0 Yes", Row(form, 2));
                Assert.Equal("1999 -0.1 Yes", Row(form, 6));
                Assert.Equal("---- --.- No", Row(form, 7));
                // The Restore / Update / Back bar shows whole inside the comm box.
                var bar = Button(form, "btnBack").Parent;
                Assert.True(bar.Bottom <= bar.Parent.ClientSize.Height && bar.Height >= Button(form, "btnBack").Height,
                    $"button bar at {bar.Bounds} in {bar.Parent.ClientSize}");
                return Task.CompletedTask;
            });
        }

        [Fact]
        public void LiveTableFollowsTheDevice()
        {
            using var bus = new Bus((1, "A-1120"));
            Open(bus, async (form, _) =>
            {
                bus[1].Registers[0] = 2100;
                bus[1].Registers[1] = 0xFFFF;
                bus[1].Registers[7] = 1750;
                await Until(form, () => Row(form, 0) == "2100 10.0 Yes", "RTD1 at 10.0");
                Assert.Equal("---- --.- No", Row(form, 1));
                Assert.Equal("1750 -25.0 Yes", Row(form, 7));
                AssertConnected(form);
            });
        }

        [Fact]
        public void UpdateWritesOffsetsLineSettingsAndStation()
        {
            using var bus = new Bus((1, "A-1120"));
            Open(bus, async (form, port) =>
            {
                Ui.Field<NumericUpDown>(form, "nudId").Value = 6;
                Ui.Field<ComboBox>(form, "cbBaudIndex").SelectedIndex = 5; // 19200
                Ui.Field<ComboBox>(form, "cbParity").SelectedIndex = 2;    // Even
                Ui.Field<ComboBox>(form, "cbStop").SelectedIndex = 1;      // 2
                Offsets(form)[0].Value = 2.5m;
                Offsets(form)[2].Value = -1.2m;
                Button(form, "btnWrite").PerformClick();
                await Until(form, () => Status(form) == "Write OK.", "Write OK.", 45000);

                var station = bus[6];
                Assert.Equal(25, station.Registers[225]);
                Assert.Equal(unchecked((ushort)-12), station.Registers[227]);
                Assert.Equal(new ushort[] { 5, 2, 1 }, station.Registers.Skip(301).Take(3));
                Assert.Equal((19200, Parity.Even, StopBits.Two), (port.BaudRate, port.Parity, port.StopBits));
                Assert.Equal("0x06", Text(form, "tbIdHex"));
                Assert.EndsWith("ID=6", form.Text);
                Assert.Equal("19200", Text(form, "cbBaudIndex"));
                Assert.Equal("Even", Text(form, "cbParity"));
                Assert.Equal(2.5m, Offsets(form)[0].Value);
                AssertConnected(form);
                // Live values now come from station 6.
                station.Registers[3] = 2222;
                await Until(form, () => Row(form, 3) == "2222 22.2 Yes", "RTD4 from station 6");
            });
        }

        [Fact]
        public void UpdateOffsetsWritesThemAndReadsThemBack()
        {
            using var bus = new Bus((1, "A-1120"));
            Open(bus, async (form, _) =>
            {
                Offsets(form)[1].Value = 1.5m;
                Offsets(form)[7].Value = -2.3m;
                Button(form, "btnApplyOffsets").PerformClick();
                await Until(form, () => Status(form) == "Offsets applied.", "Offsets applied.");
                Assert.Equal(new ushort[] { 0, 15, 0xFFF1, 0, 10, 0, 0, unchecked((ushort)-23) }, bus[1].Registers.Skip(225).Take(8));
                Assert.Equal(new[] { 0m, 1.5m, -1.5m, 0m, 1m, 0m, 0m, -2.3m }, Offsets(form).Select(n => n.Value));
                Assert.Equal(new ushort[] { 3, 0, 0 }, bus[1].Registers.Skip(301).Take(3));
                AssertConnected(form);
            });
        }

        [Fact]
        public void RestoreRereadsTheDeviceAndBackClosesTheWindow()
        {
            using var bus = new Bus((1, "A-1120"));
            Open(bus, async (form, port) =>
            {
                var station = bus[1];
                station.Registers[226] = unchecked((ushort)-40);
                station.Registers[228] = 1500; // 150.0, past the editor's 100.0
                station.Registers[301] = 9;
                station.Registers[302] = 1;
                station.SetText(2020, 12, "SN99");
                Button(form, "btnRestore").PerformClick();
                await Until(form, () => Text(form, "tbSerial") == "SN99" && Status(form) == "Read OK.", "the re-read serial");
                Assert.Equal(-4m, Offsets(form)[1].Value);
                Assert.Equal(100m, Offsets(form)[3].Value);
                Assert.Equal("115200", Text(form, "cbBaudIndex"));
                Assert.Equal("Odd", Text(form, "cbParity"));
                AssertConnected(form);

                Button(form, "btnBack").PerformClick();
                Assert.True(form.IsDisposed || !form.Visible, "the window is still open");
                Assert.False(port.IsOpen);
            });
        }

        [Fact]
        public void LinkLossRecoveryAndDifferentProduct()
        {
            using var bus = new Bus((1, "A-1120"));
            Open(bus, async (form, _) =>
            {
                bus.Slave.Silent = true;
                await Until(form, () => Conn(form).Text == "Disconnected", "Disconnected");
                Assert.Equal(Color.Firebrick, Conn(form).ForeColor);
                await Until(form, () => Status(form) == "Link lost - Poll Temps", "the link-lost status");
                Assert.Equal("---- --.- No", Row(form, 0));

                bus[1].Registers[0] = 2345;
                bus.Slave.Silent = false;
                await Until(form, () => Status(form) == "Connected." && Row(form, 0) == "2345 34.5 Yes", "the recovery");
                AssertConnected(form);

                bus.Slave.Silent = true;
                await Until(form, () => Conn(form).Text == "Disconnected", "Disconnected again");
                bus[1].SetText(2000, 8, "A-1155");
                bus[1].Registers[0] = 2400;
                bus.Slave.Silent = false;
                await Until(form, () => Status(form) == "Detected different product: A-1155 (expected A-1120).", "the product mismatch");
                Assert.Equal("Disconnected", Conn(form).Text);
                Assert.Equal("A-1155", Text(form, "tbProduct"));
                await Task.Delay(2500);
                Assert.Equal("---- --.- No", Row(form, 0));
            });
        }
    }
}
