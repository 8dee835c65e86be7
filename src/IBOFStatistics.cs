/*
 * Keeps process-wide counters of stream-server traffic, packets per kind, client bytes sent and
 * active clients as static state that any thread can update. Network code adds to the counters
 * through the Increment helpers, which use Interlocked so concurrent callers never lose counts.
 * Readers use properties that read atomically. ResetStatistics clears everything and is run by the
 * static constructor before first use. GetUptime works out how long the connection has been up
 * from StreamServerConnectTime, which other code sets when a connection is made.
 */
using System;
using System.Threading;

namespace BriviTro
{
    /// <summary>
    /// Uygulamanın çalışma zamanı istatistiklerini yönetir.
    /// </summary>
    public static class IBOFStatistics
    {
        // Uygulamanın başlatıldığı an
        public static DateTime StartTime { get; private set; } = DateTime.Now;

        // Stream Server'a Bağlanma Zamanı (Bağlantı kurulunca set edilir)
        public static DateTime? StreamServerConnectTime { get; set; } = null;

        // Ağ Trafik Sayaçları
        private static long _streamServerBytesReceived;
        private static long _streamServerBytesSent;
        private static long _totalPacketsReceived;
        
        // Packet Tipi Sayaçları
        private static long _yuPacketCount; // yu (update)
        private static long _yrPacketCount; // yr (response)
        private static long _defPacketCount; // def (default/refresh ack)
        private static long _drPacketCount; // dr (reject)
        
        // İstemci Veri Sayaç
        private static long _clientDataBytesSent;
        
        // Aktif İstemci Sayaçları
        private static int _currentClientCount; // Aktif istemci bağlantısı

        /// <summary>
        /// Interlocked.Read keeps the 64-bit read atomic even in 32-bit processes. The setters use
        /// Exchange, so a direct assignment replaces the value atomically instead of adding to it.
        /// </summary>
        public static long StreamServerBytesReceived { get => Interlocked.Read(ref _streamServerBytesReceived); set => Interlocked.Exchange(ref _streamServerBytesReceived, value); }
        public static long StreamServerBytesSent { get => Interlocked.Read(ref _streamServerBytesSent); set => Interlocked.Exchange(ref _streamServerBytesSent, value); }
        public static long TotalPacketsReceived { get => Interlocked.Read(ref _totalPacketsReceived); set => Interlocked.Exchange(ref _totalPacketsReceived, value); }
        
        public static long YuPacketCount { get => Interlocked.Read(ref _yuPacketCount); set => Interlocked.Exchange(ref _yuPacketCount, value); }
        public static long YrPacketCount { get => Interlocked.Read(ref _yrPacketCount); set => Interlocked.Exchange(ref _yrPacketCount, value); }
        public static long DefPacketCount { get => Interlocked.Read(ref _defPacketCount); set => Interlocked.Exchange(ref _defPacketCount, value); }
        public static long DrPacketCount { get => Interlocked.Read(ref _drPacketCount); set => Interlocked.Exchange(ref _drPacketCount, value); }
        public static long ClientDataBytesSent { get => Interlocked.Read(ref _clientDataBytesSent); set => Interlocked.Exchange(ref _clientDataBytesSent, value); }
        /// <summary>
        /// Interlocked.Read has no int overload, so CompareExchange with 0 and 0 acts as an atomic
        /// read: it writes 0 only when the value is already 0 and always returns the current count.
        /// </summary>
        public static int CurrentClientCount { get => Interlocked.CompareExchange(ref _currentClientCount, 0, 0); set => Interlocked.Exchange(ref _currentClientCount, value); }


        // REF/Refresh Request İstatistiği
        public static long RefPacketsSent;
        /// <summary>
        /// RefPacketsSent is a bare public field, so it can be passed by ref to Interlocked methods
        /// directly, as ResetStatistics does. LastRefSentSymbol is a plain reference changed by
        /// assignment.
        /// </summary>
        public static string LastRefSentSymbol = string.Empty;
        
        // Helper methods for incrementing stats (Thread-safe)
        public static void IncrementBytesReceived(long bytes) => Interlocked.Add(ref _streamServerBytesReceived, bytes);
        public static void IncrementBytesSent(long bytes) => Interlocked.Add(ref _streamServerBytesSent, bytes);
        public static void IncrementPacketsReceived(long count) => Interlocked.Add(ref _totalPacketsReceived, count);
        public static void IncrementYuPackets() => Interlocked.Increment(ref _yuPacketCount);
        public static void IncrementYrPackets() => Interlocked.Increment(ref _yrPacketCount);
        public static void IncrementDefPackets() => Interlocked.Increment(ref _defPacketCount);
        public static void IncrementDrPackets() => Interlocked.Increment(ref _drPacketCount);
        public static void IncrementClientBytesSent(long bytes) => Interlocked.Add(ref _clientDataBytesSent, bytes);

        /// <summary>
        /// Static field initializers run before this body, so StartTime is set by its initializer
        /// and then set again here. The class starts with every counter at zero and no connect
        /// time.
        /// </summary>
        static IBOFStatistics()
        {
            ResetStatistics();
        }

        /// <summary>
        /// Tüm sayaçları sıfırlar.
        /// </summary>
        public static void ResetStatistics()
        {
            // Each value is cleared by its own call, so a thread reading during a reset can see
            // some counters already at zero and others not yet cleared.
            StartTime = DateTime.Now;
            StreamServerConnectTime = null;
            Interlocked.Exchange(ref _streamServerBytesReceived, 0);
            Interlocked.Exchange(ref _streamServerBytesSent, 0);
            Interlocked.Exchange(ref _totalPacketsReceived, 0);
            Interlocked.Exchange(ref _yuPacketCount, 0);
            Interlocked.Exchange(ref _yrPacketCount, 0);
            Interlocked.Exchange(ref _defPacketCount, 0);
            Interlocked.Exchange(ref _drPacketCount, 0);
            Interlocked.Exchange(ref _clientDataBytesSent, 0);
            Interlocked.Exchange(ref _currentClientCount, 0);
            Interlocked.Exchange(ref RefPacketsSent, 0);
            LastRefSentSymbol = string.Empty;
        }

        /// <summary>
        /// Stream Server bağlantı süresini hesaplar.
        /// </summary>
        /// <returns>Bağlantı süresi veya bağlantı yoksa TimeSpan.Zero</returns>
        public static TimeSpan GetUptime()
        {
            // Measures from the connect moment, not from StartTime: a connect at 10:00:00 read at
            // 10:05:30 gives 5 minutes 30 seconds. Before any connect, or after a reset, the
            // result is TimeSpan.Zero.
            if (StreamServerConnectTime.HasValue)
            {
                return DateTime.Now - StreamServerConnectTime.Value;
            }
            return TimeSpan.Zero;
        }
    }
}
