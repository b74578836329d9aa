using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using Newtonsoft.Json;

namespace Business.Entities
{
    /// <summary>
    /// A task with the fields Google's server sends, and the links the sync needs back to its
    /// list, its parent task and its Outlook item.
    /// </summary>
    [Serializable]
    public class Task : WelsaviaBusinessBase<Task>
    {
        /// <summary>
        /// Ids made by SetNewId() start with this, so they never pass for a Google id.
        /// </summary>
        const string LocalIdPrefix = "local:";

        static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        #region wire fields
        public string id;
        public string name;
        public string notes;
        public bool completed;
        public bool deleted;
        /// <summary>
        /// Milliseconds since 1970, UTC.
        /// </summary>
        public long last_modified;
        /// <summary>
        /// The first element is the list holding the task.
        /// </summary>
        public string[] list_id;
        /// <summary>
        /// The ids of the subtasks, in order.
        /// </summary>
        public string[] child_id;
        #endregion

        public string OutlookId { get; set; }
        public int Ordinal { get; set; }

        [JsonIgnore, XmlIgnore]
        public object OutlookTask;

        [JsonIgnore, XmlIgnore]
        public TaskList ParentList;

        [JsonIgnore, XmlIgnore]
        public DateTime LastModified
        {
            get { return FromMilliseconds(last_modified); }
            set { last_modified = ToMilliseconds(value); }
        }

        [JsonIgnore, XmlIgnore]
        public string ListId
        {
            get { return list_id == null || list_id.Length == 0 ? null : list_id[0]; }
            set { list_id = new string[] { value }; }
        }

        [JsonIgnore]
        public bool HasGoogleId
        {
            get { return !string.IsNullOrEmpty(id) && !id.StartsWith(LocalIdPrefix); }
        }

        [JsonIgnore]
        public string GoogleId
        {
            get { return HasGoogleId ? id : null; }
        }

        /// <summary>
        /// The task of the same list whose child_id holds this one, or null at top level.
        /// </summary>
        [JsonIgnore]
        public Task ParentTask
        {
            get
            {
                if (ParentList == null || id == null)
                    return null;

                foreach (Task task in ParentList.child_entity)
                {
                    if (task.child_id != null && Array.IndexOf(task.child_id, id) != -1)
                        return task;
                }
                return null;
            }
        }

        [JsonIgnore]
        public string ParentElementId
        {
            get
            {
                Task parent = ParentTask;
                return parent == null ? null : parent.id;
            }
        }

        /// <summary>
        /// Gives the task a new local id.
        /// </summary>
        public void SetNewId()
        {
            SetNewId(LocalIdPrefix + Guid.NewGuid().ToString("N"));
        }

        /// <summary>
        /// The parent's child_id follows, so the parent keeps pointing at this task.
        /// </summary>
        public void SetNewId(string newId)
        {
            Task parent = ParentTask;
            if (parent != null)
                parent.child_id[Array.IndexOf(parent.child_id, id)] = newId;
            id = newId;
        }

        /// <summary>
        /// The tasks under the same parent, this one included, in ordinal order.
        /// </summary>
        internal List<Task> GetSiblings()
        {
            Task parent = ParentTask;
            var subtaskIds = new HashSet<string>(ParentList.child_entity.Where(t => t.child_id != null).SelectMany(t => t.child_id));
            return ParentList.SortedByOrdinal().child_entity.FindAll(
                t => parent == null ? !subtaskIds.Contains(t.id) : Array.IndexOf(parent.child_id, t.id) != -1);
        }

        /// <summary>
        /// The sibling before this task, or null when it comes first.
        /// </summary>
        public Task GetPriorTask()
        {
            List<Task> siblings = GetSiblings();
            int index = siblings.IndexOf(this);
            return index > 0 ? siblings[index - 1] : null;
        }

        /// <summary>
        /// Compares what a user edits: name, notes and completed. A missing text equals an empty one.
        /// </summary>
        public bool DataEquals(Task other)
        {
            return (name ?? "") == (other.name ?? "")
                && (notes ?? "") == (other.notes ?? "")
                && completed == other.completed;
        }

        public void CopyProperties(Task from, bool copyLastModified)
        {
            name = from.name;
            notes = from.notes;
            completed = from.completed;
            if (copyLastModified)
                last_modified = from.last_modified;
        }

        internal static DateTime FromMilliseconds(long milliseconds)
        {
            return Epoch.AddMilliseconds(milliseconds);
        }

        internal static long ToMilliseconds(DateTime time)
        {
            return (long)(time.ToUniversalTime() - Epoch).TotalMilliseconds;
        }

        public override string ToString()
        {
            return name;
        }
    }
}
