using System;

namespace PrideRen.StreamSerialization.LuasrvModel
{
	public partial class LuasrvModel<T, TE>
	{
		/// <summary>
		/// Creates a child under key: a collection value fills it with children (under a key ending
		/// in "CL" they are keyed by their "id"), a scalar becomes its container, null makes an
		/// empty node; a value without a real value (Null, false) adds nothing. The new node's and
		/// this node's subscribers get New, unless a bubbling parent reports the change.
		/// </summary>
		private LuasrvModel<T, TE> AddChild(string key, T value, TE extra, bool parentBubbles)
		{
			if (value != null && !value.HasRealValue)
			{
				return null;
			}

			bool isCollection = value != null && value.IsCollection;
			LuasrvModel<T, TE> child = new LuasrvModel<T, TE>(key, isCollection ? null : value, this, key.EndsWith("CL", StringComparison.Ordinal));
			child.flags |= FlagCreated;
			if (isCollection)
			{
				child.ProcessChilds(child.UpdateChild, value, extra, parentBubbles);
			}

			if (!parentBubbles)
			{
				child.Trigger(TriggerType.New, child, extra);
				Trigger(TriggerType.New, child, extra);
			}
			return child;
		}

		/// <summary>
		/// True when path, up to end (-1: all of it), is this node's Path(); compared from the end,
		/// key by key up the parents.
		/// </summary>
		private bool ComparePath(string path, int end)
		{
			if (end < 0)
			{
				end = path.Length;
			}
			int start = end - key.Length;
			if (start < 0 || string.CompareOrdinal(path, start, key, 0, key.Length) != 0)
			{
				return false;
			}
			if (parent == null)
			{
				return start == 0;
			}
			return start > 0 && path[start - 1] == PathSeparator && parent.ComparePath(path, start - 1);
		}
	}
}
