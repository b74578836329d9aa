/*
 * Talks to the Google Tasks web endpoints for one session, sending and updating a shared cookie
 * collection for authentication. Reads begin at GetIndexPage, which pulls JSON out of an HTML
 * page, and then fetch each list by posting a one-action request. Each mutation builds a
 * GoogleAction through RequestBuilder. It is posted at once, or, while Transactional is set,
 * appended to a pending request that CommitTransaction later sends in chunks of at most 15. Each
 * reply is deserialized into a TasksRoot and updates the static LatestSyncPoint. Each result is
 * then passed to its action's ResultReceived handlers before any error result becomes a
 * GoogleException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using Business.Entities;
using Business.Entities.Actions;
using System.Data;
using System.Diagnostics;
using CookieCollection = Business.Entities.CookieCollection;

namespace Business.Logic
{
	/// <summary>
	/// Interacts with Google in behalf of a given user.
	/// </summary>
	public class GoogleApi
	{

		/// <summary>
		/// Max Actions Per Transaction that google/framework will support
		/// </summary>
		const int MaxActionsPerTransaction = 15;
		
		public const string MailGoogleComHostDefault = "mail.google.com";
		/// <summary>
		/// Format templates: {0} is Protocol, {1} is MailGoogleComHost and {2} is the Apps domain;
		/// the variants with r/ are the POST endpoints.
		/// </summary>
		const string GoogleTasksUrl = "{0}://{1}/tasks/ig";
		const string GoogleTasksPostUrl = "{0}://{1}/tasks/r/ig";
		const string AppsTasksUrl = "{0}://{1}/tasks/a/{2}/ig";
		const string AppsTasksPostUrl = "{0}://{1}/tasks/a/{2}/r/ig";
		public static bool AllowWriteStreamBuffering = false;
		/// <summary>
		/// HttpWebRequest.Timeout is in milliseconds, so this is 20 seconds for every GET and POST.
		/// </summary>
		static int Timeout = 20000;
		public static bool UseProxy = false;
		/// <summary>
		/// Read only while UseProxy is true.
		/// </summary>
		public static string ProxyHost = "192.168.1.34";
		public static int ProxyPort = 8888;

		LoginErrorPackage _errorPackage;
		public LoginErrorPackage ErrorPackage { get { return _errorPackage; } }
		
		/// <summary>
		/// When set, and SingleListName is non-null, GetAllLists drops every list whose name
		/// differs, unless it is called with forceGetAll.
		/// </summary>
		public bool DisableMultipleLists = false;
		public string SingleListName = null;
		/// <summary>
		/// When true, mutations are queued in _transaction and nothing is sent until
		/// CommitTransaction.
		/// </summary>
		public bool Transactional = false;
		
		CookieCollection _cookies;
		/// <summary>
		/// Static and shared by all instances; it is overwritten by every reply and by every index
		/// page.
		/// </summary>
		public static long LatestSyncPoint = 0;
		
		IJsonApi _jsonApi;
		
		public IProgressIndicator ProgressIndicator;
		
		RequestBuilder _requestBuilder;
		GoogleRequest _transaction;
		public GoogleRequest Transaction { get { return _transaction; } }
		
		bool _isGoogleApps;
		string _googleAppsDomain;
		
		/// <summary>
		/// Assigns through the setter so that DoHttp and the host are derived from the default
		/// value as well.
		/// </summary>
		static GoogleApi()
		{
			MailGoogleComUrl = MailGoogleComHostDefault;
		}
		
		static string _mailGoogleComHost;
		public static string MailGoogleComHost { get { return _mailGoogleComHost; } }
		
		static string _mailGoogleComUrl;
		public static string MailGoogleComUrl { get { return _mailGoogleComUrl; } set { 
			_mailGoogleComUrl = value; 
			DoHttp = false;
			if(_mailGoogleComUrl.Contains("http://"))
			{
				DoHttp = true;
			}
			int index = _mailGoogleComUrl.IndexOf("://");
			index += "://".Length;
			if(index > 2)
				_mailGoogleComHost = _mailGoogleComUrl.Substring(index);
			else
				_mailGoogleComHost = _mailGoogleComUrl;
		} }
		public static bool DoHttp = false;
		public static string Protocol { get {return DoHttp ? "http" : "https"; }}
		
		/// <summary>
		/// A non-null googleAppsDomain switches both URL builders to the Apps templates; the
		/// pending transaction starts out empty.
		/// </summary>
		public GoogleApi(IJsonApi jsonApi, CookieCollection cookies, string googleAppsDomain)
		{
			_jsonApi = jsonApi;
			_cookies = cookies;
			
			_isGoogleApps = googleAppsDomain != null;
			_googleAppsDomain = googleAppsDomain;
			
			_requestBuilder = new RequestBuilder();
			_transaction = _requestBuilder.CreateRequest();
		}
		
		public void Test()
		{
			
		}

		#region general tasks stuff
		/// <summary>
		/// Every "http:" in the URL becomes "https:" unless the URL contains SetSID, so the scheme
		/// sent is https even when DoHttp picks http. Redirects are not followed, so 3xx responses
		/// come back to the caller.
		/// </summary>
		internal static HttpWebRequest GetGetRequest(string url, WebHeaderCollection additionalHeaders)
		{
			if (!url.Contains("SetSID"))
				url = url.Replace("http:", "https:");
			
			var rv = (HttpWebRequest)WebRequest.Create(url);
			if (UseProxy)
				rv.Proxy = new WebProxy(ProxyHost, ProxyPort);
            rv.AllowWriteStreamBuffering = AllowWriteStreamBuffering;
            rv.AllowAutoRedirect = false;
            rv.Timeout = Timeout;
            rv.Method = "GET";
			if (additionalHeaders != null)
			{
				foreach (string key in additionalHeaders.Keys)
				{
					rv.Headers.Add(key, additionalHeaders[key]);
				}
			}
            return rv;
		}

		/// <summary>
		/// The body is written while the request is built, so callers only need GetResponse.
		/// ContentLength counts UTF-8 bytes, not characters, so "é" counts as 2.
		/// </summary>
		internal static HttpWebRequest GetPostRequest(string url, string postData, WebHeaderCollection additionalHeaders)
		{
			url = url.Replace("http:", "https:");

			HttpWebRequest rv = (HttpWebRequest)WebRequest.Create(url);
			if (UseProxy)
				rv.Proxy = new WebProxy(ProxyHost, ProxyPort);

			rv.Timeout = Timeout;
            rv.AllowWriteStreamBuffering = AllowWriteStreamBuffering;
			rv.AllowAutoRedirect = false;
			rv.Method = "POST";
			rv.ContentType = "application/x-www-form-urlencoded;charset=utf-8";
			if (additionalHeaders != null)
			{
				foreach (string key in additionalHeaders.Keys)
				{
					rv.Headers.Add(key, additionalHeaders[key]);
				}
			}

			var postBytes = System.Text.Encoding.UTF8.GetBytes(postData);
			rv.ContentLength = postBytes.Length;
			using (var stream = rv.GetRequestStream())
			{
				// This check runs after the request stream has been opened, so an empty postData
				// fails here rather than sending a zero-length POST.
				if (postBytes.Length == 0)
					throw new ArgumentException("Attempt to HTTP-post zero bytes. URL:" + url);
				stream.Write(postBytes, 0, postBytes.Length);
				stream.Close();
			}
            return rv;
		}

		/// <summary>
		/// Sends the cookies that match the URL and then stores the cookies the response sets.
		/// HttpPost does not read response cookies back.
		/// </summary>
		private string HttpGet(string url)
		{
			var headers = new WebHeaderCollection();
			headers.Set("Cookie", _cookies.ToStringFor(url));
			var request = GetGetRequest(url, headers);
			using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
			{
				this._cookies.SetCookiesFiltered(response);
				using (var stream = response.GetResponseStream())
				{
					var reader = new StreamReader(stream);
					return reader.ReadToEnd();
				}
			}
		}

		/// <summary>
		/// Always posts to the POST endpoint for the current host and Apps setting, with the AT
		/// header set.
		/// </summary>
		private string HttpPost(string postData)
		{
			string url = GetGooglePostUrl();
			
			WebHeaderCollection headers = new WebHeaderCollection();
			headers.Set("Cookie", _cookies.ToStringFor(url));
			headers.Set("AT", "1");
			
			HttpWebRequest request = GetPostRequest(url, postData, headers);

			using (WebResponse response = request.GetResponse())
			{
				using (var reader = new StreamReader(response.GetResponseStream()))
				{
					return reader.ReadToEnd();
				}
			}
		}
		#endregion

		#region procesing
		/// <summary>
		/// Wraps one action in a fresh request; the id "1" lets PerformRequest match the single
		/// result back to this action.
		/// </summary>
		private TasksRoot PerformRequest(GoogleAction action)
		{
			GoogleRequest request = _requestBuilder.CreateRequest();
			action.action_id = "1";
			request.action_list.Add(action);
			return PerformRequest(request);
		}


		private TasksRoot PerformRequest(GoogleRequest request)
		{
			// The JSON request goes in a form field named r, after GoogleEncode.
			String jsonPostData = "r=" + StringUtil.GoogleEncode(_jsonApi.Serialize(request));
			string jsonReply = HttpPost(jsonPostData);
			TasksRoot rv = _jsonApi.Deserialize<TasksRoot>(jsonReply);
			// update latest_sync_point
			LatestSyncPoint = rv.latest_sync_point;
			if (rv.results != null)
			{
				// Two passes: every handler runs before any error is thrown, so successful actions
				// in a batch still receive their new ids even when another action in it failed. A
				// handler that throws stops the dispatch of the results that follow.
				foreach (Result result in rv.results)
				{
					GoogleAction action = request.GetAction(result.action_id);
					if (action != null)
						action.ResultRetrieved(result);
				}
				foreach (Result result in rv.results)
				{
					GoogleAction action = request.GetAction(result.action_id);
					// An error with code 3 on a delete-list action is skipped; any other error
					// result throws, even after the handlers have run.
					if (result.result_type.ToLower() == "error")
					{
						// Known google bug: they don't respect the server_assigned_id for
						// other actions, so we let it slide. However it means that deleting
						// the same list twice might still return an error the second time
						// so that we keep calling it. Perhaps this is intelligence in itself
						// and we should keep it as is.
						if(result.error_code == 3 && action != null && action.IsDeleteListAction)
							continue;
						throw new GoogleException(result);
					}
				}
			}
			return rv;
		}
		
		/// <summary>
		/// Sends the queue in slices of MaxActionsPerTransaction. With 32 queued actions, it posts
		/// 15, 15 and 2, and the trace shows 15/32, 30/32 and 32/32.
		/// </summary>
		public void CommitTransaction()
		{
			if (_transaction == null || _transaction.action_list.Count == 0)
				return;
			int actionsTotal = _transaction.action_list.Count;
			int actionCount = 0;
			while(actionCount < actionsTotal)
			{
				GoogleRequest request = _requestBuilder.CreateRequest();
				for (int i = 0;i < MaxActionsPerTransaction;i++, actionCount++)
				{
					if(actionCount >= actionsTotal)
						break;
					request.AddAction(_transaction.action_list[actionCount]);
				}
				if (ProgressIndicator != null)
					ProgressIndicator.NextMinorStep();
				Trace.WriteLine(" -> Committing transaction (" + actionCount + "/" + actionsTotal + ")");
				// A failing chunk throws here and later chunks are not sent. The chunks already posted
				// leave the queue first, so a later commit starts with the failed chunk.
				try
				{
					PerformRequest(request);
				}
				catch
				{
					// actionCount has already moved past the failing chunk, so subtracting its
					// size leaves the number already sent. If the second of three chunks of 32
					// fails, it removes 30 - 15 = 15 actions.
					_transaction.action_list.RemoveRange(0, actionCount - request.action_list.Count);
					throw;
				}
			}
			
			// Runs only when every chunk succeeded, and replaces the sent queue with an empty one.
			_transaction = _requestBuilder.CreateRequest();
		}
		#endregion

		#region main tasks api methods
		private string GetGoogleGetUrl()
		{
			string url = string.Format(GoogleTasksUrl, Protocol, MailGoogleComHost);
			if (_isGoogleApps)
				url = string.Format(AppsTasksUrl, Protocol, MailGoogleComHost, _googleAppsDomain);
			return url;
		}
		
		private string GetGooglePostUrl()
		{
			string url = string.Format(GoogleTasksPostUrl, Protocol, MailGoogleComHost);
			if (_isGoogleApps)
				url = string.Format(AppsTasksPostUrl, Protocol, MailGoogleComHost, _googleAppsDomain);
			return url;
		}
		
		/// <summary>
		/// Takes the JSON between the first StartDelim and the first EndDelim, as in "function
		/// _init(){_setup({...})}&lt;/script&gt;" giving "{...}". If the page does not match, the
		/// HTML is kept in ErrorPackage with the code -2 before the DataException is thrown.
		/// </summary>
		public GoogleTasksIndex GetIndexPage()
		{
			string url = GetGoogleGetUrl();
			string html = HttpGet(url);
			string StartDelim = "function _init(){_setup(";
			string EndDelim = ")}</script>";

			int startIndex = html.IndexOf(StartDelim);
			int endIndex = html.IndexOf(EndDelim);

			if (startIndex == -1 || endIndex == -1 || endIndex < startIndex)
			{
				var errorLog = new HttpLog(url, -2);				
				errorLog.SetHtml(html);
				_errorPackage = new LoginErrorPackage();
				_errorPackage.AddHttpLog(errorLog);				
				throw new DataException("Fetchin index page failed. Try reauthenticating from the settings menu by clicking authenticate and entering your password again.");
			}

			startIndex += StartDelim.Length;
			var json = html.Substring(startIndex, endIndex - startIndex);
			var index = _jsonApi.Deserialize<GoogleTasksIndex>(json);
			LatestSyncPoint = index.t.latest_sync_point;
			return index;
		}
		
		public TasksRoot GetAllLists()
		{
			return GetAllLists(false);
		}

		/// <summary>
		/// The index supplies the list ids; each list is then fetched on its own, and
		/// PostProcessLoad runs once at the end.
		/// </summary>
		public TasksRoot GetAllLists(bool forceGetAll)
		{
			Trace.WriteLine("Getting all lists...");
			GoogleTasksIndex index = GetIndexPage();
			if (ProgressIndicator != null)
				ProgressIndicator.NextMajorStep();
			GetAllLists(index.t, forceGetAll);
			index.t.PostProcessLoad();
			Trace.WriteLine("Get all lists done.");
			return index.t;
		}
		

		/// <summary>
		/// Transactional is turned off while this runs and restored in finally, even when a fetch
		/// throws.
		/// </summary>
		private void GetAllLists(TasksRoot root, bool forceGetAll)
		{
			// store old val for transactional
			bool prevTransactional = this.Transactional;
			this.Transactional = false;
			try
			{
				// download all lists first
				List<TaskList> lists = new List<TaskList>();
				List<TaskList> tempLists = new List<TaskList>();
				foreach (TaskList taskList in root.lists)
				{
					Trace.WriteLine("  Getting list [" + taskList.id + "]");
					TaskList list = GetList(taskList.GoogleId);
					lists.Add(list);
				
					// don't sync everything, just this one list for debugging 
					if(!forceGetAll && DisableMultipleLists && SingleListName != list.name && SingleListName != null)
					{
						tempLists.Add(list);
					}
				
					if (ProgressIndicator != null)
						ProgressIndicator.NextMinorStep();
				}
				foreach (TaskList taskList in lists)
				{
					root.Replace(taskList);
				}
				foreach (TaskList taskList in tempLists)
				{
					root.lists.Remove(taskList);
				}
			}
			finally
			{
				this.Transactional = prevTransactional;
			}
		}
		
		/// <summary>
		/// Always sent at once through PerformRequest, whatever Transactional says.
		/// </summary>
		public TaskList GetList(string id)
		{			
			GoogleAction action = _requestBuilder.GetList(id);
			TasksRoot root = PerformRequest(action);
			root.AddTasksToList();
			return root.GetList(id);
		}
		
		/// <summary>
		/// The handler that sets the id is attached first, so resultHandler runs after the task
		/// already holds its new id. When the action is queued, both run only during
		/// CommitTransaction.
		/// </summary>
		public void CreateTask(TaskList parent, Task task, ResultEventHandler resultHandler)
		{
			GoogleAction action = _requestBuilder.CreateTask(parent, task);
			action.ResultReceived += new ResultEventHandler(delegate(Result result) {
                task.SetNewId(result.new_id);
                Trace.WriteLine("  New task id set: [" + result.new_id + "] for " + task);
            });
			if (resultHandler != null)
				action.ResultReceived += resultHandler;
			QueueOrPerform(action);
		}
		
		public void CreateTask(TaskList parent, Task task)
		{
			CreateTask(parent, task, null);
		}
		
		
		/// <summary>
		/// In queued mode errors show up only at CommitTransaction, not at the call that queued the
		/// action.
		/// </summary>
		private void QueueOrPerform(GoogleAction action)
		{
			if (this.Transactional)
			{
				_transaction.AddAction(action);
			}
			else
			{
				PerformRequest(action);
			}
		}
		
		public void UpdateTask(Task task)
		{
			GoogleAction action = _requestBuilder.UpdateTask(task);
			QueueOrPerform(action);
		}
		
		public void DeleteTask(Task task)
		{
			GoogleAction action = _requestBuilder.DeleteTask(task.GoogleId);
			QueueOrPerform(action);
		}
		
		internal void MoveTask(Task gTask, TaskList sourceList, TaskList destList)
		{
			GoogleAction action = _requestBuilder.MoveTask(gTask, sourceList.GoogleId, destList.GoogleId, destList.GoogleId);
			QueueOrPerform(action);
		}
		#endregion

		#region lists
		/// <summary>
		/// An empty or null name is sent as "Default". The handler compares result_type exactly,
		/// unlike the lowercased error check in PerformRequest. If it throws, the remaining results
		/// of that reply are not dispatched.
		/// </summary>
		public void CreateList(TaskList list)
		{
			string name = list.name;
			if (string.IsNullOrEmpty(name))
				name = "Default";
			GoogleAction action = _requestBuilder.CreateList(name);
			action.ResultReceived += new ResultEventHandler(delegate(Result result) {
            	if(result.result_type != "new_entity")
            		throw new GoogleException(result);
				list.SetNewId(result.new_id);
            });
			QueueOrPerform(action);
		}

		/// <summary>
		/// An error with code 3 from this action is ignored by PerformRequest, so deleting a list
		/// that is already gone does not throw.
		/// </summary>
		public void DeleteList(TaskList list)
		{
			GoogleAction action = _requestBuilder.DeleteList(list.GoogleId);
			QueueOrPerform(action);
		}
		
		public void RenameList(TaskList list, string newName)
		{
			GoogleAction action = _requestBuilder.RenameList(list.GoogleId, newName);
			QueueOrPerform(action);
		}
		#endregion lists

		public void UpdateList(TaskList list)
		{
			GoogleAction action = _requestBuilder.UpdateList(list);
			QueueOrPerform(action);
		}
		
		/// <summary>
		/// Places taskToMove right after priorTask, under taskToMove's own ParentElementId.
		/// </summary>
		public void MoveTaskInternally(Task taskToMove, Task priorTask)
		{
			GoogleAction action = _requestBuilder.MoveTaskAfter(taskToMove, priorTask, taskToMove.ParentElementId);
			QueueOrPerform(action);
		}

	}
}
