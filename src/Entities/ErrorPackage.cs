/*
 * Data containers for diagnostic reports. ErrorPackage records the application version and an
 * exception's message and stack trace. LoginErrorPackage adds a trail of numbered checkpoints and
 * per-request HTTP logs and renders itself as XML through XmlSerializer. Each HttpLog keeps a URL,
 * the checkpoint it belongs to, header name/value pairs, cookie collections and raw HTML, which is
 * emitted as a CDATA section so the markup appears in the XML unescaped.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Xml.Serialization;
using Business.Entities;

namespace Business.Entities
{
    [Serializable]
    public class ErrorPackage
    {
        public string Version;

        public string ExceptionStackTrace;
        public string ExceptionMessage;

        public ErrorPackage()
        {
            try
            {
                // This placeholder stays when GetAssemblyVersion throws; the empty catch keeps a
                // failed version lookup from failing construction.
                Version = "N/A (100)";
                Version = Context.GetAssemblyVersion();
            }
            catch (Exception)
            {
            }
        }
    }

    [Serializable]
    public class LoginErrorPackage:ErrorPackage
    {
        public string OutputLog;
        public List<HttpLog> HttpLogs;
        public List<int> CheckPointHistory;

        /// <summary>
        /// -1 means no checkpoint has been recorded yet; Reset restores it.
        /// </summary>
        public int LastCheckPoint = -1;

        public void SetException(Exception ex)
        {
            this.ExceptionStackTrace = ex.StackTrace;
            this.ExceptionMessage = ex.Message;
        }

        /// <summary>
        /// Reset creates the lists that AddCheckPoint and the AddHttpLog methods append to, so they
        /// exist before any of those calls.
        /// </summary>
        public LoginErrorPackage()
        {
            Reset();
        }

        public void AddCheckPoint(int checkPoint)
        {
            this.LastCheckPoint = checkPoint;
            CheckPointHistory.Add(checkPoint);
        }

        /// <summary>
        /// XmlSerializer writes the public fields and read/write properties, so the private HTML
        /// string only appears through HtmlData as a CDATA element.
        /// </summary>
        public string SerializeToString()
        {
            var sb = new StringBuilder();
            
            using (var wr = new StringWriter(sb))
            {
                var ser = new XmlSerializer(typeof(LoginErrorPackage));
                ser.Serialize(wr, this);
                wr.Close();
            }
           
            return sb.ToString();
        }

        /// <summary>
        /// Starts new lists instead of clearing the old ones, so references to the previous lists
        /// held elsewhere keep their entries.
        /// </summary>
        internal void Reset()
        {
            LastCheckPoint = -1;
            HttpLogs = new List<HttpLog>();
            CheckPointHistory = new List<int>();
        }

        public void AddHttpLog(HttpLog log)
        {
            HttpLogs.Add(log);
        }

        public HttpLog AddNewHttpLog(string url, int checkPoint)
        {
            var log = new HttpLog(url, checkPoint);
            HttpLogs.Add(log);
            return log;
        }

        public HttpLog AddNewHttpLog(string url, CookieCollection cookiesIn, int checkPoint)
        {
            var log = new HttpLog(url, checkPoint);
            // Stores what CloneShallow returns for the incoming cookies rather than the passed
            // collection reference.
            log.CookiesIn = cookiesIn.CloneShallow();

            HttpLogs.Add(log);
            return log;
        }
    }

    [Serializable]
    public class HttpLog
    {
        public string Url;
        public int Checkpoint;

        [System.Xml.Serialization.XmlElement("HtmlData")]
        public System.Xml.XmlCDataSection HtmlData
        {
            // The new XmlDocument serves only as a factory for the CDATA node; with no HTML set
            // the property is null.
            get
            {
                if (_html == null)
                    return null;

                var xmlDoc = new System.Xml.XmlDocument();
                return xmlDoc.CreateCDataSection(_html);
            }
            set { _html = value.Value; }
        }
        private string _html;

        public CookieCollection CookiesIn;
        public CookieCollection CookiesOut;

        public List<NameValuePair> HeadersIn;
        public List<NameValuePair> HeadersOut;

        public void SetHtml(string html)
        {
            _html = html;
        }

        public HttpLog()
        {
        }

        public HttpLog(string url, int checkPoint)
        {
            Url = url;
            Checkpoint = checkPoint;
        }

        private void SetHeaders(System.Net.WebHeaderCollection col, List<NameValuePair> local)
        {
            // Indexing a WebHeaderCollection by key returns all values of a repeated header joined
            // by commas, so each header name gives one pair; repeated calls append to the list
            // rather than replace it.
            foreach (var key in col.AllKeys)
            {
                var pair = new NameValuePair();
                pair.Name = key;
                pair.Value = col[key];
                local.Add(pair);
            }
        }

        /// <summary>
        /// Copies the request's headers into HeadersIn, creating the list on first use.
        /// </summary>
        public void SetHeadersIn(System.Net.HttpWebRequest req)
        {
            if (HeadersIn == null)
                HeadersIn = new List<NameValuePair>();

            SetHeaders(req.Headers, HeadersIn);
        }

        /// <summary>
        /// Copies the response's headers into HeadersOut, creating the list on first use.
        /// </summary>
        public void SetHeadersOut(System.Net.WebResponse res)
        {
            if (HeadersOut == null)
                HeadersOut = new List<NameValuePair>();

            SetHeaders(res.Headers, HeadersOut);
        }
    }

    [Serializable]
    public class NameValuePair
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }
}
