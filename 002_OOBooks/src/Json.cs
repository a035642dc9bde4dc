/*
 * Parses JSON text into dictionaries or lists with one shared serializer, then reads typed values
 * out of those dictionaries by key, so callers chain Obj or Arr with Str, Int, Bool or Strs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Web.Script.Serialization;
namespace OOBooks
{
	// Small JSON helpers over JavaScriptSerializer; reads never throw and fall back to null or a default.
	internal static class Json
	{
		/// <summary>
		/// Every call shares this one instance, and its length limit caps the JSON text accepted.
		/// </summary>
		static readonly JavaScriptSerializer S = new JavaScriptSerializer { MaxJsonLength = 16777216 };

		public static string Write(object o) { return S.Serialize(o); }

		public static Dictionary<string, object> Obj(string s)
		{
			if (String.IsNullOrEmpty(s)) return null;
			// The cast yields null when the top level is not an object, so "[1]" returns null.
			try { return S.DeserializeObject(s) as Dictionary<string, object>; } catch { return null; }
		}

		public static List<object> Arr(string s)
		{
			if (String.IsNullOrEmpty(s)) return null;
			try
			{
				// JSON arrays deserialize as object[], so a top-level object gives null here.
				var a = S.DeserializeObject(s) as object[];
				return a == null ? null : new List<object>(a);
			}
			catch { return null; }
		}

		public static string Str(Dictionary<string, object> d, string k)
		{
			object o;
			if (d == null || !d.TryGetValue(k, out o) || o == null) return null;
			return Convert.ToString(o, CultureInfo.InvariantCulture);
		}

		public static int Int(Dictionary<string, object> d, string k, int def)
		{
			object o;
			if (d == null || !d.TryGetValue(k, out o) || o == null) return def;
			// "12" becomes 12, while "x" or an out-of-range number throws and returns def.
			try { return Convert.ToInt32(o, CultureInfo.InvariantCulture); } catch { return def; }
		}

		public static bool Bool(Dictionary<string, object> d, string k)
		{
			object o;
			if (d == null || !d.TryGetValue(k, out o) || o == null) return false;
			if (o is bool) return (bool)o;
			// Other values count only when their text is "true" in any case, so 1 is false.
			return "true".Equals(Convert.ToString(o), StringComparison.OrdinalIgnoreCase);
		}

		public static List<string> Strs(Dictionary<string, object> d, string k)
		{
			var list = new List<string>();
			object o;
			// Strings are excluded so "ab" is not split into characters, and a missing key yields
			// an empty list, not null.
			if (d != null && d.TryGetValue(k, out o) && o is IEnumerable && !(o is string))
				foreach (var e in (IEnumerable)o)
					if (e != null) list.Add(Convert.ToString(e));
			return list;
		}
	}
}
