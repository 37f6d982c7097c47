/*
 * Lists the serializable categories of notification message, from general notices to track- and
 * playlist-specific ones.
 */
using System;

namespace Core.Notifications
{
    [Serializable]
    public enum NotificationMessageType
    {
        Warning,
        General,
        Important,
        TrackAddedToShortlist,
        PlaylistTracksSkipped
    }
}
