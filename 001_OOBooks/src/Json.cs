/*
 * Parses and writes JSON through one shared JavaScriptSerializer and offers null-tolerant readers
 * for parsed objects. Obj and Arr return null for empty text, malformed JSON, or a top-level value
 * of the other shape, so callers check for null instead of catching exceptions. Str, Int, Bool and
 * Strs read one key and fall back to null, a default, false or an empty list when the dictionary,
 * key or value is missing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Web.Script.Serialization;

namespace OOBooks
{
    // Wraps System.Web.Script.Serialization so the rest of the code deals in
    // plain Dictionary<string,object> / List<object> / string / double / bool.
    static class Json
    {
        /// <summary>
        /// The limit is raised to 16 × 1024 × 1024 = 16,777,216 characters because the serializer's
        /// default is smaller and throws on longer texts.
        /// </summary>
        static readonly JavaScriptSerializer S = new JavaScriptSerializer { MaxJsonLength = 16 * 1024 * 1024 };

        public static string Write(object o)
        {
            return S.Serialize(o);
        }

        public static Dictionary<string, object> Obj(string s)
        {
            if (string.IsNullOrEmpty(s)) return null;
            try { return S.DeserializeObject(s) as Dictionary<string, object>; } catch { return null; }
        }

        public static List<object> Arr(string s)
        {
            if (string.IsNullOrEmpty(s)) return null;
            try
            {
                // The serializer returns a JSON array as object[], which is copied into a List
                // here.
                object[] a = S.DeserializeObject(s) as object[];
                return a == null ? null : new List<object>(a);
            }
            catch { return null; }
        }

        public static string Str(Dictionary<string, object> d, string k)
        {
            object v;
            if (d == null || !d.TryGetValue(k, out v) || v == null) return null;
            // The invariant culture keeps 1.5 as "1.5" whatever the machine locale is.
            return Convert.ToString(v, CultureInfo.InvariantCulture);
        }

        public static int Int(Dictionary<string, object> d, string k, int def)
        {
            object v;
            if (d == null || !d.TryGetValue(k, out v) || v == null) return def;
            // A fractional number is rounded to even (2.5 gives 2, 3.5 gives 4). Non-numeric
            // strings and out-of-range values throw and fall back to def.
            try { return Convert.ToInt32(v, CultureInfo.InvariantCulture); } catch { return def; }
        }

        public static bool Bool(Dictionary<string, object> d, string k)
        {
            object v;
            if (d == null || !d.TryGetValue(k, out v) || v == null) return false;
            if (v is bool) return (bool)v;
            // A string such as "TRUE" or "true" counts as true, and any other non-bool value
            // counts as false.
            return "true".Equals(Convert.ToString(v), StringComparison.OrdinalIgnoreCase);
        }

        public static List<string> Strs(Dictionary<string, object> d, string k)
        {
            var r = new List<string>();
            object v;
            if (d == null || !d.TryGetValue(k, out v) || v == null) return r;
            var list = v as IEnumerable;
            // A string is itself IEnumerable of chars, so it is excluded here to avoid splitting a
            // lone string into characters.
            if (list == null || v is string) return r;
            foreach (object o in list) if (o != null) r.Add(Convert.ToString(o));
            return r;
        }
    }
}
