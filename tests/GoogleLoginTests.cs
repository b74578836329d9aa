/*
 * Tests GoogleLogin and CookieCollection. The login tests run against the GoogleStandIn, which the
 * fixture reaches as the HTTP proxy, once for a plain account and once for an Apps domain. They
 * check the result code, the cookies left in Login's shared Cookies list and what the ErrorPackage
 * recorded along the way, including its XML form. The CookieCollection test feeds Set-Cookie
 * headers through a minimal WebResponse, then checks which cookies are kept and which URLs each
 * one is sent to.
 */
using System;
using Business.Entities;
using Business.Logic;
using Xunit;

namespace Business.Tests
{
    /// <summary>
    /// The base constructor runs before each test, so every test gets a new config folder and a new
    /// GoogleStandIn that accepts Email and Password.
    /// </summary>
    public class GoogleLoginTests : GoogleStandInFixture
    {
        [Fact]
        public void SignsInToAGoogleAccount()
        {
            var login = new GoogleLogin();

            // A good sign-in is reported through the LoginResult value, and the assertions below
            // read the state left on the same login object.
            Assert.Equal(GoogleLogin.LoginResult.Ok, login.Login(Email, Password));

            Assert.Contains(login.Cookies, c => c.Name == "GTL");
            Assert.DoesNotContain(login.Cookies, c => c.Name == "GALX");
            // The ErrorPackage is filled on success as well, with the checkpoints passed and a log
            // entry for each HTTP request made.
            Assert.Equal(999, login.ErrorPackage.LastCheckPoint);
            Assert.Contains(291, login.ErrorPackage.CheckPointHistory);
            Assert.Contains(login.ErrorPackage.HttpLogs, l => l.Url.Contains("/accounts/CheckCookie"));
            // SerializeToString gives XML that holds the checkpoint history and the logged cookie
            // names, such as SetSID.
            string xml = login.ErrorPackage.SerializeToString();
            Assert.Contains("<CheckPointHistory>", xml);
            Assert.Contains("SetSID", xml);

            // The GTL value is kept so the next assertion can show that LoginPhase4 replaced it in
            // the same Cookies list.
            string gtl = login.Cookies.Find(c => c.Name == "GTL").Value;
            // LoginPhase4 can be called again after Login with a target URL, and it updates both
            // Cookies and LastCheckPoint.
            login.LoginPhase4("https://mail.google.com/tasks/ig?pli=1");
            Assert.NotEqual(gtl, login.Cookies.Find(c => c.Name == "GTL").Value);
            Assert.Equal(706, login.ErrorPackage.LastCheckPoint);
        }

        [Fact]
        public void AWrongPasswordIsTold()
        {
            var login = new GoogleLogin();

            // A rejected password gives WrongUsernameOrPass rather than an exception, and no GTL
            // cookie is set.
            Assert.Equal(GoogleLogin.LoginResult.WrongUsernameOrPass, login.Login(Email, "wrong"));

            Assert.DoesNotContain(login.Cookies, c => c.Name == "GTL");
            // The error package keeps the reply page, so its XML carries the form's error marker.
            Assert.Contains("errormsg_0_Passwd", login.ErrorPackage.SerializeToString());
            // An empty password is refused with an ArgumentException, unlike a wrong one, which
            // gets a result code.
            Assert.Throws<ArgumentException>(() => new GoogleLogin().Login(Email, ""));
        }
    }

    public class AppsLoginTests : GoogleStandInFixture
    {
        /// <summary>
        /// Passing a domain makes the GoogleStandIn serve an Apps account for example.com.
        /// </summary>
        public AppsLoginTests()
            : base("example.com")
        {
        }

        [Fact]
        public void SignsInToAnAppsAccountAndReadsItsTasks()
        {
            var login = new GoogleLogin(true) { GoogleAppsDomain = "example.com" };

            Assert.Equal(GoogleLogin.LoginResult.Ok, login.Login(Email, Password));

            // For an Apps account the login is expected to hold GTLHS instead of GTL.
            Assert.Contains(login.Cookies, c => c.Name == "GTLHS");
            Assert.True(login.WillBeUsingAppsUrl());
            // GoogleApi reuses the login's cookies and the Apps domain, so this request runs in
            // the signed-in session.
            TasksRoot root = new GoogleApi(Context.JsonApi, login.Cookies, "example.com").GetAllLists();
            // A fresh account is expected to have exactly one list, and that list's name is empty.
            Assert.Equal("", Assert.Single(root.lists).name);
        }
    }
}

namespace Business.Tests
{
    public class CookieCollectionTests
    {
        /// <summary>
        /// Overrides only Headers and ResponseUri, which is enough for SetCookiesFiltered in this
        /// test.
        /// </summary>
        class Reply : System.Net.WebResponse
        {
            readonly System.Net.WebHeaderCollection _headers = new System.Net.WebHeaderCollection();

            public Reply(params string[] setCookies)
            {
                foreach (string setCookie in setCookies)
                    _headers.Add("Set-Cookie", setCookie);
            }

            public override System.Net.WebHeaderCollection Headers { get { return _headers; } }
            /// <summary>
            /// A cookie without a Domain takes this URI's host, so GTL ends up with
            /// mail.google.com.
            /// </summary>
            public override Uri ResponseUri { get { return new Uri("https://mail.google.com/tasks/ig"); } }
        }

        [Fact]
        public void SetCookieDecidesWhatIsKeptAndWhereItIsSent()
        {
            var cookies = new CookieCollection();

            // CAL is dropped by the filter. The returned collection holds only the cookies that
            // were added. SID's value keeps everything after the first '=', which gives "a=1".
            CookieCollection added = cookies.SetCookiesFiltered(new Reply("SID=a=1; Domain=.google.com; Path=/", "GTL=2;Path=/tasks", "CAL=3;Path=/"));

            Assert.Equal(new[] { "SID", "GTL" }, cookies.ConvertAll(c => c.Name));
            Assert.Equal(new[] { "SID", "GTL" }, added.ConvertAll(c => c.Name));
            Assert.Equal("a=1", cookies[0].Value);
            Assert.Equal(".google.com", cookies[0].Domain);
            Assert.Equal("mail.google.com", cookies[1].Domain);
            Assert.Equal("/tasks", cookies[1].Path);

            // ToStringFor joins name=value pairs with ';' and no space, in stored order, for the
            // cookies whose domain and path match the URL: SID matches .google.com with path /,
            // and GTL matches mail.google.com with path /tasks.
            Assert.Equal("SID=a=1;GTL=2", cookies.ToStringFor("https://mail.google.com/tasks/ig"));
            // GTL's domain is the host mail.google.com, so the www host does not get it.
            Assert.DoesNotContain("GTL", cookies.ToStringFor("https://www.google.com/tasks/ig"));
            // /mail/ is not under GTL's path /tasks.
            Assert.DoesNotContain("GTL", cookies.ToStringFor("https://mail.google.com/mail/"));
            // No cookie matches, so the result is an empty string rather than null.
            Assert.Equal("", cookies.ToStringFor("https://www.example.com/"));

            // A cookie whose value is EXPIRED removes the stored SID instead of replacing it, so
            // only GTL is left.
            cookies.AddCookiesFromString("SID=EXPIRED;Domain=.google.com;Path=/", "www.google.com", false);
            Assert.Equal(new[] { "GTL" }, cookies.ConvertAll(c => c.Name));
        }
    }
}
