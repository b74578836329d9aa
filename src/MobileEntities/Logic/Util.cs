/*
 * Compares two string arrays by content.
 */
using System;

namespace MobileEntities.Logic
{
    public class Util
    {
        /// <summary>
        /// Null equals null or an empty array; otherwise lengths must match and elements are
        /// compared in order with ordinal, case-sensitive string Equals.
        /// </summary>
        public static bool ArrayEquals(string[] a, string[] b)
        {
            if (a == null && b == null)
                return true;

            if (a != null && a.Length == 0 && b == null)
                return true;

            if (a == null && b != null && b.Length == 0)
                return true;

            if (a == null || b == null)
                return false;

            if (a.Length != b.Length)
                return false;

            for (int i = 0; i < a.Length; i++)
            {
                if (!a[i].Equals(b[i]))
                    return false;
            }

            return true;
        }
    }
}
