namespace PrideRen.StreamSerialization.Codegen
{
	using System;
	using System.Collections.Generic;
	using PrideRen.StreamSerialization.TreeNodeContainer;
	using Transport = PrideRen.NetModule.StreamTransport;
	using Luasrv = PrideRen.NetModule.StreamLuasrv;

	/// <summary>
	/// Written as the serialization generator would have: one serializer for every
	/// [StreamSerializable] type of the parts, a custom serializer where the attribute names one.
	/// StreamSerializationModule.Init runs this static constructor.
	/// </summary>
	public static class SerializationProvider
	{
		static SerializationProvider()
		{
			Serialization.SetSerializedTypes = () => new Dictionary<Type, IStreamSerializer>
			{
				{ typeof(TreeNode), new TreeNodeStreamSerializer() },
				{ typeof(Transport.EnterStreamCommand), new TransportEnterStreamCommandSerializer() },
				{ typeof(Transport.PingStreamCommand), new TransportPingStreamCommandSerializer() },
				{ typeof(Luasrv.EnterStreamCommand), new LuasrvEnterStreamCommandSerializer() },
				{ typeof(Luasrv.PingStreamCommand), new LuasrvPingStreamCommandSerializer() },
			};
		}
	}
}
