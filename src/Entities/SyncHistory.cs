/*
 * Keeps one shared record of the Outlook and Google task ids seen at the last sync, plus two
 * timestamps, stored as JSON in the config directory. GetInstance loads the file on its first call
 * through Context.JsonApi and caches the object; later calls return that same object. If reading
 * the file throws an IOException, the record starts out empty. SetData rebuilds both id lists from
 * a TasksRoot, and Save writes the current state back. Wipe deletes the file and drops the cache,
 * so the next GetInstance finds no file and starts empty.
 */
#region
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
#endregion

namespace Business.Entities
{
    public class SyncHistory
    {
        /// <summary>
        /// Changing this moves Load, Save and Wipe together, since all three build the path from
        /// it.
        /// </summary>
        public static string Filename = "synchistory.json";
        private static SyncHistory _instance;

        public List<string> OutlookIds { get; set; }
        public List<string> GoogleIds { get; set; }
        public DateTime LastSyncTime { get; set; }
        public DateTime OutlookLastModified { get; set; }

        public SyncHistory()
        {
            OutlookIds = new List<string>();
            GoogleIds = new List<string>();
        }
        
        public static string GetSyncHistoryFullFileName()
        {
        	return Context.ConfigPath + Path.DirectorySeparatorChar + Filename;
        }
        /// <summary>
        /// Only IOException is caught, which covers a missing file or directory; other exceptions,
        /// such as those from deserializing, reach the caller.
        /// </summary>
        static SyncHistory Load()
        {
            try
            {
                var filename = GetSyncHistoryFullFileName();
                var json = LoadFile(filename);
                return Context.JsonApi.Deserialize<SyncHistory>(json);
            }
            // no history file found
            catch(IOException)
            {
                Trace.WriteLine("No synch history found - using default constructor");
                return new SyncHistory();
            }
        }
        
        public static SyncHistory GetInstance()
        {
        	if(_instance == null)
        	{
        		_instance = Load();
        	}
        	return _instance;
        }
        
        /// <summary>
        /// Wipes the saved sync history so a new one is created next GetInstance
        /// </summary>
        public static void Wipe()
        {
        	string filename = GetSyncHistoryFullFileName();
        	if(File.Exists(filename))
        	{
        		File.Delete(filename);
        	}
        	_instance = null;
        }
        
        
        public void Save()
        {
            var json = Context.JsonApi.Serialize(this);
            var filename = GetSyncHistoryFullFileName();
            SaveFile(filename, json);
        }
        
        private static void SaveFile(string filename, string text)
        {
            // File.Create truncates an existing file, so a shorter JSON text leaves no stale tail
            // from the previous save.
            using (var stream = File.Create(filename))
            {
                TextWriter writer = new StreamWriter(stream);
                writer.Write(text);
                // Closing the writer flushes its buffer; without it, the buffered text might never
                // reach the file before the stream is disposed.
                writer.Close();
            }
        }

        private static string LoadFile(string filename)
        {
            using (var stream = File.OpenRead(filename))
            {
                var reader = new StreamReader(stream);
                return reader.ReadToEnd();
            }
        }

        /// <summary>
        /// Replaces rather than merges: both lists are cleared, then each non-empty id is added
        /// once, in first-seen order across all lists. For example, tasks with OutlookIds A, A and
        /// empty give OutlookIds [A].
        /// </summary>
        internal void SetData(TasksRoot tasksRoot)
        {
            OutlookIds.Clear();
            GoogleIds.Clear();
            foreach (var taskList in tasksRoot.lists)
            {
                foreach (var task in taskList.child_entity)
                {
                    if (!string.IsNullOrEmpty(task.OutlookId) && !OutlookIds.Contains(task.OutlookId))
                    {
                        OutlookIds.Add(task.OutlookId);
                    }
                    if (!string.IsNullOrEmpty(task.id) && !GoogleIds.Contains(task.id))
                    {
                        GoogleIds.Add(task.id);
                    }
                }
            }
        }
    }
}
