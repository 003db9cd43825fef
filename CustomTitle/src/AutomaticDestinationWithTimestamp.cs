using System;

namespace Plugins.CustomTitle
{
    /// <summary>
    /// Wrapper class for AutomaticDestination with timestamp.
    /// </summary>
    public class AutomaticDestinationWithTimestamp
    {
        /// <summary>
        /// Holds the entry as passed in; the constructor accepts null and does no validation or
        /// copying.
        /// </summary>
        private readonly JumpList.Automatic.AutomaticDestination automaticDestination;
        /// <summary>
        /// The time the entry was recorded, kept exactly as given with no conversion of its
        /// DateTimeKind.
        /// </summary>
        private readonly DateTime timestamp;

        /// <summary>
        /// Gets the automatic destination.
        /// </summary>
        public JumpList.Automatic.AutomaticDestination AutomaticDestination => automaticDestination;
        /// <summary>
        /// Gets the timestamp.
        /// </summary>
        public DateTime Timestamp => timestamp;

        /// <summary>
        /// Initializes a new instance of the <see cref="AutomaticDestinationWithTimestamp"/> class.
        /// </summary>
        /// <param name="automaticDestination"></param>
        /// <param name="timestamp"></param>
        public AutomaticDestinationWithTimestamp(JumpList.Automatic.AutomaticDestination automaticDestination, DateTime timestamp)
        {
            this.automaticDestination = automaticDestination;
            this.timestamp = timestamp;
        }
    }
}
