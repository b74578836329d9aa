using System.Collections.Generic;

namespace Business.Logic
{
    /// <summary>
    /// One post to the tasks server: its actions, applied in order.
    /// </summary>
    public class GoogleRequest
    {
        public List<GoogleAction> action_list = new List<GoogleAction>();

        /// <summary>
        /// Actions are numbered "1", "2", ... within the request; results name them by that number.
        /// </summary>
        public void AddAction(GoogleAction action)
        {
            action.action_id = (action_list.Count + 1).ToString();
            action_list.Add(action);
        }

        public GoogleAction GetAction(string actionId)
        {
            return action_list.Find(a => a.action_id == actionId);
        }
    }
}
