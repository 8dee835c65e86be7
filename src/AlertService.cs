/*
 * Sends connection-failure, recovery and test alerts by SMTP email and by an HTTP push API, each
 * on a background task so callers never block. Failure alerts are limited to one per day by
 * _lastFailureAlertDate and _failureAlertSentToday, which are read and written only under
 * _alertLock. A recovery alert goes out only while that flag is set, and it clears the flag, so a
 * later failure on the same day can alert again. Failure and test emails carry today's log file,
 * zipped when it is over 1 MB. Which channels run is read from AppSettings.Instance on every call,
 * and credentials come from CredentialHelper on every send.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Mail;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace BriviTro
{
    public static class AlertService
    {
        // SMTP configuration for Exchange Online (Office 365)
        private const string SmtpUsername = "system@alerts.example";
        /// <summary>
        /// Sender and single recipient of every alert mail; the SMTP login is SmtpUsername, which
        /// is a different address from this sender.
        /// </summary>
        private const string EmailFrom = "sender@alerts.example";
        private const string EmailTo = "monitor@alerts.example";

        // Push API configuration
        private const string PushTargetChannel = "bt";
        /// <summary>
        /// Sent as custom_sender in every push request body, alongside PushTargetChannel.
        /// </summary>
        private const string PushSender = "notifier@alerts.example";

        /// <summary>
        /// Day on which a failure alert was last claimed; only its Date part is compared with
        /// DateTime.Today, so the daily limit resets at local midnight.
        /// </summary>
        private static DateTime? _lastFailureAlertDate = null;
        /// <summary>
        /// True while a failure alert stands delivered; cleared when both channels fail or when a
        /// recovery alert is sent, which lets another failure alert through that day.
        /// </summary>
        private static bool _failureAlertSentToday = false;
        /// <summary>
        /// Guards only the two fields above; the slow SMTP and HTTP work runs outside it, so one
        /// alert being sent does not hold up the check for another.
        /// </summary>
        private static readonly object _alertLock = new object();
        /// <summary>
        /// Compared with a strict greater-than, so a log of exactly 1,048,576 bytes is attached
        /// unzipped.
        /// </summary>
        private const long LogZipThresholdBytes = 1024 * 1024; // 1 MB

        /// <summary>
        /// Bağlantı hatası bildirimi gönder
        /// </summary>
        public static void SendConnectionFailureAlert(string errorMessage, List<StreamServerEndpoint> failedServers)
        {
            // Fire-and-forget: the caller returns at once, and every exception is caught inside
            // the task so none goes unobserved.
            Task.Run(() =>
            {
                try
                {
                    lock (_alertLock)
                    {
                        // All three must hold to skip; for example, after a delivered alert at
                        // 10:00 a failure at 14:00 is skipped, but one at 00:05 the next day has a
                        // different Date and is sent.
                        if (_lastFailureAlertDate.HasValue &&
                            _lastFailureAlertDate.Value.Date == DateTime.Today &&
                            _failureAlertSentToday)
                        {
                            Logger.LogInfo("AlertService: Bugün zaten hata bildirimi gönderildi, atlanıyor.");
                            return;
                        }
                        // The day is taken under the same lock as the check, so a second failure
                        // arriving while this one is still sending is skipped; it is given back
                        // below if no channel delivers.
                        _lastFailureAlertDate = DateTime.Today;
                        _failureAlertSentToday = true;
                    }

                    bool emailSent = false;
                    bool pushSent = false;

                    // Hata detaylarını hazırla
                    string serverList = "";
                    // A null or empty list leaves serverList empty, so the "Denenen Sunucular:"
                    // line ends with nothing after it.
                    if (failedServers != null && failedServers.Count > 0)
                    {
                        // Each endpoint becomes Host:Port joined by commas, for example "a:4000,
                        // b:4001".
                        serverList = string.Join(", ", failedServers.Select(s => $"{s.Host}:{s.Port}"));
                    }
                    string detailedError = $"{errorMessage}\n\nDenenen Sunucular: {serverList}";

                    // Email gönder
                    if (AppSettings.Instance.EnableEmailAlert)
                    {
                        try
                        {
                            // Passing false marks this as a failure mail, which adds the log
                            // attachment.
                            SendEmailAlert("Bağlantı Hatası", detailedError, false);
                            emailSent = true;
                            Logger.LogInfo("AlertService: Email bildirimi başarıyla gönderildi.");
                        }
                        catch (Exception ex)
                        {
                            Logger.LogException(ex, "AlertService.SendEmailAlert");
                        }
                    }

                    // Push gönder
                    if (AppSettings.Instance.EnablePushAlert)
                    {
                        try
                        {
                            // The ?. and ?? make a null server list report a count of 0.
                            string pushTitle = $"HATA: Tüm sunuculara bağlanılamadı ({failedServers?.Count ?? 0} sunucu)";
                            // Wait blocks this pool thread until the POST finishes or its
                            // 10-second timeout fires; any failure comes out as an
                            // AggregateException and is caught below, leaving pushSent false.
                            SendPushAlert(pushTitle).Wait(); // Senkron bekle
                            pushSent = true;
                            Logger.LogInfo("AlertService: Push bildirimi başarıyla gönderildi.");
                        }
                        catch (Exception ex)
                        {
                            Logger.LogException(ex, "AlertService.SendPushAlert");
                        }
                    }

                    // Hiçbiri gönderilemediyse flag'i geri al
                    if (!emailSent && !pushSent)
                    {
                        // The day stays marked only when at least one channel delivered; if both
                        // fail, the next failure tries again the same day.
                        lock (_alertLock)
                        {
                            _failureAlertSentToday = false;
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.LogException(ex, "AlertService.SendConnectionFailureAlert");
                }
            });
        }

        /// <summary>
        /// Bağlantı düzeldi bildirimi gönder (recovery)
        /// </summary>
        public static void SendConnectionRecoveryAlert(string connectedServer)
        {
            // Runs in the background like the failure alert, so the connecting code is not delayed
            // by mail or HTTP.
            Task.Run(() =>
            {
                try
                {
                    // Bugün hata bildirimi gönderilmiş mi kontrol et
                    bool shouldSendRecovery = false;
                    lock (_alertLock)
                    {
                        // The flag is tested and cleared in one locked step, so two recoveries
                        // reported together send only one notice; the flag is not tied to a date,
                        // so a failure alert from an earlier day that was never followed by a
                        // recovery still triggers one.
                        if (_failureAlertSentToday)
                        {
                            shouldSendRecovery = true;
                            _failureAlertSentToday = false; // Flag'i reset et
                        }
                    }

                    if (!shouldSendRecovery)
                    {
                        return; // Hata bildirimi gönderilmemiş, recovery gönderme
                    }

                    Logger.LogInfo("AlertService: Bağlantı düzeldi, recovery bildirimi gönderiliyor.");

                    // Carries the server name and the local time to the second; a recovery send
                    // that fails is only logged and does not restore the flag.
                    string detailedMessage = $"Bağlantı başarıyla yeniden kuruldu.\n\nBağlanılan Sunucu: {connectedServer}\nZaman: {DateTime.Now:yyyy-MM-dd HH:mm:ss}";

                    // Email gönder
                    if (AppSettings.Instance.EnableEmailAlert)
                    {
                        try
                        {
                            // Passing true gives the check-mark prefix and the recovery heading,
                            // and skips the log attachment.
                            SendEmailAlert("Bağlantı Düzeldi ✓", detailedMessage, true);
                            Logger.LogInfo("AlertService: Recovery email gönderildi.");
                        }
                        catch (Exception ex)
                        {
                            Logger.LogException(ex, "AlertService.SendRecoveryEmail");
                        }
                    }

                    // Push gönder
                    if (AppSettings.Instance.EnablePushAlert)
                    {
                        try
                        {
                            string pushTitle = $"OK: Bağlantı düzeldi - {connectedServer}";
                            SendPushAlert(pushTitle).Wait();
                            Logger.LogInfo("AlertService: Recovery push gönderildi.");
                        }
                        catch (Exception ex)
                        {
                            Logger.LogException(ex, "AlertService.SendRecoveryPush");
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.LogException(ex, "AlertService.SendConnectionRecoveryAlert");
                }
            });
        }

        /// <summary>
        /// Email gönder (recovery veya hata)
        /// </summary>
        private static void SendEmailAlert(string subject, string detailMessage, bool isRecovery)
        {
            // Fetched anew for each mail rather than cached.
            string password = CredentialHelper.GetEmailPassword();

            // A new client is built for each mail from the current host and port settings and
            // disposed after Send.
            using (var smtpClient = new SmtpClient(AppSettings.Instance.SmtpHost, AppSettings.Instance.SmtpPort))
            {
                // With SmtpClient, EnableSsl upgrades the plain connection with STARTTLS, which
                // suits the default submission port 587.
                smtpClient.EnableSsl = true;
                smtpClient.Credentials = new NetworkCredential(SmtpUsername, password);
                smtpClient.DeliveryMethod = SmtpDeliveryMethod.Network;

                using (var mailMessage = new MailMessage())
                {
                    mailMessage.From = new MailAddress(EmailFrom, "BriviTro Alert");
                    mailMessage.To.Add(EmailTo);
                    
                    // Chooses the subject marker, a check mark for recovery and a warning sign
                    // otherwise; test mails take the warning sign because they pass false.
                    string emojiPrefix = isRecovery ? "✓" : "⚠";
                    // Subject holds the marker, the caller's subject, the machine name and the
                    // local time to the minute.
                    mailMessage.Subject = $"[BriviTro {emojiPrefix}] {subject} - {Environment.MachineName} - {DateTime.Now:yyyy-MM-dd HH:mm}";

                    // Email body oluştur
                    StringBuilder emailBody = new StringBuilder();
                    emailBody.AppendLine(isRecovery ? "BriviTro Bağlantı Düzeldi Bildirimi" : "BriviTro Bağlantı Hatası Bildirimi");
                    emailBody.AppendLine("==================================");
                    emailBody.AppendLine();
                    emailBody.AppendLine($"Sunucu: {Environment.MachineName}");
                    emailBody.AppendLine($"Tarih: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
                    emailBody.AppendLine($"Uygulama Sürümü: {GetAppVersion()}");
                    emailBody.AppendLine();
                    emailBody.AppendLine($"Detay:");
                    emailBody.AppendLine(detailMessage);
                    emailBody.AppendLine();
                    emailBody.AppendLine("---");
                    emailBody.AppendLine("Bu otomatik bir bildirimdir.");

                    mailMessage.Body = emailBody.ToString();
                    mailMessage.IsBodyHtml = false;

                    // Sadece hata bildiriminde attachment ekle
                    if (!isRecovery)
                    {
                        // A failure while preparing the attachment is only logged, and the mail is
                        // still sent without it.
                        try
                        {
                            string attachmentPath = PrepareLogAttachment();
                            // PrepareLogAttachment returns null when there is no log for today,
                            // which leaves the mail without an attachment.
                            if (!string.IsNullOrEmpty(attachmentPath) && File.Exists(attachmentPath))
                            {
                                // The attachment keeps the file open until mailMessage is disposed
                                // at the end of the using block.
                                mailMessage.Attachments.Add(new Attachment(attachmentPath));
                            }
                        }
                        catch (Exception ex)
                        {
                            Logger.LogException(ex, "AlertService: Log attachment preparation failed");
                        }
                    }

                    // Synchronous send; any SMTP error propagates to the caller, which then treats
                    // the email channel as failed.
                    smtpClient.Send(mailMessage);
                }
            }
        }

        /// <summary>
        /// Push bildirimi gönder
        /// Request format:
        /// {
        ///   "target_channel": "bt",
        ///   "custom_sender": "...",
        ///   "message": "Hata mesajı..."
        /// }
        /// </summary>
        private static async Task SendPushAlert(string alertMessage)
        {
            // Mesajı Push formatına çevir: "[BriviTro] Machine Name: Message" max 200 karakter
            string pushMessage = $"[BriviTro] {Environment.MachineName}: {alertMessage}";
            // Limits the message to 200 characters; a 250-character message keeps its first 197
            // characters plus "...", which makes exactly 200.
            if (pushMessage.Length > 200)
            {
                pushMessage = pushMessage.Substring(0, 197) + "...";
            }

            // No naming policy is set, so the anonymous property names become the JSON keys
            // exactly as written.
            var requestBody = new
            {
                target_channel = PushTargetChannel,
                custom_sender = PushSender,
                message = pushMessage
            };

            string json = JsonSerializer.Serialize(requestBody);
            // A new HttpClient is created and disposed for every push.
            using (var httpClient = new HttpClient())
            {
                // When the 10 seconds run out, PostAsync throws, and the caller's Wait surfaces
                // that as a failed push.
                httpClient.Timeout = TimeSpan.FromSeconds(10);
                // The token string is used as the whole header value, scheme included, without any
                // parsing or checking.
                httpClient.DefaultRequestHeaders.Add("Authorization", CredentialHelper.GetPushAuthToken());

                var content = new StringContent(json, Encoding.UTF8, "application/json");
                var response = await httpClient.PostAsync(AppSettings.Instance.PushApiUrl, content);

                // Any non-2xx status is turned into an exception so the caller does not count the
                // push as sent.
                if (!response.IsSuccessStatusCode)
                {
                    throw new Exception($"Push API error: {response.StatusCode}");
                }
            }
        }

        /// <summary>
        /// Log dosyasını hazırla (1MB üzerindeyse zip'le)
        /// </summary>
        private static string PrepareLogAttachment()
        {
            // Resolved against the application's base directory, not the current working
            // directory.
            string logsPath = Path.Combine(AppContext.BaseDirectory, "Logs");
            // The name is built from today's date, so a log written before midnight is not found
            // by an alert raised after it.
            string todayLogFile = Path.Combine(logsPath, $"{DateTime.Now:yyyyMMdd}_IBOF.log");

            if (!File.Exists(todayLogFile))
            {
                return null;
            }

            FileInfo logInfo = new FileInfo(todayLogFile);
            
            // 1MB'den büyükse zip'le
            if (logInfo.Length > LogZipThresholdBytes)
            {
                // The zip shares the log's date stem, so each day overwrites only its own archive.
                string zipPath = Path.Combine(logsPath, $"{DateTime.Now:yyyyMMdd}_IBOF_log.zip");
                
                try
                {
                    // Eski zip varsa sil
                    if (File.Exists(zipPath))
                    {
                        // ZipFile.Open in Create mode will not open an existing file, so an older
                        // zip from earlier today is removed first.
                        File.Delete(zipPath);
                    }

                    using (var zipArchive = ZipFile.Open(zipPath, ZipArchiveMode.Create))
                    {
                        // The archive holds a single entry, named like the log file.
                        zipArchive.CreateEntryFromFile(todayLogFile, Path.GetFileName(todayLogFile), CompressionLevel.Optimal);
                    }
                    
                    // Integer division reports whole kilobytes, for example 1,500,000 bytes as
                    // 1464KB.
                    Logger.LogInfo($"AlertService: Log dosyası zip'lendi ({logInfo.Length / 1024}KB -> zip)");
                    return zipPath;
                }
                catch (Exception ex)
                {
                    Logger.LogException(ex, "AlertService: Log zip failed");
                    // If zipping fails, the raw log is attached instead, even though it is over
                    // the threshold.
                    return todayLogFile; // Zip başarısız olursa normal dosyayı gönder
                }
            }

            return todayLogFile;
        }

        /// <summary>
        /// Uygulama sürümünü al
        /// </summary>
        private static string GetAppVersion()
        {
            try
            {
                // GetEntryAssembly can return null, for example when the code is hosted from
                // unmanaged code; that case falls through to "Unknown".
                var assembly = System.Reflection.Assembly.GetEntryAssembly();
                if (assembly != null)
                {
                    var version = assembly.GetName().Version;
                    // A missing version number also gives "Unknown" instead of an empty string.
                    return version?.ToString() ?? "Unknown";
                }
            }
            catch { }
            return "Unknown";
        }

        /// <summary>
        /// Test bildirimi gönder (email ve push)
        /// </summary>
        public static void SendTestAlert()
        {
            // Leaves both throttle fields untouched, so a test alert neither blocks nor enables
            // the daily failure or recovery alerts.
            Task.Run(() =>
            {
                try
                {
                    string testMessage = "Bu bir test bildirimidir.";

                    if (AppSettings.Instance.EnableEmailAlert)
                    {
                        try
                        {
                            // Passing false gives the test mail the failure heading and the log
                            // attachment.
                            SendEmailAlert("Test Bildirimi", testMessage, false);
                            Logger.LogInfo("AlertService: Test email gönderildi.");
                        }
                        catch (Exception ex)
                        {
                            Logger.LogException(ex, "AlertService.SendTestEmail");
                        }
                    }

                    if (AppSettings.Instance.EnablePushAlert)
                    {
                        try
                        {
                            SendPushAlert(testMessage).Wait();
                            Logger.LogInfo("AlertService: Test push gönderildi.");
                        }
                        catch (Exception ex)
                        {
                            Logger.LogException(ex, "AlertService.SendTestPush");
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.LogException(ex, "AlertService.SendTestAlert");
                }
            });
        }
    }
}
