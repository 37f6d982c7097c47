using System;

namespace APICommon.ActionTracking
{
    /// <summary>
    /// One recorded user action, kept in the local database until it is consumed (sent to the
    /// server or to the other devices) or expired. ActionID is the database row id, -1 until saved.
    /// </summary>
    [Serializable]
    public class Action
    {
        public long ActionID { get; set; }

        public ActionCode Code { get; set; }

        public ActionStatus Status { get; set; }

        /// <summary>
        /// Local time the action was recorded.
        /// </summary>
        public DateTime Date { get; set; }

        /// <summary>
        /// The payload of the action; its type depends on the action code.
        /// </summary>
        public object Data { get; set; }

        public Action()
        {
            ActionID = -1;
            Status = ActionStatus.NotConsumed;
            Date = DateTime.Now;
        }

        protected Action(ActionCode code, object data) : this()
        {
            Code = code;
            Data = data;
        }

        public override string ToString()
        {
            return "Action ID[" + ActionID + "] Code[" + Code + "] Status[" + Status + "] Date[" + Date + "]";
        }
    }
}
