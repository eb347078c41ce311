/*
 * Condition that is true when at least one child condition is true, checking children in order.
 */
using System;
using PrideRen.StreamSerialization.TreeNodeContainer;
using PrideRen.BelleRio.NewJsTree;
using PrideRen.BelleRio.NewJsTree.Service;

namespace PrideRen.BelleRio.NewJsTree.Conditions
{
    class OrCondition : JsCondition
    {
        private JsCondition[] _conditions;

        public override bool Invoke(IContext context)
        {
            bool result = false;
            for (int i = 0; i < _conditions.Length; i++)
            {
                // Evaluation stops at the first true child, so later children are not invoked; an
                // empty list leaves result false.
                result |= _conditions[i].Invoke(context);
                if (result)
                    break;
            }
            return result;
        }

        public override void ParseArguments(TreeNode args, Func<TreeNode, JsMethod> parser)
        {
            _conditions = JsTools.ParseArray(args.ListValue[0], parser, JsCondition.ToCondition);
        }
    }
}
