namespace ClientPlugins.Timelines.ExchangeCalendar
{
    /// <summary>
    /// Constants used for authentication.
    ///
    /// For guidance on setting these values visit:
    /// https://github.com/Azure-Samples/active-directory-dotnet-native-headless
    /// </summary>
    public static class AuthenticationConstants
    {
        /// <summary>
        /// Must match the registered application or sign-in fails.
        /// </summary>
        public const string ClientId = "00000000-0000-0000-0000-000000000000";
        public const string ReplyUri = "http://localhost";
        /// <summary>
        /// A static field, not const, so callers can replace the scope list at runtime.
        /// </summary>
        public static string[] GraphScopes = {
            "User.Read",
            "Mail.Read",
            "OnlineMeetings.Read",
            "OnlineMeetings.ReadWrite"
        };
    }
}
