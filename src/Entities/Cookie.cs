/*
 * Holds one cookie's name, value, domain and path, and decides whether it goes with a URL.
 * AppliesFor parses the URL, matches its host against the domain through HostMatches, then checks
 * the path as a case-insensitive prefix of the path and query.
 */
using System;

namespace Business.Entities
{
    [Serializable()]
    public class Cookie
    {
        public string Name { get; set; }
        public string Value { get; set; }
        public string Domain { get; set; }
        public string Path { get; set; }

        public Cookie()
        {
        }

        public Cookie(string name, string value)
        {
            Name = name;
            Value = value;
        }

        public Cookie(string name, string value, string domain, string path)
        {
            Name = name;
            Value = value;
            Domain = domain;
            Path = path;
        }

        /// <summary>
        /// An empty domain or path skips that check, and any URL that Uri cannot parse yields false
        /// instead of throwing.
        /// </summary>
        public bool AppliesFor(string url)
        {
            try
            {
                Uri u = new Uri(url);
                if (!String.IsNullOrEmpty(Domain) && !HostMatches(u.Host, Domain))
                {
                    return false;
                }

                // This is a plain prefix test, so a path of "/a" also matches "/ab".
                if (!String.IsNullOrEmpty(Path) && !u.PathAndQuery.StartsWith(Path, StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }

                return true;
            } catch (Exception e)
            {
                // we use this extensively in GOG Tasks and should handle
                // bad uri strings properly.
                return false; 
            }
        }

        private static bool HostMatches(string host, string domain)
        {
            // Dropping a leading dot makes ".example.com" and "example.com" both match example.com
            // and a.example.com, but not badexample.com, because the suffix must start with a dot;
            // a domain of only dots matches nothing.
            string d = domain.TrimStart('.');
            if (d.Length == 0)
                return false;

            return host.Equals(d, StringComparison.OrdinalIgnoreCase)
                || host.EndsWith("." + d, StringComparison.OrdinalIgnoreCase);
        }

        public override string ToString()
        {
            return Name + "=" + Value + " [" + Domain + " | " + Path + "]";
        }
    }
}
