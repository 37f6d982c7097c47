using System;

namespace APICommon.ActionTracking
{
    /// <summary>
    /// Sync record: a named event for the other devices (Data is the name).
    /// </summary>
    [Serializable]
    public class ActionSyncCustomEvent : Action
    {
        public ActionSyncCustomEvent()
        {
            Code = ActionCode.ActionSyncCustomEvent;
        }

        public ActionSyncCustomEvent(string name) : base(ActionCode.ActionSyncCustomEvent, name)
        {
        }
    }
}
