/*
 * Drives AlertService and the main window against local SMTP and push services started for each
 * test, then checks what they received. Each accepted push is a line in pushes.jsonl, and each
 * delivered mail is a file under maildir/new, in a temporary folder unique to the test. Route
 * points AppSettings at those services before each scenario. The scenarios cover one failure alert
 * per outage despite repeated failed rounds followed by a recovery alert, a rejected push not
 * counting as a sent failure, and the test alert menu. xUnit builds a new instance for each test,
 * so the constructor and Dispose run around every test.
 */
using System.Net;
using System.Text.RegularExpressions;

namespace BriviTro.Tests
{
    /// <summary>Alerts through the SMTP and push stand-ins.</summary>
    public sealed class AlertTests : IDisposable
    {
        /// <summary>
        /// A fresh GUID in N format gives each instance its own folder, so files from one test
        /// never count in another.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "brivitro-alerts-" + Guid.NewGuid().ToString("N"));
        private readonly StandIn _smtp;
        private readonly StandIn _push;

        public AlertTests()
        {
            ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, chain, errors) => true;
            _smtp = new StandIn("smtp_server.py", Ui.FreePort(),
                $"--user system@alerts.example --password \"{CredentialHelper.GetEmailPassword()}\" --maildir \"{_dir}/maildir\" --cert-dir \"{_dir}/cert\"");
            _push = Push(CredentialHelper.GetPushAuthToken(), "pushes.jsonl");
        }

        private StandIn Push(string token, string file) =>
            new StandIn("push_api.py", Ui.FreePort(), $"--token \"{token}\" --out \"{Path.Combine(_dir, file)}\"");

        /// <summary>
        /// Empty when nothing has been received yet, so counts start at zero.
        /// </summary>
        private string[] Pushes => File.Exists(Path.Combine(_dir, "pushes.jsonl")) ? File.ReadAllLines(Path.Combine(_dir, "pushes.jsonl")) : new string[0];

        private string[] Mails => Directory.Exists(Path.Combine(_dir, "maildir", "new")) ? Directory.GetFiles(Path.Combine(_dir, "maildir", "new")) : new string[0];

        /// <summary>
        /// Push is always enabled and only email varies. Passing a different StandIn, as the
        /// rejection test does, sends pushes to it instead.
        /// </summary>
        private void Route(StandIn push, bool email)
        {
            AppSettings.Instance.EnableEmailAlert = email;
            AppSettings.Instance.EnablePushAlert = true;
            AppSettings.Instance.SmtpHost = "127.0.0.1";
            AppSettings.Instance.SmtpPort = _smtp.Port;
            AppSettings.Instance.PushApiUrl = $"http://127.0.0.1:{push.Port}/fcmpushs/";
        }

        [Fact]
        public void EveryEndpointDead_AlertsOnce_AndRecoveryFollowsWhenFeedReturns()
        {
            // Until a feed listens on this port, every connect round fails. With a one-second
            // reconnect interval the rounds repeat, and at least three failure logs with still
            // only one push and one mail show that the failure alert is not repeated.
            int port = Ui.FreePort();
            Ui.ResetSettings(port);
            Route(_push, email: true);
            AppSettings.Instance.ReconnectBool = true;
            AppSettings.Instance.ReconnectIntervalSeconds = 1;
            using var window = new MainWindow();

            Assert.True(Ui.WaitUntil(() => Pushes.Length == 1 && Mails.Length == 1, 30000), window.Log);
            Assert.Contains("HATA: Tüm sunuculara bağlanılamadı (1 sunucu)", Pushes[0]);
            Assert.True(Ui.WaitUntil(() => Regex.Matches(window.Log, "Hiçbir Stream Server'a bağlanılamadı").Count >= 3));
            Assert.Single(Pushes);
            Assert.Single(Mails);

            // Once the feed is up, the next round connects, and the recovery alert becomes the
            // second push and the second mail.
            using var feed = StandIn.Feed(port);
            Assert.True(Ui.WaitUntil(() => Pushes.Length == 2 && Mails.Length == 2, 30000), window.Log);
            Assert.Contains($"OK: Bağlantı düzeldi - 127.0.0.1:{port}", Pushes[1]);
        }

        [Fact]
        public void RejectedPush_LeavesFailureUnmarked_AndRecoveryNeedsASentFailure()
        {
            Ui.ResetSettings();
            var servers = new List<StreamServerEndpoint> { new StreamServerEndpoint("127.0.0.1", 1) };
            using var rejecting = Push("Bearer wrong", "rejected.jsonl");
            Route(_push, email: false);
            // A recovery with no failure before it; the final count of two pushes shows that this
            // call sent nothing.
            AlertService.SendConnectionRecoveryAlert("127.0.0.1:1");
            Ui.Pump(1000);

            // This failure reaches a push service with the wrong token, which answers 401, so the
            // failure is not marked as sent.
            Route(rejecting, email: false);
            AlertService.SendConnectionFailureAlert("hata", servers);
            Assert.True(Ui.WaitUntil(() => rejecting.Output.Contains("\" 401 ")), rejecting.Output);
            Ui.Pump(500);

            Route(_push, email: false);
            AlertService.SendConnectionFailureAlert("hata", servers);
            Assert.True(Ui.WaitUntil(() => Pushes.Length == 1));
            // A second failure while one is already marked as sent adds no push; the recovery that
            // follows is sent because the accepted failure came first.
            AlertService.SendConnectionFailureAlert("hata", servers);
            Ui.Pump(1500);
            AlertService.SendConnectionRecoveryAlert("127.0.0.1:1");
            Assert.True(Ui.WaitUntil(() => Pushes.Length == 2));
            Ui.Pump(500);

            Assert.Equal(2, Pushes.Length);
            Assert.Contains("HATA", Pushes[0]);
            Assert.Contains("OK: Bağlantı düzeldi - 127.0.0.1:1", Pushes[1]);
        }

        [Fact]
        public void TestAlertMenu_SendsMailWithTodaysLog_AndPush()
        {
            using var feed = StandIn.Feed(Ui.FreePort());
            Ui.ResetSettings(feed.Port);
            Route(_push, email: true);
            using var window = new MainWindow();

            window.Click("mnuTestAlert");
            Assert.True(Ui.WaitUntil(() => Mails.Length == 1 && Pushes.Length == 1, 30000), window.Log);
            var mail = File.ReadAllText(Mails[0]);
            // The attachment name is today's date as yyyyMMdd followed by _IBOF.log.
            Assert.Contains($"attachment; filename={DateTime.Now:yyyyMMdd}_IBOF.log", mail, StringComparison.OrdinalIgnoreCase);
            Assert.Contains("Bu bir test bildirimidir.", Pushes[0]);
        }

        public void Dispose()
        {
            _smtp.Dispose();
            _push.Dispose();
            // Errors while deleting the folder are ignored.
            try { Directory.Delete(_dir, true); } catch { }
        }
    }
}
