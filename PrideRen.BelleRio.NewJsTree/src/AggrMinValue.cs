/*
 * Returns the smallest value a child expression takes over the members of an aggregatable context
 * object, evaluating it with each member in turn as the context object.
 */
using System;
using PrideRen.BelleRio.NewJsTree.ContextInterfaces;
using PrideRen.BelleRio.NewJsTree.Exceptions;
using PrideRen.BelleRio.NewJsTree.Values;
using PrideRen.StreamSerialization.TreeNodeContainer;

namespace PrideRen.BelleRio.NewJsTree
{
   internal class AggrMinValue : JsValue
        {
            private JsValue _value;
            public AggrMinValue()
            {
            }

            public override double Invoke(IContext context)
            {
                IAggregatable aggregatable = context.Object as IAggregatable;
                if (aggregatable == null)
                    throw new BadContextException(this, typeof(IAggregatable));

                // A null or empty member list leaves the result at 0, not double.MaxValue.
                double result = 0;
                var members = aggregatable.GetMembers();
                if (members != null && members.Count > 0)
                {
                    // Starting from the largest finite double lets any member value win; for
                    // example, members giving 5 and 8 return 5.
                    result = double.MaxValue;
                    for (int i = 0; i < members.Count; i++)
                    {
                        context.Object = members[i];
                        result = Math.Min(result, _value.Invoke(context));
                    }
                }

                // Puts the aggregatable back as context object, since the loop left the last
                // member there.
                context.Object = aggregatable;
                return result;
            }

            public override void ParseArguments(TreeNode args, Func<TreeNode, JsMethod> parser)
            {
                _value = JsValue.ToValue(parser(args.ListValue[0]));
            }
        }
}
