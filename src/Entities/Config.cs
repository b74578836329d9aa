/*
 * Holds the user's settings and persists them as JSON in a file under Context.ConfigPath. Load
 * reads and deserializes that file, Save serializes the current instance over it, and Wipe deletes
 * it. A failed load gives a default instance marked IsNew instead of an exception.
 * GoogleException, declared alongside, wraps a failed Google request in a message carrying either
 * the returned error code or the given error text.
 */
using System;
using System.IO;

namespace Business.Entities
{
    public class Config
    {
        [Newtonsoft.Json.JsonIgnore]
        private const string ConfigFile = "config.json";

        public string Username { get; set; }
        public bool IsGoogleAppsAccount { get; set; }
        public string GoogleAppsDomain { get; set; }
        /// <summary>
        /// A stored domain is reported only while IsGoogleAppsAccount is true; otherwise this
        /// yields null.
        /// </summary>
        public string GoogleAppsDomainOrNull
        {
            get
            {
                if (IsGoogleAppsAccount)
                    return GoogleAppsDomain;
                else
                    return null;
            }
        }
        /// <summary>
        /// Display text for the account, with a placeholder only when Username is null; an empty
        /// name is shown as is.
        /// </summary>
        public string UsernameText
        {
            get
            {
                return Username ?? "(No one)";
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the License Agreement has been agreed to
        /// </summary>
        public bool IsLicenseAccepted { get; set; }

        public bool OutlookWinsSyncConflict
        {
            get { return _outlookWinsSyncConflict; }
            set { _outlookWinsSyncConflict = value; }
        }
        /// <summary>
        /// Initialized to true, so Outlook wins conflicts unless the loaded JSON says otherwise.
        /// </summary>
        private bool _outlookWinsSyncConflict = true;
        public int MaxTasksPerPage { get; set; }
        public bool HideCompletedTassk { get; set; }

        public bool RightHandedCheckBoxes { get; set; }
        public bool AutoSyncOnClose { get; set; }
        public bool AutoSyncOnStart { get; set; }
        public bool AutoSyncInBackground { get; set; }
        public int AutoSyncIntervalMinutes { get; set; }
        public bool HideCompletedTasks { get; set; }

        public FontSizeEnum FontSize { get; set; }

        public int ImageSize { get; set; }

        /// <summary>
        /// Ugly hack to send login cookies around
        /// </summary>
        public CookieCollection Cookies;

        [Newtonsoft.Json.JsonIgnore]
        public bool IsNew;

        /// <summary>
        /// Defaults for a new config; properties not set here keep their type defaults, so
        /// AutoSyncIntervalMinutes starts at 0 and AutoSyncInBackground at false.
        /// </summary>
        public Config()
        {
            AutoSyncOnClose = false;
            AutoSyncOnStart = true;
            MaxTasksPerPage = 30;
            FontSize = FontSizeEnum.Large;
        }

        /// <summary>
        /// Any failure, whether the file is missing, unreadable or not valid JSON, is caught and
        /// becomes a default Config with IsNew set, so callers can tell a first run from a loaded
        /// one.
        /// </summary>
        public static Config Load()
        {
            var configFile = Context.ConfigPath + "/" + ConfigFile;

            try
            {
                using (var strm = System.IO.File.OpenRead(configFile))
                {
                    var sr = new System.IO.StreamReader(strm);
                    var json = sr.ReadToEnd();
                    var config = Context.JsonApi.Deserialize<Config>(json);
                    sr.Close();

                    return config;
                }
            }
            catch (Exception)
            {
                return new Config() { IsNew = true };
            }
        }

        public static void Wipe()
        {
            var configFile = Context.ConfigPath +  "/" + ConfigFile;

            if (File.Exists(configFile))
                File.Delete(configFile);
        }

        /// <summary>
        /// File.Create truncates an existing file, so the old contents are fully replaced; closing
        /// the writer flushes its buffer before the stream is disposed, otherwise the JSON may not
        /// reach the file.
        /// </summary>
        public void Save()
        {
            using (var strm = System.IO.File.Create(Context.ConfigPath + "/" + ConfigFile))
            {
                var sw = new System.IO.StreamWriter(strm);
                var json = Context.JsonApi.Serialize(this);
                sw.Write(json);
                sw.Close();
            }
        }
    }

    public class GoogleException : Exception
    {
        public GoogleException(Actions.Result result)
            : base("Google returned an error code upon request: " + result.error_code)
        {
        }

        public GoogleException(string error) : base("Google request error: " + error)
        {
        }
    }
}
