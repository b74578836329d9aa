using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using Newtonsoft.Json;

namespace Business.Entities
{
    /// <summary>
    /// A Google list, or an Outlook category, and its tasks in display order.
    /// </summary>
    [Serializable]
    public class TaskList
    {
        #region wire fields
        public string id;
        public string name;
        /// <summary>
        /// Milliseconds since 1970, UTC.
        /// </summary>
        public long last_modified;
        public List<Task> child_entity;
        #endregion

        [JsonIgnore, XmlIgnore]
        public TasksRoot Root;

        public TaskList()
        {
            child_entity = new List<Task>();
        }

        public TaskList(string name)
            : this()
        {
            this.name = name;
        }

        [JsonIgnore, XmlIgnore]
        public DateTime LastModified
        {
            get { return Task.FromMilliseconds(last_modified); }
            set { last_modified = Task.ToMilliseconds(value); }
        }

        [JsonIgnore]
        public string GoogleId
        {
            get { return id; }
        }

        /// <summary>
        /// Google returns the default list's name empty; this gives "Default" for it.
        /// </summary>
        [JsonIgnore]
        public string NameSafe
        {
            get { return string.IsNullOrEmpty(name) ? "Default" : name; }
        }

        /// <summary>
        /// Appends the task, which then belongs to this list and comes last in it.
        /// </summary>
        public void Add(Task task)
        {
            child_entity.Add(task);
            task.ParentList = this;
            task.ListId = id;
            task.Ordinal = child_entity.Count - 1;
        }

        public void Remove(Task task)
        {
            child_entity.Remove(task);
        }

        /// <summary>
        /// Puts the task in place of the one with its id, or appends it when there is none.
        /// </summary>
        public void Replace(Task task)
        {
            int index = child_entity.FindIndex(t => t.id == task.id);
            if (index == -1)
                child_entity.Add(task);
            else
                child_entity[index] = task;
            task.ParentList = this;
        }

        public Task GetTask(string taskId)
        {
            return child_entity.Find(t => t.id == taskId);
        }

        /// <summary>
        /// Each task is pointed at this list and numbered by its place in it.
        /// </summary>
        public void PostProcess()
        {
            for (int i = 0; i < child_entity.Count; i++)
            {
                child_entity[i].ParentList = this;
                child_entity[i].Ordinal = i;
            }
        }

        /// <summary>
        /// Takes the server's id; the tasks' list_id follows.
        /// </summary>
        public void SetNewId(string newId)
        {
            id = newId;
            foreach (Task task in child_entity)
                task.ListId = newId;
        }

        /// <summary>
        /// A new list holding the same tasks in ordinal order. The tasks still belong to this list.
        /// </summary>
        public TaskList SortedByOrdinal()
        {
            var sorted = new TaskList(name);
            sorted.id = id;
            sorted.last_modified = last_modified;
            sorted.child_entity = child_entity.OrderBy(t => t.Ordinal).ToList();
            return sorted;
        }

        /// <summary>
        /// Moves the task under the given parent (null for the top level), last among its children.
        /// </summary>
        public void SetTaskParent(Task task, string parentElementId)
        {
            Task oldParent = task.ParentTask;
            if (oldParent != null)
                oldParent.child_id = oldParent.child_id.Where(childId => childId != task.id).ToArray();

            if (parentElementId != null)
            {
                Task newParent = GetTask(parentElementId);
                newParent.child_id = (newParent.child_id ?? new string[0]).Concat(new[] { task.id }).ToArray();
            }
        }
    }
}
