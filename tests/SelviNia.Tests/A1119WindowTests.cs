using System;
using System.Drawing;
using System.IO.Ports;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace SelviNia.Tests
{
    /// <summary>The A-1119 window against the stand-in: one test per job, then the link checks.</summary>
    public class A1119WindowTests
    {
        /// <summary>Opens the window on station id as Form1 does, and runs the script once "Read OK." shows.</summary>
        private static void Open(Bus bus, int id, Func<A1119DeviceForm, Task> script) =>
            Ui.RunModel(bus, id, "A-1119", 250, script, waitMs: 30000);

        private static T F<T>(Form form, string name) => Ui.Field<T>(form, name);
        private static string Status(Form form) => F<Label>(form, "lblStatus").Text;
        private static string Box(Form form, string box) => F<Control>(form, box).Text;
        private static Label Conn(Form form) => F<Label>(form, "lblConn");

        [Fact]
        public void OpenShowsCommBlockIdentityAndOffsets()
        {
            using var bus = new Bus((3, "A-1119"));
            bus[3].Registers[302] = 2; // Even
            bus[3].Registers[303] = 1; // two stop bits
            Open(bus, 3, form =>
            {
                Assert.Equal($"Utility - A-1119 ({bus.Port})  ID=3", form.Text);
                Assert.Equal(3m, F<NumericUpDown>(form, "nudIdDec").Value);
                Assert.Equal("0x03", Box(form, "tbIdHex"));
                Assert.Equal(9600, F<ComboBox>(form, "cbBaud").SelectedItem);
                Assert.Equal("Even", F<ComboBox>(form, "cbParity").SelectedItem);
                Assert.Equal("2", F<ComboBox>(form, "cbStop").SelectedItem);
                Assert.Equal("A-1119", Box(form, "tbProduct"));
                Assert.Equal("V1.02", Box(form, "tbVersion"));
                Assert.Equal("V1.02", Box(form, "tbFirmware"));
                Assert.Equal("SN-A1119-000123", Box(form, "tbSerial"));
                Assert.Equal("N/A", Box(form, "tbCommSafety"));
                Assert.Equal(new decimal[] { 0, 5, -5, 100, 0, 0, -100, 20 }, F<NumericUpDown[]>(form, "nudAiOffset").Select(n => n.Value));
                Assert.Equal("Connected", Conn(form).Text);
                Assert.Equal(Color.ForestGreen, Conn(form).ForeColor);
                return Task.CompletedTask;
            });
        }

        [Fact]
        public void LiveShowsInputLampsAndReadingsAndFollowsTheDevice()
        {
            using var bus = new Bus((1, "A-1119"));
            Open(bus, 1, async form =>
            {
                var di = F<Label[]>(form, "lblDiNow");
                var online = F<Label[]>(form, "lblAiOnline");
                var lamps = F<Label[]>(form, "lblAiOnlineNow");
                var mA = F<Label[]>(form, "lblAiIntmA");
                var mA01 = F<Label[]>(form, "lblAi01mA");
                var pct = F<Label[]>(form, "lblAiPct");
                await Ui.Until(() => online[0].Text == "Online" && mA[5].Text == "12 mA", "the first poll");
                Assert.Equal(new[] { Color.LightGreen, SystemColors.Control, Color.LightGreen, SystemColors.Control }, di.Select(l => l.BackColor));
                Assert.Equal(new[] { "Online", "Online", "Online", "Online", "Online", "Online", "Online", "Offline" }, online.Select(l => l.Text));
                Assert.Equal(Color.MistyRose, online[7].BackColor);
                Assert.Equal(Color.LightGreen, lamps[0].BackColor);
                Assert.Equal(Color.MistyRose, lamps[7].BackColor);
                Assert.Equal("12.5 mA", mA01[5].Text);
                Assert.Equal("53.12 %", pct[5].Text);

                var s = bus[1];
                s.Coils[0] = false; s.Coils[3] = true; // DI 0 off, DI 3 on
                s.Coils[64] = true; s.Coils[71] = false; // AI 0 burnt out, AI 7 back
                s.Registers[96 + 7] = 9; s.Registers[128 + 7] = 93; s.Registers[160 + 7] = 4321;
                await Ui.Until(() => di[3].BackColor == Color.LightGreen && online[7].Text == "Online" && mA[7].Text == "9 mA", "the device's changes");
                Assert.Equal(SystemColors.Control, di[0].BackColor);
                Assert.Equal("Offline", online[0].Text);
                Assert.Equal(Color.MistyRose, lamps[0].BackColor);
                Assert.Equal(Color.LightGreen, lamps[7].BackColor);
                Assert.Equal("9.3 mA", mA01[7].Text);
                Assert.Equal("43.21 %", pct[7].Text);
            });
        }

        [Fact]
        public void UpdateOffsetWritesSignedOffsetsAndSavesAndRestoreReadsThemBack()
        {
            using var bus = new Bus((1, "A-1119"));
            Open(bus, 1, async form =>
            {
                var offsets = F<NumericUpDown[]>(form, "nudAiOffset");
                var values = new decimal[] { -7, 1, -300, 0, 20000, -20000, 2, 3 };
                for (int i = 0; i < 8; i++) offsets[i].Value = values[i];
                F<Button>(form, "btnAiUpdate").PerformClick();
                await Ui.Until(() => Status(form) == "Offset update OK.", "Offset update OK.");
                Assert.Equal(values.Select(v => unchecked((ushort)(short)v)), bus[1].Registers.Skip(225).Take(8));
                Assert.Equal(0xA55A, bus[1].Registers[12]);

                offsets[0].Value = 99;              // an unsaved edit
                bus[1].Registers[226] = 0xFFF6;     // -10 on the device
                F<Button>(form, "btnAiRestore").PerformClick();
                await Ui.Until(() => Status(form) == "Offsets restored.", "Offsets restored.");
                Assert.Equal(new decimal[] { -7, -10, -300, 0, 20000, -20000, 2, 3 }, offsets.Select(n => n.Value));
                Assert.Equal("Connected", Conn(form).Text);
            });
        }

        [Fact]
        public void CommUpdateMovesTheDeviceToTheNewStationAndRestoreRereadsIt()
        {
            using var bus = new Bus((1, "A-1119"));
            var device = bus[1];
            Open(bus, 1, async form =>
            {
                var id = F<NumericUpDown>(form, "nudIdDec");
                var baud = F<ComboBox>(form, "cbBaud");
                var parity = F<ComboBox>(form, "cbParity");
                var stop = F<ComboBox>(form, "cbStop");
                id.Value = 5;
                Assert.Equal("0x05", Box(form, "tbIdHex"));
                Assert.EndsWith("ID=5", form.Text);
                baud.SelectedItem = 19200;
                parity.SelectedIndex = 2;
                stop.SelectedIndex = 1;
                F<Button>(form, "btnCommUpdate").PerformClick();
                await Ui.Until(() => Status(form) == "Update OK.", "Update OK.", 30000);
                Assert.Equal(new ushort[] { 5, 0, 5, 2, 1 }, device.Registers.Skip(299).Take(5));
                Assert.Equal(0xA55A, device.Registers[12]);
                var port = F<SerialPort>(form, "_port");
                Assert.True(port.IsOpen);
                Assert.Equal((19200, Parity.Even, StopBits.Two), (port.BaudRate, port.Parity, port.StopBits));
                Assert.Equal("Connected", Conn(form).Text);
                device.Coils[1] = true; // the poll now reaches station 5
                await Ui.Until(() => F<Label[]>(form, "lblDiNow")[1].BackColor == Color.LightGreen, "DI 1 from station 5");

                id.Value = 9; parity.SelectedIndex = 0; // unsaved edits
                device.Registers[303] = 0;             // one stop bit on the device
                F<Button>(form, "btnCommRestore").PerformClick();
                await Ui.Until(() => Status(form) == "Read OK.", "Read OK. after Restore");
                Assert.Equal(5m, id.Value);
                Assert.Equal("0x05", Box(form, "tbIdHex"));
                Assert.Equal((object)19200, baud.SelectedItem);
                Assert.Equal("Even", parity.SelectedItem);
                Assert.Equal("1", stop.SelectedItem);
            });
        }

        [Fact]
        public void BackClosesTheWindowAndThePortAndTheMainWindowReturns()
        {
            using var bus = new Bus((1, "A-1119"));
            Ui.Run(() => new Form1(), async main =>
            {
                var form = await Ui.AutoConnect<A1119DeviceForm>(main, bus.Port);
                await Ui.Until(() => Status(form) == "Read OK.", "Read OK.", 30000);
                Assert.False(main.Visible);
                var port = F<SerialPort>(form, "_port");

                F<Button>(form, "btnBack").PerformClick();
                await Ui.Until(() => form.IsDisposed && main.Visible, "the main window back");
                Assert.False(port.IsOpen);
                await Ui.Until(() => F<Button>(main, "btnAutoConnect").Enabled, "the main window's controls");
            });
        }

        [Fact]
        public void LinkLossShowsDisconnectedAndRecoveryBringsLiveValuesBack()
        {
            using var bus = new Bus((1, "A-1119"));
            Open(bus, 1, async form =>
            {
                bus.Slave.Silent = true;
                var noResponse = new Regex(@"^No response \((\d+)/5\) - Poll ReadCoils 0\.\.71$");
                await Ui.Until(() => noResponse.Match(Status(form)) is var m && m.Success && int.Parse(m.Groups[1].Value) >= 2, "No response (2/5)", 30000);
                Assert.Equal("Disconnected", Conn(form).Text);
                Assert.Equal(Color.Firebrick, Conn(form).ForeColor);

                bus[1].Registers[96] = 17;
                bus.Slave.Silent = false;
                await Ui.Until(() => Conn(form).Text == "Connected" && F<Label[]>(form, "lblAiIntmA")[0].Text == "17 mA", "live values back", 30000);
                Assert.Equal(Color.ForestGreen, Conn(form).ForeColor);
            });
        }
    }
}
