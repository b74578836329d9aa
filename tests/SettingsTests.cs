/*
 * Tests persistence in the per-test config folder. Config and SyncHistory are each saved, loaded
 * again and wiped. Error packages go through ObjectStreamer and come back intact. The sync
 * interval choices are checked too. Config.Load and SyncHistory.GetInstance read from
 * Context.ConfigPath, so the tests steer them by changing that path or by writing files into it.
 */
using System.Collections.Generic;
using System.IO;
using Business.Entities;
using Business.Logic;
using Stubs;
using Xunit;

namespace Business.Tests
{
    public class SettingsTests : ConfigFolderFixture
    {
        /// <summary>
        /// Used to check that Wipe removed the file and to plant unreadable content in it.
        /// </summary>
        static string ConfigFile
        {
            get { return Path.Combine(Context.ConfigPath, "config.json"); }
        }

        [Fact]
        public void ConfigKeepsItsValuesAndCookies()
        {
            // With no file present, Load returns a new Config that has IsNew set and carries the
            // defaults checked below.
            Config fresh = Config.Load();
            Assert.True(fresh.IsNew);
            Assert.True(fresh.AutoSyncOnStart);
            Assert.True(fresh.OutlookWinsSyncConflict);
            Assert.Equal(30, fresh.MaxTasksPerPage);
            Assert.Equal(FontSizeEnum.Large, fresh.FontSize);

            fresh.Username = "ann@example.com";
            fresh.OutlookWinsSyncConflict = false;
            fresh.AutoSyncIntervalMinutes = 15;
            // The cookie is given a domain and path so the reload can be checked through
            // ToStringFor URL matching.
            fresh.Cookies = new CookieCollection { new Cookie("GTL", "t0k", "mail.google.com", "/tasks") };
            fresh.Save();

            Config saved = Config.Load();
            Assert.False(saved.IsNew);
            Assert.Equal("ann@example.com", saved.Username);
            Assert.False(saved.OutlookWinsSyncConflict);
            Assert.Equal(15, saved.AutoSyncIntervalMinutes);
            // The cookie comes back with its domain and path, since it still matches the tasks
            // URL.
            Assert.Equal("GTL=t0k", saved.Cookies.ToStringFor("https://mail.google.com/tasks/ig"));

            Config.Wipe();
            Assert.False(File.Exists(ConfigFile));
            // Unparseable JSON makes Load fall back to a new Config rather than throw.
            File.WriteAllText(ConfigFile, "{ not json");
            Assert.True(Config.Load().IsNew);
        }

        [Fact]
        public void SyncHistoryIsSavedReadAgainAndWiped()
        {
            string folder = Context.ConfigPath;
            SyncHistory history = SyncHistory.GetInstance();
            history.GoogleIds.Add("g1");
            history.OutlookIds.Add("o1");
            history.Save();
            // GetInstance hands back the cached instance until Wipe clears it.
            Assert.Same(history, SyncHistory.GetInstance());

            // dropping the loaded instance without deleting the file, which is then read again
            Context.ConfigPath = Path.Combine(folder, "empty");
            Directory.CreateDirectory(Context.ConfigPath);
            SyncHistory.Wipe();
            // Once the original folder is restored, the next GetInstance has to load the file
            // saved there.
            Context.ConfigPath = folder;
            SyncHistory read = SyncHistory.GetInstance();
            Assert.NotSame(history, read);
            Assert.Equal(new[] { "g1" }, read.GoogleIds);
            Assert.Equal(new[] { "o1" }, read.OutlookIds);

            SyncHistory.Wipe();
            // Wipe deletes the file and drops the cache, so the next instance starts empty.
            Assert.False(File.Exists(SyncHistory.GetSyncHistoryFullFileName()));
            Assert.Empty(SyncHistory.GetInstance().GoogleIds);
        }

        [Fact]
        public void ErrorReportsTravelAsEncryptedStrings()
        {
            var outlook = new OutlookStandIn();
            outlook.Add("Plan", "Work");
            // The third argument makes Draft a subtask of Plan.
            outlook.Add("Draft", "Work", outlook.Items[0]);
            var google = Context.JsonApi.Deserialize<TasksRoot>(@"{""lists"":[{""id"":""L"",""name"":""Home"",""child_entity"":[{""id"":""A"",""name"":""Paint"",""list_id"":[""L""]}]}]}");
            // PostProcess links the parsed tasks to their list, so GetList and child_entity work
            // on the copy that comes back.
            google.PostProcess();
            var package = new SyncErrorPackage { GoogleTasks = google, OutlookTasks = outlook.GetOutlookTasks(), ExceptionMessage = "failed" };

            // The string does not contain task names in plain text, as the next assertion shows.
            string report = ObjectStreamer.ObjectToString(package);

            Assert.DoesNotContain("Paint", report);
            var back = ObjectStreamer.StringToObject<SyncErrorPackage>(report);
            Assert.Equal("failed", back.ExceptionMessage);
            Assert.Equal(package.Version, back.Version);
            Assert.Equal("Paint", back.GoogleTasks.GetList("L").child_entity[0].name);
            List<Task> outlookTasks = back.OutlookTasks.GetListByName("Work").child_entity;
            Assert.Equal(new[] { "Plan", "Draft" }, outlookTasks.ConvertAll(t => t.name));
            // The parent link survives the round trip: Plan's child_id still names Draft's id.
            Assert.Equal(new[] { outlookTasks[1].id }, outlookTasks[0].child_id);

            var login = new LoginErrorPackage();
            login.AddCheckPoint(200);
            // AddNewHttpLog returns the new log entry, which lets SetHtml be chained to it.
            login.AddNewHttpLog("https://www.google.com/accounts/ServiceLogin", new CookieCollection { new Cookie("GALX", "x") }, 200).SetHtml("<p>form</p>");
            var loginBack = ObjectStreamer.StringToObject<LoginErrorPackage>(ObjectStreamer.ObjectToString(login));
            Assert.Equal(new[] { 200 }, loginBack.CheckPointHistory);
            Assert.Equal("<p>form</p>", loginBack.HttpLogs[0].HtmlData.Value);
            Assert.Equal("GALX", loginBack.HttpLogs[0].CookiesIn[0].Name);
        }

        [Fact]
        public void TheSyncIntervalChoicesRunFromFiveMinutesToTwelveHours()
        {
            Dictionary<int, string> choices = SyncIntervalList.GetSyncIntervalList();

            // Keys are minutes and come in ascending order, from 5 up to 720, which is 12 hours.
            Assert.Equal(new[] { 5, 15, 30, 60, 120, 180, 360, 720 }, choices.Keys);
            Assert.Equal("1 hour", choices[60]);
        }
    }
}
