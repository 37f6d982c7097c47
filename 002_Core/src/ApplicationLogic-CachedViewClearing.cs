using System;
using System.Collections.Generic;
using System.Linq;
using APICommon;
using APICommon.Common;
using Core;
using log4net;
using System.Timers;
using Core.Notifications;
using Core.WebDialog;
using Core.ThirdPartyAPI;
using Core.AutoSync;

namespace Core
{
    public partial class ApplicationLogic
    {
        #region Preloads

        /// <summary>
        /// Ends in ClearPreloads, which looks up matching tracks in both the playlist and the
        /// shortlist.
        /// </summary>
        public void ClearPlaylistPreloads()
        {
            // Collect the tracks in a copy of the lists to avoid
            // issue where the list gets modified while iterating
            // over it such as where library updates modify list.
            var playlist = new List<DLL_Track>();
            playlist.AddRange(_playlistManager.GetPreloadedTracks());

            ClearPreloads(playlist);
        }

        public void ClearShortlistPreloads()
        {
            // Collect the tracks in a copy of the lists to avoid
            // issue where the list gets modified while iterating
            // over it such as where library updates modify list.
            var playlist = new List<DLL_Track>();
            playlist.AddRange(_shortlistManager.GetPreloadedTracks());

            ClearPreloads(playlist);
        }

        public void ClearAllPreloads()
        {
            // Collect the tracks in a copy of the lists to avoid
            // issue where the list gets modified while iterating
            // over it such as where library updates modify list.
            var playlist = new List<DLL_Track>();
            playlist.AddRange(_playlistManager.GetPreloadedTracks());
            playlist.AddRange(_shortlistManager.GetPreloadedTracks());

            ClearPreloads(playlist);
        }

        public void ClearPreload(DLL_Track track)
        {
            ClearPreloads(new List<DLL_Track>() { track });
        }

        /// <summary>
        /// Does nothing for a null or empty list. The notification shows the requested count, not
        /// the number actually cleared.
        /// </summary>
        public void ClearPreloads(List<DLL_Track> tracks)
        {
            if (tracks != null)
            {
                if (tracks.Count > 0)
                {
                    RaiseShowNotificationMessageEvent(NotificationMessageType.General, string.Format("Clearing {0} offline previews", tracks.Count));

                    int updated = 0;

                    // Remove the preload markers
                    //
                    foreach (var track in tracks)
                    {
                        // Each list keeps its own track instance, so both are unpreloaded, saved
                        // and announced separately.
                        var playtrack = _playlistManager.GetTrackListItemThatMatches(track);
                        if (playtrack != null)
                        {
                            if (string.IsNullOrEmpty(playtrack.PreloadedPreviewURL) == false)
                            {
                                playtrack.UnPreload();

                                _dataAccessManager.UpdateTrackInList(playtrack, TrackListType.Playlist, "Unpreload");

                                RaiseTrackUpdatedEvent(playtrack, TrackListType.Playlist);

                                updated = updated + 1;
                            }
                        }

                        var shorttrack = _shortlistManager.GetTrackListItemThatMatches(track);
                        if (shorttrack != null)
                        {
                            if (string.IsNullOrEmpty(shorttrack.PreloadedPreviewURL) == false)
                            {
                                shorttrack.UnPreload();
                                _dataAccessManager.UpdateTrackInList(shorttrack, TrackListType.Shortlist, "Unpreload");

                                RaiseTrackUpdatedEvent(shorttrack, TrackListType.Shortlist);

                                updated = updated + 1;
                            }
                        }
                    }

                    // The change event fires once at the end, and only if at least one track was
                    // actually updated.
                    if (updated > 0)
                    {
                        RaisePreloadsChangedEvent();
                    }
                }
            }
        }

        #endregion Preloads

        public void OptimiseDatabase()
        {
            _dataAccessManager.OptimiseDatabase();
        }

    }
}
