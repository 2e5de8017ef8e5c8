// Stand-in for the host program: day numbers and the day-start shift, colours, tooltip texts,
// translations, help topics, password protection, timeline saving and COM lookup.
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Finkit.ManicTime.Plugins.Timelines;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Time;

namespace Finkit.ManicTime.Shared.DayStartShifting
{
    public static class DayStartShiftExtensions
    {
        public const string DayStartShiftKey = "DayStartShift";

        /// <summary>How long after midnight the host's day starts (a setting; none by default).</summary>
        public static TimeSpan GetDayStartShift(this IGlobalAppSettingsSnapshot snapshot) =>
            snapshot.Get<TimeSpan?>(DayStartShiftKey) ?? TimeSpan.Zero;

        /// <summary>The calendar date of the day that holds the time, for days that start at dayStartShift.</summary>
        public static DateTime AsStartDate(this DateTime time, TimeSpan dayStartShift) => (time - dayStartShift).Date;

        /// <summary>The date of a time kept without the shift, such as an all-day event's start.</summary>
        public static DateTime FromUnshiftedDateTime(this DateTime time) => time.Date;

        /// <summary>The time on the unshifted clock: a shifted day's start becomes its midnight.</summary>
        public static DateTime GetShiftedTime(this DateTime time, TimeSpan dayStartShift) => time - dayStartShift;
    }
}

namespace Finkit.ManicTime.Shared.Time
{
    /// <summary>Day numbers count days from 0001-01-01.</summary>
    public static class DayNumberExtensions
    {
        public static int AsDayNumber(this DateTime date) => DateOnly.FromDateTime(date).DayNumber;

        public static DateTime AsStartDateTime(this int dayNumber, TimeSpan dayStartShift) =>
            DateOnly.FromDayNumber(dayNumber).ToDateTime(TimeOnly.MinValue) + dayStartShift;

        public static DateTime AsEndDateTime(this int dayNumber, TimeSpan dayStartShift) =>
            (dayNumber + 1).AsStartDateTime(dayStartShift);
    }
}

namespace Finkit.ManicTime.Common
{
    public static class WindowsDayStartShiftHelper
    {
        public static DateTime AsStartDateTime(int dayNumber, TimeSpan dayStartShift) => dayNumber.AsStartDateTime(dayStartShift);

        public static DateTime AsEndDateTime(int dayNumber, TimeSpan dayStartShift) => dayNumber.AsEndDateTime(dayStartShift);
    }

    public static class WebTopics
    {
        public const string HelpAddExchangeTimeline = "help/timelines/add-exchange-calendar";
        public const string HelpAddGoogleTimeline = "help/timelines/add-google-calendar";
    }
}

namespace Finkit.ManicTime.Common.Localization
{
    /// <summary>The host's translations; a key without one reads as itself.</summary>
    public class Translation : Client.ITranslator
    {
        public static Translation Current { get; } = new();

        public string this[string key] => key;

        public string GetTranslation(string key) => this[key];
    }
}

namespace Finkit.ManicTime.Common.Servers.Repositories
{
    /// <summary>The host's password protection. Stand-in: a stored password is its UTF-8 bytes in base64.</summary>
    public class IPE
    {
        public string Decrypt(string encrypted) => Encoding.UTF8.GetString(Convert.FromBase64String(encrypted));
    }
}

namespace Finkit.ManicTime.Common.Win32.COM
{
    public static class MarshalEx
    {
        /// <summary>The running COM object of a ProgID; a call to the OS that only Windows has.</summary>
        public static object GetActiveObject(string progId)
        {
            var result = CLSIDFromProgID(progId, out var clsid);
            if (result < 0)
                System.Runtime.InteropServices.Marshal.ThrowExceptionForHR(result);
            GetActiveObject(ref clsid, IntPtr.Zero, out var instance);
            return instance;
        }

        [System.Runtime.InteropServices.DllImport("ole32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, PreserveSig = true)]
        private static extern int CLSIDFromProgID(string progId, out Guid clsid);

        [System.Runtime.InteropServices.DllImport("oleaut32.dll", PreserveSig = false)]
        private static extern void GetActiveObject(ref Guid clsid, IntPtr reserved, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.IUnknown)] out object instance);
    }
}

namespace Finkit.ManicTime.Client.Timelines.Messaging
{
    /// <summary>The host's timeline saving: each save gives the timeline a new timestamp; no store is kept here.</summary>
    public class TimelinesMessageClient
    {
        private long _lastTimestamp;

        public Task<Timeline> SaveTimeline(Timeline timeline, CancellationToken cancellationToken)
        {
            timeline.Timestamp = Interlocked.Increment(ref _lastTimestamp);
            return Task.FromResult(timeline);
        }
    }
}

namespace Finkit.ManicTime.Shared.Reporting.ActivityReport
{
    public static class PluginDescriptionExtensions
    {
        /// <summary>The tooltip: the name, then the description on its own lines when there is one.</summary>
        public static string GetPluginTooltipDescription(this string displayName, string description) =>
            string.IsNullOrWhiteSpace(description) || description == displayName
                ? displayName
                : displayName + Environment.NewLine + description.Trim();

        /// <summary>The details pane: the description when there is one, else the name.</summary>
        public static string GetPluginDetailsDescription(this string displayName, string description) =>
            string.IsNullOrWhiteSpace(description) ? displayName : description.Trim();
    }
}

namespace Finkit.ManicTime.Shared.Helpers
{
    public static class EnumerableExtensions
    {
        public static void Each<T>(this IEnumerable<T> items, Action<T> action)
        {
            foreach (var item in items)
                action(item);
        }
    }

    public static class SharedDateTimeHelper
    {
        public static string FormatIso8601(DateTimeOffset time) => time.ToString("o", CultureInfo.InvariantCulture);
    }

    public static class RandomColorGenerator
    {
        /// <summary>A colour picked by the text, so the same text always gets the same colour.</summary>
        public static int GetRandomColor(string text)
        {
            var hash = MD5.HashData(Encoding.UTF8.GetBytes(text ?? ""));
            return ColorHelper.RgbValuesToColor(64 + hash[0] % 160, 64 + hash[1] % 160, 64 + hash[2] % 160);
        }
    }

    /// <summary>Colours as the host stores them: opaque ARGB integers.</summary>
    public static class ColorHelper
    {
        public static int RgbValuesToColor(int red, int green, int blue) =>
            unchecked((int)0xFF000000u) | (red & 0xFF) << 16 | (green & 0xFF) << 8 | blue & 0xFF;

        /// <summary>"#rrggbb" (or "#aarrggbb") as an ARGB integer.</summary>
        public static int ToArgb(string color)
        {
            var hex = color.TrimStart('#');
            var value = uint.Parse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            return unchecked((int)(hex.Length == 6 ? 0xFF000000u | value : value));
        }

        public enum OutlookColors
        {
            olColorRed = 0,
            olColorOrange = 1,
            olColorPeach = 2,
            olColorYellow = 3,
            olColorGreen = 4,
            olColorTeal = 5,
            olColorOlive = 6,
            olColorBlue = 7,
            olColorPurple = 8,
            olColorMaroon = 9,
            olColorSteel = 10,
            olColorGray = 12,
            olColorDarkGray = 13,
            olColorBlack = 14,
            olColorDarkRed = 15,
            olColorDarkOrange = 16,
            olColorDarkPeach = 17,
            olColorDarkYellow = 18,
            olColorDarkGreen = 19,
            olColorDarkTeal = 20,
            olColorDarkBlue = 22,
            olColorDarkPurple = 23,
            olColorGold = 25,
            olColorIceBlue = 26,
            olColorPaleGreen = 27,
            olColorPink = 28,
            olColorSlateBlue = 29,
            olColorDarkSkyBlue = 30,
            olColorSkyBlue = 31,
            olColorWhite = 32
        }

        public enum OutlookDefaultFolders
        {
            olFolderCalendar = 9
        }
    }
}
