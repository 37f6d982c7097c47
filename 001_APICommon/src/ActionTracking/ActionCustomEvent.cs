using System;

namespace APICommon.ActionTracking
{
    /// <summary>
    /// A named application event (Data is the CustomEvent name as a string).
    /// </summary>
    [Serializable]
    public class ActionCustomEvent : Action
    {
        public ActionCustomEvent()
        {
            Code = ActionCode.ActionCustomEvent;
        }

        public ActionCustomEvent(CustomEvent customEvent) : base(ActionCode.ActionCustomEvent, customEvent.ToString())
        {
        }
    }
}
