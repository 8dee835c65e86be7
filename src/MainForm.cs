using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace BriviTro
{
    /// <summary>
    /// BriviTro [Server] ana penceresi: DataProcessor ve ClientManager'ı kurup birbirine bağlar,
    /// Stream Server'a bağlanır, tüm log mesajlarını listeler ve diğer pencereleri menüden açar.
    /// </summary>
    public class MainForm : Form
    {
        private const int MaxLogLines = 1000;

        private readonly DataProcessor _dataProcessor;
        private ClientManager _clientManager;
        private StreamServerConnection _connection;
        private readonly object _connectLock = new object();
        private bool _connectRunning;

        private MenuStrip menuStrip;
        private ToolStripMenuItem mnuFile;
        private ToolStripMenuItem mnuSettings;
        private ToolStripMenuItem mnuWatchList;
        private ToolStripMenuItem mnuVersionHistory;
        private ListBox lstLog;
        private IContainer components = null;

        public MainForm()
        {
            InitializeComponent();

            _dataProcessor = new DataProcessor();
            _dataProcessor.LogMessage += AddLog;
            _dataProcessor.DataReadyForDispatch += data => _clientManager?.DistributeData(data);
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            StartClientManager(AppSettings.Instance.ClientPort);
            _dataProcessor.Start();
            ConnectToStreamServer();
        }

        private void StartClientManager(int port)
        {
            _clientManager = new ClientManager(port);
            _clientManager.LogMessage += AddLog;
            _clientManager.Start();
        }

        /// <summary>
        /// Uç noktaları öncelik sırasıyla arka planda dener; oturum açan ilk bağlantı tutulur.
        /// </summary>
        private void ConnectToStreamServer()
        {
            lock (_connectLock)
            {
                if (_connectRunning || _connection != null) return;
                _connectRunning = true;
            }

            Task.Run(() =>
            {
                StreamServerConnection kept = null;
                foreach (var ep in GetEndpoints())
                {
                    var conn = new StreamServerConnection(ep.Host, ep.Port, AppSettings.Instance.Username, AppSettings.Instance.Password);
                    conn.LogMessage += AddLog;
                    conn.DataReceived += _dataProcessor.AppendData;
                    conn.Connect();
                    if (conn.IsConnected)
                    {
                        kept = conn;
                        break;
                    }
                }

                lock (_connectLock)
                {
                    _connection = kept;
                    _connectRunning = false;
                }
                AddLog(kept != null ? $"Stream Server oturumu açıldı: {kept.EndpointString}" : "Hiçbir Stream Server'a bağlanılamadı.");
            });
        }

        private static List<StreamServerEndpoint> GetEndpoints()
        {
            var list = AppSettings.Instance.StreamServerEndpoints;
            if (list != null && list.Count > 0) return new List<StreamServerEndpoint>(list);
            return new List<StreamServerEndpoint> { new StreamServerEndpoint(AppSettings.Instance.StreamServerIP, AppSettings.Instance.StreamServerPort) };
        }

        private void AddLog(string message)
        {
            if (IsDisposed || Disposing || !IsHandleCreated) return;
            if (InvokeRequired)
            {
                BeginInvoke(new Action<string>(AddLog), message);
                return;
            }

            lstLog.Items.Add($"{DateTime.Now:HH:mm:ss} {message}");
            if (lstLog.Items.Count > MaxLogLines) lstLog.Items.RemoveAt(0);
            lstLog.TopIndex = lstLog.Items.Count - 1;
        }

        private void MnuSettings_Click(object sender, EventArgs e)
        {
            using (var form = new SettingsForm())
            {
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

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            base.OnFormClosing(e);
            StreamServerConnection conn;
            lock (_connectLock)
            {
                conn = _connection;
                _connection = null;
            }
            conn?.Disconnect();
            _clientManager?.Stop();
            _dataProcessor.Stop();
            SymbolTraceLogger.DisposeAll();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new Container();
            menuStrip = new MenuStrip();
            mnuFile = new ToolStripMenuItem();
            mnuSettings = new ToolStripMenuItem();
            mnuWatchList = new ToolStripMenuItem();
            mnuVersionHistory = new ToolStripMenuItem();
            lstLog = new ListBox();
            menuStrip.SuspendLayout();
            SuspendLayout();
            // 
            // menuStrip
            // 
            menuStrip.Items.AddRange(new ToolStripItem[] { mnuFile });
            menuStrip.Location = new Point(0, 0);
            menuStrip.Name = "menuStrip";
            menuStrip.Size = new Size(900, 24);
            menuStrip.TabIndex = 0;
            // 
            // mnuFile
            // 
            mnuFile.DropDownItems.AddRange(new ToolStripItem[] { mnuSettings, mnuWatchList, mnuVersionHistory });
            mnuFile.Name = "mnuFile";
            mnuFile.Text = "Menü";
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
            // lstLog
            // 
            lstLog.Dock = DockStyle.Fill;
            lstLog.HorizontalScrollbar = true;
            lstLog.IntegralHeight = false;
            lstLog.Name = "lstLog";
            lstLog.TabIndex = 1;
            // 
            // MainForm
            // 
            AutoScaleDimensions = new SizeF(7F, 15F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(900, 600);
            Controls.Add(lstLog);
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
