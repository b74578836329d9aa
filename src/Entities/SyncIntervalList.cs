/*
 * Supplies the fixed sync interval choices, keyed by minutes with display labels, and a key/label
 * pair that displays its label.
 */
using System;
using System.Collections.Generic;

namespace Business.Entities
{
    public class SyncIntervalList
    {
        /// <summary>
        /// Each call builds a new dictionary, with keys from 5 to 720 minutes.
        /// </summary>
        public static Dictionary<int, String> GetSyncIntervalList()
        {
            Dictionary<int, String> l = new Dictionary<int, string>();
            l.Add(5, "5 min");
            l.Add(15, "15 min");
            l.Add(30, "30 min");
            l.Add(60, "1 hour");
            l.Add(120, "2 hour");
            l.Add(180, "3 hour");
            l.Add(360, "6 hour");
            l.Add(720, "12 hour");
            return l;
        }
    }

    public class WelsaviaKvp
    {
        public int Key { get; set; }
        public string Value { get; set; }

        public WelsaviaKvp(int key, string value)
        {
            Key = key;
            Value = value;
        }

        /// <summary>
        /// Returns only the label; the key is not included.
        /// </summary>
        public override string ToString()
        {
            return Value;
        }
    }
}
