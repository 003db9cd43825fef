// Stand-in for the host's application settings: named values, snapshots of them, and change
// notifications to subscribers.
using System.Collections.Concurrent;

namespace Finkit.ManicTime.Shared.AppSettings
{
    public interface IGlobalAppSettingsSnapshot
    {
        /// <summary>The named setting, converted to T; the default of T when it is not set.</summary>
        T Get<T>(string name);
    }

    public class GlobalAppSettings
    {
        private readonly ConcurrentDictionary<string, object> values = new();
        private readonly List<Action<IGlobalAppSettingsSnapshot>> subscribers = [];

        public GlobalAppSettings(IDictionary<string, object> initialValues = null)
        {
            foreach (var (name, value) in initialValues ?? new Dictionary<string, object>())
                values[name] = value;
        }

        public IGlobalAppSettingsSnapshot GetSnapshot(object scope = null, bool refresh = false) =>
            new Snapshot(new Dictionary<string, object>(values));

        /// <summary>Calls onChanged with a new snapshot after each change, until the subscription is disposed.</summary>
        public IDisposable SafeSubscribe(Action<IGlobalAppSettingsSnapshot> onChanged)
        {
            lock (subscribers) subscribers.Add(onChanged);
            return new Subscription(() => { lock (subscribers) subscribers.Remove(onChanged); });
        }

        public void Set(string name, object value)
        {
            values[name] = value;
            Action<IGlobalAppSettingsSnapshot>[] current;
            lock (subscribers) current = subscribers.ToArray();
            foreach (var onChanged in current)
                onChanged(GetSnapshot());
        }

        private sealed class Subscription(Action dispose) : IDisposable
        {
            public void Dispose() => dispose();
        }

        private sealed class Snapshot(Dictionary<string, object> values) : IGlobalAppSettingsSnapshot
        {
            public T Get<T>(string name) => values.TryGetValue(name, out var value) ? StoredValue.ConvertTo<T>(value) : default;
        }
    }
}

namespace Finkit.ManicTime
{
    /// <summary>Reads a stored setting or property, kept as given or as text, as the type asked for.</summary>
    internal static class StoredValue
    {
        public static T ConvertTo<T>(object value)
        {
            if (value == null)
                return default;
            if (value is T typed)
                return typed;
            var type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
            return (T)(type == typeof(TimeSpan) ? TimeSpan.Parse(value.ToString()!) : Convert.ChangeType(value, type, System.Globalization.CultureInfo.InvariantCulture));
        }
    }
}

namespace Finkit.ManicTime.Shared
{
    using Finkit.ManicTime.Shared.AppSettings;

    public static class AppSettingsExtensions
    {
        public const string DataDirSetting = "DataDir";

        /// <summary>The host's data folder.</summary>
        public static string DataDir(this IGlobalAppSettingsSnapshot settings) => settings.Get<string>(DataDirSetting);
    }
}
