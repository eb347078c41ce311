/*
 * Serializer for TreeNode that reads any stream value into a generic tree. Plain values are stored
 * directly on the node. Lists and objects are read recursively through Commons.GetList and
 * Commons.GetDictionary, which deserialize each element as another TreeNode through the
 * Serialization registry. Every entry point first points the thread's buffer field at the parser's
 * or composer's buffer, and the callback then reads values from it.
 */
using System.Runtime.CompilerServices;

namespace PrideRen.StreamSerialization
{
	using PrideRen.StreamSerialization.TreeNodeContainer;
	using System;
	using System.Collections.Generic;

	public partial class TreeNodeStreamSerializer : IStreamSerializer
	{
		private static readonly System.Type TargetType = typeof(TreeNode);
		/// <summary>
		/// ThreadStatic, so concurrent threads each hold their own reference; Commons.GetBuffer
		/// refreshes it at every entry point.
		/// </summary>
		[ThreadStatic]
		private static Buffer buffer;

		public TreeNodeStreamSerializer() {}

		public Type GetTargetType()
		{
			return TargetType;
		}

		public void Serialize(IStreamComposer streamComposer, object serializable)
		{
			Commons.GetBuffer(streamComposer, ref buffer);

			if (serializable == null)
			{
				Logs.Add("TreeNodeStreamSerializer.Serialize(): serializable is null.", LoggerLevel.WARNING_WITH_ST);
				// A null node is written as a null value instead of being skipped.
				if (buffer != null)
				{
					buffer.SetNullValue();
					streamComposer.AddValue();
				}

				return;
			}

			if (TargetType != serializable.GetType())
			{
				throw new Exception("Wrong type for Serialize: " + serializable.GetType());
			}

			SerializationCallback(streamComposer, ref serializable);
		}

		public void Update(IStreamParser streamParser, ref object serializable)
		{
			if (serializable == null || TargetType != serializable.GetType())
			{
				throw new Exception(string.Format("Update serializable object is null"));
			}

			Commons.GetBuffer(streamParser, ref buffer);

			ParseValueResult parseResult = streamParser.GetLastValueResult();

			// A value is parsed only if none is pending, so this works both at the start of a
			// stream and when a caller has already parsed the current value.
			if (streamParser.GetLastValueResult() == ParseValueResult.Undefined)
			{
				parseResult = streamParser.ParseValue();
			}

			if (parseResult == ParseValueResult.Error)
			{
				throw new Exception("<TreeNode> Deserialize(): ParseValueResult.Error");
			}

			DesrializationCallback(streamParser, ref serializable);
		}

		public object Deserialize(IStreamParser streamParser)
		{
			Commons.GetBuffer(streamParser, ref buffer);

			ParseValueResult parseResult = streamParser.GetLastValueResult();

			if (streamParser.GetLastValueResult() == ParseValueResult.Undefined)
			{
				parseResult = streamParser.ParseValue();
			}

			if (parseResult == ParseValueResult.Error)
			{
				throw new Exception("<TreeNode> Deserialize(): ParseValueResult.Error");
			}

			object result = null;
			// Passing null makes the callback create the node.
			DesrializationCallback(streamParser, ref result);
			return result;
		}

		public void DesrializationCallback(IStreamParser streamParser, ref object context)
		{
			if (context == null)
			{
				context = new TreeNode();
			}

			var contextAsTreeNode = (TreeNode)context;

			if (contextAsTreeNode == null)
			{
				throw new NullReferenceException("DesrializationCallback() contextAsTreeNode is null");
			}

			ParseValueResult lastValueResult = streamParser.GetLastValueResult();
			// Container starts are dispatched on the parse result; everything else is read
			// according to the buffer's value type.
			if (lastValueResult != ParseValueResult.ListStart && lastValueResult != ParseValueResult.ObjectStart)
			{
				switch (buffer.ValueType)
				{
					case BufferValueType.Null:
					{
						contextAsTreeNode.SetValue();
						break;
					}
					case BufferValueType.Boolean:
					{
						contextAsTreeNode.SetValue(buffer.Boolean);
						break;
					}

					case BufferValueType.Integer:
					{
						contextAsTreeNode.SetValue(buffer.Integer);
						break;
					}

					case BufferValueType.Real:
					{
						contextAsTreeNode.SetValue(buffer.Real);
						break;
					}

					case BufferValueType.String:
					{
						contextAsTreeNode.SetValue(buffer.String);
						break;
					}

					default:
					{
						throw new Exception("Unhandled _buffer.ValueType: " + buffer.ValueType);
					}
				}
			}
			else
			{
				switch (lastValueResult)
				{
					case ParseValueResult.ListStart:
					{
						// Each list element is read by Serialization.Deserialize<TreeNode>, which
						// resolves back to this serializer, so the nesting depth follows the data.
						contextAsTreeNode.SetValue(Commons.GetList<List<TreeNode>, TreeNode>(streamParser, Serialization.Deserialize<TreeNode>));
						break;
					}

					case ParseValueResult.ObjectStart:
					{
						// Object members become string-keyed entries, and a repeated member name
						// makes Dictionary.Add throw.
						contextAsTreeNode.SetValue(Commons.GetDictionary<Dictionary<string, TreeNode>, string, TreeNode>(streamParser, Serialization.Deserialize<TreeNode>));
						break;
					}

					default:
						throw new Exception("Unhandled lastValueResult: " + lastValueResult);
				}
			}
		}
	}
}
