// Stand-in for host services that the calendar plug-ins use: password protection, saving
// timelines, and the client's colour and ISO 8601 helpers.
using System.Collections.Concurrent;
using System.Globalization;
using System.Text;
using System.Windows.Media;
using Finkit.ManicTime.Plugins.Timelines;

namespace Finkit.ManicTime.Common.Servers.Repositories
{
    /// <summary>Protects stored passwords.</summary>
    public interface IPE
    {
        string Decrypt(string encryptedPassword);
    }

    /// <summary>
    /// The host protects passwords with a machine-bound key that can't be had here; this stand-in
    /// reads them as Base64 of UTF-8.
    /// </summary>
    public class PasswordProtection : IPE
    {
        public string Decrypt(string encryptedPassword) => Encoding.UTF8.GetString(Convert.FromBase64String(encryptedPassword));
    }
}

namespace Finkit.ManicTime.Client.Timelines.Messaging
{
    /// <summary>Saves timelines; the host's timeline store is kept here in memory.</summary>
    public class TimelinesMessageClient
    {
        private long lastTimestamp;

        public ConcurrentDictionary<string, Timeline> SavedTimelines { get; } = new();

        public Task<Timeline> SaveTimeline(Timeline timeline, CancellationToken cancellationToken)
        {
            timeline.Timestamp = Interlocked.Increment(ref lastTimestamp);
            SavedTimelines[timeline.TimelineKey] = timeline;
            return Task.FromResult(timeline);
        }
    }
}

namespace Finkit.ManicTime.Client.Main.Logic
{
    public static class ClientColorHelper
    {
        /// <summary>A packed 0xAARRGGBB colour as a WPF colour.</summary>
        public static Color FromArgb(int argb) => Color.FromArgb((byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb);
    }
}

namespace Finkit.ManicTime.Shared.Helpers
{
    public static class SharedDateTimeHelper
    {
        public static string FormatIso8601(this DateTimeOffset time) => time.ToString("o", CultureInfo.InvariantCulture);
    }
}
