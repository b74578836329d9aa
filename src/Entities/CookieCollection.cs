/*
 * Holds the cookies of one login session as a list and turns them into Cookie header strings and
 * back. Set-Cookie headers from a response go through SetCookiesFromResponse, which hands each
 * header to AddCookiesFromString. That parser updates this list in place and also returns just the
 * cookies it read, so callers can log them separately. A parsed cookie replaces any held cookie
 * with the same name, path and domain, and a cookie whose value is EXPIRED is dropped instead of
 * stored. ToStringFor then picks the cookies that apply to a URL for the next request.
 */
using System;
using System.Collections.Generic;

namespace Business.Entities
{
    [Serializable()]
    public class CookieCollection  : List<Cookie>
    {
        public const string LocaleCookie = "GoogleAccountsLocale_session";

        /// <summary>
        /// Joins every cookie as name=value, separated by ';' with no spaces and no trailing
        /// separator; cookies a=1 and b=2 give "a=1;b=2", and an empty list gives an empty string.
        /// </summary>
        public override string ToString()
        {
            String sq = "";
            for (int i = 0; i < this.Count; i++)
            {
                Cookie c = this[i];
                sq += c.Name + "=" + c.Value;
                if (i != this.Count - 1)
                    sq += ";";
            }
            return sq;
        }

        /// <summary>
        /// Removes only the last held cookie named key, whatever its domain or path, then appends a
        /// new one with the given domain and path "/", so a name held once stays held once.
        /// </summary>
        public void ReplaceKey(string domain, string key, string value)
        {
            RemoveKey(key);
            this.Add(new Cookie(key, value, domain, "/"));
        }

        /// <summary>
        /// Works like ToString but keeps only cookies whose AppliesFor(url) is true. The ';' is
        /// written before each kept cookie after the first, so skipped cookies leave no stray
        /// separators.
        /// </summary>
        public string ToStringFor(string url)
        {
            String sq = "";
            for (int i = 0; i < this.Count; i++)
            {
                Cookie c = this[i];
                if (!c.AppliesFor(url))
                    continue;
                if (sq.Length > 0)
                    sq += ";";
                sq += c.Name + "=" + c.Value;
            }
            return sq;
        }

        /// <summary>
        /// Merges the response's Set-Cookie headers into this list, then strips a cookie named CAL
        /// both from this list and from the returned set of new cookies. Each RemoveKey call drops
        /// at most one CAL cookie.
        /// </summary>
        public CookieCollection SetCookiesFiltered(System.Net.WebResponse response)
        {
            CookieCollection newCookies = SetCookiesFromResponse(response);
            this.RemoveKey("CAL");
            newCookies.RemoveKey("CAL");
            return newCookies;
        }

        /// <summary>
        /// Sets newValue on every held cookie with that name. Since CloneShallow shares Cookie
        /// instances, copies see the change too.
        /// </summary>
        private void ReplaceCookieValue(string name, string newValue)
        {
            foreach (Cookie c in this)
            {
                if (c.Name == name)
                    c.Value = newValue;
            }
        }

        /// <summary>
        /// Matches on name, path and domain together and removes only the last match. The removal
        /// happens after the loop because changing a List&lt;T&gt; while enumerating it throws.
        /// </summary>
        private void RemoveKey(Cookie keyCookie)
        {
            Cookie toBeRemoved = null;
            foreach (Cookie c in this)
            {
                if (c.Name == keyCookie.Name && c.Path == keyCookie.Path && c.Domain == keyCookie.Domain)
                    toBeRemoved = c;
            }
            if (toBeRemoved != null)
                this.Remove(toBeRemoved);
        }

        /// <summary>
        /// Same as the Cookie overload, but matches on name alone.
        /// </summary>
        private void RemoveKey(string key)
        {
            Cookie toBeRemoved = null;
            foreach (Cookie c in this)
            {
                if (c.Name == key)
                    toBeRemoved = c;
            }
            if (toBeRemoved != null)
                this.Remove(toBeRemoved);
        }

        public CookieCollection SetCookiesFromResponse(System.Net.WebResponse response)
        {
            CookieCollection newCookies = new CookieCollection();
            // Loads cookies using response objects, fixes google apps bug that
            // presents 2 Path= clauses
            String[] setCookieString = response.Headers.GetValues("Set-Cookie");
            // GetValues returns null when the response has no Set-Cookie header, and the returned
            // collection then stays empty.
            if (setCookieString != null)
            {
                foreach (string sq in setCookieString)
                {
                    // Each header value is parsed on its own with multipleCookies false. Cookies
                    // lacking a Domain attribute take the host of the final response URI.
                    CookieCollection c = this.AddCookiesFromString(sq, response.ResponseUri.Host, false);
                    newCookies.AddRange(c);
                }
            }

            return newCookies;
        }

        /// <summary>
        /// Reads a name=value pair from the first segment and applies later Path= and Domain=
        /// segments to it; other attributes are ignored. For example, "SID=abc; Path=/; Domain=x"
        /// with defaultDomain d gives cookie SID=abc with path / and domain x.
        /// </summary>
        public CookieCollection AddCookiesFromString(string sq, string defaultDomain, bool multipleCookies)
        {
            // Parses a set-cookie header, generally multipleCookies is false because
            // we are parsing an individual Set-cookie string, but for google apps
            // logging in, this bit of code fixes a problem that we see.
            CookieCollection newCookies = new CookieCollection();
            string[] elements = sq.Split(';');
            Cookie c = null;
            for (int i = 0; i < elements.Length; i++)
            {
                string elem = elements[i].Trim();
                if (elem.StartsWith("Path="))
                {
                    string[] parts = elem.Split('=');
                    if (parts.Length > 1 && c != null)
                        c.Path = parts[1];
                }
                else if (!elem.StartsWith("Expires") && elem.StartsWith("Domain="))
                {
                    string[] parts = elem.Split('=');
                    if (parts.Length > 1 && c != null)
                        c.Domain = parts[1];
                }

                // With multipleCookies true, every segment containing '=' starts a new cookie. The
                // cookie being built is stored first, or dropped if its value is EXPIRED, and then
                // a fresh one begins.
                if (i == 0 || multipleCookies)
                {
                    if (elem.Contains("="))
                    {
                        // SplitMaxTwo keeps any further '=' inside the value, so "k=a=b" yields
                        // name k and value a=b.
                        string[] strArray = SplitMaxTwo('=', elem);
                        if (multipleCookies && c != null) 
                        {
                            this.RemoveKey(c);
                            // completely remove expired cookies, a bit of a hack
                            // but we need this because google apps returns multi
                            // cookie crap which causes us no end of bugs when 
                            // multi cookies are switched on.
                            if (c.Value != "EXPIRED")
                                this.Add(c);
                            c = null;
                        }
                        if (c == null)
                        {
                            c = new Cookie(strArray[0].Trim(), strArray[1].Trim());
                            c.Domain = defaultDomain;
                        }
                    }
                }
            }
            // Any held cookie with the same name, path and domain is removed first. The last
            // cookie built is stored only if its value isn't EXPIRED, but it is returned either
            // way. In multi-cookie mode only this final cookie reaches the returned collection;
            // earlier ones go to this list only.
            if (c != null)
            {
                this.RemoveKey(c);
                if (c.Value != "EXPIRED")
                    this.Add(c);
                newCookies.Add(c);
            }

            return newCookies;
        }

        /// <summary>
        /// Splits on the first separator only. For example, "a=b=c" splits to [a, b, c], and parts
        /// two and three are rejoined with '=' to give [a, b=c]. Input with zero or one separator
        /// is returned as Split produced it.
        /// </summary>
        private static string[] SplitMaxTwo(char split, string elem)
        {
            string[] strArray = elem.Split(split);
            if (strArray.Length <= 2)
                return strArray;

            string[] strArrayNew = new string[2];
            strArrayNew[0] = strArray[0];
            strArrayNew[1] = strArray[1];

            for (int i = 2; i < strArray.Length; i++)
                strArrayNew[1] = strArrayNew[1] + split + strArray[i];

            return strArrayNew;
        }

        /// <summary>
        /// Returns the first cookie with that exact name, or null when none matches.
        /// </summary>
        private Cookie GetCookie(string key)
        {
            foreach (Cookie cookie in this)
            {
                if (key == cookie.Name)
                    return cookie;
            }
            return null;
        }

        /// <summary>
        /// Copies the list but not the cookies: both collections hold the same Cookie objects. A
        /// later Add or Remove on one leaves the other alone, while edits to a cookie show in both.
        /// </summary>
        internal CookieCollection CloneShallow()
        {
            var cc = new CookieCollection();
            foreach (var cookie in this)
            {
                cc.Add(cookie);
            }
            return cc;
        }
    }
}
