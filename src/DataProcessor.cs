using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Timers;
using System.Text.RegularExpressions;

namespace BriviTro
{
    public class DataProcessor
    {
        // Global symbol storage for the entire application
        public static ConcurrentDictionary<String, Symbol> _symbols = new ConcurrentDictionary<String, Symbol>(StringComparer.OrdinalIgnoreCase);

        // Value Pair Delimiters (YA to local)
        public static char OpPStart = '\u0002';
        public static char OpPEnd = '\u0003';

        private System.Timers.Timer _processTimer;
        private const char PackageDelimiter = '|';
        private System.Timers.Timer _dispatchTimer;
        private readonly Channel<string> _inputChannel;
        private const int DefaultInputChannelCapacity = 20000;

        private const int SaveRetryCount = 3;
        private const int SaveRetryDelayMs = 100;

        private const string _imkbUlusalPazarOpen = "1";
        private const int StaleSymbolDays = 10; // Symbols with no updates for 10+ days are considered stale
        private static readonly string SymbolsFileName = "_Symbols.json";


        public long YuPacketCount { get; private set; } = 0;
        public long ClientDataBytesSent { get; private set; } = 0;

        public event Action<String> LogMessage;
        public event Action<String> DataReadyForDispatch;

        public event Action<String> SymbolAdded;
        public event Action<Symbol> SymbolUpdated;
        public event Action<DateTime> ServerTimeUpdated;

        StringBuilder _inputBuffer = new StringBuilder();
        StringBuilder _outputBuffer = new StringBuilder();

        // File path to persist symbols between restarts
        private readonly string SymbolsFilePath = Path.Combine(AppContext.BaseDirectory, SymbolsFileName);
        private readonly object _symbolsFileLock = new object();
        private readonly object _processLock = new object();

        public DataProcessor()
        {
            // Create bounded channel for incoming raw data
            var opts = new BoundedChannelOptions(DefaultInputChannelCapacity)
            {
                SingleReader = true,
                SingleWriter = false,
                AllowSynchronousContinuations = false,
                FullMode = BoundedChannelFullMode.Wait
            };
            _inputChannel = Channel.CreateBounded<string>(opts);

            // Then initialize timers and start processor loops
            InitializeTimers();

            // Load persisted symbols from previous session
            LoadSymbolsFromFile();

            // Start background task to read from input channel
            Task.Run(ProcessInputChannelLoop);
        }

        private void InitializeTimers()
        {
            // 50ms intervalle veriyi oku dönüştür ve pakete aktar.
            _processTimer = new System.Timers.Timer(50);
            // Ticks never overlap: a tick that finds the previous one still processing is skipped,
            // so packets are applied in order and counters are not raced.
            _processTimer.Elapsed += (s, e) =>
            {
                if (!Monitor.TryEnter(_processLock)) return;
                try { ProcessBuffer(s, e); }
                finally { Monitor.Exit(_processLock); }
            };
            _processTimer.AutoReset = true;

            // İşlenmiş veriyi 100 milisaniyede bir gönderir.
            _dispatchTimer = new System.Timers.Timer(100);
            _dispatchTimer.Elapsed += DispatchData;
            _dispatchTimer.AutoReset = true;
        }

        public void Start()
        {
            _processTimer.Start();
            _dispatchTimer.Start();
            LogMessage?.Invoke("Veri İşleme ve Dağıtım Timer'ları başlatıldı.");
        }

        public void Stop()
        {
            _processTimer.Stop();
            _dispatchTimer.Stop();
            try
            {
                // Mark channel as complete so the background loop can finish
                _inputChannel.Writer.Complete();
            }
            catch { /* ignore if already completed */ }

            // Persist symbols on stop
            SaveSymbolsToFile();
        }

        public void AppendData(String data)
        {
            if (string.IsNullOrEmpty(data)) return;
            // Try to write without blocking; if full, fall back to waiting write which applies backpressure.
            if (!_inputChannel.Writer.TryWrite(data))
            {
                try
                {
                    // This will block the caller until space is available (keeps reader's work fast).
                    _inputChannel.Writer.WriteAsync(data).AsTask().Wait();
                }
                catch (Exception ex)
                {
                    LogMessage?.Invoke("AppendData: failed to enqueue incoming data: " + ex.Message);
                }
            }
        }

        // Background loop: read chunks continuously and append to _inputBuffer.
        private async Task ProcessInputChannelLoop()
        {
            try
            {
                var reader = _inputChannel.Reader;

                // Read all available chunks until channel completes
                await foreach (var chunk in reader.ReadAllAsync())
                {
                    // Lock only for modifying the shared buffer to reduce lock time
                    lock (_inputBuffer)
                    {
                        _inputBuffer.Append(chunk);
                    }
                }
            }
            catch (Exception ex)
            {
                LogMessage?.Invoke("ProcessInputChannelLoop error: " + ex.Message);
                Logger.LogException(ex, nameof(ProcessInputChannelLoop));
            }
        }

        private void ProcessBuffer(object sender, ElapsedEventArgs e)
        {
            String bufferContent;
            lock (_inputBuffer)
            {
                if (_inputBuffer.Length == 0)
                    return;

                // Only text up to the last '|' is taken; a trailing partial packet stays in the
                // buffer and is completed by later chunks. Example: buffer "YU;1=A|YU;1=B" yields
                // "YU;1=A|" and leaves "YU;1=B" for the next tick.
                int lastDelimiterIndex = _inputBuffer.ToString().LastIndexOf(PackageDelimiter);
                if (lastDelimiterIndex == -1)
                {
                    // Henüz tam bir paket yok, bekleyin
                    return;
                }

                // Tam paketleri al
                bufferContent = _inputBuffer.ToString(0, lastDelimiterIndex + 1);

                // Arabellekten işlenen paketleri kaldır
                _inputBuffer.Remove(0, lastDelimiterIndex + 1);
            }

            // Paketleri '|' ile ayır
            String[] packages = bufferContent.Split(new char[] { PackageDelimiter }, StringSplitOptions.RemoveEmptyEntries);

            // Update statistics: total packets processed from buffer (excl. delimiters)
            try { IBOFStatistics.TotalPacketsReceived += packages.Length; } catch { }

            // Her bir paketi işle
            foreach (String package in packages)
            {
                ProcessPackage(package.Trim());
            }
        }

        private void ProcessPackage(String package)
        {
            if (string.IsNullOrEmpty(package)) return;
            // Extract event code and incorporate
            int idx = package.IndexOf(';');
            // A package with no ';' is treated as a bare event code, such as "Login".
            string eventCode = idx == -1 ? package : package.Substring(0, idx);
            switch (eventCode)
            {
                case "YU":
                    YuPacketCount++;
                    try
                    {
                        IBOFStatistics.YuPacketCount = YuPacketCount;
                    }
                    catch { }
                    ProcessUpdatePackage(package, allowClientDispatch: true);
                    break;
                case "YR":
                    try { IBOFStatistics.YrPacketCount++; } catch { }
                    ProcessUpdatePackage(package, allowClientDispatch: false);

                    break;
                case "DEF":
                    // Symbol reference/static information packet
                    try { IBOFStatistics.DefPacketCount++; } catch { }
                    ProcessSymbolDefPackage(package);
                    break;
                case "DR":
                    // Only counted
                    try { IBOFStatistics.DrPacketCount++; } catch { }
                    break;
                case "DT":
                    // DT include date time stamp - parse to update server time only
                    try
                    {
                        ProcessDtPackage(package);
                    }
                    catch (Exception ex)
                    {
                        LogMessage?.Invoke("DT processing error: " + ex.Message);
                        Logger.LogException(ex, nameof(ProcessDtPackage));
                    }
                    break;
                case "Login":
                    // No-op
                    break;
                default:
                    break;
            }
        }

        // Return a snapshot of known symbol keys
        public IEnumerable<string> GetAllSymbolKeys()
        {
            return _symbols.Keys.ToArray();
        }

        // Parse and merge update packages into the aggregated symbol
        // allowClientDispatch: when true, built client package is appended to outputbuffer for dispatch
        // Package format can be: YU;...| or YR;...
        private void ProcessUpdatePackage(String package, bool allowClientDispatch)
        {
            if (string.IsNullOrEmpty(package)) return;

            string payload = package;
            int idx = package.IndexOf(';');
            if (idx >= 0 && idx + 1 < package.Length)
                payload = package.Substring(idx + 1);

            // Parse key-value pairs into a dictionary
            var map = new Dictionary<int, string>();
            var parts = payload.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var p in parts)
            {
                // Split at the first '=' only, so values may contain '='.
                var kv = p.Split(new[] { '=' }, 2);
                if (kv.Length != 2) continue;

                var keyStr = kv[0].Trim();

                // Try invariant integer key first, then current culture
                if (int.TryParse(keyStr, NumberStyles.Integer, CultureInfo.InvariantCulture, out int k))
                {
                    // A repeated key overwrites the earlier value; the last occurrence wins.
                    map[k] = kv[1];
                    continue;
                }

                // Keys that fail the invariant parse are retried with the current culture.
                if (int.TryParse(keyStr, out k))
                {
                    map[k] = kv[1];
                }
            }

            // Derive symbol name from the mapped Code key (1)
            String key = (map.TryGetValue(1, out var symStr) ? symStr : null) ?? "UNKNOWN";

            // Ignore the THYAO.E symbol
            if (key == "THYAO.E")
            {
                return; // skip processing this package
            }


            // Normalize symbol using prefix if present (map[2] is prefix)
            String prefixCandidate = "";
            if (map.ContainsKey(2)) prefixCandidate = map[2];
            key = SymbolNameValidator.NormalizeSymbol(key, prefixCandidate);

            // Validate symbol name before storing or processing
            if (!SymbolNameValidator.IsValidSymbol(key, prefixCandidate))
            {
                // Do not store invalid symbol names. Attempt to remove any existing invalid entry.
                try { LogMessage?.Invoke("Rejected incoming update for invalid symbol '" + key + "'"); } catch { }
                // An invalid name is removed as well, so an entry stored under that key before
                // validation tightened does not survive.
                _symbols.TryRemove(key, out _);
                return;
            }

            bool isNew = false;
            // The factory can run more than once under contention, so isNew may be set by a call
            // whose symbol was not the one stored; SymbolAdded can then fire more than once for
            // one key.
            Symbol symbol = _symbols.GetOrAdd(key, (key) =>
            {
                isNew = true;
                return new Symbol(key);
            });

            if (isNew)
            {
                try { SymbolAdded?.Invoke(key); } catch { }
            }
            try
            {
                SymbolTraceLogger.LogIncoming(key, package);
            }
            catch { }
            lock (symbol.SyncRoot)
            {
                // Code and metadata
                symbol.Code = key;
                if (map.ContainsKey(2)) symbol.Prefix = map[2];

                // VIP symbols also accept zero last/average prices
                bool isVip = symbol.Prefix == "VIP";

                // Last / bid / ask
                if (TryGetDecimal(map, 3, out decimal val) && (val > 0 || isVip))
                    symbol.LastPrice = val;
                if (TryGetDecimal(map, 4, out val))
                    symbol.LastQuantity = val;
                if (TryGetDecimal(map, 5, out val))
                    symbol.LastVolume = val;
                if (TryGetDecimal(map, 6, out val))
                    symbol.BidPrice = val;
                if (TryGetDecimal(map, 7, out val))
                    symbol.BidQuantity = val;
                if (TryGetDecimal(map, 8, out val))
                    symbol.BidVolume = val;
                if (TryGetDecimal(map, 9, out val))
                    symbol.AskPrice = val;
                if (TryGetDecimal(map, 10, out val))
                    symbol.AskQuantity = val;
                if (TryGetDecimal(map, 11, out val))
                    symbol.AskVolume = val;
                if (TryGetDecimal(map, 12, out val))
                    symbol.OpenPrice = val;
                if (TryGetDecimal(map, 13, out val))
                    symbol.HighLimit = val;
                if (TryGetDecimal(map, 14, out val))
                    symbol.LowLimit = val;

                // Day basis
                if (TryGetDecimal(map, 15, out val))
                    symbol.BasePrice = val;
                if (TryGetDecimal(map, 16, out val))
                    symbol.TickSize = val;
                if (TryGetDecimal(map, 17, out val))
                    symbol.High = val;
                if (TryGetDecimal(map, 18, out val))
                    symbol.Low = val;
                if (TryGetDecimal(map, 19, out val))
                    symbol.PreviousClose = val;

                // Day stats
                if (TryGetDecimal(map, 20, out val))
                    symbol.DayDiff = val;
                if (TryGetDecimal(map, 21, out val))
                    symbol.DayDiffPercent = val;
                if (TryGetDecimal(map, 22, out val))
                    symbol.DayTotalQuantity = val;
                if (TryGetDecimal(map, 23, out val))
                    symbol.DayVolume = val;
                // Same rule as the last price: only VIP symbols accept a zero or negative average
                // price.
                if (TryGetDecimal(map, 24, out val) && (val > 0 || isVip))
                    symbol.AveragePrice = val;

                if (TryGetDecimal(map, 25, out val))
                    symbol.PrevSettlementPrice = val;
                if (TryGetDecimal(map, 26, out val))
                    symbol.SettlementPrice = val;

                // Dates / timestamp
                if (TryGetDecimal(map, 27, out val))
                    symbol.RelativePrice = val;
                // Keys 28 and 29 are date and time; the timestamp is replaced only when the date
                // parses.
                var parsedTs = ParseDateTimeFromMap(map, 28, 29);
                if (parsedTs.HasValue)
                    symbol.Timestamp = parsedTs.Value;

                // Balance - theoretical 
                if (TryGetDecimal(map, 30, out val))
                    symbol.BalancePrice = val;
                if (TryGetDecimal(map, 31, out val))
                    symbol.BalanceQuantity = val;
                if (TryGetDecimal(map, 32, out val))
                    symbol.BalanceBidRemaining = val;
                if (TryGetDecimal(map, 33, out val))
                    symbol.BalanceAskRemaining = val;
                if (TryGetDecimal(map, 34, out val))
                    symbol.BalanceLastDiff = val;
                if (TryGetDecimal(map, 35, out val))
                    symbol.BalanceLastDiffPercent = val;
                if (TryGetDecimal(map, 36, out val))
                    symbol.BalanceQuantityDiff = val;
                if (TryGetDecimal(map, 37, out val))
                    symbol.SettlementDiff = val;
                if (TryGetDecimal(map, 38, out val))
                    symbol.SettlementDiffPercent = val;
                // Status, open interest and its change are parsed as int; decimal values such as
                // "1.5" fail and leave the field as it was.
                if (TryGetInt(map, 39, out int intVal))
                    symbol.Status = intVal;

                // Advanced
                if (TryGetDecimal(map, 40, out val))
                    symbol.BondYieldCompound = val;
                if (TryGetDecimal(map, 41, out val))
                    symbol.BondYieldSimple = val;
                if (TryGetDecimal(map, 42, out val))
                    symbol.BondAccumulatedYield = val;
                if (TryGetDecimal(map, 43, out val))
                    symbol.BondDaysToMaturity = val;
                if (TryGetDecimal(map, 44, out val))
                    symbol.BondCouponDaysRemaining = val;
                if (TryGetDecimal(map, 45, out val))
                    symbol.BondInflationFactor = val;
                if (TryGetDecimal(map, 46, out val))
                    symbol.WeekDiffPercent = val;
                if (TryGetDecimal(map, 47, out val))
                    symbol.WeekDiff = val;
                if (TryGetDecimal(map, 48, out val))
                    symbol.MonthDiffPercent = val;
                if (TryGetDecimal(map, 49, out val))
                    symbol.MonthDiff = val;
                if (TryGetDecimal(map, 50, out val))
                    symbol.YearDiffPercent = val;
                if (TryGetDecimal(map, 51, out val))
                    symbol.YearDiff = val;

                // OTC
                if (TryGetDecimal(map, 52, out val))
                    symbol.MarketMakerAsk = val;
                if (TryGetDecimal(map, 53, out val))
                    symbol.MarketMakerBid = val;

                // Option and Futures
                if (TryGetInt(map, 54, out intVal))
                    symbol.OpenInterest = intVal;
                if (TryGetInt(map, 55, out intVal))
                    symbol.OpenInterestDiff = intVal;
            }

            // Raise symbol updated event with snapshot (after releasing lock)
            try
            {
                // Raised outside the lock, so handlers see the object while other packages may
                // already be changing it.
                SymbolUpdated?.Invoke(symbol);
            }
            catch { }

            // Also build a client-specific update package from the aggregated symbol and queue it for dispatch
            if (allowClientDispatch)
            {
                // The symbol is fetched again by key because it may have been removed by a
                // concurrent invalid-name package since GetOrAdd; in that case nothing is queued.
                if (_symbols.TryGetValue(key, out var storedSymbol))
                {
                    string pkg = BuildClientUpdatePackage(storedSymbol);
                    // An empty string means no client output: an invalid name, the skipped symbol,
                    // or a format other than OPTIMUS.
                    if (pkg!="")
                    {
                        lock (_outputBuffer)
                        {
                            _outputBuffer.Append(pkg);
                        }
                    }
                }

            }
        }

        private void ProcessDtPackage(String package)
        {
            if (string.IsNullOrEmpty(package)) return;

            // Strip prefix up to first ';'
            string payload = package;
            int idx = package.IndexOf(';');
            if (idx >= 0 && idx + 1 < package.Length)
                payload = package.Substring(idx + 1).Trim();

            // Find the first 14 contiguous digits (yyyyMMddHHmmss)
            var match = _tsRegex.Match(payload);
            if (!match.Success)
            {
                LogMessage?.Invoke("DT package received but no timestamp found: " + package);
                return;
            }

            string dt = match.Value;

            // The 14 digits matched above must also form a real date; "20241340000000" matches the
            // regex but fails here because month 13 does not exist.
            if (!DateTime.TryParseExact(dt, "yyyyMMddHHmmss", CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var ts))
            {
                LogMessage?.Invoke("DT timestamp parse failed: " + dt);
                return;
            }
            try
            {
                ServerTimeUpdated?.Invoke(ts);
            }
            catch { }

            // Determine output format: OPTIMUS production clients expect separate TIM and DAT O(P)O(P) packets,
            // while older format (and current behaviour) expects DT;yyyyMMddHHmmss|
            var fmt = AppSettings.Instance.ClientPackageFormat?.Trim()?.ToUpperInvariant() ?? "DIGER";
            if (fmt == "OPTIMUS")
            {
                // TIM packet expects time in "HH:mm:ss" format (no trailing timezone)
                string timeStr = ts.ToString("HH:mm:ss", CultureInfo.InvariantCulture);

                // DAT packet expects date as DD/MM/YYYY (dd/MM/yyyy) separated by '/'
                string day = ts.ToString("dd", CultureInfo.InvariantCulture);
                string month = ts.ToString("MM", CultureInfo.InvariantCulture);
                string year = ts.ToString("yyyy", CultureInfo.InvariantCulture);

                // Append two separate packets
                StringBuilder sb = new StringBuilder();
                // TIM
                sb.Append(OpPStart);
                sb.Append("TIM" + timeStr + ";");
                sb.Append(OpPEnd);
                // DAT
                sb.Append(OpPStart);
                // The ";1;" after the date is sent on every DAT packet, whatever the timestamp.
                sb.Append("DAT" + day + "/" + month + "/" + year + ";1;");
                sb.Append(OpPEnd);

                lock (_outputBuffer)
                {
                    _outputBuffer.Append(sb.ToString());
                }
            }
            else
            {
                // Build the DT response matching broker format (yyyyMMddHHmmss)
                String dtPackageOut = "DT;" + dt + "|";
                lock (_outputBuffer)
                {
                    _outputBuffer.Append(dtPackageOut);
                }
            }
        }

        // Process DEF packages - static symbol information
        private void ProcessSymbolDefPackage(String package)
        {
            if (string.IsNullOrEmpty(package)) return;

            string payload = package;
            int idx = package.IndexOf(';');
            if (idx >= 0 && idx + 1 < package.Length)
                payload = package.Substring(idx + 1);

            // Parse key-value pairs into a dictionary
            var map = new Dictionary<int, string>();
            var parts = payload.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var p in parts)
            {
                var kv = p.Split(new[] { '=' }, 2);
                if (kv.Length != 2) continue;

                var keyStr = kv[0].Trim();

                // Try invariant integer key first, then current culture
                if (int.TryParse(keyStr, NumberStyles.Integer, CultureInfo.InvariantCulture, out int k))
                {
                    map[k] = kv[1];
                    continue;
                }

                if (int.TryParse(keyStr, out k))
                {
                    map[k] = kv[1];
                }
            }

            String key = (map.TryGetValue(1, out var symStr) ? symStr : null) ?? "UNKNOWN";

            // Ignore the THYAO.E symbol
            if (key == "THYAO.E")
            {
                return;
            }

            // Normalize symbol using prefix
            String prefixCandidate = "";
            if (map.ContainsKey(2)) prefixCandidate = map[2];
            key = SymbolNameValidator.NormalizeSymbol(key, prefixCandidate);

            // Validate symbol name
            if (!SymbolNameValidator.IsValidSymbol(key, prefixCandidate))
            {
                try { LogMessage?.Invoke("Rejected DEF for invalid symbol '" + key + "'"); } catch { }
                _symbols.TryRemove(key, out _);
                return;
            }

            bool isNew = false;
            Symbol symbol = _symbols.GetOrAdd(key, (key) =>
            {
                isNew = true;
                return new Symbol(key);
            });

            if (isNew)
            {
                try { SymbolAdded?.Invoke(key); } catch { }
            }

            // Every field is written under SyncRoot, so a DEF and an update for the same symbol do
            // not interleave their writes.
            lock (symbol.SyncRoot)
            {
                // Code and metadata
                symbol.Code = key;
                if (map.ContainsKey(2)) symbol.Prefix = map[2];

                // Static symbol information (DEF specific)
                if (map.ContainsKey(3)) symbol.Description = map[3];
                if (map.ContainsKey(4)) symbol.Series = map[4];
                if (map.ContainsKey(5)) symbol.Group = map[5];
                if (map.ContainsKey(6)) symbol.IndexType = map[6];
                // DEF and update packages both write TickSize, HighLimit, LowLimit and BasePrice;
                // whichever arrives last wins.
                if (TryGetDecimal(map, 7, out decimal tickSize)) symbol.TickSize = tickSize;
                if (TryGetInt(map, 8, out int priceDecimals)) symbol.PriceDecimals = priceDecimals;
                
                // Settlement limits (static values)
                if (TryGetDecimal(map, 9, out decimal highLimit)) symbol.HighLimit = highLimit;
                if (TryGetDecimal(map, 10, out decimal lowLimit)) symbol.LowLimit = lowLimit;
                if (TryGetDecimal(map, 11, out decimal basePrice)) symbol.BasePrice = basePrice;
                
                if (map.ContainsKey(12)) symbol.SectorCode = map[12];
                if (TryGetInt(map, 13, out int grossSettlement)) symbol.GrossSettlement = grossSettlement;
                if (map.ContainsKey(14)) symbol.Market = map[14];
                if (TryGetInt(map, 15, out int subMarket)) symbol.SubMarket = subMarket;
            }

            // Raise symbol updated event
            try
            {
                SymbolUpdated?.Invoke(symbol);
            }
            catch { }
        }

        // Build a client package for the symbol; only the OPTIMUS format produces output
        public String BuildClientUpdatePackage(Symbol symbol)
        {
            var fmt = AppSettings.Instance.ClientPackageFormat?.Trim()?.ToUpperInvariant() ?? "DIGER";
            StringBuilder sb = new StringBuilder();
            // Validation runs before any field access, so a null symbol returns empty here instead
            // of throwing.
            if (!SymbolNameValidator.IsValidSymbol(symbol?.Code ?? string.Empty, symbol?.Prefix ?? string.Empty))
                return string.Empty;

            if (symbol.Code == "THYAO.E")
                return "";

            if (fmt == "OPTIMUS")
            {
                // OPTIMUS O(p) format for production OPTIMUS broker/client
                // Format: o(p)UPD{SymboCode};13{BidPrice};14{AskPrice};15{LastPrice};17{AveragePrice};23{LowPrice};24{HighPrice};25{SettlementPrice};26{PreviousClosePrice}o(p)
                // Fields 25 and 26 are sent only for VIP symbols
                
                if (symbol.Prefix== "VIP")
                {
                sb.Append(OpPStart);
                sb.Append("UPD");
                sb.Append(symbol.Code + ";");
                sb.Append("13" + symbol.BidPrice.ToString(CultureInfo.InvariantCulture) + ";");
                sb.Append("14" + symbol.AskPrice.ToString(CultureInfo.InvariantCulture) + ";");
                sb.Append("15" + symbol.LastPrice.ToString(CultureInfo.InvariantCulture) + ";");
                sb.Append("17" + symbol.AveragePrice.ToString(CultureInfo.InvariantCulture) + ";");
                sb.Append("23" + symbol.Low.ToString(CultureInfo.InvariantCulture) + ";");
                sb.Append("24" + symbol.High.ToString(CultureInfo.InvariantCulture) + ";");
                sb.Append("25" + symbol.SettlementPrice.ToString(CultureInfo.InvariantCulture) + ";");
                sb.Append("26" + symbol.PrevSettlementPrice.ToString(CultureInfo.InvariantCulture) + ";");
                sb.Append(OpPEnd);

                }

                else
                {
                    sb.Append(OpPStart);
                    sb.Append("UPD");
                    sb.Append(symbol.Code + ";");
                    sb.Append("13" + symbol.BidPrice.ToString(CultureInfo.InvariantCulture) + ";");
                    sb.Append("14" + symbol.AskPrice.ToString(CultureInfo.InvariantCulture) + ";");
                    sb.Append("15" + symbol.LastPrice.ToString(CultureInfo.InvariantCulture) + ";");
                    sb.Append("17" + symbol.AveragePrice.ToString(CultureInfo.InvariantCulture) + ";");
                    sb.Append("23" + symbol.Low.ToString(CultureInfo.InvariantCulture) + ";");
                    sb.Append("24" + symbol.High.ToString(CultureInfo.InvariantCulture) + ";");
                    sb.Append(OpPEnd);
                }

            }

            return sb.ToString();
        }

        private void DispatchData(object sender, ElapsedEventArgs e)
        {
            String outputData;
            lock (_outputBuffer)
            {
                // An empty buffer raises no event, so subscribers never receive an empty string.
                if (_outputBuffer.Length == 0)
                    return;

                // The buffer is copied and cleared under one lock, so output appended during the
                // event goes into the next dispatch.
                outputData = _outputBuffer.ToString();

                // Arabellekteki tüm mesajları gönderilmek üzere bir tampon olarak kullanacağız.
                _outputBuffer.Clear();
            }

            // İşlenmiş verileri bir sonraki aşamaya (örneğin, bir serverpipe'a veya dosyaya yazmak) gönderin:
            DataReadyForDispatch?.Invoke(outputData);

            // Increment ClientDataBytesSent by the byte count of outputData
            ClientDataBytesSent += Encoding.UTF8.GetByteCount(outputData);
        }

        // Attempt to get a DataProcessor Symbol by its Code. Returns true if found.
        internal bool TryGetSymbol(string code, out Symbol sym)
        {
            sym = null;
            try
            {
                // OrdinalIgnoreCase on the dictionary makes lookups case-insensitive, so "abc"
                // finds "ABC".
                if (_symbols.TryGetValue(code, out var found))
                {
                    sym = found;
                    return true;
                }

                return false;
            }
            catch (Exception ex)
            {
                Logger.LogException(ex, nameof(TryGetSymbol));
                return false;
            }
        }

        // Load persisted symbols from previous session
        private void LoadSymbolsFromFile()
        {
            lock (_symbolsFileLock)
            {
                try
                {
                    if (!File.Exists(SymbolsFilePath)) return;
                    var json = File.ReadAllText(SymbolsFilePath, Encoding.UTF8);
                    if (string.IsNullOrWhiteSpace(json)) return;

                    var items = JsonSerializer.Deserialize<List<Symbol>>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                    if (items == null) return;

                    int loaded = 0;
                    int skippedStale = 0;
                    int skippedInvalid = 0;
                    // Cutoff uses local time to match the local timestamps parsed from the feed.
                    // Example: StaleSymbolDays 10 on the 20th gives a cutoff on the 10th at the
                    // same clock time.
                    var cutoffDate = DateTime.Now.AddDays(-StaleSymbolDays);

                    foreach (var s in items)
                    {
                        if (string.IsNullOrWhiteSpace(s.Code)) continue;

                        // Ignore the THYAO.E test symbol entry
                        if (s.Code == "THYAO.E")
                        {
                            continue;
                        }

                        // Validate symbol before loading
                        string normalizedCode = SymbolNameValidator.NormalizeSymbol(s.Code, s.Prefix);
                        if (!SymbolNameValidator.IsValidSymbol(normalizedCode, s.Prefix))
                        {
                            skippedInvalid++;
                            continue;
                        }

                        // Skip stale symbols (0 updates for 10+ days)
                        if (s.Timestamp != DateTime.MinValue && s.Timestamp < cutoffDate)
                        {
                            skippedStale++;
                            Logger.LogInfo($"Skipping stale symbol '{s.Code}' - last update: {s.Timestamp:yyyy-MM-dd HH:mm:ss}");
                            continue;
                        }

                        // Overwrite any existing in-memory entry with the persisted snapshot
                        _symbols.AddOrUpdate(normalizedCode, s, (_, __) => s);
                        loaded++;
                    }

                    LogMessage?.Invoke($"Symbols loaded: {loaded}, skipped stale (>{StaleSymbolDays} days): {skippedStale}, skipped invalid: {skippedInvalid}");
                    Logger.LogInfo($"LoadSymbolsFromFile: loaded={loaded}, skippedStale={skippedStale}, skippedInvalid={skippedInvalid}");
                }
                catch (Exception ex)
                {
                    LogMessage?.Invoke("Failed to load symbols: " + ex.Message);
                    Logger.LogException(ex, nameof(LoadSymbolsFromFile));
                }
            }
        }

        // Save all known symbols to disk (with retries, via a temp file)
        private void SaveSymbolsToFile()
        {
            lock (_symbolsFileLock)
            {
                for (int attempt = 1; attempt <= SaveRetryCount; attempt++)
                {
                    try
                    {
                        // The snapshot reads live Symbol objects without their SyncRoot, so a save
                        // during processing can capture fields from different updates.
                        var snapshot = _symbols.Values.OrderBy(x => x.Code).ToList();
                        var json = JsonSerializer.Serialize(snapshot, new JsonSerializerOptions { WriteIndented = true });
                        var tempPath = SymbolsFilePath + ".tmp";

                        // Write to temp then replace the destination
                        File.WriteAllText(tempPath, json, Encoding.UTF8);
                        // Writing the full JSON to a temp file first means a failed write leaves
                        // the previous symbols file intact.
                        File.Copy(tempPath, SymbolsFilePath, true);
                        File.Delete(tempPath);
                        return;
                    }
                    catch (IOException ioEx)
                    {
                        Logger.LogException(ioEx, nameof(SaveSymbolsToFile) + " (IOException)");
                        // If last attempt, log and give up quietly to avoid crashing host
                        if (attempt == SaveRetryCount)
                        {
                            LogMessage?.Invoke($"Failed to save symbols after {SaveRetryCount} attempts: {ioEx.Message}");
                        }
                        else
                        {
                            // Only IOException is retried, up to SaveRetryCount times with
                            // SaveRetryDelayMs between tries (3 tries, 200 ms of waiting in all);
                            // any other exception ends the save at once.
                            Thread.Sleep(SaveRetryDelayMs);
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.LogException(ex, nameof(SaveSymbolsToFile));
                        LogMessage?.Invoke("Failed to save symbols: " + ex.Message);
                        return;
                    }
                }
            }
        }

        // Helpers for robust parsing of raw map strings into typed values.
        // These avoid exceptions when fields are missing, empty, or contain local-format numbers.
        private static bool TryGetString(Dictionary<int, string> map, int key, out string val)
        {
            return map.TryGetValue(key, out val);
        }

        private static bool TryGetDecimal(Dictionary<int, string> map, int key, out decimal value)
        {
            value = 0;
            if (!map.TryGetValue(key, out var raw) || string.IsNullOrWhiteSpace(raw))
                return false;

            // Try invariant parse (most feeds use '.' decimal separator); no thousands separator, so
            // a local-format "301,25" falls through to the fallback instead of reading as 30125
            if (decimal.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
                return true;

            // As a fallback try current culture (in case the feed uses local format)
            if (decimal.TryParse(raw, NumberStyles.Any, CultureInfo.CurrentCulture, out value))
                return true;

            return false;
        }

        private static bool TryGetInt(Dictionary<int, string> map, int key, out int value)
        {
            value = 0;
            if (!map.TryGetValue(key, out var raw) || string.IsNullOrWhiteSpace(raw))
                return false;

            // NumberStyles.Any lets "1,000" parse as 1000, but "12.7" fails because int accepts no
            // fractional part.
            if (int.TryParse(raw, NumberStyles.Any, CultureInfo.InvariantCulture, out value))
                return true;

            if (int.TryParse(raw, NumberStyles.Any, CultureInfo.CurrentCulture, out value))
                return true;

            return false;
        }

        // Convert date (dd/MM/yyyy) + optional time (HHmmss) fields into DateTime (result may be null)
        private static DateTime? ParseDateTimeFromMap(Dictionary<int, string> map, int dateKey, int timeKey)
        {
            TryGetString(map, dateKey, out string dateVal);
            TryGetString(map, timeKey, out string timeVal);

            if (string.IsNullOrWhiteSpace(dateVal))
                return null;

            if (DateTime.TryParseExact(dateVal, "dd/MM/yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
            {
                if (!string.IsNullOrWhiteSpace(timeVal)
                    && DateTime.TryParseExact(timeVal, "HHmmss", CultureInfo.InvariantCulture, DateTimeStyles.None, out var time))
                {
                    // Combines the date from one field with the time from another; a time that
                    // fails to parse leaves midnight on that date.
                    return new DateTime(date.Year, date.Month, date.Day, time.Hour, time.Minute, time.Second);
                }

                return date;
            }

            // Fallback for dates not in dd/MM/yyyy form; the time field is then ignored.
            if (DateTime.TryParse(dateVal, CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
                return date;

            return null;
        }

        /// <summary>
        /// Compiled once and shared by every DT package.
        /// </summary>
        private static readonly Regex _tsRegex = new Regex(@"\d{14}", RegexOptions.Compiled);
    }
}
