/*
 * Registers the built-in method codes, each under a prefix naming its kind: cond, value, context,
 * generic, impact or params. Each entry pairs a code string with a factory lambda that builds a
 * new instance on every call. Because of this, parsed nodes never share the fields that their
 * ParseArguments fills, such as the inner condition held by AggrAndCondition.
 */
namespace PrideRen.BelleRio.NewJsTree.BaseImplementations
{
	using Conditions;
	using Values;
	using Generic;
	using Generic.WeightInternals;
	using Impacts;
	using Params;
	using Context;

	public class BaseJsRegistry : JsRegistry
	{
		public BaseJsRegistry()
		{
			#region Conditions

			RegisterMethodForCode("cond.ctrue", () => new TrueCondition());
			RegisterMethodForCode("cond.cfalse", () => new FalseCondition());
			RegisterMethodForCode("cond.err", () => new ErrorCondition());
			RegisterMethodForCode("cond.random", () => new RandomCondition());

			// cond.aggrAnd and cond.aggrOr require the context Object to be an IAggregatable and
			// throw BadContextException otherwise; they run one inner condition per member and
			// stop at the first false or the first true, respectively.
			RegisterMethodForCode("cond.cnot", () => new NotCondition());
			RegisterMethodForCode("cond.cand", () => new AndCondition());
			RegisterMethodForCode("cond.cor", () => new OrCondition());
			RegisterMethodForCode("cond.aggrAnd", () => new AggrAndCondition());
			RegisterMethodForCode("cond.aggrOr", () => new AggrOrCondition());

			// cond.le compares its two values as plain doubles with <= and no tolerance, unlike
			// cond.set, which matches within JsMath.EpsilonD.
			RegisterMethodForCode("cond.eq", () => new EqualCondition());
			RegisterMethodForCode("cond.ne", () => new NotEqualCondition());
			RegisterMethodForCode("cond.lt", () => new LessThanCondition());
			RegisterMethodForCode("cond.le", () => new LessOrEqualCondition());
			RegisterMethodForCode("cond.ge", () => new GreaterOrEqualCondition());
			RegisterMethodForCode("cond.gt", () => new GreaterThanCondition());

			RegisterMethodForCode("cond.set", () => new SetCondition());
			// cond.range reads three values (checked, min, max) and includes both borders, so 5
			// lies in the range 5..10.
			RegisterMethodForCode("cond.range", () => new RangeCondition());

			#endregion Conditions



			#region Values

			// Comparison conditions such as cond.le, cond.range and cond.set pass their parsed
			// arguments through JsValue.ToValue and call Invoke on them to get doubles.
			RegisterMethodForCode("value.vconst", () => new ConstantValue());
			RegisterMethodForCode("value.cond", () => new ConditionalValue());

			RegisterMethodForCode("value.add", () => new AddValue());
			RegisterMethodForCode("value.sub", () => new SubstractValue());
			RegisterMethodForCode("value.mul", () => new MultiplyValue());
			RegisterMethodForCode("value.div", () => new DivideValue());
			RegisterMethodForCode("value.neg", () => new NegativeValue());
			RegisterMethodForCode("value.mod", () => new ModuloValue());
			RegisterMethodForCode("value.addArr", () => new AddArrValue());
			RegisterMethodForCode("value.mulArr", () => new MultiplyArrValue());
			RegisterMethodForCode("value.floor", () => new FloorValue());
			RegisterMethodForCode("value.randRound", () => new RandomRoundValue());
			RegisterMethodForCode("value.random", () => new RandomValue());
			RegisterMethodForCode("value.intRandom", () => new IntRandomValue());
			RegisterMethodForCode("value.time", () => new TimeValue());
			RegisterMethodForCode("value.exp", () => new ExpValue());
			RegisterMethodForCode("value.log", () => new LogValue());
			RegisterMethodForCode("value.pow", () => new PowerValue());
			RegisterMethodForCode("value.minArr", () => new MinArrValue());
			RegisterMethodForCode("value.maxArr", () => new MaxArrValue());

			RegisterMethodForCode("value.vnot", () => new BitwiseNotValue());
			RegisterMethodForCode("value.vand", () => new BitwiseAndValue());
			RegisterMethodForCode("value.vor", () => new BitwiseOrValue());
			RegisterMethodForCode("value.vxor", () => new BitwiseXorValue());

			// BaseContext keeps variables in a name-to-double map where an unknown name reads as
			// 0; Clone copies that map, so later changes in a cloned context stay separate from
			// the source.
			RegisterMethodForCode("value.getVar", () => new GetVarValue());
			RegisterMethodForCode("value.addVar", () => new AddVarValue());
			RegisterMethodForCode("value.setVar", () => new SetVarValue());

			RegisterMethodForCode("value.aggrSum", () => new AggrSumValue());
			RegisterMethodForCode("value.aggrMax", () => new AggrMaxValue());
			RegisterMethodForCode("value.aggrMin", () => new AggrMinValue());
			RegisterMethodForCode("value.aggrAvg", () => new AggrAverageValue());

			#endregion Values



			#region Context

			// BaseContext holds Initial as the first non-null Object assigned, and PushNewContext
			// and PopContext swap the Activator; aggregate conditions that rewrite Object do not
			// move Initial once it is set.
			RegisterMethodForCode("context.init", () => new InitialContext());
			RegisterMethodForCode("context.activator", () => new ActivatorContext());

			#endregion Context



			#region Generics

			RegisterMethodForCode("generic.clink", () => new ContentLinkGeneric());
			RegisterMethodForCode("generic.cif", () => new IfGeneric());

			// The four weight codes are registered as separate entries, so each weight item parses
			// into its own node with its own instance.
			RegisterMethodForCode("generic.weight", () => new WeightGeneric());
			RegisterMethodForCode("generic.weightItem", () => new WeightItemGeneric());
			RegisterMethodForCode("generic.weightItemCond", () => new ConditionalWeightItemGeneric());
			RegisterMethodForCode("generic.weightItemDefault", () => new DefaultWeightItemGeneric());

			#endregion Generics



			#region Impacts

			RegisterMethodForCode("impact.ivoid", () => new VoidImpact());
			RegisterMethodForCode("impact.set", () => new SetImpact());
			RegisterMethodForCode("impact.random", () => new RandomImpact());

			RegisterMethodForCode("impact.cond", () => new ConditionalImpact());
			RegisterMethodForCode("impact.err", () => new ErrorImpact());
			RegisterMethodForCode("impact.forceError", () => new ForceErrorImpact());
			RegisterMethodForCode("impact.noerr", () => new NoErrorImpact());

			RegisterMethodForCode("impact.iand", () => new AndImpact());
			RegisterMethodForCode("impact.ior", () => new OrImpact());

			RegisterMethodForCode("impact.ifor", () => new ForImpact());
			RegisterMethodForCode("impact.iwhile", () => new WhileImpact());
			RegisterMethodForCode("impact.evalValue", () => new EvaluateValueImpact());

			RegisterMethodForCode("impact.eachMember", () => new EachMemberImpact());

			#endregion Impacts



			#region Params

			RegisterMethodForCode("params.pvoid", () => new VoidParams());
			RegisterMethodForCode("params.cond", () => new ConditionalParams());
			RegisterMethodForCode("params.set", () => new SetParams());
			RegisterMethodForCode("params.add", () => new AddParams());

			#endregion Params
		}
	}
}
