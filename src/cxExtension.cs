using System;
using System.Windows.Forms;
using System.Reflection;
using System.Globalization;

namespace BriviTro
{
    /// <summary>
    /// Extension helpers for WinForms controls and trading-calendar checks.
    /// </summary>
    public static class cxExtension
    {
        /// <summary>
        /// DoubleBuffered is protected on Control, so reflection is the only way to set it from
        /// outside; failures are logged instead of thrown.
        /// </summary>
        public static void _DoubleBuffer(this Panel panel, bool setting)
        {
            try
            {
                var type = panel.GetType();
                // The lookup runs on the runtime type, so subclasses of Panel are covered too.
                var property = type.GetProperty("DoubleBuffered", BindingFlags.Instance | BindingFlags.NonPublic);
                if (property != null)
                {
                    property.SetValue(panel, setting);
                }
                else
                {
                    Logger.LogException(new NullReferenceException("Property 'DoubleBuffered' not found."), "cxExtension-_DoubleBuffer");
                }
            }
            catch (Exception ex)
            {
                Logger.LogException(ex, "cxExtension-_DoubleBuffer");
            }
        }

        /// <summary>
        /// Same reflection approach for ListView, to cut flicker on frequent redraws.
        /// </summary>
        public static void _DoubleBuffer(this ListView listview, bool setting)
        {
            try
            {
                var type = listview.GetType();
                var property = type.GetProperty("DoubleBuffered", BindingFlags.Instance | BindingFlags.NonPublic);
                if (property != null)
                {
                    property.SetValue(listview, setting);
                }
                else
                {
                    Logger.LogException(new NullReferenceException("Property 'DoubleBuffered' not found."), "cxExtension-_DoubleBuffer");
                }
            }
            catch (Exception ex)
            {
                Logger.LogException(ex, "cxExtension-_DoubleBuffer");
            }
        }

        /// <summary>
        /// Returns 0 for a trading day, 1 for a half day (eve) and 2 for a full holiday; weekends
        /// always return 2.
        /// </summary>
        public static int _HolidayStatusWeekDays(this DateTime date)
        {
            try
            {
                // 1 for half day
                // 2 for full
                if (date.DayOfWeek == DayOfWeek.Sunday || date.DayOfWeek == DayOfWeek.Saturday)
                    return 2;

                // The ar-SA culture formats dates in the Hijri calendar, so the religious holidays
                // move with the lunar year; for example, Hijri 10/01 returns 2.
                CultureInfo hijriCulture = CultureInfo.CreateSpecificCulture("ar-SA");
                // Day and month are compared as two-digit strings, so the leading zero in checks
                // like "09" is required.
                string hijriDay = date.ToString("dd", hijriCulture);
                string hijriMonth = date.ToString("MM", hijriCulture);

                // Lunar checks come before the fixed Gregorian ones, so a date that matches both
                // gets the lunar result.
                if (hijriMonth == "09" && date.AddDays(1).ToString("MM", hijriCulture) == "10") // Ramazan Bayramı Arefesi (ayın son günü: 29 veya 30)
                    return 1;
                if (hijriMonth == "10" && hijriDay == "01") // Ramazan Bayramı Birinci Günü
                    return 2;
                if (hijriMonth == "10" && hijriDay == "02") // Ramazan Bayramı İkinci Günü
                    return 2;
                if (hijriMonth == "10" && hijriDay == "03") // Ramazan Bayramı Üçüncü Günü
                    return 2;
                if (hijriMonth == "12" && hijriDay == "09") // Kurban Bayramı Arefe Günü
                    return 1;
                if (hijriMonth == "12" && hijriDay == "10") // Kurban Bayramı Birinci Günü
                    return 2;
                if (hijriMonth == "12" && hijriDay == "11") // Kurban Bayramı İkinci Günü
                    return 2;
                if (hijriMonth == "12" && hijriDay == "12") // Kurban Bayramı Üçüncü Günü
                    return 2;
                if (hijriMonth == "12" && hijriDay == "13") // Kurban Bayramı Dördüncü Günü
                    return 2;
                // These fixed dates use the Gregorian fields of date, not the Hijri strings.
                if (date.Month == 1 && date.Day == 1) // Yılbaşı Günü
                    return 2;
                if (date.Month == 4 && date.Day == 23) // Ulusal Egemenlik ve Çocuk Bayramı
                    return 2;
                if (date.Month == 5 && date.Day == 1) // Emek ve Dayanışma Günü
                    return 2;
                if (date.Month == 5 && date.Day == 19) // Atatürk'ü Anma Gençlik ve Spor Günü
                    return 2;
                if (date.Month == 7 && date.Day == 15) // Demokrasi ve Milli Birlik Günü
                    return 2;
                if (date.Month == 8 && date.Day == 30) // Zafer Bayramı
                    return 2;
                if (date.Month == 10 && date.Day == 28) // Cumhuriyet Bayramı Arefesi
                    return 1;
                if (date.Month == 10 && date.Day == 29) // Cumhuriyet Bayramı
                    return 2;

                return 0;
            }
            catch
            {
                // Any culture or formatting failure makes the day count as a trading day.
                return 0;
            }
        }

        /// <summary>
        /// True only for the four property types the UI shows; nullable types and double are
        /// excluded.
        /// </summary>
        public static bool IsDisplayableType(Type t)
        {
            return t == typeof(string) || t == typeof(decimal) || t == typeof(DateTime) || t == typeof(int);
        }
    }
}
