/*
 * Checks how AppSettings.Load handles a missing, partly invalid and unparsable IBOF_Settings.json
 * in the working directory. It also checks the CredentialHelper round trip, which gives an empty
 * string on bad input, and the day codes that _HolidayStatusWeekDays returns.
 */
namespace BriviTro.Tests
{
    /// <summary>Settings loading, the log file and the public helpers.</summary>
    public class HelperTests
    {
        [Fact]
        public void SettingsLoad_WritesDefaultsOnFirstRun_RepairsBadValues_AndLogsUnreadableFile()
        {
            // With the file deleted, the second Load must write a new one holding the defaults,
            // ClientPort 811 among them.
            File.WriteAllText("IBOF_Settings.json", "{}");
            AppSettings.Load();
            File.Delete("IBOF_Settings.json");
            AppSettings.Load();
            Assert.Contains("\"ClientPort\": 811", File.ReadAllText("IBOF_Settings.json"));

            // The lowercase key and the trailing comma are still read, so ClientPort becomes 900.
            // The zero chunk size, the negative interval and the empty schedule fall back to 50,
            // 1000 and the two default times.
            File.WriteAllText("IBOF_Settings.json", "{\"clientport\": 900, \"RefreshChunkSize\": 0, \"BroadcastIntervalMs\": -5, \"YRScheduledTimes\": [],}");
            AppSettings.Load();
            var s = AppSettings.Instance;
            Assert.Equal((900, 50, 1000), (s.ClientPort, s.RefreshChunkSize, s.BroadcastIntervalMs));
            Assert.Equal(new[] { "05:00", "09:20" }, s.YRScheduledTimes);

            // Mono may hold today's log open after an e-mail attachment until the next collection.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            // An unparsable file leaves the previous Instance in place and writes an exception
            // entry to the Logs file named after today's local date.
            File.WriteAllText("IBOF_Settings.json", "{ broken");
            AppSettings.Load();
            Assert.Same(s, AppSettings.Instance);
            var log = File.ReadAllText(Path.Combine("Logs", $"{DateTime.Now:yyyyMMdd}_IBOF.log"));
            Assert.Contains("[EXCEPTION] - Konteks: Ayarlar yüklenirken hata oluştu.", log);
        }

        [Fact]
        public void CredentialHelper_RoundTrips_AndBadInputGivesEmpty()
        {
            var secret = CredentialHelper.Encrypt("gizli şifre");
            Assert.NotEqual("gizli şifre", secret);
            Assert.Equal("gizli şifre", CredentialHelper.Decrypt(secret));
            // Text that is not base64, or base64 of 48 zero bytes, gives an empty string instead
            // of an exception.
            Assert.Equal("", CredentialHelper.Decrypt("not base64!"));
            Assert.Equal("", CredentialHelper.Decrypt(Convert.ToBase64String(new byte[48])));
        }

        [Fact]
        public void HolidayStatus_TellsTradingHalfAndFullDays()
        {
            // 0 is a trading day, 1 a half day and 2 a full closure. The first date is a Monday,
            // the second a Saturday, the third a public holiday and the fourth the half-day eve
            // before it.
            Assert.Equal(0, new DateTime(2026, 12, 14)._HolidayStatusWeekDays());
            Assert.Equal(2, new DateTime(2026, 12, 12)._HolidayStatusWeekDays());
            Assert.Equal(2, new DateTime(2026, 10, 29)._HolidayStatusWeekDays());
            Assert.Equal(1, new DateTime(2026, 10, 28)._HolidayStatusWeekDays());
            // Ramazan of 1444 has 29 days, so its eve is the 29th.
            Assert.Equal(1, new DateTime(2023, 4, 20)._HolidayStatusWeekDays());
        }
    }
}
