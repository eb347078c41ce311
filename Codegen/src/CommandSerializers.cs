/*
 * Puts the enter and ping commands of StreamTransport and StreamLuasrv on the wire as objects
 * keyed by field name, and reads them back. ObjectStreamSerializer calls SerializeMembers between
 * AddObjectBegin and AddObjectEnd. On reading, it calls DeserializeMember once per parsed member,
 * on an instance it created with new T(). SerializationProvider maps each command type to one of
 * these serializers. The names written here and the names matched on reading have to stay the
 * same, letter for letter.
 */
namespace PrideRen.StreamSerialization.Codegen
{
	using Transport = PrideRen.NetModule.StreamTransport;
	using Luasrv = PrideRen.NetModule.StreamLuasrv;

	// Public fields of each command, its own first, then StreamCommand's seq; isSended is
	// [NonSerialized] and properties are left out ([StreamSerializable] without serializeProperties).

	public class TransportEnterStreamCommandSerializer : ObjectStreamSerializer<Transport.EnterStreamCommand>
	{
		/// <summary>
		/// key is the composer's own buffer key, and PutValue writes its value under the name set
		/// last. Each Set must therefore come right before its value. Amf3Composer writes that name
		/// only while inside an object.
		/// </summary>
		protected override void SerializeMembers(Transport.EnterStreamCommand serializable, IStreamComposer streamComposer, Buffer.KeyString key)
		{
			key.Set("cmd"); Commons.PutValue(streamComposer, serializable.cmd);
			key.Set("platform"); Commons.PutValue(streamComposer, serializable.platform);
			key.Set("env"); Commons.PutValue(streamComposer, serializable.env);
			key.Set("cid"); Commons.PutValue(streamComposer, serializable.cid);
			key.Set("ccid"); Commons.PutValue(streamComposer, serializable.ccid);
			key.Set("key"); Commons.PutValue(streamComposer, serializable.key);
			key.Set("lang"); Commons.PutValue(streamComposer, serializable.lang);
			key.Set("seq"); Commons.PutValue(streamComposer, serializable.seq);
		}

		/// <summary>
		/// The switch compares names ordinally. A name not listed returns false, and
		/// ObjectStreamSerializer then reads the value into a TreeNode and drops it. The field
		/// keeps whatever new T() gave it.
		/// </summary>
		protected override bool DeserializeMember(Transport.EnterStreamCommand serializable, string key, IStreamParser streamParser)
		{
			switch (key)
			{
				case "cmd": serializable.cmd = Commons.DeserializeString(streamParser); return true;
				case "platform": serializable.platform = Commons.DeserializeString(streamParser); return true;
				case "env": serializable.env = Commons.DeserializeString(streamParser); return true;
				case "cid": serializable.cid = Commons.DeserializeString(streamParser); return true;
				case "ccid": serializable.ccid = Commons.DeserializeString(streamParser); return true;
				case "key": serializable.key = Commons.DeserializeString(streamParser); return true;
				case "lang": serializable.lang = Commons.DeserializeString(streamParser); return true;
				// seq is read as an int, and every other member here is read as a string. The
				// reading type has to match what PutValue wrote.
				case "seq": serializable.seq = Commons.DeserializeInt(streamParser); return true;
			}
			// Both unknown members and misspelled names land here.
			return false;
		}
	}

	/// <summary>
	/// Ping carries only cmd and seq, so the other enter fields are never sent with it.
	/// </summary>
	public class TransportPingStreamCommandSerializer : ObjectStreamSerializer<Transport.PingStreamCommand>
	{
		protected override void SerializeMembers(Transport.PingStreamCommand serializable, IStreamComposer streamComposer, Buffer.KeyString key)
		{
			key.Set("cmd"); Commons.PutValue(streamComposer, serializable.cmd);
			key.Set("seq"); Commons.PutValue(streamComposer, serializable.seq);
		}

		protected override bool DeserializeMember(Transport.PingStreamCommand serializable, string key, IStreamParser streamParser)
		{
			switch (key)
			{
				case "cmd": serializable.cmd = Commons.DeserializeString(streamParser); return true;
				case "seq": serializable.seq = Commons.DeserializeInt(streamParser); return true;
			}
			return false;
		}
	}

	public class LuasrvEnterStreamCommandSerializer : ObjectStreamSerializer<Luasrv.EnterStreamCommand>
	{
		/// <summary>
		/// This is the same layout as Transport's enter without ccid, which NetSessions passes only
		/// to StreamTransport.Connect.
		/// </summary>
		protected override void SerializeMembers(Luasrv.EnterStreamCommand serializable, IStreamComposer streamComposer, Buffer.KeyString key)
		{
			key.Set("cmd"); Commons.PutValue(streamComposer, serializable.cmd);
			key.Set("platform"); Commons.PutValue(streamComposer, serializable.platform);
			key.Set("env"); Commons.PutValue(streamComposer, serializable.env);
			key.Set("cid"); Commons.PutValue(streamComposer, serializable.cid);
			key.Set("key"); Commons.PutValue(streamComposer, serializable.key);
			key.Set("lang"); Commons.PutValue(streamComposer, serializable.lang);
			key.Set("seq"); Commons.PutValue(streamComposer, serializable.seq);
		}

		/// <summary>
		/// There is no ccid case, so a ccid that arrives for a Luasrv enter is read and dropped.
		/// </summary>
		protected override bool DeserializeMember(Luasrv.EnterStreamCommand serializable, string key, IStreamParser streamParser)
		{
			switch (key)
			{
				case "cmd": serializable.cmd = Commons.DeserializeString(streamParser); return true;
				case "platform": serializable.platform = Commons.DeserializeString(streamParser); return true;
				case "env": serializable.env = Commons.DeserializeString(streamParser); return true;
				case "cid": serializable.cid = Commons.DeserializeString(streamParser); return true;
				case "key": serializable.key = Commons.DeserializeString(streamParser); return true;
				case "lang": serializable.lang = Commons.DeserializeString(streamParser); return true;
				case "seq": serializable.seq = Commons.DeserializeInt(streamParser); return true;
			}
			return false;
		}
	}

	public class LuasrvPingStreamCommandSerializer : ObjectStreamSerializer<Luasrv.PingStreamCommand>
	{
		protected override void SerializeMembers(Luasrv.PingStreamCommand serializable, IStreamComposer streamComposer, Buffer.KeyString key)
		{
			key.Set("cmd"); Commons.PutValue(streamComposer, serializable.cmd);
			key.Set("seq"); Commons.PutValue(streamComposer, serializable.seq);
		}

		protected override bool DeserializeMember(Luasrv.PingStreamCommand serializable, string key, IStreamParser streamParser)
		{
			switch (key)
			{
				case "cmd": serializable.cmd = Commons.DeserializeString(streamParser); return true;
				case "seq": serializable.seq = Commons.DeserializeInt(streamParser); return true;
			}
			return false;
		}
	}
}
