/*
 * Unit tests of the task model. A get_all reply is parsed into a TasksRoot. AddTasksToList places
 * the flat tasks into their lists, and PostProcess then sets parents, ordinals and list ids. The
 * tests check navigation by parent and prior sibling, id changes and how they spread, sorting into
 * a copy, and DataEquals. The assembly attribute turns off parallel runs for the whole test
 * assembly, which the static config path and proxy in the fixtures need.
 */
using Business.Entities;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Business.Tests
{
    public class TaskModelTests
    {
        /// <summary>
        /// A get_all reply: A, its subtasks B and C, then D at the top level.
        /// </summary>
        static TasksRoot LoadRoot()
        {
            // Tasks arrive as a flat array beside the lists and are linked only by list_id and
            // child_id.
            var root = Context.JsonApi.Deserialize<TasksRoot>(@"{""lists"":[{""id"":""L"",""name"":""Work""}],""tasks"":[
                {""id"":""A"",""name"":""a"",""list_id"":[""L""],""child_id"":[""B"",""C""]},
                {""id"":""B"",""name"":""b"",""list_id"":[""L""]},
                {""id"":""C"",""name"":""c"",""list_id"":[""L""]},
                {""id"":""D"",""name"":""d"",""list_id"":[""L""],""last_modified"":1000}]}");
            root.AddTasksToList();
            root.PostProcess();
            return root;
        }

        [Fact]
        public void ParentsPriorSiblingsAndOrdinalsFollowTheList()
        {
            TaskList list = LoadRoot().GetList("L");
            Task a = list.GetTask("A"), b = list.GetTask("B"), c = list.GetTask("C"), d = list.GetTask("D");

            // Ordinals follow the flat list order, subtasks included: A 0, B 1, C 2, D 3.
            Assert.Equal(new[] { 0, 1, 2, 3 }, new[] { a.Ordinal, b.Ordinal, c.Ordinal, d.Ordinal });
            Assert.Same(a, c.ParentTask);
            Assert.Equal("A", b.ParentElementId);
            Assert.Null(d.ParentElementId);
            Assert.Equal("L", d.ListId);
            Assert.Equal(new System.DateTime(1970, 1, 1, 0, 0, 1, System.DateTimeKind.Utc), d.LastModified);

            // siblings share a parent: D's prior is A, not the subtask C before it
            Assert.Same(a, d.GetPriorTask());
            Assert.Same(b, c.GetPriorTask());
            Assert.Null(b.GetPriorTask());
            Assert.Null(a.GetPriorTask());

            // SetTaskParent appends D to the end of A's child_id, so C becomes D's prior sibling.
            list.SetTaskParent(d, "A");
            Assert.Equal(new[] { "B", "C", "D" }, a.child_id);
            Assert.Same(c, d.GetPriorTask());
            // A null parent takes B out of A's child_id and clears its ParentTask.
            list.SetTaskParent(b, null);
            Assert.Equal(new[] { "C", "D" }, a.child_id);
            Assert.Null(b.ParentTask);
        }

        [Fact]
        public void NewIdsKeepTheParentLinkAndOnlyServerIdsCount()
        {
            TaskList list = LoadRoot().GetList("L");
            Task a = list.GetTask("A"), c = list.GetTask("C");

            // Without an argument, SetNewId gives a local id that does not count as a Google id,
            // and the parent link is kept.
            c.SetNewId();
            Assert.False(c.HasGoogleId);
            Assert.Null(c.GoogleId);
            Assert.Same(a, c.ParentTask);

            c.SetNewId("C2");
            Assert.True(c.HasGoogleId);
            // A server id replaces the old id in the parent's child_id at the same position.
            Assert.Equal(new[] { "B", "C2" }, a.child_id);

            list.SetNewId("L2");
            // Changing the list id changes ListId on every task in the list.
            Assert.All(list.child_entity, t => Assert.Equal("L2", t.ListId));

            var added = new Task { name = "e" };
            list.Add(added);
            // Add gives the new task the next ordinal, here 4 after four tasks, and links it to
            // the list.
            Assert.Equal(4, added.Ordinal);
            Assert.Equal("L2", added.ListId);
            Assert.Same(list, added.ParentList);
        }

        [Fact]
        public void SortedByOrdinalLeavesTheTasksInPlace()
        {
            TaskList list = LoadRoot().GetList("L");
            list.GetTask("D").Ordinal = -1;

            TaskList sorted = list.SortedByOrdinal();

            // SortedByOrdinal returns a new list and leaves the original order alone. The tasks
            // are shared, so they still point to the original list.
            Assert.Equal(new[] { "D", "A", "B", "C" }, sorted.child_entity.ConvertAll(t => t.id));
            Assert.Equal(new[] { "A", "B", "C", "D" }, list.child_entity.ConvertAll(t => t.id));
            Assert.All(sorted.child_entity, t => Assert.Same(list, t.ParentList));
        }

        [Fact]
        public void DataEqualsComparesNameNotesAndCompleted()
        {
            var task = new Task { name = "n", notes = null };
            var copy = task.Clone();
            copy.notes = "";
            // Null and empty notes count as equal.
            Assert.True(task.DataEquals(copy));

            copy.completed = true;
            Assert.False(task.DataEquals(copy));

            copy.last_modified = 5;
            task.CopyProperties(copy, false);
            Assert.True(task.DataEquals(copy));
            // With false, CopyProperties copies the data fields, and last_modified stays 0.
            Assert.Equal(0, task.last_modified);
        }
    }
}
