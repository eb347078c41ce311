/*
 * Tests for a tree evaluator in which each node is a {"func", "args"} dictionary. The Node, Const,
 * Var and SetVar helpers build these dictionaries. The library turns them into typed or blind
 * methods and runs them against a BaseContext that holds variables, time, error text, object,
 * activator, log and content. Each JsTreeNew needs a registry and a Random before CreateTree.
 * Registry() adds two caller codes, unit.hp and unit.hit, to the built-in ones. Tests that inspect
 * error titles install a global capturing logger through Logs and dispose it in finally, so later
 * tests do not inherit it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using PrideRen.BelleRio.NewJsTree;
using PrideRen.BelleRio.NewJsTree.BaseImplementations;
using PrideRen.BelleRio.NewJsTree.ContextInterfaces;
using PrideRen.BelleRio.NewJsTree.Exceptions;
using PrideRen.BelleRio.NewJsTree.Impacts;
using PrideRen.BelleRio.NewJsTree.Logging;
using PrideRen.BelleRio.NewJsTree.Params;
using PrideRen.BelleRio.NewJsTree.Service;
using PrideRen.BelleRio.NewJsTree.Values;
using PrideRen.LoggingModule;
using PrideRen.StreamSerialization.TreeNodeContainer;
using Xunit;
using static PrideRen.Tests.Trees;

namespace PrideRen.Tests
{
	public class Part002JsTreeTests
	{
		#region the caller's side: objects, its own node types, content and log

		class Unit { public double Hp; }

		/// <summary>
		/// Aggregate used by eachMember, aggrSum and GenericEvenly. GetMembers hands out the live
		/// Units list, so impacts change the same Unit objects the test reads back afterwards.
		/// </summary>
		class Squad : IAggregatable {
			public List<object> Units = new List<object>();
			public List<object> GetMembers() => Units;
		}

		/// <summary>"unit.hp": the hp of the context's object.</summary>
		class HpValue : JsValue {
			/// <summary>
			/// Casting context.Object to Unit throws InvalidCastException when the current object
			/// is anything else. The context-switch tests depend on which object is current.
			/// </summary>
			public override double Invoke(IContext context) => ((Unit)context.Object).Hp;
			public override void ParseArguments(TreeNode args, Func<TreeNode, JsMethod> parser) { }
		}

		class HitItem : IBaseLogItem { public double Damage; }

		/// <summary>"unit.hit (damage)": takes hp from the context's object and logs the hit.</summary>
		class HitImpact : JsImpact {
			JsValue damage;
			public override bool Invoke(IContext context) {
				base.Invoke(context);
				// The damage is evaluated against the same context, so it may read the unit's hp
				// before the subtraction below.
				double value = damage.Invoke(context);
				((Unit)context.Object).Hp -= value;
				// The Register and Clone tests show that this item reaches the context's Log.
				LogAction(new HitItem { Damage = value });
				return true;
			}
			public override void ParseArguments(TreeNode args, Func<TreeNode, JsMethod> parser) {
				// Only the first argument is parsed. ToValue turns the parsed method into a
				// JsValue so that it can be invoked for a double.
				damage = JsValue.ToValue(parser(args.ListValue[0]));
			}
		}

		class ListLog : IJsTreeLog {
			readonly List<IBaseLogItem> items = new List<IBaseLogItem>();
			public void Add(IBaseLogItem item) => items.Add(item);
			/// <summary>
			/// Returns the live list, so the items can be read after the tree has run.
			/// </summary>
			public List<IBaseLogItem> GetItems() => items;
		}

		class PathContent : IContentProvider {
			public Dictionary<string, object> Items = new Dictionary<string, object>();
			public object GetContentByPath(TreeNode[] path) {
				// The path nodes are joined with "/", so "units" and "hp" look up "units/hp". A
				// missing key leaves item null, and clink then falls back to its default, as the
				// armor case shows.
				Items.TryGetValue(string.Join("/", Array.ConvertAll(path, p => p.StringValue)), out object item);
				return item;
			}
		}

		class CaptureLogger : ILogger {
			public List<string> Titles = new List<string>();
			public void Add(string title, object debug, LoggerLevel.Level level, StackTrace stackTrace) {
				// Only ERROR-level titles are kept, so the tests can assert the exact messages the
				// library reports.
				if (level == LoggerLevel.ERROR) Titles.Add(title);
			}
			public void Dispose() { }
		}

		#endregion

		#region tree building

		// A node is a dictionary {"func": code, "args": [...]}.
		static TreeNode Node(string func, params TreeNode[] args) {
			TreeNode list = new TreeNode();
			// The args list is always present, even when empty. The Dict case below has no args
			// and behaves differently for an unknown code.
			list.SetValue(new List<TreeNode>(args));
			TreeNode node = new TreeNode();
			node.SetValue(new Dictionary<string, TreeNode> { { "func", new TreeNode(func) }, { "args", list } });
			return node;
		}

		static TreeNode Const(double value) => Node("value.vconst", new TreeNode(value));
		static TreeNode Var(string name) => Node("value.getVar", new TreeNode(name));
		/// <summary>
		/// The setVar value node is wrapped in impact.evalValue so it can stand where an impact is
		/// expected, for example inside impact.set.
		/// </summary>
		static TreeNode SetVar(string name, TreeNode value) => Node("impact.evalValue", Node("value.setVar", new TreeNode(name), value));

		static JsRegistry Registry() {
			JsRegistry registry = new BaseJsRegistry();
			registry.RegisterMethodForCode("unit.hp", () => new HpValue());
			registry.RegisterMethodForCode("unit.hit", () => new HitImpact());
			return registry;
		}

		/// <summary>
		/// Each call makes a fresh registry and Random, so repeated trees with the same seed draw
		/// the same numbers.
		/// </summary>
		static JsTreeNew Trees(int seed = 1) {
			JsTreeNew trees = new JsTreeNew();
			trees.SetRegistry(Registry());
			trees.SetRandomizer(new Random(seed));
			return trees;
		}

		/// <summary>
		/// A null context is replaced by an empty BaseContext, where unset variables read as 0.
		/// </summary>
		static T Eval<T>(TreeNode tree, IContext context = null) => Trees().CreateTree<T>(tree).Invoke(context ?? new BaseContext());

		#endregion

		#region jobs

		[Fact]
		public void ReadmeExample_BuildsAndEvaluatesATree() {
			JsTreeNew trees = new JsTreeNew();
			trees.SetRegistry(new BaseJsRegistry());
			trees.SetRandomizer(new Random(1));
			// hp < 5
			JsMethod<bool> lowHp = trees.CreateTree<bool>(
				Node("cond.lt", Node("value.getVar", new TreeNode("hp")), Node("value.vconst", new TreeNode(5.0))));
			BaseContext context = new BaseContext();
			// hp is set as an int and compared with 5.0. At 3, 3 < 5 is true; at 5 the strict
			// comparison gives false.
			context.SetVar("hp", 3);
			bool low = lowHp.Invoke(context);   // true

			Assert.True(low);
			context.SetVar("hp", 5);
			Assert.False(lowHp.Invoke(context));
		}

		[Fact]
		public void Build_TypedAndBlindTreesEvaluate() {
			TreeNode tree = Node("value.add", Const(2), Const(3));
			Assert.Equal(5.0, Trees().CreateTree<double>(tree).Invoke(new BaseContext()));
			// The same tree built blind gives the same 5.0 through BlindInvoke.
			Assert.Equal(5.0, Trees().CreateBlindTree(tree).BlindInvoke(new BaseContext()));
		}

		[Fact]
		public void Build_BadTreesGiveBrokenMethodsThatThrowOnInvokeAndAreLogged() {
			CaptureLogger logger = new CaptureLogger();
			// Installs the capturing logger globally. The finally block disposes it even if an
			// assertion fails.
			Logs.InternalInit(logger);
			try {
				TreeNode noFunc = new TreeNode();
				noFunc.CreateDictionary();
				// The child dictionary has no "func". Creation does not throw; instead Invoke
				// throws, with MalformedJsTree as the inner exception.
				JsMethod<bool> broken = Trees().CreateTree<bool>(Node("cond.cnot", noFunc));
				Exception e = Assert.ThrowsAny<Exception>(() => broken.Invoke(new BaseContext()));
				Assert.IsType<MalformedJsTree>(e.InnerException);
				Assert.Contains("Exception raised during tree creation", logger.Titles);

				// A root of the wrong result type, and an unknown code with arguments.
				e = Assert.ThrowsAny<Exception>(() => Trees().CreateTree<double>(Node("cond.ctrue")).Invoke(new BaseContext()));
				Assert.IsType<InvalidCastException>(e.InnerException);
				JsMethod blind = Trees().CreateBlindTree(Node("no.such", Const(1)));
				Assert.ThrowsAny<Exception>(() => blind.BlindInvoke(new BaseContext()));
				Assert.Contains("JsTree there is no handler for no.such JsTree func", logger.Titles);
				// Without arguments an unknown code is not a broken method but null, as the README says.
				Assert.Null(Trees().CreateTree<bool>(Dict(("func", new TreeNode("no.args")))));
				Assert.Contains("JsTree there is no handler for no.args JsTree func", logger.Titles);

				// Without a registry and randomizer, creation itself throws NotEnoughDataException
				// rather than returning a broken method.
				Assert.Throws<NotEnoughDataException>(() => new JsTreeNew().CreateTree<bool>(Node("cond.ctrue")));
			}
			finally {
				Logs.Dispose();
			}
		}

		[Fact]
		public void Conditions_CompareCombineAndReportErrors() {
			BaseContext context = new BaseContext();
			context.SetVar("x", 3);
			// With x = 3, every child holds. In particular, set accepts 3 against 3.000001, and
			// range includes its lower bound 3.
			Assert.True(Eval<bool>(Node("cond.cand", List(
				Node("cond.eq", Var("x"), Const(3)), Node("cond.ne", Var("x"), Const(4)),
				Node("cond.lt", Var("x"), Const(4)), Node("cond.le", Var("x"), Const(3)),
				Node("cond.ge", Var("x"), Const(3)), Node("cond.gt", Var("x"), Const(2)),
				Node("cond.cnot", Node("cond.cfalse")),
				Node("cond.cor", List(Node("cond.cfalse"), Node("cond.ctrue"))),
				Node("cond.set", Var("x"), List(Const(1), Const(3.000001))),
				Node("cond.range", Var("x"), Const(3), Const(5)))), context));
			// The range 1 to 2.9 excludes 3.
			Assert.False(Eval<bool>(Node("cond.range", Var("x"), Const(1), Const(2.9)), context));
			Assert.False(Eval<bool>(Node("cond.set", Var("x"), List(Const(1), Const(2))), context));

			// x = 3 is not greater than 5, so cond.err returns false and writes its text to
			// context.Error.
			Assert.False(Eval<bool>(Node("cond.err", Node("cond.gt", Var("x"), Const(5)), new TreeNode("too weak")), context));
			Assert.Equal("too weak", context.Error);
		}

		[Fact]
		public void Values_ArithmeticVariablesTimeAndSeededRandom() {
			BaseContext context = new BaseContext { Time = 100 };
			// (3 × 4) − (10 / 4) = 12 − 2.5 = 9.5.
			Assert.Equal(9.5, Eval<double>(Node("value.sub", Node("value.mul", Const(3), Const(4)), Node("value.div", Const(10), Const(4))), context));
			// 2³ + 7 mod 2 = 8 + 1 = 9.
			Assert.Equal(9.0, Eval<double>(Node("value.add", Node("value.pow", Const(2), Const(3)), Node("value.mod", Const(7), Const(2))), context));

			// setVar stores 2 and returns 2, then addVar adds that 2 to hp, giving 4. The argument
			// is evaluated before hp is read.
			Assert.Equal(4.0, Eval<double>(Node("value.addVar", new TreeNode("hp"), Node("value.setVar", new TreeNode("hp"), Const(2))), context));
			Assert.Equal(4.0, context.GetVar("hp"));
			// Time 100 plus 5 gives 105.
			Assert.Equal(105.0, Eval<double>(Node("value.time", Const(5)), context));

			// the trees draw from the Random handed to SetRandomizer
			Assert.Equal(new Random(42).NextDouble(), Trees(42).CreateTree<double>(Node("value.random")).Invoke(context));
			// The result matches Random.Next(1, 7), so intRandom's upper bound 6 is inclusive.
			Assert.Equal((double)new Random(7).Next(1, 7), Trees(7).CreateTree<double>(Node("value.intRandom", Const(1), Const(6))).Invoke(context));
		}

		[Fact]
		public void Impacts_SetCondForWhileAndErrors() {
			BaseContext context = new BaseContext();
			// impact.set runs every child. The forceError in the middle neither stops b from being
			// set nor leaves an error behind.
			Assert.True(Eval<bool>(Node("impact.set", List(
				SetVar("a", Const(1)), Node("impact.forceError", new TreeNode("ignored")), SetVar("b", Const(2)))), context));
			Assert.Equal(3.0, context.GetVar("a") + context.GetVar("b"));
			Assert.Null(context.Error);

			// A false condition skips the impact and makes impact.cond return false, so c stays
			// unset at 0.
			Assert.False(Eval<bool>(Node("impact.cond", Node("cond.cfalse"), SetVar("c", Const(1))), context));
			Assert.Equal(0.0, context.GetVar("c"));

			// for: i runs 1..3 and is reset afterwards
			Assert.True(Eval<bool>(Node("impact.ifor", Const(3),
				Node("impact.evalValue", Node("value.addVar", new TreeNode("sum"), Var("i"))), new TreeNode("i")), context));
			Assert.Equal(6.0, context.GetVar("sum"));
			Assert.Equal(0.0, context.GetVar("i"));

			// while: runs until the impact turns false
			Assert.True(Eval<bool>(Node("impact.iwhile", Node("impact.cond",
				Node("cond.lt", Node("value.addVar", new TreeNode("n"), Const(1)), Const(5)), Node("impact.ivoid"))), context));
			Assert.Equal(5.0, context.GetVar("n"));

			// impact.err records its text when its child returns false. impact.noerr returns true
			// and leaves Error null even after forceError.
			Assert.False(Eval<bool>(Node("impact.err", Node("impact.cond", Node("cond.cfalse"), Node("impact.ivoid")), new TreeNode("no target")), context));
			Assert.Equal("no target", context.Error);
			Assert.True(Eval<bool>(Node("impact.noerr", Node("impact.forceError", new TreeNode("boom"))), context));
			Assert.Null(context.Error);
		}

		[Fact]
		public void Impacts_EachMemberActsOnMatchingMembersOfTheGroup() {
			Squad squad = new Squad();
			squad.Units.AddRange(new object[] { new Unit { Hp = 2 }, new Unit { Hp = 8 }, new Unit { Hp = 4 } });
			BaseContext context = new BaseContext(squad) { Log = new ListLog() };
			// Only members with hp below 5 are hit: 2, 8, 4 become 1, 8, 3. Afterwards the
			// context's object is the squad again, and aggrSum gives 1 + 8 + 3 = 12.
			Assert.True(Eval<bool>(Node("impact.eachMember", Node("unit.hit", Const(1)),
				Node("cond.lt", Node("unit.hp"), Const(5)), new TreeNode(0L), new TreeNode(true)), context));
			Assert.Equal(new[] { 1.0, 8, 3 }, squad.Units.ConvertAll(u => ((Unit)u).Hp));
			Assert.Same(squad, context.Object);
			Assert.Equal(12.0, Eval<double>(Node("value.aggrSum", Node("unit.hp")), context));

			// Evenly: eight hits over the three members, 3 + 3 + 2, all applied.
			JsImpact hit = (JsImpact)Trees().CreateTree<bool>(Node("unit.hit", Const(1)));
			// GenericEvenly is non-public and is reached by reflection. Eight one-point hits
			// spread 3, 3 and 2 over the members, so the sum drops from 12 to 4.
			typeof(JsTools).GetMethod("GenericEvenly", BindingFlags.NonPublic | BindingFlags.Static)
				.Invoke(null, new object[] { context, squad.Units, new[] { hit, hit, hit, hit, hit, hit, hit, hit }, null, null });
			Assert.Equal(4.0, Eval<double>(Node("value.aggrSum", Node("unit.hp")), context));

			// eachMember on a context whose object is a plain Unit, not an aggregate, throws
			// BadContextException.
			Assert.Throws<BadContextException>(() => Eval<bool>(Node("impact.eachMember", Node("impact.ivoid"),
				Node("cond.ctrue"), new TreeNode(0L), new TreeNode(true)), new BaseContext(new Unit())));
		}

		[Fact]
		public void Params_SetAddCondAreReadThroughTheResult() {
			// The later "speed" 4L replaces 2.5. "bonus" is stored as a method and evaluated only
			// when read. params.cond with a false condition never adds "hidden".
			JsParamsResult result = Eval<JsParamsResult>(Node("params.set", List(
				Node("params.add", new TreeNode("speed"), new TreeNode(2.5)),
				Node("params.add", new TreeNode("flag"), new TreeNode(true)),
				Node("params.add", new TreeNode("name"), new TreeNode("scout")),
				Node("params.add", new TreeNode("bonus"), Node("value.add", Const(1), Const(2))),
				Node("params.cond", Node("cond.cfalse"), Node("params.add", new TreeNode("hidden"), new TreeNode(1L))),
				Node("params.add", new TreeNode("speed"), new TreeNode(4L)))));

			Assert.Equal(4.0, result.GetDouble("speed"));
			Assert.Equal(4, result.GetInt("speed"));
			Assert.True(result.GetBool("flag"));
			Assert.Equal("scout", result.GetString("name"));
			// GetJsMethodAs converts the stored method with ToValue, then invoking it computes 1 +
			// 2 = 3.
			Assert.Equal(3.0, result.GetJsMethodAs("bonus", JsValue.ToValue).Invoke(new BaseContext()));
			Assert.False(result.HasParam("hidden"));
		}

		[Fact]
		public void Generics_IfWeightAndContentLink() {
			BaseContext context = new BaseContext();
			context.SetVar("x", 2);
			TreeNode cif = Node("generic.cif", Node("cond.gt", Var("x"), Const(1)), Const(10), Const(20));
			// x = 2 > 1 selects the first branch, so the result is the boxed double 10.
			Assert.Equal(10.0, Eval<object>(cif, context));
			// a generic where a number is expected is wrapped in GenericValue
			Assert.Equal(11.0, Eval<double>(Node("value.add", cif, Const(1)), context));

			// The first item's condition is false, so it is never chosen. With w = 5 only the
			// second item can win, giving 2. With w = 0 the default gives 3.
			TreeNode weight = Node("generic.weight", List(
				Node("generic.weightItemCond", Node("cond.cfalse"), Const(100), Const(1)),
				Node("generic.weightItem", Var("w"), Const(2)),
				Node("generic.weightItemDefault", Const(3))));
			context.SetVar("w", 5);
			Assert.Equal(2.0, Eval<object>(weight, context));
			context.SetVar("w", 0);
			Assert.Equal(3.0, Eval<object>(weight, context));

			PathContent content = new PathContent();
			content.Items["units/hp"] = new TreeNode(12L);
			content.Items["units/bonus"] = Node("value.mul", Var("x"), Const(3));
			context.Content = content;
			// The content item for units/hp is a constant node, giving 12.0. units/bonus is a tree
			// evaluated in this context: 2 × 3 = 6. units/armor is missing, so the default 7 is
			// used.
			Assert.Equal(12.0, Eval<object>(Node("generic.clink", new TreeNode("units"), new TreeNode("hp"), new TreeNode(7L)), context));
			Assert.Equal(6.0, Eval<object>(Node("generic.clink", new TreeNode("units"), new TreeNode("bonus"), new TreeNode(7L)), context));
			Assert.Equal(7.0, Eval<object>(Node("generic.clink", new TreeNode("units"), new TreeNode("armor"), new TreeNode(7L)), context));
			// An empty context has no Content provider, so clink throws NoContentException.
			Assert.Throws<NoContentException>(() => Eval<object>(Node("generic.clink", new TreeNode("hp"), new TreeNode(7L))));
		}

		[Fact]
		public void Context_InitAndActivatorSwitchTheObjectForTheirChild() {
			Unit initial = new Unit { Hp = 1 }, current = new Unit { Hp = 2 }, activator = new Unit { Hp = 3 };
			BaseContext context = new BaseContext(initial) { Activator = activator };
			context.Object = current;
			// context.init evaluates its child against the object the context was built with (hp
			// 1), not the current one (hp 2).
			Assert.Equal(1.0, Eval<object>(Node("context.init", Node("unit.hp")), context));
			// The activator's hp 3 plus 1 gives 4. The assertion after it shows that the current
			// object is restored once the child has run.
			Assert.Equal(4.0, Eval<double>(Node("value.add", Node("context.activator", Node("unit.hp")), Const(1)), context));
			Assert.Same(current, context.Object);

			context.Activator = null;
			// With no activator to switch to, the tree throws ContextSwitchException.
			Assert.Throws<ContextSwitchException>(() => Eval<object>(Node("context.activator", Node("unit.hp")), context));
		}

		[Fact]
		public void Register_CallerCodesJoinTheBuiltInOnes() {
			Unit unit = new Unit { Hp = 10 };
			ListLog log = new ListLog();
			BaseContext context = new BaseContext(unit) { Log = log };
			// hp 10 > 0, so the hit of 4 leaves 6 and logs exactly one HitItem.
			Assert.True(Eval<bool>(Node("impact.cond", Node("cond.gt", Node("unit.hp"), Const(0)), Node("unit.hit", Const(4))), context));
			Assert.Equal(6.0, unit.Hp);
			Assert.Equal(4.0, ((HitItem)Assert.Single(log.GetItems())).Damage);

			// A fresh Registry() already holds unit.hp, so registering the same code again throws
			// ArgumentException.
			Assert.Throws<ArgumentException>(() => Registry().RegisterMethodForCode("unit.hp", () => new HpValue()));
		}

		#endregion

		#region mended slips

		[Fact]
		public void While_EndingOnItsLastAllowedRunIsNotInfinite_RunningPastItThrows() {
			BaseContext context = new BaseContext();
			// the impact turns false on run 100000, the cap
			Assert.True(Eval<bool>(Node("impact.iwhile", Node("impact.cond",
				Node("cond.lt", Node("value.addVar", new TreeNode("n"), Const(1)), Const(100000)), Node("impact.ivoid"))), context));
			Assert.Equal(100000.0, context.GetVar("n"));
			// ivoid never ends the loop, so it runs past the cap and throws
			// InfiniteWhileLoopException.
			Assert.Throws<InfiniteWhileLoopException>(() => Eval<bool>(Node("impact.iwhile", Node("impact.ivoid"))));
		}

		[Fact]
		public void Clone_KeepsTheLogForImpactsRunOnIt() {
			Unit unit = new Unit { Hp = 10 };
			ListLog log = new ListLog();
			// The clone keeps the original Log object, so the hit run on the clone appends to the
			// same list.
			IContext clone = new BaseContext(unit) { Log = log }.Clone();
			Assert.True(Eval<bool>(Node("unit.hit", Const(1)), clone));
			Assert.Single(log.GetItems());
		}

		#endregion
	}
}
