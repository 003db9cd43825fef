// Stand-in for the host's time helpers: day-start shift, yyyyMMdd dates, clock and colours.
using System.Globalization;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Time;

namespace Finkit.ManicTime.Shared.Time
{
    /// <summary>How long after midnight a day starts.</summary>
    public readonly record struct DayStartShift(TimeSpan Shift)
    {
        public static implicit operator TimeSpan(DayStartShift dayStartShift) => dayStartShift.Shift;
    }
}

namespace Finkit.ManicTime.Shared.DayStartShifting
{
    public static class DayStartShiftAppSettingsExtensions
    {
        public const string DayStartShiftSetting = "DayStartShift";

        public static DayStartShift GetDayStartShift(this IGlobalAppSettingsSnapshot settings) =>
            new(settings.Get<TimeSpan?>(DayStartShiftSetting) ?? TimeSpan.Zero);

        /// <summary>The date of the shifted day that the time falls in.</summary>
        public static DateTime AsStartDate(this DateTime time, TimeSpan dayStartShift) => time.Subtract(dayStartShift).Date;

        /// <summary>The time as it stands on the unshifted clock of the shifted day.</summary>
        public static DateTime GetShiftedTime(this DateTime time, TimeSpan dayStartShift) => time.Subtract(dayStartShift);
    }

    public static class WindowsDayStartShiftHelper
    {
        /// <summary>The start of a yyyyMMdd day, shifted.</summary>
        public static DateTime AsStartDateTime(this int date, TimeSpan dayStartShift) =>
            DateTime.ParseExact(date.ToString(CultureInfo.InvariantCulture), "yyyyMMdd", CultureInfo.InvariantCulture).Add(dayStartShift);

        /// <summary>The end of a yyyyMMdd day, shifted: the start of the next one.</summary>
        public static DateTime AsEndDateTime(this int date, TimeSpan dayStartShift) => date.AsStartDateTime(dayStartShift).AddDays(1);
    }
}

namespace Finkit.ManicTime.Common
{
    public static class DateTimeHelper
    {
        /// <summary>The date of an unshifted time, such as an all-day event's midnight start.</summary>
        public static DateTime FromUnshiftedDateTime(this DateTime time) => time.Date;
    }
}

namespace Finkit.ManicTime.Shared.TimeProviders
{
    public static class Clock
    {
        public static DateTime Now() => DateTime.Now;

        /// <summary>A time as the local clock shows it.</summary>
        public static DateTime ToClockLocalTime(this DateTime time) => time.Kind == DateTimeKind.Utc ? time.ToLocalTime() : time;
    }
}

namespace Finkit.ManicTime.Shared.Helpers
{
    public static class ColorHelper
    {
        /// <summary>An opaque colour packed as 0xAARRGGBB.</summary>
        public static int RgbValuesToColor(byte red, byte green, byte blue) => unchecked((int)0xFF000000) | red << 16 | green << 8 | blue;

        /// <summary>A "#RRGGBB" or "#AARRGGBB" colour packed as 0xAARRGGBB.</summary>
        public static int ToArgb(string hexColor)
        {
            var digits = hexColor.TrimStart('#');
            var value = uint.Parse(digits, NumberStyles.HexNumber);
            return unchecked((int)(digits.Length <= 6 ? value | 0xFF000000 : value));
        }

        public static int ToRgb(this string hexColor) => ToArgb(hexColor);
    }

    public static class RandomColorGenerator
    {
        /// <summary>A colour picked from the text, the same for the same text.</summary>
        public static int GetRandomColor(string seed)
        {
            var hash = (seed ?? "").Aggregate(17u, (h, c) => unchecked(h * 31 + c));
            return ColorHelper.RgbValuesToColor((byte)(hash >> 16), (byte)(hash >> 8), (byte)hash);
        }
    }

    public static class ThreadHelper
    {
        /// <summary>Runs the work on a worker thread; what it throws is logged.</summary>
        public static void QueueUserWorkItem(Action work) => ThreadPool.QueueUserWorkItem(_ =>
        {
            try
            {
                work();
            }
            catch (Exception e)
            {
                Finkit.ManicTime.Shared.Logging.ApplicationLog.WriteError(e);
            }
        });
    }

    public static class EnumerableExtensions
    {
        public static void Each<T>(this IEnumerable<T> items, Action<T> action)
        {
            foreach (var item in items)
                action(item);
        }

        public static bool IsNullOrEmpty<T>(this IEnumerable<T> items) => items == null || !items.Any();
    }
}

namespace Finkit.ManicTime.Shared.Reporting.ActivityReport
{
    public static class PluginDescriptionExtensions
    {
        public static string GetPluginTooltipDescription(this string displayName, string description) =>
            string.IsNullOrEmpty(description) || description == displayName ? displayName : displayName + Environment.NewLine + description;

        public static string GetPluginDetailsDescription(this string displayName, string description) =>
            string.IsNullOrEmpty(description) ? displayName : description;
    }
}
