using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;

// The program keeps its state in statics (settings, symbols, statistics, alerts) and WinForms
// wants one thread at a time, so the tests run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BriviTro.Tests
{
    /// <summary>One of the stand-ins in stubs/, run as a process with Debian's python3.</summary>
    internal sealed class StandIn : IDisposable
    {
        private readonly Process _process;
        private readonly StringBuilder _output = new StringBuilder();
        public int Port { get; }

        public StandIn(string script, int port, string arguments)
        {
            Port = port;
            var stubs = Path.GetDirectoryName(AppContext.BaseDirectory.TrimEnd('/'));
            while (!File.Exists(Path.Combine(stubs, "stubs", "stream_server.py"))) stubs = Path.GetDirectoryName(stubs);
            _process = new Process
            {
                StartInfo = new ProcessStartInfo("/usr/bin/python3", $"-u \"{Path.Combine(stubs, "stubs", script)}\" --port {port} {arguments}")
                {
                    UseShellExecute = false,
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                }
            };
            _process.OutputDataReceived += (s, e) => { lock (_output) _output.AppendLine(e.Data); };
            _process.ErrorDataReceived += (s, e) => { lock (_output) _output.AppendLine(e.Data); };
            _process.Start();
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
            if (!Ui.WaitUntil(() => Output.Contains("listening"), 20000)) throw new InvalidOperationException(script + " did not start: " + Output);
        }

        public static StandIn Feed(int port) => new StandIn("stream_server.py", port, "");

        public string Output { get { lock (_output) return _output.ToString(); } }

        public int Count(string text) => Output.Split('\n').Count(l => l.Contains(text));

        /// <summary>Types one line on the stand-in's standard input.</summary>
        public void Type(string line)
        {
            _process.StandardInput.WriteLine(line);
            _process.StandardInput.Flush();
        }

        public void Dispose()
        {
            try { _process.Kill(); _process.WaitForExit(5000); } catch { }
        }
    }

    /// <summary>A downstream client on the client port, collecting all it receives.</summary>
    internal sealed class Client : IDisposable
    {
        private readonly TcpClient _tcp = new TcpClient();
        private readonly StringBuilder _text = new StringBuilder();

        public Client(int port)
        {
            _tcp.Connect(IPAddress.Loopback, port);
            new Thread(() =>
            {
                var buffer = new byte[8192];
                try
                {
                    int n;
                    while ((n = _tcp.GetStream().Read(buffer, 0, buffer.Length)) > 0)
                        lock (_text) _text.Append(Encoding.UTF8.GetString(buffer, 0, n));
                }
                catch { }
            }) { IsBackground = true }.Start();
        }

        public string LocalEndPoint => _tcp.Client.LocalEndPoint.ToString();
        public string Text { get { lock (_text) return _text.ToString(); } }
        public void Dispose() => _tcp.Close();
    }

    /// <summary>The main window as the program starts it, closed again on Dispose.</summary>
    internal sealed class MainWindow : IDisposable
    {
        public MainForm Form { get; } = new MainForm();

        public MainWindow() => Form.Show();

        public string Stats => Ui.Find<Label>(Form, "lblStats").Text;
        public ListView Clients => Ui.Find<ListView>(Form, "lvClients");
        public string Log => string.Join("\n", Ui.Find<ListBox>(Form, "lstLog").Items.Cast<object>());
        public bool ConnectedTo(int port) => Stats.Contains($"Bağlı (127.0.0.1:{port})");
        public void Click(string menuItem) =>
            Form.MainMenuStrip.Items.Cast<ToolStripMenuItem>().SelectMany(m => m.DropDownItems.Cast<ToolStripItem>()).First(i => i.Name == menuItem).PerformClick();

        public void Dispose()
        {
            if (!Form.IsDisposed) Form.Close();
        }
    }

    internal static class Ui
    {
        /// <summary>Fresh default settings, loaded as the program loads them, on test ports.</summary>
        public static void ResetSettings(params int[] feedPorts)
        {
            File.WriteAllText("IBOF_Settings.json", "{}");
            AppSettings.Load();
            AppSettings.Instance.ClientPort = FreePort();
            AppSettings.Instance.YRSchedulerEnabled = false;
            AppSettings.Instance.StreamServerEndpoints = feedPorts.Select(p => new StreamServerEndpoint("127.0.0.1", p)).ToList();
        }

        /// <summary>Pumps the window messages of this thread until the condition holds.</summary>
        public static bool WaitUntil(Func<bool> condition, int timeoutMs = 15000)
        {
            var end = DateTime.Now.AddMilliseconds(timeoutMs);
            while (!condition())
            {
                if (DateTime.Now > end) return false;
                Application.DoEvents();
                Thread.Sleep(20);
            }
            return true;
        }

        public static void Pump(int ms) => WaitUntil(() => false, ms);

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public static T Find<T>(Control root, string name) where T : Control => (T)root.Controls.Find(name, true)[0];

        public static T Field<T>(object owner, string name) =>
            (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);

        /// <summary>Raises a protected Control event method, as a key press or mouse click would.</summary>
        public static void Raise(Control control, string method, EventArgs args) =>
            typeof(Control).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(control, new object[] { args });

        /// <summary>
        /// Closes every message box this thread shows while the returned timer runs, counting them,
        /// and hands the first shown form of type T to onShown (modal dialogs block the caller).
        /// </summary>
        public static DialogWatcher Watch<T>(Action<T> onShown = null) where T : Form => new DialogWatcher(typeof(T), f => onShown?.Invoke((T)f));
    }

    internal sealed class DialogWatcher : IDisposable
    {
        private readonly System.Windows.Forms.Timer _timer = new System.Windows.Forms.Timer { Interval = 100 };
        public int MessageBoxes { get; private set; }

        public DialogWatcher(Type dialog, Action<Form> onShown)
        {
            _timer.Tick += (s, e) =>
            {
                foreach (var form in Application.OpenForms.Cast<Form>().ToArray())
                {
                    if (form.GetType().Name == "MessageBoxForm")
                    {
                        MessageBoxes++;
                        form.Close();
                    }
                    else if (onShown != null && form.GetType() == dialog && form.Visible)
                    {
                        // Run outside Tick: Mono fires no Tick while one is running, and the
                        // dialog's own message boxes must still be closed.
                        var act = onShown;
                        onShown = null;
                        form.BeginInvoke(new Action(() => act(form)));
                    }
                }
            };
            _timer.Start();
        }

        public void Dispose() => _timer.Dispose();
    }
}
