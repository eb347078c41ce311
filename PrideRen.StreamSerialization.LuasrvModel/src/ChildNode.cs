/*
 * Singly linked list node holding one child model; the static helpers search or unlink by key,
 * comparing strings by value and acting only on the first match.
 */
namespace PrideRen.StreamSerialization.LuasrvModel
{
	using Collections;

	public class ChildNode<T, TE> : IListNode<ChildNode<T, TE>> where T : class, ILuasrvModelContainer<T>
	{
		public LuasrvModel<T, TE> model;

		private ChildNode<T, TE> next;

		public ChildNode(LuasrvModel<T, TE> model, ChildNode<T, TE> next = null)
		{
			this.next = next;
			this.model = model;
		}

		public ChildNode<T, TE> Next { get { return next; } }

		public static LuasrvModel<T, TE> Find(string key, ChildNode<T, TE> node)
		{
			for (ChildNode<T, TE> i = node; i != null; i = i.next)
			{
				if (key == i.model.Key)
				{
					return i.model;
				}
			}
			return null;
		}

		public static ChildNode<T, TE> Remove(string key, ChildNode<T, TE> node)
		{
			ChildNode<T, TE> prev = null;
			for (ChildNode<T, TE> i = node; i != null; i = i.next)
			{
				if (key == i.model.Key)
				{
					if (prev == null)
					{
						// The match is the head, so the list now starts at its successor; the
						// unlinked node keeps its own next pointer.
						return node.next;
					}
					else
					{
						prev.next = i.next;
						return node;
					}
				}
				prev = i;
			}
			return node;
		}
	}
}
