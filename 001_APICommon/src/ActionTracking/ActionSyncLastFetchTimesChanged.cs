using System;

namespace APICommon.ActionTracking
{
    /// <summary>
    /// Sync record: the last fetch time per datasource changed (Data is the DatasourceFetchData).
    /// </summary>
    [Serializable]
    public class ActionSyncLastFetchTimesChanged : Action
    {
        public ActionSyncLastFetchTimesChanged()
        {
            Code = ActionCode.ActionSyncLastFetchTimesChanged;
        }

        public ActionSyncLastFetchTimesChanged(DatasourceFetchData fetchData) : base(ActionCode.ActionSyncLastFetchTimesChanged, fetchData)
        {
        }
    }
}
