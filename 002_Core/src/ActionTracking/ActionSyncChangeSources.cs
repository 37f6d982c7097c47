using APICommon.ActionTracking;
using System;

namespace Core.ActionTracking
{
    /// <summary>
    /// Sync record: the datasource settings changed (Data is the DatasourceUserSettings).
    /// </summary>
    [Serializable]
    public class ActionSyncChangeSources : APICommon.ActionTracking.Action
    {
        public ActionSyncChangeSources()
        {
            Code = ActionCode.ActionSyncChangeSources;
        }

        public ActionSyncChangeSources(DatasourceUserSettings settings)
        {
            Code = ActionCode.ActionSyncChangeSources;
            Data = settings;
        }
    }
}
