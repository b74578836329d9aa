/*
 * Signs a user into Google or a Google Apps domain by replaying the browser login over HTTP and
 * collecting the session cookies in one CookieCollection. Login drives the sequence: LoadForm
 * fetches the login page and fills KeyVal from its input fields, and GetPostData adds Email and
 * Passwd and builds the form body. The POST's redirect is then followed through LoginPhase2 and
 * repeated LoginPhase3 hops until a GTL or GTLHS cookie appears. Every hop merges its Set-Cookie
 * headers into the shared cookie list and records its request, cookies and HTML in the current
 * _httpLog entry of the error package, while CHECK appends numbered checkpoints showing how far
 * the process got. _httpLog must be set before any phase method runs; Login and LoginPhase4 set it
 * themselves.
 */
using System;
using System.Net;
using System.Xml;
using System.Text;
using System.Collections.Generic;
using System.Diagnostics;
using Business.Entities;
using System.IO;
using Cookie = Business.Entities.Cookie;
using CookieCollection = Business.Entities.CookieCollection;

namespace Business.Logic
{
    #pragma warning disable 168

    public class GoogleLogin
    {
        private const string GoogleLoginFormUrl = "https://www.google.com/accounts/ServiceLogin?service=goanna_mobile&passive=true&nui=1&continue=https%3A%2F%2Fmail.google.com%2Ftasks%2Fig%3Fpli%3D1&followup=https%3A%2F%2Fmail.google.com%2Ftasks%2Fig%3Fpli%3D1";
        private const string GoogleLoginPostUrl = "https://www.google.com/accounts/ServiceLoginAuth?service=goanna_mobile";

        /// <summary>
        /// The Apps variants insert GoogleAppsDomain at each {0} through string.Format.
        /// </summary>
        private const string AppsLoginFormUrl = "https://www.google.com/a/{0}/ServiceLogin?service=goanna_mobile&passive=true&nui=1&continue=https%3A%2F%2Fmail.google.com%3A443%2Ftasks%2Fa%2F{0}%2Fig";
        private const string AppsLoginPostUrl = "https://www.google.com/a/{0}/LoginAction2?service=goanna_mobile";

        // Email and Password used for login, may be null if not set for credentials manually
        public string Email;
        public string Passwd;

        /// <summary>
        /// Form fields read by ParseLoginForm. It stays null until LoadForm runs, and GetPostData
        /// checks for that.
        /// </summary>
        public Dictionary<string, string> KeyVal;
        private CookieCollection _cookies;
        /// <summary>
        /// Copied onto the login-form request only; the POST and the GET hops use requests built by
        /// GoogleApi.
        /// </summary>
        public bool AllowWriteStreamBuffering = false;

        public bool IsGoogleAppsAccount;
        public string GoogleAppsDomain;

        /// <summary>
        /// Either cookie counts as proof of login in HaveAuthCookie; WillBeUsingAppsUrl looks only
        /// for the Apps one.
        /// </summary>
        const string GoogleAuthCookie = "GTL";
        const string AppsAuthCookie = "GTLHS";

        private LoginErrorPackage _errorPackage;
        private HttpLog _httpLog;

        public enum LoginResult
        {
            Ok, WrongUsernameOrPass, TuringTest, Unknown
        }

        public LoginErrorPackage ErrorPackage { get { return _errorPackage; } }
        public CookieCollection Cookies { get { return _cookies; } }

        /// <summary>
        /// Runs once, before the first instance, and changes settings for every HttpWebRequest in
        /// the process, not just this class's. Turning off Expect100Continue makes POSTs send their
        /// body at once instead of sending an Expect: 100-continue header and waiting for the
        /// interim reply.
        /// </summary>
        static GoogleLogin()
        {
            ServicePointManager.CertificatePolicy = new TrustAllCertificatePolicy();
            ServicePointManager.Expect100Continue = false;  // Optimization for POST requests
        }

        public GoogleLogin()
        {
            _cookies = new CookieCollection();
            _errorPackage = new LoginErrorPackage();           
        }

        public GoogleLogin(bool isGoogleApps)
            : this()
        {
            IsGoogleAppsAccount = isGoogleApps;
        }

        /// <summary>
        /// Throws ArgumentException unless LoadForm has filled KeyVal and both credentials are
        /// non-empty. Any Email or Passwd value from the form is removed first because
        /// Dictionary.Add throws on a duplicate key. Pairs come out in dictionary order as
        /// key=value joined by '&amp;', with only the values passed through StringUtil.UrlEncode;
        /// fields a=1 and Email=x give a=1&amp;Email=x before encoding. KeyVal is left holding the
        /// credentials.
        /// </summary>
        public string GetPostData()
        {
            if (this.KeyVal == null)
                throw new ArgumentException("LoadForm must be run first");

            if (String.IsNullOrEmpty(this.Passwd) || String.IsNullOrEmpty(this.Email))
                throw new ArgumentException("Username and password not set");

            KeyVal.Remove("Email");
            KeyVal.Remove("Passwd");

            KeyVal.Add("Email", Email);
            KeyVal.Add("Passwd", Passwd);

            String s = "";
            int i = 0;
            foreach (KeyValuePair<String, String> kvp in this.KeyVal)
            {
                s += kvp.Key + "=" + StringUtil.UrlEncode(kvp.Value);
                if (++i < KeyVal.Count)
                    s += "&";
            }
            return s;
        }

        public LoginResult Login(string username, string password)
        {
            this.Email = username;
            this.Passwd = password;
            return Login();
        }

        /// <summary>
        /// Returns the enum for failures the login page reports, but throws for failures later in
        /// the redirect chain: a missing redirect where one is needed, the account recovery prompt,
        /// or no auth cookie at the end. Cookies gathered by earlier calls are kept and sent with
        /// the POST.
        /// </summary>
        public LoginResult Login()
        {
            // Clears the checkpoints and logs of any earlier attempt, so the error package
            // describes only this one.
            this._errorPackage.Reset();
            
            CHECK(200);
            // First we connect to the login form URL to parse
            // Purely to read the hidden form elements
            LoadForm();
            
            CHECK(201);
            Trace.WriteLine("Logging in...");
            // Then, after extracting the form elements we post
            String postData = GetPostData();

            CHECK(202);
            string url = GoogleLoginPostUrl;
            if (IsGoogleAppsAccount)
                url = string.Format(AppsLoginPostUrl, GoogleAppsDomain);

            WebHeaderCollection headers = new WebHeaderCollection();

            // The header carries only cookies that apply to the POST URL and is omitted when the
            // list is empty.
            if (_cookies.Count > 0)
                headers.Add("Cookie", _cookies.ToStringFor(url)); 

            CHECK(203);
            // Each request gets its own log entry tagged with the last checkpoint reached, so a
            // failed attempt shows which step each exchange belongs to.
            this._httpLog = _errorPackage.AddNewHttpLog(url, this._cookies, this._errorPackage.LastCheckPoint);
            HttpWebRequest request = GoogleApi.GetPostRequest(url, postData, headers);
            CHECK(204);
            LoginResult result = LoginResult.Unknown;
            String redirectUrl = "";
            // A 302 reply means the credentials were accepted. Any other reply is read as HTML by
            // ParseLoginResult to tell a bad password from a captcha.
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse()) {
                CHECK(205);
                result = ParseLoginResult(response);
                CHECK(206);
                if (result == LoginResult.Ok) {
                    // The location header of the accepted POST is where the redirect chain starts.
                    redirectUrl = response.Headers["location"];

                    CHECK(207);
                    CookieCollection newCookies = this._cookies.SetCookiesFiltered(response);

                    this._httpLog.SetHeadersOut(response);
                    this._httpLog.CookiesOut = newCookies;

                    // Opens the log entry that the following phase method will fill.
                    this._httpLog = _errorPackage.AddNewHttpLog(redirectUrl, this._errorPackage.LastCheckPoint);
                    CHECK(208);
                }
            }

            if (result == LoginResult.Ok)
            {
                CHECK(209);
                bool locationRedirectSet = false;
                string nextUrl;
                // A TokenAuth redirect is first followed once with cookies, and the URL it
                // redirects to replaces it as the start of phase 2.
                if (redirectUrl.Contains("TokenAuth"))
                    redirectUrl = this.LoginPhase3(redirectUrl, true);

                // LoginPhase2 returns either a location header (locationRedirectSet true) or a URL
                // scraped from the page HTML. Only the scraped case needs the further hops below.
                nextUrl = this.LoginPhase2(redirectUrl, out locationRedirectSet);
                this._httpLog = _errorPackage.AddNewHttpLog(nextUrl, this._errorPackage.LastCheckPoint);

                if (!locationRedirectSet)
                {
                    CHECK(210);

                    // The scraped URL is fetched without cookies. If its redirect leads to SetSID,
                    // that hop is also made without cookies. A final hop is then made with
                    // cookies, and its target is rewritten by ProxyTranslate.
                    nextUrl = this.LoginPhase3(nextUrl, false);
                    this._httpLog = _errorPackage.AddNewHttpLog(nextUrl, this._errorPackage.LastCheckPoint);
                    if (nextUrl != null && nextUrl.Contains("SetSID"))
                    {
                        CHECK(291);
                        nextUrl = this.LoginPhase3(nextUrl, false);
                        this._httpLog = _errorPackage.AddNewHttpLog(nextUrl, this._errorPackage.LastCheckPoint);
                    }

                    CHECK(211);
                    nextUrl = this.LoginPhase3(nextUrl, true);
                    nextUrl = this.ProxyTranslate(nextUrl);
                    this._httpLog = _errorPackage.AddNewHttpLog(nextUrl, this._errorPackage.LastCheckPoint);
                }

                CHECK(212);
                if (nextUrl != null && nextUrl.Contains("AccountRecoveryOptionsPrompt"))
                {
                    CHECK(292);
                    throw new AccountsRecoveryPromptException();
                }

                // For reasons i don't understand this needs an extra redirect
                if (this.IsGoogleAppsAccount)
                {
                    CHECK(293);
                    nextUrl = this.LoginPhase3(nextUrl, true);
                    CHECK(294);
                    // A second hop is made only when the first left no auth cookie.
                    if (!this.HaveAuthCookie())
                    {
                        nextUrl = this.LoginPhase3(nextUrl, true);
                    }
                }

                CHECK(220);
                // Makes up to five more cookie-bearing hops, stopping as soon as an auth cookie is
                // held, and records checkpoints 240 to 244. A hop that ends in a non-302 reply
                // returns null, and the next LoginPhase3 call then throws.
                int point = 240;
                for (int z = 0; z < 5 && !this.HaveAuthCookie(); z++)
                {
                    CHECK(point++);
                    nextUrl = this.LoginPhase3(nextUrl, true);
                    this._httpLog = _errorPackage.AddNewHttpLog(nextUrl, this._errorPackage.LastCheckPoint);
                }

                // Prunes the list down to the session and auth cookies before the final check, so
                // only those remain for later requests.
                RemoveTempCookies();

                // Makes one last hop with the pruned list when no auth cookie has arrived yet.
                if (!this.HaveAuthCookie())
                {
                    CHECK(221);
                    nextUrl = this.LoginPhase3(nextUrl, true);
                    this._httpLog = _errorPackage.AddNewHttpLog(nextUrl, this._errorPackage.LastCheckPoint);
                }

                CHECK(213);
                if (!this.HaveAuthCookie())
                    throw new Exception("Did not receive Google authentication token after login procedure.");

                this.EnsureCorrectApiUrl();
            }

            Trace.WriteLine("Logging result: " + result);

            CHECK(999);
            // Drops the reference to the last log entry; the entries themselves stay in the error
            // package.
            this._httpLog = null;

            return result;
        }

        private void EnsureCorrectApiUrl()
        {
        }

        /// <summary>
        /// True when either GTLHS or GTL is held.
        /// </summary>
        private bool HaveAuthCookie()
        {
            foreach (Cookie c in this._cookies)
            {
                if (c.Name == GoogleLogin.AppsAuthCookie)
                    return true;
                if (c.Name == GoogleLogin.GoogleAuthCookie)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Only the Apps auth cookie counts here, so an account holding just GTL returns false.
        /// </summary>
        public bool WillBeUsingAppsUrl()
        {
            foreach (Cookie c in this._cookies)
            {
                if (c.Name == GoogleLogin.AppsAuthCookie)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Returns url unchanged when GoogleApi uses its default mail host. Otherwise it swaps the
        /// default host for the configured one and, when GoogleApi.DoHttp is set, also switches
        /// https: to http:.
        /// </summary>
        private string ProxyTranslate(string url)
        {
            if (GoogleApi.MailGoogleComHost.Equals(GoogleApi.MailGoogleComHostDefault))
                return url;

            string newUrl = url.Replace(GoogleApi.MailGoogleComHostDefault, GoogleApi.MailGoogleComHost);
            if (GoogleApi.DoHttp)
            {
                newUrl = newUrl.Replace("https:", "http:");
            }
            return newUrl;
        }

        /// <summary>
        /// Appends a checkpoint to the error package; its LastCheckPoint then tags the next log
        /// entry.
        /// </summary>
        private void CHECK(int point)
        {
            this._errorPackage.AddCheckPoint(point);
        }

        /// <summary>
        /// Sends every applicable cookie, merges the reply's cookies into the list, and always
        /// reads and logs the body, even when it will return the location header. Without a
        /// location header the next URL must be found in the HTML, and ParseUrlFromPhase2 throws
        /// when its markers are missing.
        /// </summary>
        private string LoginPhase2(string url, out bool locationRedirectSet)
        {
            CHECK(400);

            locationRedirectSet = false;

            WebHeaderCollection headers = new WebHeaderCollection();
            headers.Set("Cookie", this._cookies.ToStringFor(url));

            // A shallow copy records which cookies were sent, unaffected by cookies later added
            // from the reply.
            this._httpLog.CookiesIn = this._cookies.CloneShallow();

            CHECK(401);
            HttpWebRequest request = GoogleApi.GetGetRequest(url, headers);
            this._httpLog.SetHeadersIn(request);

            CHECK(402);
            using (WebResponse response = request.GetResponse())
            {
                CHECK(403);
                CookieCollection newCookies = this._cookies.SetCookiesFiltered(response);
                this._httpLog.CookiesOut = newCookies;

                this._httpLog.SetHeadersOut(response);

                CHECK(404);
                StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8);
                CHECK(405);
                string responseHtml = reader.ReadToEnd();

                CHECK(406);
                this._httpLog.SetHtml(responseHtml);

                string location = response.Headers["location"];
                if (location != null)
                {
                    // we normally end up here when logging in w google apps domains
                    Trace.WriteLine("Redirect received. Skipping SetSid");
                    CHECK(499);
                    locationRedirectSet = true;
                    return location;
                }

                string foundUrl = ParseUrlFromPhase2(responseHtml);
                CHECK(407);
                return foundUrl;
            }
        }

        /// <summary>
        /// Makes one GET hop and returns the location of a 302 reply, or null for any other status,
        /// including other redirect codes. With withCookies false no Cookie header is sent and the
        /// log entry's CookiesIn is left as it was. A null url throws, which is how the callers'
        /// chains fail when a hop ends without a redirect.
        /// </summary>
        private string LoginPhase3(string url, bool withCookies)
        {
            if (url == null)
                throw new Exception("Did not receive redirect in login process when expected");

            CHECK(600);

            WebHeaderCollection headers = new WebHeaderCollection();

            if (withCookies) {
                headers.Set("Cookie", this._cookies.ToStringFor(url));
                this._httpLog.CookiesIn = this._cookies.CloneShallow();
            }

            CHECK(601);
            HttpWebRequest request = GoogleApi.GetGetRequest(url, headers);
            this._httpLog.SetHeadersIn(request);

            request.KeepAlive = true; // useful for persisting cookies during back and forth redirects

            CHECK(602);
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse()) {
                CHECK(603);          
                // Cookies from the reply are merged before the location is returned, so the next
                // hop already sends them.
                CookieCollection newCookies = this._cookies.SetCookiesFiltered(response);
                this._httpLog.CookiesOut = newCookies.CloneShallow();
                this._httpLog.SetHeadersOut(response);

                CHECK(612);
                StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8);
                string responseHtml = reader.ReadToEnd();
                this._httpLog.SetHtml(responseHtml);

                CHECK(604);
                if (response.StatusCode == HttpStatusCode.Redirect)
                {
                    CHECK(605);
                    string location = response.Headers["location"];
                    CHECK(606);
                    return location;
                }
                else
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Remove temp Auth cookies so that they don't conflict, keeping only
        /// the session and authentication cookies.
        /// </summary>
        private void RemoveTempCookies()
        {
            // Keeps SID, HSID, SSID, NID, GTL and GTLHS. Cookies are collected first and removed
            // afterwards because removing from a List<T> inside its own foreach throws
            // InvalidOperationException.
            List<Cookie> keys = new List<Cookie>();
            foreach (Cookie c in this._cookies)
            {
                if (c.Name == "SID")
                    continue;
                if (c.Name == "HSID")
                    continue;
                if (c.Name == GoogleLogin.AppsAuthCookie)
                    continue;
                if (c.Name == "NID")
                    continue;
                if (c.Name == "SSID")
                    continue;
                if (c.Name == GoogleLogin.GoogleAuthCookie)
                    continue;

                keys.Add(c);
            }

            foreach (Cookie c in keys)
            {
                this._cookies.Remove(c);
            }
        }

        /// <summary>
        /// Public step for callers outside Login that prunes the cookie list to SID, HSID, SSID,
        /// NID and GTLHS; unlike RemoveTempCookies, it also drops GTL. If no GTLHS cookie was held,
        /// it then GETs url with the pruned cookies and requires the reply to set GTL, throwing
        /// GogTasksException otherwise. With GTLHS held, no request is made.
        /// </summary>
        public void LoginPhase4(string url)
        {
            CHECK(700);
            // Cookies that affect google sends back, we send these back without
            // any special headers
            List<Cookie> keys = new List<Cookie>();
            bool googleAppsCookie = false;
            foreach (Cookie c in this._cookies)
            {
                if (c.Name == GoogleLogin.AppsAuthCookie)
                    googleAppsCookie = true;

                if (c.Name == "SID")
                    continue;
                if (c.Name == "HSID")
                    continue;
                if (c.Name == GoogleLogin.AppsAuthCookie)
                    continue;
                if (c.Name == "NID")
                    continue;
                if (c.Name == "SSID")
                    continue;

                keys.Add(c);
            }

            CHECK(701);
            // Strip these keys out
            foreach (Cookie c in keys)
            {
                this._cookies.Remove(c);
            }

            CHECK(702);
            if (!googleAppsCookie)
            {
                WebHeaderCollection headers = new WebHeaderCollection();
                headers.Set("Cookie", this._cookies.ToStringFor(url));

                // Opens its own log entry, so this method doesn't depend on Login having left one.
                this._httpLog = _errorPackage.AddNewHttpLog(url, this._errorPackage.LastCheckPoint);
                this._httpLog.CookiesIn = this._cookies.CloneShallow();

                CHECK(703);
                HttpWebRequest request = GoogleApi.GetGetRequest(url, headers);
                CHECK(704);

                this._httpLog.SetHeadersIn(request);

                using (WebResponse response = request.GetResponse()) {
                    CHECK(799);
                    StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8);
                    string responseHtml = reader.ReadToEnd();
                    this._httpLog.SetHtml(responseHtml);

                    this._httpLog.SetHeadersOut(response);

                    CHECK(705);
                    CookieCollection newCookies = this._cookies.SetCookiesFiltered(response);
                    this._httpLog.CookiesOut = newCookies.CloneShallow();

                    CHECK(707);
                    CheckGtlExists();
                }
            }
            CHECK(706);
        }

        /// <summary>
        /// Returns quietly when GTL is held; GTLHS alone doesn't satisfy it.
        /// </summary>
        private void CheckGtlExists()
        {
            foreach (Cookie c in this._cookies)
            {
                if (c.Name == GoogleLogin.GoogleAuthCookie)
                    return;
            }
            throw new GogTasksException("GTL Cookie not set");
        }

        /// <summary>
        /// The body is read only for non-302 replies, and its element ids decide the failure; a
        /// page with neither marker gives Unknown. Uses _httpLog, so Login's log entry must already
        /// exist.
        /// </summary>
        private LoginResult ParseLoginResult(HttpWebResponse response)
        {
            if (response.StatusCode == HttpStatusCode.Redirect)
            {
                return LoginResult.Ok;
            }
            else
            {
                StreamReader reader = new StreamReader(response.GetResponseStream());
                string responseHtml = reader.ReadToEnd();
                this._httpLog.SetHtml(responseHtml);

                if (responseHtml.Contains("errormsg_0_Passwd"))
                    return LoginResult.WrongUsernameOrPass;
                else if (responseHtml.Contains("errormsg_0_logincaptcha"))
                    return LoginResult.TuringTest;
                else
                    return LoginResult.Unknown;
            }
        }

        /// <summary>
        /// Cuts out the text between the url=&amp;#39; marker and the next "&gt;&lt;/head&gt;, then
        /// turns &amp;amp; back into &amp;. For example,
        /// url=&amp;#39;p?a=1&amp;amp;b=2"&gt;&lt;/head&gt; gives p?a=1&amp;b=2. Throws
        /// GogTasksException if either marker is missing.
        /// </summary>
        public string ParseUrlFromPhase2(string html)
        {
            CHECK(500);
            string anchorTag = "url=&#39;";
            string tokenEnd = "\"></head>";
            int start = html.IndexOf(anchorTag);
            int end = start == -1 ? -1 : html.IndexOf(tokenEnd, start + anchorTag.Length + 1);
            CHECK(501);

            if (start == -1)
                throw new GogTasksException("ix1 zero in ParseUrlFromPhase2");
            if (end == -1)
                throw new GogTasksException("ix2 zero in ParseUrlFromPhase2");

            start += anchorTag.Length;
            string url = html.Substring(start, end - start);
            CHECK(502);
            return url.Replace("&amp;", "&");
        }

        /// <summary>
        /// Given html, extracts the form inputs and puts them into the keyvals
        /// dictionary
        /// </summary>
        /// <param name="html"></param>
        public void ParseLoginForm(string html)
        {
            // One XmlDocument is reused; each LoadXml replaces its content with the next tag.
            XmlDocument xml = new XmlDocument();
            this.KeyVal = new Dictionary<string, string>();

            int ix = 0;
            int ix2 = 0;
            CHECK(111);
            // Finds each <input case-insensitively. After a tag is handled, ix moves one past its
            // start so the next search finds the following tag.
            while ((ix = html.IndexOf("<input", ix, StringComparison.InvariantCultureIgnoreCase)) != -1)
            {
                ix2 = html.IndexOf(">", ix);
                string inputTag = html.Substring(ix, ix2 - ix + 1);
                // XmlDocument accepts only well-formed XML, so a tag without a closing slash has
                // its '>' replaced by '/>'. For example, <input name="n" value="v"> becomes <input
                // name="n" value="v"/> and adds n=v. A tag that still isn't valid XML, such as one
                // with an unquoted attribute, makes LoadXml throw.
                if (!inputTag.EndsWith("/>"))
                    inputTag = inputTag.Substring(0, inputTag.Length - 1) + "/>";

                xml.LoadXml(inputTag);
                XmlAttribute name = xml.DocumentElement.Attributes["name"];
                XmlAttribute value = xml.DocumentElement.Attributes["value"];

                if (name != null)
                {                    
                    string n = name.Value;
                    string v = value == null ? "" : value.Value;
                    // Inputs without a name are skipped and a missing value becomes "". For
                    // repeated names, the first one wins.
                    if (!KeyVal.ContainsKey(n))
                        KeyVal.Add(n, v);
                }
                ix++;
            }
            CHECK(112);
        }

        /// <summary>
        /// Must run before GetPostData. GetLoginForm opens the log entry used here, and clearing it
        /// afterwards leaves Login to open the next one.
        /// </summary>
        public void LoadForm()
        {
            Trace.WriteLine("Fetching login form");
            string html = GetLoginForm();
            this._httpLog.SetHtml(html);

            CHECK(110);
            ParseLoginForm(html);
            this._httpLog = null;
            CHECK(113);
        }

        /// <summary>
        /// Opens a log entry tagged with checkpoint 0, since no step has run yet. No Cookie header
        /// is sent; the page's Set-Cookie headers are merged into the list so the POST can carry
        /// them.
        /// </summary>
        private string GetLoginForm()
        {
            // Loads a login form and deserialized cookies 
            string url = GoogleLoginFormUrl;
            if (this.IsGoogleAppsAccount)
                url = string.Format(AppsLoginFormUrl, this.GoogleAppsDomain);

            this._httpLog = _errorPackage.AddNewHttpLog(url, 0);

            HttpWebRequest req = (HttpWebRequest)HttpWebRequest.Create(url);
            req.AllowWriteStreamBuffering = this.AllowWriteStreamBuffering;
            
            CHECK(101);
            WebResponse response = req.GetResponse();

            CHECK(102);
            StreamReader reader = new StreamReader(response.GetResponseStream());

            CHECK(103);
            string html = reader.ReadToEnd();
            reader.Close();

            CHECK(104);
            CookieCollection newCookies = this._cookies.SetCookiesFiltered(response);

            if (this._httpLog != null)
                this._httpLog.CookiesOut = newCookies;

            CHECK(105);
            return html;
        }
    }
    #pragma warning restore 168
}
