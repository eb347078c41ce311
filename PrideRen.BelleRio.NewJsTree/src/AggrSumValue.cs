/*
 * Sums a child expression over the members of an aggregatable context object, evaluating it once
 * per member with that member as the context object; no members sum to 0.
 */
using System;
using PrideRen.BelleRio.NewJsTree.ContextInterfaces;
using PrideRen.BelleRio.NewJsTree.Exceptions;
using PrideRen.BelleRio.NewJsTree.Values;
using PrideRen.StreamSerialization.TreeNodeContainer;

namespace PrideRen.BelleRio.NewJsTree
{
   internal class AggrSumValue : JsValue
        {
            private JsValue _value;

            public AggrSumValue()
            {
            }

            public override double Invoke(IContext context)
            {
                // Throws BadContextException when the context object is not IAggregatable.
                IAggregatable aggregatable = context.Object as IAggregatable;
                if (aggregatable == null)
                    throw new BadContextException(this, typeof(IAggregatable));

                double result = 0;
                var members = aggregatable.GetMembers();
                if (members != null && members.Count > 0)
                {
                    for (int i = 0; i < members.Count; i++)
                    {
                        // The child reads the current member through context.Object, so it must be
                        // set before each evaluation.
                        context.Object = members[i];
                        result += _value.Invoke(context);
                    }
                }

                // Restores the aggregatable, which the loop replaced with the last member.
                context.Object = aggregatable;
                return result;
            }

            public override void ParseArguments(TreeNode args, Func<TreeNode, JsMethod> parser)
            {
                // The first argument node is parsed and wrapped as a JsValue that is evaluated
                // once per member.
                _value = JsValue.ToValue(parser(args.ListValue[0]));
            }
        }
}
