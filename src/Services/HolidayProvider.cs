/*
 * Answers whether a date is a Japanese public holiday and gives its name. Lookups go through a
 * per-instance cache keyed by year. The first lookup for a year builds that year's whole
 * date-to-name map in Build, and later lookups reuse it. Build adds the fixed dates and the
 * Monday-based dates, applies the year-specific moves, and then derives the in-between days and
 * the substitute days from the result.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CalendarApp.Services
{
    /// <summary>
    /// 日本の祝日を算出する。2020 年施行の「国民の祝日に関する法律」（スポーツの日等の改正）に準拠。
    /// 算出方法：固定日 + 移動日（ハッピーマンデー等）+ 春分・秋分の日（天文計算近似）+
    /// 祝日に挟まれた平日（国民の休日）+ 日曜に当たる祝日（振替休日）。
    /// 年ごとに初回のみ算出して以後キャッシュする。
    /// </summary>
    public class HolidayProvider
    {
        /// <summary>
        /// Filled lazily by GetYear and never cleared, so each instance computes a given year at
        /// most once.
        /// </summary>
        private readonly Dictionary<int, Dictionary<DateTime, string>> _cache = new();

        /// <summary>日付の祝日名。祝日でなければ null。</summary>
        public string? GetName(DateTime date)
            => GetYear(date.Year).TryGetValue(date.Date, out var name) ? name : null;

        public bool IsHoliday(DateTime date) => GetName(date) != null;

        private Dictionary<DateTime, string> GetYear(int year)
        {
            if (!_cache.TryGetValue(year, out var map))
            {
                map = Build(year);
                _cache[year] = map;
            }
            return map;
        }

        // === 祝日算出（静的・メモリ上の規則から構築） ===

        private static Dictionary<DateTime, string> Build(int year)
        {
            var h = new Dictionary<DateTime, string>();
            void Add(int month, int day, string name)
            {
                var d = new DateTime(year, month, day);
                // TryAdd keeps the first name if the date is already present.
                h.TryAdd(d, name);
            }
            // 月の第 nth 月曜
            DateTime Nth(int month, int nth)
            {
                var first = new DateTime(year, month, 1);
                // Days forward to the first Monday: if the 1st is a Wednesday, (1 - 3 + 7) % 7 =
                // 5, so Monday is the 6th and nth = 2 gives the 13th.
                int offset = ((int)DayOfWeek.Monday - (int)first.DayOfWeek + 7) % 7;
                return first.AddDays(offset + (nth - 1) * 7);
            }

            Add(1, 1, "元日");
            // Monday holidays are set through the indexer, so they replace any name already stored
            // on that date.
            h[Nth(1, 2)] = "成人の日";
            Add(2, 11, "建国記念の日");
            if (year >= 2020) Add(2, 23, "天皇誕生日");
            // Takes year - 1980, adds 0.242194 days per year and subtracts one day per four years:
            // for 44 this gives 20.8431 + 10.6565 - 11 = 20.4996, truncated to 20.
            Add(3, VernalEquinoxDay(year), "春分の日");
            Add(4, 29, "昭和の日");
            Add(5, 3, "憲法記念日");
            Add(5, 4, "みどりの日");
            Add(5, 5, "こどもの日");
            h[Nth(7, 3)] = "海の日";
            if (year >= 2016) Add(8, 11, "山の日");
            h[Nth(9, 3)] = "敬老の日";
            Add(9, AutumnalEquinoxDay(year), "秋分の日");
            h[Nth(10, 2)] = "スポーツの日";
            Add(11, 3, "文化の日");
            Add(11, 23, "勤労感謝の日");
            if (year >= 1989 && year <= 2018) Add(12, 23, "天皇誕生日");

            // 2020 年・2021 年の五輪特別措置
            ApplyOlympicHolidayOverrides(year, h, Nth);

            // 国民の休日：祝日に挟まれた日（日曜を除く）を休日にする
            foreach (var date in h.Keys.OrderBy(d => d).ToList())
            {
                // Keys were copied with ToList because the loop adds entries. A day qualifies only
                // when both neighbours are holidays, so a Monday 21st and an equinox on the 23rd
                // make the 22nd a holiday.
                var mid = date.AddDays(1);
                if (!h.ContainsKey(mid) && h.ContainsKey(mid.AddDays(1)) && mid.DayOfWeek != DayOfWeek.Sunday)
                    h[mid] = "国民の休日";
            }
            // 振替休日：祝日が日曜日なら、その後の最初の祝日でない日を振替休日に
            foreach (var date in h.Keys.Where(d => d.DayOfWeek == DayOfWeek.Sunday).OrderBy(d => d).ToList())
            {
                // Sundays are copied before any substitute day is added. The walk skips
                // consecutive holidays, so a Sunday 3rd followed by holidays on the 4th and 5th
                // yields the 6th.
                var next = date.AddDays(1);
                while (h.ContainsKey(next)) next = next.AddDays(1);
                h[next] = "振替休日";
            }
            return h;
        }

        /// <summary>
        /// Runs before the derived-day passes, so in-between and substitute days are computed from
        /// the moved dates.
        /// </summary>
        private static void ApplyOlympicHolidayOverrides(int year, Dictionary<DateTime, string> holidays, Func<int, int, DateTime> nthMonday)
        {
            void Move(DateTime regular, DateTime special, string name)
            {
                holidays.Remove(regular);
                holidays[special] = name;
            }
            if (year == 2020)
            {
                // nthMonday is Build's Nth, so the removed date is this year's computed Monday
                // holiday.
                Move(nthMonday(7, 3), new DateTime(2020, 7, 23), "海の日");
                Move(nthMonday(10, 2), new DateTime(2020, 7, 24), "スポーツの日");
                Move(new DateTime(2020, 8, 11), new DateTime(2020, 8, 10), "山の日");
            }
            else if (year == 2021)
            {
                Move(nthMonday(7, 3), new DateTime(2021, 7, 22), "海の日");
                Move(nthMonday(10, 2), new DateTime(2021, 7, 23), "スポーツの日");
                Move(new DateTime(2021, 8, 11), new DateTime(2021, 8, 8), "山の日");
            }
        }

        /// <summary>春分の日の近似式</summary>
        private static int VernalEquinoxDay(int year)
            => (int)(20.8431 + 0.242194 * (year - 1980) - Math.Floor((year - 1980) / 4.0));

        /// <summary>秋分の日の近似式</summary>
        private static int AutumnalEquinoxDay(int year)
            => (int)(23.2488 + 0.242194 * (year - 1980) - Math.Floor((year - 1980) / 4.0));
    }
}
