/*
 * Holds a whole set of task lists, from either side of a sync, together with lookups over them.
 * Tasks that arrive as one flat collection in tasks are distributed into their lists by
 * AddTasksToList, and PostProcessLoad then post-processes each list and renames lists called
 * "Default" to the empty name that GetListByName also uses for that list. Lists are found by id or
 * by case-insensitive name, tasks by id across all lists, and Add, Replace and MoveTask keep list
 * membership and each list's Root back-reference in step.
 */
namespace Business.Entities
{
    using System;
    using System.Collections.Generic;
    using System.Text;

    [Serializable]
    public class TasksRoot : WelsaviaBusinessBase<TasksRoot>
    {
        public TasksRoot()
        {
            lists = new List<TaskList>();
            tasks = new List<Task>();
        }

        /// <summary>
        /// Clients return a mixed list of all tasks in a 'tasks' property, despite the 
        /// fact that each task has a list_id. This method divides those tasks into all
        /// of the lists
        /// </summary>
        internal void AddTasksToList()
        {
            foreach (Task task in tasks)
            {
                // Uses the first entry of the task's list_id; every task must belong to a loaded
                // list, since a miss leaves foundInList null before Replace is called on it.
                var foundInList = GetList(task.list_id[0]);
                foundInList.Replace(task);
            }
        }

        public TaskList GetList(string id)
        {
            foreach (TaskList taskList in lists)
            {
                if (taskList != null && taskList.id == id)
                    return taskList;
            }
            return null;
        }

        /// <summary>
        /// Returns a list by its name. Will find a list even if it is supposed
        /// to be 'Default' (returned as empty by Google)
        /// </summary>
        public TaskList GetListByName(string name)
        {
            // "Default", null and empty all mean the unnamed default list. This mapping is
            // case-sensitive while the comparison below is not: "default" is not mapped to empty,
            // so it does not find a list stored as "Default", which is normalized to empty.
            if (name == "Default")
                name = string.Empty;

            if (name == null)
                name = string.Empty;

            foreach (TaskList list in lists)
            {
                if (list != null)
                {
                    string lname = list.name;

                    if (lname == null || lname == "Default")
                        lname = string.Empty;

                    // Case-insensitive, and the first match in list order wins, so "work" finds a
                    // list named "Work".
                    if (string.Compare(name, lname, true) == 0)
                        return list;
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the task with specified its ID, or null if not found
        /// </summary>
        public Task FindTask(string taskId, out TaskList foundInList)
        {
            // Cleared first so callers get null on every miss; lists are scanned in order and the
            // first one holding the id wins.
            foundInList = null;
            if (taskId == null)
                return null;

            foreach (TaskList list in lists)
            {
                if (list != null)
                {
                    Task task = list.GetTask(taskId);
                    if (task != null)
                    {
                        foundInList = list;
                        return task;
                    }
                }
            }
            return null;
        }

        public void PostProcess()
        {
            foreach (TaskList list in lists)
            {
                list.PostProcess();
            }
        }

        /// <summary>
        /// Only task timestamps count, not list timestamps; with no tasks at all the result is
        /// DateTime.MinValue, older than any real date.
        /// </summary>
        public DateTime GetLastModified()
        {
            var max = DateTime.MinValue;

            foreach (TaskList list in lists)
            {
                foreach (Task task in list.child_entity)
                {
                    if (task.LastModified > max)
                        max = task.LastModified;
                }
            }

            return max;
        }

        internal void Add(TaskList newList)
        {
            lists.Add(newList);
            newList.Root = this;
        }

        /// <summary>
        /// Matches by id: the first list with the same id is swapped out, otherwise the new list is
        /// appended; either way its Root is set to this root, as Add does.
        /// </summary>
        internal void Replace(TaskList newList)
        {
            bool replaced = false;

            for (int i = 0; i < lists.Count; i++)
            {
                if (lists[i].id == newList.id)
                {
                    lists[i] = newList;
                    replaced = true;
                    break;
                }
            }

            if (!replaced)
                lists.Add(newList);

            newList.Root = this;
        }

        public void MoveTask(Task gTask, TaskList sourceList, TaskList destList)
        {
            // Both checks run before anything changes, so a rejected move leaves both lists as
            // they were.
            if (!sourceList.child_entity.Contains(gTask))
                throw new ArgumentException("Move: source list does not contain task " + gTask);

            if (destList.child_entity.Contains(gTask))
                throw new ArgumentException("Move: destination list already contains task " + gTask);

            sourceList.Remove(gTask);
            destList.Add(gTask);
        }

        public long latest_sync_point;

        public long response_time;

        /// <summary>
        /// The flat collection that AddTasksToList distributes; the other methods read each list's
        /// child_entity instead.
        /// </summary>
        public List<Task> tasks;

        public List<TaskList> lists;

        public List<Business.Entities.Actions.Result> results;

        internal void PostProcessLoad()
        {
            PostProcess();
            RenameDefaultLists();
        }

        /// <summary>
        /// Stores the default list under the empty name that GetListByName maps "Default" and null
        /// to, so lookups by either form find it.
        /// </summary>
        private void RenameDefaultLists()
        {
            foreach (var list in lists)
            {
                if (list.name == "Default")
                    list.name = string.Empty;
            }
        }

        /// <summary>
        /// Returns a new flat list, so callers can remove tasks from their lists while iterating
        /// over the result.
        /// </summary>
        public List<Task> GetAllTasks()
        {
            var ret = new List<Task>();

            foreach (var list in lists)
            {
                foreach (var task in list.child_entity)
                {
                    ret.Add(task);
                }
            }
            return ret;
        }

        public string RenderAsString()
        {
            var sb = new StringBuilder();

            foreach (var list in lists)
            {
                sb.Append("---LIST--- [" + list.name + "]" + Environment.NewLine);

                foreach (var task in list.child_entity)
                {
                    sb.Append(task.ToString() + " GID=" + task.GoogleId
                        + ", LastMod=" + task.LastModified + Environment.NewLine);
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Names are compared in upper case and the later of two clashing names is returned: lists
        /// "Work", "Home", "WORK" give "WORK"; null when all names differ.
        /// </summary>
        public string GetDuplicateListName()
        {
            var upperNames = new List<string>();
            foreach (var l in this.lists) {
                if (upperNames.Contains(l.name.ToUpper()))
                    return l.name;
                upperNames.Add(l.name.ToUpper());
            }
            return null;
        }
    }
}
