/*
 * Serializable record of one action's outcome: its type, id, error code, retry flag and new id.
 */
using System;

namespace Business.Entities.Actions
{
#pragma warning disable 0169

    [Serializable]
    public class Result
    {
        public string result_type;
        public string action_id;
        public long error_code;
        public bool retryable;
        public string new_id;
    }
    
#pragma warning restore 0169
}
