namespace ClientPlugins.Timelines.ExchangeCalendar.LegacyApi
{
    /// <summary>What a legacy (user name and password) timeline stores, under these members' names.</summary>
    public static class ExchangeCalendarTimelineExtensions
    {
        public static string PasswordEncrypted(this ExchangeCalendarTimeline timeline) =>
            timeline.Properties.TryGetValue(nameof(PasswordEncrypted), out var value) ? value?.ToString() : null;

        public static string Office365Username(this ExchangeCalendarTimeline timeline) =>
            timeline.Properties.TryGetValue(nameof(Office365Username), out var value) ? value?.ToString() : null;
    }
}
