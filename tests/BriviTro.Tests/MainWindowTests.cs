/*
 * Drives the real MainForm through MainWindow against a python feed process on a free local port.
 * Tests point freshly loaded default settings at the feed ports with Ui.ResetSettings, open the
 * window, and poll its status label, client list or log with Ui.WaitUntil. Ui.WaitUntil pumps
 * window messages, so timers and cross-thread updates run. Lines typed with feed.Type arrive as
 * feed data, and a Client on the client port collects the frames the program forwards.
 */
namespace BriviTro.Tests
{
    /// <summary>The jobs the main window joins, run against the Stream Server stand-in.</summary>
    public class MainWindowTests
    {
        /// <summary>
        /// The file is deleted first, so only the save made when the window closes can put PIPE
        /// into it.
        /// </summary>
        private static readonly string SymbolsFile = Path.Combine(AppContext.BaseDirectory, "_Symbols.json");

        [Fact]
        public void TypedUpdate_ReachesClientAsOptimusFrames_IsTraced_AndSavedOnClose()
        {
            File.Delete(SymbolsFile);
            using var feed = StandIn.Feed(Ui.FreePort());
            Ui.ResetSettings(feed.Port);
            // Tracing PIPE writes its incoming and outgoing lines to symbol_logs/PIPE.log, which
            // is read after the window closes.
            SymbolTraceLogger.EnableLogging("PIPE");
            using (var window = new MainWindow())
            {
                Assert.Equal("BriviTro [Server]", window.Form.Text);
                // Being connected is not enough: the SYMBOLDEF answer must also have filled
                // DataProcessor._symbols with GARAN.
                Assert.True(Ui.WaitUntil(() => window.ConnectedTo(feed.Port) && DataProcessor._symbols.ContainsKey("GARAN")), window.Log);
                Assert.Contains("request: SYMBOLDEF", feed.Output);

                using var client = new Client(AppSettings.Instance.ClientPort);
                Assert.True(Ui.WaitUntil(() => window.Clients.Items.Count == 1));
                // Fields 3, 6 and 9 of this update come back in the client frame after tags 15, 13
                // and 14, followed by tags 17, 23 and 24 set to 0.
                feed.Type("YU;1=PIPE;2=IMKBH;3=12.5;6=12.4;9=12.6");

                Assert.True(Ui.WaitUntil(() => client.Text.Contains("\u0002UPDPIPE;1312.4;1412.6;1512.5;170;230;240;\u0003")), client.Text);
                Assert.True(Ui.WaitUntil(() => client.Text.Contains("\u0002TIM") && client.Text.Contains(";1;\u0003")), client.Text);
                // Besides the update, the client gets a TIM frame and a DAT frame whose date has
                // two digits, two digits and four digits, each frame ending in ;1;.
                Assert.Matches(@"\u0002DAT\d\d/\d\d/\d{4};1;\u0003", client.Text);
            }

            SymbolTraceLogger.DisableLogging("PIPE");
            var trace = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "symbol_logs", "PIPE.log"));
            Assert.Contains("IN  [", trace);
            Assert.Contains("YU;1=PIPE;2=IMKBH;3=12.5", trace);
            Assert.Contains("OUT [", trace);
            // Closing the window saved the symbol table, now holding PIPE, to SymbolsFile.
            Assert.Contains("\"PIPE\"", File.ReadAllText(SymbolsFile));
        }

        [Fact]
        public void ConnectRound_KeepsFirstEndpointThatLogsIn()
        {
            using var feed = StandIn.Feed(Ui.FreePort());
            // The first endpoint is a free port that nothing listens on, so the window must move
            // on to the second, the feed.
            Ui.ResetSettings(Ui.FreePort(), feed.Port);
            using var window = new MainWindow();

            Assert.True(Ui.WaitUntil(() => window.ConnectedTo(feed.Port)), window.Log);
        }

        [Fact]
        public void LostSession_IsRetried_UntilUserDisconnects()
        {
            int port = Ui.FreePort();
            // This is not a using declaration because the feed is killed in the middle of the
            // test.
            var feed = StandIn.Feed(port);
            Ui.ResetSettings(port);
            AppSettings.Instance.ReconnectBool = true;
            AppSettings.Instance.ReconnectIntervalSeconds = 1;
            using var window = new MainWindow();
            Assert.True(Ui.WaitUntil(() => window.ConnectedTo(port)), window.Log);

            feed.Dispose();
            Assert.True(Ui.WaitUntil(() => window.Stats.StartsWith("Bağlantı: Bağlı değil")));
            // With a 1 second retry interval, retries fail for 2.5 seconds while nothing listens,
            // and a later retry must still succeed.
            Ui.Pump(2500);
            using (StandIn.Feed(port))
            {
                Assert.True(Ui.WaitUntil(() => window.ConnectedTo(port)), window.Log);

                // A user disconnect stops the retries: three seconds of pumping leave the window
                // unconnected while the feed is up, and only mnuConnect brings it back.
                window.Click("mnuDisconnect");
                Assert.True(Ui.WaitUntil(() => window.Stats.StartsWith("Bağlantı: Bağlı değil")));
                Ui.Pump(3000);
                Assert.False(window.ConnectedTo(port));

                window.Click("mnuConnect");
                Assert.True(Ui.WaitUntil(() => window.ConnectedTo(port)), window.Log);
            }
        }

        [Fact]
        public void Session_ReconnectedFromItsDisconnectEvent_OutlivesTheOldReceiveThread()
        {
            using var feed = StandIn.Feed(Ui.FreePort());
            var conn = new StreamServerConnection("127.0.0.1", feed.Port, "testuser", "password");
            var received = new StringBuilder();
            int testThread = Thread.CurrentThread.ManagedThreadId;
            // Only the first drop reconnects, from inside the ConnectionStatusChanged handler, so
            // the final Disconnect stays down.
            bool reconnect = true;
            // A slow log subscriber holds the old receive thread until the new session is up.
            conn.LogMessage += m => { if (Thread.CurrentThread.ManagedThreadId != testThread) Thread.Sleep(500); };
            conn.DataReceived += d => { lock (received) received.Append(d); };
            conn.ConnectionStatusChanged += (up, m) => { if (!up && reconnect) { reconnect = false; conn.Connect(); } };
            conn.Connect();
            Assert.True(conn.IsConnected);
            Ui.Pump(300);

            conn.Disconnect(); // as the health check does on a silent link
            // After 1.5 seconds the session opened by the handler must still be up while the old
            // receive thread finishes its delayed log calls, and data typed now must arrive
            // through it.
            Ui.Pump(1500);
            Assert.True(conn.IsConnected);
            feed.Type("YU;1=AGAIN;2=IMKBH;3=1");
            Assert.True(Ui.WaitUntil(() => { lock (received) return received.ToString().Contains("AGAIN"); }));
            conn.Disconnect();
        }

        [Fact]
        public void ClientList_AndStatistics_FollowClientsAndPackets()
        {
            using var feed = StandIn.Feed(Ui.FreePort());
            Ui.ResetSettings(feed.Port);
            using var window = new MainWindow();
            Assert.True(Ui.WaitUntil(() => window.ConnectedTo(feed.Port)), window.Log);

            using (var client = new Client(AppSettings.Instance.ClientPort))
            {
                Assert.True(Ui.WaitUntil(() => window.Clients.Items.Count == 1));
                // Column 1 shows the client's local end point. Column 3 counts the bytes sent to
                // the client, compared with the UTF-8 byte count of everything it received.
                Assert.Equal(client.LocalEndPoint, window.Clients.Items[0].SubItems[1].Text);

                feed.Type("YU;1=LIST;2=IMKBH;3=5|");
                Assert.True(Ui.WaitUntil(() => client.Text.Contains("UPDLIST;")));
                Assert.True(Ui.WaitUntil(() => window.Clients.Items[0].SubItems[3].Text == Encoding.UTF8.GetByteCount(client.Text).ToString()), client.Text);
                // The statistics count one YU packet and one client, and the symbol count matches
                // DataProcessor._symbols.
                Assert.True(Ui.WaitUntil(() => window.Stats.Contains("YU 1,") && window.Stats.Contains("İstemciler: 1,")), window.Stats);
                Assert.Contains($"Sembol sayısı: {DataProcessor._symbols.Count}", window.Stats);
            }

            // Closing the client removes its row, and the label goes on to show a server time
            // starting with 20.
            Assert.True(Ui.WaitUntil(() => window.Clients.Items.Count == 0));
            Assert.True(Ui.WaitUntil(() => window.Stats.Contains("Sunucu zamanı: 20")), window.Stats);
        }

        [Fact]
        public void SavedClientPort_RestartsClientListenerOnIt()
        {
            using var feed = StandIn.Feed(Ui.FreePort());
            Ui.ResetSettings(feed.Port);
            int newPort = Ui.FreePort();
            using var window = new MainWindow();

            // The watcher sets numClientPort and clicks btnSave, closing the one message box that
            // saving shows.
            using (var watcher = Ui.Watch<SettingsForm>(dialog =>
            {
                Ui.Find<NumericUpDown>(dialog, "numClientPort").Value = newPort;
                Ui.Find<Button>(dialog, "btnSave").PerformClick();
            }))
            {
                window.Click("mnuSettings");
                Assert.Equal(1, watcher.MessageBoxes);
            }

            // The saved port takes effect at once: a client connecting to it appears in the list
            // without the window being reopened.
            Assert.Equal(newPort, AppSettings.Instance.ClientPort);
            using var client = new Client(newPort);
            Assert.True(Ui.WaitUntil(() => window.Clients.Items.Count == 1));
        }

        [Fact]
        public void YRScheduler_SendsBothDataCompletionRequestsAtScheduledMinute()
        {
            using var feed = StandIn.Feed(Ui.FreePort());
            Ui.ResetSettings(feed.Port);
            AppSettings.Instance.YRSchedulerEnabled = true;
            // Both the current minute and the next are scheduled, so one of them is due while the
            // test waits.
            AppSettings.Instance.YRScheduledTimes = new List<string> { DateTime.Now.ToString("HH:mm"), DateTime.Now.AddMinutes(1).ToString("HH:mm") };
            using var window = new MainWindow();

            // One pair goes out at login, the second comes from the scheduler.
            Assert.True(Ui.WaitUntil(() => feed.Count("request: IMKBY") == 2 && feed.Count("request: VIOPY") == 2), feed.Output);
            // Another 2.5 seconds must bring no third IMKBY request.
            Ui.Pump(2500);
            Assert.Equal(2, feed.Count("request: IMKBY"));
        }

        [Fact]
        public void Menu_OpensWatchListAndVersionHistory()
        {
            Ui.ResetSettings(Ui.FreePort());
            using var window = new MainWindow();
            TreeView tree = null;
            string header = null;
            bool closeInside = false;

            using (Ui.Watch<VersionHistoryForm>(dialog =>
            {
                // The search looks one level below the dialog's direct children, where Single
                // needs exactly one tree view and one button.
                tree = dialog.Controls.Cast<Control>().SelectMany(c => c.Controls.OfType<TreeView>()).Single();
                header = string.Join("|", dialog.Controls.Cast<Control>().SelectMany(c => c.Controls.OfType<Label>()).Select(l => l.Text));
                var close = dialog.Controls.Cast<Control>().SelectMany(c => c.Controls.OfType<Button>()).Single();
                closeInside = close.Parent.ClientRectangle.Contains(close.Bounds);
                dialog.Close();
            }))
            {
                window.Click("mnuVersionHistory");
            }

            // The header label, the first tree node's text, its expanded state and its child nodes
            // must all follow MainForm's assembly version.
            var version = typeof(MainForm).Assembly.GetName().Version.ToString();
            Assert.Contains($"Mevcut Versiyon: {version}", header);
            Assert.StartsWith($"v{version} - ", tree.Nodes[0].Text);
            Assert.True(tree.Nodes[0].IsExpanded);
            Assert.NotEmpty(tree.Nodes[0].Nodes);
            Assert.True(closeInside);

            // WatchListForm.reference holds the form the menu opened, so it can be checked and
            // closed here.
            window.Click("mnuWatchList");
            Assert.True(WatchListForm.reference.Visible);
            WatchListForm.reference.Close();
        }
    }
}
