/*
 * Returns the largest value a child expression takes over the members of an aggregatable context
 * object, evaluating it with each member in turn as the context object.
 */
using System;
using PrideRen.BelleRio.NewJsTree.ContextInterfaces;
using PrideRen.BelleRio.NewJsTree.Exceptions;
using PrideRen.BelleRio.NewJsTree.Values;
using PrideRen.StreamSerialization.TreeNodeContainer;

namespace PrideRen.BelleRio.NewJsTree
{
   internal class AggrMaxValue : JsValue
        {
            private JsValue _value;

            public AggrMaxValue()
            {
            }

            public override double Invoke(IContext context)
            {
                IAggregatable aggregatable = context.Object as IAggregatable;
                if (aggregatable == null)
                    throw new BadContextException(this, typeof(IAggregatable));

                // With no members or a null list the result stays 0, not double.MinValue.
                double result = 0;
                var members = aggregatable.GetMembers();
                if (members != null && members.Count > 0)
                {
                    // Starting from the most negative finite double lets any member value win; for
                    // example, members giving -7 and -3 return -3.
                    result = double.MinValue;
                    for (int i = 0; i < members.Count; i++)
                    {
                        context.Object = members[i];
                        result = Math.Max(result, _value.Invoke(context));
                    }
                }

                // Restores the aggregatable as context object, since the loop left the last member
                // there.
                context.Object = aggregatable;
                return result;
            }

            public override void ParseArguments(TreeNode args, Func<TreeNode, JsMethod> parser)
            {
                _value = JsValue.ToValue(parser(args.ListValue[0]));
            }
        }
}
