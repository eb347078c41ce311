namespace PrideRen.StreamSerialization
{
	using PrideRen.StreamSerialization.TreeNodeContainer;
	using System.Collections.Generic;

	public partial class TreeNodeStreamSerializer
	{
		/// <summary>
		/// Mirrors DesrializationCallback: a scalar goes through the buffer, a list or dictionary
		/// element by element back through the registry, under its index or key.
		/// </summary>
		public SerializationState SerializationCallback(IStreamComposer streamComposer, ref object serializable)
		{
			// Every node is written by this one callback: scalars through Commons.PutValue or the
			// buffer, containers by handing each child back to the registry.
			var treeNode = (TreeNode)serializable;
			switch (treeNode.NodeType)
			{
				case TreeNodeType.Null:
				{
					// A null node has no value of its own, so the buffer is marked null before
					// AddValue writes it.
					buffer.SetNullValue();
					streamComposer.AddValue();
					break;
				}
				case TreeNodeType.Boolean:
				{
					Commons.PutValue(streamComposer, treeNode.BoolValue);
					break;
				}
				case TreeNodeType.Long:
				{
					Commons.PutValue(streamComposer, treeNode.LongValue);
					break;
				}
				case TreeNodeType.Double:
				{
					Commons.PutValue(streamComposer, treeNode.DoubleValue);
					break;
				}
				case TreeNodeType.String:
				{
					Commons.PutValue(streamComposer, treeNode.StringValue);
					break;
				}
				case TreeNodeType.List:
				{
					List<TreeNode> list = treeNode.ListValue;
					streamComposer.AddListBegin(list);
					for (int i = 0, count = list.Count; i < count; i++)
					{
						// The key is cleared so that one left by an enclosing dictionary does not
						// also label a list element, which goes under its index alone.
						buffer.key.Clear();
						buffer.index = i;
						// Each child re-enters the registry, so nested lists and dictionaries come
						// back through this callback.
						Serialization.Serialize<TreeNode>(streamComposer, list[i]);
					}
					streamComposer.AddListEnd();
					break;
				}
				case TreeNodeType.Dictionary:
				{
					Dictionary<string, TreeNode> dictionary = treeNode.DictionaryValue;
					streamComposer.AddObjectBegin(dictionary);
					foreach (KeyValuePair<string, TreeNode> pair in dictionary)
					{
						buffer.key.Set(pair.Key);
						Serialization.Serialize<TreeNode>(streamComposer, pair.Value);
					}
					streamComposer.AddObjectEnd();
					break;
				}
			}
			// Scalars report ExitFromContainer as well as containers do.
			return SerializationState.ExitFromContainer;
		}
	}
}
