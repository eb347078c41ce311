/*
 * Computes the arithmetic mean of a child value over every member of an aggregatable context
 * object, evaluating the child once per member with that member set as the context object.
 */
using System;
using PrideRen.BelleRio.NewJsTree.ContextInterfaces;
using PrideRen.BelleRio.NewJsTree.Exceptions;
using PrideRen.BelleRio.NewJsTree.Values;
using PrideRen.StreamSerialization.TreeNodeContainer;

namespace PrideRen.BelleRio.NewJsTree
{
   internal class AggrAverageValue : JsValue
        {
            private JsValue _value;

            public AggrAverageValue()
            {
            }

            public override double Invoke(IContext context)
            {
                // The context object must implement IAggregatable; otherwise BadContextException
                // is thrown before anything is evaluated.
                IAggregatable aggregatable = context.Object as IAggregatable;
                if (aggregatable == null)
                    throw new BadContextException(this, typeof(IAggregatable));

                double result = 0;
                var members = aggregatable.GetMembers();
                // A null or empty member list yields 0, which also avoids dividing by zero.
                if (members != null && members.Count > 0)
                {
                    double sum = 0;
                    for (int i = 0; i < members.Count; i++)
                    {
                        context.Object = members[i];
                        sum += _value.Invoke(context);
                    }

                    // Example: members evaluating to 2, 4 and 9 give 15 / 3 = 5.
                    result = sum / members.Count;
                }

                context.Object = aggregatable;
                return result;
            }

            public override void ParseArguments(TreeNode args, Func<TreeNode, JsMethod> parser)
            {
                _value = JsValue.ToValue(parser(args.ListValue[0]));
            }
        }
}
