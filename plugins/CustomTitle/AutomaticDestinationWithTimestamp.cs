/*
 * Pairs an AutomaticDestination with a DateTime in an immutable holder, setting both values once
 * through the constructor with no checks.
 */
using JumpList.Automatic;
using System;

namespace Plugins.CustomTitle
{
    public class AutomaticDestinationWithTimestamp
    {
        public AutomaticDestinationWithTimestamp(AutomaticDestination automaticDestination, DateTime timestamp)
        {
            AutomaticDestination = automaticDestination;
            Timestamp = timestamp;
        }

        public AutomaticDestination AutomaticDestination { get; }
        public DateTime Timestamp { get; }
    }
}
