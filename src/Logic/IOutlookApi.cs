/*
 * Contract for the Outlook side of the sync: converting items, inserting, updating and deleting
 * them, mapping them to Google ids, ordering them and taking snapshots.
 */
using System.Collections.Generic;
using Business.Entities;

namespace Business.Logic
{
	/// <summary>
	/// Interacts with outlook on behalf of a given user.
	/// </summary>
	public interface IOutlookApi
	{
		void SetGoogleId(Task googleTask);
		
		void SetGoogleId(Task googleTask, bool updateListId);

		/// <summary>
		/// Takes object, so callers pass raw Outlook items and get back the shared Task form.
		/// </summary>
		Task ConvertTask(object oTask);
		
		void InsertTask(Task oTask, string category);
		void UpdateTask(Task oTask, string category);
		void DeleteTask(object oTask);

		void SetOrdinalByCachedGoogleId(string googleId, int ordinal, string[] child_id);

		void ClearOutlookTaskIdsInNonSyncedLists();

		TasksRoot GetOutlookTasks();
		bool ExistsGoogleTask(string googleId);
		Task GetGoogleTask(string googleId);

		void SetSnapshot(Task task, bool save);

		List<string> GetGoogleIds();
	}
}
