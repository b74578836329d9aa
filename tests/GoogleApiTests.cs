using System.Collections.Generic;
using System.Data;
using Business.Entities;
using Business.Logic;
using Xunit;

namespace Business.Tests
{
    public class GoogleApiTests : GoogleStandInFixture
    {
        /// <summary>
        /// The transaction test expects one minor step per chunk sent, so 20 queued actions in
        /// chunks of 15 count 2.
        /// </summary>
        class StepCounter : IProgressIndicator
        {
            public int MinorSteps;
            public void NextMajorStep() { }
            public void NextMinorStep() { MinorSteps++; }
        }

        /// <summary>
        /// Puts the task in the local list, then sends the create; outside a transaction the tests
        /// treat task.id afterwards as the server's id, inside one the task has no Google id until
        /// CommitTransaction.
        /// </summary>
        static Task AddTask(GoogleApi api, TaskList list, string name)
        {
            var task = new Task { name = name };
            list.Add(task);
            api.CreateTask(list, task);
            return task;
        }

        static List<string> Names(TaskList list)
        {
            return list.child_entity.ConvertAll(t => t.name);
        }

        [Fact]
        public void ReadsTheListsWithTheirTasks()
        {
            GoogleApi api = SignIn();
            var work = new TaskList("Work");
            api.CreateList(work);
            Task plan = AddTask(api, work, "Plan");
            var draft = new Task { name = "Draft", notes = "first" };
            // Draft needs its id before the create so that plan.child_id can name it; the
            // read-back expects it as Plan's subtask.
            draft.SetNewId();
            plan.child_id = new[] { draft.id };
            work.Add(draft);
            api.CreateTask(work, draft);

            TasksRoot root = api.GetAllLists();

            Assert.Equal(new[] { "", "Work" }, root.lists.ConvertAll(l => l.name));
            TaskList read = root.GetListByName("Work");
            Assert.Equal(work.id, read.id);
            // The list's tasks come back flattened, a subtask right after its parent, so Draft
            // follows Plan.
            Assert.Equal(new[] { "Plan", "Draft" }, Names(read));
            Assert.Equal(plan.id, read.GetTask(draft.id).ParentElementId);
            Assert.Equal("first", read.GetTask(draft.id).notes);
            Assert.Equal(work.id, read.GetTask(plan.id).ListId);
        }

        [Fact]
        public void WithoutASessionReadingFailsAndKeepsThePage()
        {
            var api = new GoogleApi(Context.JsonApi, new CookieCollection(), null);

            Assert.Throws<DataException>(() => api.GetAllLists());
            Assert.Contains("Sign in to use Tasks", api.ErrorPackage.SerializeToString());
        }

        [Fact]
        public void ChangesTasks()
        {
            GoogleApi api = SignIn();
            TaskList list = api.GetAllLists().lists[0];
            Task keep = AddTask(api, list, "Call");
            Task drop = AddTask(api, list, "Write");

            keep.name = "Call Bob";
            keep.notes = "at noon";
            keep.completed = true;
            api.UpdateTask(keep);
            api.DeleteTask(drop);

            Task read = Assert.Single(api.GetAllLists().lists[0].child_entity);
            Assert.Equal(keep.id, read.id);
            Assert.True(keep.DataEquals(read));
            Assert.True(read.completed);
        }

        [Fact]
        public void ChangesLists()
        {
            GoogleApi api = SignIn();
            var home = new TaskList("Home");
            var work = new TaskList("Work");
            var old = new TaskList("Old");
            api.CreateList(home);
            api.CreateList(work);
            api.CreateList(old);

            api.RenameList(home, "House");
            work.name = "Office";
            api.UpdateList(work);
            api.DeleteList(old);
            // The second delete of an already deleted list is expected not to throw.
            api.DeleteList(old);

            Assert.Equal(new[] { "", "House", "Office" }, api.GetAllLists().lists.ConvertAll(l => l.name));
        }

        [Fact]
        public void MovesTasksWithinAndBetweenLists()
        {
            GoogleApi api = SignIn();
            TaskList list = api.GetAllLists().lists[0];
            var other = new TaskList("Other");
            api.CreateList(other);
            Task a = AddTask(api, list, "A"), b = AddTask(api, list, "B"), c = AddTask(api, list, "C"), d = AddTask(api, list, "D");

            // On the server A B C D becomes A C B D once C follows A; with no prior sibling B goes
            // first under its new parent A, giving A (B) C D; D then leaves for Other, so the
            // flattened read is A, B, C.
            api.MoveTaskInternally(c, a);
            list.SetTaskParent(b, a.id);
            api.MoveTaskInternally(b, null);
            api.MoveTask(d, list, other);

            TasksRoot root = api.GetAllLists();
            TaskList read = root.lists[0];
            Assert.Equal(new[] { "A", "B", "C" }, Names(read));
            Assert.Equal(a.id, read.GetTask(b.id).ParentElementId);
            Assert.Null(read.GetTask(c.id).ParentElementId);
            Assert.Equal(d.id, Assert.Single(root.GetListByName("Other").child_entity).id);
        }

        [Fact]
        public void ATransactionGoesInChunksOf15AndHandsBackTheIds()
        {
            GoogleApi api = SignIn();
            TaskList list = api.GetAllLists().lists[0];
            var steps = new StepCounter();
            api.ProgressIndicator = steps;
            api.Transactional = true;
            var tasks = new List<Task>();
            for (int i = 0; i < 20; i++)
                tasks.Add(AddTask(api, list, "T" + i));
            // In transactional mode the creates are only queued, so no task has a Google id yet.
            Assert.All(tasks, t => Assert.False(t.HasGoogleId));

            api.CommitTransaction();

            // 20 creates go out as chunks of 15 and 5, and each chunk's new ids are written back
            // into its tasks.
            Assert.Equal(2, steps.MinorSteps);
            Assert.All(tasks, t => Assert.True(t.HasGoogleId));
            api.Transactional = false;
            Assert.Equal(tasks.ConvertAll(t => t.id), api.GetAllLists().lists[0].child_entity.ConvertAll(t => t.id));

            api.Transactional = true;
            for (int i = 0; i < 15; i++)
                AddTask(api, list, "U" + i);
            // The bad update is the 16th queued action, so it falls in the second chunk, and the
            // server answers it with an error result.
            api.UpdateTask(new Task { id = "no-such-task", name = "x" });
            Assert.Throws<GoogleException>(() => api.CommitTransaction());
            // After the failed commit the bad update is dropped and the rest committed again; 35
            // (20 + 15) shows each U task reached the server exactly once.
            api.Transaction.action_list.RemoveAt(api.Transaction.action_list.Count - 1);
            api.CommitTransaction();
            api.Transactional = false;
            Assert.Equal(35, api.GetAllLists().lists[0].child_entity.Count);
        }

        [Fact]
        public void AnErrorResultThrows()
        {
            GoogleApi api = SignIn();

            var ex = Assert.Throws<GoogleException>(() => api.UpdateTask(new Task { id = "no-such-task", name = "x" }));
            Assert.Contains("3", ex.Message);
        }
    }
}
