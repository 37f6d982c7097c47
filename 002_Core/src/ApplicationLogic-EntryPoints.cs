/*
 * Offers two shortcut searches, by artist or by publishing label. Each one sends an analytics
 * event and starts a track search, but only when no background job is running.
 */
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
        #region Extra entry points

        public void GetMoreByArtist(string artist)
        {
            // When a job is busy, this returns silently: no analytics event is sent and no search
            // begins.
            if (BackgroundJobManager.IsProcessing(true) == false)
            {
                Analytics.AppClient.SendEvent(Analytics.Event.GetMoreByArtist);

                // Perform a search
                DoSearchForTracks(new SearchCriteria(artist, (string)null), false);
            }
        }
        
        public void GetMoreByPublishingLabel(string publishingLabel)
        {
            // The label search passes null for the first two criteria and the label as the third,
            // while the artist search fills only the first.
            if (BackgroundJobManager.IsProcessing(true) == false)
            {
                Analytics.AppClient.SendEvent(Analytics.Event.GetMoreByPublishingLabel);

                // Perform a search
                DoSearchForTracks(new SearchCriteria(null, (string)null, publishingLabel), false);
            }
        }

        #endregion Extra entry points
    }
}
