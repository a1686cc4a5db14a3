using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace SelviNia.Tests
{
    public class MainWindowTests
    {
        private static ListView Found(Form1 form) => Ui.Field<ListView>(form, "lvFound");

        private static async Task Scan(Form1 form, int from, int to)
        {
            Ui.Field<NumericUpDown>(form, "nudFrom").Value = from;
            Ui.Field<NumericUpDown>(form, "nudTo").Value = to;
            Ui.Field<Button>(form, "btnScan").PerformClick();
            await Ui.Until(() => Ui.Field<Label>(form, "lblStatus").Text.StartsWith("Scan done."), "the scan to end", 30000);
        }

        /// <summary>Raises a control's event from the message loop, as Ui.Click does.</summary>
        private static void Raise(Control control, string handler, EventArgs args) => control.BeginInvoke(new Action(() =>
            control.GetType().GetMethod(handler, BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(control, new object[] { args })));

        /// <summary>Waits for the model window, checks it, then leaves it by its Back button.</summary>
        private static async Task<Form> OpenedThenBack(Type window, int station)
        {
            var device = await Ui.Window(f => f.GetType() == window, window.Name, 30000);
            Assert.Equal(station, Ui.Field<int>(device, "_slaveId"));
            await Task.Delay(1000);
            Ui.Field<Button>(device, "btnBack").PerformClick();
            await Ui.Until(() => !device.Visible, "the model window to close");
            return device;
        }

        private static async Task ExpectMessage(string caption, string text)
        {
            var (shown, title) = await Ui.MessageBox(30000);
            Assert.Equal(caption, title);
            Assert.StartsWith(text, shown);
            (await Ui.Window(f => f.GetType().Name == "MessageBoxForm", "the message box")).Close();
        }

        [Fact]
        public void PortListShowsThePortAndSelectingItShowsIt()
        {
            using var bus = new Bus();
            Ui.Run(() => new Form1(), async form =>
            {
                var node = await Ui.SelectPort(form, bus.Port);
                Assert.Equal(bus.Port, node.Text);
                await Ui.Until(() => Ui.Field<Label>(form, "lblStatus").Text == $"Selected: {bus.Port}", "the selected port in the status");
                await Task.Delay(1500);
                Assert.Equal(bus.Port, (string)Ui.Field<TreeView>(form, "tvPorts").SelectedNode.Tag);
            });
        }

        [Fact]
        public void ScanListsEveryStationInTheRangeEitherWayRound()
        {
            using var bus = new Bus((1, "A-1155"), (3, "A-1160"));
            Ui.Run(() => new Form1(), async form =>
            {
                await Ui.SelectPort(form, bus.Port);
                foreach (var (from, to) in new[] { (1, 5), (5, 1) })
                {
                    await Scan(form, from, to);
                    Assert.Equal(new[] { $"A-1155 ({bus.Port})  ID=1  Baud=9600", $"A-1160 ({bus.Port})  ID=3  Baud=9600" },
                        Found(form).Items.Cast<ListViewItem>().Select(i => i.Text));
                    Assert.True(Found(form).Items[0].Selected);
                    Assert.True(Ui.Field<Button>(form, "btnConnect").Enabled);
                }
            });
        }

        [Fact]
        public void ScanChecksPortAndBaudFirst()
        {
            using var bus = new Bus((1, "A-1155"));
            Ui.Run(() => new Form1(), async form =>
            {
                var scan = Ui.Field<Button>(form, "btnScan");
                var status = Ui.Field<Label>(form, "lblStatus");
                await Task.Delay(1500);
                Ui.Click(scan);
                await ExpectMessage("Info", "Please select a COM port");
                Assert.Equal("Ready. (No COM selected)", status.Text);

                await Ui.SelectPort(form, bus.Port);
                var bauds = Ui.Field<System.Collections.Generic.Dictionary<int, CheckBox>>(form, "baudChecks");
                foreach (var box in bauds.Values) box.Checked = false;
                Ui.Click(scan);
                await ExpectMessage("提示", "请至少勾选一个波特率");
                Assert.Equal($"Selected: {bus.Port}", status.Text);
                bauds[9600].Checked = true;

                // A listed port that cannot be opened: a link to a device that is gone.
                string gone = bus.Port + "9";
                System.Diagnostics.Process.Start("ln", $"-sfn /dev/selvinia-gone {gone}").WaitForExit();
                try
                {
                    await Ui.SelectPort(form, gone);
                    Ui.Click(scan);
                    await ExpectMessage("COM Port Busy", $"The selected COM port ({gone}) is currently in use");
                    Assert.Empty(Found(form).Items);
                }
                finally
                {
                    File.Delete(gone);
                }
            });
        }

        [Fact]
        public void ConnectOpensTheModelWindowOfTheRowAndFailsOnASilentDevice()
        {
            using var bus = new Bus((1, "A-1155"), (3, "A-1160"));
            Ui.Run(() => new Form1(), async form =>
            {
                await Ui.SelectPort(form, bus.Port);
                await Scan(form, 1, 5);
                Ui.Click(Ui.Field<Button>(form, "btnConnect"));
                await OpenedThenBack(typeof(A1155DeviceForm), 1);

                await Ui.Until(() => form.Visible && Found(form).Enabled, "the main window back");
                Found(form).Items[1].Selected = true;
                Raise(Found(form), "OnDoubleClick", EventArgs.Empty);
                await OpenedThenBack(typeof(A1160DeviceForm), 3);

                await Ui.Until(() => form.Visible && Found(form).Enabled, "the main window back");
                bus.Slave.Silent = true;
                Ui.Click(Ui.Field<Button>(form, "btnConnect"));
                await ExpectMessage("Connection Failed", "Connection failed");
                Assert.DoesNotContain(Application.OpenForms.Cast<Form>(), f => f is A1160DeviceForm && f.Visible);
            });
        }

        [Fact]
        public void AutoConnectOpensTheAnsweringStationAndFailsWhenNoneAnswers()
        {
            using var bus = new Bus((9, "A-1151"));
            Ui.Run(() => new Form1(), async form =>
            {
                var node = await Ui.SelectPort(form, bus.Port);
                Ui.Click(Ui.Field<Button>(form, "btnAutoConnect"));
                await OpenedThenBack(typeof(A1151DeviceForm), 9);

                await Ui.Until(() => form.Visible && Ui.Field<TreeView>(form, "tvPorts").Enabled, "the main window back");
                node = await Ui.SelectPort(form, bus.Port);
                Raise(Ui.Field<TreeView>(form, "tvPorts"), "OnNodeMouseDoubleClick", new TreeNodeMouseClickEventArgs(node, MouseButtons.Left, 2, 0, 0));
                await OpenedThenBack(typeof(A1151DeviceForm), 9);

                await Ui.Until(() => form.Visible && Ui.Field<TreeView>(form, "tvPorts").Enabled, "the main window back");
                bus.Slave.Silent = true;
                await Ui.SelectPort(form, bus.Port);
                Ui.Click(Ui.Field<Button>(form, "btnAutoConnect"));
                await ExpectMessage("Connection Failed", "Connection failed");
            });
        }

        [Fact]
        public void BackFromTheModelWindowClosesThePortAndRestoresTheMainWindow()
        {
            using var bus = new Bus((1, "A-1155"));
            Ui.Run(() => new Form1(), async form =>
            {
                await Ui.SelectPort(form, bus.Port);
                await Scan(form, 1, 2);
                Ui.Click(Ui.Field<Button>(form, "btnConnect"));
                var device = await Ui.Window(f => f is A1155DeviceForm, "the model window", 30000);
                Assert.False(form.Visible);
                var port = Ui.Field<System.IO.Ports.SerialPort>(form, "_activePort");
                Assert.True(port.IsOpen);
                await Task.Delay(1000);
                Ui.Field<Button>(device, "btnBack").PerformClick();

                await Ui.Until(() => form.Visible && Ui.Field<Button>(form, "btnScan").Enabled, "the main window back");
                Assert.False(port.IsOpen);
                Assert.True(Ui.Field<Button>(form, "btnAutoConnect").Enabled);
                Assert.True(Ui.Field<TreeView>(form, "tvPorts").Enabled);
                await Scan(form, 1, 2);
                Assert.Single(Found(form).Items);
            });
        }
    }
}
