// The Outlook stand-in (a test double, not Outlook). Outlook, the add-in's host, can't run here, so
// this keeps its task items in memory and implements IOutlookApi over them, as the interface's
// member names and Syncer's comments say. Add, Edit and Delete play the user's hand in Outlook.
using System;
using System.Collections.Generic;
using System.Linq;
using Business.Entities;
using Business.Logic;

namespace Stubs
{
    public class OutlookStandIn : IOutlookApi
    {
        /// <summary>
        /// A task item as Outlook keeps it. Times are UTC.
        /// </summary>
        public class Item
        {
            public string EntryId;
            public string Subject;
            public string Body;
            public bool Complete;
            /// <summary>
            /// The list's name; none (null or empty) is the default list.
            /// </summary>
            public string Category;
            /// <summary>
            /// The stored Google id; a local id until the item is first synced.
            /// </summary>
            public string TaskId;
            public string ListId;
            public int Ordinal;
            public string[] ChildIds;
            public DateTime LastModified;
            public Task Snapshot;
        }

        public readonly List<Item> Items = new List<Item>();
        int _nextEntryId;

        #region the user's hand
        /// <summary>
        /// Adds an item last, under parent when one is given.
        /// </summary>
        public Item Add(string subject, string category = null, Item parent = null)
        {
            var task = new Task();
            task.SetNewId();
            var item = NewItem(task.id, category);
            item.Subject = subject;
            item.LastModified = DateTime.UtcNow;
            if (parent != null)
                parent.ChildIds = (parent.ChildIds ?? new string[0]).Concat(new[] { item.TaskId }).ToArray();
            return item;
        }

        /// <summary>
        /// Applies the change and stamps the item's time.
        /// </summary>
        public void Edit(Item item, Action<Item> change)
        {
            change(item);
            item.LastModified = DateTime.UtcNow;
        }

        public void Delete(Item item)
        {
            Items.Remove(item);
        }
        #endregion

        public void SetGoogleId(Task googleTask)
        {
            SetGoogleId(googleTask, false);
        }

        public void SetGoogleId(Task googleTask, bool updateListId)
        {
            var item = (Item)googleTask.OutlookTask;
            item.TaskId = googleTask.id;
            if (updateListId)
                item.ListId = googleTask.ListId;
        }

        public Task ConvertTask(object oTask)
        {
            var item = (Item)oTask;
            var task = new Task
            {
                id = item.TaskId,
                name = item.Subject,
                notes = item.Body,
                completed = item.Complete,
                child_id = Copy(item.ChildIds),
                OutlookId = item.EntryId,
                OutlookTask = item,
                Ordinal = item.Ordinal
            };
            task.ListId = item.ListId;
            task.LastModified = item.LastModified;
            return task;
        }

        /// <summary>
        /// The new item comes last in the category and keeps the task's time.
        /// </summary>
        public void InsertTask(Task oTask, string category)
        {
            Item item = NewItem(oTask.id, category);
            item.ListId = oTask.ListId;
            Write(item, oTask);
        }

        /// <summary>
        /// A null category leaves the item's category as it is. A deleted item can't be saved.
        /// </summary>
        public void UpdateTask(Task oTask, string category)
        {
            var item = (Item)oTask.OutlookTask;
            if (!Items.Contains(item))
                throw new InvalidOperationException("The item has been moved or deleted.");
            Write(item, oTask);
            item.TaskId = oTask.id;
            if (category != null)
                item.Category = category;
        }

        public void DeleteTask(object oTask)
        {
            Items.Remove((Item)oTask);
        }

        public void SetOrdinalByCachedGoogleId(string googleId, int ordinal, string[] child_id)
        {
            foreach (Item item in Items.Where(i => i.TaskId == googleId))
            {
                item.Ordinal = ordinal;
                item.ChildIds = Copy(child_id);
            }
        }

        /// <summary>
        /// Every category syncs with this stand-in, so no item is in a list that isn't synced.
        /// </summary>
        public void ClearOutlookTaskIdsInNonSyncedLists()
        {
        }

        /// <summary>
        /// A fresh root: one list per category, named by it, its tasks in item order.
        /// </summary>
        public TasksRoot GetOutlookTasks()
        {
            var root = new TasksRoot();
            foreach (Item item in Items.OrderBy(i => i.Ordinal))
            {
                TaskList list = root.GetListByName(item.Category ?? "");
                if (list == null)
                {
                    list = new TaskList(item.Category ?? "") { Root = root };
                    root.lists.Add(list);
                }
                list.id = list.id ?? item.ListId;
                list.child_entity.Add(ConvertTask(item));
            }
            root.PostProcess();
            return root;
        }

        public bool ExistsGoogleTask(string googleId)
        {
            return Items.Any(i => i.TaskId == googleId);
        }

        public Task GetGoogleTask(string googleId)
        {
            Item item = Items.Find(i => i.TaskId == googleId);
            return item == null ? null : ConvertTask(item);
        }

        /// <summary>
        /// Items live in memory only, so the snapshot is kept as soon as it is taken.
        /// </summary>
        public void SetSnapshot(Task task, bool save)
        {
            ((Item)task.OutlookTask).Snapshot = task.Clone();
        }

        public List<string> GetGoogleIds()
        {
            return Items.Select(i => ConvertTask(i)).Where(t => t.HasGoogleId).Select(t => t.id).ToList();
        }

        Item NewItem(string taskId, string category)
        {
            var item = new Item { EntryId = "entry" + _nextEntryId++, TaskId = taskId, Category = category };
            item.Ordinal = Items.Count == 0 ? 0 : Items.Max(i => i.Ordinal) + 1;
            Items.Add(item);
            return item;
        }

        static void Write(Item item, Task task)
        {
            item.Subject = task.name;
            item.Body = task.notes;
            item.Complete = task.completed;
            item.ChildIds = Copy(task.child_id);
            item.LastModified = task.LastModified;
        }

        static string[] Copy(string[] ids)
        {
            return ids == null ? null : (string[])ids.Clone();
        }
    }
}
