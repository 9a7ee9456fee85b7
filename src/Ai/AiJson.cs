/*
 * Wraps JavaScriptSerializer for parsing and writing JSON: ParseObject turns text into a
 * dictionary, the typed getters return a caller-supplied default when a key is missing or has the
 * wrong type, and Serialize and Deserialize convert whole values. Every call builds a new
 * serializer with no length limit and a recursion limit of 256.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Web.Script.Serialization;

namespace NoteMark.Ai
{
    /// <summary>JavaScriptSerializer 的薄封装：解析出的对象是 Dictionary&lt;string,object&gt;，数组是 object[] / ArrayList。</summary>
    public static class AiJson
    {
        private static JavaScriptSerializer NewSerializer()
        {
            // A new instance per call: JavaScriptSerializer is not documented as thread-safe.
            return new JavaScriptSerializer { MaxJsonLength = int.MaxValue, RecursionLimit = 256 };
        }

        /// <summary>解析 JSON 对象；不是合法 JSON 或不是对象时返回 null。</summary>
        public static Dictionary<string, object> ParseObject(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) return null;
            // A top-level array or scalar fails the cast and gives null, as does any parse
            // exception.
            try { return NewSerializer().DeserializeObject(json) as Dictionary<string, object>; }
            catch { return null; }
        }

        public static Dictionary<string, object> Obj(Dictionary<string, object> o, string key)
        {
            object v;
            if (o == null || key == null || !o.TryGetValue(key, out v)) return null;
            // A value that is not a JSON object gives null.
            return v as Dictionary<string, object>;
        }

        public static object[] Arr(Dictionary<string, object> o, string key)
        {
            object v;
            if (o == null || key == null || !o.TryGetValue(key, out v) || v == null) return null;
            // Arrays usually come back as object[]. Other IList values, such as an ArrayList, are
            // copied into a new array.
            object[] arr = v as object[];
            if (arr != null) return arr;
            IList list = v as IList;
            if (list == null) return null;
            arr = new object[list.Count];
            list.CopyTo(arr, 0);
            return arr;
        }

        public static string Str(Dictionary<string, object> o, string key, string def)
        {
            object v;
            if (o == null || key == null || !o.TryGetValue(key, out v) || v == null) return def;
            string s = v as string;
            if (s != null) return s;
            // Objects and arrays are not strings; numbers and booleans are given as text.
            if (v is IDictionary || v is IList) return def;
            // For example, 3.5 becomes "3.5" and true becomes "True".
            return Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture);
        }

        public static int Int(Dictionary<string, object> o, string key, int def)
        {
            object v;
            if (o == null || key == null || !o.TryGetValue(key, out v) || v == null) return def;
            // A numeric string such as "12" parses, and a fractional number is rounded by Convert,
            // so 2.7 gives 3. Text that is not a number returns the default.
            try { return Convert.ToInt32(v, System.Globalization.CultureInfo.InvariantCulture); }
            catch { return def; }
        }

        public static string Serialize(object o)
        {
            return NewSerializer().Serialize(o);
        }

        public static T Deserialize<T>(string json)
        {
            // Unlike ParseObject, this throws on invalid JSON.
            return NewSerializer().Deserialize<T>(json);
        }
    }
}
