using System;
using System.Collections.Generic;

namespace APICommon.Common
{
    /// <summary>
    /// A message the server piggybacks on the application profile update, shown in the app as a
    /// page (ContentUrl) with action buttons. It is XML serialisable, as the piggyback data is XML.
    /// </summary>
    public class InAppMessage
    {
        public InAppMessage()
        {
            ActionButtons = new List<InAppMessageActionButton>();
        }

        /// <param name="messageId">Server id of the message</param>
        /// <param name="created">When the message was created</param>
        /// <param name="targetPlatforms">Platforms the message is for</param>
        /// <param name="targetVersion">App version the message is for, null or empty for every version</param>
        /// <param name="expirationCriteria">When the message stops being shown</param>
        /// <param name="displayCriteria">Which users see it</param>
        /// <param name="contentUrl">Page shown as the message</param>
        /// <param name="expiryDate">Expiry for ExpirationCriterias.ExpiryDate; DateTime.MinValue for none</param>
        /// <param name="actionButtons">Buttons shown under the message</param>
        public InAppMessage(string messageId, DateTime created, TargetPlatforms targetPlatforms, string targetVersion,
            ExpirationCriterias expirationCriteria, DisplayCriterias displayCriteria, string contentUrl, DateTime expiryDate,
            List<InAppMessageActionButton> actionButtons)
        {
            MessageID = messageId;
            Created = created;
            TargetPlatforms = targetPlatforms;
            TargetVersion = targetVersion;
            ExpirationCriteria = expirationCriteria;
            DisplayCriteria = displayCriteria;
            ContentUrl = contentUrl;
            ExpiryDate = expiryDate;
            ActionButtons = actionButtons ?? new List<InAppMessageActionButton>();
        }

        public string MessageID { get; set; }

        public DateTime Created { get; set; }

        public TargetPlatforms TargetPlatforms { get; set; }

        public string TargetVersion { get; set; }

        public ExpirationCriterias ExpirationCriteria { get; set; }

        public DisplayCriterias DisplayCriteria { get; set; }

        public string ContentUrl { get; set; }

        public DateTime ExpiryDate { get; set; }

        public List<InAppMessageActionButton> ActionButtons { get; set; }
    }
}
