// Part of the Google stand-in (a test double, not Google's code): a small working replacement for
// the retired Google Tasks server. One account's lists and tasks are kept in memory; the actions of
// a request (get_all, create, update, move) are applied in order, as the wire protocol has them.
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Stubs
{
    public class GoogleTasksServer
    {
        const int NoSuchEntity = 3;

        /// <summary>
        /// A list or a task. A list's Children are its top-level tasks, a task's its subtasks.
        /// </summary>
        class Entity
        {
            public string Id, Name, Notes, ListId, ParentId;
            public bool Completed, IsList;
            public long LastModified;
            public List<string> Children = new List<string>();
        }

        class NoSuchEntityException : Exception
        {
        }

        readonly List<Entity> _lists = new List<Entity>();
        readonly Dictionary<string, Entity> _entities = new Dictionary<string, Entity>();
        readonly string _idPrefix = new Random().Next(100000000, 999999999).ToString();
        int _nextId;
        long _latestSyncPoint;

        /// <summary>
        /// A new account holds its default list, whose name is empty.
        /// </summary>
        public GoogleTasksServer()
        {
            NewList("");
        }

        /// <summary>
        /// The JSON that the index page hands to _setup: the lists and the latest sync point.
        /// </summary>
        public string IndexJson()
        {
            lock (this)
            {
                return new JObject(new JProperty("t", new JObject(
                    new JProperty("lists", new JArray(_lists.Select(ListJson))),
                    new JProperty("latest_sync_point", _latestSyncPoint)))).ToString(Formatting.None);
            }
        }

        /// <summary>
        /// Applies a request's actions in order and answers with a result for each; get_all adds its
        /// list's tasks, in display order.
        /// </summary>
        public string Apply(string requestJson)
        {
            lock (this)
            {
                var results = new JArray();
                var tasks = new JArray();
                foreach (JObject action in JObject.Parse(requestJson)["action_list"])
                {
                    JObject result;
                    try
                    {
                        result = Apply(action, tasks);
                    }
                    catch (NoSuchEntityException)
                    {
                        result = new JObject(new JProperty("result_type", "error"), new JProperty("error_code", NoSuchEntity));
                    }
                    result["action_id"] = action["action_id"];
                    results.Add(result);
                }
                return new JObject(
                    new JProperty("latest_sync_point", _latestSyncPoint),
                    new JProperty("response_time", Now()),
                    new JProperty("results", results),
                    new JProperty("tasks", tasks),
                    new JProperty("lists", new JArray(_lists.Select(ListJson)))).ToString(Formatting.None);
            }
        }

        JObject Apply(JObject action, JArray tasks)
        {
            var success = new JObject(new JProperty("result_type", "success"));
            var delta = (JObject)action["entity_delta"] ?? new JObject();
            switch ((string)action["action_type"])
            {
                case "get_all":
                    foreach (Entity task in Flatten(Get((string)action["list_id"], true)))
                        tasks.Add(TaskJson(task));
                    return success;
                case "create":
                    Entity created = (string)delta["entity_type"] == "GROUP" ? NewList((string)delta["name"]) : NewTask(action, delta);
                    return new JObject(new JProperty("result_type", "new_entity"), new JProperty("new_id", created.Id));
                case "update":
                    Update(Get((string)action["id"], null), delta);
                    return success;
                case "move":
                    Move(action);
                    return success;
                default:
                    throw new InvalidOperationException("Unknown action " + action["action_type"]);
            }
        }

        Entity NewList(string name)
        {
            var list = new Entity { Id = NewId(), Name = name, IsList = true, LastModified = Tick() };
            _lists.Add(list);
            _entities[list.Id] = list;
            return list;
        }

        Entity NewTask(JObject action, JObject delta)
        {
            Entity list = Get((string)action["list_id"], true);
            Entity parent = GetParent(list, (string)action["parent_id"]);
            var task = new Entity { Id = NewId(), ListId = list.Id, ParentId = parent.Id, LastModified = Tick() };
            SetFields(task, delta);

            int index = action["prior_sibling_id"] != null
                ? IndexAfter(parent, (string)action["prior_sibling_id"])
                : Math.Min(Math.Max((int?)action["index"] ?? 0, 0), parent.Children.Count);
            parent.Children.Insert(index, task.Id);
            _entities[task.Id] = task;
            return task;
        }

        void Update(Entity entity, JObject delta)
        {
            entity.LastModified = Tick();
            if ((bool?)delta["deleted"] == true)
            {
                Delete(entity);
                return;
            }
            SetFields(entity, delta);
        }

        static void SetFields(Entity entity, JObject delta)
        {
            if (delta["name"] != null)
                entity.Name = (string)delta["name"];
            if (delta["notes"] != null)
                entity.Notes = (string)delta["notes"];
            if (delta["completed"] != null)
                entity.Completed = (bool)delta["completed"];
        }

        /// <summary>
        /// A deleted list takes its tasks along; a deleted task leaves its subtasks in its place.
        /// </summary>
        void Delete(Entity entity)
        {
            _entities.Remove(entity.Id);
            if (entity.IsList)
            {
                _lists.Remove(entity);
                foreach (Entity task in Flatten(entity))
                    _entities.Remove(task.Id);
                return;
            }

            Entity parent = _entities[entity.ParentId];
            int index = parent.Children.IndexOf(entity.Id);
            parent.Children.RemoveAt(index);
            parent.Children.InsertRange(index, entity.Children);
            foreach (string childId in entity.Children)
                _entities[childId].ParentId = parent.Id;
        }

        /// <summary>
        /// Puts the task, with its subtasks, under dest_parent in dest_list, right after
        /// prior_sibling_id, or first when there is none.
        /// </summary>
        void Move(JObject action)
        {
            Entity task = Get((string)action["id"], false);
            if (task.ListId != (string)action["source_list"])
                throw new NoSuchEntityException();
            Entity list = Get((string)action["dest_list"], true);
            Entity parent = GetParent(list, (string)action["dest_parent"]);

            _entities[task.ParentId].Children.Remove(task.Id);
            string prior = (string)action["prior_sibling_id"];
            parent.Children.Insert(prior == null ? 0 : IndexAfter(parent, prior), task.Id);
            task.ParentId = parent.Id;
            task.LastModified = Tick();
            task.ListId = list.Id;
            foreach (Entity subtask in Flatten(task))
                subtask.ListId = list.Id;
        }

        /// <summary>
        /// The list itself, or a task of that list.
        /// </summary>
        Entity GetParent(Entity list, string parentId)
        {
            if (parentId == null || parentId == list.Id)
                return list;
            Entity parent = Get(parentId, false);
            if (parent.ListId != list.Id)
                throw new NoSuchEntityException();
            return parent;
        }

        static int IndexAfter(Entity parent, string priorSiblingId)
        {
            int index = parent.Children.IndexOf(priorSiblingId);
            if (index == -1)
                throw new NoSuchEntityException();
            return index + 1;
        }

        /// <summary>
        /// isList null takes either kind.
        /// </summary>
        Entity Get(string id, bool? isList)
        {
            Entity entity;
            if (id == null || !_entities.TryGetValue(id, out entity) || (isList != null && entity.IsList != isList))
                throw new NoSuchEntityException();
            return entity;
        }

        /// <summary>
        /// The tasks under the entity, each followed by its own subtasks.
        /// </summary>
        IEnumerable<Entity> Flatten(Entity parent)
        {
            foreach (string id in parent.Children.ToList())
            {
                Entity task = _entities[id];
                yield return task;
                foreach (Entity subtask in Flatten(task))
                    yield return subtask;
            }
        }

        static JObject ListJson(Entity list)
        {
            return new JObject(new JProperty("id", list.Id), new JProperty("name", list.Name), new JProperty("last_modified", list.LastModified));
        }

        static JObject TaskJson(Entity task)
        {
            return new JObject(
                new JProperty("id", task.Id),
                new JProperty("name", task.Name),
                new JProperty("notes", task.Notes),
                new JProperty("completed", task.Completed),
                new JProperty("deleted", false),
                new JProperty("last_modified", task.LastModified),
                new JProperty("list_id", new JArray(task.ListId)),
                new JProperty("child_id", new JArray(task.Children)));
        }

        string NewId()
        {
            return _idPrefix + ":0:" + _nextId++;
        }

        static long Now()
        {
            return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
        }

        /// <summary>
        /// The time of a change, in milliseconds since 1970 and later than any change before it.
        /// </summary>
        long Tick()
        {
            _latestSyncPoint = Math.Max(Now(), _latestSyncPoint + 1);
            return _latestSyncPoint;
        }
    }
}
