/*
 * Condition that inverts the result of the single wrapped condition, which is taken from the first
 * argument and converted through ToCondition during parsing.
 */
using System;
using PrideRen.StreamSerialization.TreeNodeContainer;

namespace PrideRen.BelleRio.NewJsTree.Conditions
{
    class NotCondition : JsCondition
    {
        private JsCondition _originalCondition;

        public override bool Invoke(IContext context)
        {
            return !_originalCondition.Invoke(context);
        }

        public override void ParseArguments(TreeNode args, Func<TreeNode, JsMethod> parser)
        {
            _originalCondition = ToCondition(parser(args.ListValue[0]));
        }
    }
}
