/*
 * Checks LuasrvModel over TreeNode trees by driving a root model named "MDL" with ProcessUpdate
 * and reading back nodes, paths and callback events. Every test runs inside WithRoot, which sets
 * the static DefaultContainer, builds the root, hands in an event list and a recorder callback,
 * and resets the statics in a finally block so no test leaks them into another. Updates are built
 * with Dict and List from Trees and aimed with At paths. The recorder writes each callback as
 * "Type:Path", so expected event lists compare plain strings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PrideRen.StreamSerialization.TreeNodeContainer;
using Xunit;
using static PrideRen.Tests.Trees;
using Model = PrideRen.StreamSerialization.LuasrvModel.LuasrvModel<PrideRen.StreamSerialization.TreeNodeContainer.TreeNode, string>;
using TriggerType = PrideRen.StreamSerialization.LuasrvModel.TriggerType;

namespace PrideRen.Tests
{
	public class Part006LuasrvModelTests
	{
		/// <summary>
		/// Turns each key into a TreeNode for ProcessUpdate's path argument; At("g", "h") yields
		/// two nodes addressing root child g, then its child h.
		/// </summary>
		static List<TreeNode> At(params string[] keys) {
			return keys.Select(key => new TreeNode(key)).ToList();
		}

		/// <summary>A root "MDL" with the statics set as a user sets them; they are cleared afterwards.</summary>
		static void WithRoot(Action<Model, List<string>, Action<TriggerType, Model, string>> body) {
			Model.DefaultContainer = new TreeNode();
			try {
				List<string> events = new List<string>();
				// The recorder ignores the extra argument and logs type and path, so a New on the
				// root's child a logs "New:MDL:a".
				body(new Model("MDL", null, null, false), events, (type, model, extra) => events.Add(type + ":" + model.Path()));
			} finally {
				Model.DefaultContainer = null;
				Model.DefaultModel = null;
			}
		}

		[Fact]
		public void UpdatesMergeReplaceAndRemoveWithCallbacks() {
			WithRoot((root, events, record) => {
				root.Subscribe(record);
				root.ProcessUpdate(null, Dict(("a", new TreeNode(1L)), ("b", Dict(("c", new TreeNode("x"))))), null);
				Assert.Equal(new[] { "New:MDL:a", "New:MDL:b" }, events);
				Assert.Equal("x", root["b"]["c"].Container.StringValue);

				// Merged at the target: b stays; a changes; d is new. The same update again changes nothing.
				events.Clear();
				root.ProcessUpdate(null, Dict(("a", new TreeNode(2L)), ("d", new TreeNode(true))), null);
				// The second, identical update must add nothing, which the expected list of just
				// two events checks.
				root.ProcessUpdate(null, Dict(("a", new TreeNode(2L)), ("d", new TreeNode(true))), null);
				Assert.Equal(new[] { "Update:MDL:a", "New:MDL:d" }, events);
				Assert.Equal(2L, root["a"].Container.LongValue);

				// A collection one level deeper is replaced: c, not in the update, is removed, and b's
				// subscribers hear of it.
				events.Clear();
				root["b"].Subscribe(record);
				root.ProcessUpdate(null, Dict(("b", Dict(("e", new TreeNode(1.5))))), null);
				// Dropping b's subscription keeps b's recorder out of the events expected in the
				// next section.
				root["b"].Unsubscribe(record);
				Assert.Equal(new[] { "New:MDL:b:e", "Remove:MDL:b:c", "Update:MDL:b" }, events);
				Assert.Null(root["b"]["c"]);
				Assert.NotNull(root["b"]["e"]);

				// False and null remove a node; a false value for a missing key adds nothing.
				events.Clear();
				root.ProcessUpdate(At("b"), new TreeNode(false), null);
				root.ProcessUpdate(At("d"), null, null);
				root.ProcessUpdate(null, Dict(("f", new TreeNode(false))), null);
				Assert.Equal(new[] { "Remove:MDL:b", "Remove:MDL:d" }, events);
				Assert.Null(root["b"]);
				Assert.Null(root["d"]);
				Assert.Null(root["f"]);

				// A path to a missing node creates the nodes on the way.
				root.ProcessUpdate(At("g", "h"), new TreeNode("deep"), null);
				Assert.Equal("deep", root["g"]["h"].Container.StringValue);
			});
		}

		[Fact]
		public void PathSubscriptionsAndPresetsApplyToNodesMadeLater() {
			WithRoot((root, events, record) => {
				List<string> bubbled = new List<string>();
				try {
					Assert.True(Model.Subscribe("MDL:a", record, false));
					Assert.True(Model.Preset(":MDL:p:", true));
					// The update also puts an a under b and under xMDL, whose paths MDL:b:a and
					// MDL:xMDL:a also end in a; neither may pick up the subscription.
					root.ProcessUpdate(null, Dict(("b", Dict(("a", new TreeNode(1L)))), ("a", new TreeNode(2L)), ("p", Dict(("x", new TreeNode(1L)))), ("xMDL", Dict(("a", new TreeNode(3L))))), null);
					// Only the node whose whole path is MDL:a has the subscription.
					Assert.Equal(new[] { "New:MDL:a" }, events);
					root.ProcessUpdate(null, Dict(("a", new TreeNode(4L))), null);
					Assert.Equal(new[] { "New:MDL:a", "Update:MDL:a" }, events);

					// p bubbles: changes inside it come as one Update of p.
					Model p = root["p"];
					Assert.True(p.Bubbles);
					p.Subscribe((type, model, extra) => bubbled.Add(type + ":" + model.Path() + ":" + extra));
					// x changes and y is new, yet the bubbling p must report a single Update, and
					// the extra argument "extra" reaches its subscriber unchanged.
					root.ProcessUpdate(At("p"), Dict(("x", new TreeNode(2L)), ("y", new TreeNode(3L))), "extra");
					Assert.Equal(new[] { "Update:MDL:p:extra" }, bubbled);
					Assert.Equal(3L, p["y"].Container.LongValue);
				} finally {
					// The static registrations made above are removed in the finally block so they
					// cannot reach other tests.
					Model.RemovePreset("MDL:a");
					Model.RemovePreset("MDL:p");
				}
			});
		}

		[Fact]
		public void ListEntriesUnderACLNodeAreKeyedById() {
			WithRoot((root, events, record) => {
				root.ProcessUpdate(null, Dict(
					("rowsCL", List(Dict(("id", new TreeNode("r1")), ("v", new TreeNode(1L))), Dict(("id", new TreeNode(7L)), ("v", new TreeNode(2L))))),
					("plain", List(new TreeNode(10L), new TreeNode(20L)))), null);
				Assert.Equal(1L, root["rowsCL"]["r1"]["v"].Container.LongValue);
				Assert.Equal(2L, root["rowsCL"]["7"]["v"].Container.LongValue);
				Assert.Equal(20L, root["plain"]["1"].Container.LongValue);
				Assert.True(root.CheckCollections());

				// Sending rowsCL again with only r1 updates r1's v to 5 and removes the entry with
				// id 7.
				root.ProcessUpdate(null, Dict(("rowsCL", List(Dict(("id", new TreeNode("r1")), ("v", new TreeNode(5L)))))), null);
				Assert.Equal(5L, root["rowsCL"]["r1"]["v"].Container.LongValue);
				Assert.Null(root["rowsCL"]["7"]);

				// A freshly built model named tableCL, with no children, is expected to fail
				// CheckCollections.
				Assert.False(new Model("tableCL", null, null, false).CheckCollections());
			});
		}

		[Fact]
		public void PathFindAndClone() {
			WithRoot((root, events, record) => {
				root.ProcessUpdate(null, Dict(("b", Dict(("c", new TreeNode("x")))), ("c", new TreeNode(1L)), ("itemsCL", List())), null);
				Assert.Equal("MDL:b:c", root["b"]["c"].Path());

				List<string> found = new List<string>();
				// Find reaches keys at any depth; its visiting order is not asserted, so the paths
				// are sorted first.
				root.Find(model => found.Add(model.Path()), "c");
				found.Sort(StringComparer.Ordinal);
				Assert.Equal(new[] { "MDL:b:c", "MDL:c" }, found);
				found.Clear();
				// With no key and the flag FlagKeyFromId, only itemsCL, the empty list, is found.
				root.Find(model => found.Add(model.Path()), null, Model.FlagKeyFromId);
				Assert.Equal(new[] { "MDL:itemsCL" }, found);

				Model clone = root.Clone();
				// Changing the root after cloning must leave the clone's value "x" and its path
				// intact.
				root.ProcessUpdate(At("b", "c"), new TreeNode("changed"), null);
				Assert.Equal("x", clone["b"]["c"].Container.StringValue);
				Assert.Equal("MDL:b:c", clone["b"]["c"].Path());
			});
		}
	}
}
