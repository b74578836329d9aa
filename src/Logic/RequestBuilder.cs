using System.Linq;
using Business.Entities;

namespace Business.Logic
{
    /// <summary>
    /// Builds the actions of the tasks server's protocol.
    /// </summary>
    public class RequestBuilder
    {
        public GoogleRequest CreateRequest()
        {
            return new GoogleRequest();
        }

        public GoogleAction GetList(string listId)
        {
            var action = new GoogleAction("get_all");
            action.list_id = listId;
            return action;
        }

        /// <summary>
        /// The task goes under its parent, or at the list's top level, at its place among its
        /// siblings; a task that belongs to no list yet goes first.
        /// </summary>
        public GoogleAction CreateTask(TaskList list, Task task)
        {
            var action = new GoogleAction("create");
            action.list_id = list.GoogleId;
            action.parent_id = task.ParentElementId ?? list.GoogleId;
            action.index = task.ParentList == null ? 0 : task.GetSiblings().IndexOf(task);
            action.entity_delta = TaskDelta(task);
            action.entity_delta.entity_type = "TASK";
            return action;
        }

        public GoogleAction UpdateTask(Task task)
        {
            return Update(task.GoogleId, TaskDelta(task));
        }

        public GoogleAction DeleteTask(string taskId)
        {
            return Update(taskId, new EntityDelta { deleted = true });
        }

        /// <summary>
        /// Moves the task to another list, under destParentId (the list's id for its top level),
        /// last there as TaskList.Add puts it in the local model. Without the destination in the
        /// task's root, it goes first.
        /// </summary>
        public GoogleAction MoveTask(Task task, string sourceListId, string destListId, string destParentId)
        {
            Task last = null;
            TaskList destList = task.ParentList == null || task.ParentList.Root == null ? null : task.ParentList.Root.GetList(destListId);
            if (destList != null)
                last = destList.SortedByOrdinal().child_entity.LastOrDefault(t => (t.ParentElementId ?? destListId) == destParentId);
            return Move(task, sourceListId, destListId, destParentId, last);
        }

        /// <summary>
        /// Moves the task within its list, under the given parent (null for the top level), right
        /// after priorTask, or first when that is null.
        /// </summary>
        public GoogleAction MoveTaskAfter(Task task, Task priorTask, string parentId)
        {
            return Move(task, task.ListId, task.ListId, parentId ?? task.ListId, priorTask);
        }

        private static GoogleAction Move(Task task, string sourceListId, string destListId, string destParentId, Task priorTask)
        {
            var action = new GoogleAction("move");
            action.id = task.GoogleId;
            action.source_list = sourceListId;
            action.dest_list = destListId;
            action.dest_parent = destParentId;
            action.prior_sibling_id = priorTask == null ? null : priorTask.GoogleId;
            return action;
        }

        public GoogleAction CreateList(string name)
        {
            var action = new GoogleAction("create");
            action.entity_delta = new EntityDelta { name = name, entity_type = "GROUP" };
            return action;
        }

        public GoogleAction RenameList(string listId, string newName)
        {
            return Update(listId, new EntityDelta { name = newName });
        }

        public GoogleAction UpdateList(TaskList list)
        {
            return RenameList(list.GoogleId, list.name);
        }

        public GoogleAction DeleteList(string listId)
        {
            GoogleAction action = Update(listId, new EntityDelta { deleted = true });
            action.deletesList = true;
            return action;
        }

        private static GoogleAction Update(string entityId, EntityDelta delta)
        {
            var action = new GoogleAction("update");
            action.id = entityId;
            action.entity_delta = delta;
            return action;
        }

        /// <summary>
        /// Notes are always sent, empty when missing, so clearing them reaches the server.
        /// </summary>
        private static EntityDelta TaskDelta(Task task)
        {
            return new EntityDelta { name = task.name, notes = task.notes ?? "", completed = task.completed };
        }
    }
}
