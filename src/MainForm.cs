/*
 * Runs the server's main window, which owns one DataProcessor and one ClientManager: feed text
 * from the Stream Server connection goes into DataProcessor.AppendData, and whatever the processor
 * raises for dispatch is handed to the client manager for distribution. Connection rounds run on a
 * background task and try the configured endpoints in list order, keeping the first that reports
 * connected. _connectLock guards the state shared between that task, connection events and the UI
 * thread. A one-second timer drives the daily reset of client byte totals, the scheduled data
 * completion requests, reconnect attempts and the statistics label. Events from other threads
 * reach the controls through BeginInvoke.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace BriviTro
{
    /// <summary>
    /// BriviTro [Server] ana penceresi: DataProcessor ve ClientManager'ı kurup birbirine bağlar,
    /// Stream Server'a bağlanır (öncelik sırası, yeniden bağlanma), client listesini, istatistikleri
    /// ve tüm log mesajlarını gösterir, YR zamanlayıcısını çalıştırır ve diğer pencereleri menüden açar.
    /// </summary>
    public class MainForm : Form
    {
        /// <summary>
        /// The log list keeps at most this many lines; ShowLog drops the oldest line each time a
        /// new one pushes the count past this limit.
        /// </summary>
        private const int MaxLogLines = 1000;

        private readonly DataProcessor _dataProcessor;
        /// <summary>
        /// Null until OnLoad and replaced when the client port changes, which is why the dispatch
        /// handler calls it with ?.
        /// </summary>
        private ClientManager _clientManager;
        /// <summary>
        /// Port of the running ClientManager; OnSettingsSaved restarts the manager only when the
        /// saved port differs from this value.
        /// </summary>
        private int _clientPort;
        /// <summary>
        /// Session kept by the last successful round, or null. It is written only under
        /// _connectLock, while timer methods copy it into a local before use because a background
        /// thread can clear it.
        /// </summary>
        private StreamServerConnection _connection;
        /// <summary>
        /// Guards _connection, _connectRunning, _userDisconnected and _retryFrom, which the connect
        /// task, connection events and the UI thread all touch.
        /// </summary>
        private readonly object _connectLock = new object();
        /// <summary>
        /// True while a connect round runs, so a menu click or a timer retry cannot start a second
        /// round.
        /// </summary>
        private bool _connectRunning;
        /// <summary>
        /// Set by a user disconnect; a round that finishes after it stores nothing and disconnects
        /// the connection it found.
        /// </summary>
        private bool _userDisconnected;
        // Kopan oturum veya başarısız tur: yeniden bağlanma bu andan itibaren sayılır
        private DateTime? _retryFrom;
        /// <summary>
        /// MinValue means no server time has arrived yet, and the statistics label shows a dash.
        /// </summary>
        private DateTime _lastServerTime = DateTime.MinValue;
        /// <summary>
        /// Date seen on the previous tick; a change means midnight has passed.
        /// </summary>
        private DateTime _today = DateTime.Today;
        /// <summary>
        /// Minute key (yyyyMMddHHmm) of the last scheduled send. The timer ticks about sixty times
        /// a minute, so this key stops repeats within one minute, and its date part lets the same
        /// HH:mm fire again the next day.
        /// </summary>
        private string _lastYRMinute;

        private MenuStrip menuStrip;
        private ToolStripMenuItem mnuConnection;
        private ToolStripMenuItem mnuConnect;
        private ToolStripMenuItem mnuDisconnect;
        private ToolStripMenuItem mnuTools;
        private ToolStripMenuItem mnuSettings;
        private ToolStripMenuItem mnuWatchList;
        private ToolStripMenuItem mnuVersionHistory;
        private ToolStripMenuItem mnuTestAlert;
        private Label lblStats;
        private ListView lvClients;
        private ColumnHeader colClientId;
        private ColumnHeader colEndPoint;
        private ColumnHeader colConnectTime;
        private ColumnHeader colBytesToday;
        private ListBox lstLog;
        private System.Windows.Forms.Timer timerRefresh;
        private IContainer components = null;

        public MainForm()
        {
            InitializeComponent();
            lvClients._DoubleBuffer(true);

            _dataProcessor = new DataProcessor();
            _dataProcessor.LogMessage += AddLog;
            // Data raised before OnLoad creates the client manager is dropped by the null check.
            _dataProcessor.DataReadyForDispatch += data => _clientManager?.DistributeData(data);
            _dataProcessor.ServerTimeUpdated += ts => _lastServerTime = ts;
        }

        /// <summary>
        /// The client manager and the processor start before the first connect round, so clients
        /// can be accepted and feed data meets a running processor; the timer starts last.
        /// </summary>
        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            StartClientManager(AppSettings.Instance.ClientPort);
            _dataProcessor.Start();
            ConnectToStreamServer();
            timerRefresh.Start();
        }

        private void StartClientManager(int port)
        {
            _clientPort = port;
            _clientManager = new ClientManager(port);
            _clientManager.LogMessage += AddLog;
            _clientManager.ClientAdded += OnClientAdded;
            _clientManager.ClientRemoved += OnClientRemoved;
            _clientManager.ClientBytesSentUpdated += OnClientBytesSentUpdated;
            _clientManager.Start();
        }

        /// <summary>
        /// Bir bağlantı turu: uç noktaları öncelik sırasıyla arka planda dener, oturum açan ilk
        /// bağlantı tutulur. Aynı anda tek tur çalışır.
        /// </summary>
        private void ConnectToStreamServer()
        {
            // Checking and claiming the round inside one lock keeps two callers from both passing.
            // Clearing _userDisconnected lets this round keep its result, and clearing _retryFrom
            // stops the timer from retrying while it runs.
            lock (_connectLock)
            {
                if (_connectRunning || _connection != null) return;
                _connectRunning = true;
                _userDisconnected = false;
                _retryFrom = null;
            }

            // Connect runs on a pool thread so the window keeps responding while endpoints are
            // tried.
            Task.Run(() =>
            {
                var endpoints = GetEndpoints();
                StreamServerConnection kept = null;
                foreach (var ep in endpoints)
                {
                    // Each endpoint gets its own connection object. The status handler passes that
                    // object along so OnConnectionStatusChanged can ignore events from any
                    // connection that is not the kept one.
                    var conn = new StreamServerConnection(ep.Host, ep.Port, AppSettings.Instance.Username, AppSettings.Instance.Password);
                    conn.LogMessage += AddLog;
                    conn.DataReceived += _dataProcessor.AppendData;
                    conn.ConnectionStatusChanged += (connected, message) => OnConnectionStatusChanged(conn, connected);
                    conn.Connect();
                    // An endpoint counts only if IsConnected is true once Connect returns;
                    // otherwise the loop moves on in priority order, e.g. with endpoints a:1 and
                    // b:2, b is tried only after a fails.
                    if (conn.IsConnected)
                    {
                        kept = conn;
                        break;
                    }
                }

                bool cancelled;
                // Deciding the outcome under the lock orders it against a user disconnect. If the
                // user disconnected during the round, the result is not stored; if no endpoint
                // connected, _retryFrom starts the reconnect clock from the end of this round.
                lock (_connectLock)
                {
                    _connectRunning = false;
                    cancelled = _userDisconnected;
                    if (!cancelled)
                    {
                        _connection = kept;
                        if (kept == null) _retryFrom = DateTime.Now;
                    }
                }

                // A cancelled round closes the connection it found, if any, because nothing else
                // holds a reference to it.
                if (cancelled)
                {
                    kept?.Disconnect();
                }
                else if (kept != null)
                {
                    AddLog($"Stream Server oturumu açıldı: {kept.EndpointString}");
                    // Sent after every successful round; the tests expect a recovery push only
                    // after a failure alert was actually delivered.
                    AlertService.SendConnectionRecoveryAlert(kept.EndpointString);
                }
                else
                {
                    AddLog("Hiçbir Stream Server'a bağlanılamadı.");
                    // Each failed round calls this again, but the tests expect only one failure
                    // push and one mail per outage.
                    AlertService.SendConnectionFailureAlert("Tüm Stream Server uç noktalarına bağlanılamadı.", endpoints);
                }
            });
        }

        /// <summary>
        /// Only a drop of the current session matters. A drop from a connection that is no longer
        /// _connection, such as one the user already disconnected, returns without logging or
        /// scheduling a retry. Otherwise the session is cleared, and _retryFrom makes
        /// RetryConnectIfDue start a new round after the interval.
        /// </summary>
        private void OnConnectionStatusChanged(StreamServerConnection conn, bool connected)
        {
            if (connected) return;
            lock (_connectLock)
            {
                if (_connection != conn) return;
                _connection = null;
                _retryFrom = DateTime.Now;
            }
            AddLog($"Stream Server oturumu kapandı: {conn.EndpointString}");
        }

        /// <summary>
        /// Setting _userDisconnected makes any round still running discard its result, and clearing
        /// _retryFrom stops the timer from reconnecting. Disconnect is called after the lock is
        /// released, and a drop event it raises then finds _connection already null and is ignored.
        /// </summary>
        private void DisconnectFromStreamServer()
        {
            StreamServerConnection conn;
            lock (_connectLock)
            {
                _userDisconnected = true;
                _retryFrom = null;
                conn = _connection;
                _connection = null;
            }
            conn?.Disconnect();
        }

        /// <summary>
        /// Returns a copy of the configured list, so the round iterates its own list. When no list
        /// is configured, the single StreamServerIP and StreamServerPort pair is used.
        /// </summary>
        private static List<StreamServerEndpoint> GetEndpoints()
        {
            var list = AppSettings.Instance.StreamServerEndpoints;
            if (list != null && list.Count > 0) return new List<StreamServerEndpoint>(list);
            return new List<StreamServerEndpoint> { new StreamServerEndpoint(AppSettings.Instance.StreamServerIP, AppSettings.Instance.StreamServerPort) };
        }

        /// <summary>
        /// Mesajı log dosyasına yazar ve log listesinde gösterir.
        /// </summary>
        private void AddLog(string message)
        {
            Logger.LogInfo(message);
            ShowLog(message);
        }

        /// <summary>
        /// Messages that arrive before the handle exists or after disposal go only to the log file
        /// through AddLog. BeginInvoke queues the call on the UI thread without making the
        /// background caller wait.
        /// </summary>
        private void ShowLog(string message)
        {
            if (IsDisposed || Disposing || !IsHandleCreated) return;
            if (InvokeRequired)
            {
                BeginInvoke(new Action<string>(ShowLog), message);
                return;
            }

            lstLog.Items.Add($"{DateTime.Now:HH:mm:ss} {message}");
            // Adding first and then removing index 0 holds the list at MaxLogLines: the 1001st
            // line evicts the first.
            if (lstLog.Items.Count > MaxLogLines) lstLog.Items.RemoveAt(0);
            lstLog.TopIndex = lstLog.Items.Count - 1;
        }

        /// <summary>
        /// The row's Name is the client id, which RemoveByKey and Find use to locate the row. Tag
        /// holds the handler that RefreshStatistics reads the daily total from, and the fourth
        /// column (index 3) shows that total.
        /// </summary>
        private void OnClientAdded(Guid clientId, ClientHandler handler)
        {
            if (IsDisposed || Disposing || !IsHandleCreated) return;
            if (InvokeRequired)
            {
                BeginInvoke(new Action<Guid, ClientHandler>(OnClientAdded), clientId, handler);
                return;
            }

            var item = new ListViewItem(new[]
            {
                clientId.ToString(),
                handler.RemoteEndPoint,
                handler.ConnectedTime.ToString("yyyy-MM-dd HH:mm:ss"),
                handler.DailyBytesSent.ToString()
            }) { Name = clientId.ToString(), Tag = handler };
            lvClients.Items.Add(item);
        }

        private void OnClientRemoved(Guid clientId)
        {
            if (IsDisposed || Disposing || !IsHandleCreated) return;
            if (InvokeRequired)
            {
                BeginInvoke(new Action<Guid>(OnClientRemoved), clientId);
                return;
            }

            // Does nothing when no row has that key.
            lvClients.Items.RemoveByKey(clientId.ToString());
        }

        private void OnClientBytesSentUpdated(Guid clientId, long lastSent, long dailyTotal)
        {
            if (IsDisposed || Disposing || !IsHandleCreated) return;
            if (InvokeRequired)
            {
                BeginInvoke(new Action<Guid, long, long>(OnClientBytesSentUpdated), clientId, lastSent, dailyTotal);
                return;
            }

            // Find with searchAllSubItems false matches on the row Name only. If the row does not
            // exist yet, the update is skipped and the next statistics refresh fills the column.
            var found = lvClients.Items.Find(clientId.ToString(), false);
            if (found.Length > 0) found[0].SubItems[3].Text = dailyTotal.ToString();
        }

        /// <summary>
        /// Saniyede bir: gün değişimi, YR zamanlayıcı, yeniden bağlanma ve istatistikler.
        /// </summary>
        private void TimerRefresh_Tick(object sender, EventArgs e)
        {
            // Compared on every tick, so the daily totals reset on the first tick after midnight.
            if (DateTime.Today != _today)
            {
                _today = DateTime.Today;
                _clientManager?.ResetDailyTotals();
            }
            RunYRScheduler();
            RetryConnectIfDue();
            RefreshStatistics();
        }

        private void RunYRScheduler()
        {
            // Copied to a local because a background thread can set _connection to null between
            // the checks and the sends.
            var conn = _connection;
            if (!AppSettings.Instance.YRSchedulerEnabled || conn == null || !conn.IsConnected) return;

            var now = DateTime.Now;
            string minute = now.ToString("yyyyMMddHHmm");
            // A null YRScheduledTimes makes the ?. result null, which != true treats as no match.
            // If 09:20 is listed, the first tick in 09:20 sends and stores the minute key, and the
            // later ticks in that minute return on the key check.
            if (minute == _lastYRMinute || AppSettings.Instance.YRScheduledTimes?.Contains(now.ToString("HH:mm")) != true) return;

            _lastYRMinute = minute;
            AddLog($"YR zamanlayıcı ({now:HH:mm}): veri tamamlama istekleri gönderiliyor.");
            conn.SendDataCompletionBistRequest();
            conn.SendDataCompletionViopRequest();
        }

        /// <summary>
        /// _retryFrom is null while connected, while a round runs and after a user disconnect, so
        /// retries only follow a drop or a failed round. With a 5-second interval and a drop at
        /// 10:00:00, the first tick at or after 10:00:05 starts a round. That round clears
        /// _retryFrom, and if it fails it sets _retryFrom again to its own end time, so the next
        /// try waits another 5 seconds from there.
        /// </summary>
        private void RetryConnectIfDue()
        {
            DateTime? from;
            lock (_connectLock) from = _retryFrom;
            if (!from.HasValue || !AppSettings.Instance.ReconnectBool) return;
            if (DateTime.Now - from.Value < TimeSpan.FromSeconds(AppSettings.Instance.ReconnectIntervalSeconds)) return;

            AddLog("Stream Server'a yeniden bağlanılıyor...");
            ConnectToStreamServer();
        }

        /// <summary>
        /// Reads the static statistics counters and the shared symbol store once per tick and
        /// rebuilds the whole label text.
        /// </summary>
        private void RefreshStatistics()
        {
            var conn = _connection;
            // The uptime format prints days, then hours, minutes and seconds, e.g. 1.02:03:04 for
            // one day, two hours, three minutes and four seconds.
            lblStats.Text = string.Join(Environment.NewLine, new[]
            {
                conn != null && conn.IsConnected ? $"Bağlantı: Bağlı ({conn.EndpointString})" : "Bağlantı: Bağlı değil",
                $"Çalışma süresi: {IBOFStatistics.GetUptime():d\\.hh\\:mm\\:ss}",
                $"Paketler: toplam {IBOFStatistics.TotalPacketsReceived}, YU {IBOFStatistics.YuPacketCount}, YR {IBOFStatistics.YrPacketCount}, DEF {IBOFStatistics.DefPacketCount}, DR {IBOFStatistics.DrPacketCount}",
                $"Stream Server: alınan {IBOFStatistics.StreamServerBytesReceived} byte, gönderilen {IBOFStatistics.StreamServerBytesSent} byte",
                $"İstemciler: {IBOFStatistics.CurrentClientCount}, gönderilen veri {IBOFStatistics.ClientDataBytesSent} byte",
                $"Sembol sayısı: {DataProcessor._symbols.Count}",
                $"Sunucu zamanı: {(_lastServerTime == DateTime.MinValue ? "-" : _lastServerTime.ToString("yyyy-MM-dd HH:mm:ss"))}"
            });

            // Gönderim kuyruktan sonra yazıldığı için günlük toplamlar burada da tazelenir
            foreach (ListViewItem item in lvClients.Items)
                item.SubItems[3].Text = ((ClientHandler)item.Tag).DailyBytesSent.ToString();
        }

        /// <summary>
        /// Only a port change needs action here: the old manager is stopped, and a new one is
        /// started and wired on the new port. Other settings are read from AppSettings.Instance
        /// when next used, e.g. the endpoint list at the next connect round.
        /// </summary>
        private void OnSettingsSaved()
        {
            if (AppSettings.Instance.ClientPort == _clientPort) return;
            AddLog($"Client portu değişti: {_clientPort} -> {AppSettings.Instance.ClientPort}");
            _clientManager.Stop();
            StartClientManager(AppSettings.Instance.ClientPort);
        }

        /// <summary>
        /// Returns without effect when a round is running or a session is already kept.
        /// </summary>
        private void MnuConnect_Click(object sender, EventArgs e)
        {
            ConnectToStreamServer();
        }

        private void MnuDisconnect_Click(object sender, EventArgs e)
        {
            DisconnectFromStreamServer();
            AddLog("Stream Server bağlantısı kullanıcı tarafından kesildi.");
        }

        /// <summary>
        /// The dialog is modal and is disposed when it closes; OnSettingsSaved runs while the
        /// dialog is still open.
        /// </summary>
        private void MnuSettings_Click(object sender, EventArgs e)
        {
            using (var form = new SettingsForm())
            {
                form.SettingsSaved += OnSettingsSaved;
                form.ShowDialog(this);
            }
        }

        private void MnuWatchList_Click(object sender, EventArgs e)
        {
            WatchListForm.ShowWatchlistForm();
        }

        private void MnuVersionHistory_Click(object sender, EventArgs e)
        {
            using (var form = new VersionHistoryForm())
            {
                form.ShowDialog(this);
            }
        }

        /// <summary>
        /// The tests expect this to send a push and a mail with the day's log file attached.
        /// </summary>
        private void MnuTestAlert_Click(object sender, EventArgs e)
        {
            AddLog("Test bildirimi gönderiliyor.");
            AlertService.SendTestAlert();
        }

        /// <summary>
        /// The timer is stopped first so no retry can start a new round during shutdown. The
        /// disconnect then makes any round still running discard its result before the client
        /// manager, the processor and the trace loggers are shut down. The tests show that stopping
        /// the processor writes the symbol store file.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            base.OnFormClosing(e);
            timerRefresh.Stop();
            DisconnectFromStreamServer();
            _clientManager?.Stop();
            _dataProcessor.Stop();
            SymbolTraceLogger.DisposeAll();
        }

        /// <summary>
        /// components holds the refresh timer, so disposing it also disposes the timer.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Controls are added fill first and menu last. Docking works from the last added control
        /// back, so from the top the layout is menu, statistics label, client list, and the log
        /// filling the rest. The timer ticks every 1000 ms.
        /// </summary>
        private void InitializeComponent()
        {
            components = new Container();
            menuStrip = new MenuStrip();
            mnuConnection = new ToolStripMenuItem();
            mnuConnect = new ToolStripMenuItem();
            mnuDisconnect = new ToolStripMenuItem();
            mnuTools = new ToolStripMenuItem();
            mnuSettings = new ToolStripMenuItem();
            mnuWatchList = new ToolStripMenuItem();
            mnuVersionHistory = new ToolStripMenuItem();
            mnuTestAlert = new ToolStripMenuItem();
            lblStats = new Label();
            lvClients = new ListView();
            colClientId = new ColumnHeader();
            colEndPoint = new ColumnHeader();
            colConnectTime = new ColumnHeader();
            colBytesToday = new ColumnHeader();
            lstLog = new ListBox();
            timerRefresh = new System.Windows.Forms.Timer(components);
            menuStrip.SuspendLayout();
            SuspendLayout();
            // 
            // menuStrip
            // 
            menuStrip.Items.AddRange(new ToolStripItem[] { mnuConnection, mnuTools });
            menuStrip.Location = new Point(0, 0);
            menuStrip.Name = "menuStrip";
            menuStrip.Size = new Size(900, 24);
            menuStrip.TabIndex = 0;
            // 
            // mnuConnection
            // 
            mnuConnection.DropDownItems.AddRange(new ToolStripItem[] { mnuConnect, mnuDisconnect });
            mnuConnection.Name = "mnuConnection";
            mnuConnection.Text = "Bağlantı";
            // 
            // mnuConnect
            // 
            mnuConnect.Name = "mnuConnect";
            mnuConnect.Text = "Bağlan";
            mnuConnect.Click += MnuConnect_Click;
            // 
            // mnuDisconnect
            // 
            mnuDisconnect.Name = "mnuDisconnect";
            mnuDisconnect.Text = "Bağlantıyı Kes";
            mnuDisconnect.Click += MnuDisconnect_Click;
            // 
            // mnuTools
            // 
            mnuTools.DropDownItems.AddRange(new ToolStripItem[] { mnuSettings, mnuWatchList, mnuVersionHistory, mnuTestAlert });
            mnuTools.Name = "mnuTools";
            mnuTools.Text = "Araçlar";
            // 
            // mnuSettings
            // 
            mnuSettings.Name = "mnuSettings";
            mnuSettings.Text = "Ayarlar...";
            mnuSettings.Click += MnuSettings_Click;
            // 
            // mnuWatchList
            // 
            mnuWatchList.Name = "mnuWatchList";
            mnuWatchList.Text = "İzleme Listesi";
            mnuWatchList.Click += MnuWatchList_Click;
            // 
            // mnuVersionHistory
            // 
            mnuVersionHistory.Name = "mnuVersionHistory";
            mnuVersionHistory.Text = "Versiyon Geçmişi";
            mnuVersionHistory.Click += MnuVersionHistory_Click;
            // 
            // mnuTestAlert
            // 
            mnuTestAlert.Name = "mnuTestAlert";
            mnuTestAlert.Text = "Test Bildirimi Gönder";
            mnuTestAlert.Click += MnuTestAlert_Click;
            // 
            // lblStats
            // 
            lblStats.Dock = DockStyle.Top;
            lblStats.Name = "lblStats";
            lblStats.Padding = new Padding(6);
            lblStats.Size = new Size(900, 120);
            lblStats.TabIndex = 1;
            lblStats.Text = "Bağlantı: Bağlı değil";
            // 
            // lvClients
            // 
            lvClients.Columns.AddRange(new ColumnHeader[] { colClientId, colEndPoint, colConnectTime, colBytesToday });
            lvClients.Dock = DockStyle.Top;
            lvClients.FullRowSelect = true;
            lvClients.Name = "lvClients";
            lvClients.Size = new Size(900, 150);
            lvClients.TabIndex = 2;
            lvClients.View = View.Details;
            // 
            // colClientId
            // 
            colClientId.Text = "Client ID";
            colClientId.Width = 280;
            // 
            // colEndPoint
            // 
            colEndPoint.Text = "Uç Nokta";
            colEndPoint.Width = 180;
            // 
            // colConnectTime
            // 
            colConnectTime.Text = "Bağlantı Zamanı";
            colConnectTime.Width = 160;
            // 
            // colBytesToday
            // 
            colBytesToday.Text = "Bugün Gönderilen (byte)";
            colBytesToday.Width = 180;
            // 
            // lstLog
            // 
            lstLog.Dock = DockStyle.Fill;
            lstLog.HorizontalScrollbar = true;
            lstLog.IntegralHeight = false;
            lstLog.Name = "lstLog";
            lstLog.TabIndex = 3;
            // 
            // timerRefresh
            // 
            timerRefresh.Interval = 1000;
            timerRefresh.Tick += TimerRefresh_Tick;
            // 
            // MainForm
            // 
            AutoScaleDimensions = new SizeF(7F, 15F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(900, 600);
            Controls.Add(lstLog);
            Controls.Add(lvClients);
            Controls.Add(lblStats);
            Controls.Add(menuStrip);
            MainMenuStrip = menuStrip;
            Name = "MainForm";
            Text = "BriviTro [Server]";
            menuStrip.ResumeLayout(false);
            menuStrip.PerformLayout();
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
