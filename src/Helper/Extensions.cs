/*
 * Lets callers test for and read named members of an ExpandoObject by viewing it as its
 * string-keyed dictionary.
 */
using System.Collections.Generic;
using System.Dynamic;


namespace elkcollect.Helper
{
    public static class Extensions
    {
        public static bool HasAttr(this ExpandoObject expando, string key)
        {
            var dict = (IDictionary<string, object>) expando;
            return dict.ContainsKey(key);
        }
        
        /// <summary>
        /// Throws KeyNotFoundException when the key is absent, so check HasAttr first.
        /// </summary>
        public static object GetAttr(this ExpandoObject expando, string key)
        {
            var dict = (IDictionary<string, object>) expando;
            return dict[key];
        }
    }
}
