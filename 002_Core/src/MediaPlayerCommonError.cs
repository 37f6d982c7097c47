namespace Core
{
    /// <summary>
    /// List of media player errors that are considered common across all media player implementations
    /// </summary>
    public enum MediaPlayerCommonError
    {
        /// <summary>
        /// Unknown error
        /// </summary>
        Unknown,

        /// <summary>
        /// The source file/stream could not be found or downloaded, etc
        /// </summary>
        SourceNotFound,
    }
}
