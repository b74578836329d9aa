using System;
using System.IO;
using System.Net;
using Business.Entities;
using Business.Logic;
using Stubs;

namespace Business.Tests
{
    /// <summary>
    /// Each test gets its own Google stand-in, reached as the HTTP proxy, and its own config folder.
    /// </summary>
    public abstract class GoogleStandInFixture : IDisposable
    {
        protected const string Email = "ann@example.com";
        protected const string Password = "s3cret";

        protected readonly GoogleStandIn Google;

        protected GoogleStandInFixture(string domain = null)
        {
            Google = new GoogleStandIn(Email, Password, domain);
            WebRequest.DefaultWebProxy = new WebProxy("127.0.0.1", Google.Port);
            Context.ConfigPath = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(Context.ConfigPath);
            SyncHistory.Wipe();
        }

        protected GoogleApi SignIn()
        {
            var login = new GoogleLogin();
            Xunit.Assert.Equal(GoogleLogin.LoginResult.Ok, login.Login(Email, Password));
            return new GoogleApi(Context.JsonApi, login.Cookies, null);
        }

        public void Dispose()
        {
            Google.Dispose();
            Directory.Delete(Context.ConfigPath, true);
        }
    }
}
