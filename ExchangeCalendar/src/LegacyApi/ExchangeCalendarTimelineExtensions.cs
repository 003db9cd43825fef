namespace ClientPlugins.Timelines.ExchangeCalendar.LegacyApi
{
    /// <summary>The names under which a legacy (user name and password) timeline stores its account.</summary>
    public static class ExchangeCalendarTimelineExtensions
    {
        public const string PasswordEncrypted = nameof(PasswordEncrypted);
        public const string Office365Username = nameof(Office365Username);
    }
}
