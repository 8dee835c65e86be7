using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Text;

namespace BriviTro
{
    /// <summary>
    /// Each enabled symbol keeps one open append-mode file writer; keys compare case-insensitively
    /// and are also trimmed and upper-cased.
    /// </summary>
    public static class SymbolTraceLogger
    {
        private static readonly string LogsFolder = Path.Combine(AppContext.BaseDirectory, "symbol_logs");

        // per-symbol StreamWriter stored in a concurrent dictionary
        private static readonly ConcurrentDictionary<string, StreamWriter> Writers = new(StringComparer.OrdinalIgnoreCase);

        // File create lock to avoid race on Directory.CreateDirectory
        private static readonly object FileCreateLock = new();

        // Start logging for a symbol. If already enabled, this is a no-op.
        public static void EnableLogging(string symbol)
        {
            // Whitespace-only input is rejected before NormalizeSymbol, which would throw on null.
            if (string.IsNullOrWhiteSpace(symbol)) return;
            symbol = NormalizeSymbol(symbol);

            // Quick check
            if (Writers.ContainsKey(symbol)) return;

            // Ensure folder exists
            lock (FileCreateLock)
            {
                // Checked again under the lock so two concurrent enables cannot open the same file
                // twice.
                if (Writers.ContainsKey(symbol)) return;

                try
                {
                    Directory.CreateDirectory(LogsFolder);

                    // The symbol becomes part of the file name unchanged, so any characters it
                    // contains reach the path as they stand.
                    string filePath = Path.Combine(LogsFolder, symbol + ".log");

                    // Open with FileShare.Read to allow concurrent readers (viewer)
                    var fs = new FileStream(filePath, FileMode.Append, FileAccess.Write, FileShare.Read);
                    var sw = new StreamWriter(fs, Encoding.UTF8) { AutoFlush = true };

                    // The writer is registered before the header is written so logging callers can
                    // find it at once. A failure to open the file leaves nothing registered.
                    Writers[symbol] = sw;

                    // write header to indicate start
                    WriteLineInternal(sw, $"--- Symbol logging ENABLED for '{symbol}' at {DateTime.Now:o} ---");
                }
                catch (Exception ex)
                {
                    try { Logger.LogException(ex, "SymbolTraceLogger.EnableLogging"); } catch { }
                }
            }
        }

        // Stop logging for the symbol and close the writer
        public static void DisableLogging(string symbol)
        {
            if (string.IsNullOrWhiteSpace(symbol)) return;
            symbol = NormalizeSymbol(symbol);

            // TryRemove lets only one caller get the writer, so it is disposed exactly once. A
            // write racing with removal fails silently inside WriteLineInternal.
            if (Writers.TryRemove(symbol, out var sw))
            {
                try
                {
                    WriteLineInternal(sw, $"--- Symbol logging DISABLED for '{symbol}' at {DateTime.Now:o} ---");
                    sw.Flush();
                    sw.Dispose();
                }
                catch
                {
                    // ignore - won't throw from here
                }
            }
        }

        public static bool IsLogging(string symbol)
        {
            if (string.IsNullOrWhiteSpace(symbol)) return false;
            return Writers.ContainsKey(NormalizeSymbol(symbol));
        }

        // Log an incoming RAW package for symbol (prefix with IN)
        public static void LogIncoming(string symbol, string package)
        {
            // Empty packages are ignored, and so are symbols with no enabled writer.
            if (string.IsNullOrWhiteSpace(symbol) || string.IsNullOrEmpty(package)) return;
            symbol = NormalizeSymbol(symbol);

            if (!Writers.TryGetValue(symbol, out var sw)) return;

            try
            {
                WriteLineInternal(sw, $"IN  [{DateTime.Now:O}] {package}");
            }
            catch
            {
                // never throw, silently ignore so caller not disrupted
            }
        }

        // Log an outgoing RAW package for symbol (prefix with OUT)
        public static void LogOutgoing(string symbol, string package)
        {
            if (string.IsNullOrWhiteSpace(symbol) || string.IsNullOrEmpty(package)) return;
            symbol = NormalizeSymbol(symbol);

            if (!Writers.TryGetValue(symbol, out var sw)) return;

            try
            {
                WriteLineInternal(sw, $"OUT [{DateTime.Now:O}] {package}");
            }
            catch
            {
                // ignore
            }
        }

        // Frame'ler ve '|' parçaları içindeki paketleri ayrıştırır ve UPD/REF paketlerinden sembolleri çıkarır.
        // Sadece çıkarılan sembolü dinlenen (IsLogging) ise hedefli log satırı ekler.
        public static void LogOutgoingPacket(string rawPacket)
        {
            // Scans frames between DataProcessor.OpPStart and OpPEnd, then '|'-separated pieces.
            // Text in both forms is checked twice and can be logged twice.
            if (string.IsNullOrEmpty(rawPacket)) return;

            try
            {
                var opStart = DataProcessor.OpPStart;
                var opEnd = DataProcessor.OpPEnd;

                // OpPStart ... OpPEnd arası paketleri dene (tipik frame formatı)
                int idx = 0;
                while (idx < rawPacket.Length)
                {
                    int s = rawPacket.IndexOf(opStart, idx);
                    int e = s >= 0 ? rawPacket.IndexOf(opEnd, s + 1) : -1;
                    // An unmatched start marker stops the frame scan; the remaining text is still
                    // covered by the '|' pass.
                    if (s >= 0 && e > s)
                    {
                        string body = rawPacket.Substring(s + 1, e - s - 1);
                        TryExtractAndLogSymbolsFromFrame(body);
                        idx = e + 1;
                    }
                    else
                        break;
                }

                // '|' ile ayrılmış parçaları tek tek kontrol et.
                var parts = rawPacket.Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (var part in parts)
                {
                    var trimmed = part.Trim();
                    TryExtractAndLogSymbolsFromFrame(trimmed);
                }
            }
            catch (Exception ex)
            {
                try { Logger.LogException(ex, "SymbolTraceLogger.LogOutgoingPacket"); } catch { }
            }
        }

        // İç yardımcı: UPD/REF ile başlayan paketten semboli çıkar ve hedefli logla (filter yok)
        private static void TryExtractAndLogSymbolsFromFrame(string content)
        {
            if (string.IsNullOrWhiteSpace(content)) return;

            // Case-insensitive kontrol ile "UPDSYMBOL" veya "REFSYMBOL" formatlarını yakalıyoruz.
            if (content.Length < 4) return;
            string head = content.Length >= 3 ? content.Substring(0, 3) : content;
            if (head.Equals("UPD", StringComparison.OrdinalIgnoreCase) || head.Equals("REF", StringComparison.OrdinalIgnoreCase))
            {
                // gövde uzunluğu / sembol kısmı
                string body = content.Substring(3);
                int semi = body.IndexOf(';');
                // The symbol runs up to the first ';', or to the end of the content when there is
                // none.
                string sym = semi >= 0 ? body.Substring(0, semi) : body;
                sym = sym.Trim();
                if (!string.IsNullOrEmpty(sym))
                {
                    if (IsLogging(sym))
                    {
                        LogOutgoing(sym, content);
                    }
                }
            }
        }

        // write a line safely to a StreamWriter
        private static void WriteLineInternal(StreamWriter sw, string line)
        {
            try
            {
                // IN and OUT lines come from different threads; one writer takes one line at a time
                lock (sw) sw.WriteLine(line);
                // AutoFlush true even so write immediately
            }
            catch
            {
                // Swallow exceptions to avoid interfering with main flow
            }
        }

        private static string NormalizeSymbol(string symbol)
        {
            return symbol.Trim().ToUpperInvariant();
        }

        // dispose all writers on shutdown
        public static void DisposeAll()
        {
            // Keys are copied first so the dictionary can be changed while iterating; each writer
            // gets a DISABLED line before it closes.
            foreach (var k in Writers.Keys.ToArray())
            {
                DisableLogging(k);
            }
        }
    }
}
