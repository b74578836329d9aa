// The Google stand-in (a test double, not Google's code). Google's sign-in and task servers can't
// be reached from here, so this takes their place: it listens on a loopback port as the HTTP proxy
// that the project's code is pointed at, answers CONNECT for www.google.com and mail.google.com,
// speaks TLS with the certificate kept beside it (google.pem, trusted with
// `cert-sync --user stubs/google.pem`; google.pfx), then serves HTTP/1.1: a plain stand-in of
// Google's sign-in for one account, and the tasks server of GoogleTasksServer.
//   mono Stubs.exe PORT EMAIL PASSWORD [DOMAIN]      (a DOMAIN makes it a Google Apps account)
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Threading;

namespace Stubs
{
    public class GoogleStandIn : IDisposable
    {
        const string WwwHost = "www.google.com";
        const string MailHost = "mail.google.com";

        public readonly GoogleTasksServer Tasks = new GoogleTasksServer();

        readonly string _email, _password, _domain;
        readonly string _accountsPath, _tasksPath, _authCookie;
        readonly TcpListener _listener;
        readonly X509Certificate2 _certificate;
        readonly List<TcpClient> _clients = new List<TcpClient>();

        readonly HashSet<string> _formTokens = new HashSet<string>();
        readonly HashSet<string> _sessions = new HashSet<string>();
        readonly HashSet<string> _setSidTokens = new HashSet<string>();
        readonly HashSet<string> _authTokens = new HashSet<string>();

        /// <summary>
        /// Starts listening at once; port 0 takes a free one.
        /// </summary>
        public GoogleStandIn(string email, string password, string domain = null, int port = 0)
        {
            _email = email;
            _password = password;
            _domain = domain;
            _accountsPath = domain == null ? "/accounts" : "/a/" + domain;
            _tasksPath = domain == null ? "/tasks" : "/tasks/a/" + domain;
            _authCookie = domain == null ? "GTL" : "GTLHS";
            _certificate = new X509Certificate2(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "google.pfx"), "");

            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
        }

        public int Port
        {
            get { return ((IPEndPoint)_listener.LocalEndpoint).Port; }
        }

        public static void Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.Error.WriteLine("Usage: mono Stubs.exe PORT EMAIL PASSWORD [DOMAIN]");
                Environment.Exit(2);
            }
            var standIn = new GoogleStandIn(args[1], args[2], args.Length > 3 ? args[3] : null, int.Parse(args[0]));
            Console.WriteLine("Google stand-in for " + args[1] + " listening on 127.0.0.1:" + standIn.Port
                + "; point the program at it with http_proxy=http://127.0.0.1:" + standIn.Port);
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>
        /// Stops listening and closes the open connections, whose reads would hold pool threads.
        /// </summary>
        public void Dispose()
        {
            _listener.Stop();
            lock (_clients)
            {
                foreach (TcpClient client in _clients)
                    client.Close();
            }
        }

        void Accept()
        {
            try
            {
                while (true)
                {
                    TcpClient client = _listener.AcceptTcpClient();
                    lock (_clients)
                        _clients.Add(client);
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }
            catch (SocketException)
            {
                // stopped
            }
        }

        void Serve(TcpClient client)
        {
            using (client)
            {
                try
                {
                    Stream stream = client.GetStream();
                    StandInRequest connect = StandInRequest.Read(stream);
                    if (connect == null)
                        return;
                    string host = connect.Target.Split(':')[0];
                    if (connect.Method != "CONNECT" || (host != WwwHost && host != MailHost))
                    {
                        new StandInResponse(502, "Bad Gateway") { Body = "Only CONNECT to " + WwwHost + " and " + MailHost + " is served" }.WriteTo(stream);
                        return;
                    }
                    new StandInResponse(200, "Connection established").WriteHead(stream);

                    using (var tls = new SslStream(stream))
                    {
                        tls.AuthenticateAsServer(_certificate, false, SslProtocols.Tls12, false);
                        StandInRequest request;
                        while ((request = StandInRequest.Read(tls)) != null)
                        {
                            request.Host = host;
                            StandInResponse response;
                            try
                            {
                                lock (this)
                                    response = Handle(request);
                            }
                            catch (Exception e)
                            {
                                response = new StandInResponse(500, "Internal Server Error") { Body = e.Message };
                            }
                            response.WriteTo(tls);
                        }
                    }
                }
                catch (Exception)
                {
                    // the client went away, or the stand-in was stopped
                }
            }
        }

        StandInResponse Handle(StandInRequest request)
        {
            string route = request.Method + " " + request.Host + request.Path;
            if (route == "GET " + WwwHost + _accountsPath + "/ServiceLogin")
                return LoginForm("");
            if (route == "POST " + WwwHost + LoginPostPath)
                return LoginPost(request);
            if (route == "GET " + WwwHost + _accountsPath + "/CheckCookie")
                return CheckCookie(request);
            if (route == "GET " + WwwHost + "/accounts/SetSID" || route == "GET " + MailHost + "/accounts/SetSID")
                return SetSid(request);
            if (route == "GET " + MailHost + _tasksPath + "/ig")
                return TasksPage(request);
            if (route == "POST " + MailHost + _tasksPath + "/r/ig")
                return TasksPost(request);
            return new StandInResponse(404, "Not Found") { Body = "Not found: " + route };
        }

        string LoginPostPath
        {
            get { return _accountsPath + (_domain == null ? "/ServiceLoginAuth" : "/LoginAction2"); }
        }

        string TasksUrl
        {
            get { return "https://" + MailHost + _tasksPath + "/ig"; }
        }

        #region sign-in
        /// <summary>
        /// The form's hidden GALX value must come back with the post, beside its cookie.
        /// </summary>
        StandInResponse LoginForm(string error)
        {
            string token = NewToken(_formTokens);
            return StandInResponse.Page("<html><head><title>Sign in</title></head><body>" + error
                + "<form id=\"gaia_loginform\" action=\"https://" + WwwHost + LoginPostPath + "?service=goanna_mobile\" method=\"post\">"
                + "<input type=\"hidden\" name=\"service\" value=\"goanna_mobile\" />"
                + "<input type=\"hidden\" name=\"GALX\" value=\"" + token + "\" />"
                + "<input type=\"email\" name=\"Email\" value=\"\" />"
                + "<input type=\"password\" name=\"Passwd\" />"
                + "<input type=\"submit\" name=\"signIn\" value=\"Sign in\" />"
                + "</form></body></html>").SetCookie("GALX", token, null, "/");
        }

        StandInResponse LoginPost(StandInRequest request)
        {
            Dictionary<string, string> form = StandInRequest.ParseForm(request.Body);
            string galx, email, password;
            form.TryGetValue("GALX", out galx);
            form.TryGetValue("Email", out email);
            form.TryGetValue("Passwd", out password);

            if (galx == null || galx != request.Cookie("GALX") || !_formTokens.Remove(galx)
                || !_email.Equals(email, StringComparison.OrdinalIgnoreCase) || password != _password)
                return LoginForm("<div class=\"errormsg\" id=\"errormsg_0_Passwd\">The username or password you entered is incorrect.</div>");

            return StandInResponse.Redirect("https://" + WwwHost + _accountsPath + "/CheckCookie?continue="
                    + Uri.EscapeDataString(TasksUrl + "?pli=1") + "&chtml=LoginDoneHtml")
                .SetCookie("SID", NewToken(_sessions), ".google.com", "/");
        }

        bool HasSession(StandInRequest request)
        {
            string sid = request.Cookie("SID");
            return sid != null && _sessions.Contains(sid);
        }

        /// <summary>
        /// Apps accounts are sent straight on; Google accounts get a page whose meta refresh points
        /// at SetSID on www.google.com.
        /// </summary>
        StandInResponse CheckCookie(StandInRequest request)
        {
            if (!HasSession(request))
                return StandInResponse.Page("<html><body>Your browser's cookie functionality is turned off.</body></html>");

            string next = request.QueryValue("continue") ?? TasksUrl;
            if (_domain != null)
                return StandInResponse.Redirect(next);

            string setSid = "https://" + WwwHost + "/accounts/SetSID?ssdc=1&sidt=" + NewToken(_setSidTokens)
                + "&continue=" + Uri.EscapeDataString(next);
            return StandInResponse.Page("<html><head><meta http-equiv=\"refresh\" content=\"0; url=&#39;"
                + setSid.Replace("&", "&amp;") + "&#39;\"></head><body></body></html>");
        }

        /// <summary>
        /// SetSID on www.google.com hands on to SetSID on mail.google.com, which uses up the token
        /// and redirects to the continue URL.
        /// </summary>
        StandInResponse SetSid(StandInRequest request)
        {
            string token = request.QueryValue("sidt");
            string next = request.QueryValue("continue");
            if (token == null || next == null || !_setSidTokens.Contains(token))
                return new StandInResponse(400, "Bad Request") { Body = "Unknown or used SetSID token" };

            if (request.Host == WwwHost)
                return StandInResponse.Redirect("https://" + MailHost + "/accounts/SetSID?ssdc=1&sidt=" + token
                    + "&continue=" + Uri.EscapeDataString(next));

            _setSidTokens.Remove(token);
            return StandInResponse.Redirect(next);
        }
        #endregion

        #region tasks
        bool HasAuthCookie(StandInRequest request)
        {
            string token = request.Cookie(_authCookie);
            return token != null && _authTokens.Contains(token);
        }

        /// <summary>
        /// The index page for the auth cookie; with ?pli=1 and a session, the auth cookie is set.
        /// </summary>
        StandInResponse TasksPage(StandInRequest request)
        {
            if (HasAuthCookie(request))
                return StandInResponse.Page("<html><head><script type=\"text/javascript\">function _init(){_setup("
                    + Tasks.IndexJson() + ")}</script></head><body onload=\"_init()\"></body></html>");

            if (request.QueryValue("pli") == "1" && HasSession(request))
                return StandInResponse.Redirect(TasksUrl).SetCookie(_authCookie, NewToken(_authTokens), null, _tasksPath);

            return StandInResponse.Page("<html><body>Sign in to use Tasks.</body></html>");
        }

        StandInResponse TasksPost(StandInRequest request)
        {
            string at, json;
            request.Headers.TryGetValue("AT", out at);
            if (!HasAuthCookie(request) || at != "1")
                return new StandInResponse(401, "Unauthorized") { Body = "Sign in first" };
            if (!StandInRequest.ParseForm(request.Body).TryGetValue("r", out json))
                return new StandInResponse(400, "Bad Request") { Body = "No r= field" };

            return new StandInResponse(200, "OK") { ContentType = "application/json; charset=utf-8", Body = Tasks.Apply(json) };
        }
        #endregion

        static string NewToken(HashSet<string> tokens)
        {
            string token = Guid.NewGuid().ToString("N");
            tokens.Add(token);
            return token;
        }
    }
}
