/*
 * Debug helpers: a null check that logs through Logs.AddFormat, readable C#-style type names, and
 * a join of a sequence's items into one string. IsNull and the recursion inside TypeToString both
 * use TypeToString to produce the names they print.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using PrideRen.Threading;
using PrideRen.EventModel;
using System.Reflection;

namespace PrideRen.DebugTools
{
	public static class DebugToolsExtentions
	{
		/// <summary>
		/// Keys are matched as substrings of the lower-cased name; uint32 also contains int32, but
		/// either replacement gives uint, and the same holds for ulong and ushort.
		/// </summary>
		static readonly Dictionary<string,string> DctReplaces = new Dictionary<string,string> {
			{ "single", "float" },
			{ "boolean", "bool" },
			{ "uint32", "uint" },
			{ "int32", "int" },
			{ "uint64", "ulong" },
			{ "int64", "long" },
			{ "uint16", "ushort" },
			{ "int16", "short" }};

		/// <summary>
		/// Returns true and logs for null, e.g. In &lt;Foo&gt; 'bar': &lt;String&gt; 'x' is null!;
		/// for a non-nullable value type T the result is never true.
		/// </summary>
		public static bool IsNull<T>(this T targetVar, string varName, Type reporterType, string reporterName = null) {
			var isNull = targetVar == null;
			if (isNull) {
				Logs.AddFormat("In <{0}>{1}: <{2}> '{3}' is null!", reporterType.TypeToString(),
					!string.IsNullOrEmpty(reporterName) ? " '" + reporterName + "'" : string.Empty,
					typeof(T).TypeToString(), varName);
			}
			return isNull;
		}

		public static string AsSign(this bool flag) {
			return flag ? "+" : "-";
		}

		public static string TypeToString(this Type type, bool onlyNonGenericPart = false) {
			if (type == null) {
				return string.Empty;
			}
			if (!type.IsGenericType) {
				var name = type.Name;
				// Only primitives get C# keywords: Int32 becomes int, while String and Int32[]
				// keep their names because they are not primitive.
				if (type.IsPrimitive) {
					name = name.ToLower();
					foreach (var replace in DctReplaces) {
						if (name.IndexOf(replace.Key) >= 0) {
							name = name.Replace(replace.Key, replace.Value);
						}
					}
				}
				return name;
			}
			else {
				var name = type.Name;
				var indexOfTag = name.IndexOf('`');
				// Generic type names end in a backtick and arity, which is cut off; Dictionary`2
				// becomes Dictionary. A nested type of a generic, such as List<int>.Enumerator, has
				// none and keeps its name.
				StringBuilder sb = new StringBuilder(indexOfTag >= 0 ? name.Substring(0, indexOfTag) : name);
				if (onlyNonGenericPart) {
					return sb.ToString();
				}
				sb.Append("<");
				var types = type.GetGenericArguments();
				for (var i = 0; i < types.Length; i++) {
					if (i > 0) {
						sb.Append(", ");
					}
					// Arguments are rendered recursively, so Dictionary<string, List<int>> prints
					// as Dictionary<String, List<int>>.
					sb.Append(types[i].TypeToString());
				}
				sb.Append(">");
				return sb.ToString();
			}
		}

		public static string DumpToString<T>(this IEnumerable<T> enumerable, bool inline = false, char separator = ':') {
			StringBuilder sb = new StringBuilder();
			var enumerator = enumerable.GetEnumerator();
			while(enumerator.MoveNext()) {
				T item = enumerator.Current;
				sb.Append(item != null ? item.ToString() : "null");
				if (inline) {
					sb.Append(separator);
				} else {
					sb.AppendLine();
				}
			}
			enumerator.Dispose();
			// Drops the trailing separator so items 1, 2, 3 give 1:2:3; the line form keeps its
			// final newline, and an empty sequence gives an empty string.
			if (inline && sb.Length > 0) {
				sb.Length -= 1;
			}
			return sb.ToString();
		}
	}
}
