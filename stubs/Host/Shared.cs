// Stand-in for the host program: its settings, logging, plug-in loading and helper types, with only
// the members the plug-ins call.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Extensions.DependencyInjection;
using Finkit.ManicTime.Shared.Logging;

namespace ManicTime
{
    /// <summary>
    /// The host runs each plug-in's configurator before it creates the plug-in classes.
    /// </summary>
    public interface IServiceConfigurator
    {
        void ConfigureServices(IServiceCollection services);
    }
}

namespace Finkit.ManicTime.Shared.Plugins
{
    [AttributeUsage(AttributeTargets.Class)]
    public class PluginAttribute : Attribute
    {
    }
}

namespace Finkit.ManicTime.Shared.Plugins.ServiceProviders.Manager
{
    public class PluginContext
    {
        public PluginContext(string spec, string assemblyDir, string contentDir)
        {
            Spec = spec;
            AssemblyDir = assemblyDir;
            ContentDir = contentDir;
        }

        public string Spec { get; }
        public string AssemblyDir { get; }
        public string ContentDir { get; }
    }
}

namespace Finkit.ManicTime.Shared.Logging
{
    public static class ApplicationLog
    {
        public static void WriteError(Exception exception) => Console.Error.WriteLine($"error: {exception}");

        public static void WriteInfo(string message, params object[] args) => Console.Error.WriteLine("info: " + string.Format(CultureInfo.InvariantCulture, message, args));
    }
}

namespace Finkit.ManicTime.Shared.AppSettings
{
    public interface IGlobalAppSettingsSnapshot
    {
        T Get<T>(string key);
        string DataDir();
        TimeSpan GetDayStartShift();
    }

    /// <summary>
    /// Settings by key. Values given as text (as from a command line) are converted to the type
    /// asked for. "DataDir" is the data folder and "DayStartShift" the time a day starts at.
    /// </summary>
    public class GlobalAppSettings
    {
        public const string DataDirKey = "DataDir";
        public const string DayStartShiftKey = "DayStartShift";

        private readonly ConcurrentDictionary<string, object> values = new();
        private event Action<IGlobalAppSettingsSnapshot> Changed;

        public IGlobalAppSettingsSnapshot GetSnapshot() => new Snapshot(new Dictionary<string, object>(values));

        public void Set(string key, object value)
        {
            values[key] = value;
            Changed?.Invoke(GetSnapshot());
        }

        /// <summary>
        /// A handler's exception is logged, not passed on to whoever changed the setting.
        /// </summary>
        public IDisposable SafeSubscribe(Action<IGlobalAppSettingsSnapshot> handler)
        {
            Action<IGlobalAppSettingsSnapshot> safeHandler = snapshot =>
            {
                try
                {
                    handler(snapshot);
                }
                catch (Exception exception)
                {
                    ApplicationLog.WriteError(exception);
                }
            };
            Changed += safeHandler;
            return new Subscription(() => Changed -= safeHandler);
        }

        private class Subscription(Action dispose) : IDisposable
        {
            public void Dispose() => dispose();
        }

        private class Snapshot(Dictionary<string, object> values) : IGlobalAppSettingsSnapshot
        {
            public T Get<T>(string key)
            {
                if (!values.TryGetValue(key, out var value) || value == null)
                    return default;
                if (value is string text && typeof(T) != typeof(string))
                    return (T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromInvariantString(text);
                return (T)value;
            }

            public string DataDir() => Get<string>(DataDirKey);

            public TimeSpan GetDayStartShift() => Get<TimeSpan?>(DayStartShiftKey) ?? TimeSpan.Zero;
        }
    }
}

namespace Finkit.ManicTime.Shared.DayStartShifting
{
    /// <summary>
    /// A shifted day starts at the day-start shift past midnight and ends at the same time on the
    /// next day.
    /// </summary>
    public static class DateTimeHelper
    {
        /// <summary>
        /// A date that carries no shift, such as an all-day event's start, as its day.
        /// </summary>
        public static DateTime FromUnshiftedDateTime(DateTime dateTime) => dateTime.Date;

        /// <summary>
        /// The day that a shifted time belongs to.
        /// </summary>
        public static DateTime AsStartDate(this DateTime dateTime, TimeSpan dayStartShift) => (dateTime - dayStartShift).Date;

        /// <summary>
        /// A shifted time moved back to the calendar time it stands for.
        /// </summary>
        public static DateTime GetShiftedTime(this DateTime dateTime, TimeSpan dayStartShift) => dateTime - dayStartShift;
    }

    public static class WindowsDayStartShiftHelper
    {
        public static DateTime AsStartDateTime(int date, TimeSpan dayStartShift) => DateTime.MinValue.AddDays(date) + dayStartShift;

        public static DateTime AsEndDateTime(int date, TimeSpan dayStartShift) => AsStartDateTime(date + 1, dayStartShift);
    }
}

namespace Finkit.ManicTime.Shared.Reporting.ActivityReport
{
    public static class PluginDescriptionHelper
    {
        public static string GetPluginDetailsDescription(this string displayName, string description) =>
            string.IsNullOrEmpty(description) ? displayName : displayName + Environment.NewLine + Environment.NewLine + description;

        public static string GetPluginTooltipDescription(this string displayName, string description) =>
            string.IsNullOrEmpty(description) || description == displayName ? displayName : displayName + Environment.NewLine + description;
    }
}

namespace Finkit.ManicTime.Shared.Helpers
{
    /// <summary>
    /// The host's colours are ints: 0xRRGGBB, or 0xAARRGGBB where an alpha is given.
    /// </summary>
    public static class ColorHelper
    {
        public static int RgbValuesToColor(int red, int green, int blue) => (red << 16) | (green << 8) | blue;

        /// <summary>
        /// "#RRGGBB" or "#AARRGGBB" as ARGB; a colour with no alpha is opaque.
        /// </summary>
        public static int ToArgb(string hexColor)
        {
            var hex = hexColor.TrimStart('#');
            var value = uint.Parse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            return unchecked((int)(hex.Length == 6 ? 0xFF000000 | value : value));
        }

        public static int ToRgb(this string hexColor) => ToArgb(hexColor) & 0xFFFFFF;
    }

    public static class EnumerableHelper
    {
        public static void Each<T>(this IEnumerable<T> items, Action<T> action)
        {
            foreach (var item in items)
                action(item);
        }

        public static bool IsNullOrEmpty<T>(this IEnumerable<T> items) => items == null || !items.Any();
    }

    public static class SharedDateTimeHelper
    {
        public static string FormatIso8601(this DateTimeOffset dateTime) => dateTime.ToString("o", CultureInfo.InvariantCulture);
    }

    public static class ThreadHelper
    {
        public static void QueueUserWorkItem(Action action) => ThreadPool.QueueUserWorkItem(_ => action());
    }
}

namespace Finkit.ManicTime.Shared
{
    public static class IOHelper
    {
        /// <summary>
        /// Retries an action that fails with an IO error, such as a file another program is still
        /// writing, a few times before the error is passed on.
        /// </summary>
        public static void PerformIOActionWithRetry(Action action)
        {
            for (var attempt = 1; ; attempt++)
            {
                try
                {
                    action();
                    return;
                }
                catch (IOException) when (attempt < 3)
                {
                    Thread.Sleep(100);
                }
            }
        }
    }

    public static class RandomColorGenerator
    {
        /// <summary>
        /// A colour picked from the seed text, so the same text always gets the same colour.
        /// </summary>
        public static int GetRandomColor(string seed)
        {
            var hash = 17;
            foreach (var character in seed)
                hash = unchecked(hash * 31 + character);
            return new Random(hash).Next(0x1000000);
        }
    }
}
