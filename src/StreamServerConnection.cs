/*
 * Keeps one TCP session to a stream server. Connect opens the socket with a 5-second wait, sends a
 * login line and blocks up to 10 seconds for a "Login;OK" reply, then sends one-off requests and
 * starts a background receive thread and two timers. The receive thread raises DataReceived for
 * each chunk it reads and stamps LastDataReceivedTime. The health timer reads that stamp every 10
 * seconds, while the heartbeat timer writes an HB line every 15 seconds. Failures in connecting,
 * sending, receiving and the health check all end in Disconnect, which disposes the timers, closes
 * the socket and resets the flags so a later Connect can start over.
 */
using System;
using System.Text;
using System.IO;
using System.Net.Sockets;

namespace BriviTro
{
    /// <summary>
    /// One instance holds one endpoint and credential set for its lifetime; Connect and Disconnect
    /// can be called repeatedly on it, and each Connect builds a fresh TcpClient, stream and
    /// timers.
    /// </summary>
    public class StreamServerConnection
    {
        private string _ip;
        private int _port;
        private string _username;
        private string _password;
        /// <summary>
        /// Becomes true as soon as the TCP connect succeeds, before login is confirmed, because
        /// SendData drops every write while it is false.
        /// </summary>
        private bool _isConnected = false;

        /// <summary>
        /// Replaced on each Connect and nulled by Disconnect; the receive thread keeps its own
        /// copies and compares against this field to tell whether its session is still current.
        /// </summary>
        private TcpClient? _client;
        private NetworkStream? _stream;
        private System.Threading.Timer? _heartbeatTimer;

        // Yönetilebilir health-check timer'ı referansı
        private System.Threading.Timer? _connectionHealthTimer;

        /// <summary>
        /// Heartbeats start 15 s after login and repeat every 15 s.
        /// </summary>
        private const int HeartbeatIntervalMs = 15000;          // 15 sn (periyodik)
        private const int LoginTimeoutMs = 10000;               // 10 sn (login yanıt bekleme)
        /// <summary>
        /// With checks every 10 s and a 60 s limit, silence is noticed at the first check after 60
        /// s, so between about 60 and 70 s after the last received chunk.
        /// </summary>
        private const int ConnectionHealthCheckIntervalMs = 10000; // 10 sn (health-check aralığı)
        private const int ConnectionTimeoutMs = 60000;          // 60 sn (cevap gelmezse otomatik kapat)

        // Bağlantının kurulduğu zamanı tutan property
        public DateTime? FirstConnectTime { get; private set; }

        // Son veri alınma zamanını tutan property
        public DateTime LastDataReceivedTime { get; private set; }

        // Toplam bytes/pkt sayaçları
        public long BytesReceived { get; private set; } = 0;
        public long PacketsReceived { get; private set; } = 0;

        /// <summary>
        /// Gates SendData, SendSymbolDefRequest and CheckConnectionHealth; it is true during the
        /// login exchange, not only after login succeeds.
        /// </summary>
        public bool IsConnected
        {
            get => _isConnected;
            set => _isConnected = value;
        }

        /// <summary>
        /// Each event starts with an empty delegate so invoking works with no subscribers; handlers
        /// can run on the caller's thread, on the receive thread or on timer threads.
        /// </summary>
        public event Action<string> DataReceived = delegate { };
        public event Action<bool, string>? ConnectionStatusChanged = delegate { };
        public event Action<string>? LogMessage = delegate { };

        /// <summary>
        /// Bağlantı sırasında bir kolu kilitlemek için atom flag - paralel connect denemelerini engeller.
        /// </summary>
        private bool ConnectTrying = false; // thread-safety için lock ile kullanılacak

        // SYMBOLDEF request sadece bir kez gönderilsin
        private bool _symbolDefRequested = false;

        /// <summary>
        /// Only stores the settings; no network activity happens until Connect.
        /// </summary>
        public StreamServerConnection(string ip, int port, string username, string password)
        {
            _ip = ip;
            _port = port;
            _username = username;
            _password = password;
            FirstConnectTime = null;
        }

        public string Host => _ip;
        public int Port => _port;
        public string EndpointString => $"{_ip}:{_port}";

        /// <summary>
        /// Blocks the calling thread for up to about 15 seconds (5 for TCP, 10 for login) and
        /// reports failure only through events, logs and Disconnect, not through a return value.
        /// </summary>
        public void Connect()
        {
            // Thread-safety: paralel connect girişimlerini engelle
            lock (this)
            {
                // Testing and setting ConnectTrying under the same lock lets only one caller
                // through; any concurrent caller logs and returns at once.
                if (ConnectTrying || IsConnected)
                {
                    LogMessage?.Invoke("Connect(): already connected or connect in progress - skipping.");
                    return;
                }
                ConnectTrying = true;
            }

            // The outer finally clears ConnectTrying on every exit, including the early returns
            // after a failed connect or login.
            try
            {
                try
                {
                    _client = new TcpClient();
                    LogMessage?.Invoke($"Stream Server'a bağlanılıyor: {_ip}:{_port}");

                    // 5 saniyelik bağlantı zaman aşımı
                    IAsyncResult result = _client.BeginConnect(_ip, _port, null, null);
                    // WaitOne returns false on timeout; the Connected check also catches an
                    // attempt that completed but did not connect.
                    if (!result.AsyncWaitHandle.WaitOne(TimeSpan.FromSeconds(5)) || !_client.Connected)
                    {
                        LogMessage?.Invoke("Stream Server bağlantısı başarısız oldu.");
                        Disconnect();
                        return;
                    }
                    IsConnected = true;
                    FirstConnectTime = DateTime.Now;
                    LastDataReceivedTime = DateTime.Now;
                    // Reports success at the TCP level; if login then fails, Disconnect raises the
                    // status again with false.
                    ConnectionStatusChanged?.Invoke(true, "Bağlantı BAŞARILI.");
                    _stream = _client.GetStream();
                    LogMessage?.Invoke("Bağlantı kuruldu. Login mesajı gönderiliyor.");

                    // IBOFStatistics ile connect zamanını kaydet
                    IBOFStatistics.StreamServerConnectTime = DateTime.Now;

                    // The login reply is read here on the calling thread, before the receive
                    // thread exists, so ReceiveLoop cannot consume it.
                    SendLoginMessage();
                    if (!WaitForLoginResponse())
                    {
                        LogMessage?.Invoke("Stream Server login başarısız oldu veya yanıt alınamadı.");
                        Disconnect();
                        return;
                    }

                    // MWPM açılışında SYMBOLDEF Request gönder (sadece bir kez)
                    try
                    {
                        // Its flag is cleared by Disconnect, so the request goes out once per
                        // session, not once per instance.
                        SendSymbolDefRequest();
                    }
                    catch (Exception ex)
                    {
                        LogMessage?.Invoke("SYMBOLDEF request send failed: " + ex.Message);
                        Logger.LogException(ex, "SendSymbolDefRequest");
                    }

                    // Data completion request'leri gönder (login sonrası)
                    try
                    {
                        // Both sends share one try, so an exception in the BIST request skips the
                        // VIOP request.
                        SendDataCompletionBistRequest();
                        SendDataCompletionViopRequest();
                    }
                    catch (Exception ex)
                    {
                        LogMessage?.Invoke("Data completion request send failed: " + ex.Message);
                        Logger.LogException(ex, "SendDataCompletionRequest");
                    }

                    // LastDataReceivedTime was set at connect time, so the health monitor measures
                    // the first silence from the moment of connection.
                    StartDataReceiverThread();
                    StartHeartbeat();
                    StartConnectionHealthMonitor();
                }
                catch (Exception ex)
                {
                    ConnectionStatusChanged?.Invoke(false, "Bağlantı hatası: " + ex.Message);
                    LogMessage?.Invoke("Connect exception: " + ex.Message);
                    try { Logger.LogException(ex, "StreamServerConnection.Connect"); } catch { }
                    Disconnect();
                }
            }
            finally
            {
                lock (this)
                {
                    ConnectTrying = false;
                }
            }
        }

        /// <summary>
        /// Bağlantıyı güvenli şekilde kapat, zamanlayıcıları ve kaynakları serbest bırak.
        /// </summary>
        public void Disconnect()
        {
            // Each close is wrapped separately so one failure does not stop the rest; Disconnect
            // can run several times per session, and each run raises ConnectionStatusChanged with
            // false.
            try
            {
                // Timer'ları durdur ve dispose et
                try { _heartbeatTimer?.Dispose(); } catch { }
                // May be reached from inside this timer's own callback through
                // CheckConnectionHealth, which ends further ticks.
                try { _connectionHealthTimer?.Dispose(); } catch { }

                // Network kaynaklarını kapat
                try { _stream?.Close(); } catch { }
                // Closing the stream and client makes the blocking Read in ReceiveLoop return or
                // throw, which ends that thread.
                try { _client?.Close(); } catch { }

                _stream = null;
                _client = null;
                IsConnected = false;
                // Cleared here as well because Disconnect is called from inside Connect, before
                // Connect's finally runs.
                ConnectTrying = false;
                _symbolDefRequested = false;
                ConnectionStatusChanged?.Invoke(false, "Bağlantı kesildi.");
            }
            catch (Exception ex)
            {
                Logger.LogException(ex, "StreamServerConnection-Disconnect");
            }
        }

        private void SendLoginMessage()
        {
            // Produces "Login; name;secret |" with spaces after the first semicolon and before the
            // bar; SendData's masking still matches it by the "Login;" prefix.
            string loginMessage = $"Login; {_username};{_password} |";
            SendData(loginMessage);
        }

        private void SendSymbolDefRequest()
        {
            if (!IsConnected) return;
            if (_symbolDefRequested) return; // sadece bir kez gönder
            // Unlike the login and heartbeat lines, request lines carry no spaces; the log line
            // uses fixed placeholders instead of the credentials.
            string request = $"Request;{_username};{_password};SYMBOLDEF|";
            LogMessage?.Invoke("Sending SYMBOLDEF request: Request;[REDACTED];[REDACTED];SYMBOLDEF|");
            SendData(request);
            _symbolDefRequested = true;
        }

        /// <summary>
        /// Public and callable at any time; when not connected, SendData drops the request without
        /// an error.
        /// </summary>
        public void SendDataCompletionBistRequest()
        {
            // Ayarlardan prefix'i al
            var prefix = AppSettings.Instance.DataCompletionIMKBPrefix?.Trim();
            // A null setting becomes null after the ?. call and is skipped the same way as a blank
            // one.
            if (string.IsNullOrWhiteSpace(prefix))
            {
                LogMessage?.Invoke("DataCompletionRequest: prefix empty, skipping request.");
                return;
            }

            string request = $"Request;{_username};{_password};{prefix}|";
            LogMessage?.Invoke($"Sending data completion request for prefix '{prefix}': Request;[REDACTED];[REDACTED];{prefix}|");
            SendData(request);
        }

        public void SendDataCompletionViopRequest()
        {
            // Ayarlardan VIOP prefix'i al
            var prefix = AppSettings.Instance.DataCompletionVIPPrefix?.Trim();
            if (string.IsNullOrWhiteSpace(prefix))
            {
                LogMessage?.Invoke("DataCompletionRequest: prefix empty, skipping request.");
                return;
            }

            string request = $"Request;{_username};{_password};{prefix}|";
            LogMessage?.Invoke($"Sending data completion request for prefix '{prefix}': Request;[REDACTED];[REDACTED];{prefix}|");
            SendData(request);
        }

        /// <summary>
        /// Makes a single read of up to 8192 bytes, so the login reply must arrive in that first
        /// read. Example: "Login;OK|" splits into "Login;OK", then into "Login" and "OK", and
        /// returns true; "Login;DENIED|" calls Disconnect and returns false; a read holding only
        /// other messages, or 0 bytes, falls through to the final false.
        /// </summary>
        private bool WaitForLoginResponse()
        {
            if (_stream == null)
            {
                LogMessage?.Invoke("WaitForLoginResponse: network stream is null.");
                return false;
            }

            byte[] buffer = new byte[8192];
            try
            {
                var read = _stream.ReadAsync(buffer, 0, buffer.Length);
                if (!read.Wait(LoginTimeoutMs))
                {
                    LogMessage?.Invoke("Login yanıtı zaman aşımına uğradı.");
                    return false;
                }
                // Safe to read after Wait returned true; a failed read surfaces as an
                // AggregateException caught below.
                int bytesRead = read.Result;
                if (bytesRead > 0)
                {
                    string response = Encoding.UTF8.GetString(buffer, 0, bytesRead).Trim();
                    string[] messages = response.Split(['|'], StringSplitOptions.RemoveEmptyEntries);
                    foreach (var msg in messages)
                    {
                        var parts = msg.Split(';');
                        // Split always returns at least one element, so parts[0] exists even
                        // before the length check.
                        if (parts[0].Trim() == "Login" && parts.Length > 1)
                        {
                            if (parts[1].Trim() == "OK")
                            {
                                LogMessage?.Invoke($"Login başarılı: {msg}");
                                return true;
                            }
                            else if (msg.StartsWith("Login;"))
                            {
                                LogMessage?.Invoke($"Login başarısız: {msg}");
                                Disconnect();
                                return false;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogMessage?.Invoke("WaitForLoginResponse hata: " + ex.Message);
                Logger.LogException(ex, "WaitForLoginResponse");
                try { Disconnect(); } catch { }
                return false;
            }

            LogMessage?.Invoke("WaitForLoginResponse: login OK paketine ulaşılamadı.");
            return false;
        }

        private void StartHeartbeat()
        {
            string heartbeatMessage = $"HB; {_username};{_password} |";
            byte[] hbBytes = Encoding.UTF8.GetBytes(heartbeatMessage);
            // The bytes are encoded once and reused on every tick; the byte overload of SendData
            // checks the socket rather than IsConnected.
            _heartbeatTimer = new System.Threading.Timer(_ => SendData(hbBytes), null, HeartbeatIntervalMs, HeartbeatIntervalMs);
            LogMessage?.Invoke($"Heartbeat başlatıldı. Her {HeartbeatIntervalMs / 1000} saniyede bir gönderiliyor.");
        }

        /// <summary>
        /// Bağlantı sağlığını izleyen periyodik timer. Her 10 saniye LastDataReceivedTime'a bakar.
        /// Son veri alınmasından 60 saniye geçmişse bağlantıyı açıklar/kapatır.
        /// </summary>
        private void StartConnectionHealthMonitor()
        {
            // First check runs 10 s after start, then every 10 s on a thread-pool thread.
            _connectionHealthTimer = new System.Threading.Timer(
                CheckConnectionHealth,
                null,
                ConnectionHealthCheckIntervalMs,
                ConnectionHealthCheckIntervalMs
            );

            LogMessage?.Invoke($"Bağlantı sağlığı izleme başlatıldı. Timeout: {ConnectionTimeoutMs / 1000} saniye.");
        }

        /// <summary>
        /// Bağlantı sağlığı kontrol metodu - Timer callback tarafından çağrılır
        /// </summary>
        private void CheckConnectionHealth(object? state)
        {
            try
            {
                // Ticks that arrive after a disconnect but before the timer is disposed do
                // nothing.
                if (!IsConnected) return;

                TimeSpan silenceDuration = DateTime.Now - LastDataReceivedTime;

                // Strictly greater, so exactly 60000 ms of silence is still tolerated.
                if (silenceDuration.TotalMilliseconds > ConnectionTimeoutMs)
                {
                    LogMessage?.Invoke($"UYARI: {ConnectionTimeoutMs / 1000} saniyedir veri alınmadı! Bağlantı ölü kabul ediliyor.");
                    Logger.LogInfo($"Connection health check failed: No data received for {silenceDuration.TotalSeconds:F0} seconds. Disconnecting.");
                    Disconnect();
                }
            }
            catch (Exception ex)
            {
                Logger.LogException(ex, "CheckConnectionHealth");
            }
        }

        private void SendData(string data)
        {
            // Text goes through this gate; heartbeat bytes enter the byte overload directly.
            if (!IsConnected) return;
            byte[] buffer = Encoding.UTF8.GetBytes(data);
            SendData(buffer);
        }

        private void SendData(byte[] buffer)
        {
            try
            {
                // When the socket is down, nothing is written, counted or logged, and no error is
                // raised.
                if (_client != null && _client.Connected && _stream != null)
                {
                    _stream.Write(buffer, 0, buffer.Length);

                    // Log'a password/username yazmamak için maskele
                    string sent = Encoding.UTF8.GetString(buffer);
                    string logged = sent;

                    try
                    {
                        string trimmed = sent.TrimStart();
                        // Login and heartbeat lines are logged as fixed text; only the request
                        // branch keeps the original fields.
                        if (trimmed.StartsWith("Login;", StringComparison.OrdinalIgnoreCase))
                        {
                            logged = "Login;[REDACTED];[REDACTED] |";
                        }
                        else if (trimmed.StartsWith("HB;", StringComparison.OrdinalIgnoreCase) ||
                                 trimmed.StartsWith("HB ;", StringComparison.OrdinalIgnoreCase))
                        {
                            logged = "HB;[REDACTED];[REDACTED] |";
                        }
                        else if (trimmed.StartsWith("Request;", StringComparison.OrdinalIgnoreCase))
                        {
                            // Example: "Request;a;b;SYMBOLDEF|" splits into four fields, fields 1
                            // and 2 are replaced, and the log shows
                            // "Request;[REDACTED];[REDACTED];SYMBOLDEF|".
                            var fields = trimmed.Split(';');
                            if (fields.Length > 2)
                            {
                                fields[1] = "[REDACTED]";
                                fields[2] = "[REDACTED]";
                            }
                            logged = string.Join(";", fields);
                        }
                    }
                    catch
                    {
                        // Hata olursa güvenli şekilde sanitize edilmiş madde göster
                        logged = "[REDACTED-IF-POSSIBLE]";
                    }

                    // IBOF istatistikleri: StreamServer gönderim sayaçlarına ekle
                    try
                    {
                        // Counted only after Write returned, so failed writes are not included.
                        IBOFStatistics.StreamServerBytesSent += buffer.Length;
                    }
                    catch { }

                    LogMessage?.Invoke($"Giden veri ({buffer.Length} byte): {logged}");
                }
            }
            catch (Exception ex)
            {
                // A write error ends the session through Disconnect, which also stops the
                // heartbeat and health timers.
                LogMessage?.Invoke("Veri gönderme hatası: " + ex.Message);
                Logger.LogException(ex, "StreamServerConnection.SendData");
                try
                {
                    // Gönderim hatası durumunda bağlantıyı kapatmayı dene; asla throw olmasın
                    Disconnect();
                }
                catch { }
            }
        }

        private void StartDataReceiverThread()
        {
            // The thread gets this session's client and stream now, not whatever the fields hold
            // when it runs: a later Connect replaces the fields.
            var client = _client;
            var stream = _stream;
            // The thread is background, so it does not keep the process alive at exit.
            System.Threading.Thread dataThread = new(() => ReceiveLoop(client, stream));
            dataThread.IsBackground = true;
            dataThread.Start();
        }

        /// <summary>
        /// Chunks are passed on exactly as read, so one DataReceived call may carry several
        /// '|'-terminated messages or only part of one.
        /// </summary>
        private void ReceiveLoop(TcpClient? client, NetworkStream? stream)
        {
            byte[] buffer = new byte[32768];
            try
            {
                while (client != null && client.Connected)
                {
                    // Blocks until data arrives, the peer closes, or Disconnect closes the stream;
                    // the stream is non-null whenever the client was, since both come from the
                    // same Connect.
                    int bytesRead = stream!.Read(buffer, 0, buffer.Length);
                    if (bytesRead > 0)
                    {
                        // IBOF istatistikleri: StreamServer alınan byte toplamı
                        IBOFStatistics.StreamServerBytesReceived += bytesRead;
                        BytesReceived += bytesRead;
                        // This stamp is what CheckConnectionHealth compares against; only received
                        // data refreshes it, not outgoing heartbeats.
                        LastDataReceivedTime = DateTime.Now;
                        string dataReceived = Encoding.UTF8.GetString(buffer, 0, bytesRead);
                        // Handlers run on this thread, and an exception thrown by a handler is
                        // caught by the general catch below, ending the session.
                        DataReceived?.Invoke(dataReceived);
                    }
                    else
                    {
                        // 0 -> bağlantı kapandı
                        LogMessage?.Invoke("ReceiveLoop: stream returned 0 bytes (connection likely closed).");
                        break;
                    }
                }
            }
            catch (IOException ioe)
            {
                LogMessage?.Invoke("Bağlantı kesildi (Stream kapandı).");
                Logger.LogException(ioe, "ReceiveLoop-IOException");
            }
            catch (ObjectDisposedException ode)
            {
                LogMessage?.Invoke("ReceiveLoop: stream/object disposed.");
                Logger.LogException(ode, "ReceiveLoop-ObjectDisposed");
            }
            catch (Exception ex)
            {
                LogMessage?.Invoke("Veri alımı hatası: " + ex.Message);
                Logger.LogException(ex, "ReceiveLoop-General");
            }
            finally
            {
                // Every exit from the loop ends this thread's session, unless it was already
                // disconnected and perhaps replaced by a new one.
                if (client == _client)
                {
                    try { Disconnect(); } catch { }
                }
            }
        }
    }
}
