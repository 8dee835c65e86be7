/*
 * Keeps application settings in one mutable instance that is loaded from and saved to a JSON file.
 * The file name is relative, so it resolves against the process's current working directory. On
 * first run Load writes the defaults to create the file; otherwise it replaces Instance with the
 * parsed object and repairs a few invalid values. Errors are logged, never thrown, and leave
 * Instance as it was. StreamServerEndpoint is the host and port pair used in the server list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BriviTro
{
    public class AppSettings
    {
        private const string SettingsFileName = "IBOF_Settings.json";

        // Monitoring interval derived from BroadcastIntervalMs (int seconds kept for compatibility)
        [JsonIgnore]
        public int BroadcastIntervalSeconds
        {
            // Not stored in JSON; for example 1500 ms reads as 1 second, and 500 ms would give 0,
            // which is raised to 1.
            get => Math.Max(1, BroadcastIntervalMs / 1000);
            // Values below 1 are raised to 1 before scaling, so setting 0 stores 1000 ms.
            set => BroadcastIntervalMs = Math.Max(1, value) * 1000;
        }

        public string StreamServerIP { get; set; } = "127.0.0.1";
        public int StreamServerPort { get; set; } = 4000;
        /// <summary>
        /// Endpoints a caller can try; AlertService reports the failed ones as Host:Port.
        /// </summary>
        public List<StreamServerEndpoint> StreamServerEndpoints { get; set; } = new List<StreamServerEndpoint>();
        public string Username { get; set; } = "testuser";
        public string Password { get; set; } = "password";
        public int ClientPort { get; set; } = 811;

        public bool ReconnectBool { get; set; } = false;
        public int ReconnectIntervalSeconds { get; set; } = 10;
        /// <summary>
        /// This millisecond value is the one persisted; Load replaces zero or negative values with
        /// 1000.
        /// </summary>
        public int BroadcastIntervalMs { get; set; } = 1000; // Broadcast interval (ms)
        public int RefreshChunkSize { get; set; } = 50;

        public string DataCompletionPrefix { get; set; } = "IMKBY";
        public string DataCompletionIMKBPrefix { get; set; } = "IMKBY";
        public string DataCompletionVIPPrefix { get; set; } = "VIOPY";

        // Watchlist with symbols and selected columns/depth indices
        public List<string> WatchlistSymbols { get; set; } = new();
        public List<string> WatchlistColumns { get; set; } = new();

        // Client package format
        public string ClientPackageFormat { get; set; } = "OPTIMUS";

        // === Uyarı bildirim kanalları ===
        /// <summary>E-posta bildirimi etkinleştirildi mi?</summary>
        public bool EnableEmailAlert { get; set; } = false;

        /// <summary>Push API bildirimi etkinleştirildi mi?</summary>
        public bool EnablePushAlert { get; set; } = false;

        // Bildirim hedefleri (AlertService bunları okur)
        public string SmtpHost { get; set; } = "smtp-mail.outlook.com";
        public int SmtpPort { get; set; } = 587;
        public string PushApiUrl { get; set; } = "https://push-api.example/fcmpushs/";

        // === YR Scheduler ayarları ===
        public bool YRSchedulerEnabled { get; set; } = true;
        /// <summary>
        /// Times are kept as "HH:mm" strings; Load restores these two defaults when the list is
        /// null or empty.
        /// </summary>
        public List<string> YRScheduledTimes { get; set; } = new() { "05:00", "09:20" };

        /// <summary>
        /// A public parameterless constructor lets JsonSerializer create the object, after which
        /// the property initializers serve as defaults for any keys missing from the file.
        /// </summary>
        public AppSettings() { }

        public static void Load()
        {
            if (!File.Exists(SettingsFileName))
            {
                // Writes the current Instance, which still holds the defaults, so later runs find
                // a file to read.
                Instance.Save(); // First run default creates file
                return;
            }

            try
            {
                string json = File.ReadAllText(SettingsFileName);
                // Keys match regardless of case, and trailing commas in hand-edited files are
                // accepted.
                var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true, AllowTrailingCommas = true };
                // A file holding the JSON literal null deserializes to null and is replaced by a
                // fresh default object.
                Instance = JsonSerializer.Deserialize<AppSettings>(json, options) ?? new AppSettings();
                // apply reasonable defaults if missing or invalid
                if (Instance.BroadcastIntervalMs <= 0) Instance.BroadcastIntervalMs = 1000;
                // A chunk size of zero or less is replaced by 50.
                if (Instance.RefreshChunkSize <= 0) Instance.RefreshChunkSize = 50;
                // YR Scheduler defaults
                if (Instance.YRScheduledTimes == null || Instance.YRScheduledTimes.Count == 0)
                    Instance.YRScheduledTimes = new List<string> { "05:00", "09:20" };
            }
            catch (Exception ex)
            {
                // If reading or parsing throws, Instance keeps the object it had before Load was
                // called.
                Logger.LogException(ex, "Ayarlar yüklenirken hata oluştu. Varsayılanlar kullanılıyor.");
            }
        }

        public void Save()
        {
            try
            {
                var options = new JsonSerializerOptions { WriteIndented = true };
                string json = JsonSerializer.Serialize(this, options);
                // Overwrites the whole file with every public property except the JsonIgnore one.
                File.WriteAllText(SettingsFileName, json);
            }
            catch (Exception ex)
            {
                Logger.LogException(ex, "Ayarlar dosyaya kaydedilirken hata oluştu.");
            }
        }

        /// <summary>
        /// The private setter means only Load swaps in a new object; callers change settings by
        /// mutating this instance and calling Save.
        /// </summary>
        public static AppSettings Instance { get; private set; } = new AppSettings();
    }

    public class StreamServerEndpoint
    {
        public string Host { get; set; } = "127.0.0.1";
        public int Port { get; set; } = 4000;

        public StreamServerEndpoint() { }

        public StreamServerEndpoint(string host, int port)
        {
            Host = host;
            Port = port;
        }

        /// <summary>
        /// Gives the same Host:Port text that AlertService builds for its failed-server list.
        /// </summary>
        public override string ToString() => $"{Host}:{Port}";
    }
}
