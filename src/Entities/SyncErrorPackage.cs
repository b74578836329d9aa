using System;

namespace Business.Entities
{
    /// <summary>
    /// A failed sync's report: both sides as they were handed to the syncer.
    /// </summary>
    [Serializable]
    public class SyncErrorPackage : ErrorPackage
    {
        public TasksRoot GoogleTasks;
        public TasksRoot OutlookTasks;
    }
}
