/*
 * Keeps a tree of keyed models mirroring a structured value and notifies subscribers of updates
 * and removals. The public ProcessUpdate walks a key path down the tree and applies the value at
 * its end through Update, UpdateChild and RemoveChild. It then calls ResetFlagsAndRemove to unlink
 * nodes marked removed and clear per-update marks. A bubbling node silences notifications beneath
 * it and fires one Update itself. Static presets give newly constructed models flags and
 * subscriber lists.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace PrideRen.StreamSerialization.LuasrvModel
{
	using Collections;
	using LoggingModule;
	using DebugTools;

	public enum TriggerType
	{
		New,
		Remove,
		Update
	}

	public partial class LuasrvModel<T, TE> : IDebug where T : class, ILuasrvModelContainer<T>
	{
		/// <summary>
		/// Bubbling collapses a subtree's notifications into one Update fired by the topmost
		/// bubbling node.
		/// </summary>
		public const int FlagBubbles = 0x1;
		public const int FlagUnremovable = 0x2;
		public const int FlagKeyFromId = 0x4;
		/// <summary>
		/// Updated, Removed, Created and Processed are per-update marks cleared by
		/// ResetFlagsAndRemove after each pass.
		/// </summary>
		public const int FlagUpdated = 0x8;
		public const int FlagRemoved = 0x10;
		public const int FlagCreated = 0x20;
		/// <summary>
		/// Set while the subscriber list is still shared with a non-oneshot preset.
		/// </summary>
		public const int FlagGlobalActions = 0x40;
		public const int FlagProcessed = 0x80;

		/// <summary>
		/// Placeholder container for branch nodes and for models constructed with a null container.
		/// </summary>
		public static T DefaultContainer;
		public static LuasrvModel<T, TE> DefaultModel;

		private string key;
		private int flags;
		private T container;
		private LuasrvModel<T, TE> parent;
		private ChildNode<T, TE> childs;
		private SubscribeNode<T, TE> subscribes;

		private static char[] PathSeparators = new char[] { ':' };
		private const char PathSeparator = ':';

		/// <summary>
		/// Static per closed generic type, so all models with the same type arguments share this
		/// list.
		/// </summary>
		private static PresetNode<T, TE> Presets = null;

		public LuasrvModel(string key, T container, LuasrvModel<T, TE> parent, bool keyFromId)
		{
			if (key == null || key.Length < 1)
			{
				throw new ArgumentException("LuasrvModel.Ctor: Key can't be null or empty!");
			}

			flags = 0;
			if (keyFromId)
			{
				flags |= FlagKeyFromId;
			}

			this.parent = parent;
			if (parent != null)
			{
				// Prepended, so a parent's newest child is found and visited first.
				parent.childs = new ChildNode<T, TE>(this, parent.childs);
			}

			this.key = key;
			this.container = container != null ? container : DefaultContainer;
			childs = null;
			subscribes = null;
			// Runs last so preset flags are OR'd onto the key-from-id bit and a preset's
			// subscriber list replaces the null just set.
			ApplyPreset();
		}

		public LuasrvModel<T, TE> this[string key]
		{
			get
			{
				LuasrvModel<T, TE> model = ChildNode<T, TE>.Find(key, childs);
				return model != null ? model : DefaultModel;
			}
		}

		public T Container { get { return container; } }
		public ChildNode<T, TE> Childs { get { return childs; } }
		public bool IsRoot { get { return parent == null; } }
		public LuasrvModel<T, TE> Parent { get { return parent; } }
		public string Key { get { return key; } }
		public int Flags { get { return flags; } }
		public bool Unremovable { get { return (flags & FlagUnremovable) != 0; } set { if (value) flags |= FlagUnremovable; else flags &= ~FlagUnremovable; } }
		public bool Bubbles { get { return (flags & FlagBubbles) != 0; } set { if (value) flags |= FlagBubbles; else flags &= ~FlagBubbles; } }

		public static bool Preset(string path, bool bubbles = false, bool unremovable = false, bool oneshot = true)
		{
			if (path == null) return false;
			// Separators are trimmed from both ends, so ":a:b:" and "a:b" name one preset; a path
			// of only separators becomes empty and is rejected.
			path = path.Trim(PathSeparators);
			if (path.Length < 1) return false;

			PresetNode<T, TE> node = PresetNode<T, TE>.Find(path, Presets);
			if (node == null)
			{
				Presets = new PresetNode<T, TE>(path, bubbles, unremovable, oneshot, Presets);
				return true;
			}
			node.bubbles = bubbles;
			node.unremovable = unremovable;
			node.oneshot = oneshot;
			return true;
		}

		public static bool RemovePreset(string path)
		{
			if (path == null) return false;
			path = path.Trim(PathSeparators);
			if (path.Length < 1) return false;

			PresetNode<T, TE> node = PresetNode<T, TE>.Find(path, Presets);
			if (node == null) return false;
			Presets = PresetNode<T, TE>.Remove(path, Presets);
			return true;
		}

		public static bool Subscribe(string path, Action<TriggerType, LuasrvModel<T, TE>, TE> callback, bool oneshot = true)
		{
			if (path == null) return false;
			path = path.Trim(PathSeparators);
			if (path.Length < 1 || callback == null) return false;

			PresetNode<T, TE> node = PresetNode<T, TE>.Find(path, Presets);
			// A new preset gets bubbling and unremovable off; oneshot only takes effect when the
			// preset is created here.
			if (node == null)
			{
				node = Presets = new PresetNode<T, TE>(path, false, false, oneshot, Presets);
			}
			node.subscribes = new SubscribeNode<T, TE>(callback, node.subscribes);
			return node.subscribes != null;
		}

		public static bool Unsubscribe(string path, Action<TriggerType, LuasrvModel<T, TE>, TE> callback)
		{
			if (path == null) return false;
			path = path.Trim(PathSeparators);
			if (path.Length < 1 || callback == null) return false;

			PresetNode<T, TE> node = PresetNode<T, TE>.Find(path, Presets);
			if (node == null) return true;
			if (node.subscribes == null) return true;
			node.subscribes = SubscribeNode<T, TE>.Remove(callback, node.subscribes);
			return true;
		}

		/// <summary>
		/// Subscribes to node changes
		/// </summary>
		/// <param name="callback">Specialized method</param>
		/// <returns>True on success</returns>
		public bool Subscribe(Action<TriggerType, LuasrvModel<T, TE>, TE> callback)
		{
			if (callback == null) return false;

			if (SubscribeNode<T, TE>.Find(callback, subscribes) != null)
				return false;

			if ((flags & FlagGlobalActions) != 0)
			{
				// The shared list is copied and the flag cleared, so this model's edits never
				// touch the preset or other models using that list; the copy is in reverse order.
				subscribes = SubscribeNode<T, TE>.Clone(subscribes);
				flags &= ~FlagGlobalActions;
			}

			subscribes = new SubscribeNode<T, TE>(callback, subscribes);
			return subscribes != null;
		}

		/// <summary>
		/// Unsubscribes from node
		/// </summary>
		/// <param name="callback">Specialized method</param>
		/// <returns>True on success</returns>
		public bool Unsubscribe(Action<TriggerType, LuasrvModel<T, TE>, TE> callback)
		{
			if (callback == null) return false;

			if (SubscribeNode<T, TE>.Find(callback, subscribes) == null)
				return false;

			if ((flags & FlagGlobalActions) != 0)
			{
				subscribes = SubscribeNode<T, TE>.Clone(subscribes);
				flags &= ~FlagGlobalActions;
			}

			subscribes = SubscribeNode<T, TE>.Remove(callback, subscribes);
			return true;
		}

		/// <summary>
		/// Processes model update from json
		/// </summary>
		/// <param name="path">Json path</param>
		/// <param name="value">Updated value or null</param>
		public void ProcessUpdate(List<T> path, T value, TE extra)
		{
			// E.g. path ["a", "b"] finds child a, then its child b, and applies value to b through
			// Update.
			ProcessUpdate(path, 0, value, extra, false);
			// Must follow the walk: RemoveChild only marks nodes, and leftover Updated marks would
			// make the next collection update keep children it should drop.
			ResetFlagsAndRemove();
		}

		/// <summary>
		/// Find model by key and flags
		/// </summary>
		/// <param name="callback">Callback for founded models</param>
		/// <param name="key">Key to find (no key will find only by flags or all models)</param>
		/// <param name="flags">Flags to find with</param>
		public void Find(Action<LuasrvModel<T, TE>> callback, string key = null, int flags = 0)
		{
			// A null or empty key matches any model; a non-zero mask matches when any of its bits
			// is set, e.g. FlagUpdated | FlagRemoved matches a node with only FlagRemoved.
			bool valid = key == null || key.Length < 1 || this.key.Equals(key);
			valid &= flags == 0 || (this.flags & flags) != 0;

			if (valid)
			{
				callback(this);
			}
			if (childs == null) return;
			for (ChildNode<T, TE> it = childs; it != null; it = it.Next)
			{
				LuasrvModel<T, TE> child = it.model;
				if (child != null)
				{
					child.Find(callback, key, flags);
				}
			}
		}

		/// <summary>
		/// Builds path for this model
		/// </summary>
		/// <returns>Model path</returns>
		public string Path()
		{
			StringBuilder builder = new StringBuilder();
			BuildPath(builder);
			return builder.ToString();
		}

		/// <summary>
		/// Clone this model with childs
		/// </summary>
		/// <param name="cloneParent">Parent model for clone</param>
		/// <returns>Cloned model</returns>
		public LuasrvModel<T, TE> Clone(LuasrvModel<T, TE> cloneParent = null)
		{
			// Only the key-from-id flag is carried over; other flags and subscribers come only
			// from presets the constructor applies, and the clone is prepended to cloneParent's
			// children.
			LuasrvModel<T, TE> clone = new LuasrvModel<T, TE>(
				key,
				container,
				cloneParent,
				(flags & FlagKeyFromId) != 0);
			// Each cloned child is prepended, so the clone's child order is the reverse of the
			// source's.
			for (ChildNode<T, TE> it = childs; it != null; it = it.Next)
			{
				LuasrvModel<T, TE> child = it.model;
				if (child != null)
				{
					child.Clone(clone);
				}
			}

			return clone;
		}

		/// <summary>
		/// Internal LuasrvModel method to check keys of collections,
		///  if collection has flag FlagKeyFromID true, then it must have childs
		///  keys after "id" key for ids of every collection node.
		///  For example:
		///  	MDL
		///  		CL ("Table1")
		///  			Flags.Unremovable
		///  			Flags.FlagBubbles
		///  			id ("row1")
		///  				data1 (123)
		///  			id ("row2")
		///  				data2 (456)
		///  			id ("row3")
		///  				data3 (789)
		/// </summary>
		/// <returns>True - model (collections) valid, false - invalid</returns>
		public bool CheckCollections()
		{
			// A key ending in "CL" needs FlagKeyFromId; the first failure is logged with this
			// model's path and stops the walk.
			if (key.EndsWith("CL", StringComparison.Ordinal) && (flags & FlagKeyFromId) == 0)
			{
				Logs.Add("Is CL but not set FlagKeyFromId", Path());
				return false;
			}
			if (childs == null)
			{
				return true;
			}
			// Leaves already passed; a node with children directly under a key-from-id collection
			// must have an "id" child.
			if (parent != null && ((parent.flags & FlagKeyFromId) != 0))
			{
				LuasrvModel<T, TE> id = ChildNode<T, TE>.Find("id", childs);
				if (id == null)
				{
					Logs.Add("Can't find id", Path());
					return false;
				}
			}
			for (ChildNode<T, TE> it = childs; it != null; it = it.Next)
			{
				LuasrvModel<T, TE> child = it.model;
				if (child != null)
				{
					if (!child.CheckCollections())
					{
						return false;
					}
				}
			}
			return true;
		}

		private void ProcessUpdate(List<T> path, int depth, T value, TE extra, bool parentBubbles)
		{
			string key = null;
			int maxDepth = 0;
			if (path != null)
			{
				// Path elements become keys through ToString; once depth reaches the path length
				// the key stays null and the value applies here.
				maxDepth = path.Count;
				if (depth < maxDepth)
				{
					T json = path[depth];
					key = json.ToString();
				}
			}
			if (key != null)
			{
				LuasrvModel<T, TE> node = ChildNode<T, TE>.Find(key, childs);
				if (node == null)
				{
					// Missing intermediate segment: an empty child is created so the walk can go
					// on, and this node's value becomes the placeholder.
					if (maxDepth - 1 != depth)
					{
						Logs.AddFormat("Create child from path {0} with key: {1}", LoggerLevel.WARNING, path.DumpToString(true, PathSeparator), key);
						container = DefaultContainer;
						node = AddChild(key, null, extra, parentBubbles);
					}
					else
					{
						// At the last segment a missing child is created only for a real value;
						// removing something absent needs nothing.
						if (value != null && value.HasRealValue)
						{
							container = DefaultContainer;
							AddChild(key, value, extra, parentBubbles);
						}
						return;
					}
				}
				// If this node or an ancestor bubbles, the child is marked processed and descends
				// with bubbling on.
				bool bubbles = (flags & FlagBubbles) != 0;
				if (parentBubbles || bubbles)
				{
					node.flags |= FlagProcessed;
				}
				node.ProcessUpdate(path, depth + 1, value, extra, parentBubbles || bubbles);
				if (bubbles)
				{
					Trigger(TriggerType.Update, this, extra);
				}
			}
			else
			{
				Update(value, extra, parentBubbles);
			}
		}

		private void ResetFlagsAndRemove()
		{
			// The unlinked node still points to its successor, so the parent's loop over its
			// children keeps walking after this removal.
			if (parent != null && (flags & FlagUnremovable) == 0 && (flags & FlagRemoved) != 0)
			{
				parent.childs = ChildNode<T, TE>.Remove(key, parent.childs);
			}
			flags &= ~FlagUpdated;
			flags &= ~FlagCreated;
			flags &= ~FlagRemoved;
			flags &= ~FlagProcessed;
			if (childs == null) return;
			for (ChildNode<T, TE> it = childs; it != null; it = it.Next)
			{
				LuasrvModel<T, TE> child = it.model;
				if (child != null)
				{
					child.ResetFlagsAndRemove();
				}
			}
		}

		private LuasrvModel<T, TE> RemoveChild(string updateKey, T updateValue, TE extra, bool parentBubbles)
		{
			// In a key-from-id collection the value's id, when present, replaces the key, so items
			// match by id rather than position.
			if (updateValue != null && (flags & FlagKeyFromId) != 0)
			{
				string id = updateValue.GetId;
				if (id != null)
				{
					updateKey = id;
				}
			}

			if (updateKey == null || updateKey.Length < 1)
			{
				Logs.Add("LuasrvModel.RemoveChild: key is null!!!", updateValue);
				return null;
			}

			if (childs == null)
			{
				return null;
			}
			LuasrvModel<T, TE> child = ChildNode<T, TE>.Find(updateKey, childs);
			if (child != null)
			{
				// Only marked here; unlinking waits for ResetFlagsAndRemove, so loops over child
				// lists stay valid.
				child.flags |= FlagRemoved;
				bool bubbles = parentBubbles || (flags & FlagBubbles) != 0;
				// Without bubbling, a null or non-real value announces removal of the whole
				// subtree below the child.
				if (!bubbles)
				{
					if (updateValue == null || !updateValue.HasRealValue)
					{
						child.TriggerRemoveChilds(extra);
					}
				}
				// Recurses into the removal value's items; true means the child is the topmost
				// bubbling node and reports once.
				if (child.ProcessChilds(child.RemoveChild, updateValue, extra, bubbles))
				{
					child.Trigger(TriggerType.Remove, child, extra);
				}
			}
			flags |= FlagProcessed;
			// Fires even when no child matched, in which case subscribers receive a null model.
			if (!parentBubbles)
			{
				Trigger(TriggerType.Remove, child, extra);
			}
			return child;
		}

		private LuasrvModel<T, TE> UpdateChild(string updateKey, T updateValue, TE extra, bool parentBubbles)
		{
			if (updateValue != null && (flags & FlagKeyFromId) != 0)
			{
				string id = updateValue.GetId;
				if (id != null)
				{
					updateKey = id;
				}
			}

			if (updateKey == null || updateKey.Length < 1)
			{
				Logs.Add("LuasrvModel.UpdateChild: key is null!!!", updateValue);
				return null;
			}

			bool triggerValue = true;
			LuasrvModel<T, TE> child = ChildNode<T, TE>.Find(updateKey, childs);
			if (child != null)
			{
				// A null or non-real value removes the child; RemoveChild sends the notices, so
				// none is sent from here.
				if (updateValue == null || !updateValue.HasRealValue)
				{
					RemoveChild(child.key, updateValue, extra, parentBubbles);
					flags |= FlagProcessed;
					triggerValue = false;
				}
				else if (updateValue.IsCollection)
				{
					bool triggerValues = false;
					if (child.ProcessChilds(child.UpdateChild, updateValue, extra, parentBubbles || (flags & FlagBubbles) != 0))
					{
						triggerValues = true;
					}
					// Children the collection did not name lack FlagUpdated and are removed, so
					// the child set is replaced: old a, b, c with update {a, c} loses b.
					if (child.RemoveNotProcessedChilds(extra, parentBubbles || (child.flags & FlagBubbles) != 0) || (child.flags & FlagProcessed) != 0)
					{
						triggerValues = (child.flags & FlagBubbles) != 0;
						flags |= FlagProcessed;
					}
					else
					{
						// Nothing changed below the child, so this node reports nothing.
						triggerValue = false;
					}
					if (triggerValues)
					{
						child.Trigger(TriggerType.Update, child, extra);
					}
				}
				else if (child.childs != null || !updateValue.Equals(child.container))
				{
					if (!parentBubbles && child.childs != null)
					{
						child.TriggerRemoveChilds(extra);
					}
					child.childs = null;
					child.container = updateValue;
					flags |= FlagProcessed;
					child.flags |= FlagUpdated;
					if (!parentBubbles)
					{
						child.Trigger(TriggerType.Update, child, extra);
					}
				}
				else
				{
					triggerValue = false;
				}
			}
			else
			{
				child = AddChild(updateKey, updateValue, extra, parentBubbles);
				flags |= FlagProcessed;
				triggerValue = false;
			}
			if (child != null)
			{
				// Every child handled here is marked, unchanged ones too, so the caller's
				// RemoveNotProcessedChilds keeps them.
				child.flags |= FlagUpdated;
			}
			if (!parentBubbles && triggerValue)
			{
				Trigger(TriggerType.Update, child, extra);
			}
			return child;
		}

		private void Update(T updateValue, TE extra, bool parentBubbles)
		{
			// A null value removes the node, as a Null or false one does.
			if (updateValue != null && updateValue.IsCollection)
			{
				if (ProcessChilds(UpdateChild, updateValue, extra, parentBubbles))
				{
					Trigger(TriggerType.Update, this, extra);
				}
			}
			else
			{
				// The root has no parent, so there a null or non-real value falls through to the
				// branches below.
				if (parent != null && (updateValue == null || !updateValue.HasRealValue))
				{
					parent.RemoveChild(key, updateValue, extra, parentBubbles);
				}
				else if (container != null && container.Equals(updateValue))
				{
					return;
				}
				else
				{
					childs = null;
					container = updateValue;
					flags |= FlagUpdated;
					if (!parentBubbles)
					{
						Trigger(TriggerType.Update, this, extra);
					}
				}
			}
		}

		private bool ProcessChilds(Func<string, T, TE, bool, LuasrvModel<T, TE>> childAction, T updateValue, TE extra, bool parentBubbles)
		{
			bool processed = false;
			if (childAction == null || updateValue == null || !updateValue.IsCollection)
			{
				return processed;
			}

			// List items are keyed by index, "0", "1" and so on, dictionary entries by their keys;
			// a value with both walks both.
			bool bubbles = (flags & FlagBubbles) != 0;
			if (updateValue.ListValue != null)
			{
				List<T> jList = updateValue.ListValue;
				int count = jList.Count;
				for (int i = 0; i < count; ++i)
				{
					childAction(i.ToString(), jList[i], extra, parentBubbles || bubbles);
					processed = true;
				}
			}

			if (updateValue.DictionaryValue != null)
			{
				foreach (KeyValuePair<string, T> item in updateValue.DictionaryValue)
				{
					childAction(item.Key, item.Value, extra, parentBubbles || bubbles);
					processed = true;
				}
			}

			// True only when items were handled, this node bubbles and no ancestor does, so the
			// caller fires a single aggregated event; e.g. a bubbling node with no bubbling
			// ancestors and three list items gives true.
			if (processed && bubbles && !parentBubbles)
			{
				return true;
			}
			return false;
		}

		private void Trigger(TriggerType type, LuasrvModel<T, TE> model, TE extra)
		{
			if (subscribes == null) return;

			// Newest subscriber first unless the list was cloned; model may be the child a change
			// concerns rather than this node.
			for (SubscribeNode<T, TE> i = subscribes; i != null; i = i.Next)
			{
				Action<TriggerType, LuasrvModel<T, TE>, TE> action = i.callback;
				if (action != null)
				{
					action(type, model, extra);
				}
			}
		}

		private bool RemoveNotProcessedChilds(TE extra, bool parentBubbles)
		{
			if (childs == null) return false;
			bool removedChilds = false;
			for (ChildNode<T, TE> it = childs; it != null; it = it.Next)
			{
				LuasrvModel<T, TE> child = it.model;
				if (child != null)
				{
					if ((child.flags & FlagUpdated) == 0)
					{
						RemoveChild(child.key, null, extra, parentBubbles);
						removedChilds = true;
					}
				}
			}
			return removedChilds;
		}

		private void TriggerRemoveChilds(TE extra)
		{
			if (childs == null) return;

			// Each node's subscribers hear about each of its own children, depth first, and every
			// descendant is marked removed.
			for (ChildNode<T, TE> it = childs; it != null; it = it.Next)
			{
				LuasrvModel<T, TE> child = it.model;
				if (child != null)
				{
					child.flags |= FlagRemoved;
					Trigger(TriggerType.Remove, child, extra);
					child.TriggerRemoveChilds(extra);
				}
			}
		}

		private void ApplyPreset()
		{
			string removePreset = null;

			// Presets are scanned newest first and only the first one ComparePath accepts is
			// applied.
			for (PresetNode<T, TE> i = Presets; i != null; i = i.Next)
			{
				string path = i.path;
				if (path == null || path.Length < 1) continue;
				if (ComparePath(path, -1))
				{
					subscribes = i.subscribes;
					if (i.bubbles) flags |= FlagBubbles;
					if (i.unremovable) flags |= FlagUnremovable;
					// A oneshot preset is consumed by the first model it matches, so its list is
					// no longer reachable through presets; otherwise the list stays shared and
					// FlagGlobalActions marks it.
					if (i.oneshot) removePreset = path;
					if (i.subscribes != null && !i.oneshot) flags |= FlagGlobalActions;
					break;
				}
			}

			if (removePreset != null)
			{
				Presets = PresetNode<T, TE>.Remove(removePreset, Presets);
			}
		}

		private void BuildPath(StringBuilder path)
		{
			if (parent != null)
			{
				parent.BuildPath(path);
				path.Append(PathSeparator);
			}
			path.Append(key);
		}

		public List<DebugLine> ToDebug(int depth = 0)
		{
			List<DebugLine> lines = new List<DebugLine>();
			string keyText = string.Format("\"{0}\"", Key);
			string flagsText = null;
			if (flags != 0)
			{
				StringBuilder builder = new StringBuilder();
				builder.Append(" [");
				if ((flags & FlagBubbles) != 0) builder.Append('B');
				if ((flags & FlagUnremovable) != 0) builder.Append('=');
				if ((flags & FlagKeyFromId) != 0) builder.Append('K');
				if ((flags & FlagUpdated) != 0) builder.Append('U');
				if ((flags & FlagRemoved) != 0) builder.Append('R');
				if ((flags & FlagCreated) != 0) builder.Append('C');
				if ((flags & FlagGlobalActions) != 0) builder.Append('G');
				if ((flags & FlagProcessed) != 0) builder.Append('P');
				builder.Append(']');
				flagsText = builder.ToString();
			}
			// A value line appears only for a real container, not the placeholder; a node with
			// children adds Opening and Closing lines around them, so one with both shows twice.
			if (container != null && container != DefaultContainer)
			{
				lines.Add(new DebugLine(keyText, string.Format("{0}{1}", container, flagsText), depth));
			}
			if (childs == null)
			{
				return lines;
			}
			lines.Add(new DebugLine(string.Format("{0}{1}", keyText, flagsText), depth, ViewMode.Opening));
			for (ChildNode<T, TE> node = childs; node != null; node = node.Next)
			{
				LuasrvModel<T, TE> child = node.model;
				if (child != null)
				{
					lines.AddRange(child.ToDebug(depth + 1));
				}
				else
				{
					lines.Add(new DebugLine("null", depth, ViewMode.Standard));
				}
			}
			lines.Add(new DebugLine(keyText, depth, ViewMode.Closing));
			return lines;
		}
	}
}
