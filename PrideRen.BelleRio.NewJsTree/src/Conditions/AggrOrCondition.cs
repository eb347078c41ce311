/*
 * Returns true if one parsed inner condition holds for at least one member of an IAggregatable
 * context Object; a null or empty member list gives false. Each member becomes the context Object
 * while it is tested, and the aggregate is put back afterwards.
 */
using PrideRen.BelleRio.NewJsTree.ContextInterfaces;
using PrideRen.BelleRio.NewJsTree.Exceptions;

namespace PrideRen.BelleRio.NewJsTree.Conditions
{
	using StreamSerialization.TreeNodeContainer;
	using System;
	using System.Collections.Generic;

	internal class AggrOrCondition : JsCondition
	{
		private JsCondition _condition;



		public AggrOrCondition()
		{
			// No code 
		}



		public override bool Invoke(IContext context)
		{
			IAggregatable aggregatable = context.Object as IAggregatable;
			if (aggregatable == null)
			{
				throw new BadContextException(this, typeof(IAggregatable));
			}

			bool result = false;

			List<object> members = aggregatable.GetMembers();

			if (members != null && members.Count > 0)
			{
				for (int i = 0; i < members.Count; i++)
				{
					context.Object = members[i];
					result |= _condition.Invoke(context);

					// Evaluation stops at the first true: with members [a, b, c] and b true, c is
					// never evaluated.
					if (result)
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
			_condition = ToCondition(parser(args.ListValue[0]));
		}
	}
}
