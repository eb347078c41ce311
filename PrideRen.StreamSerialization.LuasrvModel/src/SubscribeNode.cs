/*
 * Singly linked list of subscriber callbacks; Find and Remove compare delegates by equality, and
 * each acts on the first match only.
 */
using System;

namespace PrideRen.StreamSerialization.LuasrvModel
{
	using Collections;

	public class SubscribeNode<T, TE> : IListNode<SubscribeNode<T, TE>> where T : class, ILuasrvModelContainer<T>
	{
		public Action<TriggerType, LuasrvModel<T, TE>, TE> callback;

		private SubscribeNode<T, TE> next;

		public SubscribeNode(Action<TriggerType, LuasrvModel<T, TE>, TE> callback, SubscribeNode<T, TE> next = null)
		{
			this.next = next;
			this.callback = callback;
		}

		public SubscribeNode<T, TE> Next { get { return next; } }

		public static SubscribeNode<T, TE> Find(Action<TriggerType, LuasrvModel<T, TE>, TE> callback, SubscribeNode<T, TE> node)
		{
			for (SubscribeNode<T, TE> i = node; i != null; i = i.next)
			{
				if (callback == i.callback)
				{
					return i;
				}
			}
			return null;
		}

		public static SubscribeNode<T, TE> Remove(Action<TriggerType, LuasrvModel<T, TE>, TE> callback, SubscribeNode<T, TE> node)
		{
			SubscribeNode<T, TE> prev = null;
			for (SubscribeNode<T, TE> i = node; i != null; i = i.next)
			{
				if (callback == i.callback)
				{
					if (prev == null)
					{
						// First node matched, so the list continues from its successor.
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

		/// <summary>
		/// Builds a new chain holding the same callbacks; because each copy is prepended the order
		/// is reversed, e.g. A, B, C becomes C, B, A, which changes the order Trigger calls them.
		/// </summary>
		public static SubscribeNode<T, TE> Clone(SubscribeNode<T, TE> node)
		{
			SubscribeNode<T, TE> clone = null;
			for (SubscribeNode<T, TE> i = node; i != null; i = i.next)
			{
				clone = new SubscribeNode<T, TE>(i.callback, clone);
			}
			return clone;
		}
	}
}
