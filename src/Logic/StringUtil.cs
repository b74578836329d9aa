using System;

namespace Business.Logic
{
    public class StringUtil
    {
        /// <summary>
        /// Percent-encodes a form value as UTF-8.
        /// </summary>
        public static string UrlEncode(string value)
        {
            return Uri.EscapeDataString(value ?? "");
        }

        /// <summary>
        /// Encodes the JSON of a request for the r= field of an API post.
        /// </summary>
        public static string GoogleEncode(string json)
        {
            return UrlEncode(json);
        }
    }
}
