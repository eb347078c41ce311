/*
 * Round-trip tests for the generated AMF3 serializers of the stream commands. Each body registers
 * the Codegen provider through StreamSerializationModule and runs on a fresh thread. It then
 * composes commands into memory streams and parses them back, either into the command types or
 * into a generic TreeNode.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.ExceptionServices;
using System.Threading;
using PrideRen.NetModule.StreamSocket;
using PrideRen.StreamSerialization;
using PrideRen.StreamSerialization.Amf3Serialization;
using PrideRen.StreamSerialization.Codegen;
using PrideRen.StreamSerialization.TreeNodeContainer;
using Xunit;
using Transport = PrideRen.NetModule.StreamTransport;
using Luasrv = PrideRen.NetModule.StreamLuasrv;

namespace PrideRen.Tests
{
	public class CodegenTests
	{
		/// <summary>
		/// Registers the generated provider as the programs do and runs the body on a new thread,
		/// whose registry cache is empty.
		/// </summary>
		internal static void WithProvider(Action body) {
			UseProvider();
			Exception error = null;
			// Everything is caught on the worker thread, because an exception left unhandled there
			// would end the test process instead of failing the test.
			Thread thread = new Thread(() => { try { body(); } catch (Exception e) { error = e; } });
			thread.Start();
			thread.Join();
			// Capture keeps the worker's own stack trace, so a failed assertion inside the body is
			// reported where it happened.
			if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
		}

		/// <summary>StreamSerializationModule given the Codegen assembly, as the console program registers it.</summary>
		internal static void UseProvider() {
			var module = new StreamSerializationModule();
			module.SetSerializationProviderAssembly(typeof(SerializationProvider).Assembly);
			Assert.True(module.Init());
			Assert.NotNull(Serialization.SetSerializedTypes);
		}

		static MemoryStream Compose(StreamCommand command) {
			MemoryStream stream = new MemoryStream();
			Serialization.Serialize(new Amf3Composer(stream), command);
			stream.Position = 0;
			return stream;
		}

		[Fact]
		public void EachCommandTypeIsSerializedAndReadBack() {
			WithProvider(() => {
				var transportEnter = new Transport.EnterStreamCommand("dev", "c1", "cc1", "k", "ru", "pc") { seq = 3 };
				var back = Serialization.Deserialize<Transport.EnterStreamCommand>(new Amf3Parser(Compose(transportEnter)));
				// The constructor's arguments land in env, cid, ccid, key, lang and platform in
				// that order; cmd is set by the type itself, here "enter".
				Assert.Equal(("enter", "dev", "c1", "cc1", "k", "ru", "pc", 3),
					(back.cmd, back.env, back.cid, back.ccid, back.key, back.lang, back.platform, back.seq));

				var luasrvEnter = new Luasrv.EnterStreamCommand("dev", "c1", "k", "ru", "pc") { seq = 4 };
				var back2 = Serialization.Deserialize<Luasrv.EnterStreamCommand>(new Amf3Parser(Compose(luasrvEnter)));
				Assert.Equal(("enter", "dev", "c1", "k", "ru", "pc", 4),
					(back2.cmd, back2.env, back2.cid, back2.key, back2.lang, back2.platform, back2.seq));

				// The two modules' pings carry different cmd names, tPing and ping, so each
				// generated type keeps its own.
				var tPing = Serialization.Deserialize<Transport.PingStreamCommand>(new Amf3Parser(Compose(new Transport.PingStreamCommand { seq = 5 })));
				Assert.Equal(("tPing", 5), (tPing.cmd, tPing.seq));
				var ping = Serialization.Deserialize<Luasrv.PingStreamCommand>(new Amf3Parser(Compose(new Luasrv.PingStreamCommand { seq = 6 })));
				Assert.Equal(("ping", 6), (ping.cmd, ping.seq));

				// cmd goes first, where 011 looks for a "stream" name; isSended stays off the wire.
				MemoryStream bytes = Compose(new Luasrv.PingStreamCommand { seq = 1, isSended = true });
				// Byte-exact check of the whole composed ping: a change in member order, or in
				// which members are written, changes this string.
				Assert.Equal("0A0B0107636D64060970696E6707736571040101", Convert.ToHexString(bytes.ToArray()));
				// A default EnterStreamCommand is read back as a generic tree, and its unset env
				// shows up as an explicit null member rather than being left out.
				TreeNode tree = Serialization.Deserialize<TreeNode>(new Amf3Parser(Compose(new Luasrv.EnterStreamCommand())));
				Assert.Equal(TreeNodeType.Null, tree.DictionaryValue["env"].NodeType);
			});
		}

		[Fact]
		public void UnknownMembersAreSkippedAndNullGivesNull() {
			WithProvider(() => {
				MemoryStream stream = new MemoryStream();
				TreeNode inner = new TreeNode();
				inner.SetValue(new Dictionary<string, TreeNode> { { "b", new TreeNode(2L) } });
				TreeNode extra = new TreeNode();
				extra.SetValue(new List<TreeNode> { new TreeNode(1L), inner });
				TreeNode message = new TreeNode();
				// extra comes before cmd and holds a list with a nested dictionary, so the reader
				// must skip a whole nested value before it reaches the members it knows.
				message.SetValue(new Dictionary<string, TreeNode> { { "extra", extra }, { "cmd", new TreeNode("ping") }, { "seq", new TreeNode(7L) } });
				Serialization.Serialize(new Amf3Composer(stream), message);
				stream.Position = 0;
				var ping = Serialization.Deserialize<Luasrv.PingStreamCommand>(new Amf3Parser(stream));
				Assert.Equal(("ping", 7), (ping.cmd, ping.seq));

				// The single byte is a lone null value; reading it as a command class yields null,
				// not an object or an exception.
				Assert.Null(Serialization.Deserialize<Luasrv.PingStreamCommand>(new Amf3Parser(new MemoryStream(new byte[] { 1 }))));
			});
		}
	}
}
