using System;
using System.IO;
using System.Net;
using Business.Entities;
using Business.Logic;
using Stubs;

namespace Business.Tests
{
    /// <summary>
    /// Each test gets its own config folder, with no sync history loaded.
    /// </summary>
    public abstract class ConfigFolderFixture : IDisposable
    {
        protected ConfigFolderFixture()
        {
            // A random name under the temp path gives each test its own folder.
            Context.ConfigPath = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(Context.ConfigPath);
            // A loaded SyncHistory instance outlives the test that loaded it, so without this wipe
            // a test could see another test's history.
            SyncHistory.Wipe();
        }

        public virtual void Dispose()
        {
            // Deletes recursively, so any config or history files the test wrote go too.
            Directory.Delete(Context.ConfigPath, true);
        }
    }

    /// <summary>
    /// Each test also gets its own Google stand-in, reached as the HTTP proxy.
    /// </summary>
    public abstract class GoogleStandInFixture : ConfigFolderFixture
    {
        protected const string Email = "ann@example.com";
        protected const string Password = "s3cret";

        protected readonly GoogleStandIn Google;

        protected GoogleStandInFixture(string domain = null)
        {
            // A null domain gives a plain account; a domain gives an Apps account.
            Google = new GoogleStandIn(Email, Password, domain);
            WebRequest.DefaultWebProxy = new WebProxy("127.0.0.1", Google.Port);
        }

        /// <summary>
        /// Fails the test unless the login succeeds, then wraps the login's cookies in a GoogleApi
        /// with no Apps domain.
        /// </summary>
        protected GoogleApi SignIn()
        {
            var login = new GoogleLogin();
            Xunit.Assert.Equal(GoogleLogin.LoginResult.Ok, login.Login(Email, Password));
            return new GoogleApi(Context.JsonApi, login.Cookies, null);
        }

        public override void Dispose()
        {
            Google.Dispose();
            base.Dispose();
        }
    }
}
