/*
 * Checks DataProcessor end to end: packet text goes in through AppendData, and the tests read back
 * the shared static symbol store, the text raised through DataReadyForDispatch and the static
 * packet counters. They cover name normalisation and rejection, zero-price handling, packets split
 * across calls, a decimal comma under the local culture, ordering behind a slow subscriber, the
 * client frame format, and the saved symbol file that Start loads and Stop writes.
 */
using System.Globalization;
using System.Text.Json;

namespace BriviTro.Tests
{
    /// <summary>Feed packets into symbols, client frames and the symbol store.</summary>
    public class DataProcessorTests
    {
        /// <summary>
        /// The symbol store file next to the test binaries, which Start reads and Stop writes.
        /// </summary>
        private static readonly string SymbolsFile = Path.Combine(AppContext.BaseDirectory, "_Symbols.json");

        /// <summary>
        /// Collects every dispatched string. The lock keeps appends from another thread and reads
        /// by the test from overlapping.
        /// </summary>
        private static (DataProcessor processor, Func<string> output) Start()
        {
            var processor = new DataProcessor();
            var output = new StringBuilder();
            processor.DataReadyForDispatch += data => { lock (output) output.Append(data); };
            processor.Start();
            return (processor, () => { lock (output) return output.ToString(); });
        }

        [Fact]
        public void Packets_AreNormalisedValidatedAndCounted()
        {
            Ui.ResetSettings();
            var (processor, output) = Start();
            // The counters are static and shared by all tests, so the final check compares against
            // these starting values.
            long yr = IBOFStatistics.YrPacketCount, def = IBOFStatistics.DefPacketCount, dr = IBOFStatistics.DrPacketCount;

            // One call carries several packets separated by |. The padded lowercase name becomes
            // RULE1, its later zero price leaves 7.5 in place, and the names with a space or a dot
            // are rejected.
            processor.AppendData("YU;1= rule1 ;2=IMKBH;3=7.5|YU;1=RULE1;2=IMKBH;3=0|YU;1=BAD NAME;2=IMKBH;3=1|YU;1=THYAO.E;2=IMKBH;3=1|");
            // For the VIP symbol a zero price does replace 5, unlike the IMKBH case. The YR packet
            // sets a price but produces no UPD output, DR and YR are each counted once, and NOPE
            // is ignored.
            processor.AppendData("YU;1=RULEV;2=VIP;3=5;24=5|YU;1=RULEV;2=VIP;3=0;24=0|YR;1=RULEYR;2=IMKBH;3=4|DR;IMKBY|NOPE|");
            // RULESPLIT is cut across two calls, so the tail of one chunk must be kept until the
            // next call completes it.
            processor.AppendData("DEF;1=RULEDEF;2=IMKBH;3=Açıklama;7=0.05;8=2|YU;1=RULESPLIT;2=IMKB");
            processor.AppendData("H;3=2|");

            Assert.True(Ui.WaitUntil(() => DataProcessor._symbols.ContainsKey("RULESPLIT")));

            // A price in the local (Turkish) format.
            CultureInfo.DefaultThreadCurrentCulture = new CultureInfo("tr-TR");
            // Under tr-TR the comma is the decimal separator, so 7,25 must parse as 7.25; the
            // culture is reset afterwards.
            processor.AppendData("YU;1=RULECOMMA;2=IMKBH;3=7,25|");
            Assert.True(Ui.WaitUntil(() => DataProcessor._symbols.TryGetValue("RULECOMMA", out var c) && c.LastPrice != 0));
            CultureInfo.DefaultThreadCurrentCulture = null;

            // A batch still being processed (slow SymbolAdded subscriber) when newer packets arrive.
            processor.SymbolAdded += key => { if (key == "RULEORDER") Thread.Sleep(500); };
            processor.AppendData("YU;1=RULEORDER;2=IMKBH;3=1|");
            Assert.True(Ui.WaitUntil(() => DataProcessor._symbols.ContainsKey("RULEORDER")));
            // Sent while the subscriber for the first RULEORDER is still sleeping; the final price
            // of 2 shows that the newer packet is applied after the older one.
            processor.AppendData("YU;1=RULEORDER;2=IMKBH;3=2|");
            Ui.Pump(1000);

            processor.Stop();
            var s = DataProcessor._symbols;
            Assert.Equal(2m, s["RULEORDER"].LastPrice);
            Assert.Equal(7.25m, s["RULECOMMA"].LastPrice);
            Assert.Equal(7.5m, s["RULE1"].LastPrice);
            Assert.False(s.ContainsKey("BAD NAME"));
            Assert.False(s.ContainsKey("THYAO.E"));
            Assert.Equal(0m, s["RULEV"].LastPrice);
            Assert.Equal(0m, s["RULEV"].AveragePrice);
            Assert.Equal(4m, s["RULEYR"].LastPrice);
            Assert.Equal("Açıklama", s["RULEDEF"].Description);
            Assert.Equal(0.05m, s["RULEDEF"].TickSize);
            Assert.Equal(2m, s["RULESPLIT"].LastPrice);
            Assert.Equal((yr + 1, def + 1, dr + 1), (IBOFStatistics.YrPacketCount, IBOFStatistics.DefPacketCount, IBOFStatistics.DrPacketCount));
            Assert.DoesNotContain("UPDRULEYR", output());
            Assert.DoesNotContain("BAD NAME", output());
        }

        [Fact]
        public void ClientFrames_FollowThePackageFormat()
        {
            Ui.ResetSettings();
            var (processor, output) = Start();

            processor.AppendData("YU;1=FMTV;2=VIP;3=10;6=9;9=11;17=12;18=8;24=10.5;25=9.5;26=10.25|DT;20241340000000|DT;x20261214093000|");
            Assert.True(Ui.WaitUntil(() => output().Contains("TIM")), output());
            Assert.Equal("\u0002UPDFMTV;139;1411;1510;1710.5;238;2412;2510.25;269.5;\u0003\u0002TIM09:30:00;\u0003\u0002DAT14/12/2026;1;\u0003", output());

            // With the DIGER format the packet text itself is passed on, ending in the raw DT
            // packet.
            AppSettings.Instance.ClientPackageFormat = "DIGER";
            processor.AppendData("YU;1=FMTV;2=VIP;3=11|DT;20261214093100|");
            Assert.True(Ui.WaitUntil(() => output().Contains("DT;")));
            processor.Stop();
            Assert.EndsWith("\u0003DT;20261214093100|", output());
        }

        [Fact]
        public void SymbolStore_SkipsStaleAndInvalidEntries_AndStopSavesIt()
        {
            // FRESH is 9 days old and STALE is 11, so the age cutoff lies between them. The two
            // invalid names are dropped, and NEVERSTAMPED, which has no timestamp set, is kept.
            var saved = new[]
            {
                new Symbol("FRESH") { Prefix = "IMKBH", LastPrice = 1, Timestamp = DateTime.Now.AddDays(-9) },
                new Symbol("STALE") { Prefix = "IMKBH", Timestamp = DateTime.Now.AddDays(-11) },
                new Symbol("BAD NAME") { Prefix = "IMKBH" },
                new Symbol("THYAO.E") { Prefix = "IMKBH" },
                new Symbol("NEVERSTAMPED") { Prefix = "VIP" },
            };
            File.WriteAllText(SymbolsFile, JsonSerializer.Serialize(saved));
            // Clears the static store so only what Start loads from the file is present.
            DataProcessor._symbols.Clear();

            var (processor, _) = Start();
            Assert.Equal(new[] { "FRESH", "NEVERSTAMPED" }, DataProcessor._symbols.Keys.OrderBy(k => k));
            Assert.Equal(1m, DataProcessor._symbols["FRESH"].LastPrice);

            processor.AppendData("YU;1=ADDED;2=IMKBH;3=4|");
            Assert.True(Ui.WaitUntil(() => DataProcessor._symbols.ContainsKey("ADDED")));
            processor.Stop();
            var codes = JsonSerializer.Deserialize<List<Symbol>>(File.ReadAllText(SymbolsFile)).Select(x => x.Code);
            // Stop wrote all three symbols in code order, including the one added while the
            // processor was running.
            Assert.Equal(new[] { "ADDED", "FRESH", "NEVERSTAMPED" }, codes);
        }
    }
}
