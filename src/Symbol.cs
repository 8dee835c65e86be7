using System;
using System.Text.Json.Serialization;

namespace BriviTro
{
    /// <summary>
    /// One instrument's static info and latest market figures; the numeric fields default to zero
    /// until a feed message fills them.
    /// </summary>
    public class Symbol
    {
        #region "CORE"

        /// <summary>
        /// Lock object for callers that update or read several fields together; excluded from JSON
        /// so it is never serialized or expected on input.
        /// </summary>
        [JsonIgnore]
        internal readonly object SyncRoot = new();

        /// <summary>
        /// Parameterless constructor for JSON deserialization; Code starts empty rather than null
        /// so it is never null.
        /// </summary>
        public Symbol()
        {
            Code = string.Empty;
            // DateTime.MinValue marks a symbol whose price has not yet been stamped by a summary
            // message.
            Timestamp = DateTime.MinValue;
        }

        public Symbol(string code)
        {
            Code = code;
            Timestamp = DateTime.MinValue;
        }

        #endregion

        #region "SYMBOL PROPERTIES"

        public string Code { get; set; } // Sembol kodu

        // eMarketApplicationInfo_ResponseT
        public string? Prefix { get; set; } // Sembol öneki

        // eMarketSymbolInfo_BodyT
        public string? Description { get; set; } // Sembol açıklaması
        public string? Series { get; set; } // Sembolün ait olduğu seri
        /// <summary>
        /// The property name must stay Group; Category is overridden for the
        /// ObservableCollection&lt;Symbol&gt; list.
        /// </summary>
        public string? Group { get; set; } // Sakın "Category" yapma çünkü ObservableCollection<Symbol> listesi için override ediliyor

        /// <summary>
        /// 1) Endeks Tipi
        /// 2) Emtia Endeksi Tipi
        /// 3) Vadeli Endeks Tipi
        /// 4) Repo Endeks Tipi
        /// 5) Stok Opsiyon Tipi
        /// 6) Türev Endeksi Tipi
        /// 7) Vadeli Emtia Endeksi Tipi
        /// 8) İhale Endeks Tipi
        /// 9) Hisse Senedi Tipi
        /// 10) Spot Emtia Endeksi Tipi
        /// 11) Vadeli Karma Endeksi Tipi
        /// 12) Vadeli Karma Opsiyon Tipi
        /// 13) Vadeli Opsiyon Tipi
        /// 14) Karma Endeksi Tipi
        /// 15) Kıymet Tipi
        /// 16) Reporto Tipi
        /// 17) Sektör Opsiyon Tipi
        /// 18) Stok Endeksi Tipi
        /// 19) Spot Endeks Tipi
        /// 20) Repo Tipi
        /// 21) Turev Vadeli Endeks Tipi
        /// 22) Vdli. Emtia Endksi. Tipi
        /// 23) Vadeli Eur Tipi
        /// 24) Vadeli Usd Tipi
        /// 25) Vadeli Tefas Tipi
        /// 26) Tefas Tipi
        /// 27) Kriptokıymetler Tipi
        /// -1) Tanımlanmamış Enstrüman
        /// </summary>
        public string? IndexType { get; set; } // Enstrüman Tipi
        /// <summary>
        /// Number of decimals to show prices with; zero until symbol info arrives.
        /// </summary>
        public int PriceDecimals { get; set; } // Fiyat Ondalık Basamak Sayısı
        public string? SectorCode { get; set; } // Sektör Kodu
        public int GrossSettlement { get; set; } // Brüt Takas Kodu

        /// <summary>
        /// 1 = A Piyasası
        /// 2 = A2 Piyasası
        /// 3 = B Piyasası
        /// 4 = B2 Piyasası
        /// 5 = Serbest İhale Piyasası
        /// 6 = -
        /// 7 = Özelleştirme İhale Piyasası
        /// 8 = Primler ve Garanti Belgeleri Piyasası
        /// 9 = Repo Piyasası
        /// 10 = YP Piyasası
        /// 11 = YP Emtia Piyasası
        /// 12 = Spot Emtia Piyasası
        /// 13 = Spot Döviz Piyasası
        /// 14 = Sanal Tarım ve Hayvancılık Piyasası
        /// 15 = Vadeli Döviz Piyasası
        /// 16 = İMKB
        /// 17 = Atıl
        /// 18 = H Piyasası
        /// 19 = Kıymetli Maden Piyasası
        /// 20 = İNK Piyasası
        /// 21 = MKK C Piyasası
        /// 22 = Sermaye Pöhleri Aşınması Piyasası
        /// -1 = Bilinmeyen Piyasa Kodu
        /// </summary>
        public string Market { get; set; } // Piyasa Kodu
        /// <summary>
        /// Market is a string code while SubMarket is an int, so the two compare differently.
        /// </summary>
        public int SubMarket { get; set; } // Alt Piyasa Kodu
        /// <summary>
        /// Smallest allowed price step; stays zero until symbol info sets it, so it is no valid
        /// divisor before then.
        /// </summary>
        public decimal TickSize { get; set; } // Minimum fiyat adımı

        // eMarketSymbolSummary_BodyT
        public decimal LastPrice { get; set; } // Son İşlem Fiyatı
        public decimal LastQuantity { get; set; } // Son İşlem Miktarı
        public decimal LastVolume { get; set; } // Son İşlem Hacmi
        public decimal BidPrice { get; set; } // Alış Fiyatı
        public decimal BidQuantity { get; set; } // Alış Miktarı
        public decimal BidVolume { get; set; } // Alış Hacmi
        public decimal AskPrice { get; set; } // Satış Fiyatı
        public decimal AskQuantity { get; set; } // Satış Miktarı
        public decimal AskVolume { get; set; } // Satış Hacmi
        public decimal OpenPrice { get; set; } // Açılış Fiyatı
        public decimal HighLimit { get; set; } // Yüksek Limit Fiyat
        public decimal LowLimit { get; set; } // Düşük Limit Fiyat
        public decimal BasePrice { get; set; } // Baz Fiyat
        public decimal High { get; set; } // En Yüksek
        public decimal Low { get; set; } // En Düşük
        public decimal PreviousClose { get; set; } // Önceki Kapanış
        public decimal DayDiff { get; set; } // Günlük Değişim
        public decimal DayDiffPercent { get; set; } // Günlük Değişim Yüzdesi
        public decimal DayTotalQuantity { get; set; } // Toplam İşlem Miktarı
        public decimal DayVolume { get; set; } // Hacim
        public decimal AveragePrice { get; set; } // Ortalama Fiyatı
        public decimal PrevSettlementPrice { get; set; } // Önceki Seans Takas Fiyatı
        public decimal SettlementPrice { get; set; } // Takas Fiyatı
        /// <summary>
        /// For premiums and warrants this holds a premium percentage, not a price.
        /// </summary>
        public decimal RelativePrice { get; set; } // Nispi Fiyatı (Primler ve Garanti Belgelerinde Prim Yüzdesi)
        /// <summary>
        /// Time the current price became active; stays MinValue until set.
        /// </summary>
        public DateTime Timestamp { get; set; } // Fiyat Aktif Tarihi
        public decimal BalancePrice { get; set; } // Denge Fiyatı
        public decimal BalanceQuantity { get; set; } // Denge Miktarı
        public decimal BalanceBidRemaining { get; set; } // Denge Alış Fazlası Veya Eksiği
        public decimal BalanceAskRemaining { get; set; } // Denge Satış Fazlası Veya Eksiği
        public decimal BalanceLastDiff { get; set; } // Denge Son Fiyat Farkı
        public decimal BalanceLastDiffPercent { get; set; } // Denge Son Fiyat Farkı %
        public decimal BalanceQuantityDiff { get; set; } // Denge Son Alış ve Satış Miktarı Farkı
        public decimal SettlementDiff { get; set; } // Takas Fiyatı Değişim
        public decimal SettlementDiffPercent { get; set; } // Takas Fiyatı Değişim %
        /// <summary>
        /// Raw status code kept exactly as received.
        /// </summary>
        public int Status { get; set; } // Durum
        public decimal BondYieldCompound { get; set; } // Bileşik Getiri Oran
        public decimal BondYieldSimple { get; set; } // Basit Getiri Oran
        public decimal BondAccumulatedYield { get; set; } // Kümülatif Getiri Bilgisi
        /// <summary>
        /// Bond fields stay zero for instruments that are not bonds.
        /// </summary>
        public decimal BondDaysToMaturity { get; set; } // Vadeye Kalan Gün Bilgisi
        public decimal BondCouponDaysRemaining { get; set; } // Son Kupon - Bugün Gün Sayısı
        public decimal BondInflationFactor { get; set; } // Enflasyon Faktörü
        public decimal WeekDiffPercent { get; set; } // Haftalık Fiyat Değişim Yüzdesi
        public decimal WeekDiff { get; set; } // Haftalık Fiyat Farkı
        public decimal MonthDiffPercent { get; set; } // Aylık Fiyat Değişim Yüzdesi
        public decimal MonthDiff { get; set; } // Aylık Fiyat Farkı
        public decimal YearDiffPercent { get; set; } // Yıllık Fiyat Değişim Yüzdesi
        public decimal YearDiff { get; set; } // Yıllık Fiyat Farkı
        public decimal MarketMakerAsk { get; set; } // Market Maker Satış
        public decimal MarketMakerBid { get; set; } // Market Maker Alış
        /// <summary>
        /// Open interest uses int, unlike the decimal quantities above.
        /// </summary>
        public int OpenInterest { get; set; } // Açık Pozisyon
        public int OpenInterestDiff { get; set; } // Açık Pozisyon Değişimi

        #endregion
    }
}
