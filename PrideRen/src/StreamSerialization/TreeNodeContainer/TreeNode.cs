/*
 * Represents a dynamically typed value tree. Each node is null, a boolean, a long, a double, a
 * string, a list of nodes or a string-keyed dictionary of nodes, and nodeType says which field
 * holds the data. Typed getters return a fallback instead of throwing when the type does not
 * match, and the SetValue overloads retag a node in place. Equals compares whole trees by value,
 * ToDebug flattens a tree into indented debug lines, and the helper extensions read typed entries
 * from a dictionary node, with defaults.
 */
using PrideRen.LoggingModule;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;

namespace PrideRen.StreamSerialization.TreeNodeContainer {

	/// <summary>
	/// The serializer is named by a type-name string, so the attribute's CustomSerializerType stays
	/// null.
	/// </summary>
	[StreamSerializable("PrideRen.StreamSerialization.TreeNodeStreamSerializer", false)]
	public class TreeNode: IDebug, ILuasrvModelContainer<TreeNode>, IEquatable<TreeNode> {
		/// <summary>
		/// A new node is Null; list and dictionary nodes come from CreateList, CreateDictionary or
		/// SetValue, not from a constructor.
		/// </summary>
		public TreeNode() {
			nodeType = TreeNodeType.Null;
		}

		public TreeNode(bool boolValue) {
			nodeType = TreeNodeType.Boolean;
			union.boolValue = boolValue;
		}

		public TreeNode(long longValue) {
			nodeType = TreeNodeType.Long;
			union.longValue = longValue;
		}

		public TreeNode(double doubleValue) {
			nodeType = TreeNodeType.Double;
			union.doubleValue = doubleValue;
		}

		public TreeNode(string stringValue) {
			nodeType = TreeNodeType.String;
			this.stringValue = stringValue;
		}

		public bool IsCollection { get { return (nodeType == TreeNodeType.Dictionary) || (nodeType == TreeNodeType.List); } }
		/// <summary>
		/// False for Null and for a Boolean false; true for every other type, including 0, an empty
		/// string and an empty collection.
		/// </summary>
		public bool HasRealValue {
			get {
				if (nodeType == TreeNodeType.Boolean) return union.boolValue;
				return nodeType != TreeNodeType.Null;
			}
		}

		/// <summary>
		/// Reads the "id" entry of a dictionary node as text: a string as it is, a long in decimal,
		/// a double truncated toward zero (42.9 gives "42", -1.5 gives "-1"). Any other type, or no
		/// such entry, gives null.
		/// </summary>
		public string GetId { 
			get {
				TreeNode idValue;
				if (nodeType!=TreeNodeType.Dictionary) {
					return null;
				}
				if (false==dictionaryValue.TryGetValue("id", out idValue)) {
					return null;
				}
				if (idValue.nodeType == TreeNodeType.String) {
					return idValue.stringValue;
				}
				if (idValue.nodeType == TreeNodeType.Long) {
					return idValue.union.longValue.ToString();
				}
				if (idValue.nodeType == TreeNodeType.Double) {
					return ((long)idValue.union.doubleValue).ToString();
				}

				return null;
			}
		}

		public TreeNodeType NodeType { get { return nodeType; } }
		public bool IsNull { get { return nodeType == TreeNodeType.Null; } }

		/// <summary>
		/// Returns the node's own list rather than a copy, so changes made through it change the
		/// node; null when the node is not a List.
		/// </summary>
		public List<TreeNode> ListValue {
			get {
				if (nodeType != TreeNodeType.List) return null;
				return listValue;
			}
		}

		public Dictionary<string, TreeNode> DictionaryValue {
			get {
				if (nodeType != TreeNodeType.Dictionary) return null;
				return dictionaryValue;
			}
		}

		public bool BoolValue {
			get {
				if (nodeType != TreeNodeType.Boolean) return false;
				return union.boolValue;
			}
		}

		/// <summary>
		/// Long and Double read interchangeably here and in IntValue and LongValue. Casts to an
		/// integer drop the fraction, so 3.7 gives 3; any other type gives 0.
		/// </summary>
		public double DoubleValue {
			get {
				if (nodeType == TreeNodeType.Double) return union.doubleValue;
				if (nodeType == TreeNodeType.Long) return union.longValue;
				return 0;
			}
		}

		public int IntValue {
			get {
				if (nodeType == TreeNodeType.Double) return (int)union.doubleValue;
				if (nodeType == TreeNodeType.Long) return (int)union.longValue;
				return 0;
			}
		}

		public long LongValue {
			get {
				if (nodeType == TreeNodeType.Double) return (long)union.doubleValue;
				if (nodeType == TreeNodeType.Long) return union.longValue;
				return 0L;
			}
		}

		public string StringValue {
			get {
				if (nodeType != TreeNodeType.String) return null;
				return stringValue;
			}
		}

		/// <summary>
		/// Always allocates a new empty list, so calling it on an existing list node empties that
		/// node.
		/// </summary>
		public void CreateList() {
			nodeType = TreeNodeType.List;
			listValue = new List<TreeNode>();
		}

		public void CreateDictionary() {
			nodeType = TreeNodeType.Dictionary;
			dictionaryValue = new Dictionary<string, TreeNode>();
		}

		public void SetValue() {
			nodeType = TreeNodeType.Null;
			listValue = null;
			dictionaryValue = null;
		}

		/// <summary>
		/// Each scalar setter clears both collection references. Old scalar fields are left in
		/// place, because the getters check nodeType first.
		/// </summary>
		public void SetValue (string value) {
			nodeType = TreeNodeType.String;
			stringValue = value;
			listValue = null;
			dictionaryValue = null;
		}

		public void SetValue(long value) {
			nodeType = TreeNodeType.Long;
			union.longValue = value;
			listValue = null;
			dictionaryValue = null;
		}

		public void SetValue(double value) {
			nodeType = TreeNodeType.Double;
			union.doubleValue = value;
			listValue = null;
			dictionaryValue = null;
		}

		public void SetValue(bool value) {
			nodeType = TreeNodeType.Boolean;
			union.boolValue = value;
			listValue = null;
			dictionaryValue = null;
		}

		/// <summary>
		/// The list is stored by reference, not copied. A null list gives a List node with no list,
		/// which Equals treats as equal only to another node like it.
		/// </summary>
		public void SetValue(List<TreeNode> list) {
			nodeType = TreeNodeType.List;
			listValue = list;
			dictionaryValue = null;
		}

		public void SetValue(Dictionary<string, TreeNode> dictionary) {
			nodeType = TreeNodeType.Dictionary;
			listValue = null;
			dictionaryValue = dictionary;
		}

		/// <summary>
		/// Shallow copy: both nodes then share the same list or dictionary instance, so editing one
		/// node's collection shows in the other. A null value throws NullReferenceException.
		/// </summary>
		public void SetValue(TreeNode value) {
			nodeType = value.nodeType;
			union = value.union;
			stringValue = value.stringValue;
			dictionaryValue = value.dictionaryValue;
			listValue = value.listValue;
		}

		public bool Equals(TreeNode otherTreeNode) {
			if (ReferenceEquals(otherTreeNode, this)) return true;
			// Nodes of different types are never equal, so TreeNode(1L) and TreeNode(1.0) differ.
			if (otherTreeNode == null || otherTreeNode.nodeType != nodeType) return false;
			switch (nodeType) {
			case TreeNodeType.Null:
				return true;
			case TreeNodeType.Boolean:
				return otherTreeNode.BoolValue == BoolValue;
			case TreeNodeType.String:
				return otherTreeNode.StringValue == StringValue;
			case TreeNodeType.Long:
				return otherTreeNode.LongValue == LongValue;
			case TreeNodeType.Double:
				// Doubles match within an absolute tolerance of 1e-08, so 0.1 + 0.2 equals 0.3
				// here.
				return Math.Abs(otherTreeNode.DoubleValue - DoubleValue) < 1e-08;
			case TreeNodeType.List:
				// Lists match element by element in order, recursing into children; two null
				// elements count as equal.
				if (listValue == null && otherTreeNode.listValue == null) return true;
				if (listValue == null || otherTreeNode.listValue == null) return false;
				var count = listValue.Count;
				if (otherTreeNode.listValue.Count != count) return false;
				for (int i = 0; i != count; ++i) {
					var leftNode = listValue[i];
					var rightNode = otherTreeNode.listValue[i];
					if (leftNode == null && rightNode == null) continue;
					if (leftNode == null || rightNode == null) return false;
					if (!leftNode.Equals(rightNode)) return false;
				}
				break;
			case TreeNodeType.Dictionary:
				if (dictionaryValue == null && otherTreeNode.dictionaryValue == null) return true;
				if (dictionaryValue == null || otherTreeNode.dictionaryValue == null) return false;
				// With equal counts, finding every key of this dictionary in the other with an
				// equal value proves both hold the same keys; order does not matter.
				if (dictionaryValue.Count != otherTreeNode.dictionaryValue.Count) return false;
				using (var enumerator = dictionaryValue.GetEnumerator()) {
					while (enumerator.MoveNext()) {
						var pair = enumerator.Current;
						var key = pair.Key;
						var leftNode = pair.Value;
						TreeNode rightNode;
						if (!otherTreeNode.dictionaryValue.TryGetValue(key, out rightNode)) return false;
						if (leftNode == null && rightNode == null) continue;
						if (leftNode == null || rightNode == null) return false;
						if (!leftNode.Equals(rightNode)) return false;
					}
				}
				break;
			default:
				throw new Exception(string.Format("Equals() Unhandled nodeType '{0}'", nodeType));
			}
			return true;
		}

		/// <summary>
		/// Lets callers holding a TreeNode as an object (LuasrvModel's T) compare by value.
		/// </summary>
		public override bool Equals(object obj) {
			return Equals(obj as TreeNode);
		}

		/// <summary>
		/// Only the type: equal nodes share it, while doubles compare within a tolerance.
		/// </summary>
		public override int GetHashCode() {
			return (int)nodeType;
		}

		public List<DebugLine> ToDebug(int depth = 0)
		{
			var collection = new List<DebugLine>();
			// Only the top-level call wraps a collection in "(Dictionary)" or "(List)" opening and
			// closing lines; a nested collection gets those lines from its key instead.
			var isDepthEqualsZero = (depth==0);
			if (nodeType == TreeNodeType.Dictionary) {
				if (isDepthEqualsZero) {
					collection.Add (new DebugLine("(Dictionary)", depth, ViewMode.Opening));
				}
				using (var enumerator = dictionaryValue.GetEnumerator()) {
					while (enumerator.MoveNext ()) {
						var value = enumerator.Current.Value;
						var str = string.Format("\"{0}\"", enumerator.Current.Key);
						if (value != null && value.IsCollection) {
							collection.Add (new DebugLine(str, depth+1, ViewMode.Opening));
							// Children of a nested collection sit two levels below its key line.
							// For {"a": [1]}, the "a" lines are at depth 1 and the item "0" with
							// value 1 is at depth 3.
							collection.AddRange (value.ToDebug(depth+2));
							collection.Add (new DebugLine(str, depth+1, ViewMode.Closing));
						} else {
							collection.Add (new DebugLine(str, value != null ? value.ToString() : "null", depth+1));
						}
					}
				}
				if (isDepthEqualsZero) {
					collection.Add (new DebugLine("(Dictionary)", depth, ViewMode.Closing));
				}
			} else if (nodeType == TreeNodeType.List) {
				if (isDepthEqualsZero) {
					collection.Add (new DebugLine("(List)", depth, ViewMode.Opening));
				}
				for (int i = 0, count = listValue.Count; i < count; ++i) {
					var value = listValue [i];
					var str = i.ToString();
					if (value != null && value.IsCollection) {
						collection.Add (new DebugLine(str, depth+1, ViewMode.Opening));
						collection.AddRange (value.ToDebug(depth+2));
						collection.Add (new DebugLine(str, depth+1, ViewMode.Closing));
					} else {
						collection.Add (new DebugLine(str, value != null ? value.ToString() : "null", depth+1));
					}
				}
				if (isDepthEqualsZero) {
					collection.Add (new DebugLine("(List)", depth, ViewMode.Closing));
				}
			} else {
				// A scalar at any depth gives one Standard line, with strings wrapped in quotes.
				var str = ToString ();
				if (nodeType == TreeNodeType.String) {
					str = string.Format("\"{0}\"",ToString());
				}
				collection.Add (new DebugLine(str, depth, ViewMode.Standard));
			}
			return collection;
		}

		public override string ToString()
		{
			switch (nodeType) {
			case TreeNodeType.String:
				return stringValue;
			case TreeNodeType.Boolean:
				return BoolValue.ToString();
			case TreeNodeType.Long:
				return LongValue.ToString();
			case TreeNodeType.Double:
				// Formatting uses the current culture, so 1.5 may print as "1,5" on some systems.
				return DoubleValue.ToString(CultureInfo.CurrentCulture);
			case TreeNodeType.Null:
				return "Null";
			case TreeNodeType.Dictionary:
				// Collections print only their size, for example "dictionary[3]" with the quotes
				// included.
				return string.Format("\"dictionary[{0}]\"",dictionaryValue==null ? "null" : dictionaryValue.Count.ToString());
			case TreeNodeType.List:
				return string.Format("\"list[{0}]\"",listValue==null ? "null" : listValue.Count.ToString());
			default:
				return string.Format("Unhandled<{0}>", nodeType);
			}
		}

		private TreeNodeType nodeType;

		/// <summary>
		/// The three value fields overlap at offset 0, so writing one overwrites the others, and
		/// only the field matching nodeType is meaningful.
		/// </summary>
		[StructLayout(LayoutKind.Explicit)]
		private struct UnionStruct {
			[FieldOffset(0)]
			public bool boolValue;
			[FieldOffset(0)]
			public long longValue;
			[FieldOffset(0)]
			public double doubleValue;
		}

		private UnionStruct union;

		private string stringValue;
		private Dictionary<string, TreeNode> dictionaryValue;
		private List<TreeNode> listValue;
	}

	public static class TreeNodeHelper
	{
		/// <summary>
		/// Returns defValue when the node is null, is not a dictionary or lacks the key.
		/// </summary>
		public static TreeNode ExtractNode(this TreeNode node, string key, TreeNode defValue = null) {
			// A key stored with a null node returns null rather than defValue.
			var result = defValue;
			if (null == node)
			{
				return result;
			}
			var dictionary = node.DictionaryValue;
			if (dictionary!=null && dictionary.TryGetValue (key, out result)) {
				return result;
			}
			return defValue;
		}

		/// <summary>
		/// As in the other Extract methods, defValue applies only when the node is null, is not a
		/// dictionary or lacks the key. An entry that is present but of another type yields the
		/// getter's fallback, so a string under the key gives 0, not defValue.
		/// </summary>
		public static int ExtractInt(this TreeNode node, string key, int defValue = 0) {
			if (null == node)
			{
				return defValue;
			}
			var dictionary = node.DictionaryValue;
			TreeNode valueNode;
			if (dictionary!=null && dictionary.TryGetValue (key, out valueNode)) {
				return valueNode.IntValue;
			}
			return defValue;
		}

		public static bool ExtractBool(this TreeNode node, string key, bool defValue = false) {
			if (null == node)
			{
				return defValue;
			}
			var dictionary = node.DictionaryValue;
			TreeNode valueNode;
			if (dictionary!=null && dictionary.TryGetValue (key, out valueNode)) {
				return valueNode.BoolValue;
			}
			return defValue;
		}

		public static double ExtractDouble(this TreeNode node, string key, double defValue = 0) {
			if (null == node)
			{
				return defValue;
			}
			var dictionary = node.DictionaryValue;
			TreeNode valueNode;
			if (dictionary!=null && dictionary.TryGetValue (key, out valueNode)) {
				return valueNode.DoubleValue;
			}
			return defValue;
		}

		/// <summary>
		/// An entry that is present but not a string gives null, even when defValue is set.
		/// </summary>
		public static string ExtractString(this TreeNode node, string key, string defValue = null) {
			if (null == node)
			{
				return defValue;
			}
			var dictionary = node.DictionaryValue;
			TreeNode valueNode;
			if (dictionary!=null && dictionary.TryGetValue (key, out valueNode)) {
				return valueNode.StringValue;
			}
			return defValue;
		}
	}
}
