namespace Core
{
    /// <summary>
    /// Media player common playstate definitions
    /// </summary>
    public enum MediaPlayerPlayState
    {
        /// <summary>
        /// Unknown playstate (0)
        /// </summary>
        Unknown = 0,

        /// <summary>
        /// Playing (1)
        /// </summary>
        Playing = 1,

        /// <summary>
        /// Buffering (2)
        /// </summary>
        Buffering = 2,

        /// <summary>
        /// Waiting (3)
        /// </summary>
        Waiting = 3,

        /// <summary>
        /// Reconnecting (4)
        /// </summary>
        Reconnecting = 4,

        /// <summary>
        /// Last (5)
        /// </summary>
        Last = 5,

        /// <summary>
        /// Ended (6)
        /// </summary>
        Ended = 6,

        /// <summary>
        /// Paused (7)
        /// </summary>
        Paused = 7,

        /// <summary>
        /// Ready (8)
        /// </summary>
        Ready = 8
    }
}
