using APICommon.ActionTracking;
using APICommon.Common;
using System;

namespace Core.ActionTracking
{
    /// <summary>
    /// An in-app message was read or acted on (Data is the InAppMessageReadData: the message id and
    /// the action taken), sent to the server.
    /// </summary>
    [Serializable]
    public class ActionInAppMessageRead : APICommon.ActionTracking.Action
    {
        public ActionInAppMessageRead()
        {
            Code = ActionCode.ActionInAppMessageRead;
        }

        public ActionInAppMessageRead(InAppMessage message, string actionTaken)
        {
            Code = ActionCode.ActionInAppMessageRead;
            Data = new InAppMessageReadData { MessageID = Convert.ToString(message.MessageID), ActionTaken = actionTaken };
        }
    }

    /// <summary>
    /// Payload of ActionInAppMessageRead.
    /// </summary>
    [Serializable]
    public class InAppMessageReadData
    {
        public string MessageID { get; set; }

        public string ActionTaken { get; set; }
    }
}
