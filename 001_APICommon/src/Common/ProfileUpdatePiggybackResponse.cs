using System.Collections.Generic;

namespace APICommon.Common
{
    /// <summary>
    /// Server data sent back, as XML in OperationResponse.Message, with the application profile
    /// update: this instance's profile and the in-app messages waiting for it.
    /// </summary>
    public class ProfileUpdatePiggybackResponse
    {
        public SollavanAPI.ApplicationProfile RemoteAppProfile { get; set; }

        public List<InAppMessage> InAppMessages { get; set; } = new List<InAppMessage>();
    }
}
