namespace PrideRen.StreamSerialization.Codegen
{
	using System;
	using Buffer = PrideRen.StreamSerialization.Buffer;
	using PrideRen.StreamSerialization.TreeNodeContainer;

	/// <summary>
	/// What every generated serializer of a [StreamSerializable] class shares: the object goes on
	/// the wire as a dictionary of its serialized members, written and read through Commons.
	/// </summary>
	public abstract class ObjectStreamSerializer<T> : IStreamSerializer where T : class, new()
	{
		public Type GetTargetType()
		{
			return typeof(T);
		}

		public object Deserialize(IStreamParser streamParser)
		{
			ParseFirstValue(streamParser);
			return Commons.DeserializeContainer(streamParser, this);
		}

		public void Update(IStreamParser streamParser, ref object serializable)
		{
			ParseFirstValue(streamParser);
			Commons.UpdateContainer(streamParser, this, serializable);
		}

		/// <summary>
		/// Called once per member, with its name in the buffer's key and its value parsed.
		/// </summary>
		public void DesrializationCallback(IStreamParser streamParser, ref object context)
		{
			if (context == null)
			{
				context = new T();
			}

			if (!DeserializeMember((T)context, streamParser.GetBuffer().key.ToString(), streamParser))
			{
				// A member the type does not have is read to its end and dropped.
				Serialization.Deserialize<TreeNode>(streamParser);
			}
		}

		public void Serialize(IStreamComposer streamComposer, object serializable)
		{
			Buffer buffer = null;
			Commons.GetBuffer(streamComposer, ref buffer);

			if (serializable == null)
			{
				buffer.SetNullValue();
				streamComposer.AddValue();
				return;
			}

			SerializationCallback(streamComposer, ref serializable);
		}

		public SerializationState SerializationCallback(IStreamComposer streamComposer, ref object serializable)
		{
			streamComposer.AddObjectBegin(serializable);
			SerializeMembers((T)serializable, streamComposer, streamComposer.GetBuffer().key);
			streamComposer.AddObjectEnd();
			return SerializationState.ExitFromContainer;
		}

		/// <summary>
		/// Puts each serialized member under its name, in declaration order.
		/// </summary>
		protected abstract void SerializeMembers(T serializable, IStreamComposer streamComposer, Buffer.KeyString key);

		/// <summary>
		/// Sets the member named by key from the parsed value; false when there is no such member.
		/// </summary>
		protected abstract bool DeserializeMember(T serializable, string key, IStreamParser streamParser);

		private static void ParseFirstValue(IStreamParser streamParser)
		{
			Buffer buffer = null;
			Commons.GetBuffer(streamParser, ref buffer);

			if (streamParser.GetLastValueResult() == ParseValueResult.Undefined && streamParser.ParseValue() == ParseValueResult.Error)
			{
				throw new Exception(string.Format("<{0}> Deserialize(): ParseValueResult.Error", typeof(T)));
			}
		}
	}
}
