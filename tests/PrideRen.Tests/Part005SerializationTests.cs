using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Threading;
using PrideRen.LoggingModule;
using PrideRen.StreamSerialization;
using PrideRen.StreamSerialization.Amf3Serialization;
using PrideRen.StreamSerialization.HexTreeNode;
using PrideRen.StreamSerialization.TreeNodeContainer;
using Xunit;
using static PrideRen.Tests.Trees;

namespace PrideRen.Tests
{
	public class Part005SerializationTests
	{
		/// <summary>
		/// Runs the body on a new thread with a registry of the TreeNode serializer plus the given ones:
		/// the registry is cached per thread, so a fresh thread sees this one and no other test's.
		/// </summary>
		static void WithRegistry(Action body, params IStreamSerializer[] extra) {
			Func<Dictionary<Type, IStreamSerializer>> saved = Serialization.SetSerializedTypes;
			Serialization.SetSerializedTypes = () => {
				var types = new Dictionary<Type, IStreamSerializer> { { typeof(TreeNode), new TreeNodeStreamSerializer() } };
				foreach (IStreamSerializer serializer in extra) types[serializer.GetTargetType()] = serializer;
				return types;
			};
			Exception error = null;
			Thread thread = new Thread(() => { try { body(); } catch (Exception e) { error = e; } });
			try {
				thread.Start();
				thread.Join();
			} finally {
				Serialization.SetSerializedTypes = saved;
			}
			if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
		}

		/// <summary>Serializes through the registry as the send buffers do, static type given by T.</summary>
		static byte[] Compose<T>(T value) {
			MemoryStream stream = new MemoryStream();
			Amf3Composer composer = new Amf3Composer(stream);
			Serialization.Serialize(composer, value);
			int end = (int)stream.Position;
			composer.Write();
			return stream.ToArray().AsSpan(0, end).ToArray();
		}

		/// <summary>Reads one value as the receive buffers do: a reused parser, a longer stream.</summary>
		static TreeNode Parse(Amf3Parser parser, MemoryStream stream, int start) {
			parser.Clear();
			stream.Position = start;
			return Serialization.Deserialize<TreeNode>(parser);
		}

		static byte[] Hex(string hex) {
			return Convert.FromHexString(hex);
		}

		[Fact]
		public void TreeNodeRoundTripsThroughComposerAndParser() {
			WithRegistry(() => {
				TreeNode tree = Dict(
					("null", new TreeNode()), ("yes", new TreeNode(true)), ("no", new TreeNode(false)),
					("small", new TreeNode(-5L)), ("int29max", new TreeNode(0x0FFFFFFFL)), ("int29min", new TreeNode(-0x10000000L)),
					("real", new TreeNode(-2.75)), ("empty", new TreeNode("")), ("text", new TreeNode("привет, мир")),
					("long", new TreeNode(new string('x', 300))),
					("list", List(new TreeNode(1L), List(), Dict(), List(Dict(("a", new TreeNode("b")))))),
					("dict", Dict(("inner", Dict(("deep", List(new TreeNode(0.5))))))));
				byte[] bytes = Compose(tree);

				// The frame is followed by other bytes, as in a reused buffer; the parser stops at the value's end.
				MemoryStream stream = new MemoryStream();
				stream.Write(new byte[] { 0, 0, 0, 0 });
				stream.Write(bytes);
				stream.Write(Hex("0A0B010378040101"));
				Amf3Parser parser = new Amf3Parser(stream);
				TreeNode back = Parse(parser, stream, 4);
				Assert.True(tree.Equals(back));
				Assert.Equal(4 + bytes.Length, stream.Position);

				// The same parser reads the next frame after Clear.
				Assert.Equal(1L, Parse(parser, stream, 4 + bytes.Length).DictionaryValue["x"].LongValue);
			});
		}

		[Fact]
		public void ComposerWritesAmf3() {
			WithRegistry(() => {
				Assert.Equal(Hex("0A0B0107636D64060970696E6701"), Compose(Dict(("cmd", new TreeNode("ping")))));
				Assert.Equal(Hex("0A0B0107636D64060B656E74657207656E76060764657601"), Compose(Dict(("cmd", new TreeNode("enter")), ("env", new TreeNode("dev")))));
				Assert.Equal(Hex("060B68656C6C6F"), Compose(new TreeNode("hello")));
				// U29 takes 1 to 4 bytes, an integer outside 29 bits is a double, a list is a dense array.
				Assert.Equal(Hex("090B01" + "047F" + "048100" + "04FFFFFFFF" + "0541B0000000000000" + "0905010203"),
					Compose(List(new TreeNode(127L), new TreeNode(128L), new TreeNode(-1L), new TreeNode(0x10000000L), List(new TreeNode(false), new TreeNode(true)))));
			});
		}

		[Fact]
		public void ParserReadsReferencesAndRejectsWhatItCannotRead() {
			WithRegistry(() => {
				// The second object refers to the first one's traits and to the string "a"; so does the last value.
				MemoryStream stream = new MemoryStream(Hex("0907010A0B010361040101" + "0A0100040201" + "0600"));
				TreeNode read = Parse(new Amf3Parser(stream), stream, 0);
				Assert.True(List(Dict(("a", new TreeNode(1L))), Dict(("a", new TreeNode(2L))), new TreeNode("a")).Equals(read));

				// Date marker, string reference not read yet, truncated object, array reference, sealed traits.
				foreach (string hex in new[] { "0801", "0602", "0A0B010361", "0900", "0A130103610361" }) {
					Amf3Parser parser = new Amf3Parser();
					parser.SetStream(new MemoryStream(Hex(hex)));
					Assert.ThrowsAny<Exception>(() => Serialization.Deserialize<TreeNode>(parser));
				}
			});
		}

		[Fact]
		public void SerializeLooksUpTheObjectsOwnType() {
			// The net buffers pass commands as StreamCommand; here the static type is object.
			WithRegistry(() => Assert.Equal(Hex("060B68656C6C6F"), Compose<object>(new TreeNode("hello"))));
		}

		struct Flagged { public int v; public bool on; }

		/// <summary>A serializer in the generated code's manner, on Commons, for a struct.</summary>
		class FlaggedSerializer : IStreamSerializer
		{
			public Type GetTargetType() { return typeof(Flagged); }
			public object Deserialize(IStreamParser parser) { parser.ParseValue(); return Commons.DeserializeContainer(parser, this); }
			public void Update(IStreamParser parser, ref object value) { parser.ParseValue(); Commons.ProcessContainer(parser, this, ref value, true, false); }
			public void DesrializationCallback(IStreamParser parser, ref object context) {
				Flagged flagged = (Flagged)context;
				if (parser.GetBuffer().key.ToString() == "v") flagged.v = Commons.DeserializeValue<int>(parser);
				else flagged.on = Commons.DeserializeValue<bool>(parser);
				context = flagged;
			}
			public void Serialize(IStreamComposer composer, object value) { throw new NotSupportedException(); }
			public SerializationState SerializationCallback(IStreamComposer composer, ref object value) { throw new NotSupportedException(); }
		}

		[Fact]
		public void UpdateWritesBackAndReadsBooleans() {
			WithRegistry(() => {
				byte[] bytes = Compose(Dict(("v", new TreeNode(5L)), ("on", new TreeNode(true))));
				Flagged flagged = new Flagged();
				Serialization.Update(new Amf3Parser(new MemoryStream(bytes)), ref flagged);
				Assert.Equal(5, flagged.v);
				Assert.True(flagged.on);
			}, new FlaggedSerializer());
		}

		class CaptureLogger : ILogger
		{
			public object debug;
			public void Add(string title, object debug, LoggerLevel.Level level, StackTrace stackTrace) { this.debug = debug; }
			public void Dispose() { }
		}

		[Fact]
		public void HexTreeNodeCreatorTurnsAHexDumpLineIntoTreeText() {
			WithRegistry(() => {
				CaptureLogger logger = new CaptureLogger();
				Logs.InternalInit(logger);
				string line;
				try {
					Logs.HexDump("sent", LoggerLevel.DEBUG, Compose(Dict(("cmd", new TreeNode("ping")))), 0, -1, Logs.FormatHexDump.None);
					line = Encoding.ASCII.GetString((byte[])logger.debug).TrimEnd('\n');
				} finally {
					Logs.Dispose();
				}
				HexTreeNodeCreator creator = new HexTreeNodeCreator();
				string error;
				Assert.Equal("[(Dictionary)]\n    \"cmd\" = ping\n[/(Dictionary)]\n", creator.TransformLine<Amf3Parser>(line, out error));
				Assert.Null(error);

				// Lines it does not take are given back unchanged: empty, lowercase, odd length, not hex, not an object.
				foreach (string other in new[] { "", "0a0b0107636d64060970696e6701", "0A0B0", "0A0B01X7", "060B68656C6C6F" }) {
					Assert.Equal(other, creator.TransformLine<Amf3Parser>(other, out error));
					Assert.Null(error);
				}
				// A line that fails to parse is given back with the details in error.
				Assert.Equal("0A0B0103", creator.TransformLine<Amf3Parser>("0A0B0103", out error));
				Assert.Contains("0A0B0103", error);
			});
		}

		[Fact]
		public void InitIsFalseWithoutAProvider() {
			const string name = "PrideRen.StreamSerialization.Codegen.SerializationProvider";
			bool loaded = false;
			foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
				loaded |= assembly.GetType(name) != null;
			// No provider in the given assembly: Init searches every loaded one, and finds one only
			// where an assembly holding it is loaded.
			StreamSerializationModule module = new StreamSerializationModule();
			module.SetSerializationProviderAssembly(typeof(Serialization).Assembly);
			Assert.Equal(loaded, module.Init());
		}
	}
}
