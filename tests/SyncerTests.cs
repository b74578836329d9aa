/*
 * Runs whole syncs between the GoogleStandIn and an in-memory OutlookStandIn. Each test signs in
 * through the fixture, builds tasks on one or both sides, then calls Sync, which passes a new
 * snapshot of each side to a new Syncer. Afterwards the test reads Google again and checks the
 * Outlook items. The short sleeps put edits at distinct times, so the rule that the newer edit
 * wins has a definite answer.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using Business.Entities;
using Business.Logic;
using Stubs;
using Xunit;
using Item = Stubs.OutlookStandIn.Item;

namespace Business.Tests
{
    public class SyncerTests : GoogleStandInFixture
    {
        /// <summary>
        /// Syncer writes its Outlook changes into this object's Items.
        /// </summary>
        readonly OutlookStandIn _outlook = new OutlookStandIn();
        /// <summary>
        /// Signed in once in the constructor and shared by the helpers below.
        /// </summary>
        readonly GoogleApi _api;

        public SyncerTests()
        {
            _api = SignIn();
        }

        /// <summary>
        /// Syncs as the add-in does, then lets the test call Google at once again.
        /// </summary>
        void Sync()
        {
            // Both snapshots are taken just before the sync, so they include every change the test
            // made up to that point.
            new Syncer(_api, _outlook).Sync(_api.GetAllLists(), _outlook.GetOutlookTasks());
            _api.Transactional = false;
            // The pause puts any edit made after this sync at a later time than the changes the
            // sync wrote.
            Thread.Sleep(20);
        }

        Task AddOnGoogle(TaskList list, string name)
        {
            // The task is added to the local list first, so it belongs to that list before
            // CreateTask sends it. After the call the task carries its Google id, which later
            // tests compare against.
            var task = new Task { name = name };
            list.Add(task);
            _api.CreateTask(list, task);
            return task;
        }

        List<string> GoogleNames(string listName)
        {
            // Reads Google again on every call, so assertions see the server's state rather than
            // local objects.
            return _api.GetAllLists().GetListByName(listName).child_entity.ConvertAll(t => t.name);
        }

        Item OutlookItem(string subject)
        {
            // Single throws when the subject is missing or appears twice, so each lookup also
            // checks that the subject is unique.
            return _outlook.Items.Single(i => i.Subject == subject);
        }

        [Fact]
        public void TheFirstSyncBringsEachSideTheOthersTasks()
        {
            // lists[0] is the default list, whose name is the empty string.
            Task call = AddOnGoogle(_api.GetAllLists().lists[0], "Call Bob");
            var home = new TaskList("Home");
            _api.CreateList(home);
            AddOnGoogle(home, "Paint");
            _outlook.Add("Report", "Work");
            _outlook.Add("Review", "Work");
            _outlook.Add("Shop", "Home");

            Sync();

            TasksRoot google = _api.GetAllLists();
            // Each Outlook category becomes a Google list, and the default list maps to the empty
            // category.
            Assert.Equal(new[] { "", "Home", "Work" }, google.lists.ConvertAll(l => l.name));
            Assert.Equal(new[] { "Report", "Review" }, GoogleNames("Work"));
            // The order of tasks within Home is not asserted, so the names are sorted first.
            Assert.Equal(new[] { "Paint", "Shop" }, GoogleNames("Home").OrderBy(n => n));
            Assert.Equal("", OutlookItem("Call Bob").Category);
            Assert.Equal(call.id, OutlookItem("Call Bob").TaskId);
            Assert.Equal("Home", OutlookItem("Paint").Category);

            var googleIds = google.GetAllTasks().ConvertAll(t => t.id).OrderBy(id => id).ToList();
            // Every Google task has exactly one Outlook item carrying its id, and the history file
            // saved by the sync lists the same ids.
            Assert.Equal(googleIds, _outlook.Items.Select(i => i.TaskId).OrderBy(id => id));
            var history = Context.JsonApi.Deserialize<SyncHistory>(File.ReadAllText(SyncHistory.GetSyncHistoryFullFileName()));
            Assert.Equal(googleIds, history.GoogleIds.OrderBy(id => id));
        }

        [Fact]
        public void ANextSyncCarriesDeletionsOver()
        {
            Task onGoogle = AddOnGoogle(_api.GetAllLists().lists[0], "Call Bob");
            _outlook.Add("Report", "Work");
            Item review = _outlook.Add("Review", "Work");
            Item shop = _outlook.Add("Shop", "Home");
            Sync();

            _outlook.Delete(review);
            _outlook.Delete(shop);
            _api.DeleteTask(onGoogle);
            // This second sync has history to compare against, so a task missing on one side
            // counts as deleted, not new.
            Sync();

            // Home and the default list are both emptied, and neither is kept.
            Assert.Equal(new[] { "Work" }, _api.GetAllLists().lists.ConvertAll(l => l.name));
            Assert.Equal(new[] { "Report" }, GoogleNames("Work"));
            Assert.Equal(new[] { "Report" }, _outlook.Items.Select(i => i.Subject));
        }

        [Fact]
        public void TheNewerEditWinsAndACategoryChangeMovesTheTask()
        {
            Item report = _outlook.Add("Report", "Work");
            _outlook.Add("Shop", "Home");
            Item paint = _outlook.Add("Paint", "Home");
            Sync();

            Task shopOnGoogle = _api.GetAllLists().GetListByName("Home").child_entity.Single(t => t.name == "Shop");
            shopOnGoogle.name = "Shop food";
            shopOnGoogle.notes = "milk";
            shopOnGoogle.completed = true;
            _api.UpdateTask(shopOnGoogle);
            Thread.Sleep(20);
            _outlook.Edit(report, i => { i.Subject = "Report v2"; i.Body = "draft"; i.Complete = true; });
            // A category change moves the task to the matching Google list, after the tasks
            // already there.
            _outlook.Edit(paint, i => i.Category = "Work");
            Sync();

            TasksRoot google = _api.GetAllLists();
            Task reportOnGoogle = google.GetListByName("Work").GetTask(report.TaskId);
            // DataEquals compares only name, notes and completed, so ids and timestamps don't
            // affect this check.
            Assert.True(reportOnGoogle.DataEquals(new Task { name = "Report v2", notes = "draft", completed = true }));
            Assert.Equal(new[] { "Report v2", "Paint" }, GoogleNames("Work"));
            Assert.Equal(new[] { "Shop food" }, GoogleNames("Home"));
            Item shop = OutlookItem("Shop food");
            Assert.Equal("milk", shop.Body);
            Assert.True(shop.Complete);
        }

        [Fact]
        public void SubtasksAndOrderFollowOutlook()
        {
            Item plan = _outlook.Add("Plan", "Work");
            // Passing plan as the third argument makes Draft its subtask on both sides.
            Item draft = _outlook.Add("Draft", "Work", plan);
            Item send = _outlook.Add("Send", "Work");
            Sync();

            TaskList work = _api.GetAllLists().GetListByName("Work");
            Assert.Equal(new[] { "Plan", "Draft", "Send" }, work.child_entity.ConvertAll(t => t.name));
            Assert.Equal(plan.TaskId, work.GetTask(draft.TaskId).ParentElementId);

            // An Ordinal of -1 sorts Send before Plan, and Draft stays right after its parent.
            _outlook.Edit(send, i => i.Ordinal = -1);
            Sync();

            Assert.Equal(new[] { "Send", "Plan", "Draft" }, GoogleNames("Work"));
        }

        [Fact]
        public void DuplicatesInOutlookAreDeletedOrGivenTheirOwnTask()
        {
            Item same = _outlook.Add("Same", "Work");
            Item differs = _outlook.Add("Differs", "Work");
            Sync();

            // One copy has the same id and the same subject; the other has the same id but a
            // different subject.
            _outlook.Add("Same", "Work").TaskId = same.TaskId;
            _outlook.Add("Other", "Work").TaskId = differs.TaskId;
            Thread.Sleep(20);
            // Renaming on Google after the duplicates exist makes the Google version the newest
            // one.
            Task sameOnGoogle = _api.GetAllLists().GetListByName("Work").GetTask(same.TaskId);
            sameOnGoogle.name = "Same v2";
            _api.UpdateTask(sameOnGoogle);
            Thread.Sleep(20);
            Sync();

            // The identical copy is removed, and the differing copy gets its own new Google task,
            // which leaves three distinct ids.
            Assert.Equal(new[] { "Differs", "Other", "Same v2" }, _outlook.Items.Select(i => i.Subject).OrderBy(n => n));
            Assert.Equal(3, _outlook.Items.Select(i => i.TaskId).Distinct().Count());
            Assert.Equal(new[] { "Differs", "Other", "Same v2" }, GoogleNames("Work").OrderBy(n => n));
            Assert.Equal(OutlookItem("Other").TaskId, _api.GetAllLists().GetListByName("Work").child_entity.Single(t => t.name == "Other").id);
        }

        [Fact]
        public void AFailedSyncKeepsBothSidesInItsErrorPackage()
        {
            // With an empty cookie collection, the Google calls are expected to fail with a
            // WebException.
            var syncer = new Syncer(new GoogleApi(Context.JsonApi, new Business.Entities.CookieCollection(), null), _outlook);
            _outlook.Add("Report", "Work");
            var google = new TasksRoot();
            TasksRoot outlook = _outlook.GetOutlookTasks();

            // Sync rethrows, but it first stores the same snapshot objects and the message in
            // ErrorPackage.
            var ex = Assert.Throws<WebException>(() => syncer.Sync(google, outlook));

            Assert.Same(google, syncer.ErrorPackage.GoogleTasks);
            Assert.Same(outlook, syncer.ErrorPackage.OutlookTasks);
            Assert.Equal(ex.Message, syncer.ErrorPackage.ExceptionMessage);
        }
    }
}
