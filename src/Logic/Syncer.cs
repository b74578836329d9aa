/*
 * Reconciles the Outlook task set with the Google task set in one run through a fixed sequence of
 * phases. Sync records both inputs in a SyncErrorPackage and runs SyncBody, which makes Outlook
 * ids unique, pairs tasks by id and lets the side with the newer modification time win, creates or
 * deletes tasks and lists on either side with the help of the stored SyncHistory, then aligns
 * order and parent links before writing snapshots and a new history. Google changes are queued
 * while the Google API is transactional and sent at each CommitTransaction, so steps that read
 * Google-assigned ids must follow a commit.
 */
using System;
using System.Collections.Generic;
using Business.Entities;
using System.Diagnostics;

namespace Business.Logic
{
    public class Syncer
    {
        private IOutlookApi _outlook;
        private GoogleApi _google;
        /// <summary>
        /// Optional; each progress step is skipped when it is null.
        /// </summary>
        public IProgressIndicator ProgressIndicator;
        /// <summary>
        /// When true, Google lists left without tasks after the delete phase are removed from
        /// Google.
        /// </summary>
        public bool DeleteEmptyListsFromGoogle = true;
        /// <summary>
        /// Holds both roots and the exception details after a failed Sync; set back to null after a
        /// successful one.
        /// </summary>
        public Business.Entities.SyncErrorPackage ErrorPackage;

        public Syncer(GoogleApi googleApi, IOutlookApi outlookApi)
        {
            _outlook = outlookApi;
            _google = googleApi;
        }

        #region Duplicates processing
        /// <summary>
        /// Google Tasks allows multiple tasks to have an identical ID. Outlook does not.
        /// If duplicate IDs are passed to Outlook, it will complain loudly and spit
        /// ugly errors. To save us grief, we preempt the duplicates and either delete
        /// tasks with identical names, or change the ID on one of the duplicates to make
        /// it unique.
        /// 
        /// Case 1:
        /// a - name A, id 123
        /// b - name A, id 123
        /// 
        /// We'll just delete the second copy.
        /// 
        /// Case 2:
        /// a - name A, id 123
        /// b - name B, id 123
        /// 
        /// We'll change the ID of b, but keep the copy as such.
        /// </summary>
        /// <param name="oRoot"></param>
        private void TreatDuplicates(TasksRoot oRoot)
        {
            // A flattened copy is iterated, so removing a duplicate from its parent list does not
            // disturb the loop.
            List<Task> allTasks = oRoot.GetAllTasks();
            
            Dictionary<string, Task> encountered = new Dictionary<string, Task>();

            foreach(Task thisTask in allTasks)
            {
                if (!string.IsNullOrEmpty(thisTask.id))
                {
                    // Each later copy is compared only with the first task seen under that id.
                    // Example: tasks 123/A, 123/A, 123/B give a delete for the second and a new id
                    // for the third.
                    if (encountered.ContainsKey(thisTask.id))
                    {
                        Task firstCopy = encountered[thisTask.id];

                        // duplicates <!!>
                        if (firstCopy.name == thisTask.name)
                        {
                            // decision #1, delete
                            LogAction(SyncDirection.GoogleToOutlook, SyncAction.DeleteDuplicate, firstCopy.name, new SyncReason("Task duplicate in outlook - deleting one of the copies"));
                            // Removed both in Outlook and from the in-memory list, so the pairing
                            // phase below never sees this copy.
                            _outlook.DeleteTask(thisTask.OutlookTask);
                            thisTask.ParentList.Remove(thisTask);
                        }
                        else
                        {
                            // decision #2, uniqify
                            LogAction(SyncDirection.GoogleToOutlook, SyncAction.UniqifyDuplicate, firstCopy.name, new SyncReason("Task with duplicate ID in outlook - changing ID"));
                            // The new id is written back to Outlook at once; the first copy keeps
                            // the original id.
                            thisTask.SetNewId();
                            _outlook.UpdateTask(thisTask, null);
                        }
                    } else
                    {
                        encountered.Add(thisTask.id,thisTask);
                    }
                }
            }
        }
        #endregion

        public void Sync(TasksRoot googleRoot, TasksRoot outlookRoot)
        {
            // Created before the body runs so both inputs are captured even when SyncBody throws
            // early.
            ErrorPackage = new SyncErrorPackage();
            ErrorPackage.GoogleTasks = googleRoot;
            ErrorPackage.OutlookTasks = outlookRoot;

            try
            {
                SyncBody(googleRoot, outlookRoot);
                ErrorPackage = null;
            }
            catch (Exception ex)
            {
                ErrorPackage.ExceptionMessage = ex.Message;
                ErrorPackage.ExceptionStackTrace = ex.StackTrace;
                // A bare throw passes the exception on with its original stack trace.
                throw;
            }
        }

        private void SyncBody(TasksRoot googleRoot, TasksRoot outlookRoot)
        {
            #region Miscellaneous
            Trace.WriteLine("Google: DisableMultiple: " + _google.DisableMultipleLists + " ListName: " + _google.SingleListName);
            Trace.WriteLine("Outlook: " + _outlook);
            
            // History of the previous sync; its Outlook timestamp and the Google ids present in
            // Outlook at that time drive the timing and delete decisions below.
            SyncHistory localData = SyncHistory.GetInstance();
            // From here on Google calls are queued until CommitTransaction.
            _google.Transactional = true;

            // a list of task pairs that have changed IDs (ie have been converted from Outlook
            // tasks to Google tasks, and now have an ID from Google)
            Dictionary<Task, Task> changedIds = new Dictionary<Task, Task>();
            #endregion

            #region Assert last modified
            // The Outlook side takes the later of its newest task time and the time stored in the
            // history, while the Google side uses only its tasks; these two values choose the
            // parent check and the reorder direction below.
            DateTime lastModifiedOutlook = outlookRoot.GetLastModified();
            if (localData.OutlookLastModified > lastModifiedOutlook)
                lastModifiedOutlook = localData.OutlookLastModified;

            DateTime lastModifiedGoogle = googleRoot.GetLastModified();
            #endregion

            // Runs before pairing so each Outlook id is unique when tasks are matched by id.
            TreatDuplicates(outlookRoot);

            if (ProgressIndicator != null)
                ProgressIndicator.NextMinorStep();

            #region Insert new tasks and correct parents on Google
            // create google tasks from all tasks in outlook - skip tasks
            // that already have Google Id
            foreach (TaskList outlookList in outlookRoot.lists)
            {
                // Iterating in ordinal order queues new Google tasks in the order Outlook shows
                // them.
                foreach (var outlookTask in outlookList.SortedByOrdinal().child_entity)
                {
                    // note that these two may be null
                    TaskList googleList = googleRoot.GetListByName(outlookList.name);
                    TaskList foundInGoogleList;
                    // Searched by id across all Google lists, so a task that sits in a different
                    // Google list than its Outlook category is still found, and SyncTask then
                    // moves it.
                    Task googleTask = googleRoot.FindTask(outlookTask.id, out foundInGoogleList);

                    if (googleTask != null)
                    {
                        SyncTask(outlookTask, googleTask, outlookList, googleList, foundInGoogleList, googleRoot);
                    }
                    else
                    {
                        // An Outlook task that carries a Google id but has no Google match is
                        // treated as removed on Google and is removed from Outlook.
                        if (outlookTask.HasGoogleId)
                        {
                            LogAction(SyncDirection.GoogleToOutlook, SyncAction.DeleteTask, outlookTask.name, new SyncReason("Missing on Google, but has been synced with Google previously."));

                            // should be!! <!>
                            _outlook.DeleteTask(outlookTask.OutlookTask);
                        }
                        else
                        {
                            #region create new (non-existing) tasks
                            if (googleList == null)
                            {
                                LogAction(SyncDirection.OutlookToGoogle, SyncAction.CreateList, outlookList.name, new SyncReason("No list with that name on Google"));
                                googleList = new TaskList(outlookList.name);
                                googleRoot.lists.Add(googleList);
                                _google.CreateList(googleList);
                                // Committed at once, so the list creation is sent before the task
                                // creation queued against it.
                                _google.CommitTransaction();
                            }

                            LogAction(SyncDirection.OutlookToGoogle, SyncAction.CreateTask, outlookTask.name, new SyncReason("Task not existing on Google"));
                            // The Google copy keeps a link to the same Outlook item, and its
                            // child_id is cleared before it is queued.
                            Task newTask = outlookTask.Clone();
                            newTask.child_id = null;
                            newTask.OutlookTask = outlookTask.OutlookTask;
                            googleList.Add(newTask);
                            _google.CreateTask(googleList, newTask);

                            // changes can't be made on Google's tasks when it's in a 
                            // transaction, since elements won't have nonnull Ids until
                            // post transaction. This next bit adds the tasks to a list
                            // so we can increment the right ID after post-transaction
                            // hydration - happens later in this method (roughly here <!!>)
                            changedIds.Add(outlookTask, newTask);
                            #endregion
                        }
                    }
                }
            }
            #endregion

            // Sends all queued creations; only after this do the new Google tasks carry the ids
            // read below.
            _google.CommitTransaction();

            #region Assert Google IDs
            // assert google IDs
            foreach (var pair in changedIds)
            {
                Task oTask = pair.Key;
                Task gTask = pair.Value;

                // The Outlook task takes the id Google assigned, and both its list and its ListId
                // take Google's list id; the new Google id is then stored on the Outlook item, and
                // a parent task, if any, is also updated in Outlook.
                oTask.SetNewId(gTask.id);
                oTask.ParentList.id = gTask.ListId;
                oTask.ListId = gTask.ListId;

                Trace.WriteLine("  O: Storing new ID: " + gTask.id);
                _outlook.SetGoogleId(oTask, true);

                if (oTask.ParentTask != null)
                {
                    _outlook.UpdateTask(oTask.ParentTask, null);
                }
            }

            #endregion

            #region We need to sync parents - google api bug <away></away>
            // Parent links are pushed from Outlook only when Outlook holds the newer change; lists
            // are matched by name and Google lists with no Outlook counterpart are skipped.
            if (lastModifiedOutlook > lastModifiedGoogle)
            {
                // compensate for google api bugs by checking parents...
                foreach (TaskList gList in googleRoot.lists)
                {
                    TaskList oList = outlookRoot.GetListByName(gList.name);

                    if (oList != null)
                    {
                        SyncParents(gList, oList);
                    }
                }
            }
            #endregion

            if (ProgressIndicator != null)
                ProgressIndicator.NextMinorStep();

            #region Delete removed tasks on Google and create new from Google
            // delete tasks on google that has been removed on outlook, or create them
            // if they have
            {
                // Google ids currently stored in Outlook; a Google task missing from this set is
                // deleted on Google, dropped when unnamed, or created in Outlook.
                var list = _outlook.GetGoogleIds();

                var toBeRemoved = new List<Task>();

                foreach (TaskList gList in googleRoot.lists)
                {
                    foreach (Task gTask in gList.child_entity)
                    {
                        // see if any should be deleted
                        if (!list.Contains(gTask.id))
                        {
                            // The id was in Outlook at the last sync and is gone now, so the
                            // deletion is carried to Google.
                            if (localData.GoogleIds.Contains(gTask.id))
                            {
                                LogAction(SyncDirection.OutlookToGoogle, SyncAction.DeleteTask, gTask.ToString(), new SyncReason("Existed in Outlook on last sync"));
                                _google.DeleteTask(gTask);
                                toBeRemoved.Add(gTask);
                            }
                            else if (gTask.name.Trim() == string.Empty)
                            {
                                // Tasks with a blank name are only dropped from the in-memory
                                // tree; no Google call is made for them.
                                toBeRemoved.Add(gTask);
                            }
                            else
                            {
                                LogAction(SyncDirection.GoogleToOutlook, SyncAction.CreateTask, gTask.ToString(), new SyncReason("Exists on Google, not in Outlook"));
                                // Otherwise the task is new on Google and is created in Outlook
                                // under the Google list's name.
                                _outlook.InsertTask(gTask, gList.name);
                            }
                        }
                    }
                }

                // Removal waits until here because child_entity was being enumerated above and
                // cannot change during that loop.
                foreach (Task removedTask in toBeRemoved)
                {
                    removedTask.ParentList.Remove(removedTask);
                }

                // Runs after the removals, so lists emptied by them are caught too.
                DeleteIfEmptyAndConfigured(googleRoot);

                if (ProgressIndicator != null)
                    ProgressIndicator.NextMinorStep();
            }
            #endregion

            #region Perform ordering and synchronize
            {
                // should repull outlook tasks because of changes having been made
                outlookRoot = _outlook.GetOutlookTasks();

                // Google's order wins only when strictly newer; on equal times Outlook's order is
                // pushed to Google. Example: Google 10:05 against Outlook 10:02 sets Outlook
                // ordinals from Google, while 10:02 against 10:05 reorders Google.
                if (lastModifiedGoogle > lastModifiedOutlook)
                {
                    // Reorder from google
                    LogAction(SyncDirection.GoogleToOutlook, SyncAction.TaskReordering, null, new SyncReason(lastModifiedGoogle, lastModifiedOutlook));
                    foreach (TaskList gList in googleRoot.lists)
                    {
                        foreach (Task gTask in gList.child_entity)
                        {
                            // Outlook items are addressed by their Google id and take the Google
                            // task's ordinal and child_id.
                            _outlook.SetOrdinalByCachedGoogleId(gTask.id, gTask.Ordinal, gTask.child_id);
                        }
                    }
                }
                else
                {
                    // Reorder from previously-synced Outlook
                    LogAction(SyncDirection.OutlookToGoogle, SyncAction.TaskReordering, null, new SyncReason(lastModifiedGoogle, lastModifiedOutlook));
                    OrderGoogleTasksFromOutlook(googleRoot, outlookRoot);
                }

                // The progress step is taken only when reordering left Google actions queued.
                if (ProgressIndicator != null && _google.Transaction.action_list.Count > 0)
                    ProgressIndicator.NextMinorStep();

                _google.CommitTransaction();
            }
            #endregion
            
            if (ProgressIndicator != null)
                ProgressIndicator.NextMinorStep();

            #region Clear up categories we didn't synchronize at all
            // clear all google ids in outlook that aren't in syncable lists 
            _outlook.ClearOutlookTaskIdsInNonSyncedLists();
            #endregion

            #region Set snapshot
            // set snapshot
            {
                // Snapshots are taken from the Outlook tree re-read before reordering, and the
                // history is saved last, so both are written only after every earlier phase has
                // succeeded.
                foreach (TaskList oList in outlookRoot.lists)
                {
                    foreach (Task oTask in oList.child_entity)
                    {
                        _outlook.SetSnapshot(oTask, true);
                    }
                }
                SaveSyncHistory();
            }
            #endregion
        }

        /// <summary>
        /// Kinds of action named in the trace log written by LogAction.
        /// </summary>
        public enum SyncAction
        {
            DeleteTask,
            UpdateTask,
            CreateTask,
            MoveTask,
            ReorderTask,
            DeleteList,
            RenameList,
            CreateList,
            TaskReordering,
            DeleteDuplicate,
            UniqifyDuplicate
        }

        public enum SyncDirection
        {
            GoogleToOutlook,
            OutlookToGoogle
        }

        /// <summary>
        /// Writes one trace line per action: direction as G&gt;O or O&gt;G, the action text and the
        /// target, then the reason in parentheses when given, e.g. "O&gt;G: Create list Work"
        /// followed by the reason. Actions with no text of their own, such as DeleteDuplicate, are
        /// written with their enum name.
        /// </summary>
        private void LogAction(SyncDirection direction, SyncAction action, string target, SyncReason reason)
        {
            string strAction = null;

            switch (action)
            {
                case SyncAction.TaskReordering: strAction = "Performing task reordering"; break;
                case SyncAction.CreateList: strAction = "Create list"; break;
                case SyncAction.CreateTask: strAction = "Create task"; break;
                case SyncAction.DeleteList: strAction = "Delete list"; break;
                case SyncAction.DeleteTask: strAction = "Delete task"; break;
                case SyncAction.MoveTask: strAction = "Move task"; break;
                case SyncAction.ReorderTask: strAction = "Reordering task"; break;
                case SyncAction.RenameList: strAction = "Rename list"; break;
                case SyncAction.UpdateTask: strAction = "Update task"; break;
                default: strAction = action.ToString(); break;
            }

            string strDirection = direction == SyncDirection.GoogleToOutlook ? "G>O" : "O>G";

            string reasonStr;
            if (reason == null)
                reasonStr = string.Format("{0}: {1} {2}", strDirection, strAction, target);
            else
                reasonStr = string.Format("{0}: {1} {2} ({3})", strDirection, strAction, target, reason);

            System.Diagnostics.Trace.WriteLine(reasonStr);
        }

        /// <summary>
        /// oList and gCorrespondingList are the Outlook category and the Google list with the same
        /// name, which may be null; gList is the Google list that actually holds gTask.
        /// </summary>
        private void SyncTask(Task oTask, Task gTask, TaskList oList, TaskList gCorrespondingList, TaskList gList, TasksRoot googleRoot)
        {
            bool isEqual = oTask.DataEquals(gTask);

            #region Find out the date of the last modified
            // Google's time is the later of the task's and its list's. Example: Google task 10:00,
            // its list 10:05, Outlook task 10:03 gives 10:05, so the Google branch runs; Outlook
            // wins only when strictly newer.
            DateTime lastModified = gTask.LastModified;

            if (gList.LastModified > lastModified)
                lastModified = gList.LastModified;
            #endregion

            if (oTask.LastModified > lastModified)
            {
                // gTask sits in a Google list other than the one named like its Outlook category,
                // so it is moved there, creating that list first when Google has none.
                if (!gList.Equals(gCorrespondingList))
                {
                    // corresponding list may be null if the new ID didn't
                    // get a chance to go to google yet
                    if (gCorrespondingList == null)
                    {
                        // create the list
                        LogAction(SyncDirection.OutlookToGoogle, SyncAction.CreateList, oList.NameSafe, new SyncReason("Category does not exist as list on Google"));
                        gCorrespondingList = new TaskList(oList.NameSafe);

                        // would be nice if it happened immediately, but it's impossible here. <!>last modified date set by application, b0rks syncs occassionally
                        googleRoot.Add(gCorrespondingList);
                        _google.CreateList(gCorrespondingList);
                        // Committed at once, so the list creation is sent before the move that
                        // targets it.
                        _google.CommitTransaction();
                    }

                    string str = string.Format("'{0}' from '{1}' to '{2}'", oTask.name, gList.name, gCorrespondingList.name);
                    LogAction(SyncDirection.OutlookToGoogle, SyncAction.MoveTask, str, new SyncReason(lastModified, oTask.LastModified));
                    _google.MoveTask(gTask, gList, gCorrespondingList);
                    // Queued on Google and mirrored in the in-memory Google tree, so later phases
                    // see the task in its new list.
                    googleRoot.MoveTask(gTask, gList, gCorrespondingList);
                }

                // The data update runs after any move and only when the task data differs.
                if (!isEqual)
                {
                    LogAction(SyncDirection.OutlookToGoogle, SyncAction.UpdateTask, oTask.ToString(), new SyncReason(lastModified, oTask.LastModified));
                    gTask.CopyProperties(oTask, false);
                    _google.UpdateTask(gTask);
                }
            }
            else
            {
                // A list mismatch alone also triggers the update, so Outlook follows both Google's
                // data and Google's list.
                if (!isEqual || !gList.Equals(gCorrespondingList))
                {
                    LogAction(SyncDirection.GoogleToOutlook, SyncAction.UpdateTask, gTask.ToString(), new SyncReason(lastModified, oTask.LastModified));

                    // there is a dcode in place to convert that a lastmodified with millisecond
                    // accuracy is older than an int with second accuracy, but we're dealing with
                    // something that is within a second, and it cannot be decoded afterwards, so
                    // we decode right away and remove 1 second from the date of the task - by 
                    // doing this, we will convert it on the next sync - <!!>

                    oTask.CopyProperties(gTask, false);
                    oTask.LastModified = gTask.LastModified.AddSeconds(-1);

                    // A group name is passed only when the lists differ; null keeps the Outlook
                    // task in its current group.
                    string newGroup = gList.Equals(gCorrespondingList) ? null : gList.name;
                    _outlook.UpdateTask(oTask, newGroup);
                }
            }
        }

        /// <summary>
        /// root.lists is copied to an array first because removing from a List while enumerating it
        /// throws.
        /// </summary>
        private void DeleteIfEmptyAndConfigured(TasksRoot root)
        {
            if (!this.DeleteEmptyListsFromGoogle)
                return;

            TaskList[] lists = new TaskList[root.lists.Count];
            root.lists.CopyTo(lists);

            foreach (TaskList gList in lists)
            {
                if (gList.child_entity.Count == 0)
                {
                    LogAction(SyncDirection.OutlookToGoogle, SyncAction.DeleteList, gList.NameSafe, new SyncReason("Last task with this category deleted from Outlook"));
                    _google.DeleteList(gList);
                    root.lists.Remove(gList);
                }            
            }
        }

        /// <summary>
        /// Every non-empty Google list needs an Outlook list of the same name, otherwise the sync
        /// fails with ArgumentException. MoveUnorderedElement is called until it reports no change,
        /// and each call fixes at most one position.
        /// </summary>
        private void OrderGoogleTasksFromOutlook(TasksRoot googleRoot, TasksRoot outlookRoot)
        {
            foreach (TaskList gList in googleRoot.lists)
            {
                if (gList.child_entity.Count == 0)
                    continue;

                TaskList sgList, soList;

                TaskList oGroup = outlookRoot.GetListByName(gList.name);

                if (oGroup == null)
                    throw new ArgumentException("OrderGoogleTask: Lists not synced");

                sgList = gList.SortedByOrdinal();
                soList = oGroup.SortedByOrdinal();

                bool retry;
                do
                {
                    retry = MoveUnorderedElement(sgList, soList);
                } while (retry);
            }
            // Sends the queued reorder moves for all lists in one commit.
            _google.CommitTransaction();
        }

        /// <summary>
        /// Will find and move the first unordered element in Google given
        /// that the lists are non-equal.
        /// </summary>
        /// <returns>true if retry is required - not all tasks have been moved</returns>
        private bool MoveUnorderedElement(TaskList sgList, TaskList soList)
        {
            Task soPriorTask = null;

            // Both sorted lists must hold the same number of tasks, otherwise the sync fails here.
            if (sgList.child_entity.Count != soList.child_entity.Count)
                throw new ArgumentException("MoveUnorderedElement: lists not of equal length");

            for (int i = 0; i < sgList.child_entity.Count; i++)
            {
                Task sgListTask = sgList.child_entity[i];
                Task soListTask = soList.child_entity[i];

                bool sameIdAndParent = sgListTask.id == soListTask.id 
                    && soListTask.ParentElementId == sgListTask.ParentElementId;

                // Position i is the first id mismatch, since every earlier id matched in this
                // pass. Example: Google B,A,C against Outlook A,B,C moves A to index 0, giving
                // A,B,C and true; the next pass finds no mismatch and returns false.
                if (sgListTask.id != soListTask.id)
                {
                    // different order, fix
                    var taskToMove = sgList.GetTask(soList.child_entity[i].id);

                    soPriorTask = soListTask.GetPriorTask();

                    string str = string.Format("'{0}', prior id {1} ", taskToMove,
                        soPriorTask == null ? "null" : soPriorTask.ToString());

                    LogAction(SyncDirection.OutlookToGoogle, SyncAction.ReorderTask, str, new SyncReason("Order differ"));
                    // Google places the task after Outlook's prior task; the local list is
                    // rearranged the same way so the next pass compares against the new order.
                    _google.MoveTaskInternally(taskToMove, soPriorTask);

                    // simulate change
                    sgList.child_entity.Remove(taskToMove);
                    sgList.child_entity.Insert(i, taskToMove);

                    // so we need to go through this list again
                    return true;
                }
                else
                {
                    // same order, but maybe different parent?
                    if (!sameIdAndParent)
                    {
                        // parent differ, fix
                        sgListTask.ParentList.SetTaskParent(sgListTask, soListTask.ParentElementId);
                        // Same id but a different parent: the local Google tree takes Outlook's
                        // parent and a move after Outlook's prior task is queued; the pass then
                        // continues instead of restarting.
                        soPriorTask = soListTask.GetPriorTask();

                        string str = string.Format("'{0}', new parent {1}, prior: {2} ", soListTask.id, soListTask.ParentElementId,
                        soPriorTask == null ? "null" : soPriorTask.ToString());
                        LogAction(SyncDirection.OutlookToGoogle, SyncAction.MoveTask, str, new SyncReason("Order differ"));
                        _google.MoveTaskInternally(sgListTask, soPriorTask);
                    }

                    continue;
                }
            }

            // Reached only after a pass with no id mismatch, which ends the retry loop.
            return false;
        }

        /// <summary>
        /// Outlook tasks with no counterpart in this Google list are skipped; for the rest, a
        /// parent difference is applied to the in-memory Google tree and queued as a move after
        /// Outlook's prior task.
        /// </summary>
        private void SyncParents(TaskList gList, TaskList oList)
        {
            foreach (Task oTask in oList.child_entity)
            {
                Task gTask = gList.GetTask(oTask.id);

                if (gTask != null)
                {
                    bool sameIdAndParent = gTask.id == oTask.id && oTask.ParentElementId == gTask.ParentElementId;

                    if (!sameIdAndParent)
                    {
                        // parent differ, fix
                        gTask.ParentList.SetTaskParent(gTask, oTask.ParentElementId);
                        Task priorTask = oTask.GetPriorTask();

                        string str = string.Format("'{0}', new parent {1}, prior: {2} ", oTask.id, oTask.ParentElementId,
                        priorTask == null ? "null" : priorTask.ToString());
                        LogAction(SyncDirection.OutlookToGoogle, SyncAction.ReorderTask, str, new SyncReason("Parent task differ"));
                        _google.MoveTaskInternally(gTask, priorTask);
                    }

                    continue;
                }
            }
        }
        
        /// <summary>
        /// Outlook is read again so the history records the final state, including the Google ids
        /// assigned during this run.
        /// </summary>
        private void SaveSyncHistory()
        {
            TasksRoot oTasks = _outlook.GetOutlookTasks();
            SyncHistory local = SyncHistory.GetInstance();
            local.SetData(oTasks);
            local.Save();
        }
    }
}
