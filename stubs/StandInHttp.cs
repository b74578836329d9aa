// Part of the Google stand-in (a test double, not Google's code): the plain HTTP/1.1 that the
// stand-in reads and writes, one request or response at a time on a proxy connection or a TLS
// tunnel.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Stubs
{
    public class StandInRequest
    {
        public string Method;
        public string Target;
        public string Host;
        public string Path;
        public Dictionary<string, string> Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, string> Query = new Dictionary<string, string>();
        public string Body = "";

        /// <summary>
        /// Reads the next request, or returns null when the peer has closed the connection.
        /// "Expect: 100-continue" is answered before the body is read.
        /// </summary>
        public static StandInRequest Read(Stream stream)
        {
            string line = ReadLine(stream);
            if (string.IsNullOrEmpty(line))
                return null;

            string[] parts = line.Split(' ');
            var request = new StandInRequest { Method = parts[0], Target = parts[1] };
            while ((line = ReadLine(stream)) != "")
            {
                if (line == null)
                    return null;
                int colon = line.IndexOf(':');
                // A header that appears twice keeps only its last value here, while HTTP/1.1
                // treats repeated fields of one name as a single comma-joined list.
                request.Headers[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim();
            }

            int question = request.Target.IndexOf('?');
            request.Path = question == -1 ? request.Target : request.Target.Substring(0, question);
            if (question != -1)
                request.Query = ParseForm(request.Target.Substring(question + 1));

            string expect;
            if (request.Headers.TryGetValue("Expect", out expect) && expect.Equals("100-continue", StringComparison.OrdinalIgnoreCase))
                new StandInResponse(100, "Continue").WriteHead(stream);

            string length;
            // Only a Content-Length body is read; a body sent with Transfer-Encoding: chunked is
            // left on the stream here, while an HTTP/1.1 server must decode chunked bodies.
            if (request.Headers.TryGetValue("Content-Length", out length))
            {
                var body = new byte[int.Parse(length)];
                for (int read = 0; read < body.Length; )
                {
                    int n = stream.Read(body, read, body.Length - read);
                    if (n == 0)
                        return null;
                    read += n;
                }
                request.Body = Encoding.UTF8.GetString(body);
            }
            return request;
        }

        public string Cookie(string name)
        {
            string header;
            if (!Headers.TryGetValue("Cookie", out header))
                return null;
            foreach (string pair in header.Split(';'))
            {
                int equals = pair.IndexOf('=');
                if (equals > 0 && pair.Substring(0, equals).Trim() == name)
                    return pair.Substring(equals + 1).Trim();
            }
            return null;
        }

        public string QueryValue(string name)
        {
            string value;
            return Query.TryGetValue(name, out value) ? value : null;
        }

        /// <summary>
        /// Decodes a query string or an application/x-www-form-urlencoded body.
        /// </summary>
        public static Dictionary<string, string> ParseForm(string text)
        {
            var values = new Dictionary<string, string>();
            foreach (string pair in text.Split('&'))
            {
                if (pair.Length == 0)
                    continue;
                int equals = pair.IndexOf('=');
                string key = equals == -1 ? pair : pair.Substring(0, equals);
                string value = equals == -1 ? "" : pair.Substring(equals + 1);
                values[Uri.UnescapeDataString(key.Replace('+', ' '))] = Uri.UnescapeDataString(value.Replace('+', ' '));
            }
            return values;
        }

        static string ReadLine(Stream stream)
        {
            var bytes = new List<byte>();
            int b;
            while ((b = stream.ReadByte()) != -1)
            {
                if (b == '\n')
                    return Encoding.ASCII.GetString(bytes.ToArray()).TrimEnd('\r');
                bytes.Add((byte)b);
            }
            return bytes.Count == 0 ? null : Encoding.ASCII.GetString(bytes.ToArray());
        }
    }

    public class StandInResponse
    {
        public int Status;
        public string Reason;
        public string ContentType = "text/html; charset=utf-8";
        public List<string> HeaderLines = new List<string>();
        public string Body = "";

        public StandInResponse(int status, string reason)
        {
            Status = status;
            Reason = reason;
        }

        public static StandInResponse Page(string html)
        {
            return new StandInResponse(200, "OK") { Body = html };
        }

        public static StandInResponse Redirect(string location)
        {
            var response = new StandInResponse(302, "Found");
            response.HeaderLines.Add("Location: " + location);
            return response;
        }

        /// <summary>
        /// The usual form: a space after each ';'.
        /// </summary>
        public StandInResponse SetCookie(string name, string value, string domain, string path)
        {
            HeaderLines.Add("Set-Cookie: " + name + "=" + value + (domain == null ? "" : "; Domain=" + domain) + "; Path=" + path + "; Secure");
            return this;
        }

        public void WriteHead(Stream stream)
        {
            var head = new StringBuilder("HTTP/1.1 " + Status + " " + Reason + "\r\n");
            foreach (string line in HeaderLines)
                head.Append(line + "\r\n");
            byte[] bytes = Encoding.ASCII.GetBytes(head.Append("\r\n").ToString());
            stream.Write(bytes, 0, bytes.Length);
            stream.Flush();
        }

        public void WriteTo(Stream stream)
        {
            byte[] body = Encoding.UTF8.GetBytes(Body);
            HeaderLines.Insert(0, "Content-Type: " + ContentType);
            HeaderLines.Insert(1, "Content-Length: " + body.Length);
            WriteHead(stream);
            stream.Write(body, 0, body.Length);
            stream.Flush();
        }
    }
}
