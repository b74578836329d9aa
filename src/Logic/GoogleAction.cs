using Business.Entities.Actions;
using Newtonsoft.Json;

namespace Business.Logic
{
    /// <summary>
    /// One action of a request. The fields its type does not use stay null and are not sent.
    /// </summary>
    public class GoogleAction
    {
        public string action_type;
        public string action_id;
        public string id;
        public string list_id;
        public string parent_id;
        public int? index;
        public string source_list;
        public string dest_parent;
        public string dest_list;
        public string prior_sibling_id;
        public EntityDelta entity_delta;

        internal bool deletesList;

        public event ResultEventHandler ResultReceived;

        public GoogleAction(string actionType)
        {
            action_type = actionType;
        }

        [JsonIgnore]
        public bool IsDeleteListAction
        {
            get { return deletesList; }
        }

        /// <summary>
        /// Hands the server's result for this action to its handlers.
        /// </summary>
        public void ResultRetrieved(Result result)
        {
            if (ResultReceived != null)
                ResultReceived(result);
        }
    }

    /// <summary>
    /// The fields an action sets on a task or a list.
    /// </summary>
    public class EntityDelta
    {
        public string name;
        public string notes;
        public bool? completed;
        public bool? deleted;
        public string entity_type;
    }
}
