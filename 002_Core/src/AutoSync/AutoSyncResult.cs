using System;

namespace Core.AutoSync
{
    /// <summary>
    /// What the last auto-sync poll did: how many of this device's changes went up, how many
    /// changes of other devices came down and were applied, and any error.
    /// </summary>
    public class AutoSyncResult
    {
        public DateTime Started { get; set; }

        public DateTime Finished { get; set; }

        public int ActionsSent { get; set; }

        public int ActionsReceived { get; set; }

        public int ActionsApplied { get; set; }

        /// <summary>
        /// Changes still waiting on the server after this poll.
        /// </summary>
        public int ActionsRemaining { get; set; }

        public bool Successful { get; set; }

        public string ErrorMessage { get; set; }
    }
}
