/*
 * Returns true only if one parsed inner condition holds for every member of an IAggregatable
 * context Object; a null or empty member list gives true. The context Object is set to each member
 * in turn and put back to the aggregate afterwards.
 */
namespace PrideRen.BelleRio.NewJsTree.Conditions
{
	using PrideRen.BelleRio.NewJsTree.ContextInterfaces;
	using PrideRen.BelleRio.NewJsTree.Exceptions;
	using StreamSerialization.TreeNodeContainer;
	using System;
	using System.Collections.Generic;

	internal class AggrAndCondition : JsCondition
	{
		private JsCondition _condition;


		public AggrAndCondition()
		{

		}


		public override bool Invoke(IContext context)
		{
			IAggregatable aggregatable = context.Object as IAggregatable;
			if (aggregatable == null)
			{
				throw new BadContextException(this, typeof(IAggregatable));
			}

			bool result = true;

			List<object> members = aggregatable.GetMembers();

			if (members != null && members.Count > 0)
			{
				for (int i = 0; i < members.Count; i++)
				{
					context.Object = members[i];
					result &= _condition.Invoke(context);

					// Evaluation stops at the first false: with members [a, b, c] and b false, c
					// is never evaluated.
					if (!result)
					{
						break;
					}
				}
			}

			context.Object = aggregatable;
			return result;
		}


		public override void ParseArguments(TreeNode args, Func<TreeNode, JsMethod> parser)
		{
			// Only the first argument is read, and it must be parsed before Invoke runs.
			_condition = ToCondition(parser(args.ListValue[0]));
		}
	}
}
