/*
 * Singly linked list node storing settings and subscribers that a model created at a matching path
 * picks up; Find and Remove act on the first node whose path equals the given string.
 */
namespace PrideRen.StreamSerialization.LuasrvModel
{
	using Collections;

	public class PresetNode<T, TE> : IListNode<PresetNode<T, TE>> where T : class, ILuasrvModelContainer<T>
	{
		public bool unremovable;
		public bool bubbles;
		public bool oneshot;
		public string path;
		/// <summary>
		/// Handed to matching models as their subscriber list, shared rather than copied.
		/// </summary>
		public SubscribeNode<T, TE> subscribes;

		private PresetNode<T, TE> next;

		public PresetNode(string path, bool bubbles, bool unremovable, bool oneshot, PresetNode<T, TE> next = null)
		{
			subscribes = null;
			this.next = next;
			this.path = path;
			this.bubbles = bubbles;
			this.unremovable = unremovable;
			this.oneshot = oneshot;
		}

		public PresetNode<T, TE> Next { get { return next; } }

		public static PresetNode<T, TE> Find(string path, PresetNode<T, TE> node)
		{
			for (PresetNode<T, TE> i = node; i != null; i = i.next)
			{
				if (path == i.path)
				{
					return i;
				}
			}
			return null;
		}

		public static PresetNode<T, TE> Remove(string path, PresetNode<T, TE> node)
		{
			PresetNode<T, TE> prev = null;
			for (PresetNode<T, TE> i = node; i != null; i = i.next)
			{
				if (path == i.path)
				{
					if (prev == null)
					{
						// Head matched: the list now begins at its successor.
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
			// No match leaves the list unchanged.
			return node;
		}
	}
}
