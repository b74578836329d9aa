// The library's example: signs in to Google (the stand-in, reached through http_proxy), keeps the
// account and its cookies in the settings, reads the lists, adds a task on Google, and syncs with an
// Outlook stand-in holding two items.
//   mono example/bin/Debug/net48/Example.exe EMAIL PASSWORD
using System;
using Business.Entities;
using Business.Logic;
using Stubs;

namespace Example
{
    public class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("Usage: Example EMAIL PASSWORD");
                return 2;
            }

            var login = new GoogleLogin();
            GoogleLogin.LoginResult result = login.Login(args[0], args[1]);
            Console.WriteLine("Login: " + result);
            if (result != GoogleLogin.LoginResult.Ok)
                return 1;

            Config config = Config.Load();
            config.Username = args[0];
            config.Cookies = login.Cookies;
            config.Save();

            var google = new GoogleApi(Context.JsonApi, config.Cookies, config.GoogleAppsDomainOrNull);
            TaskList firstList = google.GetAllLists().lists[0];
            var task = new Task { name = "Call Bob" };
            firstList.Add(task);
            google.CreateTask(firstList, task);

            var outlook = new OutlookStandIn();
            outlook.Add("Write report", "Work");
            outlook.Add("Buy milk");
            new Syncer(google, outlook).Sync(google.GetAllLists(), outlook.GetOutlookTasks());

            Console.WriteLine("Google:");
            Console.Write(google.GetAllLists().RenderAsString());
            Console.WriteLine("Outlook:");
            Console.Write(outlook.GetOutlookTasks().RenderAsString());
            Console.WriteLine("Settings (config.json) kept in " + Context.ConfigPath);
            Console.WriteLine("Sync history kept in " + SyncHistory.GetSyncHistoryFullFileName());
            return 0;
        }
    }
}
