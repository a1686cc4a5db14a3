using System;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using ModbusSim;

namespace SelviNia.Tests
{
    /// <summary>
    /// A socat pseudo-terminal pair: the program's end as /dev/ttyUSB&lt;n&gt; (the first free n),
    /// the device stand-in hosted in this process on the other end.
    /// </summary>
    public sealed class Bus : IDisposable
    {
        private readonly Process _socat;
        private readonly string _bus;
        public string Port { get; }
        public Slave Slave { get; }

        public Bus(params (int id, string product)[] stations)
        {
            int n = 0;
            while (File.Exists($"/dev/ttyUSB{n}")) n++;
            Port = $"/dev/ttyUSB{n}";
            _bus = Path.Combine(Path.GetTempPath(), $"selvinia-bus{n}-{Guid.NewGuid():N}");
            _socat = Process.Start(new ProcessStartInfo("socat", $"pty,raw,echo=0,link={Port} pty,raw,echo=0,link={_bus}") { UseShellExecute = false })!;
            for (int i = 0; i < 100 && !(File.Exists(Port) && File.Exists(_bus)); i++) Thread.Sleep(50);
            Slave = new Slave(_bus);
            foreach (var (id, product) in stations) Slave.Add(id, product);
        }

        public Station this[int id] => Slave[id];

        public void Dispose()
        {
            Slave.Dispose();
            if (!_socat.HasExited) _socat.Kill();
            _socat.WaitForExit(2000);
            // Killed, socat leaves its links behind.
            File.Delete(Port);
            File.Delete(_bus);
        }
    }

    /// <summary>Runs a window on a UI thread of its own and drives it from a script on that thread.</summary>
    public static class Ui
    {
        public static void Run<TForm>(Func<TForm> create, Func<TForm, Task> script, int timeoutMs = 90000) where TForm : Form
        {
            Exception? error = null;
            var thread = new Thread(() =>
            {
                try
                {
                    // Mono's WindowsFormsSynchronizationContext posts every await's continuation to one
                    // static control, made on the first UI thread: give it one of this thread.
                    var anchor = new Control();
                    anchor.CreateControl();
                    typeof(WindowsFormsSynchronizationContext).GetField("invoke_control", BindingFlags.NonPublic | BindingFlags.Static)?.SetValue(null, anchor);
                    var form = create();
                    form.Shown += async (_, __) =>
                    {
                        try { await script(form); }
                        catch (Exception e) { error = e; }
                        // The topmost window (a message box or a model window in its modal loop) is
                        // closed first, and each next one from the loop outside it.
                        for (int i = 0; i < 20 && Application.OpenForms.Count > 1; i++)
                        {
                            await Task.Delay(300);
                            Application.OpenForms[Application.OpenForms.Count - 1].Close();
                        }
                        await Task.Delay(300);
                        form.Close();
                        Application.ExitThread();
                    };
                    Application.Run(form);
                }
                catch (Exception e) { error ??= e; }
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            if (!thread.Join(timeoutMs)) throw new TimeoutException("window script did not finish");
            // libgdiplus is not safe against finalizers freeing this window's fonts and brushes
            // while the next test's window draws: let them run now.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
        }

        /// <summary>
        /// Runs a model window as Form1.OpenDeviceUiAsync makes it (the port open at 9600 8N1, the
        /// station found), and its script once the status shows waitFor.
        /// </summary>
        public static void RunModel<TForm>(Bus bus, int id, string product, int timeoutMs, Func<TForm, Task> script,
            string waitFor = "Read OK.", int waitMs = 15000) where TForm : Form
        {
            using var port = new SerialPort(bus.Port, 9600, Parity.None, 8, StopBits.One) { ReadTimeout = timeoutMs, WriteTimeout = timeoutMs };
            port.Open();
            Run(() => (TForm)Activator.CreateInstance(typeof(TForm), port, bus.Port, id, 9600, Parity.None, StopBits.One, timeoutMs, product), async form =>
            {
                await Until(() => Field<Label>(form, "lblStatus").Text == waitFor, $"status \"{waitFor}\"", waitMs);
                await script(form);
            });
        }

        /// <summary>Waits on the UI thread, letting it run, until the condition holds.</summary>
        public static async Task Until(Func<bool> condition, string what, int timeoutMs = 15000)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.ElapsedMilliseconds > timeoutMs) throw new TimeoutException("waited for " + what);
                await Task.Delay(50);
            }
        }

        /// <summary>A private field of the window, such as one of its controls.</summary>
        public static T Field<T>(object owner, string name)
        {
            for (var type = owner.GetType(); type != null; type = type.BaseType)
            {
                var field = type.GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                if (field != null) return (T)field.GetValue(owner)!;
            }
            throw new MissingFieldException(owner.GetType().Name, name);
        }

        /// <summary>The open window of that type (a model window or a message box), once it shows.</summary>
        public static async Task<Form> Window(Func<Form, bool> match, string what, int timeoutMs = 15000)
        {
            Form? found = null;
            await Until(() => (found = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Visible && match(f))) != null, what, timeoutMs);
            return found!;
        }

        /// <summary>Selects the port's node in the main window's tree, once the tree lists it.</summary>
        public static async Task<TreeNode> SelectPort(Form1 main, string port)
        {
            var tree = Field<TreeView>(main, "tvPorts");
            TreeNode? node = null;
            await Until(() => (node = tree.Nodes.Cast<TreeNode>().SelectMany(r => r.Nodes.Cast<TreeNode>())
                .FirstOrDefault(n => (string)n.Tag == port)) != null, "the port in the tree");
            tree.SelectedNode = node;
            return node!;
        }

        /// <summary>
        /// Clicks from the message loop, not from the script: a handler whose awaits all complete at
        /// once reaches its message box or model window's modal loop before it returns, and would
        /// hold the script under that loop.
        /// </summary>
        public static void Click(Button button) => button.BeginInvoke(new Action(button.PerformClick));

        /// <summary>Selects the port and clicks Auto Connect, as a user does; the model window once it shows.</summary>
        public static async Task<TForm> AutoConnect<TForm>(Form1 main, string port) where TForm : Form
        {
            await SelectPort(main, port);
            Click(Field<Button>(main, "btnAutoConnect"));
            return (TForm)await Window(f => f is TForm, typeof(TForm).Name, 30000);
        }

        /// <summary>The text of Mono's open message box, and its title.</summary>
        public static async Task<(string text, string caption)> MessageBox(int timeoutMs = 15000)
        {
            var box = await Window(f => f.GetType().Name == "MessageBoxForm", "a message box", timeoutMs);
            return (Field<string>(box, "msgbox_text"), box.Text);
        }
    }
}
